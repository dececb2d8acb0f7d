/*
 * A popup date picker that shows a month grid with Monday in the first column, or just a month or
 * year label, and reports the picked value into a text field. Show records the target field, the
 * mode and the callback, then activates the object, which triggers OnEnable. OnEnable converts the
 * selected date into a grid cell index and calls Refresh. Refresh paints the grid and reads the
 * selected date back from that cell. A click sets the cell index, repaints, and schedules Hide,
 * and OnDisable then writes the date and runs the callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public class CalendarUI : MonoBehaviour, IPointerDownHandler
    {
        public TextMeshProUGUI monthLabel;
        public GameObject daysPanel;
        public Color normalColor;
        public Color selectionColor;
        public Color weekendColor;

        public DateTime selection;
        /// <summary>
        /// One label per grid cell, 6 rows of 7, in row-major order, so a cell's index is week * 7
        /// + weekday.
        /// </summary>
        private TextMeshProUGUI[] days;
        /// <summary>
        /// selectionIndex is the grid cell to highlight, and -1 highlights none.
        /// </summary>
        private int selectionIndex = -1, firstDayIndex;
        private DateTime currentMonth;

        private TextMeshProUGUI textField;
        private TMP_InputField endTextField;
        private Action callback;

        CalendarType calendarType;

        public enum CalendarType
        {
            Days,
            Months,
            Years
        }

        private void Awake()
        {
            // Only as many entries as daysPanel has children are filled, in child order, so the
            // children's order must match the grid layout.
            days = new TextMeshProUGUI[6 * 7];
            for (int i = 0; i < daysPanel.transform.childCount; i++)
            {
                days[i] = daysPanel.transform.GetChild(i).GetComponentInChildren<TextMeshProUGUI>();
            }

        }

        private void OnEnable()
        {
            selectionIndex = -1;
            // An unset selection falls back to the current date, so the first opening highlights
            // today.
            if (selection == default(DateTime))
            {
                selection = DateTime.Now;
            }

            currentMonth = new DateTime(selection.Year, selection.Month, 1);

            // Monday-first column of the 1st is DayOfWeek - 1, with Sunday mapped to 6, plus Day -
            // 1. For example, if the 1st is a Wednesday (3) and the day is 10, the index is 2 + 9
            // = 11, the second row's fifth cell. A Sunday start gives 6 + Day - 1, which is Day +
            // 5.
            if (currentMonth.DayOfWeek == DayOfWeek.Sunday)
            {
                selectionIndex = selection.Day + 5;
            }
            else
            {
                selectionIndex = (int)currentMonth.DayOfWeek - 1 + selection.Day - 1;
            }

            Refresh();
        }

        private void OnDisable()
        {
            // Only Days mode writes here. Month and Year modes write the field immediately in
            // ChangeMonth.
            if (calendarType == CalendarType.Days)
            {
                textField.text = selection.ToString("dd-MM-yyyy");
            }

            if (callback != null)
            {
                callback();
            }
        }


        public void Show(DateTime at, TextMeshProUGUI textField, CalendarType calendarType, Action callback)
        {
            this.callback = callback;
            this.textField = textField;
            this.calendarType = calendarType;

            // Month and Year modes hide the grid and shrink the panel to 60 units high so only the
            // header is left.
            if (calendarType != CalendarType.Days)
            {
                daysPanel.SetActive(false);
                GetComponent<RectTransform>().sizeDelta = new Vector2(GetComponent<RectTransform>().sizeDelta.x, 60);
            }
            else
            {
                daysPanel.SetActive(true);
                GetComponent<RectTransform>().sizeDelta = new Vector2(GetComponent<RectTransform>().sizeDelta.x, 480);
            }

            // These fields are set before activation because OnEnable runs inside SetActive and
            // reads them.
            selection = at;
            Show();
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }


        public void ChangeMonth(int delta)
        {
            selectionIndex = -1;
            // In Years mode one step moves twelve months, so the arrows page by year.
            if (calendarType == CalendarType.Years)
            {
                currentMonth = currentMonth.AddMonths(delta * 12);
            }
            else
            {
                currentMonth = currentMonth.AddMonths(delta);
            }
            // Paging moves the selection to the 1st of the new month and clears the highlight. In
            // Days mode the selection only changes again when a cell is clicked.
            selection = currentMonth;

            if (calendarType != CalendarType.Days)
            {
                if (calendarType == CalendarType.Years)
                {
                    textField.text = selection.ToString("yyyy");
                }
                else
                {
                    textField.text = selection.ToString("MM-yyyy");
                }

                if (callback != null)
                {
                    callback();
                }
            }

            Refresh();
        }


        public void Refresh()
        {
            if (calendarType == CalendarType.Years)
            {
                monthLabel.text = currentMonth.ToString("yyyy");
            }
            else
            {
                monthLabel.text = currentMonth.ToString("MMMM yyyy");
            }

            // Month and Year modes have no grid to paint.
            if (calendarType != CalendarType.Days)
            {
                return;
            }

            // Same Monday-first mapping as in OnEnable. Cells before it in the first row are
            // blanked.
            int firstDayIndex = (int)currentMonth.DayOfWeek - 1;
            if (firstDayIndex < 0)
            {
                firstDayIndex = 6;
            }
            this.firstDayIndex = firstDayIndex;

            int dayCounter = 0;
            int totalDays = DateTime.DaysInMonth(currentMonth.Year, currentMonth.Month);
            for (int week = 0; week < 6; week++)
            {
                for (int day = 0; day < 7; day++)
                {
                    int dayIndex = week * 7 + day;
                    if (week == 0 && day < firstDayIndex)
                    {
                        days[dayIndex].text = "";
                        days[dayIndex].GetComponentInParent<Image>().color = Color.clear;
                    }
                    else
                    {
                        if (dayCounter < totalDays)
                        {
                            // dayCounter counts only cells past the leading blanks, so the
                            // highlighted cell yields the 1st plus the offset of that cell's day.
                            days[dayIndex].text = currentMonth.AddDays(dayCounter).Day.ToString();
                            if (dayIndex == selectionIndex)
                            {
                                days[dayIndex].GetComponentInParent<Image>().color = selectionColor;
                                selection = currentMonth.AddDays(dayCounter);
                                DateTime other;
                                // If the end field holds a parsable date earlier than the new
                                // selection, it is moved up to match the selection.
                                if (endTextField != null && !string.IsNullOrEmpty(endTextField.text)
                                    && DateTime.TryParseExact(endTextField.text, "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out other)
                                    && other < selection)
                                {
                                    other = selection;
                                    endTextField.text = other.ToString("dd-MM-yyyy");
                                }
                            }
                            else if ((dayIndex + 1) % 7 == 6 || (dayIndex + 1) % 7 == 0)
                            {
                                days[dayIndex].GetComponentInParent<Image>().color = weekendColor;
                            }
                            else
                            {
                                days[dayIndex].GetComponentInParent<Image>().color = normalColor;
                            }
                            dayCounter++;
                        }
                        else
                        {
                            // Cells after the month's last day are blanked and made transparent.
                            days[dayIndex].text = "";
                            days[dayIndex].GetComponentInParent<Image>().color = Color.clear;
                        }
                    }
                }
            }
        }

        void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
        {
            // The panel's own event data is not used. Instead it raycasts again at the mouse
            // position through the parent GraphicRaycaster to find the cell under the pointer.
            var raycaster = GetComponentInParent<GraphicRaycaster>();
            var data = new PointerEventData(null);
            data.position = Input.mousePosition;
            List<RaycastResult> raycastResults = new List<RaycastResult>();
            raycaster.Raycast(data, raycastResults);
            foreach (var result in raycastResults)
            {
                if (result.gameObject != null)
                {
                    string gobjName = result.gameObject.name;
                    if (gobjName.StartsWith("Day "))
                    {
                        // This drops the first five characters and the last one, so a name like
                        // "Day (12)" yields "12", which must equal the cell's grid index.
                        string index = gobjName.Substring(5, gobjName.Length - 6);
                        int i = 0;
                        // If parsing fails, i keeps the value 0, so the check below still passes
                        // and cell 0 is selected.
                        int.TryParse(index, out i);
                        if (i >= 0)
                        {
                            selectionIndex = i;
                            Refresh();
                            // The short delay shows the highlight before Hide deactivates the
                            // panel, which runs OnDisable to write the text and invoke the
                            // callback.
                            Invoke("Hide", 0.3f);
                        }
                    }
                }
            }
        }
    }
}

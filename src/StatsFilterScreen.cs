/*
 * Builds the statistics filter panel, which holds a date range, item, operator, operator action,
 * workplace, sale status and filter type. Each value lives in a backing field and is mirrored in a
 * text field or dropdown. Property setters push values into the controls, and the On...Change
 * handlers read the controls back into the fields. FillDropdowns, run from Awake, fixes the option
 * layouts that every index conversion depends on. Typing in the item input lists up to 20 matching
 * items, and clicking a row selects one. The filter button raises onFilterClick and hides the
 * panel, so listeners read the properties at that point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Ivy
{
    [Singleton]
    public class StatsFilterScreen : Screen
    {
        /// <summary>
        /// Chooses which controls Show(ShowOptions) makes visible before the base Show runs.
        /// </summary>
        public enum ShowOptions { ShowItem, ShowAction }
        /// <summary>
        /// FillDropdowns adds these names in enum order, so a dropdown index and a StatsFilterType
        /// value convert by a plain cast in both directions.
        /// </summary>
        public enum StatsFilterType { Sales, Items }

        /// <summary>
        /// Invoked by OnFilterButtonClick just before the panel deactivates.
        /// </summary>
        public UnityEvent onFilterClick = new UnityEvent();

        [Singleton] public DeviceManager deviceManager;

        public TextMeshProUGUI startDateText, endDateText;
        public TMP_Dropdown operatorDropdown;
        public TMP_Dropdown filterTypeDropdown;
        public TMP_Dropdown actionDropdown;
        public TMP_Dropdown devicesDropdown;
        public TMP_Dropdown saleStatusDropdown;
        public TMP_InputField itemInput;
        public TMP_InputField docNumberInput;

        /// <summary>
        /// Popup of item search matches; OnItemRowAdded fills its rows from records.
        /// </summary>
        public List itemsList;
        public CalendarUI calendar;

        protected Item item;
        protected Operator op;
        /// <summary>
        /// Null means no action filter, which matches the blank option at dropdown index 0.
        /// </summary>
        protected OperatorLogInfo.Action? action;
        protected DeviceManager.Workplace device;
        protected Sale.Status saleStatus;
        protected StatsFilterType filterType;

        /// <summary>
        /// Latest item search result; OnItemRowAdded indexes into it, so it must not change while
        /// itemsList is building rows.
        /// </summary>
        protected System.Collections.IList records;

        public DateTime StartDate
        {
            get
            {
                // Text that is empty or not in exact "dd-MM-yyyy" form under the invariant culture
                // gives today instead of an error.
                if (!string.IsNullOrEmpty(startDateText.text) &&
                    DateTime.TryParseExact(startDateText.text, "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    return date;
                }
                return DateTime.Today;
            }
            set
            {
                // Writes the same format the getter parses, so values round-trip; any time of day
                // is dropped.
                startDateText.text = value.ToString("dd-MM-yyyy");
            }
        }
        /// <summary>
        /// Follows the same parse, fallback and format rules as StartDate, using endDateText.
        /// </summary>
        public DateTime EndDate
        {
            get
            {
                if (!string.IsNullOrEmpty(endDateText.text) &&
                    DateTime.TryParseExact(endDateText.text, "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    return date;
                }
                return DateTime.Today;
            }
            set
            {
                endDateText.text = value.ToString("dd-MM-yyyy");
            }
        }
        public Item Item
        {
            get
            {
                return item;
            }
            set
            {
                this.item = value;
                // A null item also empties the input text.
                if (item != null)
                {
                    itemInput.text = item.name;
                }
                else
                {
                    itemInput.text = "";
                }
            }
        }
        public Operator Operator
        {
            get
            {
                return op;
            }
            set
            {
                op = value;
                if (op == null)
                {
                    // Index 0 is the blank "any operator" option.
                    operatorDropdown.value = 0;
                }
                else
                {
                    // Dropdown index is list index plus one because of the blank entry, so
                    // operators are matched by id against the same record order FillDropdowns
                    // used. An operator at i = 2 selects value 3. If no id matches, the dropdown
                    // keeps its current selection.
                    var ops = DB.current.GetRecords<Operator>();

                    for (int i = 0; i < ops.Count; i++)
                    {
                        if (ops[i].id.Equals(value.id))
                        {
                            if (i < operatorDropdown.options.Count)
                            {
                                operatorDropdown.value = i + 1;
                            }
                        }
                    }
                }
            }
        }
        public OperatorLogInfo.Action? Action
        {
            get
            {
                return action;
            }
            set
            {
                action = value;
                if (action == null)
                {
                    actionDropdown.value = 0;
                }
                else
                {
                    // Shifts by one for the blank entry. An action whose value is 2 selects index
                    // 3, which holds because Enum.GetNames lists names in value order.
                    actionDropdown.value = ((int)action) + 1;
                }
            }
        }
        public DeviceManager.Workplace Device
        {
            get
            {
                // An unset device reads as the current device but is not stored.
                if (device == null)
                {
                    return deviceManager.GetCurrentDevice();
                }
                return device;
            }
            set
            {
                device = value;
                if (device == null)
                {
                    // Unlike the getter, the setter stores the current device when given null.
                    device = deviceManager.GetCurrentDevice();
                }
                if (device != null)
                {
                    // The "web" workplace maps to the last option, the Web Access entry. The loop
                    // below still runs, and any workplace with the same id would override this
                    // choice.
                    if (device.id.Equals("web"))
                    {
                        devicesDropdown.value = devicesDropdown.options.Count - 1;
                    }
                    // This dropdown has no blank entry, so dropdown index equals workplace index.
                    for (int i = 0; i < deviceManager.data.workplaces.Count; i++)
                    {
                        if (deviceManager.data.workplaces[i].id.Equals(device.id))
                        {
                            if (i < devicesDropdown.options.Count)
                            {
                                devicesDropdown.value = i;
                            }
                        }
                    }
                }
            }
        }
        public StatsFilterType FilterType
        {
            get
            {
                return filterType;
            }
            set
            {
                filterType = value;
                // This cast relies on the enum-ordered options; unlike OnFilterTypeChange, it
                // leaves itemInput untouched.
                filterTypeDropdown.value = (int)filterType;
            }
        }
        public Sale.Status SaleStatus
        {
            get
            {
                return saleStatus;
            }
            set
            {
                saleStatus = value;
                // The sale status options have no blank entry, so the enum value is used directly
                // as the index.
                saleStatusDropdown.value = (int)saleStatus;
            }
        }

        public void Awake()
        {
            // Must run before any setter or handler converts between values and option indices.
            FillDropdowns();
        }
        /// <summary>
        /// ShowItem shows the item input only for the Items filter type. It shows the sale status
        /// dropdown when Cloud.region is "bg" and otherwise leaves that dropdown as it was.
        /// ShowAction hides everything except the action dropdown.
        /// </summary>
        public void Show(ShowOptions options)
        {
            if (options == ShowOptions.ShowItem)
            {
                itemInput.gameObject.SetActive(this.filterType == StatsFilterType.Items);
                actionDropdown.gameObject.SetActive(false);
                docNumberInput.gameObject.SetActive(true);
                if (Cloud.region.Equals("bg"))
                {
                    saleStatusDropdown.gameObject.SetActive(true);
                }
            }
            else if (options == ShowOptions.ShowAction)
            {
                itemInput.gameObject.SetActive(false);
                actionDropdown.gameObject.SetActive(true);
                docNumberInput.gameObject.SetActive(false);
                saleStatusDropdown.gameObject.SetActive(false);
            }
            Show();
        }
        public void SetStartDate()
        {
            // The calendar starts at the parsed date and is given startDateText, which StartDate
            // later parses; the callback does nothing further.
            calendar.Show(StartDate, startDateText, CalendarUI.CalendarType.Days, () =>
            {

            });
        }
        public void SetEndDate()
        {
            // Works the same as SetStartDate, using endDateText.
            calendar.Show(EndDate, endDateText, CalendarUI.CalendarType.Days, () =>
            {

            });
        }
        /// <summary>
        /// Sets the field directly instead of going through the Item setter, with the same effect.
        /// A row without a FilterItemRow component or without an item clears the selection.
        /// </summary>
        public void OnItemClick(GameObject go)
        {
            FilterItemRow filterItemRow = go.GetComponent<FilterItemRow>();
            if (filterItemRow != null && filterItemRow.item != null)
            {
                itemInput.text = filterItemRow.item.name;
                this.item = filterItemRow.item;
            }
            else
            {
                itemInput.text = "";
                this.item = null;
            }
            itemsList.gameObject.SetActive(false);
        }

        /// <summary>
        /// Sets the layouts the index conversions depend on. The operator and action dropdowns
        /// start with a blank entry. Device entries "#index name" are followed by Web Access. Sale
        /// status and filter type list plain enum names.
        /// </summary>
        public void FillDropdowns()
        {
            operatorDropdown.ClearOptions();
            List<string> options = new List<string>();
            options.Add("");
            foreach (var op in DB.current.GetRecords<Operator>())
            {
                options.Add(string.Format("{0} ({1})", op.name, op.pid));
            }
            operatorDropdown.AddOptions(options);

            devicesDropdown.ClearOptions();
            options = new List<string>();
            foreach (var device in deviceManager.data.workplaces)
            {
                options.Add(string.Format("#{0} {1}", device.GetIndex(deviceManager), device.name));
            }
            options.Add(Dictionary.Translate("Web Access"));
            devicesDropdown.AddOptions(options);

            actionDropdown.ClearOptions();
            options = new List<string>();
            options.Add("");
            foreach (var action in Enum.GetNames(typeof(OperatorLogInfo.Action)))
            {
                options.Add(Dictionary.Translate(action));
            }
            actionDropdown.AddOptions(options);

            saleStatusDropdown.ClearOptions();
            options = new List<string>();
            foreach (var status in Enum.GetNames(typeof(Sale.Status)))
            {
                options.Add(Dictionary.Translate(status));
            }
            saleStatusDropdown.AddOptions(options);

            filterTypeDropdown.ClearOptions();
            options = new List<string>();
            foreach (var type in Enum.GetNames(typeof(StatsFilterType)))
            {
                options.Add(Dictionary.Translate(type));
            }
            filterTypeDropdown.AddOptions(options);
        }

        public void OnItemInputChange()
        {
            // Clearing the text drops the selection and hides the list.
            if (string.IsNullOrEmpty(itemInput.text))
            {
                this.itemsList.gameObject.SetActive(false);
                this.item = null;
                return;
            }
            // Runs every Item record through FilterRecord. Listeners are reset so that repeated
            // typing leaves exactly one OnItemRowAdded handler.
            records = DB.current.GetFilteredList(DB.current.GetRecordsList(typeof(Item)), FilterRecord);
            itemsList.OnRowAdded.RemoveAllListeners();
            itemsList.OnRowAdded.AddListener(OnItemRowAdded);

            if (records.Count > 0)
            {
                itemsList.gameObject.SetActive(true);
                // Shows at most 20 rows: 35 matches give Init(20) and 7 matches give Init(7).
                itemsList.Init(records.Count > 20 ? 20 : records.Count);
            }
            else
            {
                // Typing alone never selects an item, and a search with no matches clears any
                // previous selection.
                this.item = null;
                if (this.itemsList.gameObject.activeSelf)
                {
                    this.itemsList.Clear();
                    this.itemsList.gameObject.SetActive(false);
                }
            }
        }

        void OnItemRowAdded(int index, GameObject go)
        {
            // Valid because Init never asks for more rows than records holds.
            var item = records[index] as Item;
            go.GetComponentInChildren<TextMeshProUGUI>().text = item.name;
            go.GetComponent<FilterItemRow>().item = item;
        }

        /// <summary>
        /// Matches by case-insensitive substring on the item name or its category name, and an
        /// empty input matches nothing. For example, "cof" matches an item named "Coffee" or any
        /// item in a "Coffee Beans" category.
        /// </summary>
        public bool FilterRecord(DBRecord record)
        {
            Item item = record as Item;

            if (string.IsNullOrEmpty(itemInput.text))
                return false;

            if (item.name.ToLower().Contains(itemInput.text.ToLower()))
                return true;

            if (item.category != null && item.category.name.ToLower().Contains(itemInput.text.ToLower()))
                return true;

            return false;
        }
        public void OnFilterButtonClick()
        {
            // Fires listeners before deactivation; deactivation then runs OnDisable, which hides
            // the calendar.
            this.onFilterClick.Invoke();
            gameObject.SetActive(false);
        }
        public void OnOperatorChange()
        {
            if (operatorDropdown.value == 0)
            {
                op = null;
            }
            else
            {
                var ops = DB.current.GetRecords<Operator>();
                // Value 3 maps to ops[2]. An index past the current operator count clears the
                // filter instead of throwing.
                if (operatorDropdown.value <= ops.Count)
                {
                    op = ops[operatorDropdown.value - 1];
                }
                else
                {
                    op = null;
                }
            }
        }
        public void OnSaleStatusChange()
        {
            saleStatus = (Sale.Status)saleStatusDropdown.value;
        }
        public void OnFilterTypeChange()
        {
            // The cast is valid because the options follow enum order.
            this.filterType = (StatsFilterType)filterTypeDropdown.value;
            if (this.filterType == StatsFilterType.Sales)
            {
                // Either switch clears the typed text, but it leaves the item field as it was.
                this.itemInput.text = "";
                this.itemInput.gameObject.SetActive(false);
            }
            else
            {
                this.itemInput.text = "";
                this.itemInput.gameObject.SetActive(true);
            }
        }
        public void OnActionChange()
        {
            if (actionDropdown.value == 0)
            {
                action = null;
            }
            else
            {
                // Undoes the blank-entry offset: index 3 gives the action with value 2.
                action = (OperatorLogInfo.Action)(actionDropdown.value - 1);
            }
        }
        public void OnDeviceChange()
        {
            // Any index past the workplaces is the appended Web Access entry, resolved through
            // GetWorkplace("web").
            if (devicesDropdown.value >= deviceManager.data.workplaces.Count)
            {
                device = deviceManager.GetWorkplace("web");
            }
            else
            {
                device = deviceManager.data.workplaces[devicesDropdown.value];
            }
        }
        public void OnDisable()
        {
            // Runs whenever the panel is disabled, including after a filter click, so the calendar
            // never outlives the panel.
            calendar.Hide();
        }
    }

    [Serializable]
    public class StatsRow
    {
        public DateTime date;
        public double quantity;
        public double amount;
        public Sale sale;
    }
    [Serializable]
    public class StatsItemRow
    {
        public string id;
        public string name;
        public double quantity;
        public double amount;
    }
}

/*
 * Shows the operator action log for a date range, optionally filtered by workplace, operator and
 * action. OnEnable wires the filter and row callbacks and calls Request. Request starts a new
 * accumulated log and fetches one day at a time through syncLogs.Get, each fetch started from the
 * previous one's callback. After the last day, SetFilter turns the log into filtered rows and
 * sizes the list. OnRowAdded then fills each row widget from rows by index. GetFormattedData turns
 * a row's data into readable text, either for display or for CSV export, and OnEditClick expands
 * or collapses a row's details.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Ivy
{
    [Singleton]
    public class OperatorStatsScreen : Screen
    {
        [Singleton]
        public StatsFilterScreen filterScreen;

        [Singleton]
        public Settings settings;

        [Singleton]
        public Web web;

        [Singleton]
        public CSVManager csvManager;

        [Singleton]
        public DeviceManager deviceManager;

        public List operatorLogsList;

        public TextMeshProUGUI labelDate;
        public TextMeshProUGUI labelDevice;
        public TextMeshProUGUI labelItem;
        public TextMeshProUGUI labelOperator;
        public TextMeshProUGUI noMatchLabel;

        public Color evenRowColor = new Color32(225, 225, 225, 255);
        public Color oddRowColor = Color.white;

        /// <summary>
        /// Holds only the rows that pass the filters. Its indices are the list row indices used in
        /// OnRowAdded.
        /// </summary>
        protected List<OperatorStatsRow> rows = new List<OperatorStatsRow>();

        /// <summary>
        /// Collects entries across all days of the current request.
        /// </summary>
        protected OperatorLog operatorLog;

        [Singleton]
        public SyncLogs syncLogs;

        protected Sale currentSale;

        protected DateTime dateTime;
        protected int selectedRowIndex;

        /// <summary>
        /// PIN and pass values are never shown; both the old and the new value are replaced with
        /// this mask.
        /// </summary>
        private const string MaskedValue = "****";

        protected void Awake()
        {
            // Until a filter is applied, the range is today only.
            startDate = endDate = DateTime.Today;
        }

        private void OnEnable()
        {
            // Each listener added here is removed in OnDisable, and every enable fetches the logs
            // again.
            filterScreen.onFilterClick.AddListener(OnFilter);

            operatorLogsList.OnRowAdded.AddListener(OnRowAdded);
            Request();
        }

        private void OnDisable()
        {
            filterScreen.onFilterClick.RemoveListener(OnFilter);
            operatorLogsList.OnRowAdded.RemoveListener(OnRowAdded);

            operatorLogsList.Clear();
        }

        protected void Request()
        {
            Veil.ShowMessage("Processing operator logs...");

            // A new accumulator stops a repeated request from duplicating entries. The walk starts
            // at midnight of startDate.
            operatorLog = new OperatorLog();
            dateTime = new DateTime(startDate.Year, startDate.Month, startDate.Day);

            ProcessLog(OnLogProcessed);
        }

        protected void ProcessLog(Action<OperatorLog> callback)
        {
            // With no workplace filter the query uses Cloud.deviceId.
            var deviceId = filterDevice == null ? Cloud.deviceId : filterDevice.id;

            // The success flag is not used; the callback gets whatever log came back, which may be
            // null.
            syncLogs.Get(dateTime, deviceId, (success, operatorLog) =>
            {
                callback?.Invoke(operatorLog);
            });
        }

        protected void OnLogProcessed(OperatorLog operatorLog)
        {
            // A day with no log adds nothing.
            if (operatorLog != null)
                this.operatorLog.items.AddRange(operatorLog.items);

            // Days are fetched one after another. For a range from the 1st to the 3rd, the 1st,
            // 2nd and 3rd are fetched, and each fetch starts only after the previous callback.
            if (dateTime < endDate)
            {
                dateTime = dateTime.AddDays(1);
                ProcessLog(OnLogProcessed);
                return;
            }

            Veil.Hide();
            SetFilter();
        }

        protected void SetFilter()
        {
            // The rows are rebuilt from the whole accumulated log each time.
            rows.Clear();
            foreach (var logInfo in operatorLog.items)
            {
                var row = GetRow(logInfo);
                if (row != null)
                    rows.Add(row);
            }

            if (rows.Count <= 0)
                noMatchLabel.gameObject.SetActive(true);
            else
                noMatchLabel.gameObject.SetActive(false);

            // Sizes the list to the filtered count. OnRowAdded fills row i from rows[i].
            operatorLogsList.Init(rows.Count);

            labelDate.text = startDate.ToString("dd-MM-yyyy") + " - " + endDate.ToString("dd-MM-yyyy");

            if (filterDevice != null)
            {
                string deviceName;
                // The "web" workplace is shown by name alone; any other workplace is prefixed with
                // its index.
                if (filterDevice.id.Equals("web"))
                    deviceName = filterDevice.name;
                else
                    deviceName = $"#{filterDevice.GetIndex(deviceManager)} {filterDevice.name}";
                labelDevice.text = Dictionary.Translate("Workplace") + ": " + deviceName;
            }
            else
            {
                labelDevice.text = "";
            }

            if (filterOperator != null)
                labelOperator.text = $"{filterOperator.name}";
            else
                labelOperator.text = "";

            if (filterAction != null)
                labelItem.text = Dictionary.Translate(filterAction.ToString());
            else
                labelItem.text = "";
        }

        /// <summary>
        /// Returns null to reject an entry. When both filters are set, an entry must match both.
        /// </summary>
        protected OperatorStatsRow GetRow(OperatorLogInfo logInfo)
        {
            var row = new OperatorStatsRow()
            {
                id = logInfo.id,
                date = TimeHelper.GetDateTime(logInfo.time),
                name = logInfo.name == null ? "" : logInfo.name,
                action = logInfo.act.ToString(),
                data = logInfo.data,
            };

            if (filterAction == null && filterOperator == null)
                return row;

            if (filterOperator != null)
            {
                // The operator filter is matched against the entry's id field.
                if (!logInfo.id.Equals(filterOperator.id))
                    return null;
            }

            if (filterAction != null)
            {
                if (logInfo.act != filterAction)
                    return null;
            }

            return row;
        }

        /// <summary>
        /// A null value in any of these filter fields means no filter on that field.
        /// </summary>
        protected DateTime startDate;
        protected DateTime endDate;
        protected Operator filterOperator;
        protected OperatorLogInfo.Action? filterAction;
        protected DeviceManager.Workplace filterDevice;
        public GameObject buttonDetails;

        /// <summary>
        /// Copies every filter from the filter screen and fetches the whole range again.
        /// </summary>
        public void OnFilter()
        {
            startDate = filterScreen.StartDate;
            endDate = filterScreen.EndDate;
            filterOperator = filterScreen.Operator;
            filterDevice = filterScreen.Device;
            filterAction = filterScreen.Action;
            Request();
        }

        public void ShowFilter()
        {
            // The screen is shown first and then given the current values, so it opens with the
            // active range and filters.
            filterScreen.Show(StatsFilterScreen.ShowOptions.ShowAction);

            filterScreen.StartDate = startDate;
            filterScreen.EndDate = endDate;
            filterScreen.Operator = filterOperator;
            filterScreen.Action = filterAction;
            filterScreen.Device = filterDevice;
        }

        protected void OnRowAdded(int index, GameObject go)
        {
            var row = rows[index];
            // Expected layout: child 0 holds the date (0), name (1), action (2) and a details
            // marker (3); child 1 holds the details text.
            go.transform.GetChild(0).GetChild(0).GetComponent<TextMeshProUGUI>().text = row.date.ToString("dd-MM-yyyy HH:mm:ss");

            if (row.data != null)
            {
                buttonDetails.SetActive(true);
            }

            go.transform.GetChild(0).GetChild(1).GetComponent<TextMeshProUGUI>().text = row.name;
            // The details marker is shown only when the entry carries data.
            go.transform.GetChild(0).GetChild(3).gameObject.SetActive(!string.IsNullOrEmpty(row.data));
            go.transform.GetChild(0).GetChild(2).GetComponent<TextMeshProUGUI>().text = Dictionary.Translate(row.action);

            go.transform.GetChild(1).GetChild(0).GetComponent<TextMeshProUGUI>().text = GetFormattedData(row);
        }

        public void ExportOperatorStats()
        {
            // Nothing is exported when no rows match.
            if (rows == null || rows.Count == 0)
                return;

            Veil.ShowMessage("Exporting...");
            csvManager.ExportOperatorLog(rows, startDate, endDate);
        }

        /// <summary>
        /// Formats data by action. For ChangeRecord, data is "kind_id", so "client_abc" looks up
        /// Client "abc" and gives "Client #" plus its index; items use pid. For ChangeOp, data is
        /// Base64 of two Operator JSON objects joined by "$$$". Cancel and reverse entries return
        /// data as is, and anything else returns "". With export the text stays on one line with ";
        /// " separators; otherwise it is rich text with one changed field per line.
        /// </summary>
        public string GetFormattedData(OperatorStatsRow row, bool export = false)
        {
            if (row.action.Equals(OperatorLogInfo.Action.ChangeRecord.ToString()))
            {
                if (row.data.StartsWith("item"))
                {
                    var item = DB.current.GetRecord<Item>(row.data.Split('_')[1]);
                    return $"Item #{item.pid}";
                }

                if (row.data.StartsWith("client"))
                {
                    var client = DB.current.GetRecord<Client>(row.data.Split('_')[1]);
                    return $"Client #{client.Index}";
                }

                if (row.data.StartsWith("unit"))
                {
                    var unit = DB.current.GetRecord<Unit>(row.data.Split('_')[1]);
                    return $"Unit #{unit.Index}";
                }
                if (row.data.StartsWith("category"))
                {
                    var category = DB.current.GetRecord<Category>(row.data.Split('_')[1]);
                    return $"Category #{category.Index}";
                }
            }
            else if (row.action.Equals(OperatorLogInfo.Action.ChangeOp.ToString()))
            {
                var dataStr = Security.Base64DecodeString(row.data);
                if (dataStr.Contains("$$$"))
                {
                    // At most two parts are returned, so a "$$$" inside the second JSON stays in
                    // it. If either half is empty, fewer than two parts come back and the method
                    // returns "".
                    string[] parts = dataStr.Split(new string[] { "$$$" }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                    {
                        Operator operatorOld = JsonUtility.FromJson<Operator>(parts[0]);
                        Operator operatorNew = JsonUtility.FromJson<Operator>(parts[1]);

                        StringBuilder sb = new StringBuilder();
                        // The TextMeshPro <pos> tag starts every changed value at this same
                        // horizontal offset, so the values line up in a column.
                        var pos = 350;

                        // The record index is zero-based, so 1 is added for display.
                        sb.Append($"Operator #{DB.current.GetRecordIndex<Operator>(operatorNew.id) + 1}");

                        if (export)
                        {
                            sb.Append("; ");
                        }
                        else
                            sb.AppendLine();

                        if (!operatorOld.name.Equals(operatorNew.name))
                        {
                            sb.Append(Dictionary.Translate("Name") + ": ");
                            if (export)
                            {
                                sb.Append(operatorOld.name + " -> "
                                    + operatorNew.name + "; ");
                            }
                            else
                            {
                                sb.Append($"<pos={pos}>{operatorOld.name} -> <b>{operatorNew.name}</b></pos>");
                                    
                                sb.AppendLine();
                            }
                        }

                        // PIN changes are detected from the real values but written only as the
                        // mask.
                        if (!operatorOld.pin.Equals(operatorNew.pin))
                        {
                            sb.Append(Dictionary.Translate("PIN") + ": ");
                            if (export)
                                sb.Append($"{MaskedValue} -> {MaskedValue}; ");
                            else
                            {
                                sb.Append($"<pos={pos}>{MaskedValue} -> <b>{MaskedValue}</b></pos>");
                                    
                                sb.AppendLine();
                            }
                        }

                        if (operatorOld.pid != operatorNew.pid)
                        {
                            sb.Append(Dictionary.Translate("Printer ID") + ": ");
                            if (export)
                                sb.Append($"{operatorOld.pid} -> {operatorNew.pid}; ");
                            else
                            {
                                sb.Append($"<pos={pos}>{operatorOld.pid} -> <b>{operatorNew.pid}</b></pos>");
                                    
                                sb.AppendLine();
                            }

                        }

                        if (operatorOld.pass != operatorNew.pass)
                        {
                            sb.Append(Dictionary.Translate("Operator Pass") + ": ");
                            if (export)
                                sb.Append($"{MaskedValue} -> {MaskedValue}; ");
                            else
                            {
                                sb.Append($"<pos={pos}>{MaskedValue} -> <b>{MaskedValue}</b></pos>");
                                    
                                sb.AppendLine();
                            }
                        }

                        if (operatorOld.role != operatorNew.role)
                        {
                            sb.Append(Dictionary.Translate("Role") + ": ");
                            if (export)
                                sb.Append($"{operatorOld.role} -> {operatorNew.role}; ");
                            else
                            {
                                sb.Append($"<pos={pos}>{operatorOld.role} -> <b>{operatorNew.role}</b></pos>");
                                    
                                sb.AppendLine();
                            }
                        }

                        return sb.ToString();
                    }
                }
            }
            else if (row.action.Equals(OperatorLogInfo.Action.CancelSale.ToString()))
            {
                return row.data;
            }
            else if (row.action.Equals(OperatorLogInfo.Action.ReverseSale.ToString()))
            {
                return row.data;
            }

            return "";
        }

        public void OnEditClick(Transform transform)
        {
            var rt = transform.GetComponent<RectTransform>();

            // FocusRow later uses this index to scroll to the row.
            selectedRowIndex = transform.GetSiblingIndex() - 1;
            // A row taller than 100 is treated as expanded and collapses. Otherwise every row is
            // closed first, so only one row is open at a time. This row then grows to 400 and is
            // scrolled into view after 0.1 s.
            if (rt.rect.height > 100f)
            {
                // A width of 0 in sizeDelta leaves the width to the anchors, so only the height
                // changes.
                rt.sizeDelta = new Vector2(0, 100);
            }
            else
            {
                CloseAllDetails();
                float height = 300f;
                rt.sizeDelta = new Vector2(0, 100 + height);

                Invoke("FocusRow", 0.1f);
            }
        }

        protected void FocusRow()
        {
            var contentArea = operatorLogsList.scrollRect.content.GetComponent<RectTransform>();
            float rowHeight = operatorLogsList.scrollRect.content.transform.GetChild(0).GetComponent<RectTransform>().rect.height;
            float spacing = operatorLogsList.scrollRect.content.GetComponent<VerticalLayoutGroup>().spacing;

            // Scrolls by whole row steps. Index 4 with a row height of 100 and spacing 10 scrolls
            // to 440. The height is read from the first child.
            contentArea.anchoredPosition = new Vector2(0, (selectedRowIndex) * (rowHeight + spacing));
        }

        public void CloseAllDetails()
        {
            // Puts every row back to the collapsed height of 100.
            for (int i = 0; i < operatorLogsList.GetRowCount(); i++)
            {
                operatorLogsList.GetRow(i).GetComponent<RectTransform>().sizeDelta = new Vector2(0, 100);
            }
        }
    }
}

/*
 * Shows sales statistics for a chosen date range. Request loads one sync log per day, chaining
 * ProcessLog and OnLogProcessed until the end date, and then SetFilter turns the gathered sales
 * into rows, the total label and the graph. OnFilter copies filter values in from the filter
 * screen, and ShowFilter pushes them back. In item-aggregate mode (Items type with no item
 * chosen), sales are folded into per-item totals in itemRows instead of rows, and the list, total,
 * export and graph all switch on IsItemFilter. Clicking a sale row expands it with its lines and
 * sets currentSale for export, reversal and status checks.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ivy
{
    [Singleton]
    public class StatsScreen : Screen
    {
        [Singleton]
        public SubscriptionScreen subscriptionScreen;
        [Singleton]
        public StatsFilterScreen filterScreen;
        [Singleton]
        public Settings settings;
        [Singleton]
        public GraphScreen graphScreen;
        [Singleton]
        public SyncLogs syncLogs;
        [Singleton]
        public CSVManager csvManager;
        [Singleton]
        public Web web;
        [Singleton]
        public ReverseSaleScreen reverseSaleScreen;
        [Singleton]
        public DeviceManager deviceManager;
        [Singleton]
        public FiscalMobile fiscal;
        public List salesList;
        /// <summary>
        /// Row colours alternate in expanded sale details, and the header row of the details uses
        /// evenRowColor.
        /// </summary>
        public Color evenRowColor = new Color32(225, 225, 225, 255);
        public Color oddRowColor = Color.white;
        public TMP_Dropdown dropdownGraphType;
        public TextMeshProUGUI labelDate;
        public TextMeshProUGUI labelDevice;
        public TextMeshProUGUI labelItem;
        public TextMeshProUGUI labelOperator;
        public TextMeshProUGUI noMatchLabel;
        public TextMeshProUGUI labelTotal;

        /// <summary>
        /// Holds every sale gathered across the days of the current request; each day's log items
        /// are appended to it.
        /// </summary>
        protected SalesLog salesLog;
        public Sale currentSale;
        protected List<StatsRow> rows = new List<StatsRow>();
        /// <summary>
        /// Day cursor for the log chain; it starts at startDate's date and moves forward one day
        /// per ProcessLog.
        /// </summary>
        protected DateTime dateTime;
        /// <summary>
        /// Index into rows of the last expanded sale; FocusRow also uses it to scroll to that sale.
        /// </summary>
        protected int selectedRowIndex;
        /// <summary>
        /// Per-item totals keyed by item id, filled by GetRow only in item-aggregate mode.
        /// itemRowsList is a snapshot of it that the list and export index by position.
        /// </summary>
        protected Dictionary<string, StatsItemRow> itemRows = new Dictionary<string, StatsItemRow>();
        protected List<StatsItemRow> itemRowsList = new List<StatsItemRow>();

        protected DateTime startDate;
        protected DateTime endDate;
        protected Item filterItem;
        protected Operator filterOperator;
        protected DeviceManager.Workplace filterDevice;
        protected Sale.Status filterSaleStatus;
        protected StatsFilterScreen.StatsFilterType filterType;
        protected string filterDocNo;

        protected void Awake()
        {
            // Both dates default to today, so the first Request on enable loads only today's log.
            startDate = endDate = DateTime.Today;
        }

        void OnEnable()
        {
            // OnDisable removes these listeners, so each enable adds them once.
            filterScreen.onFilterClick.AddListener(OnFilter);
            salesList.OnRowAdded.AddListener(OnRowAdded);
            FillDropdown();
            Request();
        }

        public void ExportSales()
        {
            // In item-aggregate mode the per-item totals are exported with "_Items" added to the
            // name; otherwise the sales behind the current rows are exported. Either branch
            // returns without writing anything when there is nothing to export.
            if (IsItemFilter())
            {
                if (itemRowsList == null || itemRowsList.Count == 0)
                    return;

                csvManager.ExportItemSales(itemRowsList, startDate, endDate, GetCSVFilename() + "_Items");
            }
            else
            {
                if (rows == null || rows.Count == 0)
                    return;

                List<Sale> data = new List<Sale>();
                data.Clear();

                foreach (StatsRow row in rows)
                    data.Add(row.sale);
                
                csvManager.ExportSales(data, startDate, endDate, GetCSVFilename());
                OpenCSVFolder();
            }
        }

        void OnDisable()
        {
            filterScreen.onFilterClick.RemoveListener(OnFilter);
            salesList.OnRowAdded.RemoveListener(OnRowAdded);
            salesList.Clear();
            // Clearing the list and the graph on disable means the next enable starts from a fresh
            // Request.
            graphScreen.graph.Clear();
        }

        public void FillDropdown()
        {
            List<string> options = new List<string>();
            // Entry 0 plots amounts. Entry 1, quantity, exists only when a single item is
            // filtered, which matches the value checks in DrawGraph.
            options.Add("Total amount".Translate());

            if (filterItem != null)
                options.Add("Quantity".Translate());

            dropdownGraphType.ClearOptions();
            dropdownGraphType.AddOptions(options);
            // Resetting to 0 keeps the selection valid when the quantity entry disappears.
            dropdownGraphType.value = 0;
        }

        #region Stats
        protected void Request()
        {
            graphScreen.Init();
            Veil.ShowMessage("Processing sale logs...");
            // A new log replaces the old one, so results of the previous request are not mixed in.
            salesLog = new SalesLog();
            // Drops any time part, so the cursor steps through whole days and the date format in
            // ProcessLog names each day's log.
            dateTime = new DateTime(startDate.Year, startDate.Month, startDate.Day);
            ProcessLog(OnLogProcessed);
        }

        protected void ProcessLog(Action<SalesLog> callback)
        {
            // Without a device filter, the logs of this device are read.
            string deviceId = filterDevice == null ? Cloud.deviceId : filterDevice.id;
            string className = "";
            string date = dateTime.ToString("yyyyMMdd");

            // The log name is a status prefix followed by the day as yyyyMMdd; only the finished,
            // canceled and reversed statuses have a log.
            if (filterSaleStatus == Sale.Status.Finished)
                className = "sales_" + date;
            else if (filterSaleStatus == Sale.Status.Canceled)
                className = "csales_" + date;
            else if (filterSaleStatus == Sale.Status.Reversed)
                className = "rsales_" + date;

            // For any other status nothing is requested and the callback is not called, so the day
            // chain started by Request stops here.
            if (string.IsNullOrEmpty(className))
                return;

            // The callback runs whether or not the fetch succeeded; OnLogProcessed skips a null
            // log.
            syncLogs.Get(className, deviceId, (bool success, SalesLog salesLog) =>
            {
                if (callback != null)
                    callback(salesLog);
            });
        }

        protected void OnLogProcessed(SalesLog salesLog)
        {
            // A missing day adds nothing, and the chain still moves on to the next day.
            if (salesLog != null)
                this.salesLog.items.AddRange(salesLog.items);

            // Days are requested one after another, each from the previous callback. For example,
            // a start on the 1st and an end on the 3rd fetch the 1st, 2nd and 3rd; after the 3rd
            // the cursor equals endDate and the chain ends.
            if (dateTime < endDate)
            {
                dateTime = dateTime.AddDays(1);
                ProcessLog(OnLogProcessed);
            }
            else
            {
                // The veil is hidden and the rows are built only after the last day.
                Veil.Hide();
                SetFilter();
            }
        }

        protected void SetFilter()
        {
            // Both collections are rebuilt from salesLog on each call; GetRow fills itemRows as a
            // side effect.
            rows.Clear();
            itemRows.Clear();

            foreach (var sale in salesLog.items)
            {
                StatsRow row = GetRow(sale);

                if (row != null)
                    rows.Add(row);
            }

            // The snapshot is taken after all sales are folded in and before the list is
            // initialised, since OnRowAdded reads it by index.
            itemRowsList = itemRows.Values.ToList();
            bool isItemFilter = IsItemFilter();

            // The empty label checks whichever collection the current mode displays.
            if (!isItemFilter && rows.Count <= 0 ||
                isItemFilter && itemRows.Count <= 0)
                noMatchLabel.gameObject.SetActive(true);
            else
                noMatchLabel.gameObject.SetActive(false);

            // The list gets the count of the collection that OnRowAdded will index.
            if (isItemFilter)
                salesList.Init(itemRows.Count);
            else
                salesList.Init(rows.Count);

            labelDate.text = startDate.ToString("dd-MM-yyyy") + " - " + endDate.ToString("dd-MM-yyyy");
            
            if (filterDevice != null)
            {
                string deviceName;

                // The "web" workplace is shown by name only; other workplaces get their index from
                // deviceManager, e.g. "#2 Bar".
                if (filterDevice.id.Equals("web"))
                {
                    deviceName = filterDevice.name;
                }
                else
                    deviceName = $"#{filterDevice.GetIndex(deviceManager)} {filterDevice.name}";

                labelDevice.text = "Workplace".Translate() + ": " + deviceName;
            }
            else
                labelDevice.text = "";

            if (filterItem != null)
                labelItem.text = $"{filterItem.name}";
            else
                labelItem.text = "";

            if (filterOperator != null)
                labelOperator.text = $"{filterOperator.name}";
            else
                labelOperator.text = "";

            // The total and the graph are built from the rows just filtered.
            RefreshTotal();

            DrawGraph();
        }

        protected void RefreshTotal()
        {
            double total = 0;

            // In item-aggregate mode the total sums per-item amounts. Otherwise it sums row
            // amounts, which are whole sale totals or, with an item filter, only that item's
            // lines.
            if (IsItemFilter())
            {
                foreach (StatsItemRow row in itemRowsList)
                    total += row.amount;
            }
            else
            {
                foreach (StatsRow row in rows)
                {
                    // Rows without a sale add nothing.
                    if (row.sale == null)
                        continue;

                    total += row.amount;
                }
            }

            labelTotal.text = string.Format("{0}: {1:0.00} {2}", "Total".Translate(), total, settings.GetString("currency", ""));
        }

        protected StatsRow GetRow(Sale sale)
        {
            // The row is prefilled with the whole sale total and no quantity; the item branch
            // below overwrites both.
            StatsRow row = new StatsRow();
            row.date = TimeHelper.GetDateTime(sale.time);
            row.quantity = 0;
            row.amount = sale.total;
            row.sale = sale;

            // Sales whose fin flag is false are never counted.
            if (!sale.fin)
                return null;

            // A plain sales listing with no item, operator or document filter takes each finished
            // sale as it is.
            if (filterType == StatsFilterScreen.StatsFilterType.Sales && filterItem == null && filterOperator == null && string.IsNullOrEmpty(filterDocNo))
                return row;

            // The operator id is matched against the sale's op converted to a string.
            if (filterOperator != null && !sale.op.ToString().Equals(filterOperator.id))
                return null;

            // The document filter matches part of the document number or the total formatted with
            // two decimals in the current culture, e.g. a total of 12.5 matches "12.50".
            if (!string.IsNullOrEmpty(filterDocNo) && (!sale.docNo.Contains(filterDocNo) && !sale.total.ToString("0.00").Equals(filterDocNo)))
                return null;

            // With an item filter, the row carries only that item's lines: quantity sums qty, and
            // amount sums qty times price. For example, lines of 2 and 1 at 1.50 give quantity 3
            // and amount 4.50. A sale without the item is dropped.
            if (filterItem != null)
            {
                double amount = 0;
                double quantity = 0;

                foreach (SaleInfo saleItem in sale.data)
                {
                    if (saleItem.item.Equals(filterItem.id))
                    {
                        quantity += saleItem.qty;
                        amount += saleItem.qty * saleItem.price;
                    }
                }

                if (quantity > 0)
                {
                    row.quantity = quantity;
                    row.amount = amount;
                    return row;
                }
                else
                    return null;
            }
            else
            {
                // In Items mode with no item chosen, each line is added into itemRows and the sale
                // yields no row, so rows stays empty and the list shows per-item totals. The
                // operator and document filters above still apply first.
                if (filterType == StatsFilterScreen.StatsFilterType.Items)
                {
                    foreach (SaleInfo saleItem in sale.data)
                    {
                        if (!itemRows.ContainsKey(saleItem.item))
                        {
                            // The item name is read once, when the item first appears; later sales
                            // only add to its quantity and amount. An item deleted since keeps the
                            // name it was sold under.
                            itemRows.Add(saleItem.item, new StatsItemRow { id = saleItem.item, name = DB.current.GetRecord<Item>(saleItem.item)?.name ?? saleItem.itemN, quantity = 0, amount = 0 });
                        }

                        StatsItemRow itemRow = itemRows[saleItem.item];
                        itemRow.quantity += saleItem.qty;
                        itemRow.amount += saleItem.qty * saleItem.price;
                    }

                    return null;
                }
            }

            // Reached when no item is filtered and the type is not Items, by a sale that passed
            // the operator and document checks.
            return row;
        }
        #endregion

        #region Filter
        public void OnFilter()
        {
            // Filter values are copied before Request, which reads them when building the log name
            // and the rows.
            startDate = filterScreen.StartDate;
            endDate = filterScreen.EndDate;
            filterItem = filterScreen.Item;
            filterOperator = filterScreen.Operator;
            filterDevice = filterScreen.Device;
            filterSaleStatus = filterScreen.SaleStatus;
            filterType = filterScreen.FilterType;
            filterDocNo = filterScreen.docNumberInput.text;
            Request();
            // The dropdown is rebuilt after Request, so the quantity option follows the new item
            // filter.
            FillDropdown();
        }

        public void OnLanguageChange()
        {
            // Option labels are translated, so they are rebuilt when the language changes.
            FillDropdown();
        }
        #endregion

        public void ShowFilter()
        {
            // The current filters are written back, so the filter screen opens with what is shown.
            filterScreen.Show(StatsFilterScreen.ShowOptions.ShowItem);
            filterScreen.StartDate = startDate;
            filterScreen.EndDate = endDate;
            filterScreen.Item = filterItem;
            filterScreen.Operator = filterOperator;
            filterScreen.Device = filterDevice;
            filterScreen.SaleStatus = filterSaleStatus;
            filterScreen.FilterType = filterType;
            filterScreen.docNumberInput.text = filterDocNo;
        }

        #region Sale row details
        protected void OnRowAdded(int index, GameObject go)
        {
            if (IsItemFilter())
            {
                // Item-aggregate rows show the name, the quantity with the item's unit, and the
                // amount. The details control (child 3) is hidden, since there is no single sale
                // to expand.
                StatsItemRow row = itemRowsList[index];
                // name
                TextMeshProUGUI text = go.transform.GetChild(0).GetChild(0).GetComponent<TextMeshProUGUI>();
                text.text = row.name;

                // quantity
                text = go.transform.GetChild(0).GetChild(1).GetComponent<TextMeshProUGUI>();
                // An item or unit no longer in the DB leaves the unit name empty.
                Unit unit = DB.current.GetRecord<Unit>(DB.current.GetRecord<Item>(row.id)?.unit);
                text.text = string.Format("{0} {1}", row.quantity.ToString("0.000"), unit?.name);

                // amount
                text = go.transform.GetChild(0).GetChild(2).GetComponent<TextMeshProUGUI>();
                text.text = string.Format("{0} {1}", row.amount.ToString("0.00"), settings.GetString("currency", ""));

                go.transform.GetChild(0).GetChild(3).gameObject.SetActive(false);
            }
            else
            {
                StatsRow row = rows[index];
                // date
                TextMeshProUGUI text = go.transform.GetChild(0).GetChild(0).GetComponent<TextMeshProUGUI>();
                // Shows the date and time, then the document number in smaller text on a second
                // line.
                text.text = $"{row.date.ToString("dd-MM-yyyy HH:mm:ss")}\n{(row.sale != null ? "<size=70%>" + row.sale.docNo + "</size>" : "")}";

                // quantity
                text = go.transform.GetChild(0).GetChild(1).GetComponent<TextMeshProUGUI>();
                // With an item filter, the row shows that item's quantity and cannot expand;
                // without one, the details control is shown.
                if (filterItem != null)
                {
                    Unit unit = DB.current.GetRecord<Unit>(filterItem.unit);
                    text.text = $"{row.quantity.ToString("0.000")} {unit.name}";
                    go.transform.GetChild(0).GetChild(3).gameObject.SetActive(false);
                }
                else
                {
                    text.text = "";
                    go.transform.GetChild(0).GetChild(3).gameObject.SetActive(true);
                }

                // amount
                text = go.transform.GetChild(0).GetChild(2).GetComponent<TextMeshProUGUI>();
                text.text = $"{row.amount.ToString("0.00")} {settings.GetString("currency", "")}";
            }
        }
        #endregion

        #region Click sale row details
        public void OnEditClick(Transform transform)
        {
            // transform is the clicked row; its nested list holds the expanded sale lines.
            BaseList list = transform.GetComponentInChildren<BaseList>();
            RectTransform rt = transform.GetComponent<RectTransform>();
            // The sibling index is one ahead of the index in rows, so the content's first child is
            // not counted.
            selectedRowIndex = transform.GetSiblingIndex() - 1;

            // A row taller than the collapsed 100 is open, so a second click collapses it and
            // drops its lines.
            if (rt.rect.height > 100)
            {
                rt.sizeDelta = new Vector2(0, 100);
                list.Clear();
                return;
            }

            // Only one sale is open at a time.
            CloseAllDetails();
            string currency = settings.GetString("currency", "");

            // Units are indexed by id for the line rows. Ids must be unique and each item's unit
            // must be present, because Add and the indexer throw otherwise.
            var units = DB.current.GetRecords<Unit>();
            Dictionary<string, Unit> unitDict = new Dictionary<string, Unit>();
            foreach (Unit unit in units)
                unitDict.Add(unit.id, unit);

            // currentSale is what export, reversal and status checks act on.
            currentSale = rows[selectedRowIndex].sale;

            Operator op = DB.current.GetRecord<Operator>(currentSale.op);
            GameObject go = list.AddRow();
            go.GetComponent<Image>().color = evenRowColor;
            TextMeshProUGUI text = go.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
            text.text = op != null ? $"{"Operator".Translate()}: {op.name}" : "";

            text = go.transform.GetChild(1).GetComponent<TextMeshProUGUI>();
            text.text = "";

            text = go.transform.GetChild(2).GetComponent<TextMeshProUGUI>();
            text.text = "";

            if (!string.IsNullOrEmpty(currentSale.eik))
                go.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text = $"Vat No: {currentSale.eik}\n";

            // The invoice number is zero-padded to ten digits, e.g. "123" becomes "0000000123".
            if (!string.IsNullOrEmpty(currentSale.invNo))
                go.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text += $"Inv No: {currentSale.invNo.PadLeft(10, '0')}";

            // The header's child 3 control is shown only for the "bg" region, finished sales and
            // operators other than Accountant.
            go.transform.GetChild(3).gameObject.SetActive(Cloud.region.Equals("bg") && filterSaleStatus == Sale.Status.Finished && Cloud.op.role != Operator.Role.Accountant);

            int i = 0;

            foreach (var saleItem in currentSale.data)
            {
                // i is 1 for the first line, so the lines start with oddRowColor after the
                // even-coloured header.
                i++;
                var item = DB.current.GetRecord<Item>(saleItem.item);

                GameObject saleGo = list.AddRow();
                saleGo.GetComponent<Image>().color = i % 2 == 1 ? oddRowColor : evenRowColor;

                // Lines whose item is gone show no name or unit, only quantity and price.
                if (item != null)
                {
                    saleGo.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = item.name;
                    saleGo.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text = string.Format("{0:0.000}{1}\n{2:0.00}{3}", saleItem.qty, unitDict[item.unit].name.PadLeft(4, ' '), saleItem.price, settings.GetString("currency", "").PadLeft(4, ' '));
                }
                else
                {
                    saleGo.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = "";
                    saleGo.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text = string.Format("{0:0.000}\n{1:0.00}{2}", saleItem.qty, saleItem.price, settings.GetString("currency", "").PadLeft(4, ' '));
                }

                // The line total is price times quantity, e.g. 3 at 1.50 shows 4.50.
                saleGo.transform.GetChild(2).GetComponent<TextMeshProUGUI>().text = string.Format("{0:0.00} {1}", saleItem.price * saleItem.qty, currency);
            }

            // Adds the header plus each line at 60 units on top of the collapsed 100, e.g. three
            // lines give 100 + 4 × 60 = 340.
            float rowHeight = (currentSale.data.Count + 1) * 60;
            rt.sizeDelta = new Vector2(0, 100 + rowHeight);

            // FocusRow runs 0.1 s later to scroll the opened row into place.
            Invoke(nameof(FocusRow), 0.1f);

            CheckSaleStatus();
        }

        protected void FocusRow()
        {
            RectTransform rt = salesList.scrollRect.content.GetComponent<RectTransform>();

            float rowHeight = rt.transform.GetChild(0).GetComponent<RectTransform>().rect.height;
            float spacing = salesList.scrollRect.content.GetComponent<VerticalLayoutGroup>().spacing;
            // The offset is the row index times row height plus spacing, e.g. index 3 with rows
            // 100 high and spacing 10 scrolls 330 down.
            rt.anchoredPosition = new Vector2(0, selectedRowIndex * (rowHeight + spacing));
        }

        public void CloseAllDetails()
        {
            // Every row is collapsed to 100 and its line list is cleared.
            for (int i = 0; i < salesList.GetRowCount(); i++)
            {
                salesList.GetRow(i).GetComponent<RectTransform>().sizeDelta = new Vector2(0, 100);
                salesList.GetRow(i).GetComponentInChildren<BaseList>().Clear();
            }
        }

        public void OnTypeDropdownChange()
        {
            // Dropdown changes while the screen's object is inactive do not redraw.
            if (!gameObject.activeSelf)
                return;

            DrawGraph();
        }
        #endregion

        #region Graph
        protected void DrawGraph()
        {
            graphScreen.Init();
            double[] data;
            
            // Counts days inclusively, e.g. the 1st to the 3rd gives 3.
            int numOfDays = (int)((endDate.Date - startDate.Date).TotalDays + 1);
            // Item-aggregate mode has no rows to plot, so an all-zero day series keeps the axis
            // for the range.
            if (IsItemFilter())
            {
                data = new double[numOfDays];

                for (int i = 0; i < numOfDays; i++)
                    data[i] = 0;
                
                graphScreen.Add(data, GraphScreen.GraphType.Days, startDate);
                return;
            }

            // A single day plots 24 hourly buckets, indexed by each row's hour.
            if (numOfDays == 1)
            {
                data = new double[24];

                for (int i = 0; i < rows.Count; i++)
                {
                    int index = rows[i].date.Hour;

                    if (filterItem != null)
                    {
                        // The quantity series is reachable only with an item filter, since only
                        // then does the dropdown offer it.
                        if (dropdownGraphType.value == 0) {
                            data[index] += rows[i].amount;
                        }
                        else if (dropdownGraphType.value == 1)
                        {
                            data[index] += rows[i].quantity;
                        }
                    }
                    else
                    {
                        data[index] += rows[i].amount;
                    }
                }

                graphScreen.Add(data, GraphScreen.GraphType.Hours);
            }
            else
            {
                data = new double[numOfDays];

                for (int i = 0; i < rows.Count; i++)
                {
                    // The day bucket is the row date minus the start date, e.g. a sale on the 2nd
                    // with a start on the 1st lands in bucket 1.
                    int index = (int)rows[i].date.Date.Subtract(startDate.Date).TotalDays;

                    if (filterItem != null)
                    {
                        if (dropdownGraphType.value == 0)
                        {
                            data[index] += rows[i].amount;
                        }
                        else if (dropdownGraphType.value == 1)
                        {
                            data[index] += rows[i].quantity;
                        }
                    }
                    else
                    {
                        data[index] += rows[i].amount;
                    }
                }
                
                graphScreen.Add(data, GraphScreen.GraphType.Days, startDate);
            }
        }
        #endregion

        #region Export/Reversal
        public void OnReverseClick()
        {
            // Reversal, detail export and the status check need a sale opened through OnEditClick.
            if (currentSale == null)
                return;

            reverseSaleScreen.Show();
        }

        public void ExportSale()
        {
            if (currentSale == null)
                return;

            csvManager.ExportSaleDetails(currentSale, GetCSVFilename());
            OpenCSVFolder();
        }

        protected void OpenCSVFolder()
        {
            // CSV files live under the account's folder in persistent data; the folder is opened
            // through the shell.
            string filepath = Application.persistentDataPath + "/" + Cloud.account + "/csv";
            filepath = filepath.Replace(@"/", @"\");   // explorer doesn't like front slashes
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = filepath,
                UseShellExecute = true,
                Verb = "open"
            });
        }

        protected bool IsItemFilter()
        {
            // Item-aggregate mode means the Items type with no single item chosen. With an item
            // chosen, GetRow instead yields one row per sale.
            return filterType == StatsFilterScreen.StatsFilterType.Items && filterItem == null;
        }

        protected string GetCSVFilename()
        {
            // Finished sales and any other status export as "Sales".
            string filename = "Sales";

            if (filterSaleStatus == Sale.Status.Reversed)
                filename = "ReversedSales";
            else if (filterSaleStatus == Sale.Status.Canceled)
                filename = "CanceledSales";

            return filename;
        }

        public void CheckSaleStatus()
        {
            if (currentSale == null)
                return;

            // Status checks run only with a fiscal printer attached and in debug mode.
            if (fiscal.printer == null || !Cloud.isDebug)
                return;

            // The full document number is kept for the sync, while only its last '-' part is sent
            // to the printer as a number, e.g. "A-12-345" gives 345.
            var stringDocNo = currentSale.docNo.Clone() as string;
            var parts = currentSale.docNo.Split('-');
            fiscal.printer.ClearQueue();
            int docNo = Ivy.Math.GetInt(parts[parts.Length - 1]);
            KlenReportCommand klenCmd = new KlenReportCommand(fiscal.printer, docNo);
            // When the printer command finishes, its data is sent together with the full document
            // number.
            klenCmd.Finished += (FiscalPrinterCommand cmd) =>
            {
                SyncStatus(stringDocNo, klenCmd.data);
            };

            klenCmd.Send();
        }

        protected void SyncStatus(string name, string data)
        {
            // The result body is parsed only when the request succeeded.
            Cloud.Request(new SyncSaleStatusRequest(name, data), (bool success, string result) =>
            {
                CloudResponse response = null;

                if (success)
                    response = JsonUtility.FromJson<CloudResponse>(result);

                if (response != null)
                {
                    if (response.success)
                    {
                        
                    }
                }
                
            });
        }
        #endregion
    }
}

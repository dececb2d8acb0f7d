/*
 * Each test sets up a shop through the ShopTest helpers, rings up sales on the register, opens a
 * statistics screen and waits for its rows, then reads the rows' text through fixed child indexes.
 * Filter and Export stand in for a person using the filter screen and the save dialog. The results
 * are checked against the logged sales, the printed paper, the server's copy of the logs and the
 * operator log. Filter settings persist between calls, so a test resets a field before it moves on
 * to the next one.
 */
using System;
using System.IO;
using System.Linq;
using SFB;
using TMPro;
using UnityEngine;
using Xunit;

namespace Ivy.Tests
{
    // The statistics behind the register: the sales logs, here and on the server, the sales and
    // item statistics with their graph and CSV, the reversal of a sale and the operator log.
    public class StatsTests : ShopTest
    {
        /// <summary>
        /// Day stamp used in log names, so "sales_" + Today names the day's sales log.
        /// </summary>
        static string Today => DateTime.Now.ToString("yyyyMMdd");

        /// <summary>
        /// Looked up again on every access.
        /// </summary>
        static StatsScreen Stats => Get<StatsScreen>();

        /// <summary>
        /// The row's first child holds the columns: part 0 is the date with the document number, or
        /// the item name, part 1 the quantity, part 2 the amount.
        /// </summary>
        static string Text(GameObject row, int part)
        {
            return row.transform.GetChild(0).GetChild(part).GetComponent<TMP_Text>().text;
        }

        /// <summary>The amounts of the statistics' rows.</summary>
        static string[] Amounts()
        {
            // Reads column 2 of every row in list order, so the assertions also check the order.
            return Enumerable.Range(0, Stats.salesList.GetRowCount()).Select(i => Text(Stats.salesList.GetRow(i), 2)).ToArray();
        }

        /// <summary>Opens the filter, sets it as a person does and applies it.</summary>
        void Filter(Action<StatsFilterScreen> set)
        {
            Stats.ShowFilter();
            set(Get<StatsFilterScreen>());
            Get<StatsFilterScreen>().OnFilterButtonClick();
            // Waits until no message is shown before the test reads the list.
            RunUntil(() => Message() == null);
        }

        /// <summary>The file an export writes into the folder the dialog is given.</summary>
        static string Export(Action export)
        {
            // A new folder each time, so Single below finds only the file the export wrote and
            // throws if there is none or more than one.
            string folder = TestApp.NewDataFolder();
            // Queues the folder as the answer to the next folder dialog.
            StandaloneFileBrowser.Enqueue(folder);
            // The sales exports then open the folder in Windows' Explorer, which this machine lacks.
            Exception error = Record.Exception(export);
            // Only a Win32Exception is let through; any other error fails the test with its text.
            Assert.True(error == null || error is System.ComponentModel.Win32Exception, error?.ToString());
            return File.ReadAllText(Directory.GetFiles(folder).Single());
        }

        [Fact]
        public void TheDaysSalesAreListedWithTotalDetailsHourlyGraphItemsAndCsv()
        {
            Shop();
            Open("Register");
            // Two sales: two Colas at 2.40 make 4.80, Cheese 14.00 and Water 10.00 make 24.00, so
            // 28.80 in all.
            Sell("Cola", "Cola");
            Sell("Cheese", "Water");
            Sale[] sales = Logged("sales");
            Open("Statistics/Sales");
            RunUntil(() => Stats.salesList.GetRowCount() == 2);
            Assert.Equal(new[] { "4.80 лв", "24.00 лв" }, Amounts());
            Assert.Equal("Total: 28.80 лв", Stats.labelTotal.text);
            // The first column holds the date and time, then the document number at 70% size.
            Assert.Equal(sales[1].dateTime.ToString("dd-MM-yyyy HH:mm:ss") + "\n<size=70%>" + sales[1].docNo + "</size>", Text(Stats.salesList.GetRow(1), 0));

            GameObject row = Stats.salesList.GetRow(1);
            // Expands the second sale's row in place with its details list.
            Stats.OnEditClick(row.transform);
            BaseList details = row.GetComponentInChildren<BaseList>();
            // A header row with the operator, then one row each for Cheese and Water.
            Assert.Equal(3, details.GetRowCount());
            Assert.Equal("Operator: Manager", details.GetRow(0).transform.GetChild(0).GetComponent<TMP_Text>().text);
            Assert.True(details.GetRow(0).transform.GetChild(3).gameObject.activeSelf);
            // Double spaces are collapsed before comparing the column texts.
            Assert.Equal(new[] { "Cheese", "1.000 бр.\n14.00 лв", "14.00 лв" },
                Enumerable.Range(0, 3).Select(i => details.GetRow(1).transform.GetChild(i).GetComponent<TMP_Text>().text.Replace("  ", " ")));
            // The expanded row grows to 280 units high.
            Assert.Equal(280, row.GetComponent<RectTransform>().sizeDelta.y);
            // Another sale's details close these; opened again, they list the sale once.
            Stats.OnEditClick(Stats.salesList.GetRow(0).transform);
            Stats.OnEditClick(row.transform);
            Assert.Equal(3, details.GetRowCount());

            GraphScreen graph = Get<GraphScreen>();
            // The day's axis is labelled every six hours, with an empty last label.
            Assert.Equal(new[] { "0:00", "6:00", "12:00", "18:00", "" }, graph.textX.Select(t => t.text));
            Assert.Equal(new[] { "0", "14", "29" }, graph.textY.Select(t => t.text));
            // One value per hour of the day.
            double[] hours = Get<Graph>().lines[0].values;
            Assert.Equal(24, hours.Length);
            // If both sales fall in the same hour, that hour alone holds 28.80; if, say, they land
            // at 13:59 and 14:00, hours 13 and 14 hold 4.80 and 24.00, and the sum is checked to
            // two decimals.
            Assert.Equal(28.8, hours[sales[0].dateTime.Hour] + (sales[1].dateTime.Hour != sales[0].dateTime.Hour ? hours[sales[1].dateTime.Hour] : 0), 2);

            string csv = Export(Stats.ExportSales);
            // The sales export writes a line per sale, starting with its number, operator and
            // total.
            Assert.Contains(sales[1].docNo + ",Manager,24.00,6.00,2.82,24.00,0.00,0.00,0.00,0.00,,", csv);
            // ExportSale exports the sale whose details were opened last, the second one, hence
            // its Cheese line.
            csv = Export(Stats.ExportSale);
            Assert.Contains(sales[1].docNo + ",", csv);
            Assert.Contains(",4,Cheese,1.000,бр.,14.00,6.00,14.00", csv);

            // Switched to items, the list has one row per item with its amount: Cola 4.80 for two
            // units, Cheese 14.00, Water 10.00, and the same total.
            Filter(f => f.filterTypeDropdown.value = (int)StatsFilterScreen.StatsFilterType.Items);
            Assert.Equal(new[] { "4.80 лв", "14.00 лв", "10.00 лв" }, Amounts());
            Assert.Equal(new[] { "Cola", "2.000 бр." }, new[] { 0, 1 }.Select(i => Text(Stats.salesList.GetRow(0), i)));
            Assert.Equal("Total: 28.80 лв", Stats.labelTotal.text);
            csv = Export(Stats.ExportSales);
            Assert.Contains("1,Cola,2.000,бр.,4.80", csv);

            // An item deleted since is listed under the name it was sold as.
            OtherDevice(new DBDeleteRequest(JsonUtility.ToJson(DB.current.GetRecord<Item>("cola")), typeof(Item).ToString()));
            Scene.Find("App/UI/MainMenu/menusParent/Synchronize").GetComponent<MenuPing>().OnAction();
            RunUntil(() => DB.current.GetRecord<Item>("cola") == null && Message() == null);
            // Switching to sales and back makes the item list build again after the deletion.
            Filter(f => f.filterTypeDropdown.value = (int)StatsFilterScreen.StatsFilterType.Sales);
            Filter(f => f.filterTypeDropdown.value = (int)StatsFilterScreen.StatsFilterType.Items);
            // The quantity then has no unit after it.
            Assert.Equal(new[] { "Cola", "2.000 " }, new[] { 0, 1 }.Select(i => Text(Stats.salesList.GetRow(0), i)));
        }

        [Fact]
        public void TheFiltersSelectByOperatorStatusAmountNumberItemAndPeriod()
        {
            Shop();
            Open("Register");
            // Cola makes 2.40, and Water with Juice makes 19.00.
            Sell("Cola");
            Sell("Water", "Juice");
            // A third sale is cancelled by the printer and stays open.
            RingUp("Cheese");
            Get<SalesScreen>().OnTotalButtonClick();
            // With paper near its end the print fails, and the sale goes to the csales log.
            Printer().PaperNearEnd = true;
            Print();
            RunUntil(() => Logged("csales").Length == 1);
            Get<PaymentScreen>().OnCloseButtonClick();
            Sale[] sales = Logged("sales");

            Open("Statistics/Sales");
            RunUntil(() => Stats.salesList.GetRowCount() == 2);
            // Operator index 2 is Anna, who sold nothing; the labels name her and show a zero
            // total.
            Filter(f => f.operatorDropdown.value = 2);
            Assert.True(Stats.noMatchLabel.gameObject.activeSelf);
            Assert.Equal(("Anna", "Total: 0.00 лв"), (Stats.labelOperator.text, Stats.labelTotal.text));
            Filter(f => f.operatorDropdown.value = 1);
            Assert.Equal(new[] { "2.40 лв", "19.00 лв" }, Amounts());

            // The number field also matches an amount, so "19.00" keeps only that sale.
            Filter(f => f.docNumberInput.text = "19.00");
            Assert.Equal(new[] { "19.00 лв" }, Amounts());
            // The tail of the number from its tenth character on is enough to match.
            Filter(f => f.docNumberInput.text = sales[0].docNo.Substring(9));
            Assert.Equal(new[] { "2.40 лв" }, Amounts());
            // Cleared so that the later filters see every number.
            Filter(f => f.docNumberInput.text = "");

            // Only the sale the printer cancelled has this status.
            Filter(f => f.saleStatusDropdown.value = (int)Sale.Status.Canceled);
            Assert.Single(Amounts());
            Filter(f => f.saleStatusDropdown.value = (int)Sale.Status.Reversed);
            Assert.True(Stats.noMatchLabel.gameObject.activeSelf);
            // Set back to finished sales for the rest of the test.
            Filter(f => f.saleStatusDropdown.value = (int)Sale.Status.Finished);

            Filter(f =>
            {
                f.filterTypeDropdown.value = (int)StatsFilterScreen.StatsFilterType.Items;
                // Typing part of a name lists the matching items; the first row is picked.
                Type(f.itemInput, "wat");
                f.OnItemClick(f.itemsList.GetRow(0));
            });
            Assert.Equal("Water", Stats.labelItem.text);
            Assert.Equal(new[] { "10.00 лв" }, Amounts());
            Assert.Equal("1.000 бр.", Text(Stats.salesList.GetRow(0), 1));
            Stats.dropdownGraphType.value = 1;
            // The values then sum to 1, the one unit of Water listed above, not its 10.00.
            Assert.Equal(1, Get<Graph>().lines[0].values.Sum());
            // Drawn again at once, the line animates once and is then left alone.
            LineRenderer line = Get<Graph>().lines[0].lineRenderer;
            Wait(0.5f);
            line.positionCount = 0;
            Wait(0.1f);
            Assert.Equal(0, line.positionCount);

            // From the 1st of last month (the calendar moved a month back) to today: a point a day.
            Filter(f =>
            {
                f.Item = null;
                f.filterTypeDropdown.value = (int)StatsFilterScreen.StatsFilterType.Sales;
                f.SetStartDate();
                f.calendar.ChangeMonth(-1);
                f.calendar.Hide();
            });
            // The first day of last month.
            DateTime first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
            Assert.Equal(first.ToString("dd-MM-yyyy") + " - " + DateTime.Today.ToString("dd-MM-yyyy"), Stats.labelDate.text);
            Assert.Equal(new[] { "2.40 лв", "19.00 лв" }, Amounts());
            double[] days = Get<Graph>().lines[0].values;
            // One point per day, both ends included: on 15 March the range starts on 1 February,
            // 42 days back, so it has 43 points in a non-leap year.
            Assert.Equal((DateTime.Today - first).Days + 1, days.Length);
            // Both sales fall today: 2.40 + 19.00.
            Assert.Equal(21.4, days.Last(), 2);
            Assert.Equal(first.ToString("dd-MM"), Get<GraphScreen>().textX[0].text);
            Filter(f =>
            {
                // With the end date also taken a month back, today's sales fall outside the range.
                f.SetEndDate();
                f.calendar.ChangeMonth(-1);
                f.calendar.Hide();
            });
            Assert.True(Stats.noMatchLabel.gameObject.activeSelf);
        }

        [Fact]
        public void SalesLogsGoUpToTheServerAndTheStatisticsReadAnotherWorkplaces()
        {
            var other = new SalesLog();
            // A sale from another workplace, encrypted with the app's key the same way the app
            // sends its logs.
            other.items.Add(new Sale { docNo = "DY000001-0001-0000042", total = 7, time = Now(), op = "op0", opName = "Manager" });
            Shop();
            OtherDevice(new SyncLogsRequest("sales_" + Today, "other-device", Security.Encrypt(JsonUtility.ToJson(other), JSON.GetKey())));
            Open("Register");
            Sell("Water");

            // The next start: the operator's login sends up the day's logs.
            Start();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
            OperatorLogin(SeedPin);
            RunUntil(() => !SyncLogs.Meta.GetUnsynced().Contains("sales_" + Today));
            // The sales log is sent once it is marked synced; only today's operator log is still
            // waiting.
            Assert.Equal(new[] { SyncLogs.GetOperatorLogName(DateTime.Now) }, SyncLogs.Meta.GetUnsynced());
            // Asks the server for this device's log of the day as another device would, then
            // decrypts it.
            SyncLogsResponse sent = JsonUtility.FromJson<SyncLogsResponse>(OtherDevice(new SyncLogsRequest("sales_" + Today, Cloud.deviceId)));
            Sale uploaded = JsonUtility.FromJson<SalesLog>(Security.Decrypt(sent.data, JSON.GetKey())).items.Single();
            Assert.Equal((10.0, "Water"), (uploaded.total, uploaded.data.Single().itemN));

            Open("Statistics/Sales");
            RunUntil(() => Stats.salesList.GetRowCount() == 1);
            DeviceManager devices = Get<DeviceManager>();
            // The dropdown index is taken as the position of that workplace in the device list.
            Filter(f => f.devicesDropdown.value = devices.data.workplaces.FindIndex(w => w.id == "other-device"));
            Assert.Equal(new[] { "7.00 лв" }, Amounts());
            Assert.StartsWith("Workplace: #", Stats.labelDevice.text);
        }

        [Fact]
        public void AFinishedSaleIsReversedFromItsDetailsWithAReasonAndLogged()
        {
            Shop();
            Open("Register");
            // Cola and Water make 12.40.
            Sell("Cola", "Water");
            Sale sale = Logged("sales").Single();
            Open("Statistics/Sales");
            RunUntil(() => Stats.salesList.GetRowCount() == 1);
            Stats.OnEditClick(Stats.salesList.GetRow(0).transform);
            Stats.OnReverseClick();
            ReverseSaleScreen reverse = Get<ReverseSaleScreen>();
            Assert.True(reverse.gameObject.activeInHierarchy);
            Assert.StartsWith(sale.docNo, reverse.labelInfo.text);
            // Reason index 1 is picked.
            reverse.dropdownReason.value = 1;
            reverse.OnPrintButtonClick();
            RunUntil(() => Message() == "Done!");

            string paper = Paper();
            // Only the text from the last reversal receipt onwards is checked.
            string storno = paper.Substring(paper.LastIndexOf("СТОРНО"));
            // The receipt refers to the third dash-separated part of the sale's number and lists
            // each item negated.
            foreach (string line in new[] { "ВРЪЩАНЕ/РЕКЛАМАЦИЯ\nКЪМ ДОКУМЕНТ № " + sale.docNo.Split('-')[2], "Cola -2.40 Б\nWater -10.00 Б", "ФИСКАЛЕН БОН" })
                Assert.Contains(line, storno);
            Sale reversed = Logged("rsales").Single();
            // The reversal is logged with its own number, positive total 12.40 and both items, in
            // rsales and not in sales.
            Assert.Equal((12.4, 2), (reversed.total, reversed.data.Count));
            Assert.NotEqual(sale.docNo, reversed.docNo);
            Assert.DoesNotContain(Logged("sales"), s => s.docNo == reversed.docNo);
            // The operator log records the reversal with the original sale's number.
            Assert.Equal(sale.docNo, OperatorLogged(OperatorLogInfo.Action.ReverseSale).Single().data);
            Filter(f => f.saleStatusDropdown.value = (int)Sale.Status.Reversed);
            Assert.Equal(new[] { "12.40 лв" }, Amounts());
        }

        [Fact]
        public void TheOperatorLogListsLoginsLogoutsCancelledAndReversedSalesAndRecordChanges()
        {
            Shop();
            Open("Register");
            RingUp("Water");
            Get<SalesScreen>().OnTotalButtonClick();
            Printer().PaperNearEnd = true;
            // The first print fails, so the sale is logged in csales; the second print succeeds.
            Print();
            RunUntil(() => Logged("csales").Length == 1);
            Printer().PaperNearEnd = false;
            Assert.Equal("Done!", Print());
            // The csales entry with fin set gives the number the operator log shows for the
            // cancelled sale.
            string cancelled = Logged("csales").Single(s => s.fin).docNo;
            Open("Statistics/Sales");
            RunUntil(() => Stats.salesList.GetRowCount() == 1);
            Stats.OnEditClick(Stats.salesList.GetRow(0).transform);
            Stats.OnReverseClick();
            // Reverses the sale with the default reason.
            Get<ReverseSaleScreen>().OnPrintButtonClick();
            RunUntil(() => Message() == "Done!");
            Open("Library/Items");
            List items = Get<LibraryScreen>().GetComponentInChildren<ItemScreen>().list;
            ItemRow item = Enumerable.Range(0, items.GetRowCount()).Select(i => items.GetRow(i).GetComponent<ItemRow>()).Single(r => r.textName.text == "2\nWater");
            item.OnEditClick();
            // Changing Water's price produces the record change, logged as Item #2.
            Type(item.inputPriceWithVat, "11");
            item.OnSaveClick();
            RunUntil(() => Message() == null);
            Open("Library/Operators");
            List operators = Get<LibraryScreen>().GetComponentInChildren<OperatorScreen>().list;
            OperatorRow anna = Enumerable.Range(0, operators.GetRowCount()).Select(i => operators.GetRow(i).GetComponent<OperatorRow>()).Single(r => r.textName.text.EndsWith("Anna"));
            anna.OnEditClick();
            // Waits before typing, after the edit starts.
            Wait(0.5f);
            // Anna's new password produces the operator change.
            anna.passInput.text = "7";
            anna.OnSaveClick();
            RunUntil(() => Message() == null);
            // Logs out and in again, which adds the logout and a second login to the log.
            Scene.Find("App/UI/MainMenu/menusParent/Logout").GetComponent<MenuLogout>().OnAction();
            Login();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
            OperatorLogin(SeedPin);
            RunUntil(() => OperatorLogged(OperatorLogInfo.Action.Login).Length == 2);

            Open("Statistics/Operator log");
            OperatorStatsScreen log = Get<OperatorStatsScreen>();
            RunUntil(() => log.operatorLogsList.GetRowCount() > 0);
            // Column texts of every log row: part 1 is the operator, part 2 the action.
            string[] Rows(int part) => Enumerable.Range(0, log.operatorLogsList.GetRowCount())
                .Select(i => log.operatorLogsList.GetRow(i).transform.GetChild(0).GetChild(part).GetComponent<TMP_Text>().text).ToArray();
            // Entries are listed oldest first, all by the manager.
            Assert.Equal(new[] { "Login", "Cancel sale", "Reverse sale", "Change record", "Change operator", "Logout", "Login" }, Rows(2));
            Assert.All(Rows(1), name => Assert.Equal("Manager", name));
            // The details of row i, taken from the row's second child.
            string Details(int i) => log.operatorLogsList.GetRow(i).transform.GetChild(1).GetChild(0).GetComponent<TMP_Text>().text;
            Assert.Equal((cancelled, "Item #2"), (Details(1), Details(3)));
            // The entry names the operator who was changed, not the one who changed it.
            Assert.StartsWith("Operator #2", Details(4));

            log.ShowFilter();
            StatsFilterScreen filter = Get<StatsFilterScreen>();
            // Index 0 takes every action, as the reset below shows, so an action sits one past its
            // enum value.
            filter.actionDropdown.value = 1 + (int)OperatorLogInfo.Action.CancelSale;
            filter.OnFilterButtonClick();
            RunUntil(() => Message() == null);
            Assert.Equal(new[] { "Cancel sale" }, Rows(2));
            log.ShowFilter();
            // Anna with the cancel filter still set has no entries.
            filter.operatorDropdown.value = 2;
            filter.OnFilterButtonClick();
            RunUntil(() => Message() == null);
            Assert.True(log.noMatchLabel.gameObject.activeSelf);
            log.ShowFilter();
            // Both filters reset so the export covers the whole log.
            filter.operatorDropdown.value = 0;
            filter.actionDropdown.value = 0;
            filter.OnFilterButtonClick();
            RunUntil(() => Message() == null);

            string csv = Export(log.ExportOperatorStats);
            // Each CSV line has the operator, the action and its details.
            Assert.Contains(",Manager,Cancel sale," + cancelled, csv);
            Assert.Contains(",Manager,Change record,Item #2", csv);
        }
    }
}

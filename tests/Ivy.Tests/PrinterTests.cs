/*
 * Drives the app end to end against printers on the test radio, one test per behaviour of the
 * printer link. Each test logs in and reaches the printer through the screens an operator would
 * use. It waits on the app's messages or state with RunUntil, and uses fixed waits only where time
 * itself is being tested. The helpers share the radio's printer list, that printer's print and
 * memory files, and the app's screens fetched through Get. Printed, Paper and Sent read what the
 * printer put on paper or what the app wrote to its packet log. The radio is reset at both ends,
 * so printers a test adds or alters do not reach the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Devices;
using Ivy;
using UnityEngine;
using Xunit;

namespace Ivy.Tests
{
    // The fiscal printer: the link and the lock to one printer, its clock, payment types and VAT
    // rates, the catalogue's sync, the reports, and receipts left open or unheard of.
    public class PrinterTests : AppTest, IDisposable
    {
        /// <summary>
        /// The confirmation shown before the device is bound to a printer; tests wait for this
        /// exact text before answering.
        /// </summary>
        const string LockQuestion = "Are you sure you want to lock your device to this fiscal printer?";

        public PrinterTests()
        {
            // One default printer in range, its memory in this test's data folder.
            BluetoothRadio.Reset();
        }

        public new void Dispose()
        {
            // Reset before the base teardown, so a printer this test added or changed does not
            // carry into the next test.
            BluetoothRadio.Reset();
            base.Dispose();
        }

        /// <summary>
        /// Looked up on each use, so after a Reset it reads the radio's current first printer.
        /// </summary>
        static DaisyPrinter Printer => BluetoothRadio.Printers[0];
        static FiscalPrinterScreen Screen => Get<FiscalPrinterScreen>();
        static FiscalMobile Fiscal => Get<FiscalMobile>();
        static FiscalPrinterSync Sync => Get<FiscalPrinterSync>();
        static Item Bread => DB.current.GetRecord<Item>("i1");

        static string Paper()
        {
            // A missing print file means nothing has been printed yet; it reads as empty, so
            // callers can still take lengths and substrings.
            return File.Exists(Printer.PrintFile) ? File.ReadAllText(Printer.PrintFile) : "";
        }

        /// <summary>What the printer prints while the action's command runs.</summary>
        string Printed(Action action)
        {
            // Only text appended after this length is returned, which relies on the print file
            // only growing.
            int before = Paper().Length;
            action();
            // A command is over when its progress or result message clears, so the paper is read
            // only after that.
            RunUntil(() => Message() == null);
            return Paper().Substring(before);
        }

        static void Open(string menu)
        {
            // Picks the menu by its path under the main menu, as a tap would; the short wait lets
            // the screen finish opening.
            Get<DashboardScreen>().ShowMenuScreen(Scene.Find("App/UI/MainMenu/menusParent/" + menu).GetComponent<Menu>());
            Wait(0.3f);
        }

        Veil Veil => app.GetComponentInChildren<Veil>(true);

        /// <summary>The app closed and started again: the remembered account, up to the operator's login.</summary>
        void Restart()
        {
            // Starting again keeps the stored account, so only the operator's PIN is needed, not
            // the paid login.
            Start();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
            OperatorLogin(SeedPin);
        }

        void Answer(bool yes)
        {
            // Answers whatever question the veil shows; callers first wait for LockQuestion.
            if (yes) Veil.OnYes(); else Veil.OnNo();
        }

        /// <summary>The printer screen's list: the row of the printer with this serial, clicked.</summary>
        void ConnectRow(DaisyPrinter printer)
        {
            Open("Fiscal printer");
            // Rows appear as the scan finds devices, so it waits for one whose address matches
            // this printer.
            RunUntil(() => Enumerable.Range(0, Screen.listDevices.GetRowCount()).Any(i => Row(i).device.address == printer.Address));
            // The row is matched by address rather than by position, so this works with more than
            // one printer in range.
            Screen.Connect(Row(Enumerable.Range(0, Screen.listDevices.GetRowCount()).First(i => Row(i).device.address == printer.Address)));
        }

        static FiscalDeviceRow Row(int index)
        {
            return Screen.listDevices.GetRow(index).GetComponent<FiscalDeviceRow>();
        }

        /// <summary>The serial the server binds this device's workplace to.</summary>
        string ServerSerial()
        {
            string answer = OtherDevice(new WorkplaceRequest("", "", "", "other-device"));
            // Reads the server's view as another device would. Single throws unless exactly one
            // entry has this device's id, and an empty serial means the workplace is not bound.
            return JsonUtility.FromJson<WorkplaceResponse>(answer).devices.Single(d => d.id == Cloud.deviceId).serial;
        }

        /// <summary>A category and its item that another device of the account entered, loaded at the operator's login.</summary>
        void DashboardWithCatalogue(string region = "bg")
        {
            LoginPaid(region);
            // The region decides which set of names is saved, so later checks of paper and memory
            // can look for that text.
            bool bg = region == "bg";
            // Saved through the server as another device, so both reach this device only with the
            // login's sync; item and category share unit1.
            OtherDevice(new SaveRequest(JsonUtility.ToJson(new Category { id = "c1", name = bg ? "Хляб" : "Paine", vat = "vatGroup2", unit = "unit1" }), typeof(Category).ToString()));
            OtherDevice(new SaveRequest(JsonUtility.ToJson(new Item { id = "i1", name = bg ? "Бял хляб" : "Paine alba", cat = "c1", pid = 101, price = 2.4, unit = "unit1" }), typeof(Item).ToString()));
            OperatorLogin(SeedPin);
            // The login's sync has landed once the single item is in the database.
            RunUntil(() => DB.current.data.items.Count == 1);
        }

        void SyncCatalogue()
        {
            Open("Fiscal printer");
            Screen.Sync();
            // Waits for the bread to read as synced and for the progress message to clear, so
            // later steps see a finished sync.
            RunUntil(() => Sync.IsItemSynced(Bread) && Message() == null);
        }

        /// <summary>The register: the bread rung up and paid in cash, the receipt printing.</summary>
        Sale Sell()
        {
            Open("Register");
            Get<RegisterScreen>().OnRowClick(Bread);
            // Taken before printing, so the test keeps the sale object that was rung up and can
            // compare its docNo with the logs.
            Sale sale = Get<SalesScreen>().currentSale;
            Get<SalesScreen>().OnTotalButtonClick();
            Get<PaymentScreen>().OnPrintButtonClick();
            return sale;
        }

        static Sale[] Logged(bool canceled = false)
        {
            // Today's sales log; with canceled set, the log of cancelled sales instead.
            return SalesLog.Load(DateTime.Now, canceled).items.ToArray();
        }

        /// <summary>The commands with this id the app sent, from its packet log.</summary>
        static int Sent(byte command, string parameters = "")
        {
            string log = File.ReadAllText(Path.Combine(Application.persistentDataPath, "Debug.txt"));
            // Counts send entries whose bytes begin with 01, then two more bytes, then the command
            // in two hex digits. The rest of that line is skipped, and the parameters must start
            // four characters into the next line. With the default empty parameters, every send of
            // the command counts.
            return Regex.Matches(log, @"\[BT SEND\] [0-9]+ bytes: 01 .. .. " + command.ToString("X2") + " .*\n.{4}" + Regex.Escape(parameters)).Count;
        }

        [Fact]
        public void ScanAndConnectLockTheWorkplaceToThePrinterAndShowItsInfo()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            // Before any printer is connected, the dashboard's second title reports it.
            Assert.Contains("Not connected to fiscal printer!", Get<DashboardScreen>().titles[1].text);
            // A scan started again runs its own ten seconds.
            Open("Fiscal printer");
            // Six seconds into the first scan a new one starts, and six seconds later it is still
            // running; that holds only if the new scan counts its own ten seconds.
            Wait(6);
            Screen.StartScan();
            Wait(6);
            Assert.True(Get<BluetoothManager>().scanning);

            ConnectPrinter();
            Assert.Equal(("DAISY FX1200", "00:13:7B:44:89:67"), (Row(0).textName.text, Row(0).textAddress.text));
            // After connecting, the server, the device's record and the info panel all carry the
            // printer's serial.
            Assert.Equal("DY448967", ServerSerial());
            Assert.Equal("DY448967", Get<DeviceManager>().data.fiscalInfo.serial);
            string info = Screen.labelInfo.text;
            Assert.Contains("Serial No:<pos=250>DY448967", info);
            // The printer's date shows as dd-MM-yy, and its clock is in step, so there is no
            // warning.
            Assert.Contains("Printer Time:<pos=250>" + DateTime.Now.ToString("dd-MM-yy"), info);
            Assert.DoesNotContain("Time is not synchronized", info);
            Open("Dashboard");
            Assert.Contains("DAISY FX1200", Get<DashboardScreen>().titles[1].text);
        }

        [Fact]
        public void TheDeviceIsLockedToOnePrinterOnlyWithTheUsersYesAndRefusesAnyOtherAfterARestart()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            ConnectRow(Printer);
            RunUntil(() => Message() == LockQuestion);
            // Refusing the lock drops the connection and leaves the server with an empty serial.
            Answer(false);
            RunUntil(() => Fiscal.printer == null);
            Assert.Equal("", ServerSerial());

            // A printer that another device of the account is bound to is refused by the server.
            var other = new DaisyPrinter("DY448968", "36607004");
            BluetoothRadio.Add(other);
            // The second printer is bound to another device first, so the server refuses this
            // device's lock on it.
            OtherDevice(new WorkplaceRequest("", other.Serial, "123456789", "other-device"));
            ConnectRow(other);
            RunUntil(() => Message() == LockQuestion);
            Answer(true);
            RunUntil(() => Message() == "This fiscal printer is locked to another device!");
            Veil.OnOK();
            RunUntil(() => Fiscal.printer == null);
            // The server's refusal leaves no serial stored on the device.
            Assert.Equal("", Get<DeviceManager>().data.fiscalInfo.serial);

            ConnectRow(Printer);
            RunUntil(() => Message() == LockQuestion);
            Answer(true);
            // A yes to the default printer binds it; the cloud's serial changing shows the bind
            // has finished.
            RunUntil(() => Cloud.printerSerial == "DY448967");

            Screen.Disconnect();
            RunUntil(() => Fiscal.printer == null);
            ConnectRow(other);
            // Once bound, the device refuses the second printer with a different message from the
            // one for a printer bound elsewhere, and the link is dropped.
            RunUntil(() => Message() == "Your device is locked to another fiscal printer!");
            RunUntil(() => Fiscal.printer == null);

            // After a restart the operator's login connects the locked printer without asking.
            Restart();
            // No lock question this time: the login reconnects the bound printer and no message is
            // left waiting.
            RunUntil(() => Fiscal.printer != null && Fiscal.printer.info.serial == "DY448967" && Message() == null);
            Assert.Equal("DY448967", ServerSerial());
            Open("Fiscal printer");
            Screen.Disconnect();
            RunUntil(() => Fiscal.printer == null);
            ConnectRow(other);
            RunUntil(() => Message() == "Your device is locked to another fiscal printer!");
            RunUntil(() => Fiscal.printer == null);
            // The refused printer leaves the stored serial untouched.
            Assert.Equal("DY448967", Get<DeviceManager>().data.fiscalInfo.serial);
        }

        [Fact]
        public void DisconnectShowsTheListAgainAndUnlinkMakesEveryRecordUnsynced()
        {
            DashboardWithCatalogue();
            ConnectPrinter();
            SyncCatalogue();

            Screen.Disconnect();
            // Disconnect keeps the lock. The list comes back with a reconnect button and the info
            // panel hidden, and Reconnect restores the link.
            RunUntil(() => Fiscal.printer == null && Screen.listDevices.gameObject.activeSelf);
            Assert.True(Screen.buttonReconnect.activeSelf);
            Assert.False(Screen.panelInfo.activeSelf);
            Screen.Reconnect();
            RunUntil(() => Fiscal.printer != null && Screen.panelInfo.activeSelf && Message() == null);

            // ResetLink unbinds: the stored serial is cleared, and the item and its category read
            // as unsynced again.
            Screen.ResetLink();
            RunUntil(() => Fiscal.printer == null);
            Assert.Equal("", Get<DeviceManager>().data.fiscalInfo.serial);
            Open("Library/Items");
            ItemRow row = Get<LibraryScreen>().GetComponentInChildren<ItemScreen>(true).list.GetRow(0).GetComponent<ItemRow>();
            Assert.True(row.imageNoSync.activeSelf);
            Assert.False(Sync.IsCategorySynced(Bread.category));
        }

        [Fact]
        public void SetTimeCorrectsAPrinterClockThatBlocksPrinting()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            // The printer's clock is ten minutes behind, well past what printing allows, so the
            // info panel warns.
            Printer.ClockOffset = TimeSpan.FromMinutes(-10);
            ConnectPrinter();
            RunUntil(() => Screen.labelInfo.text.Contains("Time is not synchronized"));

            Screen.SetPrinterTime();
            RunUntil(() => Message() == "Done!");
            RunUntil(() => !Screen.labelInfo.text.Contains("Time is not synchronized"));
            // Setting the time brings the printer within two seconds of the device's clock.
            Assert.InRange(Printer.ClockOffset.TotalSeconds, -2, 2);
        }

        [Fact]
        public void APrinterClockMoreThan120SecondsOffEitherWayBlocksPrintingAndHidesTheRegister()
        {
            DashboardWithCatalogue();
            ConnectPrinter();
            SyncCatalogue();
            // Worked limits: 100 and -100 seconds are within 120, so they are allowed and the
            // register shows. 140 and -140 are refused and the register does not show.
            foreach (int seconds in new[] { 100, -100, 140, -140 })
            {
                Printer.ClockOffset = TimeSpan.FromSeconds(seconds);
                Open("Register");
                bool? allowed = null;
                Screen.CheckPrinterTime(ok => allowed = ok);
                RunUntil(() => allowed != null);
                Assert.Equal(System.Math.Abs(seconds) <= 120, allowed);
                Assert.Equal(System.Math.Abs(seconds) <= 120, TestApp.Shown<RegisterScreen>());
            }

            // The loop ends at -140 seconds, so the sale must not print: the document counter
            // stays the same and the printer screen is shown instead.
            int before = Printer.NextDocument;
            Sell();
            Wait(2);
            Assert.Equal(before, Printer.NextDocument);
            Assert.True(TestApp.Shown<FiscalPrinterScreen>());
        }

        [Fact]
        public void MissingPaymentTypesAreSetAfterTheOperatorsReportAndOnlyWhileMissing()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            ConnectPrinter();
            // Connecting printed the operators' Z report; the payment types were set after it and
            // their button hidden.
            string paper = Paper();
            Assert.Contains("ОТЧЕТ ОПЕРАТОРИ Z", paper);
            RunUntil(() => !Screen.buttonSetPayments.activeSelf);
            Assert.True(Fiscal.printer.info.paymentsSynced);

            // A printer that has them already is not cleared again.
            Restart();
            RunUntil(() => Fiscal.printer?.info.paymentsSynced == true);
            Wait(1);
            // Nothing new on paper after the restart: with the payment types already set, no
            // report or setting runs again.
            Assert.Equal(paper, Paper());
        }

        [Fact]
        public void ChangedVatRatesAreReadIntoTheDatabaseAndSentToTheServerAndUnchangedOnesAreNot()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            // Rates are set on the printer before connecting; after connecting, vatGroup3 reads 9.
            Printer.VatRates = new[] { 0, 20, 9, 9.0 };
            ConnectPrinter();
            Assert.Equal(9, DB.current.GetRecord<VatGroup>("vatGroup3").vat);
            // Waits until the server's dataset holds vatGroup3 at 9, so the upload has finished
            // before the snapshot is taken.
            RunUntil(() => server.Dataset(User).Contains("\"id\":\"vatGroup3\"") && Vat(server.Dataset(User), "vatGroup3") == 9);
            string dataset = server.Dataset(User);

            Restart();
            RunUntil(() => Fiscal.printer?.info.paymentsSynced == true);
            Wait(1);
            // The same rates read again after the restart send nothing, so the dataset is
            // unchanged to the byte.
            Assert.Equal(dataset, server.Dataset(User));
        }

        static double Vat(string dataset, string id)
        {
            // Parses the server's dataset JSON into the database shape to read one group's rate;
            // Single throws if the id is absent or repeated.
            var data = JsonUtility.FromJson<DB.Data>(dataset);
            return data.vats.Single(v => v.id == id).vat;
        }

        [Fact]
        public void SyncProgramsDepartmentsAndItemsAndEachRowShowsItsState()
        {
            DashboardWithCatalogue();
            ConnectPrinter();
            Open("Library/Items");
            ItemRow item = Get<LibraryScreen>().GetComponentInChildren<ItemScreen>(true).list.GetRow(0).GetComponent<ItemRow>();
            Assert.True(item.imageNoSync.activeSelf);

            SyncCatalogue();
            // The printer's memory file keeps what was programmed, so finding both names in it
            // shows the category and the item reached the printer.
            string memory = File.ReadAllText(Printer.MemoryFile);
            Assert.Contains("\"name\": \"Хляб\"", memory);
            Assert.Contains("\"name\": \"Бял хляб\"", memory);
            Open("Library/Categories");
            CategoryRow category = Get<LibraryScreen>().GetComponentInChildren<CategoryScreen>(true).list.GetRow(0).GetComponent<CategoryRow>();
            Assert.False(category.imageNoSync.activeSelf);
            Open("Library/Items");
            item = Get<LibraryScreen>().GetComponentInChildren<ItemScreen>(true).list.GetRow(0).GetComponent<ItemRow>();
            Assert.False(item.imageNoSync.activeSelf);
        }

        [Fact]
        public void TheRegisterRefusesAnItemUntilItAndItsCategoryAreSyncedAndAgainAfterAnotherDeviceChangesIt()
        {
            DashboardWithCatalogue();
            ConnectPrinter();
            Open("Register");
            RegisterScreen register = Get<RegisterScreen>();
            Sale sale = Get<SalesScreen>().currentSale;
            register.OnRowClick(Bread);
            // Neither item nor category is synced; the item is checked first, so its message
            // shows.
            Assert.Equal("Item is not synchronized with printer!", Message());

            Open("Library/Items");
            Get<LibraryScreen>().GetComponentInChildren<ItemScreen>(true).list.GetRow(0).GetComponent<ItemRow>().SyncItem();
            RunUntil(() => Sync.IsItemSynced(Bread));
            Open("Register");
            register.OnRowClick(Bread);
            // With only the item synced, the category's message shows and the sale stays empty.
            Assert.Equal("Item's category is not synchronized with printer!", Message());
            Assert.Empty(sale.data);

            SyncCatalogue();
            Open("Register");
            register.OnRowClick(Bread);
            // With both synced, the line is added.
            Assert.Single(sale.data);

            // Another device raises the price to 2.60 and a manual sync pulls it in. That makes
            // the item unsynced again, so the tap is refused and the sale keeps its one line.
            OtherDevice(new SaveRequest(JsonUtility.ToJson(new Item { id = "i1", name = "Бял хляб", cat = "c1", pid = 101, price = 2.6, unit = "unit1" }), typeof(Item).ToString()));
            Scene.Find("App/UI/MainMenu/menusParent/Synchronize").GetComponent<MenuPing>().OnAction();
            RunUntil(() => Bread.price == 2.6);
            register.OnRowClick(Bread);
            Assert.Equal("Item is not synchronized with printer!", Message());
            Assert.Single(sale.data);
        }

        [Fact]
        public void InRoUnitsAreSyncedTooAndTheRegisterRefusesAnItemWhoseUnitChanged()
        {
            DashboardWithCatalogue("ro");
            ConnectPrinter();
            SyncCatalogue();
            Unit unit = DB.current.GetRecord<Unit>("unit1");
            Assert.True(Sync.IsUnitSynced(unit));
            // The unit is programmed into the printer's memory under key 1 as well.
            Assert.Contains("\"1\": \"buc\\t0\"", File.ReadAllText(Printer.MemoryFile));
            Open("Register");
            Get<RegisterScreen>().OnRowClick(Bread);
            Assert.Single(Get<SalesScreen>().currentSale.data);

            // Renaming the unit from another device makes it unsynced, so the register refuses the
            // item over its unit although item and category are unchanged.
            OtherDevice(new SaveRequest(JsonUtility.ToJson(new Unit { id = "unit1", pid = 1, name = "kg", inT = false }), typeof(Unit).ToString()));
            Scene.Find("App/UI/MainMenu/menusParent/Synchronize").GetComponent<MenuPing>().OnAction();
            RunUntil(() => DB.current.GetRecord<Unit>("unit1").name == "kg");
            Get<RegisterScreen>().OnRowClick(Bread);
            Assert.Equal("Item's measure unit is not synchronized with printer!", Message());
            Assert.Single(Get<SalesScreen>().currentSale.data);
        }

        [Fact]
        public void EachReportSendsItsCommandAndThePrinterPrintsIt()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            Open("Fiscal reports");
            FiscalReportsScreen reports = Get<FiscalReportsScreen>();
            reports.IssueFMReportByNumber();
            // Reports are refused without a connection; the message is dismissed before
            // connecting.
            Assert.Equal("Not connected to fiscal printer!", Message());
            Veil.OnOK();
            ConnectPrinter();
            Open("Fiscal reports");

            Assert.Contains("ДНЕВЕН ОТЧЕТ БЕЗ НУЛИРАНЕ", Printed(() => reports.IssueFiscalReport(false)));
            // The first Z report of the day is numbered 0001.
            string z = Printed(() => reports.IssueFiscalReport(true));
            Assert.Contains("ДНЕВЕН ФИНАНСОВ ОТЧЕТ", z);
            Assert.Contains("Z № 0001", z);
            Assert.Contains("ОТЧЕТ АРТИКУЛИ X", Printed(() => reports.IssueFiscalPluReport(false)));
            Assert.Contains("ОТЧЕТ ОПЕРАТОРИ X", Printed(() => reports.IssueOperatorsReport(false)));
            Assert.Contains("ОТЧЕТ ДЕПАРТАМЕНТИ X", Printed(() => reports.IssueDepartmentsReport(false)));
            // The short form by date, today to today, counts the one Z report printed above. The
            // padding is matched as printed, since this Paper keeps runs of spaces.
            reports.toggleShortDates.isOn = true;
            string byDate = Printed(() => reports.IssueFMReport(false));
            Assert.Contains("СЪКРАТЕН ОТЧЕТ ФП", byDate);
            Assert.Contains(DateTime.Today.ToString("dd.MM.yyyy") + " - " + DateTime.Today.ToString("dd.MM.yyyy"), byDate);
            Assert.Contains("Z ОТЧЕТИ                       1", byDate);
            reports.fmStartNumber.text = "1";
            reports.fmEndNumber.text = "1";
            // By number, from Z 1 to Z 1, the detailed form is printed.
            string byNumber = Printed(() => reports.IssueFMReportByNumber());
            Assert.Contains("ПОДРОБЕН ОТЧЕТ ФП", byNumber);
            Assert.Contains("Z 0001 - 0001", byNumber);
        }

        [Fact]
        public void InRoTheSignedXmlExportWritesAFileForEachZReport()
        {
            LoginPaid("ro");
            OperatorLogin(SeedPin);
            ConnectPrinter();
            Open("Fiscal reports");
            FiscalReportsScreen reports = Get<FiscalReportsScreen>();
            // The XML export row is visible in the ro region.
            Assert.True(reports.xmlReportRow.activeSelf);
            // Two Z reports, so the export has two to write.
            Printed(() => reports.IssueFiscalReport(true));
            Printed(() => reports.IssueFiscalReport(true));

            // One second back, because the file names hold whole seconds and the first name could
            // otherwise fall before start.
            DateTime start = DateTime.Now.AddSeconds(-1);
            reports.IssueFMReport(true);
            RunUntil(() => Message() == null, 30);
            // Files come from the account's folder and are ordered by name. Characters 3 to 17 of
            // each name are the time stamp, and the four before .p7b are the Z number.
            string[] files = Directory.GetFiles(Path.Combine(Application.persistentDataPath, Cloud.account), "FM_*_XML_*.p7b").OrderBy(f => f).ToArray();
            // Named by the time of day on a 24-hour clock.
            Assert.All(files, f => Assert.InRange(DateTime.ParseExact(Path.GetFileName(f).Substring(3, 15), "yyyyMMdd_HHmmss", null), start, DateTime.Now));
            // Worked: the two Z reports give names ending in 0001 and 0002.
            Assert.Equal(new[] { "0001", "0002" }, files.Select(f => f.Substring(f.Length - 8, 4)));
            string xml = File.ReadAllText(files[1]);
            Assert.Contains("NrZ=\"2\"", xml);
            // The second file is the report for Z 2 and ends with its closing tag and a newline.
            Assert.EndsWith("</RaportZ>\n", xml);
        }

        [Fact]
        public void AReceiptLeftOpenIsCancelledAtConnectAndItsSaleLoggedAsCancelled()
        {
            DashboardWithCatalogue();
            ConnectPrinter();
            SyncCatalogue();
            Sale sale = Sell();
            DaisyPrinter printer = Printer;
            // The receipt is open and the item printed, but the receipt is not closed.
            RunUntil(() => printer.ReceiptOpen && Paper().Contains("Бял хляб"));
            // The printer goes out of range and the app is closed with the receipt open.
            BluetoothRadio.Remove(printer);
            Start();
            // The printer is added back only after the app starts, so the app finds it again at
            // the operator's login.
            BluetoothRadio.Add(printer);
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
            OperatorLogin(SeedPin);
            // At connect, the app cancels the open receipt and the sale moves to the cancelled
            // log.
            RunUntil(() => !printer.ReceiptOpen && Logged(true).Length == 1);

            // The printer's last document is the cancellation.
            Assert.Contains("АНУЛИРАН БОН", printer.JournalText(printer.NextDocument - 1, printer.NextDocument - 1));
            Assert.Empty(Logged());
            // The cancelled entry keeps the sale's document number and is marked finished.
            Assert.Equal((sale.docNo, true), (Logged(true)[0].docNo, Logged(true)[0].fin));
        }

        [Fact]
        public void ASaleThePrinterFinishedUnheardIsSettledFromItsJournalWithItsItems()
        {
            DashboardWithCatalogue();
            ConnectPrinter();
            SyncCatalogue();
            Sale sale = Sell();
            DaisyPrinter printer = Printer;
            // The printer goes out of range as it closes the receipt, before its answer, and the
            // app is closed.
            RunUntil(() => Paper().Contains("ФИСКАЛЕН БОН"));
            BluetoothRadio.Remove(printer);
            // Before the restart, the log holds the sale as unfinished.
            Assert.False(Logged().Single().fin);
            Start();
            BluetoothRadio.Add(printer);
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
            OperatorLogin(SeedPin);

            // After login, the journal settles it: the same number, its item taken from the
            // journal, and nothing in the cancelled log.
            RunUntil(() => Logged().SingleOrDefault()?.fin == true);
            Sale settled = Logged().Single();
            Assert.Equal(sale.docNo, settled.docNo);
            Assert.Equal("Бял хляб", settled.data.Single().itemN);
            Assert.Empty(Logged(true));
        }

        [Fact]
        public void InRoAnUnfinishedSaleTheJournalCannotSettleIsAskedOnceAPass()
        {
            DashboardWithCatalogue("ro");
            ConnectPrinter();
            SyncCatalogue();
            Sell();
            DaisyPrinter printer = Printer;
            RunUntil(() => Paper().Contains("BON FISCAL"));
            printer.Disconnect();
            Wait(8);
            // After the disconnect, the app sends the 0xC3 command at least once within eight
            // seconds.
            int asked = Sent(0xC3);
            Assert.True(asked > 0);
            Wait(5);
            // Five seconds more add no send, so one pass asks once; the journal did not settle the
            // sale, so it stays unfinished.
            Assert.Equal(asked, Sent(0xC3));
            Assert.False(Logged().Single().fin);

            // A second sale left the same way: the pass after it asks for the first sale too.
            Open("Register");
            Get<SalesScreen>().OnNewSaleClick();
            Get<RegisterScreen>().OnRowClick(Bread);
            Get<SalesScreen>().OnTotalButtonClick();
            Get<PaymentScreen>().OnPrintButtonClick();
            // Three pieces after the split means the receipt text appears twice, so the second
            // sale has printed.
            RunUntil(() => Paper().Split("BON FISCAL").Length == 3);
            asked = Sent(0xC3, "R21,1,");
            printer.Disconnect();
            Wait(8);
            // The count of 0xC3 sends with these parameters rises by exactly one after the next
            // pass, and both sales stay unfinished.
            Assert.Equal(asked + 1, Sent(0xC3, "R21,1,"));
            Assert.Equal(2, Logged().Count(s => !s.fin));
        }
    }
}

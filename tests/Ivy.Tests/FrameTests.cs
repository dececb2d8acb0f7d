/*
 * Drives the app after login. Most tests log in a paid account, enter the seed PIN, then tap menu
 * buttons found by scene path and check the shown screen, the title, the list of buttons or the
 * message box. Records from "another device" are posted straight to the server with OtherDevice.
 * The app sees them only after Relogin, Synchronize or its own reload. Some tests restart on the
 * same data folder to check what was kept. The update tests set the server's offer before the app
 * is started with TestApp.Start directly, because the update question comes before the screens
 * that AppTest.Start waits for.
 */
using System;
using System.IO;
using System.Linq;
using Ivy;
using UnityEngine;
using Xunit;

namespace Ivy.Tests
{
    // The frame around the jobs: dashboard, main menu, settings, screensaver, subscription, operator
    // log and auto-update.
    public class FrameTests : AppTest
    {
        static Menu Menu(string path)
        {
            // A submenu's path nests, as in "Library/Items".
            return Scene.Find("App/UI/MainMenu/menusParent/" + path).GetComponent<Menu>();
        }

        // A tap on a button of the open menu.
        static void Click(string name)
        {
            // The name must match the button object's name under buttonsParent, for example
            // "Export database".
            Scene.Find("App/UI/MainMenu/panel/buttonsParent/" + name).GetComponent<MenuButton>().OnClick();
        }

        static string[] Buttons()
        {
            Transform parent = Get<MainMenu>().buttonsParent;
            // Child 0 is skipped: with 8 children the range is 1 to 7, giving the names of the
            // last seven.
            return Enumerable.Range(1, parent.childCount - 1).Select(i => parent.GetChild(i).name).ToArray();
        }

        static string Title()
        {
            return Get<TopBar>().title.text;
        }

        Veil Veil()
        {
            return app.GetComponentInChildren<Veil>(true);
        }

        // Back from the PIN to the login and in again, so the app loads what another device changed.
        void Relogin()
        {
            Get<OperatorLoginScreen>().CloseOperatorScreen();
            Login();
            // The wait ends once the login has led back to the PIN screen.
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
        }

        // A category and an item, entered on another device of the account.
        void Stock()
        {
            OtherDevice(new SaveRequest(JsonUtility.ToJson(new Category { id = "c1", name = "Drinks", vat = "vatGroup2" }), typeof(Category).ToString()));
            // The item points to category c1 through cat, so the dashboard counts one item and one
            // category.
            OtherDevice(new SaveRequest(JsonUtility.ToJson(new Item { id = "i1", pid = 1, name = "Tea", cat = "c1", unit = "unit1", price = 2.4 }), typeof(Item).ToString()));
        }

        [Fact]
        public void TheDashboardShowsTheAccountsDataAndATileOpensItsScreen()
        {
            LoginPaid();
            Stock();
            // The workplace is bound to this device's id, so the dashboard shows it as workplace
            // #1.
            OtherDevice(new WorkplaceRequest("Till", "", "", Cloud.deviceId));
            Relogin();
            OperatorLogin(SeedPin);
            DashboardScreen dashboard = Get<DashboardScreen>();

            Assert.Equal("Dashboard", Title());
            Assert.Equal("Workplace #1: Till", dashboard.titles[0].text);
            // The <pos=300> tags are TextMeshPro tags that align the values at one position.
            Assert.Equal("Operator: <pos=300>Manager</pos>\nRole: <pos=300>manager</pos>", dashboard.texts[0].text);
            Assert.Contains("Not connected to fiscal printer!", dashboard.titles[1].text);
            // Removing "\r" lets the check hold whether the text's lines end in CRLF or LF.
            Assert.StartsWith("Items: <pos=300>1</pos>\nCategories: <pos=300>1</pos>", dashboard.texts[2].text.Replace("\r", ""));
            // The expiry comes from the Now(30) that LoginPaid set, in day-month-year form.
            Assert.StartsWith("Expires: <pos=300>" + DateTime.Now.AddDays(30).ToString("dd-MM-yyyy") + "</pos>", dashboard.texts[3].text);
            // Its tiles follow a sync while it shows.
            OtherDevice(new SaveRequest(JsonUtility.ToJson(new Category { id = "c2", name = "Food", vat = "vatGroup2" }), typeof(Category).ToString()));
            // OnAction on the Synchronize menu starts a sync at once, so the test needn't wait for
            // the app's own reload.
            Menu("Synchronize").GetComponent<MenuPing>().OnAction();
            RunUntil(() => dashboard.texts[2].text.Contains("Categories: <pos=300>2</pos>"));

            // Each ShowMenuScreen hides the screen shown before it and sets the top bar's title to
            // the menu's name.
            dashboard.ShowMenuScreen(Menu("Subscription"));
            Assert.True(TestApp.Shown<SubscriptionScreen>());
            Assert.False(TestApp.Shown<DashboardScreen>());
            Assert.Equal("Subscription", Title());
            dashboard.ShowMenuScreen(Menu("Library"));
            Assert.True(TestApp.Shown<LibraryScreen>());
            Assert.False(TestApp.Shown<SubscriptionScreen>());
            Assert.Equal("Library", Title());
        }

        [Fact]
        public void TheMenuOpensScreensAndSubmenusAndRunsItsActions()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            MainMenu menu = Get<MainMenu>();

            menu.Show();
            Click("Settings");
            Assert.True(TestApp.Shown<SettingsScreen>());
            Assert.False(TestApp.Shown<DashboardScreen>());
            // Opening a screen from the menu also closes the menu's panel.
            Assert.False(menu.panel.activeSelf);
            Assert.Equal("Settings", Title());

            menu.Show();
            // Library is a submenu: its buttons replace the top-level ones until Back is tapped.
            Click("Library");
            Assert.Contains("Items", Buttons());
            Assert.DoesNotContain("Settings", Buttons());
            menu.OnBackButtonClick();
            Assert.Contains("Settings", Buttons());
            Click("Library");
            Click("Items");
            // The Items menu's screen lives inside LibraryScreen, so both count as shown.
            Assert.True(Menu("Library/Items").screen.gameObject.activeInHierarchy);
            Assert.True(TestApp.Shown<LibraryScreen>());
            Assert.False(TestApp.Shown<SettingsScreen>());
            Assert.Equal("Items", Title());

            string folder = TestApp.NewDataFolder();
            // The queued folder is what the next folder pick returns, so the export needs no
            // dialog.
            SFB.StandaloneFileBrowser.Enqueue(folder);
            menu.Show();
            Click("Export database");
            Assert.Equal("Done!", Message());
            // A byte-order mark at the start of the file is trimmed before the header is checked.
            Assert.StartsWith("eik,", File.ReadAllText(Path.Combine(folder, "NAP_Subscribers.csv")).TrimStart('\uFEFF'));
            Assert.True(File.Exists(Path.Combine(folder, "NAP_Codes.csv")));

            Stock();
            menu.Show();
            Click("Synchronize");
            Assert.Equal("Synchronizing database", Message());
            RunUntil(() => DB.current.GetRecord<Item>("i1") != null);

            menu.Show();
            Click("Exit");
            Assert.Equal("Do you really want to exit?", Message());
            Veil().OnNo();
            // After No and a short wait the app is still running. Yes quits at once, with no wait.
            Wait(0.1f);
            Assert.False(Player.quit);
            menu.Show();
            Click("Exit");
            Veil().OnYes();
            Assert.True(Player.quit);
        }

        [Fact]
        public void TheMenusAndTilesFollowTheOperatorsRoleTheAccountTypeAndAuditMode()
        {
            LoginPaid();
            // A seller operator with PIN 2222 is added from the other device, and Relogin loads
            // it.
            OtherDevice(new SaveRequest(JsonUtility.ToJson(new Operator { id = "op1", pid = 2, pin = 2222, name = "Anna", role = Operator.Role.Seller }), typeof(Operator).ToString()));
            Relogin();
            OperatorLogin("2222");
            Assert.Equal("Anna", Cloud.op.name);
            MainMenu menu = Get<MainMenu>();

            // A seller's tap on a manager's tile changes nothing; a tile for everyone opens.
            DashboardScreen dashboard = Get<DashboardScreen>();
            // The seller's tap on the manager-only Workplaces tile leaves the dashboard and its
            // title as they were.
            dashboard.ShowMenuScreen(Menu("Library/Workplaces"));
            Assert.True(TestApp.Shown<DashboardScreen>());
            Assert.False(TestApp.Shown<WorkplacesScreen>());
            Assert.Equal("Dashboard", Title());
            dashboard.ShowMenuScreen(Menu("Settings"));
            Assert.True(TestApp.Shown<SettingsScreen>());

            menu.Show();
            Assert.Contains("Register", Buttons());
            Assert.DoesNotContain("Export database", Buttons());
            Click("Library");
            Assert.Contains("Items", Buttons());
            Assert.DoesNotContain("Operators", Buttons());
            Assert.DoesNotContain("Workplaces", Buttons());
            Assert.DoesNotContain("Subscribers", Buttons());
            menu.OnBackButtonClick();
            // Each role block ends with Logout, which leaves the login screen ready for the next
            // Login.
            Click("Logout");

            // A dealer's manager also sees the dealer's own menu.
            server.SetDealer(User, 5);
            Login();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
            OperatorLogin(SeedPin);
            menu.Show();
            Assert.Contains("Export database", Buttons());
            Assert.Contains("Register", Buttons());
            Click("Library");
            Assert.Contains("Workplaces", Buttons());
            Assert.Contains("Subscribers", Buttons());
            menu.OnBackButtonClick();
            Click("Logout");

            // An auditor sees only what is shown in audit.
            string key = JsonUtility.FromJson<AuditResponse>(OtherDevice(new AuditRequest(""))).key;
            LoginScreen login = Get<LoginScreen>();
            login.ShowAudit();
            login.inputAuditKey.text = key;
            login.OnLoginButtonClick();
            RunUntil(() => Get<TopBar>().gameObject.activeSelf);
            menu.Show();
            // The list is compared whole, so both the buttons and their order are checked.
            Assert.Equal(new[] { "Library", "Statistics", "Fiscal reports", "Settings", "Export database", "Logout", "Exit" }, Buttons());
        }

        [Fact]
        public void SettingsAreKeptAcrossARestartAndTheScreensaverCoversAfterItsTime()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            Get<MainMenu>().Show();
            Click("Settings");
            SettingsScreen settings = Get<SettingsScreen>();
            InputToggle saver = settings.inputToggleScreenSaver;

            saver.inputField.ActivateInputField();
            saver.inputField.text = "5";
            // The value is checked when the field is deactivated: 5 is raised to 20, while 25 is
            // kept as typed.
            saver.inputField.DeactivateInputField();
            Assert.Equal("20", saver.inputField.text);
            saver.inputField.ActivateInputField();
            saver.inputField.text = "25";
            saver.inputField.DeactivateInputField();
            saver.toggle.isOn = true;
            settings.toggleKeepScreenOnToggle.isOn = false;
            settings.toggleKeepBluetoothOnToggle.isOn = true;
            settings.sliderScreenScale.value = 0;
            settings.discountDropdown.value = (int)SettingsScreen.DiscountPriority.Highest;
            // With keep-screen-on off, the sleep timeout goes back to the system setting.
            Assert.Equal(SleepTimeout.SystemSetting, UnityEngine.Screen.sleepTimeout);
            // A scale slider of 0 gives a reference width of 1920, both now and after the restart.
            Assert.Equal(1920, app.GetComponentInChildren<UnityEngine.UI.CanvasScaler>().referenceResolution.x);
            Wait(0.5f);

            Start();
            settings = Get<SettingsScreen>();
            Assert.Equal("25", settings.inputToggleScreenSaver.inputField.text);
            Assert.True(settings.inputToggleScreenSaver.toggle.isOn);
            Assert.False(settings.toggleKeepScreenOnToggle.isOn);
            Assert.True(settings.toggleKeepBluetoothOnToggle.isOn);
            Assert.Equal(0, settings.sliderScreenScale.value);
            Assert.Equal(1920, app.GetComponentInChildren<UnityEngine.UI.CanvasScaler>().referenceResolution.x);
            Assert.Equal((int)SettingsScreen.DiscountPriority.Highest, settings.discountDropdown.value);

            GameObject cover = Get<ScreenSaver>().screen;
            // The cover is awaited for up to 40 s. Time.time must fall between 25 and 26, around
            // the 25 s saved above.
            RunUntil(() => cover.activeSelf, 40);
            Assert.InRange(Time.time, 25f, 26f);
        }

        [Fact]
        public void TheDiscountPriorityIsLockedWhileASaleIsOpen()
        {
            LoginPaid();
            Stock();
            Relogin();
            OperatorLogin(SeedPin);
            // The register sells only items the printer has.
            ConnectPrinter();
            // The sale needs i1 on the printer, so the test waits until FiscalPrinterSync reports
            // it synced.
            Get<FiscalPrinterScreen>().Sync();
            RunUntil(() => Get<FiscalPrinterSync>().IsItemSynced(DB.current.GetRecord<Item>("i1")));
            MainMenu menu = Get<MainMenu>();
            SettingsScreen settings = Get<SettingsScreen>();

            menu.Show();
            Click("Register");
            // Adding i1 to the register opens a sale that stays open while other screens show.
            Get<RegisterScreen>().OnRowClick(DB.current.GetRecord<Item>("i1"));
            menu.Show();
            Click("Settings");
            // While the sale is open, a blocker covers the discount choice, and tapping it only
            // shows the message.
            Assert.True(settings.blockerDiscount.gameObject.activeSelf);
            settings.OnDiscountBlockerClick();
            Assert.Equal("Please finish your open sales first", Message());

            menu.Show();
            Click("Register");
            // Clearing the sale on the sales screen removes the blocker.
            Get<SalesScreen>().OnClearButtonClick();
            menu.Show();
            Click("Settings");
            Assert.False(settings.blockerDiscount.gameObject.activeSelf);
        }

        [Fact]
        public void TheSubscriptionScreenShowsTheBillingsRefusalThenTheNewExpiry()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            Get<MainMenu>().Show();
            Click("Subscription");
            SubscriptionScreen screen = Get<SubscriptionScreen>();
            string expires = DateTime.Now.AddDays(30).ToString("dd-MM-yyyy");
            Assert.Contains("Expires: <pos=300>" + expires, screen.labelInfo.text);
            // The credit is shown in лв for the default region, "bg".
            Assert.Contains("Credit: <pos=300>0 лв", screen.labelInfo.text);
            bool added = false;
            screen.onSubAdded.AddListener(() => added = true);

            // With the licence paid only until yesterday, the trial request is refused. The
            // server's answer "unpaid" is shown as it is, onSubAdded never fires, and the old
            // expiry stays.
            server.SetPaid(User, Now(-1));
            screen.OnTrialClick();
            RunUntil(() => Message() != "Please wait...");
            Assert.Equal("unpaid", Message());
            Assert.False(added);
            Assert.Contains(expires, screen.labelInfo.text);

            // Now(90) lets the request succeed: Done! shows, the listener fires and the expiry
            // moves to 90 days ahead.
            server.SetPaid(User, Now(90));
            screen.OnTrialClick();
            RunUntil(() => Message() != "Please wait...");
            Assert.Equal("Done!", Message());
            Assert.True(added);
            Assert.Contains("Expires: <pos=300>" + DateTime.Now.AddDays(90).ToString("dd-MM-yyyy"), screen.labelInfo.text);

            screen.OnBuyClick();
            // Buy opens the plans page in the browser, which is recorded in
            // Application.lastOpenedUrl.
            Assert.Equal("https://www.pos-cloud.example/#plans", Application.lastOpenedUrl);
        }

        [Fact]
        public void OperatorActionsGoToTheDaysLogAndAreUploadedAtTheNextLogin()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            // The log name is taken for today, before any of the actions below are logged.
            string name = SyncLogs.GetOperatorLogName(DateTime.Now);
            Get<MainMenu>().Show();
            Click("Logout");
            Login();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
            OperatorLogin(SeedPin);
            // After the second PIN login the day's local log holds three entries. The copy
            // uploaded to the server, checked below, holds only the first login and the logout, so
            // the upload came at the next login.
            RunUntil(() => JSON.Load<OperatorLog>(SyncLogs.GetPath(name)).items.Count == 3);

            SyncLogsResponse uploaded = JsonUtility.FromJson<SyncLogsResponse>(OtherDevice(new SyncLogsRequest(name, Cloud.deviceId)));
            // The uploaded log is encrypted with the app's JSON key and decrypted with it here.
            OperatorLog log = JsonUtility.FromJson<OperatorLog>(Security.Decrypt(uploaded.data, JSON.GetKey()));
            Assert.Equal(new[] { OperatorLogInfo.Action.Login, OperatorLogInfo.Action.Logout }, log.items.Select(i => i.act));
            Assert.All(log.items, i => Assert.Equal("op0", i.id));
        }

        [Fact]
        public void ATipShowsAMomentAfterItIsAskedAndOneHiddenBeforeThenStaysHidden()
        {
            Start();
            Tip tip = Get<Tip>();
            // Any GameObject can serve as the tip's anchor, and the license screen is used here.
            GameObject button = Get<LicenseScreen>().gameObject;
            tip.Show(button, "Help");
            Wait(0.2f);
            Assert.True(tip.gameObject.activeSelf);
            tip.Hide(button);
            // A tip hidden before its delay has passed never appears, even after the same 0.2 s
            // wait.
            tip.Show(button, "Help");
            tip.Hide(button);
            Wait(0.2f);
            Assert.False(tip.gameObject.activeSelf);
        }

        [Fact]
        public void AnOfferedUpdateIsAskedAndAcceptedDownloadsTheSetup()
        {
            byte[] setup = { 77, 90, 1, 2, 3 };
            // The offered setup is these bytes. After Yes the app writes them to setup_bg.exe in
            // the data folder and quits.
            server.SetUpdate(2.0, 0, setup);
            app = TestApp.Start(data, server.Url);
            RunUntil(() => Message() != null);
            Assert.Equal("New version is available! Do you want to update now?", Message());

            Veil().OnYes();
            RunUntil(() => Player.quit);
            Assert.Equal(setup, File.ReadAllBytes(Path.Combine(data, "setup_bg.exe")));
        }

        [Fact]
        public void ADeclinedRequiredUpdateQuitsAndADeclinedOptionalOneStartsTheApp()
        {
            // With these values the app asks for a required update, and No quits before the
            // license screen.
            server.SetUpdate(2.0, 1.5, new byte[] { 1 });
            app = TestApp.Start(data, server.Url);
            RunUntil(() => Message() != null);
            Assert.Equal("An update is required to start the application! Do you want to update now?", Message());
            Veil().OnNo();
            Assert.True(Player.quit);
            Assert.False(TestApp.Shown<LicenseScreen>());

            // With 1.0 in place of 1.5 the app still asks, but No lets it start normally and
            // downloads nothing.
            server.SetUpdate(2.0, 1.0, new byte[] { 1 });
            app = TestApp.Start(data, server.Url);
            RunUntil(() => Message() != null);
            Veil().OnNo();
            RunUntil(() => TestApp.Shown<LicenseScreen>());
            Assert.False(File.Exists(Path.Combine(data, "setup_bg.exe")));
        }
    }
}

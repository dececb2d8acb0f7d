// The start's scene: builds the app's object graph as the Unity scene would, and reads and drives it
// by hierarchy path for the start's commands. The tests build the app with the same code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Ivy
{
    /// <summary>
    /// Builds the app's object graph from plain GameObjects and components, fills each empty public
    /// field by the naming rules in Wire, and then finds, reads and drives the result by path. The
    /// static tables are lookups keyed by "Type.field" strings, so a key that matches no field is
    /// never read. Build must run before Get, and Find works on whatever roots exist at the time.
    /// </summary>
    public static class Scene
    {
        // The non-UI singletons, on the manager's own object.
        static readonly Type[] services =
        {
            typeof(Web), typeof(SettingsMobile), typeof(DeviceManager), typeof(LoginMobile), typeof(SignUp),
            typeof(SyncLogs), typeof(BluetoothManager), typeof(FiscalMobile), typeof(FiscalPrinterSync),
            typeof(FiscalPrinterInfo), typeof(CSVManager), typeof(WebGL)
        };

        // Every screen under one Screens parent; a screen whose parent is named sits inside it.
        static readonly (Type screen, Type parent)[] screens =
        {
            (typeof(LicenseScreen), null), (typeof(LoginScreen), null), (typeof(SignUpScreen), null),
            (typeof(OperatorLoginScreen), null), (typeof(DashboardScreen), null), (typeof(RegisterScreen), null),
            (typeof(SalesScreen), typeof(RegisterScreen)), (typeof(PaymentScreen), null),
            (typeof(LibraryScreen), null), (typeof(CategoryScreen), typeof(LibraryScreen)),
            (typeof(ItemScreen), typeof(LibraryScreen)), (typeof(OperatorScreen), typeof(LibraryScreen)),
            (typeof(SubscriberScreen), typeof(LibraryScreen)), (typeof(WorkplacesScreen), typeof(LibraryScreen)),
            (typeof(GalleryScreen), null), (typeof(StatsScreen), null), (typeof(StatsFilterScreen), null),
            (typeof(GraphScreen), typeof(StatsScreen)), (typeof(ReverseSaleScreen), null), (typeof(OperatorStatsScreen), null),
            (typeof(FiscalPrinterScreen), null), (typeof(FiscalReportsScreen), null), (typeof(SettingsScreen), null),
            (typeof(SubscriptionScreen), null)
        };

        // Row templates of the lists, by "Owner.field".
        static readonly Dictionary<string, Type> rows = new Dictionary<string, Type>
        {
            { "CategoryScreen.list", typeof(CategoryRow) }, { "ItemScreen.list", typeof(ItemRow) },
            { "OperatorScreen.list", typeof(OperatorRow) }, { "SubscriberScreen.list", typeof(SubscriberRow) },
            { "WorkplacesScreen.list", typeof(WorkplaceRow) }, { "GalleryScreen.list", typeof(GalleryItemRow) },
            { "FiscalPrinterScreen.listDevices", typeof(FiscalDeviceRow) }, { "RegisterScreen.list", typeof(RegisterItemRow) },
            { "SalesScreen.salesList", typeof(SaleRow) }, { "StatsFilterScreen.itemsList", typeof(FilterItemRow) }
        };

        // The row editors' fields and the handler each one's change calls, by "Row.field"; the
        // prices and the discount call theirs when the edit ends, as the rows rewrite them.
        static readonly Dictionary<string, string> edits = new Dictionary<string, string>
        {
            { "CategoryRow.inputName", "OnNameChange" }, { "CategoryRow.dropdownVat", "OnVatChange" },
            { "CategoryRow.dropdownUnit", "OnUnitChange" }, { "CategoryRow.disableToggle", "OnDisableToggleChange" },
            { "ItemRow.inputName", "OnNameChange" }, { "ItemRow.inputId", "OnIDChange" }, { "ItemRow.inputBarcode", "OnBarcodeChange" },
            { "ItemRow.dropdownCategory", "OnCategoryChange" }, { "ItemRow.dropdownVat", "OnVatChange" },
            { "ItemRow.dropdownUnit", "OnUnitChange" }, { "ItemRow.disableToggle", "OnDisableToggleChange" },
            { "ItemRow.inputPriceWithoutVat", "OnBasePriceChange" }, { "ItemRow.inputPriceWithVat", "OnFinalPriceChange" },
            { "ItemRow.inputDiscount", "OnDiscountChange" }, { "OperatorRow.nameInput", "OnNameChange" },
            { "OperatorRow.idInput", "OnIdChange" }, { "OperatorRow.passInput", "OnPasswordChange" },
            { "OperatorRow.dropdownRole", "OnRoleChange" }, { "OperatorRow.disableToggle", "OnDisableToggleChange" },
            { "WorkplaceRow.inputName", "OnNameChange" }, { "SubscriberRow.inputName", "OnNameChange" },
            { "SubscriberRow.inputEmail", "OnEmailChange" },
            // The register's, the payment's and the statistics' own fields, the same way.
            { "RegisterScreen.searchField", "Refresh" }, { "PaymentScreen.inputSaleDiscount", "OnDiscountChange" },
            { "PaymentScreen.eikInput", "OnEikChange" }, { "PaymentScreen.clientDiscountInput", "ApplyClientDiscount" },
            { "PaymentScreen.toggleInvoice", "OnToggleChange" }, { "PaymentScreen.toggleVatNumber", "OnVatToggleChange" },
            { "StatsScreen.dropdownGraphType", "OnTypeDropdownChange" }, { "StatsFilterScreen.operatorDropdown", "OnOperatorChange" },
            { "StatsFilterScreen.filterTypeDropdown", "OnFilterTypeChange" }, { "StatsFilterScreen.actionDropdown", "OnActionChange" },
            { "StatsFilterScreen.devicesDropdown", "OnDeviceChange" }, { "StatsFilterScreen.saleStatusDropdown", "OnSaleStatusChange" },
            { "StatsFilterScreen.itemInput", "OnItemInputChange" }
        };
        /// <summary>
        /// These fields run their handler from onEndEdit instead of onValueChanged. Each one is
        /// also a key of edits, because Listen is reached only through that table. For example,
        /// typing "15" into ItemRow.inputDiscount calls OnDiscountChange once, when the edit ends,
        /// not once for each character.
        /// </summary>
        static readonly HashSet<string> endEdits = new HashSet<string>
        {
            "ItemRow.inputPriceWithoutVat", "ItemRow.inputPriceWithVat", "ItemRow.inputDiscount",
            "PaymentScreen.eikInput", "PaymentScreen.clientDiscountInput"
        };

        // Sizes of the arrays of UI parts, by "Owner.field".
        static readonly Dictionary<string, int> arrays = new Dictionary<string, int>
        {
            { "DashboardScreen.titles", 4 }, { "DashboardScreen.texts", 4 }, { "GraphScreen.textX", 5 },
            { "GraphScreen.textY", 3 }, { "Numpad.labelsArray", 3 }
        };

        // Parts that start hidden, and references the scene leaves empty.
        static readonly HashSet<string> hidden = new HashSet<string>
        {
            "LoginScreen.panelAudit", "ScreenSaver.screen", "RecordRow.editor", "RecordRow.savePanel", "Graph.linePrefab", "PaymentScreen.eikInput",
            "PaymentScreen.vatNumberInput", "PaymentScreen.companyNameInput", "PaymentScreen.addressInput", "PaymentScreen.frpInput",
            "PaymentScreen.clientDiscountInput", "SaleRow.editorGo"
        };
        /// <summary>
        /// Wire never fills these fields, so they stay null until code sets them.
        /// FieldValidation.matchField is set only for the sign-up's confirm field. A Menu with no
        /// screen, such as Statistics or Logout, keeps Menu.screen null.
        /// </summary>
        static readonly HashSet<string> empty = new HashSet<string>
        {
            "MainMenu.currentMenu", "MainMenu.topBarTitle", "MenuButton.menu", "Menu.screen", "FieldValidation.matchField"
        };

        // The menu tree: name, screen, action component, and who sees it. A menu with children opens
        // them from the menu and its screen from a dashboard tile (Library). Dealers get the register
        // and the printer too: an expired session in the register (SalesScreen's interstitial) can
        // only be a dealer's.
        static readonly (string name, Type screen, Type action, string parent, Menu.AccountType account, Operator.Role? role, bool audit)[] menus =
        {
            ("Dashboard", typeof(DashboardScreen), null, null, Menu.AccountType.All, null, false),
            ("Register", typeof(RegisterScreen), null, null, Menu.AccountType.All, null, false),
            ("Library", typeof(LibraryScreen), null, null, Menu.AccountType.All, null, true),
            ("Categories", typeof(CategoryScreen), null, "Library", Menu.AccountType.All, null, true),
            ("Items", typeof(ItemScreen), null, "Library", Menu.AccountType.All, null, true),
            ("Operators", typeof(OperatorScreen), null, "Library", Menu.AccountType.All, Operator.Role.Manager, true),
            ("Subscribers", typeof(SubscriberScreen), null, "Library", Menu.AccountType.Dealer, null, false),
            ("Workplaces", typeof(WorkplacesScreen), null, "Library", Menu.AccountType.All, Operator.Role.Manager, false),
            ("Statistics", null, null, null, Menu.AccountType.All, null, true),
            ("Sales", typeof(StatsScreen), null, "Statistics", Menu.AccountType.All, null, true),
            ("Operator log", typeof(OperatorStatsScreen), null, "Statistics", Menu.AccountType.All, Operator.Role.Manager, true),
            ("Fiscal printer", typeof(FiscalPrinterScreen), null, null, Menu.AccountType.All, null, false),
            ("Fiscal reports", typeof(FiscalReportsScreen), null, null, Menu.AccountType.All, null, true),
            ("Settings", typeof(SettingsScreen), null, null, Menu.AccountType.All, null, true),
            ("Subscription", typeof(SubscriptionScreen), null, null, Menu.AccountType.All, null, false),
            ("Export database", null, typeof(MenuDBExport), null, Menu.AccountType.All, Operator.Role.Manager, true),
            ("Synchronize", null, typeof(MenuPing), null, Menu.AccountType.All, null, false),
            ("Logout", null, typeof(MenuLogout), null, Menu.AccountType.All, null, true),
            ("Exit", null, typeof(MenuExit), null, Menu.AccountType.All, null, true)
        };

        /// <summary>
        /// Holds every singleton component under its own type and under each base type up to
        /// MonoBehaviour. The first component registered under a type keeps that entry. Build
        /// resets it, so Get reads the latest build.
        /// </summary>
        static Dictionary<Type, Component> singles;
        /// <summary>
        /// Holds the components of the app's assembly that Add has made and that are waiting for
        /// Drain to fill their fields. A component added twice is queued twice, which does no harm
        /// because Wire skips fields that are already set.
        /// </summary>
        static Queue<Component> unwired;

        /// <summary>
        /// Builds the app inactive, every editor field set; activating the returned root starts it.
        /// </summary>
        public static GameObject Build(string region = "bg")
        {
            singles = new Dictionary<Type, Component>();
            unwired = new Queue<Component>();
            // The root is inactive before anything is added. Its components only start when the
            // caller activates the returned root, by which time both wiring passes have run.
            GameObject app = new GameObject("App");
            app.SetActive(false);
            ManagerMobile manager = Add<ManagerMobile>(app);
            manager.region = region;
            // The services sit on the root object itself and get no child of their own. A
            // singleton among them is registered by Add, so Wire can hand it to any field of that
            // type.
            foreach (Type type in services) Add(app, type);

            GameObject ui = Child(app, "UI");
            manager.ui = ui;
            Add<CanvasScaler>(ui);
            Add<GraphicRaycaster>(ui);
            Add<EventSystem>(Child(app, "EventSystem"));
            Add<TopBar>(Child(ui, "TopBar", false));
            MainMenu mainMenu = Add<MainMenu>(Child(ui, "MainMenu"));
            GameObject screensParent = Child(ui, "Screens");
            var built = new Dictionary<Type, Screen>();
            foreach (var (screen, parent) in screens)
            {
                // A parent screen must come earlier in screens than its children, or built[parent]
                // throws. That is why SalesScreen follows RegisterScreen. Every screen starts
                // inactive.
                GameObject holder = parent == null ? screensParent : built[parent].gameObject;
                built[screen] = (Screen)Add(Child(holder, screen.Name, false), screen);
            }
            BuildMenu(mainMenu, built);
            // This reads SalesScreen from singles, so it relies on Add having registered
            // SalesScreen as a singleton. The numpad starts hidden under it.
            Add<Numpad>(Child(singles[typeof(SalesScreen)].gameObject, "Numpad", false));
            // The graph's camera draws its lines apart from the UI, so it is ready before the stats.
            Add<Graph>(Child(app, "Graph"));
            Add<BarcodeReader>(Child(ui, "BarcodeReader", false));
            Add<ImageReader>(Child(ui, "ImageReader", false));
            Add<ScreenSaver>(Child(ui, "ScreenSaver"));
            Tip tip = Add<Tip>(Child(ui, "Tip", false));
            tip.ui = ui;
            Add<TextMeshProUGUI>(Child(tip.gameObject, "Text"));
            manager.imageAd = Add<Image>(Child(Child(ui, "AdPanel", false), "Image"));
            Veil veil = Add<Veil>(Child(ui, "Veil"));
            // The Veil's parts are set by hand before Drain, so Wire finds them set and leaves
            // them alone. Their Button components are added only after the drain.
            veil.veil = Child(veil.gameObject, "veil", false);
            Add<Spinner>(veil.veil);
            veil.messageBox = Child(veil.gameObject, "messageBox", false);
            veil.messageText = Add<TextMeshProUGUI>(Child(veil.messageBox, "messageText"));
            veil.okButton = Child(veil.messageBox, "okButton");
            veil.yesButton = Child(veil.messageBox, "yesButton");
            veil.noButton = Child(veil.messageBox, "noButton");
            veil.cancelButton = Child(veil.messageBox, "cancelButton");

            // This is the first wiring pass. Wire's own Add calls queue the parts it creates, and
            // the loop runs until the queue is empty, so nested parts get wired too. The lines
            // below read parts made here, such as TopBar.title and LoginScreen.textStatus.
            Drain();

            mainMenu.topBarTitle = Get<TopBar>().title;
            LicenseScreen license = Get<LicenseScreen>();
            license.version = 1;
            license.colors = new[] { Color.red, Color.green };
            ScrollRect licenseScroll = Add<ScrollRect>(license.gameObject);
            licenseScroll.onValueChanged.AddListener(license.OnScrollChange);
            LoginScreen login = Get<LoginScreen>();
            login.textStatus.enabled = false;
            login.textStatus.key = "{0}";
            Validate(login.inputUsername);
            Validate(login.inputPassword);
            SignUpScreen signUp = Get<SignUpScreen>();
            Validate(signUp.inputUsername);
            Validate(signUp.inputPassword);
            // matchField is in empty, so this is its only assignment. It ties the confirm field to
            // the password field.
            Validate(signUp.inputPasswordConfirm).matchField = signUp.inputPassword;
            OperatorLoginScreen operatorLogin = Get<OperatorLoginScreen>();
            // The pin input's time lock reports into the operator login's own error text.
            Add<FieldValidationTimeLock>(operatorLogin.pinInput.gameObject).errorText = operatorLogin.errorText;
            // "ScreenSaver.screen" is in hidden, so this ScreensaverUI sits on an object that
            // starts inactive.
            Add<ScreensaverUI>(Get<ScreenSaver>().screen);
            Add<Button>(veil.okButton).onClick.AddListener(veil.OnOK);
            Add<Button>(veil.yesButton).onClick.AddListener(veil.OnYes);
            Add<Button>(veil.noButton).onClick.AddListener(veil.OnNo);
            Add<Button>(veil.cancelButton).onClick.AddListener(veil.OnCancel);
            SettingsScreen settings = Get<SettingsScreen>();
            ResolutionChangeSlider scale = Add<ResolutionChangeSlider>(settings.sliderScreenScale.gameObject);
            scale.slider = settings.sliderScreenScale;
            scale.canvasScaler = ui.GetComponent<CanvasScaler>();
            // On each change the resolution component runs first and the settings handler second.
            // Both ignore the slider's value.
            settings.sliderScreenScale.onValueChanged.AddListener(_ => { scale.OnValueChanged(); settings.OnScreenScaleChange(); });
            // The screen-saver setting reacts to its toggle and to the end of an edit of its
            // input, not to each keystroke.
            settings.inputToggleScreenSaver.toggle.onValueChanged.AddListener(_ => settings.OnScreenSaverChange());
            settings.inputToggleScreenSaver.inputField.onEndEdit.AddListener(_ => settings.OnScreenSaverChange());
            settings.toggleKeepScreenOnToggle.onValueChanged.AddListener(_ => settings.OnKeepScreenOnChange());
            settings.toggleKeepBluetoothOnToggle.onValueChanged.AddListener(_ => settings.OnKeepBluetoothOnChange());
            settings.discountDropdown.onValueChanged.AddListener(_ => settings.OnDiscountDropdownChange());
            Add<Button>(settings.blockerDiscount.gameObject).onClick.AddListener(settings.OnDiscountBlockerClick);
            // The open sales are part of the register screen; nothing shows them by themselves.
            Get<SalesScreen>().gameObject.SetActive(true);
            // So is the graph of the statistics.
            Get<GraphScreen>().gameObject.SetActive(true);
            // BuildRegister and BuildStatistics read parts the first Drain made, such as
            // Numpad.labelsArray and the lists' row templates, so they must run after it.
            BuildRegister();
            BuildStatistics(app);
            // The printer screen's refresh button turns a spinner while a scan runs.
            Add<Spinner>(Child(Get<FiscalPrinterScreen>().buttonRefresh, "Spinner")).enabled = false;
            // The rows' names are required, as the login's fields are.
            Validate(built[typeof(CategoryScreen)].GetComponentInChildren<CategoryRow>(true).inputName);
            // Passing true to GetComponentInChildren finds the row template inside the inactive
            // list. Owner has placed the row's name input under the row's hidden editor.
            Validate(built[typeof(ItemScreen)].GetComponentInChildren<ItemRow>(true).inputName);
            Validate(built[typeof(OperatorScreen)].GetComponentInChildren<OperatorRow>(true).nameInput);
            // The printer's info is a text of its info panel, hidden with it while the list shows.
            Get<FiscalPrinterScreen>().labelInfo.transform.SetParent(Get<FiscalPrinterScreen>().panelInfo.transform, false);
            // The library's section buttons: the n-th opens the n-th section.
            LibraryScreen library = Get<LibraryScreen>();
            // The section buttons are made in a fixed order under "sections". Each closure
            // captures its own button, because the variable is declared inside the loop.
            GameObject sections = Child(library.gameObject, "sections");
            foreach (string name in new[] { "Categories", "Items", "Operators", "Subscribers", "Workplaces" })
            {
                GameObject button = Child(sections, name);
                Add<Button>(button).onClick.AddListener(() => library.OnButtonClicked(button));
            }
            // This is the second pass. Components queued by Add since the first drain get their
            // empty fields filled, and the fields set by hand above are skipped because they are
            // already set.
            Drain();
            return app;
        }

        /// <summary>
        /// Returns the singleton registered for T in the latest Build. It throws
        /// KeyNotFoundException when no singleton of T, or of a type derived from T, was added.
        /// </summary>
        public static T Get<T>() where T : Component
        {
            return (T)singles[typeof(T)];
        }

        static void Drain()
        {
            while (unwired.Count > 0) Wire(unwired.Dequeue());
        }

        /// <summary>
        /// Adds FieldValidation on the input's own object and returns it, so the caller can set
        /// more fields, as the sign-up does with matchField.
        /// </summary>
        static FieldValidation Validate(TMP_InputField input)
        {
            return Add<FieldValidation>(input.gameObject);
        }

        // The register's parts the code reads by position: the numpad's labels (each with its
        // border) and keys, the payment methods' rows in PaymentMethods order (a button with its
        // marker and name, then the amount), and the client's fields in the client list.
        static void BuildRegister()
        {
            // labelsArray has 3 elements, taken from the arrays table. The names array below also
            // has 3, so a larger count would throw IndexOutOfRangeException.
            Numpad numpad = Get<Numpad>();
            Add<GridLayoutGroup>(numpad.gameObject);
            for (int i = 0; i < numpad.labelsArray.Length; i++)
            {
                // A for loop's i is one variable shared by every closure. Copying it here makes
                // each label button pass its own index (0, 1 or 2) instead of the final value 3.
                int label = i;
                numpad.labelsArray[i].text = new[] { "Price", "Discount", "Quantity" }[i];
                Add<UnityEngine.UI.ProceduralImage.ProceduralImage>(Child(numpad.labelsArray[i].gameObject, "border"));
                Add<Button>(numpad.labelsArray[i].gameObject).onClick.AddListener(() => numpad.OnLabelClick(label));
            }
            // The keys come in keypad order: 7 8 9, 4 5 6, 1 2 3, then ". 0 <". Each key is a
            // child named "Key" plus its key, placed after the three labels, and its button passes
            // its own text object to OnButtonClick.
            foreach (string key in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", ".", "0", "<" })
            {
                TextMeshProUGUI text = Add<TextMeshProUGUI>(Child(numpad.gameObject, "Key" + key));
                text.text = key;
                Add<Button>(text.gameObject).onClick.AddListener(() => numpad.OnButtonClick(text));
            }
            PaymentScreen payment = Get<PaymentScreen>();
            // Enum.GetNames returns the names in the enum's value order, and each row is named
            // after its method.
            foreach (string method in Enum.GetNames(typeof(FiscalPrinterSale.PaymentMethods)))
            {
                GameObject row = Child(payment.paymentList, method);
                GameObject button = Child(row, "button");
                // The marker starts hidden. The name text also gets a DictionaryItem.
                Add<TextMeshProUGUI>(Child(button, "marker", false)).text = "x";
                Add<DictionaryItem>(Add<TextMeshProUGUI>(Child(button, "name")).gameObject);
                Add<Button>(button).onClick.AddListener(() => payment.OnButtonClick(row.transform));
                TMP_InputField amount = Add<TMP_InputField>(Child(row, "amount"));
                // Any change to an amount recalculates at once, but the prices are formatted only
                // when the edit ends.
                amount.onValueChanged.AddListener(_ => payment.OnInputChange());
                amount.onEndEdit.AddListener(_ => payment.FormatPrices());
            }
            // Wire made these six inputs on the payment screen's object, each starting inactive
            // because its key is in hidden. They are moved into the client list with their local
            // layout kept.
            foreach (TMP_InputField input in new[] { payment.eikInput, payment.vatNumberInput, payment.companyNameInput, payment.addressInput, payment.frpInput, payment.clientDiscountInput })
                input.transform.SetParent(payment.clientList.transform, false);
            Validate(payment.eikInput);
            Validate(payment.companyNameInput);
        }

        // The statistics' rows, read by position: a header of date, quantity and amount and the
        // button that opens the row, then the sale's details (rows of three texts, the first with
        // the reverse button); the operator log's header of date, operator and action and its
        // button, then the details text; the filter's item matches, a name to click. The graph's
        // camera and line; the calendars' 6 x 7 days.
        static void BuildStatistics(GameObject app)
        {
            StatsScreen stats = Get<StatsScreen>();
            // The list's first content child is the inactive "Row" template that MakeList made,
            // with the row component from the rows table.
            GameObject row = stats.salesList.scrollRect.content.GetChild(0).gameObject;
            // Texts returns the header, so "open" becomes the header's fourth child, after date,
            // quantity and amount. Its click passes the row to OnEditClick.
            Click(Child(Texts(Child(row, "header"), "date", "quantity", "amount"), "open"), stats, "OnEditClick", row.transform);
            GameObject details = Child(row, "details");
            // The details' line template starts inactive and is the first child of details, added
            // before the BaseList.
            GameObject line = Texts(Child(details, "Row", false), "name", "quantity", "amount");
            Add<Image>(line);
            // The reverse button starts hidden and calls the stats screen's handler with no row.
            Add<Button>(Child(line, "reverse", false)).onClick.AddListener(stats.OnReverseClick);
            Add<BaseList>(details);
            OperatorStatsScreen operators = Get<OperatorStatsScreen>();
            row = operators.operatorLogsList.scrollRect.content.GetChild(0).gameObject;
            Click(Child(Texts(Child(row, "header"), "date", "operator", "action"), "open"), operators, "OnEditClick", row.transform);
            Texts(Child(row, "details"), "text");
            // The filter's match row is clickable as a whole. Its button calls the row's own
            // FilterItemRow, which MakeList added from the rows table.
            row = Get<StatsFilterScreen>().itemsList.scrollRect.content.GetChild(0).gameObject;
            Texts(row, "name");
            Add<Button>(row).onClick.AddListener(row.GetComponent<FilterItemRow>().OnClick);
            Graph graph = Get<Graph>();
            Add<Camera>(Child(graph.gameObject, "Camera"));
            // Wire made graph.linePrefab inactive, since "Graph.linePrefab" is in hidden.
            Add<LineRenderer>(graph.linePrefab);
            // Passing true to GetComponentsInChildren also finds calendars under inactive screens.
            // Each calendar is deactivated before its days are added.
            foreach (CalendarUI calendar in app.GetComponentsInChildren<CalendarUI>(true))
            {
                calendar.gameObject.SetActive(false);
                // Adds days until the panel holds 42 children (6 weeks of 7). If a panel already
                // has 40 children, only "Day (0)" and "Day (1)" are added. Each day is an Image
                // with a "Text" child.
                for (int i = 0; i < 42 && calendar.daysPanel.transform.childCount < 42; i++)
                    Texts(Add<Image>(Child(calendar.daysPanel, "Day (" + i + ")")).gameObject, "Text");
            }
        }

        /// <summary>
        /// Adds one text child per name, in the given order, and returns the same object so calls
        /// can be nested.
        /// </summary>
        static GameObject Texts(GameObject go, params string[] names)
        {
            foreach (string name in names) Add<TextMeshProUGUI>(Child(go, name));
            return go;
        }

        // A button of a row template: each copy calls the screen's handler with its own row.
        static void Click(GameObject button, MonoBehaviour target, string handler, Transform row)
        {
            // AddComponent is called directly, not through Add, so this component is never queued
            // for Wire.
            SceneCall call = button.AddComponent<SceneCall>();
            call.target = target;
            call.method = handler;
            call.row = row;
            Add<Button>(button).onClick.AddListener(call.OnClick);
        }

        static void BuildMenu(MainMenu mainMenu, Dictionary<Type, Screen> built)
        {
            // The menu panel starts hidden. The button template inside buttonsParent also starts
            // hidden.
            mainMenu.panel = Child(mainMenu.gameObject, "panel", false);
            GameObject template = Child(Child(mainMenu.panel, "buttonsParent"), "Button", false);
            mainMenu.buttonsParent = template.transform.parent;
            Add<MenuButton>(template);
            GameObject menusParent = Child(mainMenu.gameObject, "menusParent");
            mainMenu.menusParent = menusParent.transform;
            var made = new Dictionary<string, Menu>();
            foreach (var m in menus)
            {
                // A parent menu must come earlier in menus, as Library does before Categories, or
                // made[m.parent] throws.
                GameObject go = Child(m.parent == null ? menusParent : made[m.parent].gameObject, m.name);
                // The component is the action's type when there is one, otherwise a plain Menu.
                // The cast needs the action types to derive from Menu.
                Menu menu = (Menu)Add(go, m.action ?? typeof(Menu));
                menu.action = m.action != null;
                menu.accountType = m.account;
                menu.requiresRole = m.role != null;
                // When no role is given, requiresRole is false and role holds Manager only as a
                // filler.
                menu.role = m.role ?? Operator.Role.Manager;
                menu.showInAudit = m.audit;
                made[m.name] = menu;
            }
            foreach (var m in menus)
            {
                // Menus without a screen keep Menu.screen null. Wire leaves it that way because
                // "Menu.screen" is in empty.
                if (m.screen != null) made[m.name].screen = built[m.screen];
            }
        }

        // Sets each empty editor field of a component the way the scene does: a child object named
        // after the field, or the one instance of a singleton type.
        static void Wire(Component component)
        {
            Type type = component.GetType();
            // GetFields also returns inherited public fields. key uses the declaring type, for the
            // hidden and empty tables, and ownKey uses the concrete type, for arrays, rows and
            // edits. For ItemRow's inherited editor, key is "RecordRow.editor" and ownKey is
            // "ItemRow.editor". Fields of other kinds, such as strings and numbers, fall through
            // every branch untouched.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                string key = field.DeclaringType.Name + "." + field.Name;
                string ownKey = type.Name + "." + field.Name;
                Type fieldType = field.FieldType;
                // A field that is already set is skipped. Because of this, a second Drain neither
                // replaces parts nor adds a second listener.
                if (field.IsDefined(typeof(SingletonAttribute)) || empty.Contains(key) || IsSet(field.GetValue(component)))
                    continue;
                // Singletons are matched by the field's exact type. A field typed as the base
                // Screen is excluded, so it is not given whichever screen registered under Screen
                // first.
                if (singles.ContainsKey(fieldType) && fieldType != typeof(Screen))
                {
                    field.SetValue(component, singles[fieldType]);
                }
                else if (fieldType.IsArray && typeof(Component).IsAssignableFrom(fieldType.GetElementType()))
                {
                    // An owner with no entry gets an empty array, which IsSet still counts as
                    // unset. DashboardScreen.titles gets 4 children, named "titles0" to "titles3".
                    int count = arrays.TryGetValue(ownKey, out int n) ? n : 0;
                    Array parts = Array.CreateInstance(fieldType.GetElementType(), count);
                    for (int i = 0; i < count; i++)
                        parts.SetValue(Part(component.gameObject, field.Name + i, fieldType.GetElementType(), key), i);
                    field.SetValue(component, parts);
                }
                else if (fieldType == typeof(List))
                {
                    // The row template gets a row component only when the rows table names one for
                    // this field.
                    field.SetValue(component, MakeList(component.gameObject, field.Name, rows.TryGetValue(ownKey, out Type row) ? row : null));
                }
                else if (fieldType == typeof(GameObject) || fieldType == typeof(Transform) || typeof(Component).IsAssignableFrom(fieldType))
                {
                    field.SetValue(component, Part(Owner(component, ownKey), field.Name, fieldType, key));
                    // A listener is attached only here, right after the part is made, so each
                    // edited field gets exactly one SceneCall.
                    if (edits.TryGetValue(ownKey, out string handler)) Listen(field.GetValue(component), (MonoBehaviour)component, handler, endEdits.Contains(ownKey));
                }
            }
        }

        // A row's editor fields sit inside its editor, hidden with it while the row is closed.
        static GameObject Owner(Component component, string key)
        {
            // Other components, and a row's fields that have no handler, keep their parts on their
            // own object.
            if (!(component is RecordRow row) || !edits.ContainsKey(key)) return component.gameObject;
            // Creates the editor on demand, with the same key, so it starts hidden and gets its
            // ResizeCheck. When Wire later reaches the editor field, the field is set and is
            // skipped.
            if (row.editor == null) row.editor = (GameObject)Part(row.gameObject, "editor", typeof(GameObject), "RecordRow.editor");
            return row.editor;
        }

        static bool IsSet(object value)
        {
            // Unity objects use Unity's overloaded comparison, so a destroyed object counts as
            // unset. Otherwise only null and an empty array count as unset, so a string field
            // holding "" counts as set.
            return value is Object o ? o != null : value != null && !(value is Array a && a.Length == 0);
        }

        static object Part(GameObject owner, string name, Type type, string key)
        {
            // The part is active unless its declaring-type key is in hidden.
            GameObject go = Child(owner, name, !hidden.Contains(key));
            if (key == "RecordRow.editor") Add<ResizeCheck>(go);
            if (type == typeof(GameObject)) return go;
            if (type == typeof(Transform)) return go.transform;
            // TMP_Text is abstract, so a field of that type gets a TextMeshProUGUI.
            if (type == typeof(TMP_Text)) type = typeof(TextMeshProUGUI);
            // The text is added to the object first, and the DictionaryItem after it.
            if (type == typeof(DictionaryItem)) Add<TextMeshProUGUI>(go);
            return Add(go, type);
        }

        static List MakeList(GameObject owner, string name, Type row)
        {
            // The resulting shape is an object named after the field, holding a ScrollRect, then
            // "Content" with a vertical layout, then an inactive "Row" template as Content's first
            // child. BuildStatistics reads that template by position.
            GameObject go = Child(owner, name);
            ScrollRect scrollRect = Add<ScrollRect>(go);
            GameObject content = Child(go, "Content");
            Add<VerticalLayoutGroup>(content);
            scrollRect.content = (RectTransform)content.transform;
            GameObject template = Child(content, "Row", false);
            ((RectTransform)template.transform).sizeDelta = new Vector2(800, 100);
            Add<Image>(template);
            Add<CanvasGroup>(template);
            if (row != null) Add(template, row);
            List list = Add<List>(go);
            list.scrollRect = scrollRect;
            return list;
        }

        // The editor's persistent call: the field's event calls the handler, without the value,
        // through a component on the field, so that each copy of a row template calls its own row.
        static void Listen(object part, MonoBehaviour target, string handler, bool endEdit)
        {
            // AddComponent is called directly, so Wire never fills this component's null row.
            SceneCall call = ((Component)part).gameObject.AddComponent<SceneCall>();
            call.target = target;
            call.method = handler;
            // The end-edit flag picks which event the input uses. OnText then drops the text it is
            // given.
            if (part is TMP_InputField input) (endEdit ? (UnityEvent<string>)input.onEndEdit : input.onValueChanged).AddListener(call.OnText);
            else if (part is TMP_Dropdown dropdown) dropdown.onValueChanged.AddListener(call.OnIndex);
            else if (part is Toggle toggle) toggle.onValueChanged.AddListener(call.OnToggle);
        }

        /// <summary>
        /// The active state is set before parenting, and SetParent with false keeps the new
        /// object's local position, rotation and scale.
        /// </summary>
        static GameObject Child(GameObject parent, string name, bool active = true)
        {
            GameObject go = new GameObject(name);
            go.SetActive(active);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static T Add<T>(GameObject go) where T : Component
        {
            return (T)Add(go, typeof(T));
        }

        static Component Add(GameObject go, Type type)
        {
            // Returns a component of the type that is already on the object, so adding the same
            // type twice does not duplicate it, though the component is queued again below.
            Component component = go.GetComponent(type) ?? go.AddComponent(type);
            if (type.IsDefined(typeof(SingletonAttribute), true) && typeof(MonoBehaviour).IsAssignableFrom(type))
            {
                // The loop stops at MonoBehaviour, which the check above guarantees lies among the
                // type's bases. Any base already taken keeps its first component.
                for (Type t = type; t != typeof(MonoBehaviour); t = t.BaseType)
                    if (!singles.ContainsKey(t)) singles[t] = component;
            }
            // Only the app's own components are queued for wiring. The library's UI and text
            // components are not.
            if (component.GetType().Assembly == typeof(ManagerMobile).Assembly)
                unwired.Enqueue(component);
            return component;
        }

        // ---- The start's commands: find, show, set, call ----

        public static GameObject Find(string path)
        {
            // A path such as "App/UI/Screens/LoginScreen" starts with a root's name, followed by
            // one segment per child level.
            string[] names = path.Split('/');
            // This search also sees inactive objects. The first root with the given name wins.
            GameObject found = Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>()
                .FirstOrDefault(go => go.transform.parent == null && go.name == names[0]);
            for (int i = 1; i < names.Length && found != null; i++)
            {
                Transform next = null;
                // Segments are compared with Named, so "Row(Clone)#1" picks the second sibling
                // called "Row(Clone)".
                for (int c = 0; c < found.transform.childCount && next == null; c++)
                    if (Named(found.transform.GetChild(c)) == names[i]) next = found.transform.GetChild(c);
                found = next == null ? null : next.gameObject;
            }
            // Program probes paths by catching this ArgumentException.
            if (found == null) throw new ArgumentException("No object at " + path);
            return found;
        }

        public static string PathOf(GameObject go)
        {
            // Builds the path that Find reverses. The root's own name is used as it stands.
            return go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + Named(go.transform);
        }

        // A child's name in a path; one named as an earlier sibling gets "#n", n the earlier ones
        // (the rows of a list: Row(Clone), Row(Clone)#1...).
        static string Named(Transform child)
        {
            // For siblings named "Row", "Row(Clone)", "Row(Clone)", the third gets same = 1 and
            // therefore "Row(Clone)#1". Each call scans the earlier siblings.
            int same = 0;
            for (int i = 0; i < child.GetSiblingIndex(); i++)
                if (child.parent.GetChild(i).name == child.name) same++;
            return same == 0 ? child.name : child.name + "#" + same;
        }

        /// <summary>
        /// What a person sees: every active object under the root that shows a text, an input, a
        /// toggle, a dropdown, a slider or a list, by path.
        /// </summary>
        public static string Show(GameObject root)
        {
            var text = new StringBuilder();
            Describe(root, text);
            return text.ToString();
        }

        static void Describe(GameObject go, StringBuilder text)
        {
            // Since the walk stops at inactive objects, only objects active all the way down from
            // the root are shown.
            if (!go.activeSelf) return;
            // Only the first matching kind sets the value, so an input shows as [text] and not as
            // its inner label. A text with an empty string falls through to the button, list and
            // screen checks.
            string value = null;
            if (go.GetComponent<TMP_InputField>() is TMP_InputField input) value = "[" + input.text + "]";
            else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
                value = "<" + string.Join("|", dropdown.options.Select((o, i) => i == dropdown.value ? "*" + o.text : o.text)) + ">";
            else if (go.GetComponent<Toggle>() is Toggle toggle) value = toggle.isOn ? "(x)" : "( )";
            else if (go.GetComponent<Slider>() is Slider slider) value = "{" + slider.value.ToString(CultureInfo.InvariantCulture) + "}";
            else if (go.GetComponent<TMP_Text>() is TMP_Text label && !string.IsNullOrEmpty(label.text)) value = "\"" + label.text + "\"";
            else if (go.GetComponent<Button>() != null) value = "(button)";
            else if (go.GetComponent<BaseList>() is BaseList list) value = "list of " + list.GetRowCount();
            else if (go.GetComponent<Screen>() is Screen screen)
                value = "screen: " + string.Join(" ", screen.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name.StartsWith("On") && m.GetParameters().Length <= 1).Select(m => m.Name).Distinct());
            // An object with no value prints nothing, but its children are still visited.
            if (value != null) text.Append(PathOf(go)).Append(' ').Append(value).Append('\n');
            for (int i = 0; i < go.transform.childCount; i++)
                Describe(go.transform.GetChild(i).gameObject, text);
        }

        /// <summary>
        /// Types into an input (and leaves it, which ends the edit), sets a toggle, dropdown or slider,
        /// or scrolls a list, as a person does.
        /// </summary>
        public static void Set(GameObject go, string value)
        {
            // The first component kind found decides what the value means. A toggle is on only for
            // "1" or "true" in any case, and a scroll position runs from 0 at the bottom to 1 at
            // the top.
            if (go.GetComponent<TMP_InputField>() is TMP_InputField input) { input.ActivateInputField(); input.text = value; input.DeactivateInputField(); }
            else if (go.GetComponent<Toggle>() is Toggle toggle) toggle.isOn = value == "1" || value.ToLower() == "true";
            else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown) dropdown.value = int.Parse(value);
            else if (go.GetComponent<Slider>() is Slider slider) slider.value = float.Parse(value, CultureInfo.InvariantCulture);
            else if (go.GetComponent<ScrollRect>() is ScrollRect scroll) scroll.verticalNormalizedPosition = float.Parse(value, CultureInfo.InvariantCulture);
            else throw new ArgumentException(PathOf(go) + " takes no value");
        }

        /// <summary>
        /// Calls a component's method by name, as a button's onClick does; an argument is converted
        /// to the parameter's type.
        /// </summary>
        public static object Call(GameObject go, string method, string argument = null)
        {
            // Components are tried in their order on the object. The first one with a method of
            // that name and the right number of parameters is used.
            foreach (Component component in go.GetComponents<Component>())
            {
                // Non-public methods count too. The parameter count is 0 without an argument and 1
                // with one.
                MethodInfo info = component.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == (argument == null ? 0 : 1));
                if (info == null) continue;
                object[] args = argument == null ? new object[0] : new[] { Convert(argument, info.GetParameters()[0].ParameterType) };
                // Invoke wraps the method's exceptions in TargetInvocationException, which Program
                // unwraps for its message. The method's result is returned.
                return info.Invoke(component, args);
            }
            throw new ArgumentException(PathOf(go) + " has no " + method);
        }

        static object Convert(string value, Type type)
        {
            // An enum takes a member name, case-sensitive, or a number.
            if (type.IsEnum) return Enum.Parse(type, value);
            // A Unity object argument is a path. A component type is looked up on the found
            // object, and GetComponent gives null when that object lacks it.
            if (typeof(Object).IsAssignableFrom(type)) { GameObject go = Find(value); return type == typeof(GameObject) ? go : go.GetComponent(type); }
            // Other values are converted with the invariant culture, so "2.5" becomes 2.5 for a
            // float parameter.
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A persistent call of the scene: calls target's method, which takes no value (or a row's button's row).</summary>
    public class SceneCall : MonoBehaviour
    {
        /// <summary>
        /// target and method are set by the scene's Click and Listen and are not wired.
        /// </summary>
        public MonoBehaviour target;
        public string method;

        /// <summary>
        /// The value each event passes is dropped; the handler takes no arguments.
        /// </summary>
        public void OnText(string text) { Call(); }
        public void OnIndex(int index) { Call(); }
        public void OnToggle(bool on) { Call(); }

        /// <summary>A row's button: the handler gets the row.</summary>
        public Transform row;

        public void OnClick()
        {
            // Looks for a public instance method taking one Transform, and passes it the row the
            // scene stored.
            target.GetType().GetMethod(method, new[] { typeof(Transform) }).Invoke(target, new object[] { row });
        }

        void Call()
        {
            // Only a public, parameterless instance method is found, so an overload that takes the
            // value is never used.
            target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes).Invoke(target, null);
        }
    }
}

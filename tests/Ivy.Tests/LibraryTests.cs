/*
 * Drives the library screens through the running app the way a person would, then checks what
 * lands in the local database, in the server's dataset, in files and on screen. Most tests start
 * with Dashboard, open a section through OpenMenu, and get rows from Add or Row. Rows are filled
 * either by setting fields directly or with Type when a field's leave handler must run. Waits are
 * also needed: after a save, Saved waits for the saving message to clear. OtherDevice plays a
 * second client whose saves reach this app only through sync, so tests poll with RunUntil.
 */
using System.IO;
using System.Linq;
using Ivy;
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Ivy.Tests
{
    // The library behind the operator login: categories, items, operators, images, CSV,
    // workplaces and subscribers, kept in step with the cloud.
    public class LibraryTests : AppTest
    {
        /// <summary>
        /// The message every refused action shows while logged in with an audit key; the audit test
        /// compares against it twice.
        /// </summary>
        const string AuditRefusal = "This action is not allowed in audit mode!";

        /// <summary>
        /// Every library test but the subscriber one starts here: a paid account, then the seeded
        /// operator's PIN, which lands on the dashboard.
        /// </summary>
        void Dashboard()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
        }

        /// <summary>Clicks through the main menu, as a person does.</summary>
        void OpenMenu(params string[] names)
        {
            // The menu is shown first so its buttons exist. Each name is then clicked in order, so
            // "Library", "Items" opens the submenu before choosing the section.
            Get<MainMenu>().Show();
            foreach (string name in names)
                Scene.Find("App/UI/MainMenu/panel/buttonsParent/" + name).GetComponent<MenuButton>().OnClick();
            Wait(0.3f);
        }

        static T Section<T>() where T : LibrarySection
        {
            // The true argument searches inactive children too, so sections that are hidden can
            // still be found and compared.
            return Get<LibraryScreen>().GetComponentInChildren<T>(true);
        }

        static T Row<T>(LibrarySection section, int index) where T : RecordRow
        {
            // Index 0 is the first row as the list currently orders and filters it, not the first
            // record saved.
            return section.list.GetRow(index).GetComponent<T>();
        }

        /// <summary>The section's add button: the new row, open.</summary>
        static T Add<T>(LibrarySection section) where T : RecordRow
        {
            // Reflection picks the parameterless OnAddRecord. The new row is expected at the end
            // of the list, so the last index is returned after the wait.
            section.GetType().GetMethod("OnAddRecord", new System.Type[0]).Invoke(section, null);
            Wait(0.5f);
            return Row<T>(section, section.list.GetRowCount() - 1);
        }

        static T Open<T>(T row) where T : RecordRow
        {
            // Turns the row's display into its edit fields; the wait lets that switch finish
            // before the test types.
            row.OnEditClick();
            Wait(0.5f);
            return row;
        }

        /// <summary>Types into a field and leaves it.</summary>
        static void Type(TMP_InputField input, string text)
        {
            // Activating and then deactivating makes the field's end-edit handling run. That is
            // what recomputes linked fields, for example price without VAT after the price with
            // VAT is typed. Setting text alone would not.
            input.ActivateInputField();
            input.text = text;
            input.DeactivateInputField();
            Wait(0.3f);
        }

        void Saved()
        {
            // The first wait lets the saving message appear before polling. Without it, the poll
            // could pass at once, before the save even started.
            Wait(0.3f);
            RunUntil(() => Message() != "Saving...");
            Wait(0.3f);
        }

        void OK()
        {
            // Presses OK on the dialog that is covering the screen, so the next message starts
            // from a clear screen.
            app.GetComponentInChildren<Veil>(true).OnOK();
        }

        /// <summary>What the field's check says under it.</summary>
        static string Error(TMP_InputField input)
        {
            // A required-field refusal shows here, under the field, while Message() stays null.
            return input.GetComponent<FieldValidation>().errorText.text;
        }

        static string[] Titles(LibrarySection section)
        {
            // Reads the first text on each shown row, such as "2\nBread": record number, line
            // break, name.
            return Enumerable.Range(0, section.list.GetRowCount())
                .Select(i => section.list.GetRow(i).GetComponentInChildren<TextMeshProUGUI>().text).ToArray();
        }

        void AddCategory(string name, int vat = 0)
        {
            // The vat argument is a dropdown index, not a VAT group id. The default 0 gives a
            // category with vatGroup1, as the categories test shows.
            CategoryRow row = Add<CategoryRow>(Section<CategoryScreen>());
            row.inputName.text = name;
            row.dropdownVat.value = vat;
            row.OnSaveClick();
            Saved();
        }

        ItemRow NewItem(string name, int category, string price)
        {
            // The category argument is a dropdown index where 0 means no category chosen. Price
            // goes through Type so the other price fields update; the row is left unsaved.
            ItemRow row = Add<ItemRow>(Section<ItemScreen>());
            row.inputName.text = name;
            row.dropdownCategory.value = category;
            Type(row.inputPriceWithVat, price);
            return row;
        }

        static string Png(int width, int height, Color color)
        {
            // Fills every pixel with one colour, so any sampled pixel of a resized copy must still
            // show that colour. The file goes into a fresh data folder, and its path is returned.
            var texture = new Texture2D(width, height);
            texture.SetPixels(Enumerable.Repeat(color, width * height).ToArray());
            string path = Path.Combine(TestApp.NewDataFolder(), "picture.png");
            File.WriteAllBytes(path, texture.EncodeToPNG());
            return path;
        }

        [Fact]
        public void TheLibraryMenuOpensEachSectionAndTheDashboardTileCountsTheRecords()
        {
            Dashboard();
            DashboardScreen dashboard = Get<DashboardScreen>();
            // With no items, the items count is shown in red; one measure unit exists from the
            // start.
            Assert.Contains("Items: <pos=300><color=#FF0000>0</color></pos>", dashboard.texts[2].text);
            Assert.Contains("Measure Units: <pos=300>1</pos>", dashboard.texts[2].text);

            OpenMenu("Library");
            Transform buttons = Get<MainMenu>().buttonsParent;
            string[] names = { "Categories", "Items", "Operators", "Workplaces" };
            // Child 0 of the buttons parent is skipped. The remaining children must be exactly the
            // four library entries, in this order.
            Assert.Equal(names, Enumerable.Range(1, buttons.childCount - 1).Select(i => buttons.GetChild(i).name));
            // Going back to the top menu lets each pass of the loop open the Library from the
            // start.
            Get<MainMenu>().OnBackButtonClick();
            LibrarySection[] sections = { Section<CategoryScreen>(), Section<ItemScreen>(), Section<OperatorScreen>(), Section<WorkplacesScreen>() };
            for (int i = 0; i < names.Length; i++)
            {
                OpenMenu("Library", names[i]);
                // Opening a section must leave it as the only active one of the four.
                Assert.Equal(new[] { sections[i] }, sections.Where(s => s.gameObject.activeInHierarchy));
            }
            // The tabs on the library screen itself switch sections too: clicking Items activates
            // only the items section.
            Scene.Find("App/UI/Screens/LibraryScreen/sections/Items").GetComponent<Button>().OnPointerClick(null);
            Assert.Equal(new[] { sections[1] }, sections.Where(s => s.gameObject.activeInHierarchy));

            // A category and an item saved by another client. Opening a library section triggers
            // the pull, and the poll waits until the item has arrived.
            OtherDevice(new SaveRequest(JsonUtility.ToJson(new Category { id = "c1", name = "Food", vat = "vatGroup2" }), typeof(Category).ToString()));
            OtherDevice(new SaveRequest(JsonUtility.ToJson(new Item { id = "i1", name = "Bread", cat = "c1", pid = 101, price = 2 }), typeof(Item).ToString()));
            OpenMenu("Library", "Categories");
            RunUntil(() => DB.current.data.items.Count == 1);
            OpenMenu("Dashboard");
            // Carriage returns are stripped, so the line break between the two counts matches
            // whatever line ending the tile uses.
            Assert.Contains("Items: <pos=300>1</pos>\nCategories: <pos=300>1</pos>", dashboard.texts[2].text.Replace("\r", ""));
        }

        [Fact]
        public void CategoriesAreAddedEditedDeactivatedSearchedAndSorted()
        {
            Dashboard();
            OpenMenu("Library", "Categories");
            CategoryScreen screen = Section<CategoryScreen>();

            CategoryRow row = Add<CategoryRow>(screen);
            // Saving with an empty name stops at the field check: the field shows the error and no
            // dialog message appears.
            row.OnSaveClick();
            Assert.Equal(("This field is required!", null), (Error(row.inputName), Message()));
            row.inputName.text = "Drinks";
            row.OnSaveClick();
            Saved();

            Category drinks = DB.current.data.categories.Single();
            // A new category defaults to vatGroup1 and unit1 when nothing else is chosen.
            Assert.Equal(("vatGroup1", "unit1"), (drinks.vat, drinks.unit));
            Assert.Contains("\"name\":\"Drinks\"", server.Dataset(User));
            // The last entry in today's operator log records the save as a record change named
            // "category_" plus the record id.
            OperatorLogInfo logged = JSON.Load<OperatorLog>(SyncLogs.GetPath(SyncLogs.GetOperatorLogName(System.DateTime.Now))).items.Last();
            Assert.Equal((OperatorLogInfo.Action.ChangeRecord, "category_" + drinks.id), (logged.act, logged.data));
            row = Row<CategoryRow>(screen, 0);
            Assert.Equal("1\nDrinks", row.textName.text);
            // Right after saving, the row still shows its not-synced marker.
            Assert.True(row.imageNoSync.activeSelf);

            Open(row).inputName.text = "Cold drinks";
            // Turning the toggle off deactivates the record, which reaches the server as
            // "active":false.
            row.disableToggle.isOn = false;
            row.OnSaveClick();
            Saved();
            Assert.Contains("\"active\":false", server.Dataset(User));
            Assert.Equal("Cold drinks", DB.current.GetRecord<Category>(drinks.id).name);

            AddCategory("Bread");
            AddCategory("Apples");
            // The default order gives 3, 2, 1, which here is also name order. NameDesc then
            // reverses it.
            Assert.Equal(new[] { "3\nApples", "2\nBread", "1\nCold drinks" }, Titles(screen));
            screen.sortButton.OnSortClick((int)SortButton.SortType.NameDesc);
            Assert.Equal(new[] { "1\nCold drinks", "2\nBread", "3\nApples" }, Titles(screen));
            // The filter ignores case: "DR" matches "Cold drinks" only.
            screen.OnFilter("DR");
            Assert.Equal(new[] { "1\nCold drinks" }, Titles(screen));
        }

        [Fact]
        public void AnItemIsAddedWithTheSuggestedNumberTheCategorysVatAndADiscount()
        {
            Dashboard();
            OpenMenu("Library", "Categories");
            // Category dropdown index 1, whose VAT the new item then takes, shown as the "Б: 20%"
            // option.
            AddCategory("Drinks", 1);
            OpenMenu("Library", "Items");
            ItemScreen screen = Section<ItemScreen>();

            ItemRow row = NewItem("Cola", 1, "12");
            // The first item is offered number 101.
            Assert.Equal("101", row.inputId.text);
            Assert.Equal("Б: 20%", row.dropdownVat.options[row.dropdownVat.value].text);
            // 12 with 20% VAT is 12 / 1.2 = 10.00 without.
            Assert.Equal("10.00", row.inputPriceWithoutVat.text);
            Type(row.inputDiscount, "10");
            // Discount 10 in the first mode is a percentage: 12 × 0.9 = 10.80.
            Assert.Equal("10.80", row.inputFinalPrice.text);
            row.OnDiscountTypeClick();
            Type(row.inputDiscount, "3");
            // After switching the discount type, 3 is an amount: 12 − 3 = 9.00. The stored price
            // stays 12, and FinalPrice is 9.
            Assert.Equal("9.00", row.inputFinalPrice.text);
            row.OnSaveClick();
            Saved();

            Item cola = DB.current.data.items.Single();
            Assert.Equal((101, 12.0, 9.0, "unit1"), (cola.pid, cola.price, cola.FinalPrice, cola.unit));
            Assert.Contains("\"pid\":101", server.Dataset(User));
            row = Row<ItemRow>(screen, 0);
            Assert.Equal(("101\nCola", "9.00"), (row.textName.text, row.textPrice.text.Split(' ')[0]));

            Open(row);
            // Going the other way, 20 without VAT becomes 20 × 1.2 = 24 with VAT. That is the
            // price stored.
            Type(row.inputPriceWithoutVat, "20");
            row.OnSaveClick();
            Saved();
            Assert.Equal(24.0, DB.current.GetRecord<Item>(cola.id).price);

            NewItem("Apple juice", 1, "3").OnSaveClick();
            Saved();
            Assert.Equal(102, DB.current.data.items.Last().pid);
            // The default order puts the newer 102 first. PriceDesc puts Cola (24) ahead of Apple
            // juice (3).
            Assert.Equal(new[] { "102\nApple juice", "101\nCola" }, Titles(screen));
            screen.sortButton.OnSortClick((int)SortButton.SortType.PriceDesc);
            Assert.Equal(new[] { "101\nCola", "102\nApple juice" }, Titles(screen));
            // "drinks" matches both items through their category name; "juice" matches only by
            // item name.
            screen.OnFilter("drinks");
            Assert.Equal(2, screen.list.GetRowCount());
            screen.OnFilter("juice");
            Assert.Equal(new[] { "102\nApple juice" }, Titles(screen));
        }

        [Fact]
        public void AnItemSaveIsRefusedWithoutAPriceACategoryOrAFreeNumber()
        {
            Dashboard();
            OpenMenu("Library", "Categories");
            AddCategory("Drinks");
            OpenMenu("Library", "Items");
            NewItem("Cola", 1, "2").OnSaveClick();
            Saved();

            // Dropdown value 0 means no category. The suggested number is 102, after Cola took
            // 101.
            ItemRow row = NewItem("Tea", 0, "0");
            Assert.Equal("102", row.inputId.text);
            row.OnSaveClick();
            Wait(0.5f);
            // The checks run in a fixed order: price first, so the missing category is not
            // mentioned yet.
            Assert.Equal("Final price cannot be 0 or negative!", Message());
            OK();
            Type(row.inputPriceWithVat, "2");
            row.OnSaveClick();
            Wait(0.5f);
            Assert.Equal("You must choose a category!", Message());
            OK();
            row.dropdownCategory.value = 1;
            // 101 belongs to Cola, so the duplicate-number check fires once price and category are
            // valid.
            row.inputId.text = "101";
            row.OnSaveClick();
            Wait(0.5f);
            Assert.Equal("Item with this ID already exists!", Message());
            OK();
            row.inputId.text = "7";
            row.inputName.text = "";
            row.OnSaveClick();
            Wait(0.5f);
            // A blank name is caught by the field check, with no dialog. Across all four refusals
            // nothing was stored: only Cola exists.
            Assert.Equal(("This field is required!", null), (Error(row.inputName), Message()));
            Assert.Single(DB.current.data.items);
            row.inputName.text = "Tea";
            row.OnSaveClick();
            Saved();
            Assert.Equal(7, DB.current.data.items.Last().pid);
            // Taking number 7 does not change the next suggestion: it is still 102.
            Assert.Equal("102", NewItem("Milk", 1, "1").inputId.text);
        }

        [Fact]
        public void AnOperatorIsAddedAndEditedAndItsNewPinOpensTheOperatorLogin()
        {
            Dashboard();
            OpenMenu("Library", "Operators");
            OperatorScreen screen = Section<OperatorScreen>();

            OperatorRow row = Add<OperatorRow>(screen);
            // The PIN is generated when the row is added, so it is read before saving and compared
            // with the stored one.
            string pin = row.pinLabel.text;
            row.nameInput.text = "Ann";
            row.idInput.text = "2";
            row.passInput.text = "22";
            row.dropdownRole.value = (int)Operator.Role.Accountant;
            row.OnSaveClick();
            Saved();
            Operator ann = DB.current.data.operators.Last();
            Assert.Equal(("Ann", 2, 22, Operator.Role.Accountant, pin), (ann.name, ann.pid, ann.pass, ann.role, ann.pin.ToString()));
            Assert.Contains("\"name\":\"Ann\"", server.Dataset(User));

            row = Open(Row<OperatorRow>(screen, 0));
            Assert.Equal("Ann", row.nameInput.text);
            row.dropdownRole.value = (int)Operator.Role.Seller;
            row.passInput.text = "33";
            row.nameInput.text = "";
            row.OnSaveClick();
            // The name check refuses the edit before anything is saved; the role and password take
            // effect only on the following save.
            Assert.Equal(("This field is required!", null), (Error(row.nameInput), Message()));
            row.nameInput.text = "Ann";
            row.OnSaveClick();
            Saved();
            ann = DB.current.GetRecord<Operator>(ann.id);
            Assert.Equal((Operator.Role.Seller, 33), (ann.role, ann.pass));

            // Logging out and back in on the same account: the new operator's PIN must open the
            // operator login as Ann.
            Cloud.manager.Logout();
            Login();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
            OperatorLogin(pin);
            Assert.True(TestApp.Shown<DashboardScreen>());
            Assert.Equal("Ann", Cloud.op.name);
        }

        [Fact]
        public void ANewPinIsFourDigitsAndUnusedAndAnOperatorCannotDeactivateItself()
        {
            Dashboard();
            DB.Data data = JsonUtility.FromJson<DB.Data>(server.Dataset(User));
            // Every PIN from 1112 to 9998 except 5000 is taken. That is 8887 − 1 = 8886 new
            // operators, which with the seeded manager makes 8887, the count polled for below.
            for (int pin = 1112; pin <= 9998; pin++)
                if (pin != 5000) data.operators.Add(new Operator { id = "o" + pin, pin = pin, name = "Op " + pin });
            // The whole dataset is replaced through the other client, so the app gets all of it by
            // syncing.
            OtherDevice(new SaveRequest(JsonUtility.ToJson(data), "overwrite"));
            OpenMenu("Library", "Operators");
            RunUntil(() => DB.current.data.operators.Count == 8887);
            OperatorScreen screen = Section<OperatorScreen>();

            OperatorRow row = Add<OperatorRow>(screen);
            // The one free PIN in that range is offered to the new row, which is then closed
            // without saving.
            Assert.Equal("5000", row.pinLabel.text);
            row.CloseField();
            Wait(0.5f);

            row = Open(Row<OperatorRow>(screen, 0));
            Assert.Equal("Manager", row.nameInput.text);
            // Regenerating on the logged-in manager's row also lands on 5000.
            row.OnGeneratePINClick();
            Assert.Equal("5000", row.pinLabel.text);
            row.disableToggle.isOn = false;
            row.OnSaveClick();
            // Turning off the operator who is logged in is refused, and op0 stays active in the
            // database.
            Assert.Equal("Cannot deactivate this operator!", Message());
            Assert.True(DB.current.GetRecord<Operator>("op0").active);
        }

        [Fact]
        public void ImagesFromAFileAndTheCameraAreResizedUploadedAndShownAfterARestart()
        {
            Dashboard();
            OpenMenu("Library", "Categories");
            CategoryRow category = Add<CategoryRow>(Section<CategoryScreen>());
            category.inputName.text = "Drinks";
            // The next file dialog returns this 300×200 picture. The icon comes out 128×128, so it
            // is resized to a square whatever the source size.
            StandaloneFileBrowser.Enqueue(Png(300, 200, Color.red));
            category.OnGalleryClick();
            Assert.Equal((128, 128), (category.imageIcon.sprite.texture.width, category.imageIcon.sprite.texture.height));
            category.OnSaveClick();
            Saved();

            OpenMenu("Library", "Items");
            ItemRow item = NewItem("Cola", 1, "2");
            // The camera shows a 200×400 blue picture. After shoot and confirm, the reader closes
            // and the icon is 128×128 with a blue centre pixel.
            WebCamTexture.source = Png(200, 400, Color.blue);
            item.OnImageReaderClick();
            ImageReader reader = Get<ImageReader>();
            Assert.True(reader.gameObject.activeSelf);
            reader.OnShootButtonClick();
            reader.OnConfirmButtonClick();
            WebCamTexture.source = null;
            Assert.False(reader.gameObject.activeSelf);
            Texture2D shot = item.imageIcon.sprite.texture;
            Assert.Equal((128, 128, Color.blue), (shot.width, shot.height, shot.GetPixels(64, 64, 1, 1)[0]));
            item.OnSaveClick();
            Saved();
            // The next shot is what the camera sees then.
            ItemRow other = NewItem("Tea", 1, "2");
            // A green camera picture for the second item gives a green icon, so each shot reads
            // the camera at that moment. The row is closed unsaved.
            WebCamTexture.source = Png(200, 400, Color.green);
            other.OnImageReaderClick();
            reader.OnShootButtonClick();
            reader.OnConfirmButtonClick();
            WebCamTexture.source = null;
            Assert.Equal(Color.green, other.imageIcon.sprite.texture.GetPixels(64, 64, 1, 1)[0]);
            other.CloseField();

            string[] names = { DB.current.data.categories[0].img, DB.current.data.items[0].img };
            // Both saved images can be downloaded by another client, which shows they were
            // uploaded.
            foreach (string name in names)
                Assert.Contains("\"success\":true", OtherDevice(new DownloadFileRequest(name, "image")));
            string images = Path.Combine(data, Cloud.account, "images");
            // Only the item's local image is removed; the category's stays on disk.
            File.Delete(Path.Combine(images, names[1]));

            // After a restart and login, the item icon is blue again and its file is back. So a
            // missing local image is fetched from the server, while the category's red icon comes
            // from the kept file.
            Start();
            Login();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
            OperatorLogin(SeedPin);
            OpenMenu("Library", "Items");
            Image icon = Row<ItemRow>(Section<ItemScreen>(), 0).imageIcon;
            RunUntil(() => icon.sprite != null);
            Assert.Equal(Color.blue, icon.sprite.texture.GetPixels(64, 64, 1, 1)[0]);
            Assert.True(File.Exists(Path.Combine(images, names[1])));
            OpenMenu("Library", "Categories");
            icon = Row<CategoryRow>(Section<CategoryScreen>(), 0).imageIcon;
            RunUntil(() => icon.sprite != null);
            Assert.Equal(Color.red, icon.sprite.texture.GetPixels(64, 64, 1, 1)[0]);
        }

        [Fact]
        public void TheItemsCsvIsExportedAndImportedAndTheCategoriesAndOperatorsAreExported()
        {
            Dashboard();
            OpenMenu("Library", "Categories");
            AddCategory("Drinks");
            OpenMenu("Library", "Items");
            NewItem("Cola", 1, "2.50").OnSaveClick();
            Saved();
            ItemScreen screen = Section<ItemScreen>();
            string folder = TestApp.NewDataFolder();

            // The export writes into this folder, under a fixed file name.
            StandaloneFileBrowser.Enqueue(folder);
            screen.ExportItems();
            string file = Path.Combine(folder, "DB_Items.csv");
            string csv = File.ReadAllText(file);
            // The exported line holds number, name, category, price and the further columns in
            // this order.
            Assert.Contains("101,Cola,Drinks,2.50,0,,бр.,1", csv);

            // Cola's price is changed in the file, and a Tea row is added with "Hot drinks", a
            // category that does not exist yet.
            File.WriteAllText(file, csv.Replace("2.50", "3.00") + "102,Tea,Hot drinks,1.20,0,,,1\r\n");
            StandaloneFileBrowser.Enqueue(file);
            screen.ImportItems();
            RunUntil(() => Message() != null && Message().StartsWith("Imported items"));
            Assert.Equal("Imported items: 2", Message());
            // Import updates Cola to 3.00 and adds Tea. It also creates the missing category,
            // which reaches the server as well.
            Assert.Equal(new[] { ("Cola", 3.0, "Drinks"), ("Tea", 1.2, "Hot drinks") },
                DB.current.data.items.Select(i => (i.name, i.price, i.category.name)));
            Assert.Contains("\"name\":\"Hot drinks\"", server.Dataset(User));
            Assert.Equal(new[] { "101\nCola", "102\nTea" }, Titles(screen));
            OK();
            // A file another program holds open can't be read: the import says so.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                StandaloneFileBrowser.Enqueue(file);
                screen.ImportItems();
            }
            Assert.Equal("Import failed!", Message());

            OpenMenu("Library", "Categories");
            StandaloneFileBrowser.Enqueue(folder);
            // Categories and operators export to their own fixed file names in the same folder.
            // Each file holds the records saved above.
            Section<CategoryScreen>().ExportCategories();
            Assert.Contains("Hot drinks", File.ReadAllText(Path.Combine(folder, "DB_Categories.csv")));
            OpenMenu("Library", "Operators");
            StandaloneFileBrowser.Enqueue(folder);
            Section<OperatorScreen>().ExportOperators();
            Assert.Contains("Manager", File.ReadAllText(Path.Combine(folder, "DB_Operators.csv")));
        }

        [Fact]
        public void AWorkplaceRenamedIsSavedOnTheServerAndListedByItsNewName()
        {
            Dashboard();
            OpenMenu("Library", "Workplaces");
            WorkplacesScreen screen = Section<WorkplacesScreen>();

            // The account starts with one workplace, shown as row 0.
            WorkplaceRow row = Open(Row<WorkplaceRow>(screen, 0));
            row.inputName.text = "Front desk";
            row.OnSaveClick();

            // The save is polled for because it updates the list only after the server answers.
            RunUntil(() => Titles(screen).SequenceEqual(new[] { "1\nFront desk" }));
            // A login from another device returns the new name, so the rename is stored on the
            // server.
            Assert.Contains("\"name\":\"Front desk\"", OtherDevice(new LoginRequest(User, Password, "other-device", "Android", "1.0")));
        }

        [Fact]
        public void ADealerAddsMonthsToASubscriberWithItsCredit()
        {
            Start();
            AcceptAgreements();
            // The first sign-up creates the account that will become the subscriber; the second
            // creates User, which becomes the dealer with zero credit.
            SignUp("client@shop.bg", "pass", "pass");
            RunUntil(() => TestApp.Shown<LoginScreen>());
            SignUp();
            RunUntil(() => TestApp.Shown<LoginScreen>());
            server.SetDealer(User, 0);
            server.SetPaid(User, Now(30));
            Login();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
            OperatorLogin(SeedPin);
            OpenMenu("Library", "Subscribers");
            SubscriberScreen screen = Section<SubscriberScreen>();
            Assert.StartsWith("Credit: 0", screen.textMonths.text);

            SubscriberRow row = Add<SubscriberRow>(screen);
            row.inputName.text = "Client";
            row.inputEmail.text = "client@shop.bg";
            row.inputMonths.text = "2";
            row.OnSaveClick();
            // With no credit, adding two months is refused with "unpaid", yet the subscriber
            // record itself is already on the server.
            RunUntil(() => Message() == "unpaid");
            Assert.Contains("\"email\":\"client@shop.bg\"", server.Dataset(User));
            OK();

            // With credit raised to 3, the same save goes through: 3 − 2 leaves credit 1.
            server.SetDealer(User, 3);
            row.OnSaveClick();
            RunUntil(() => Message() == "Done!");
            Assert.StartsWith("Credit: 1", screen.textMonths.text);
            Wait(0.5f);
            // Two months show as today plus 60 days in the row's subscription date.
            Assert.Equal(System.DateTime.Now.AddDays(60).ToString("dd-MM-yyyy"), Row<SubscriberRow>(screen, 0).textSub.text);
        }

        [Fact]
        public void AuditModeRefusesAddingSavingImagesAndImport()
        {
            Dashboard();
            OpenMenu("Library", "Categories");
            AddCategory("Drinks");
            // Another client asks for an audit key, and the app then logs in with that key instead
            // of a password.
            string key = JsonUtility.FromJson<AuditResponse>(OtherDevice(new AuditRequest(""))).key;
            Cloud.manager.Logout();
            LoginScreen login = Get<LoginScreen>();
            login.ShowAudit();
            login.inputAuditKey.text = key;
            login.OnLoginButtonClick();
            RunUntil(() => Get<TopBar>().gameObject.activeSelf);

            OpenMenu("Library", "Categories");
            CategoryScreen screen = Section<CategoryScreen>();
            screen.OnAddRecord();
            Assert.Equal(AuditRefusal, Message());
            OK();
            CategoryRow row = Open(Row<CategoryRow>(screen, 0));
            // A row opened in audit mode has no save panel.
            Assert.False(row.savePanel.activeSelf);
            string png = Png(10, 10, Color.red);
            StandaloneFileBrowser.Enqueue(png);
            row.OnGalleryClick();
            // The queued picture is still waiting in the file dialog, so the gallery click never
            // asked for a file.
            Assert.Equal(png, StandaloneFileBrowser.OpenFilePanel("", "", null, false).Single());

            OpenMenu("Library", "Items");
            Section<ItemScreen>().ImportItems();
            Assert.Equal(AuditRefusal, Message());
        }

        [Fact]
        public void AListOf25ItemsShowsThemAllWhenScrolled()
        {
            Dashboard();
            OtherDevice(new SaveRequest(JsonUtility.ToJson(new Category { id = "c1", name = "Food", vat = "vatGroup2" }), typeof(Category).ToString()));
            for (int i = 0; i < 25; i++)
            {
                // Item names run from "Item A" upward, with numbers 101 to 125 in the same order.
                var item = new Item { id = "i" + i, name = "Item " + (char)('A' + i), cat = "c1", pid = 101 + i, price = 1 };
                OtherDevice(new SaveRequest(JsonUtility.ToJson(item), typeof(Item).ToString()));
            }
            OpenMenu("Library", "Categories");
            RunUntil(() => DB.current.data.items.Count == 25);
            OpenMenu("Library", "Items");
            ItemScreen screen = Section<ItemScreen>();
            // The list shows only its first 20 rows until scrolled.
            Assert.Equal(20, screen.list.GetRowCount());

            ScrollRect scroll = screen.list.GetComponent<ScrollRect>();
            for (int i = 0; i < 6; i++)
            {
                // Each pass goes to the top and then the bottom, and reaching the bottom can load
                // more rows. Several passes are made so all 25 end up loaded.
                scroll.verticalNormalizedPosition = 1;
                scroll.verticalNormalizedPosition = 0;
            }

            // In the end all 25 rows are shown, in number order.
            Assert.Equal(Enumerable.Range(0, 25).Select(i => (101 + i) + "\nItem " + (char)('A' + i)), Titles(screen));
        }
    }
}

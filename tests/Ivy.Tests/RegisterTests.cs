/*
 * Runs the register end to end on a prepared shop against a printer on the test radio. ShopTest
 * builds the shop through the server as another device, logs the operator in, and connects and
 * syncs the printer. It also gives helpers to read and tap the register's rows, type into fields,
 * and read the printer's paper and today's logs. RegisterTests uses these to ring items up, edit
 * lines on the numpad, pay and print, then checks totals against worked prices and the printer's
 * text. Every test calls Shop first, and the helpers look screens up through Get on each call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Devices;
using TMPro;
using UnityEngine;
using Xunit;
using static Ivy.FiscalPrinterSale;

namespace Ivy.Tests
{
    // A shop behind the operator login with its catalogue, the printer connected and in step:
    // Drinks (Б 20 %): Cola 2.40 (barcode), Water 10.00, Juice 10.00 less 10 %; Food (Г 9 %):
    // Cheese 20.00 less 30 %, Apples 3.00 a kg; a client with EIK 175074752; a seller, Anna.
    public abstract class ShopTest : AppTest
    {
        /// <summary>
        /// The barcode saved on Cola and also drawn for the camera image.
        /// </summary>
        protected const string ColaCode = "4006381333931";
        /// <summary>
        /// The client's EIK; the client's VAT number is BG followed by it.
        /// </summary>
        protected const string Eik = "175074752";

        /// <param name="password">The printer's password of operator 1, when the shop changed it (the app's is 1).</param>
        protected void Shop(string password = "1")
        {
            LoginPaid();
            // A weighed unit for the apples; the other items use unit1.
            Save(new Unit { id = "kg", pid = 2, name = "kg", inT = false });
            Save(new Category { id = "drinks", name = "Drinks", vat = "vatGroup2", unit = "unit1" });
            Save(new Category { id = "food", name = "Food", vat = "vatGroup4", unit = "unit1" });
            Save(new Item { id = "cola", name = "Cola", cat = "drinks", unit = "unit1", pid = 1, price = 2.4, barcode = ColaCode });
            Save(new Item { id = "water", name = "Water", cat = "drinks", unit = "unit1", pid = 2, price = 10 });
            Save(new Item { id = "juice", name = "Juice", cat = "drinks", unit = "unit1", pid = 3, price = 10, disc = 0.1 });
            Save(new Item { id = "cheese", name = "Cheese", cat = "food", unit = "unit1", pid = 4, price = 20, disc = 0.3 });
            Save(new Item { id = "apples", name = "Apples", cat = "food", unit = "kg", pid = 5, price = 3 });
            Save(new Operator { id = "op1", pin = 2222, pid = 2, pass = 2, name = "Anna", role = Operator.Role.Seller });
            Save(new Client { id = "client", eik = Eik, name = "Firma OOD", address = "Sofia 1", person = "Ivan Petrov", vatNo = "BG" + Eik, disc = 5 });
            // The operator's login pings the server, which hands on what the other device saved.
            OperatorLogin(SeedPin);
            // Five items in the database means all the other device's records have arrived.
            RunUntil(() => DB.current.data.items.Count == 5);
            // Operator 1's password is set on the printer before connecting. The app uses 1, so
            // any other value makes the printer refuse it.
            Printer().SetOperator(1, password);
            if (password == "1")
            {
                ConnectPrinter();
            }
            else
            {
                // Connected as ConnectPrinter does, but the operators' report that must come
                // before the payment types is refused, so they stay unset.
                Open("Fiscal printer");
                FiscalPrinterScreen screen = Get<FiscalPrinterScreen>();
                RunUntil(() => screen.listDevices.GetRowCount() > 0);
                screen.Connect(screen.listDevices.GetRow(0).GetComponent<FiscalDeviceRow>());
                RunUntil(() => Message() == "Are you sure you want to lock your device to this fiscal printer?");
                app.GetComponentInChildren<Veil>(true).OnYes();
                RunUntil(() => Message() == "Wrong Password");
                OK();
            }
            // Both paths end with the catalogue programmed, so its items are accepted at the
            // register.
            SyncPrinter();
        }

        protected void Save(DBRecord record)
        {
            // Each record goes through the server as another device's save, keyed by its type
            // name, and arrives with this device's next sync.
            OtherDevice(new SaveRequest(JsonUtility.ToJson(record), record.GetType().ToString()));
        }

        /// <summary>The printer screen's sync: the categories and items go to the printer.</summary>
        protected void SyncPrinter()
        {
            Get<FiscalPrinterScreen>().Sync();
            // Done once every item in the database reads as synced and the progress message has
            // cleared.
            RunUntil(() => DB.current.data.items.All(Get<FiscalPrinterSync>().IsItemSynced) && Message() == null);
        }

        protected void SyncPayments()
        {
            Get<FiscalPrinterScreen>().SyncPayments();
            // Done! is shown and then cleared before the caller goes on.
            RunUntil(() => Message() == "Done!");
            RunUntil(() => Message() == null);
        }

        protected void Open(string menu)
        {
            Get<DashboardScreen>().ShowMenuScreen(Scene.Find("App/UI/MainMenu/menusParent/" + menu).GetComponent<Menu>());
            Wait(0.2f);
        }

        /// <summary>The register's rows as they read.</summary>
        protected static string[] Rows()
        {
            List list = Get<RegisterScreen>().list;
            // Row texts in list order: categories at the top level, or the items inside one.
            return Enumerable.Range(0, list.GetRowCount()).Select(i => list.GetRow(i).GetComponent<RegisterItemRow>().text.text).ToArray();
        }

        protected static void Tap(string name)
        {
            List list = Get<RegisterScreen>().list;
            // Single throws unless exactly one row has this text, so a name must be unique on the
            // current level.
            Enumerable.Range(0, list.GetRowCount()).Select(i => list.GetRow(i).GetComponent<RegisterItemRow>())
                .Single(row => row.text.text == name).OnClick();
        }

        /// <summary>Rings up the items from the register's top level, each in its category.</summary>
        protected void RingUp(params string[] names)
        {
            foreach (string name in names)
            {
                // Each name starts from the category list: the item's category is tapped, then the
                // item, then back.
                Tap(DB.current.data.items.Single(i => i.name == name).category.name);
                Tap(name);
                Get<RegisterScreen>().OnBackButtonClick();
            }
        }

        protected static SaleRow Line(int index)
        {
            return Get<SalesScreen>().salesList.GetRow(index).GetComponent<SaleRow>();
        }

        protected static string Amount(TMP_Text text)
        {
            // The amount before the first space; whatever the text shows after it is dropped.
            return text.text.Split(' ')[0];
        }

        /// <summary>Types into a field and leaves it.</summary>
        protected static void Type(TMP_InputField input, string text)
        {
            // Activating before and deactivating after makes the field behave as one typed into
            // and left, not merely set.
            input.ActivateInputField();
            input.text = text;
            input.DeactivateInputField();
        }

        protected static TMP_InputField Payment(PaymentMethods method)
        {
            // Each payment method has its row in the payment list at the method's number, and the
            // row's second child holds the amount field.
            return Get<PaymentScreen>().paymentList.transform.GetChild((int)method).GetChild(1).GetComponent<TMP_InputField>();
        }

        protected void OK()
        {
            app.GetComponentInChildren<Veil>(true).OnOK();
        }

        /// <summary>The print button, once the last message has gone; waits for the printer's answer.</summary>
        protected string Print()
        {
            RunUntil(() => Message() == null);
            Get<PaymentScreen>().OnPrintButtonClick();
            // Skips the printing progress message and returns the first result, with a longer
            // limit of 30 for the printer.
            RunUntil(() => Message() != "Printing receipt..." && Message() != null, 30);
            return Message();
        }

        /// <summary>Rings up, pays the total in cash and prints.</summary>
        protected void Sell(params string[] names)
        {
            RingUp(names);
            Get<SalesScreen>().OnTotalButtonClick();
            // Total puts the whole amount in cash, so the print must succeed.
            Assert.Equal("Done!", Print());
        }

        protected static DaisyPrinter Printer()
        {
            // Single: the shop's tests run with exactly one printer in range.
            return BluetoothRadio.Printers.Single();
        }

        /// <summary>What the printer printed, one space between words.</summary>
        protected static string Paper()
        {
            // Runs of spaces, the printer's column padding, become one, so lines such as "Cola
            // 4.80 Б" can be matched.
            return Regex.Replace(File.ReadAllText(Printer().PrintFile), " +", " ");
        }

        protected static Sale[] Logged(string prefix)
        {
            // Logs are kept per prefix and day, such as sales or csales with today's date; a log
            // not yet written reads as no sales.
            string path = SyncLogs.GetPath(prefix + "_" + DateTime.Now.ToString("yyyyMMdd"));
            return File.Exists(path) ? JSON.Load<SalesLog>(path).items.ToArray() : new Sale[0];
        }

        protected static OperatorLogInfo[] OperatorLogged(OperatorLogInfo.Action action)
        {
            // Today's operator log, keeping only the entries of this action.
            return JSON.Load<OperatorLog>(SyncLogs.GetPath(SyncLogs.GetOperatorLogName(DateTime.Now))).items.Where(i => i.act == action).ToArray();
        }
    }

    // The register: ring up, the sale's lines, several sales, payment, the receipt.
    public class RegisterTests : ShopTest
    {
        static void Keys(string keys)
        {
            Numpad numpad = Get<Numpad>();
            foreach (char key in keys)
                numpad.OnButtonClick(numpad.GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.name == "Key" + key));
        }

        [Fact]
        public void TheRegisterListsCategoriesThenTheirItemsFindsByNameOrNumberAndAddsATappedItem()
        {
            Shop();
            Open("Register");
            RunUntil(() => Rows().Length > 0);
            // The top level lists categories; inside Drinks the items are in name order, with the
            // category as the title.
            Assert.Equal(new[] { "Drinks", "Food" }, Rows());
            Tap("Drinks");
            Assert.Equal(new[] { "Cola", "Juice", "Water" }, Rows());
            Assert.Equal("Drinks", Get<RegisterScreen>().title.text);
            Tap("Cola");
            Tap("Cola");
            // A second tap on the same item raises its line's quantity: one line at 2 × 2.40 =
            // 4.80.
            Assert.Equal(1, Get<SalesScreen>().salesList.GetRowCount());
            Assert.Equal("4.80", Amount(Line(0).total));

            // Search matches names and item numbers: "ch" finds Cheese, and "2" finds Water, item
            // 2.
            Type(Get<RegisterScreen>().searchField, "ch");
            Assert.Equal(new[] { "Cheese" }, Rows());
            Type(Get<RegisterScreen>().searchField, "2");
            Assert.Equal(new[] { "Water" }, Rows());
            Tap("Water");
            // 4.80 plus Water's 10.00.
            Assert.Equal("14.80", Amount(Get<SalesScreen>().totalText));
        }

        [Fact]
        public void AnItemChangedSinceThePrinterSyncIsRefusedUntilSyncedAgain()
        {
            Shop();
            // A price change from another device, pulled in by a manual sync, makes Water
            // unsynced. Ringing it up is then refused and no line is added.
            Save(new Item { id = "water", name = "Water", cat = "drinks", unit = "unit1", pid = 2, price = 11 });
            Scene.Find("App/UI/MainMenu/menusParent/Synchronize").GetComponent<MenuPing>().OnAction();
            RunUntil(() => DB.current.GetRecord<Item>("water").price == 11);
            Open("Register");
            RingUp("Water");
            Assert.Equal("Item is not synchronized with printer!", Message());
            Assert.Equal(0, Get<SalesScreen>().salesList.GetRowCount());
            OK();

            Open("Fiscal printer");
            SyncPrinter();
            Open("Register");
            RingUp("Water");
            // After a printer sync, the new price of 11.00 is accepted.
            Assert.Equal("11.00", Amount(Line(0).total));
        }

        [Fact]
        public void ABarcodeTheCameraSeesAddsItsItemAndAnUnknownOneIsNotFound()
        {
            Shop();
            Open("Register");
            RegisterScreen register = Get<RegisterScreen>();
            // The camera reads the image at this path, a drawn barcode for Cola.
            WebCamTexture.source = BarcodePng(ColaCode);
            register.OnBarcodeScanClick();
            RunUntil(() => Get<SalesScreen>().salesList.GetRowCount() == 1);
            // Held before the camera a while, the can is rung up once.
            Wait(1);
            Assert.Equal(("Cola", "2.40"), (Line(0).name.text, Amount(Line(0).total)));

            // An unknown code shows its message once; after OK it is not repeated while the same
            // code stays in view.
            WebCamTexture.source = BarcodePng("5901234123457");
            RunUntil(() => Message() != null);
            Assert.Equal("Barcode not found!", Message());
            OK();
            Wait(1);
            Assert.Null(Message());
            WebCamTexture.source = BarcodePng(ColaCode);
            // Changing the code and changing back lets Cola be read again, making a second unit.
            RunUntil(() => Amount(Line(0).total) == "4.80");
            Get<SalesScreen>().OnTotalButtonClick();
            // Total closes the barcode reader.
            Assert.False(register.barcodeReader.gameObject.activeSelf);
            Assert.Equal(1, Get<SalesScreen>().salesList.GetRowCount());
        }

        static string BarcodePng(string code)
        {
            // Draws an EAN-13 at 240 × 80. The pixel data has four bytes per pixel: where the
            // first of the four is above 127 the pixel becomes white, otherwise opaque black. The
            // PNG goes to a new data folder, and its path is returned for WebCamTexture.source.
            var writer = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.EAN_13, Options = new ZXing.Common.EncodingOptions { Width = 240, Height = 80 } };
            ZXing.Rendering.PixelData image = writer.Write(code);
            var texture = new Texture2D(image.Width, image.Height);
            texture.SetPixels(Enumerable.Range(0, image.Width * image.Height).Select(i => image.Pixels[i * 4] > 127 ? Color.white : new Color(0, 0, 0, 1)).ToArray());
            string path = Path.Combine(TestApp.NewDataFolder(), code + ".png");
            File.WriteAllBytes(path, texture.EncodeToPNG());
            return path;
        }

        [Fact]
        public void TheNumpadSetsALinesQuantityPriceAndDiscountAndSeveralSalesStayOpen()
        {
            Shop();
            Open("Register");
            SalesScreen sales = Get<SalesScreen>();
            Numpad numpad = Get<Numpad>();
            RingUp("Cola", "Apples");
            // A weighed item opens its line for the amount.
            Assert.True(numpad.gameObject.activeSelf);
            Keys("1.25");
            // 1.25 kg × 3.00 = 3.75.
            Assert.Equal("3.75", Amount(Line(1).total));
            Line(1).OnEditClick();
            // Editing the line again closes the numpad.
            Assert.False(numpad.gameObject.activeSelf);

            Line(0).OnEditClick();
            Keys("3");
            // Quantity 3 gives 3 × 2.40 = 7.20; the price set to 2 then gives 6.00.
            Assert.Equal("7.20", Amount(Line(0).total));
            numpad.OnLabelClick((int)Numpad.Labels.priceLabel);
            Keys("2");
            Assert.Equal("6.00", Amount(Line(0).total));
            numpad.OnLabelClick((int)Numpad.Labels.discountLabel);
            Keys("25");
            Assert.Equal("Final Price\n1.80", numpad.priceText.text);
            // The total of 9.15 is the Apples' 3.75 plus three Cola at the 1.80 the numpad shows.
            Assert.Equal("9.15", Amount(sales.totalText));
            Line(0).OnDeleteButtonClick();
            RunUntil(() => sales.salesList.GetRowCount() == 1);
            // Deleting Cola leaves the Apples, whose 3.75 is now the sale's total.
            Assert.Equal(("Apples", "3.75"), (Line(0).name.text, Amount(sales.totalText)));

            // A new sale is 2 of 2. Previous and Next move between the sales, each keeping its own
            // total, and Clear removes the current sale, leaving 1 of 1.
            sales.OnNewSaleClick();
            RingUp("Water");
            Assert.Equal(("Sale 2/2", "10.00"), (sales.saleTitle.text, Amount(sales.totalText)));
            sales.OnPreviousClick();
            Assert.Equal(("Sale 1/2", "3.75"), (sales.saleTitle.text, Amount(sales.totalText)));
            sales.OnNextSaleClick();
            Assert.Equal("Water", Line(0).name.text);
            sales.OnClearButtonClick();
            Assert.Equal(("Sale 1/1", "3.75"), (sales.saleTitle.text, Amount(sales.totalText)));
        }

        [Fact]
        public void TheNumpadCapsTheDiscountAt9999AndKeepsTwoDecimals()
        {
            Shop();
            Open("Register");
            RingUp("Cheese");
            Line(0).OnEditClick();
            Numpad numpad = Get<Numpad>();
            numpad.OnLabelClick((int)Numpad.Labels.discountLabel);
            Keys("150");
            // 150 is capped at 99.99.
            Assert.Equal("99.99", numpad.numpadText.text);
            Assert.Equal("Discount\n99.99%", numpad.discountText.text);

            numpad.OnLabelClick((int)Numpad.Labels.discountLabel);
            // The second point is ignored and the third decimal dropped, so 12.3.45 becomes 12.34.
            // Cheese's 20.00 less 12.34 % is 17.532, shown as 17.53.
            Keys("12.3.45");
            Assert.Equal("12.34", numpad.numpadText.text);
            Assert.Equal("Final Price\n17.53", numpad.priceText.text);
        }

        [Fact]
        public void APaidSaleIsPrintedLoggedAndClearedWithADuplicateOnRequest()
        {
            Shop();
            Open("Register");
            RingUp("Cola", "Cola", "Cheese");
            SalesScreen sales = Get<SalesScreen>();
            sales.OnTotalButtonClick();
            PaymentScreen payment = Get<PaymentScreen>();
            // Total fills cash with the sum: 2 × 2.40 + 20.00 less 30 % = 4.80 + 14.00 = 18.80.
            // Paying 20 leaves 1.20 change.
            Assert.Equal("18.80", Payment(PaymentMethods.Cash).text);
            Type(Payment(PaymentMethods.Cash), "20");
            Assert.Contains("Change:<pos=150>1.20", payment.summaryText.text);
            payment.toggleDuplicate.isOn = true;
            int receipt = Printer().NextDocument;
            // With duplicate on, the receipt prints and the app asks for OK before the duplicate,
            // then reports Done.
            Assert.Equal("Press OK to print the duplicate!", Print());
            OK();
            RunUntil(() => Message() == "Done!");

            string paper = Paper();
            // The printer's text holds the quantity line, each line's VAT letter, then the total,
            // cash and change.
            foreach (string line in new[] { "2.000 x 2.40\nCola 4.80 Б\nCheese 14.00 Г", "ОБЩА СУМА 18.80\nВ БРОЙ 20.00\nРЕСТО 1.20", "ФИСКАЛЕН БОН" })
                Assert.Contains(line, paper);
            // The duplicate comes after the receipt.
            Assert.Contains("ДУБЛИКАТ", paper.Substring(paper.IndexOf("ФИСКАЛЕН БОН")));
            Sale logged = Logged("sales").Single();
            // The document number is the serial, 0001, and the receipt number in seven digits; the
            // total of 18.8 and the cash of 20 are logged.
            Assert.Equal((true, "DY448967-0001-" + receipt.ToString("0000000"), 18.8, 20.0), (logged.fin, logged.docNo, logged.total, logged.pay[0]));
            Assert.Equal(new[] { "Cola", "Cheese" }, logged.data.Select(l => l.itemN));
            // The sale is cleared and the payment screen closed.
            Assert.False(payment.gameObject.activeSelf);
            Assert.Equal((0, "Sale 1/1"), (sales.salesList.GetRowCount(), sales.saleTitle.text));
        }

        [Fact]
        public void AnInvoiceIsPrintedToTheClientFoundByEik()
        {
            Shop();
            Open("Register");
            RingUp("Water");
            Get<SalesScreen>().OnTotalButtonClick();
            PaymentScreen payment = Get<PaymentScreen>();
            payment.toggleInvoice.isOn = true;
            Type(payment.eikInput, Eik);
            // Typing the EIK fills in the client's details from the stored client.
            Assert.Equal(("Firma OOD", "BG" + Eik, "Ivan Petrov"), (payment.companyNameInput.text, payment.vatNumberInput.text, payment.frpInput.text));
            // The client's discount becomes the sale's.
            Assert.Equal(("5", "9.50"), (payment.inputSaleDiscount.text, Payment(PaymentMethods.Cash).text));
            Assert.Equal("Done!", Print());

            string paper = Paper();
            foreach (string line in new[] { "ФАКТУРА", "Water 9.50 Б", "ПОЛУЧАТЕЛ: Firma OOD\nЕИК: " + Eik + "\nЗДДС №: BG" + Eik + "\nМОЛ: Ivan Petrov\nАДРЕС: Sofia 1" })
                Assert.Contains(line, paper);
            Sale logged = Logged("sales").Single();
            // VAT on 9.50 at 20 % is 9.50 × 20 / 120 = 1.583, logged as 1.58.
            Assert.Equal((Eik, 1.58), (logged.eik, logged.vat));
            // The invoice gets a number.
            Assert.NotEmpty(logged.invNo);
        }

        [Fact]
        public void EachDiscountPriorityCombinesTheSaleDiscountWithTheItemsOwn()
        {
            Shop();
            // Cheese 20.00 less 30 %, Water 10.00, Juice 10.00 less 10 %; the sale's discount is
            // typed 5, then corrected to 20.
            var totals = new[] { ("Sale", "32.00"), ("Item", "31.00"), ("Highest", "30.00"), ("Sum", "25.00"), ("Multiply", "26.40") };
            // Before discounts, 20 + 10 + 10 = 40. Sale: 40 less 20 % = 32. Item, each item's own
            // discount where it has one, else the sale's: 14 + 8 + 9 = 31. Highest: 14 + 8 + 8 =
            // 30. Sum, Cheese at 50 % and Juice at 30 %: 10 + 8 + 7 = 25. Multiply: 20 × 0.7 × 0.8
            // + 8 + 10 × 0.9 × 0.8 = 11.20 + 8 + 7.20 = 26.40.
            for (int priority = 0; priority < totals.Length; priority++)
            {
                Open("Settings");
                // The setting's value picks the priority; the payment screen shows its name, which
                // is checked along with the total.
                Get<SettingsScreen>().discountDropdown.value = priority;
                Open("Register");
                RingUp("Cheese", "Water", "Juice");
                Get<SalesScreen>().OnTotalButtonClick();
                PaymentScreen payment = Get<PaymentScreen>();
                Type(payment.inputSaleDiscount, "5");
                Type(payment.inputSaleDiscount, "20");
                Assert.Equal(totals[priority], (payment.discountDropdown.options[payment.discountDropdown.value].text, Payment(PaymentMethods.Cash).text));
                // Closing and clearing leave an empty register for the next priority.
                payment.OnCloseButtonClick();
                Get<SalesScreen>().OnClearButtonClick();
            }
        }

        [Fact]
        public void PaymentsGiveChangeOnlyInCashAndEachWrongPaymentRefusesThePrint()
        {
            // The printer could not set its payment types when it was connected.
            Shop(password: "1234");
            Open("Register");
            RingUp("Water");
            Get<SalesScreen>().OnTotalButtonClick();
            PaymentScreen payment = Get<PaymentScreen>();
            // Water costs 10.00; 6 in cash is shown in red and refused as short.
            Type(Payment(PaymentMethods.Cash), "6");
            Assert.Contains("Paid: <pos=150><color=\"red\">6.00", payment.summaryText.text);
            Assert.Equal("Payments are less than the total amount!", Print());
            // 6 in cash and 4 by card meet the total exactly, so there is no change.
            Type(Payment(PaymentMethods.Card), "4");
            Assert.Contains("Change:<pos=150>0.00", payment.summaryText.text);
            Type(Payment(PaymentMethods.Vouchers), "1");
            // One voucher more makes 11.00, which is refused.
            Assert.Equal("You have too many payments!", Print());
            OK();
            Type(Payment(PaymentMethods.Vouchers), "0");
            // With card at 12, the paid sum is 18.00 and the change 8.00, but change may come only
            // out of cash.
            Type(Payment(PaymentMethods.Card), "12");
            Assert.Contains("Change:<pos=150>8.00", payment.summaryText.text);
            Assert.Equal("Only cash payment can exceed the total amount!", Print());
            OK();
            // Tapping Bank moves the whole 10.00 to it. The printer has no payment types because
            // Shop's wrong password stopped them, so the print is refused.
            payment.OnButtonClick(payment.paymentList.transform.GetChild((int)PaymentMethods.Bank));
            Assert.Equal(("0.00", "10.00"), (Payment(PaymentMethods.Cash).text, Payment(PaymentMethods.Bank).text));
            Assert.Equal("Payment methods are not set!", Print());
            OK();
            payment.OnCloseButtonClick();

            Line(0).OnEditClick();
            Get<Numpad>().OnLabelClick((int)Numpad.Labels.priceLabel);
            Keys("0");
            Get<SalesScreen>().OnTotalButtonClick();
            // A price of 0 on the line is refused at print.
            Assert.Equal("Cannot sell an item with price less than or equal to zero!", Print());
            OK();
            payment.OnCloseButtonClick();
            Line(0).OnEditClick();
            Get<Numpad>().OnLabelClick((int)Numpad.Labels.priceLabel);
            // The price is set back to 10 and the numpad closed.
            Keys("10");
            Line(0).OnEditClick();

            // With the app's password back on the printer, the payment types can now be set.
            Printer().SetOperator(1, "1");
            Open("Fiscal printer");
            SyncPayments();
            Open("Register");
            Get<SalesScreen>().OnTotalButtonClick();
            Type(Payment(PaymentMethods.Cash), "15");
            Assert.Equal("Done!", Print());
            // 15.00 in cash on 10.00 gives 5.00 change on the paper.
            Assert.Contains("В БРОЙ 15.00\nРЕСТО 5.00", Paper());
        }

        [Fact]
        public void APrinterErrorCancelsTheReceiptLogsTheSaleAsCancelledWithItsNumberAndKeepsItOpen()
        {
            Shop();
            Open("Register");
            RingUp("Water");
            SalesScreen sales = Get<SalesScreen>();
            sales.OnTotalButtonClick();
            // The printer reports its paper near the end, and every print fails as out of paper.
            Printer().PaperNearEnd = true;
            int receipt = Printer().NextDocument;
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                Assert.Equal("The printer is out of paper!", Print());
                // Each failed attempt logs a cancel in the operator log and a cancelled sale;
                // attempt is the count expected after it.
                RunUntil(() => OperatorLogged(OperatorLogInfo.Action.CancelSale).Length == attempt && Logged("csales").Length == attempt);
            }
            // Each attempt used up a receipt number, the first and the next one. Both are on the
            // paper as cancelled receipts and in both logs.
            string[] numbers = new[] { receipt, receipt + 1 }.Select(n => "DY448967-0001-" + n.ToString("0000000")).ToArray();
            Assert.Equal(numbers, Logged("csales").Select(s => s.docNo));
            Assert.All(Logged("csales"), s => Assert.Equal(10.0, s.total));
            Assert.Equal(2, Regex.Matches(Paper(), "АНУЛИРАН БОН").Count);
            Assert.Equal(numbers, OperatorLogged(OperatorLogInfo.Action.CancelSale).Select(i => i.data));
            // The sale stays open on the payment screen.
            Assert.True(Get<PaymentScreen>().gameObject.activeSelf);
            Assert.Equal("Water", Line(0).name.text);

            Printer().PaperNearEnd = false;
            Assert.Equal("Done!", Print());
            // The successful print takes the third number.
            Assert.Equal("DY448967-0001-" + (receipt + 2).ToString("0000000"), Logged("sales").Single(s => s.fin).docNo);
            Assert.Equal(0, sales.salesList.GetRowCount());

            // Paper running out at the close is a failure, not a sale.
            RingUp("Water");
            sales.OnTotalButtonClick();
            int totals = Regex.Matches(Paper(), "ОБЩА СУМА").Count;
            RunUntil(() => Message() == null);
            Get<PaymentScreen>().OnPrintButtonClick();
            // Waits until the new receipt's total is on paper before the paper runs out, so the
            // failure falls at the close.
            RunUntil(() => Regex.Matches(Paper(), "ОБЩА СУМА").Count > totals);
            Printer().PaperOut = true;
            RunUntil(() => Message() == "CloseSaleFailed");
            // The log still holds only the earlier finished sale.
            Assert.Single(Logged("sales"), s => s.fin);
        }
    }
}

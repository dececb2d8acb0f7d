using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using SFB;
using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// Writes the app's CSV files (items, sales, item sales, sale details, operator log and the
    /// NAP export) and reads items back. Fields are separated by commas and quoted when they hold
    /// a comma, a semicolon, a quote or a line break; numbers use the invariant culture.
    /// </summary>
    [Singleton]
    public class CSVManager : MonoBehaviour
    {
        [Singleton]
        public OperatorStatsScreen operatorStatsScreen;
        [Singleton]
        public SubscriptionScreen subscriptionScreen;
        [Singleton]
        public LibraryScreen libraryScreen;

        /// <summary>
        /// The columns of the items file; import finds them by name, in any order.
        /// </summary>
        protected static readonly string[] itemColumns = { "ID", "Name", "Category", "Price", "Discount", "Barcode", "Unit", "Active" };

        #region Items
        /// <summary>
        /// Every item of the database: ID is the item number, Price the price with VAT and Discount
        /// a percentage.
        /// </summary>
        public string GetItemsCSV()
        {
            StringBuilder csv = new StringBuilder();
            AppendRow(csv, itemColumns);
            foreach (Item item in DB.current.data.items)
            {
                Category category = string.IsNullOrEmpty(item.cat) ? null : DB.current.GetRecord<Category>(item.cat);
                Unit unit = string.IsNullOrEmpty(item.unit) ? null : DB.current.GetRecord<Unit>(item.unit);
                AppendRow(csv,
                    item.pid.ToString(CultureInfo.InvariantCulture),
                    item.name,
                    category != null ? category.name : "",
                    item.PriceWithVat.ToString("0.00", CultureInfo.InvariantCulture),
                    item.DiscountPercent.ToString("0.##", CultureInfo.InvariantCulture),
                    item.barcode,
                    unit != null ? unit.name : "",
                    item.active ? "1" : "0");
            }
            return csv.ToString();
        }

        /// <summary>
        /// Reads an items file. A row updates the item with the same ID or adds a new item (the
        /// lowest free ID when the row has none); a missing category is created with the first VAT
        /// group and unit. Rows without a name, a category or a price above zero are skipped. The
        /// records are saved one by one to the cloud and then to the local database, as the item
        /// editor saves them.
        /// </summary>
        public void ImportItems(string csv)
        {
            List<List<string>> rows = ParseCSV(csv);
            if (rows.Count < 2)
            {
                return;
            }

            Dictionary<string, int> columns = new Dictionary<string, int>();
            for (int i = 0; i < rows[0].Count; i++)
            {
                string column = rows[0][i].Trim().ToLower();
                if (!columns.ContainsKey(column))
                {
                    columns.Add(column, i);
                }
            }

            List<Category> categories = new List<Category>();
            List<Item> items = new List<Item>();
            HashSet<int> usedIds = new HashSet<int>();
            foreach (Item item in DB.current.data.items)
            {
                usedIds.Add(item.pid);
            }
            List<VatGroup> vats = DB.current.GetRecords<VatGroup>();
            List<Unit> units = DB.current.GetRecords<Unit>();

            int skipped = 0;
            for (int r = 1; r < rows.Count; r++)
            {
                List<string> row = rows[r];
                string name = GetField(row, columns, "name");
                if (string.IsNullOrEmpty(name))
                {
                    skipped++;
                    continue;
                }

                int pid = 0;
                int.TryParse(GetField(row, columns, "id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid);

                // A later row with the same ID changes the item of the earlier row.
                Item item = pid > 0 ? items.Find(i => i.pid == pid) : null;
                if (item == null)
                {
                    Item existing = pid > 0 ? DB.current.data.items.Find(i => i.pid == pid) : null;
                    if (existing != null)
                    {
                        item = existing.Clone<Item>();
                    }
                    else
                    {
                        item = new Item();
                        item.pid = pid > 0 ? pid : GetLowestAvailableID(usedIds);
                        usedIds.Add(item.pid);
                    }
                    items.Add(item);
                }

                item.name = name;

                string categoryName = GetField(row, columns, "category");
                if (!string.IsNullOrEmpty(categoryName))
                {
                    Category category = DB.current.data.categories.Find(c => c.name.Equals(categoryName));
                    if (category == null)
                    {
                        category = categories.Find(c => c.name.Equals(categoryName));
                    }
                    if (category == null)
                    {
                        category = new Category();
                        category.name = categoryName;
                        category.vat = vats.Count > 0 ? vats[0].id : "";
                        category.unit = units.Count > 0 ? units[0].id : "";
                        // Gives the category its id now, so the items can point to it before it
                        // is saved.
                        category.Init();
                        categories.Add(category);
                    }
                    item.cat = category.id;
                    if (Cloud.region.Equals("ro"))
                    {
                        // In "ro" the unit comes from the category.
                        item.unit = category.unit;
                    }
                }

                double number;
                if (double.TryParse(GetField(row, columns, "price"), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    item.PriceWithVat = number;
                }
                if (double.TryParse(GetField(row, columns, "discount"), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    item.DiscountPercent = number;
                }
                if (columns.ContainsKey("barcode"))
                {
                    item.barcode = GetField(row, columns, "barcode");
                }

                string unitName = GetField(row, columns, "unit");
                if (!string.IsNullOrEmpty(unitName) && !Cloud.region.Equals("ro"))
                {
                    Unit unit = units.Find(u => u.name.Equals(unitName));
                    if (unit != null)
                    {
                        item.unit = unit.id;
                    }
                }

                string active = GetField(row, columns, "active").ToLower();
                if (!string.IsNullOrEmpty(active))
                {
                    item.active = active.Equals("1") || active.Equals("true") || active.Equals("yes");
                }
            }

            // The same rules as the item editor: a category and a final price above zero.
            skipped += items.RemoveAll(i => string.IsNullOrEmpty(i.cat) || i.FinalPrice <= 0);
            // Only the categories that an imported item uses are created.
            categories.RemoveAll(c => items.Find(i => i.cat.Equals(c.id)) == null);

            Queue<DBRecord> records = new Queue<DBRecord>();
            foreach (Category category in categories)
            {
                records.Enqueue(category);
            }
            foreach (Item item in items)
            {
                records.Enqueue(item);
            }
            SaveNext(records, records.Count, 0, skipped);
        }

        protected void SaveNext(Queue<DBRecord> records, int count, int imported, int skipped)
        {
            if (records.Count == 0)
            {
                ((CloudDB)DB.current).FixLinks();
                string message = string.Format("{0}: {1}", Dictionary.Translate("Imported items"), imported);
                if (skipped > 0)
                {
                    message += string.Format("\n{0}: {1}", Dictionary.Translate("Skipped rows"), skipped);
                }
                Veil.ShowMessage(message, 0f, Veil.MessageBoxButtons.OK);

                // The item list shows the new records.
                foreach (ItemScreen itemScreen in libraryScreen.GetComponentsInChildren<ItemScreen>())
                {
                    itemScreen.Reset();
                }
                return;
            }

            DBRecord record = records.Dequeue();
            (DB.current as CloudDB).Save(record, success =>
            {
                if (!success)
                {
                    ((CloudDB)DB.current).FixLinks();
                    Veil.ShowMessage("Cannot connect to server!", 2, Veil.MessageBoxButtons.OK);
                    return;
                }

                if (record is Category)
                {
                    DB.current.SetRecord<Category>(record);
                    subscriptionScreen.LogOperator(OperatorLogInfo.Action.ChangeRecord, "category_" + record.id);
                }
                else
                {
                    DB.current.SetRecord<Item>(record);
                    subscriptionScreen.LogOperator(OperatorLogInfo.Action.ChangeRecord, "item_" + record.id);
                    imported++;
                }

                Veil.ShowMessage(string.Format("{0} {1}/{2}", Dictionary.Translate("Importing..."), count - records.Count, count), 0f, Veil.MessageBoxButtons.None);
                SaveNext(records, count, imported, skipped);
            });
        }

        /// <summary>
        /// Every category of the database: ID is its number in the list, VAT the rate of its group.
        /// </summary>
        public string GetCategoriesCSV()
        {
            StringBuilder csv = new StringBuilder();
            AppendRow(csv, "ID", "Name", "VAT", "Unit", "Active");
            for (int i = 0; i < DB.current.data.categories.Count; i++)
            {
                Category category = DB.current.data.categories[i];
                VatGroup vat = string.IsNullOrEmpty(category.vat) ? null : DB.current.GetRecord<VatGroup>(category.vat);
                Unit unit = string.IsNullOrEmpty(category.unit) ? null : DB.current.GetRecord<Unit>(category.unit);
                AppendRow(csv,
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    category.name,
                    vat != null ? vat.vat.ToString("0.##", CultureInfo.InvariantCulture) : "",
                    unit != null ? unit.name : "",
                    category.active ? "1" : "0");
            }
            return csv.ToString();
        }

        /// <summary>
        /// Every operator of the database by its number; PINs and passwords are left out.
        /// </summary>
        public string GetOperatorsCSV()
        {
            StringBuilder csv = new StringBuilder();
            AppendRow(csv, "ID", "Name", "Role", "Active");
            foreach (Operator op in DB.current.data.operators)
            {
                AppendRow(csv,
                    op.pid.ToString(CultureInfo.InvariantCulture),
                    op.name,
                    Dictionary.Translate(op.role.ToString()),
                    op.active ? "1" : "0");
            }
            return csv.ToString();
        }

        /// <summary>
        /// The lowest item number from 101 up that no item has.
        /// </summary>
        protected int GetLowestAvailableID(HashSet<int> usedIds)
        {
            int id = 101;
            while (usedIds.Contains(id))
            {
                id++;
            }
            return id;
        }
        #endregion

        #region Files
        /// <summary>
        /// Writes the text as name.csv in the folder and returns its path, or "" when it cannot be
        /// written.
        /// </summary>
        public string ExportCSV(string csv, string name, string folder)
        {
            try
            {
                string path = Path.Combine(folder, name + ".csv");
                // The byte order mark lets spreadsheets read the Cyrillic text as UTF-8.
                File.WriteAllText(path, csv, new UTF8Encoding(true));
                return path;
            }
            catch (Exception e)
            {
                Debug.Log(e.Message);
                return "";
            }
        }

        /// <summary>
        /// A desktop has nothing to share a file with, so the file is opened and its path logged.
        /// </summary>
        public void ShareFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }
            Debug.Log("CSV file: " + path);
            Application.OpenURL(new Uri(Path.GetFullPath(path)).AbsoluteUri);
        }

        /// <summary>
        /// Asks for the folder, starting in the account's csv folder. A cancelled dialog gives "".
        /// </summary>
        protected string SelectFolder()
        {
            string folder = Application.persistentDataPath + "/" + Cloud.account + "/csv";
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            string[] paths = StandaloneFileBrowser.OpenFolderPanel("Select folder", folder, false);
            if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
            {
                return "";
            }
            return paths[0];
        }

        /// <summary>
        /// Writes the file in the folder the user picks; a cancelled dialog writes nothing and
        /// returns "".
        /// </summary>
        protected string Export(string csv, string name)
        {
            string folder = SelectFolder();
            if (string.IsNullOrEmpty(folder))
            {
                return "";
            }

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return ExportCSV(csv, name, folder);
        }
        #endregion

        #region Stats
        public void ExportSales(List<Sale> sales, DateTime startDate, DateTime endDate, string fileName)
        {
            StringBuilder csv = new StringBuilder();
            List<string> columns = new List<string> { "Date", "Doc No", "Operator", "Total", "Discount", "VAT" };
            columns.AddRange(Enum.GetNames(typeof(FiscalPrinterSale.PaymentMethods)));
            columns.Add("Invoice No");
            columns.Add("EIK");
            AppendRow(csv, Translate(columns.ToArray()));

            foreach (Sale sale in sales)
            {
                List<string> fields = new List<string>
                {
                    sale.dateTime.ToString("dd-MM-yyyy HH:mm:ss"),
                    sale.docNo,
                    sale.opName,
                    Amount(sale.total),
                    Amount(sale.disc),
                    Amount(sale.vat)
                };
                for (int i = 0; i < Enum.GetNames(typeof(FiscalPrinterSale.PaymentMethods)).Length; i++)
                {
                    fields.Add(Amount(sale.pay != null && i < sale.pay.Length ? sale.pay[i] : 0));
                }
                fields.Add(sale.invNo);
                fields.Add(sale.eik);
                AppendRow(csv, fields.ToArray());
            }

            Export(csv.ToString(), GetFileName(fileName, startDate, endDate));
        }

        public void ExportItemSales(List<StatsItemRow> rows, DateTime startDate, DateTime endDate, string fileName)
        {
            StringBuilder csv = new StringBuilder();
            AppendRow(csv, Translate("ID", "Name", "Quantity", "Unit", "Amount"));

            foreach (StatsItemRow row in rows)
            {
                Item item = DB.current.GetRecord<Item>(row.id);
                Unit unit = item != null ? DB.current.GetRecord<Unit>(item.unit) : null;
                AppendRow(csv,
                    item != null ? item.pid.ToString(CultureInfo.InvariantCulture) : "",
                    row.name,
                    Quantity(row.quantity),
                    unit != null ? unit.name : "",
                    Amount(row.amount));
            }

            Export(csv.ToString(), GetFileName(fileName, startDate, endDate));
        }

        /// <summary>
        /// One row per sale line; Price is the unit price with VAT after the discount, Discount the
        /// discount per unit.
        /// </summary>
        public void ExportSaleDetails(Sale sale, string fileName)
        {
            StringBuilder csv = new StringBuilder();
            AppendRow(csv, Translate("Doc No", "Date", "Operator", "ID", "Name", "Quantity", "Unit", "Price", "Discount", "Amount"));

            foreach (SaleInfo saleItem in sale.data)
            {
                Item item = DB.current.GetRecord<Item>(saleItem.item);
                Unit unit = item != null ? DB.current.GetRecord<Unit>(item.unit) : null;
                AppendRow(csv,
                    sale.docNo,
                    sale.dateTime.ToString("dd-MM-yyyy HH:mm:ss"),
                    sale.opName,
                    saleItem.itemPid.ToString(CultureInfo.InvariantCulture),
                    saleItem.itemN,
                    Quantity(saleItem.qty),
                    unit != null ? unit.name : "",
                    Amount(saleItem.price),
                    Amount(saleItem.disc),
                    Amount(saleItem.price * saleItem.qty));
            }

            Export(csv.ToString(), fileName + "_" + sale.docNo);
        }

        /// <summary>
        /// The details column is the operator log screen's own text in its one-line export form.
        /// Hides the "Exporting..." message the caller shows.
        /// </summary>
        public void ExportOperatorLog(List<OperatorStatsRow> rows, DateTime startDate, DateTime endDate)
        {
            string path = "";
            try
            {
                StringBuilder csv = new StringBuilder();
                AppendRow(csv, Translate("Date", "Operator", "Action", "Details"));

                foreach (OperatorStatsRow row in rows)
                {
                    AppendRow(csv,
                        row.date.ToString("dd-MM-yyyy HH:mm:ss"),
                        row.name,
                        Dictionary.Translate(row.action),
                        operatorStatsScreen.GetFormattedData(row, true));
                }

                path = Export(csv.ToString(), GetFileName("OperatorLog", startDate, endDate));
            }
            catch (Exception e)
            {
                Debug.Log(e.Message);
            }

            if (string.IsNullOrEmpty(path))
            {
                Veil.Hide();
            }
            else
            {
                Veil.ShowMessage("Done!", 2);
            }
        }
        #endregion

        #region NAP
        /// <summary>
        /// The tax authority's export: the subscribers and their codes, one file each, with one
        /// column per field of Subscriber and SubCode.
        /// </summary>
        public void ExportDB_NAP()
        {
            string folder = SelectFolder();
            if (string.IsNullOrEmpty(folder))
            {
                Veil.Hide();
                return;
            }

            string subscribers = ExportCSV(GetRecordsCSV(DB.current.data.subscribers), "NAP_Subscribers", folder);
            string codes = ExportCSV(GetRecordsCSV(DB.current.data.codes), "NAP_Codes", folder);

            if (string.IsNullOrEmpty(subscribers) || string.IsNullOrEmpty(codes))
            {
                Veil.ShowMessage("Export failed!", 0f, Veil.MessageBoxButtons.OK);
            }
            else
            {
                Veil.ShowMessage("Done!", 2);
            }
        }

        /// <summary>
        /// One column per public field the record class itself declares, named as the field.
        /// </summary>
        protected string GetRecordsCSV<T>(List<T> records)
        {
            FieldInfo[] fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            StringBuilder csv = new StringBuilder();

            string[] values = new string[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                values[i] = fields[i].Name;
            }
            AppendRow(csv, values);

            foreach (T record in records)
            {
                values = new string[fields.Length];
                for (int i = 0; i < fields.Length; i++)
                {
                    values[i] = Convert.ToString(fields[i].GetValue(record), CultureInfo.InvariantCulture);
                }
                AppendRow(csv, values);
            }
            return csv.ToString();
        }
        #endregion

        #region CSV
        protected static void AppendRow(StringBuilder csv, params string[] fields)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0)
                {
                    csv.Append(',');
                }
                string field = fields[i] == null ? "" : fields[i];
                if (field.IndexOfAny(new char[] { ',', ';', '"', '\r', '\n' }) >= 0)
                {
                    field = "\"" + field.Replace("\"", "\"\"") + "\"";
                }
                csv.Append(field);
            }
            csv.Append("\r\n");
        }

        /// <summary>
        /// Splits CSV text into rows of fields. The separator is a comma, or a semicolon when the
        /// first line has semicolons and no commas (as some spreadsheets save). Empty lines are
        /// left out.
        /// </summary>
        protected static List<List<string>> ParseCSV(string csv)
        {
            List<List<string>> rows = new List<List<string>>();
            if (string.IsNullOrEmpty(csv))
            {
                return rows;
            }
            csv = csv.TrimStart('\uFEFF');

            int lineEnd = csv.IndexOfAny(new char[] { '\r', '\n' });
            string firstLine = lineEnd < 0 ? csv : csv.Substring(0, lineEnd);
            char separator = firstLine.Contains(";") && !firstLine.Contains(",") ? ';' : ',';

            List<string> row = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < csv.Length; i++)
            {
                char c = csv[i];
                if (quoted)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < csv.Length && csv[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == separator)
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n')
                    {
                        i++;
                    }
                    row.Add(field.ToString());
                    field.Clear();
                    AddRow(rows, row);
                    row = new List<string>();
                }
                else
                {
                    field.Append(c);
                }
            }
            row.Add(field.ToString());
            AddRow(rows, row);

            return rows;
        }

        protected static void AddRow(List<List<string>> rows, List<string> row)
        {
            if (row.Count > 1 || row[0].Trim().Length > 0)
            {
                rows.Add(row);
            }
        }

        protected static string GetField(List<string> row, Dictionary<string, int> columns, string column)
        {
            int index;
            if (columns.TryGetValue(column, out index) && index < row.Count)
            {
                return row[index].Trim();
            }
            return "";
        }

        protected static string[] Translate(params string[] texts)
        {
            string[] translated = new string[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                translated[i] = Dictionary.Translate(texts[i]);
            }
            return translated;
        }

        protected static string Amount(double value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        protected static string Quantity(double value)
        {
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }

        protected static string GetFileName(string name, DateTime startDate, DateTime endDate)
        {
            return string.Format("{0}_{1:yyyyMMdd}-{2:yyyyMMdd}", name, startDate, endDate);
        }
        #endregion
    }
}

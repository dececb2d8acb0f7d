// Stand-in for the Daisy fiscal printer, continued: its documents (fiscal receipts, reports, the signed XML of the ro fiscal memory) and its paper and electronic journal.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Devices
{
    public partial class DaisyPrinter
    {
        #region Receipt
        private string OpenReceipt(string p)
        {
            if (m.receipt != null) throw Forbidden();
            string[] parts = p.Split('\t');
            string[] f = parts[0].Split(',');
            if (f.Length < 2 || !int.TryParse(f[0], NumberStyles.None, Inv, out int op)) throw Syntax();
            CheckOperator(op, f[1]);
            var r = new Receipt { op = op };
            if (Country == "bg")
            {
                // {op},{password},{УНП}[\tI | \tR{reason},{doc},{date}\t{FM} | \tC{invoice},{reason},{doc},{date}\t{FM}]
                Match unp = f.Length == 3 ? Regex.Match(f[2], "^([A-Z]{2}[0-9]{6})-([0-9A-Za-z]{4})-([0-9]{7})$") : Match.Empty;
                if (!unp.Success || unp.Groups[1].Value != Serial) throw Syntax();
                r.unp = f[2];
                if (parts.Length == 2 && parts[1] == "I")
                {
                    r.invoice = true;
                }
                else if (parts.Length == 3 && parts[1].Length > 1 && (parts[1][0] == 'R' || parts[1][0] == 'C') && parts[2].Trim() != "")
                {
                    string[] s = parts[1].Substring(1).Split(',');
                    int k = parts[1][0] == 'C' ? 1 : 0;
                    if (s.Length != 3 + k || !int.TryParse(s[k], NumberStyles.None, Inv, out int reason) || !Regex.IsMatch(s[k + 1], "^[0-9]+$")
                        || !DateTime.TryParseExact(s[k + 2], "dd-MM-yy HH:mm:ss", Inv, DateTimeStyles.None, out DateTime when)) throw Syntax();
                    r.storno = true;
                    r.invoice = k == 1;
                    r.stornoLines = new List<string> { Center(k == 1 ? "КРЕДИТНО ИЗВЕСТИЕ" : "СТОРНО"),
                        reason == 0 ? "ОПЕРАТОРСКА ГРЕШКА" : reason == 1 ? "ВРЪЩАНЕ/РЕКЛАМАЦИЯ" : reason == 2 ? "НАМАЛЯВАНЕ НА ДАН. ОСНОВА" : "ОСНОВАНИЕ " + reason };
                    if (k == 1) r.stornoLines.Add("КЪМ ФАКТУРА № " + s[0]);
                    r.stornoLines.Add("КЪМ ДОКУМЕНТ № " + s[k + 1]);
                    r.stornoLines.Add("ОТ " + when.ToString("dd.MM.yyyy HH:mm:ss", Inv));
                    r.stornoLines.Add("ФП " + parts[2].Trim());
                }
                else if (parts.Length != 1)
                {
                    throw Syntax();
                }
            }
            else if (parts.Length != 1 || f.Length > 3 || (f.Length == 3 && !Regex.IsMatch(f[2], "^[0-9]+$")))
            {
                throw Syntax();
            }
            if (m.day.first.HasValue && Clock - m.day.first.Value > TimeSpan.FromHours(24)) throw new Refusal(82, -1);
            if (r.invoice)
            {
                long next = NextInvoice();
                if (next <= 0 || Parameter(21) <= 0) throw Forbidden();
                if (next > Parameter(21)) throw Range();
                r.invoiceNo = next;
                m.lastInvoice = next;
            }

            Document doc = Begin("receipt");
            r.number = doc.number;
            m.receipt = r;
            m.day.all++;
            m.day.fiscal++;
            if (!m.day.first.HasValue) m.day.first = Clock;
            if (r.invoiceNo > 0)
            {
                Print(doc, Center(T("ФАКТУРА", "FACTURA")), Center("№ " + r.invoiceNo.ToString("0000000000")), Center(T("ОРИГИНАЛ", "ORIGINAL")));
            }
            if (r.stornoLines != null) Print(doc, r.stornoLines.ToArray());
            if (r.unp != null) Print(doc, "УНП: " + r.unp);
            Print(doc, T("ОПЕРАТОР ", "OPERATOR ") + op);
            return $"{m.day.all},{m.day.fiscal}";
        }

        private void CheckOperator(int op, string password)
        {
            if (!m.operators.TryGetValue(op, out string pass) || pass != password.Trim()) throw new Refusal(66, PasswordBit);
        }

        private Receipt Open()
        {
            if (m.receipt == null) throw Forbidden();
            return m.receipt;
        }

        private string Sale(string p)
        {
            Receipt r = Open();
            if (r.payments.Count > 0) throw Forbidden();
            Match x = Regex.Match(p, "^([0-9]{1,6})(?:\\*([0-9.]+))?(?:@([-0-9.Ee+]+))?$");
            if (!x.Success) throw Syntax();
            if (!m.plus.TryGetValue(int.Parse(x.Groups[1].Value, Inv), out Plu plu)) throw Range();
            decimal qty = 1, price = plu.price;
            if (x.Groups[2].Success && !decimal.TryParse(x.Groups[2].Value, NumberStyles.Number, Inv, out qty)) throw Syntax();
            if (x.Groups[3].Success)
            {
                if (!double.TryParse(x.Groups[3].Value, NumberStyles.Float, Inv, out double given)) throw Syntax();
                if (given < 0 || given > 9999999.99) throw Range();
                price = Math.Round((decimal)given, 2);
            }
            else if (price == 0)
            {
                throw new Refusal(5, -1);
            }
            if (qty <= 0 || qty > 99999.999m) throw Range();
            decimal amount = Math.Round(qty * price, 2, MidpointRounding.AwayFromZero);
            if (r.Total + amount > 9999999.99m) throw Range();
            r.lines.Add(new Sold { plu = int.Parse(x.Groups[1].Value, Inv), name = plu.name, qty = qty, price = price, amount = amount, vat = plu.vat, dept = plu.dept });
            Document doc = Doc(r.number);
            if (qty != 1 || price != plu.price) Print(doc, $"  {qty.ToString("0.000", Inv)} x {Money(price)}");
            Print(doc, Line(plu.name, (r.storno ? "-" : "") + Money(amount) + " " + VatLetter(plu.vat)));
            return "";
        }

        private string Payment(string p)
        {
            Receipt r = Open();
            if (r.lines.Count == 0 || r.paid >= r.Total && r.payments.Count > 0) throw Forbidden();
            int tab = p.IndexOf('\t');
            if (tab < 0) throw Syntax();
            string s = p.Substring(tab + 1), code, amountText;
            if (Country == "ro")
            {
                int comma = s.IndexOf(',');
                code = comma < 0 ? s : s.Substring(0, comma);
                amountText = comma < 0 ? "" : s.Substring(comma + 1);
            }
            else
            {
                if (s.Length == 0) throw Syntax();
                code = s.Substring(0, 1);
                amountText = s.Substring(1);
            }
            string name = PaymentName(code, out bool cash);
            decimal due = r.Total - r.paid, amount = due;
            if (amountText != "" && !decimal.TryParse(amountText, NumberStyles.Number, Inv, out amount)) throw Syntax();
            if (amount <= 0 || amount > 9999999.99m || (!cash && amount > due)) throw Range();
            Document doc = Doc(r.number);
            if (r.payments.Count == 0) Print(doc, new string('-', Width), Line(T("ОБЩА СУМА", "TOTAL"), Money(r.Total)));
            r.payments.Add(new Paid { code = code, name = name, amount = amount });
            r.paid += amount;
            Print(doc, Line(name, Money(amount)));
            if (r.paid < r.Total) return "D" + Money(r.Total - r.paid);
            if (r.paid > r.Total) Print(doc, Line(T("РЕСТО", "REST"), Money(r.paid - r.Total)));
            return "R" + Money(r.paid - r.Total);
        }

        /// <summary>bg: P, N, C, D, B are payment types 0..4 (0 is cash); ro: 3 cash, 1 card, 6 vouchers, 7 transfer, 9 other.</summary>
        private string PaymentName(string code, out bool cash)
        {
            if (Country == "bg")
            {
                int slot = code.Length == 1 ? "PNCDB".IndexOf(code, StringComparison.Ordinal) : -1;
                if (slot < 0) throw Syntax();
                cash = slot == 0;
                return m.payments[slot].name;
            }
            string[] codes = { "3", "1", "6", "7", "9" };
            string[] names = { "NUMERAR", "CARD", "TICHETE", "TRANSFER", "ALTE" };
            int i = Array.IndexOf(codes, code);
            if (i < 0) throw Syntax();
            cash = i == 0;
            return names[i];
        }

        private string ClientData(string p)
        {
            Receipt r = Open();
            if ((Country == "bg" && !r.invoice) || r.client != null) throw Forbidden();
            string[] f = p.Split('\t');
            if (f[0].Trim() == "" || f[0].Trim().Length > 15 || (Country == "ro" && f.Length > 1)) throw Syntax();
            r.client = p;
            Document doc = Doc(r.number);
            if (Country == "ro")
            {
                Print(doc, "CIF CLIENT: " + f[0].Trim());
                return "";
            }
            string Field(int i) => i < f.Length ? f[i].Trim() : "";
            Print(doc, new string('-', Width), "ПОЛУЧАТЕЛ: " + Field(4), "ЕИК: " + Field(0));
            if (Field(1) != "") Print(doc, "ЗДДС №: " + Field(1));
            if (Field(3) != "") Print(doc, "МОЛ: " + Field(3));
            if (Field(5) != "") Print(doc, "АДРЕС: " + Field(5));
            return "";
        }

        private string CloseReceipt()
        {
            Receipt r = Open();
            if (r.lines.Count == 0 || (Country == "bg" && r.invoice && r.client == null)) throw Forbidden();
            Document doc = Doc(r.number);
            if (r.paid < r.Total)
            {
                // What is not paid yet is paid in cash.
                string cashName = PaymentName(Country == "bg" ? "P" : "3", out bool cash);
                if (r.payments.Count == 0) Print(doc, new string('-', Width), Line(T("ОБЩА СУМА", "TOTAL"), Money(r.Total)));
                r.payments.Add(new Paid { code = Country == "bg" ? "P" : "3", name = cashName, amount = r.Total - r.paid });
                Print(doc, Line(cashName, Money(r.Total - r.paid)));
                r.paid = r.Total;
            }
            decimal sign = r.storno ? -1 : 1;
            for (int g = 0; g < m.vat.Length; g++)
            {
                decimal sum = r.lines.Where(l => l.vat == g).Sum(l => l.amount);
                if (sum == 0) continue;
                decimal rate = (decimal)m.vat[g];
                Print(doc, Line(T("ДДС ", "TVA ") + VatLetter(g) + " " + rate.ToString("0.00", Inv) + "%", Money(Math.Round(sum * rate / (100 + rate), 2))));
                if (r.storno) m.day.storno[g] += sum; else m.day.sales[g] += sum;
            }
            decimal change = r.paid - r.Total;
            foreach (Paid paid in r.payments)
            {
                string key = paid.name;
                m.day.payments[key] = (m.day.payments.TryGetValue(key, out decimal v) ? v : 0) + sign * paid.amount;
            }
            // The change is given in cash.
            if (change > 0) m.day.payments[PaymentName(Country == "bg" ? "P" : "3", out bool _)] -= sign * change;
            foreach (Sold l in r.lines)
            {
                Add(m.pluTotals, l.plu, l.qty * sign, l.amount * sign);
                Add(m.deptTotals, l.dept, l.qty * sign, l.amount * sign);
            }
            Add(m.opTotals, r.op, 1, r.Total * sign);
            Footer(doc, T("ФИСКАЛЕН БОН", "BON FISCAL"));
            m.lastReceiptDoc = r.number;
            m.duplicated = false;
            m.receipt = null;
            return $"{m.day.all},{m.day.fiscal}";
        }

        private string CancelReceipt()
        {
            Receipt r = Open();
            Document doc = Doc(r.number);
            Print(doc, new string('-', Width));
            Footer(doc, T("АНУЛИРАН БОН", "BON ANULAT"));
            m.day.canceled++;
            m.receipt = null;
            return $"{m.day.all},{m.day.fiscal}";
        }

        private string Duplicate(string p)
        {
            if (p != "1") throw Syntax();
            Document last = m.receipt == null && !m.duplicated ? m.journal.LastOrDefault(d => d.number == m.lastReceiptDoc) : null;
            if (last == null) throw Forbidden();
            m.duplicated = true;
            var lines = new List<string> { Center(T("ДУБЛИКАТ", "DUPLICAT")) };
            lines.AddRange(last.lines);
            lines.Add(Center(T("ДУБЛИКАТ", "DUPLICAT")));
            AppendToPaper(lines);
            return "";
        }
        #endregion

        #region Reports
        private string DailyReport(string p)
        {
            if (p != "0" && p != "2") throw Syntax();
            if (m.receipt != null) throw Forbidden();
            bool z = p == "0";
            Document doc = Begin("report");
            Print(doc, Center(z ? T("ДНЕВЕН ФИНАНСОВ ОТЧЕТ", "RAPORT Z") : T("ДНЕВЕН ОТЧЕТ БЕЗ НУЛИРАНЕ", "RAPORT X")));
            if (z) Print(doc, Center("Z № " + (m.lastZ + 1).ToString("0000")));
            PrintTotals(doc, m.day.sales, m.day.storno);
            foreach (var pay in m.day.payments) Print(doc, Line(pay.Key, Money(pay.Value)));
            Print(doc, Line(T("ФИСКАЛНИ БОНОВЕ", "BONURI FISCALE"), m.day.fiscal.ToString(Inv)), Line(T("АНУЛИРАНИ", "ANULATE"), m.day.canceled.ToString(Inv)));
            if (z)
            {
                m.lastZ++;
                m.fm.Add(new ZRecord { number = m.lastZ, time = Clock, sales = (decimal[])m.day.sales.Clone(), storno = (decimal[])m.day.storno.Clone(), receipts = m.day.fiscal, canceled = m.day.canceled, lastDoc = doc.number });
                m.day = new Totals();
                m.opTotals.Clear();
            }
            Footer(doc, z ? T("ФИСКАЛЕН БОН", "BON FISCAL") : T("СЛУЖЕБЕН БОН", "BON NEFISCAL"));
            return "";
        }

        private void PrintTotals(Document doc, decimal[] sales, decimal[] storno)
        {
            for (int g = 0; g < m.vat.Length; g++)
            {
                if (sales[g] == 0 && storno[g] == 0) continue;
                decimal rate = (decimal)m.vat[g];
                Print(doc, Line(T("ОБОРОТ ", "TOTAL ") + VatLetter(g) + " " + rate.ToString("0.00", Inv) + "%", Money(sales[g])),
                    Line(T("  ДДС ", "  TVA ") + VatLetter(g), Money(Math.Round(sales[g] * rate / (100 + rate), 2))));
                if (storno[g] != 0) Print(doc, Line(T("  СТОРНО ", "  STORNO ") + VatLetter(g), Money(storno[g])));
            }
            Print(doc, Line(T("ОБЩ ОБОРОТ", "TOTAL VANZARI"), Money(sales.Sum())), Line(T("ОБЩО СТОРНО", "TOTAL STORNO"), Money(storno.Sum())));
        }

        private string OperatorsReport(bool clear, string p)
        {
            if (clear)
            {
                string[] f = p.Split(',');
                if (f.Length != 2 || !int.TryParse(f[0], NumberStyles.None, Inv, out int op)) throw Syntax();
                CheckOperator(op, f[1]);
            }
            if (m.receipt != null) throw Forbidden();
            Document doc = Begin("report");
            Print(doc, Center(T("ОТЧЕТ ОПЕРАТОРИ", "RAPORT OPERATORI") + (clear ? " Z" : " X")));
            foreach (var op in m.opTotals.OrderBy(x => x.Key))
            {
                Print(doc, T("ОПЕРАТОР ", "OPERATOR ") + op.Key, Line(T("  БОНОВЕ ", "  BONURI ") + op.Value.qty.ToString("0", Inv), Money(op.Value.amount)));
            }
            if (clear) m.opTotals.Clear();
            Footer(doc, T("СЛУЖЕБЕН БОН", "BON NEFISCAL"));
            return "";
        }

        private string PluReport(string p)
        {
            if (p != "0" && p != "Z") throw Syntax();
            if (m.receipt != null) throw Forbidden();
            Document doc = Begin("report");
            Print(doc, Center(T("ОТЧЕТ АРТИКУЛИ", "RAPORT PLU") + (p == "Z" ? " Z" : " X")));
            foreach (var plu in m.pluTotals.OrderBy(x => x.Key))
            {
                string name = m.plus.TryGetValue(plu.Key, out Plu programmed) ? programmed.name : "";
                Print(doc, plu.Key + " " + name, Line("  " + plu.Value.qty.ToString("0.000", Inv), Money(plu.Value.amount)));
            }
            if (p == "Z") m.pluTotals.Clear();
            Footer(doc, T("СЛУЖЕБЕН БОН", "BON NEFISCAL"));
            return "";
        }

        private string DepartmentReport(string p)
        {
            bool clear = p == "Z" || p == "1";
            if (!clear && p != "X" && p != "0") throw Syntax();
            if (m.receipt != null) throw Forbidden();
            Document doc = Begin("report");
            Print(doc, Center(T("ОТЧЕТ ДЕПАРТАМЕНТИ", "RAPORT DEPARTAMENTE") + (clear ? " Z" : " X")));
            foreach (var dept in m.deptTotals.OrderBy(x => x.Key))
            {
                string name = m.departments.TryGetValue(dept.Key, out Department d) ? d.name : "";
                Print(doc, dept.Key + " " + name, Line("  " + dept.Value.qty.ToString("0.000", Inv), Money(dept.Value.amount)));
            }
            if (clear) m.deptTotals.Clear();
            Footer(doc, T("СЛУЖЕБЕН БОН", "BON NEFISCAL"));
            return "";
        }

        private string FiscalMemoryReport(byte cmd, string p)
        {
            string[] f = p.Split(',');
            bool byDate = cmd == 0x4F || cmd == 0x5E, detailed = cmd == 0x5E || cmd == 0x49;
            if (cmd == 0x5E && f.Length == 3 && f[2] == "SignRep" && Country == "ro") return XmlReport(f);
            if (f.Length != 2) throw Syntax();
            List<ZRecord> records;
            string title;
            if (byDate)
            {
                if (!DateTime.TryParseExact(f[0], "ddMMyy", Inv, DateTimeStyles.None, out DateTime from) || !DateTime.TryParseExact(f[1], "ddMMyy", Inv, DateTimeStyles.None, out DateTime to)) throw Syntax();
                if (from > to) throw Range();
                records = m.fm.Where(z => z.time.Date >= from && z.time.Date <= to).ToList();
                title = from.ToString("dd.MM.yyyy", Inv) + " - " + to.ToString("dd.MM.yyyy", Inv);
            }
            else
            {
                if (!int.TryParse(f[0], NumberStyles.None, Inv, out int from) || !int.TryParse(f[1], NumberStyles.None, Inv, out int to)) throw Syntax();
                if (from > to) throw Range();
                records = m.fm.Where(z => z.number >= from && z.number <= to).ToList();
                title = "Z " + from.ToString("0000", Inv) + " - " + to.ToString("0000", Inv);
            }
            if (m.receipt != null) throw Forbidden();
            Document doc = Begin("report");
            Print(doc, Center(T(detailed ? "ПОДРОБЕН ОТЧЕТ ФП" : "СЪКРАТЕН ОТЧЕТ ФП", detailed ? "RAPORT MF DETALIAT" : "RAPORT MF SUMAR")), Center(title));
            if (records.Count == 0) Print(doc, Center(T("НЯМА ДАННИ", "NU EXISTA DATE")));
            if (detailed)
            {
                foreach (ZRecord z in records)
                {
                    Print(doc, Line("Z " + z.number.ToString("0000", Inv), z.time.ToString("dd.MM.yyyy HH:mm", Inv)));
                    PrintTotals(doc, z.sales, z.storno);
                }
            }
            else if (records.Count > 0)
            {
                var sales = new decimal[8];
                var storno = new decimal[8];
                foreach (ZRecord z in records)
                {
                    for (int g = 0; g < 8; g++) { sales[g] += z.sales[g]; storno[g] += z.storno[g]; }
                }
                Print(doc, Line(T("Z ОТЧЕТИ", "RAPOARTE Z"), records.Count.ToString(Inv)));
                PrintTotals(doc, sales, storno);
            }
            Footer(doc, T("СЛУЖЕБЕН БОН", "BON NEFISCAL"));
            return "";
        }

        /// <summary>
        /// ro: the signed XML of each Z report in the date range, as 7E frames, each sent on the
        /// app's ack: 04 (report number), 01 (data, 8 header bytes, 7C/7D/7E escaped as 7D 5C/5D/5E)…,
        /// 05 (end of report), then 08 (end) with the reply frame.
        /// </summary>
        private string XmlReport(string[] f)
        {
            if (!DateTime.TryParseExact(f[0], "ddMMyy", Inv, DateTimeStyles.None, out DateTime from) || !DateTime.TryParseExact(f[1], "ddMMyy", Inv, DateTimeStyles.None, out DateTime to)) throw Syntax();
            if (from > to) throw Range();
            streamChunks = new List<byte[]>();
            foreach (ZRecord z in m.fm.Where(z => z.time.Date >= from && z.time.Date <= to))
            {
                var xml = new StringBuilder();
                xml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<RaportZ>\n");
                xml.Append($" <Antet CUI=\"{m.eik}\" Serie=\"{Serial}\" MF=\"{FiscalMemory}\" NrZ=\"{z.number}\" Data=\"{z.time.ToString("yyyy-MM-dd HH:mm:ss", Inv)}\"/>\n");
                for (int g = 0; g < m.vat.Length; g++)
                {
                    decimal rate = (decimal)m.vat[g];
                    xml.Append($" <Cota Litera=\"{VatLetter(g)}\" Procent=\"{rate.ToString("0.00", Inv)}\" Valoare=\"{Money(z.sales[g])}\" TVA=\"{Money(Math.Round(z.sales[g] * rate / (100 + rate), 2))}\" Storno=\"{Money(z.storno[g])}\"/>\n");
                }
                xml.Append($" <Total Bonuri=\"{z.receipts}\" Anulate=\"{z.canceled}\" Valoare=\"{Money(z.sales.Sum())}\"/>\n");
                byte[] content = Encoding.UTF8.GetBytes(xml.ToString());
                string signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Serial + FiscalMemory).Concat(content).ToArray()));
                content = content.Concat(Encoding.UTF8.GetBytes($" <Semnatura>{signature}</Semnatura>\n</RaportZ>\n")).ToArray();

                streamChunks.Add(new byte[] { 0x7E, 0x04, (byte)z.number, (byte)(z.number >> 8), (byte)(z.number >> 16), (byte)(z.number >> 24), 0x00, 0x7C });
                for (int i = 0; i < content.Length; i += 120)
                {
                    var frame = new List<byte> { 0x7E, 0x01, 0, 0, 0, 0, 0, 0, 0, 0 };
                    foreach (byte b in content.Skip(i).Take(120))
                    {
                        if (b >= 0x7C && b <= 0x7E) frame.AddRange(new byte[] { 0x7D, (byte)(b - 0x20) });
                        else frame.Add(b);
                    }
                    frame.AddRange(new byte[] { 0x00, 0x7C });
                    streamChunks.Add(frame.ToArray());
                }
                streamChunks.Add(new byte[] { 0x7E, 0x05, 0x00, 0x7C });
            }
            if (streamChunks.Count == 0) replyCode = 21;
            streamChunks.Add(new byte[] { 0x7E, 0x08, 0x00, 0x7C });
            frameInLastChunk = true;
            return "";
        }

        /// <summary>195 R21,{from},{to},1: the journal lines of those documents, one line per chunk, the frame right after the last one.</summary>
        private string JournalReport(string p)
        {
            string[] f = p.Split(',');
            if (f.Length < 3 || !f[0].StartsWith("R") || !int.TryParse(f[1], NumberStyles.None, Inv, out int from) || !int.TryParse(f[2], NumberStyles.None, Inv, out int to)) throw Syntax();
            if (from > to) throw Range();
            List<string> lines = m.journal.Where(d => d.number >= from && d.number <= to).SelectMany(d => d.lines).ToList();
            if (lines.Count == 0)
            {
                lines.Add("ERROR: NO DOCUMENT " + from);
                replyCode = 21;
            }
            streamChunks = lines.Select(TextLine).ToList();
            frameInLastChunk = true;
            return "";
        }
        #endregion

        #region Paper and journal
        /// <summary>A new document: the next number, the header, and its place in the journal.</summary>
        private Document Begin(string kind)
        {
            var doc = new Document { number = m.nextDoc++, time = Clock, kind = kind };
            m.journal.Add(doc);
            // Every document here opens with a fixed demo company name and address, followed by
            // the stored EIK or CUI, and Country chooses the Bulgarian or Romanian text. A real
            // Daisy printer instead prints the header lines that were programmed into it.
            Print(doc, Center(T("ДЕМО ФИРМА ЕООД", "FIRMA DEMO SRL")), Center(T("гр. София, ул. Демо 1", "Bucuresti, Str. Demo 1")), T("ЕИК: ", "CUI: ") + m.eik);
            return doc;
        }

        private void Footer(Document doc, string marker)
        {
            Print(doc, Line("№ " + doc.number.ToString("0000000", Inv), Clock.ToString("dd.MM.yyyy HH:mm:ss", Inv)), Center(marker), Center(Serial + "  " + FiscalMemory));
        }

        private Document Doc(int number)
        {
            return m.journal.Last(d => d.number == number);
        }

        private void Print(Document doc, params string[] lines)
        {
            var printed = new List<string>();
            foreach (string text in lines)
            {
                string line = Clean(text);
                do
                {
                    printed.Add(line.Length > Width ? line.Substring(0, Width) : line);
                    line = line.Length > Width ? line.Substring(Width) : "";
                } while (line.Length > 0);
            }
            doc.lines.AddRange(printed);
            AppendToPaper(printed, doc.lines.Count == printed.Count);
        }

        private void AppendToPaper(List<string> lines, bool newDocument = true)
        {
            try
            {
                // Printed lines are appended to the text file PrintFile instead of going to paper.
                // A failed write is only logged, so the command that printed still returns its
                // normal answer. A real Daisy printer puts these lines on paper.
                File.AppendAllText(PrintFile, (newDocument ? "\n" : "") + string.Join("\n", lines) + "\n");
            }
            catch (Exception e)
            {
                Debug.Log("DaisyPrinter " + Serial + ": cannot print: " + e.Message);
            }
        }

        private string T(string bg, string ro) => Country == "bg" ? bg : ro;

        private static string Money(decimal v) => v.ToString("0.00", Inv);

        private static string Clean(string s) => new string((s ?? "").Select(c => c < ' ' ? ' ' : c).ToArray());

        private static string Center(string s) => s.Length >= Width ? s : new string(' ', (Width - s.Length) / 2) + s;

        private static string Line(string left, string right)
        {
            if (left.Length + right.Length + 1 > Width) left = left.Substring(0, Math.Max(0, Width - right.Length - 1));
            return left.PadRight(Width - right.Length) + right;
        }

        private static void Add(Dictionary<int, Counter> counters, int key, decimal qty, decimal amount)
        {
            if (!counters.TryGetValue(key, out Counter c)) counters[key] = c = new Counter();
            c.qty += qty;
            c.amount += amount;
        }

        private static Refusal Syntax() => new Refusal(0, SyntaxBit);
        private static Refusal Forbidden() => new Refusal(7, ForbiddenBit);
        private static Refusal Range() => new Refusal(21, -1);
        #endregion
    }
}

// Stand-in for a Daisy fiscal printer (FX1200 class, Bulgarian or Romanian firmware) on its serial link: the framed protocol, the commands the app sends, its fiscal memory and journal, and its paper (printer_<serial>.txt).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;

namespace Devices
{
    /// <summary>
    /// A Daisy fiscal printer. Requests are frames 01 LEN SEQ CMD DATA 05 BCC(4) 03, and each gets
    /// one reply frame 01 LEN SEQ CMD DATA 04 S0..S5 05 BCC(4) 03 (a bad frame gets NAK 0x15).
    /// S3 is 0x80 + the error code; the bits of the other status bytes are Daisy's (0.0 syntax,
    /// 0.1 invalid command, 0.5 general error, 1.1 forbidden, 1.6 wrong password, 2.0 no paper,
    /// 2.1 paper near end, 2.3 fiscal receipt open). The error codes it gives: 5 item without a
    /// price, 7 forbidden in this state, 21 value out of range or not programmed, 66 wrong
    /// password, 82 Z report needed (24 h since the first receipt of the day, or a clock change
    /// to another day with unreported sales), 92 payment types need the operators' counters
    /// cleared. Its memory (programming, counters, fiscal memory, journal, open receipt, clock
    /// offset) is kept in printer_&lt;serial&gt;.json in persistentDataPath, read when the object is
    /// made; what it prints is appended to printer_&lt;serial&gt;.txt there.
    /// </summary>
    public partial class DaisyPrinter
    {
        public const string DefaultSerial = "DY448967";
        public const string DefaultFiscalMemory = "36607003";
        public const string DefaultName = "DAISY FX1200";

        private const int Width = 32;
        private const int SyntaxBit = 0, InvalidBit = 1, GeneralBit = 5, ForbiddenBit = 9, PasswordBit = 14;
        private const int NoPaperBit = 16, NearEndBit = 17, ReceiptOpenBit = 19;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly byte[] PrintingCommands = { 44, 48, 53, 56, 57, 58, 69, 0x49, 0x4F, 0x5E, 0x5F, 104, 105, 109, 111, 130, 165 };
        private static readonly byte[] ReadingCommands = { 62, 90, 97, 99, 110, 153, 166, 195 };

        static DaisyPrinter()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>Serial number (90 field 4, the first part of the bg sale number УНП).</summary>
        public readonly string Serial;
        /// <summary>Fiscal memory number (90 field 5).</summary>
        public readonly string FiscalMemory;
        /// <summary>"bg" (country 6, cp1251, Bulgarian texts) or "ro" (country 9, cp1250, Romanian texts).</summary>
        public readonly string Country;
        public string Name;
        public string Address;
        /// <summary>False: the radio's discovery does not list it (a paired device still connects).</summary>
        public bool Discoverable = true;
        /// <summary>Paper out: status bit 2.0; a command that prints is not carried out (general error 0.5).</summary>
        public bool PaperOut;
        /// <summary>Paper near its end: status bit 2.1; commands are carried out.</summary>
        public bool PaperNearEnd;
        /// <summary>Further status bits to report in every reply (bit i = byte i/8, bit i%8), e.g. 35 FM almost full.</summary>
        public readonly HashSet<int> StatusBits = new HashSet<int>();

        private readonly object sync = new object();
        private readonly Encoding encoding;
        private Memory m;
        private BluetoothRadio.Link link;
        private readonly List<byte> input = new List<byte>();
        private readonly Queue<byte[]> stream = new Queue<byte[]>();
        private byte streamTrigger;
        // Set by a command while it runs: an error code that still lets its reply go out, and what
        // is streamed before the frame.
        private int replyCode;
        private List<byte[]> streamChunks;
        private bool frameInLastChunk;

        /// <param name="serial">Two letters and six digits, e.g. DY448968 for a second printer.</param>
        /// <param name="address">Default: 00:13:7B and the six digits of the serial.</param>
        public DaisyPrinter(string serial = DefaultSerial, string fiscalMemory = DefaultFiscalMemory, string country = "bg", string name = DefaultName, string address = null)
        {
            if (!Regex.IsMatch(serial ?? "", "^[A-Z]{2}[0-9]{6}$")) throw new ArgumentException("serial: two letters and six digits", nameof(serial));
            if (country != "bg" && country != "ro") throw new ArgumentException("country: bg or ro", nameof(country));
            Serial = serial;
            FiscalMemory = fiscalMemory;
            Country = country;
            Name = name;
            Address = address ?? "00:13:7B:" + serial.Substring(2, 2) + ":" + serial.Substring(4, 2) + ":" + serial.Substring(6, 2);
            encoding = Encoding.GetEncoding(country == "bg" ? 1251 : 1250);
            m = Memory.Factory(country);
            try
            {
                if (File.Exists(MemoryFile))
                {
                    m = JsonConvert.DeserializeObject<Memory>(File.ReadAllText(MemoryFile), JsonSettings) ?? m;
                }
            }
            catch (Exception e)
            {
                Debug.Log("DaisyPrinter " + Serial + ": memory not read: " + e.Message);
            }
        }

        #region Public state and controls
        /// <summary>The paper: every printed line is appended here.</summary>
        public string PrintFile => Path.Combine(Application.persistentDataPath, "printer_" + Serial + ".txt");
        /// <summary>The printer's memory, written after every command that changes it.</summary>
        public string MemoryFile => Path.Combine(Application.persistentDataPath, "printer_" + Serial + ".json");
        /// <summary>The printer's clock: the machine's time plus ClockOffset (61 sets the offset).</summary>
        public DateTime Clock => DateTime.Now + m.clockOffset;
        public TimeSpan ClockOffset
        {
            get { return m.clockOffset; }
            set { lock (sync) { m.clockOffset = value; Save(); } }
        }
        public string Eik
        {
            get { return m.eik; }
            set { lock (sync) { m.eik = value; Save(); } }
        }
        /// <summary>VAT rates of the groups А, Б, В, Г… (bg) or A, B, C, D… (ro), at most 8.</summary>
        public double[] VatRates
        {
            get { return (double[])m.vat.Clone(); }
            set { lock (sync) { m.vat = (double[])value.Clone(); Save(); } }
        }
        public bool ReceiptOpen => m.receipt != null;
        /// <summary>The number the next document (receipt or report) gets.</summary>
        public int NextDocument => m.nextDoc;
        public int LastZ => m.lastZ;
        /// <summary>True while a link is open.</summary>
        public bool Connected => link != null;

        /// <summary>Operators 1..20 have password "n" by default; this sets one.</summary>
        public void SetOperator(int number, string password)
        {
            lock (sync) { m.operators[number] = password; Save(); }
        }

        /// <summary>The journal text (electronic journal, as 195 sends it) of documents from..to.</summary>
        public string JournalText(int from, int to)
        {
            lock (sync)
            {
                return string.Join("\n", m.journal.Where(d => d.number >= from && d.number <= to).SelectMany(d => d.lines));
            }
        }

        /// <summary>The device drops its link (power off, out of range); the app's onClosed runs next frame.</summary>
        public void Disconnect()
        {
            lock (sync)
            {
                BluetoothRadio.Link old = link;
                Detach(old);
                old?.Drop();
            }
        }

        /// <summary>Closes the open link, if any, without telling the app (whose loop may be gone).</summary>
        internal void Forget()
        {
            lock (sync)
            {
                link?.Close();
            }
        }

        /// <summary>Back to a new printer's memory; the memory and print files are deleted.</summary>
        public void FactoryReset()
        {
            lock (sync)
            {
                m = Memory.Factory(Country);
                foreach (string path in new[] { MemoryFile, PrintFile })
                {
                    try { File.Delete(path); } catch (Exception) { }
                }
            }
        }
        #endregion

        #region Link
        internal void Attach(BluetoothRadio.Link newLink)
        {
            lock (sync)
            {
                // A new link takes over; the old one goes dead without a word (its app may be gone).
                link?.Close();
                link = newLink;
                input.Clear();
                stream.Clear();
                streamTrigger = 0;
            }
        }

        internal void Detach(BluetoothRadio.Link closing)
        {
            lock (sync)
            {
                if (closing != null && closing == link)
                {
                    link = null;
                    input.Clear();
                    stream.Clear();
                    streamTrigger = 0;
                }
            }
        }

        /// <summary>Bytes from the app: frames, XON (0x11) that asks for the next text line, and XML acks (7E … 00 7C).</summary>
        internal void Receive(BluetoothRadio.Link from, byte[] data)
        {
            lock (sync)
            {
                if (from != link)
                {
                    return;
                }
                input.AddRange(data);
                while (input.Count > 0)
                {
                    byte b = input[0];
                    if (b == 0x11)
                    {
                        input.RemoveAt(0);
                        if (streamTrigger == 0x11) SendStreamChunk();
                    }
                    else if (b == 0x7E)
                    {
                        int end = IndexOf(input, 0x00, 0x7C);
                        if (end < 0) return;
                        input.RemoveRange(0, end + 2);
                        if (streamTrigger == 0x7E) SendStreamChunk();
                    }
                    else if (b == 0x01)
                    {
                        int end = input.IndexOf(0x03);
                        if (end < 0) return;
                        byte[] frame = input.GetRange(0, end + 1).ToArray();
                        input.RemoveRange(0, end + 1);
                        HandleFrame(frame);
                    }
                    else
                    {
                        input.RemoveAt(0);
                    }
                }
            }
        }

        private void Emit(byte[] bytes)
        {
            link?.Deliver(bytes);
        }

        private void SendStreamChunk()
        {
            if (stream.Count == 0)
            {
                streamTrigger = 0;
                return;
            }
            Emit(stream.Dequeue());
            if (stream.Count == 0) streamTrigger = 0;
        }

        private static int IndexOf(List<byte> buffer, byte a, byte b)
        {
            for (int i = 0; i + 1 < buffer.Count; i++)
            {
                if (buffer[i] == a && buffer[i + 1] == b) return i;
            }
            return -1;
        }
        #endregion

        #region Frames
        private void HandleFrame(byte[] f)
        {
            // LEN counts the bytes from LEN to 05 plus 0x20; the BCC is their 16-bit sum in four
            // nibbles + 0x30. Anything else is answered with NAK, as the device does.
            int len = f.Length >= 10 ? f[1] - 0x20 : -1;
            if (len < 4 || len + 6 != f.Length || f[len] != 0x05 || !Bcc(f, 1, len).SequenceEqual(f.Skip(len + 1).Take(4)))
            {
                Emit(new byte[] { 0x15 });
                return;
            }
            byte seq = f[2], cmd = f[3];
            string p = encoding.GetString(f, 4, len - 4);

            stream.Clear();
            streamTrigger = 0;
            streamChunks = null;
            frameInLastChunk = false;
            replyCode = 0;
            var bits = new List<int>();
            string data = "";
            try
            {
                if (PaperOut && Array.IndexOf(PrintingCommands, cmd) >= 0 && !(cmd == 0x5E && p.EndsWith(",SignRep")))
                {
                    throw new Refusal(0, -1);
                }
                data = Handle(cmd, p);
                if (Array.IndexOf(ReadingCommands, cmd) < 0) Save();
            }
            catch (Refusal r)
            {
                replyCode = r.code;
                if (r.bit >= 0) bits.Add(r.bit);
                bits.Add(GeneralBit);
                streamChunks = null;
            }
            if (replyCode != 0) bits.Add(GeneralBit);
            byte[] frame = Frame(seq, cmd, data, replyCode, bits);

            if (streamChunks == null || streamChunks.Count == 0)
            {
                Emit(frame);
                return;
            }
            // Streamed replies: the first chunk now, each next one on the app's XON or ack; the
            // frame comes with the last chunk or, for the parameter report, after it.
            var chunks = new List<byte[]>(streamChunks);
            if (frameInLastChunk)
            {
                chunks[chunks.Count - 1] = chunks[chunks.Count - 1].Concat(frame).ToArray();
            }
            else
            {
                chunks.Add(frame);
            }
            Emit(chunks[0]);
            for (int i = 1; i < chunks.Count; i++) stream.Enqueue(chunks[i]);
            streamTrigger = stream.Count > 0 ? (cmd == 0x5E ? (byte)0x7E : (byte)0x11) : (byte)0;
        }

        private byte[] Frame(byte seq, byte cmd, string data, int code, List<int> bits)
        {
            byte[] status = { 0x80, 0x80, 0x80, 0x80, 0x80, 0x80 };
            var all = new List<int>(bits);
            if (m.receipt != null) all.Add(ReceiptOpenBit);
            if (PaperOut) all.Add(NoPaperBit);
            if (PaperNearEnd) all.Add(NearEndBit);
            all.AddRange(StatusBits);
            foreach (int bit in all)
            {
                if (bit >= 0 && bit < 48 && bit / 8 != 3) status[bit / 8] |= (byte)(1 << (bit % 8));
            }
            status[3] = (byte)(0x80 | (code & 0x7F));

            byte[] body = encoding.GetBytes(data ?? "");
            for (int i = 0; i < body.Length; i++)
            {
                if (body[i] < 0x20 && body[i] != 0x09) body[i] = 0x20;
            }
            var f = new List<byte> { 0, seq, cmd };
            f.AddRange(body.Take(200));
            f.Add(0x04);
            f.AddRange(status);
            f.Add(0x05);
            f[0] = (byte)(f.Count + 0x20);
            f.AddRange(Bcc(f.ToArray(), 0, f.Count - 1));
            f.Insert(0, 0x01);
            f.Add(0x03);
            return f.ToArray();
        }

        private static byte[] Bcc(byte[] bytes, int from, int to)
        {
            int sum = 0;
            for (int i = from; i <= to; i++) sum += bytes[i];
            sum &= 0xFFFF;
            return new[] { (byte)(0x30 + ((sum >> 12) & 0xF)), (byte)(0x30 + ((sum >> 8) & 0xF)), (byte)(0x30 + ((sum >> 4) & 0xF)), (byte)(0x30 + (sum & 0xF)) };
        }

        private byte[] TextLine(string line)
        {
            return encoding.GetBytes(Clean(line) + "\n");
        }
        #endregion

        #region Commands
        private string Handle(byte cmd, string p)
        {
            switch (cmd)
            {
                case 44: return "";                                   // paper feed
                case 48: return OpenReceipt(p);
                case 53: return Payment(p);
                case 56: return CloseReceipt();
                case 57: return ClientData(p);
                case 58: return Sale(p);
                case 61: return SetClock(p);
                case 62: return Clock.ToString("dd-MM-yy HH:mm:ss", Inv);
                case 69: return DailyReport(p);
                case 0x49: case 0x4F: case 0x5E: case 0x5F: return FiscalMemoryReport(cmd, p);
                case 90: return Diagnostic(p);
                case 97: return string.Join(",", m.vat.Select(v => v.ToString("0.00", Inv)));
                case 99: return m.eik;
                case 104: case 105: return OperatorsReport(cmd == 104, p);
                case 107: return ProgramPlu(p);
                case 109: return Duplicate(p);
                case 110: return DayInfo(p);
                case 111: return PluReport(p);
                case 130: return CancelReceipt();
                case 131: return ProgramDepartment(p);
                case 150: return SystemParameter(p);
                case 151: return PaymentType(p);
                case 153: return "";                                  // reports go to the link
                case 165: return DepartmentReport(p);
                case 166: return ParametersReport();
                case 195: return JournalReport(p);
                case 196: return ProgramUnit(p);
                default: throw new Refusal(0, InvalidBit);
            }
        }

        private string Diagnostic(string p)
        {
            if (p != "" && p != "0" && p != "1") throw Syntax();
            string fw = (Country == "bg" ? "4.01BG" : "4.01RO") + " 19Nov21 1500";
            string checksum = p == "1" ? (fw.Sum(c => c) & 0xFFFF).ToString("X4") : "FFFF";
            return $"{fw},{checksum},00000000,{(Country == "bg" ? 6 : 9)},{Serial},{FiscalMemory}";
        }

        private string SetClock(string p)
        {
            Match x = Regex.Match(p, "^(?:[0-9]{4},)?([0-9]{2}[-.][0-9]{2}[-.][0-9]{2} [0-9]{2}:[0-9]{2}:[0-9]{2})$");
            if (!x.Success || !DateTime.TryParseExact(x.Groups[1].Value.Replace('.', '-'), "dd-MM-yy HH:mm:ss", Inv, DateTimeStyles.None, out DateTime t)) throw Syntax();
            if (m.receipt != null) throw Forbidden();
            if (m.day.all > 0 && t.Date != Clock.Date) throw new Refusal(82, -1);
            if (m.fm.Count > 0 && t < m.fm[m.fm.Count - 1].time) throw Range();
            m.clockOffset = t - DateTime.Now;
            return "";
        }

        private string DayInfo(string p)
        {
            if (p != "A") throw Syntax();
            return $"{m.day.all},{m.day.fiscal},{Money(m.day.sales.Sum())},{m.lastZ},{m.nextDoc},{NextInvoice()}";
        }

        private long NextInvoice()
        {
            long start = Parameter(20);
            return start <= 0 ? 0 : Math.Max(start, m.lastInvoice + 1);
        }

        private long Parameter(int n)
        {
            return m.parameters.TryGetValue(n, out long v) ? v : 0;
        }

        private string SystemParameter(string p)
        {
            Match x = Regex.Match(p, "^([PR])([0-9]{1,2})(?:,(.*))?$");
            if (!x.Success) throw Syntax();
            int n = int.Parse(x.Groups[2].Value, Inv);
            if (!m.parameters.ContainsKey(n)) throw Range();
            if (x.Groups[1].Value == "R") return $"{n},{m.parameters[n]}";
            if (!long.TryParse(x.Groups[3].Value, NumberStyles.None, Inv, out long v)) throw Syntax();
            if (m.receipt != null) throw Forbidden();
            if ((n == 20 || n == 21) && v > 9999999999L) throw Range();
            long start = n == 20 ? v : Parameter(20), end = n == 21 ? v : Parameter(21);
            if (start > 0 && end > 0 && start > end) throw Range();
            m.parameters[n] = v;
            return "P";
        }

        private string ParametersReport()
        {
            // One line per parameter: 1A nn 09 0 09 text CR LF, each sent on the app's XON.
            streamChunks = new List<byte[]>();
            foreach (var pair in m.parameters.OrderBy(x => x.Key))
            {
                string text = pair.Key == 20 ? $"#20 INVOICE START N# {pair.Value:0000000000}"
                    : pair.Key == 21 ? $"#21 INVOICE END N# {pair.Value:0000000000}"
                    : $"#{pair.Key:00} {(pair.Key == 1 ? "HEADER LINES" : pair.Key == 2 ? "LOGO" : "PARAMETER")} {pair.Value}";
                streamChunks.Add(new byte[] { 0x1A }.Concat(encoding.GetBytes($"{pair.Key:00}\t0\t{text}\r\n")).ToArray());
            }
            return "";
        }

        private string PaymentType(string p)
        {
            Match read = Regex.Match(p, "^R([0-9]{1,2})$");
            if (read.Success)
            {
                int n = int.Parse(read.Groups[1].Value, Inv);
                if (n >= m.payments.Count) throw Range();
                PayType t = m.payments[n];
                return $"{n},{t.name}\t{(n == 0 ? "" : t.rate.ToString("0.000", Inv))}\t{t.code}";
            }
            Match x = Regex.Match(p, "^P([0-9]{1,2}),([^\t]+)\t([0-9.]*),([0-9]{1,2})$");
            if (!x.Success) throw Syntax();
            int slot = int.Parse(x.Groups[1].Value, Inv);
            if (slot >= m.payments.Count) throw Range();
            decimal rate = 0;
            if (slot > 0 && !decimal.TryParse(x.Groups[3].Value, NumberStyles.Number, Inv, out rate)) throw Syntax();
            if (m.receipt != null) throw Forbidden();
            if (m.opTotals.Count > 0) throw new Refusal(92, -1);
            m.payments[slot] = new PayType { name = x.Groups[2].Value.Trim(), rate = rate, code = int.Parse(x.Groups[4].Value, Inv) };
            return "P";
        }

        private string ProgramDepartment(string p)
        {
            Match x = Regex.Match(p, "^P([0-9]{1,3}),([^\r]*)\r(.)(,.*)?$");
            if (!x.Success || x.Groups[2].Value.Trim() == "") throw Syntax();
            int n = int.Parse(x.Groups[1].Value, Inv);
            int vat = VatGroup(x.Groups[3].Value);
            if (n < 1 || n > 99 || vat < 0) throw Range();
            if (m.receipt != null) throw Forbidden();
            m.departments[n] = new Department { name = x.Groups[2].Value.Trim(), vat = vat, rest = x.Groups[4].Value.TrimStart(',') };
            return "P";
        }

        private string ProgramUnit(string p)
        {
            Match x = Regex.Match(p, "^P([0-9]{1,2}),([^\t]+)\t([0-9]+)$");
            if (!x.Success) throw Syntax();
            int n = int.Parse(x.Groups[1].Value, Inv);
            if (n < 1 || n > 20) throw Range();
            m.units[n] = x.Groups[2].Value.Trim() + "\t" + x.Groups[3].Value;
            return "P";
        }

        private string ProgramPlu(string p)
        {
            // P{vat letter}{plu},{price},{name}\r,{department}
            Match x = Regex.Match(p, "^P([^0-9])([0-9]{1,6}),([0-9.]+),([^\r]*)\r,([0-9]{1,3})$");
            if (!x.Success || x.Groups[4].Value.Trim() == "") throw Syntax();
            int vat = VatGroup(x.Groups[1].Value);
            int n = int.Parse(x.Groups[2].Value, Inv), dept = int.Parse(x.Groups[5].Value, Inv);
            if (!decimal.TryParse(x.Groups[3].Value, NumberStyles.Number, Inv, out decimal price)) throw Syntax();
            if (vat < 0 || n < 1 || n > 99999 || dept > 99 || price > 9999999.99m) throw Range();
            if (m.receipt != null) throw Forbidden();
            m.plus[n] = new Plu { name = x.Groups[4].Value.Trim(), price = Math.Round(price, 2), vat = vat, dept = dept };
            return "P";
        }

        private int VatGroup(string letter)
        {
            int i = (Country == "bg" ? "АБВГДЕЖЗ" : "ABCDEFGH").IndexOf(letter, StringComparison.Ordinal);
            return i < m.vat.Length ? i : -1;
        }

        private string VatLetter(int group)
        {
            return (Country == "bg" ? "АБВГДЕЖЗ" : "ABCDEFGH").Substring(group, 1);
        }
        #endregion

        #region Memory
        private void Save()
        {
            try
            {
                File.WriteAllText(MemoryFile, JsonConvert.SerializeObject(m, Formatting.Indented, JsonSettings));
            }
            catch (Exception e)
            {
                Debug.Log("DaisyPrinter " + Serial + ": memory not written: " + e.Message);
            }
        }

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        private sealed class Refusal : Exception
        {
            public readonly int code, bit;
            public Refusal(int code, int bit) { this.code = code; this.bit = bit; }
        }

        private sealed class Memory
        {
            public TimeSpan clockOffset;
            public string eik = "";
            public double[] vat = { 0, 20, 20, 9 };
            public Dictionary<int, string> operators = new Dictionary<int, string>();
            public List<PayType> payments = new List<PayType>();
            public Dictionary<int, Department> departments = new Dictionary<int, Department>();
            public Dictionary<int, string> units = new Dictionary<int, string>();
            public Dictionary<int, Plu> plus = new Dictionary<int, Plu>();
            public Dictionary<int, long> parameters = new Dictionary<int, long>();
            public int nextDoc = 1, lastZ, lastReceiptDoc;
            public long lastInvoice;
            public bool duplicated;
            public Totals day = new Totals();
            public Dictionary<int, Counter> pluTotals = new Dictionary<int, Counter>();
            public Dictionary<int, Counter> deptTotals = new Dictionary<int, Counter>();
            public Dictionary<int, Counter> opTotals = new Dictionary<int, Counter>();
            public List<ZRecord> fm = new List<ZRecord>();
            public List<Document> journal = new List<Document>();
            public Receipt receipt;

            public static Memory Factory(string country)
            {
                var m = new Memory { eik = country == "bg" ? "123456789" : "12345678" };
                for (int i = 1; i <= 20; i++) m.operators[i] = i.ToString(Inv);
                string[] names = country == "bg" ? new[] { "В БРОЙ", "КАРТА", "ЧЕК", "КУПОН", "ДРУГИ" } : new[] { "NUMERAR", "CARD", "TICHETE", "TRANSFER", "ALTE" };
                int[] codes = { 0, 7, 3, 8, 10 };
                for (int i = 0; i < names.Length; i++) m.payments.Add(new PayType { name = names[i], rate = i == 0 ? 0 : 1, code = codes[i] });
                m.parameters[1] = 2;
                m.parameters[2] = 0;
                m.parameters[20] = 0;
                m.parameters[21] = 0;
                return m;
            }
        }

        private sealed class PayType { public string name = ""; public decimal rate; public int code; }
        private sealed class Department { public string name = ""; public int vat; public string rest = ""; }
        private sealed class Plu { public string name = ""; public decimal price; public int vat, dept; }
        private sealed class Counter { public decimal qty, amount; }

        private sealed class Totals
        {
            public decimal[] sales = new decimal[8], storno = new decimal[8];
            public Dictionary<string, decimal> payments = new Dictionary<string, decimal>();
            public int all, fiscal, canceled;
            public DateTime? first;
        }

        private sealed class ZRecord
        {
            public int number, receipts, canceled, lastDoc;
            public DateTime time;
            public decimal[] sales = new decimal[8], storno = new decimal[8];
        }

        private sealed class Document
        {
            public int number;
            public DateTime time;
            public string kind = "";
            public List<string> lines = new List<string>();
        }

        private sealed class Sold { public int plu, vat, dept; public string name = ""; public decimal qty, price, amount; }
        private sealed class Paid { public string code = "", name = ""; public decimal amount; }

        private sealed class Receipt
        {
            public int number, op;
            public string unp;
            public bool invoice, storno;
            public long invoiceNo;
            public List<string> stornoLines;
            public string client;
            public List<Sold> lines = new List<Sold>();
            public List<Paid> payments = new List<Paid>();
            public decimal paid;
            [JsonIgnore] public decimal Total => lines.Sum(l => l.amount);
        }
        #endregion
    }
}

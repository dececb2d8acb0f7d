// Stand-in for the app's cloud server (a small working replacement)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ivy.CloudServer {
    /// <summary>
    /// The cloud server the app talks to (analysis/core.md §3), on http://127.0.0.1:port/ only.
    /// A request is the form field "data" = Security.Encrypt(request JSON, RequestKey); an answer is
    /// Security.Encrypt(answer JSON, "") with HTTP 200, except a "setup…" download (raw bytes).
    /// Requests are handled one at a time. All state lives in dataFolder/cloud.json, written after
    /// every change. Test hooks are plain methods, never reachable over the network.
    /// </summary>
    public class Server {
        /// <summary>The literal key the app's Cloud.cs encrypts requests with.</summary>
        public const string RequestKey = "<PUBLIC_KEY>";
        public const string StateFile = "cloud.json";
        /// <summary>A session token is refused this many seconds after login.</summary>
        public const long TokenLifetime = 30L * 86400;
        /// <summary>subscriber: one dealer credit buys up to this many seconds of subscription.</summary>
        public const long SecondsPerCredit = 30L * 86400;
        /// <summary>The PIN of the seeded operator "op0" (Operator.pin is an int; 0 means "no PIN").</summary>
        public const int SeedPin = 1111;

        // DB.Data's lists in field order with their element type: the client picks the first list
        // whose type name ("System.Collections.Generic.List`1[Ivy.Item]") contains the record type.
        static readonly string[,] Lists = {
            { "items", "Ivy.Item" }, { "categories", "Ivy.Category" }, { "vats", "Ivy.VatGroup" },
            { "clients", "Ivy.Client" }, { "operators", "Ivy.Operator" }, { "units", "Ivy.Unit" },
            { "subscribers", "Ivy.Subscriber" }, { "codes", "Ivy.SubCode" } };
        static readonly string[] Writes = { "save", "delete", "syncVat", "upload", "workplace", "audit",
            "syncLog", "syncSaleStatus", "addSubscription", "subscriber" };

        public class Workplace {   // the fields of DeviceManager.Workplace (a DBRecord), plus eik
            public string id = "";
            public bool active = true;
            public long addTime, modTime, disTime;
            public string name = "", serial = "", eik = "";
        }

        public class Account {
            public string username = "", salt = "", passwordHash = "", region = "", auditKey = "";
            public long sub;
            public double credits;
            public bool isDealer, isAdmin, isDebug;
            public List<Workplace> devices = new List<Workplace>();
            public JObject dataset;                                                   // DB.Data
            public Dictionary<string, string> files = new Dictionary<string, string>();      // "type/name" -> Base64
            public Dictionary<string, string> logs = new Dictionary<string, string>();       // "deviceId/name" -> text
            public Dictionary<string, string> saleStatus = new Dictionary<string, string>(); // name -> text
        }

        public class Session { public string user = ""; public bool audit; public long expires; }
        public class Ad { public string image = ""; public long lastModified; }

        public class State {
            public Dictionary<string, Account> accounts = new Dictionary<string, Account>(); // key: lower-case username
            public Dictionary<string, Session> tokens = new Dictionary<string, Session>();
            public Dictionary<string, Ad> ads = new Dictionary<string, Ad>();                // key: region
            public double lastVersion, requiredVersion;
            public string setup = "";                                                        // Base64
        }

        readonly object gate = new object();
        State state;
        string path;
        HttpListener listener;
        Thread thread;

        public int Port { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

        /// <summary>Loads dataFolder/cloud.json (if any) and listens. Port 0 picks a free port.</summary>
        public void Start(int port, string dataFolder) {
            if (listener != null) throw new InvalidOperationException("Already started");
            Directory.CreateDirectory(dataFolder);
            path = Path.Combine(dataFolder, StateFile);
            state = File.Exists(path) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(path), Plain) : new State();
            if (port == 0) {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "CloudServer" };
            thread.Start();
        }

        public void Stop() {
            if (listener == null) return;
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
            thread.Join(2000);
            listener = null;
        }

        #region Test hooks (in-process only)
        public void SetPaid(string user, long untilUnixSeconds) { Change(user, a => a.sub = untilUnixSeconds); }
        public void SetDealer(string user, int credits) { Change(user, a => { a.isDealer = true; a.credits = credits; }); }
        public void SetFlags(string user, bool isAdmin, bool isDebug) { Change(user, a => { a.isAdmin = isAdmin; a.isDebug = isDebug; }); }

        public void SetAd(string region, byte[] image, long lastModified) {
            lock (gate) {
                Started();
                state.ads[(region ?? "").ToLowerInvariant()] = new Ad { image = Convert.ToBase64String(image ?? new byte[0]), lastModified = lastModified };
                Persist();
            }
        }

        public void SetUpdate(double lastVersion, double requiredVersion, byte[] setup) {
            lock (gate) {
                Started();
                state.lastVersion = lastVersion;
                state.requiredVersion = requiredVersion;
                state.setup = Convert.ToBase64String(setup ?? new byte[0]);
                Persist();
            }
        }

        /// <summary>The account's dataset (DB.Data JSON), for assertions.</summary>
        public string Dataset(string user) {
            lock (gate) { return Find(user, true).dataset.ToString(Formatting.None); }
        }

        void Change(string user, Action<Account> change) {
            lock (gate) { change(Find(user, true)); Persist(); }
        }

        void Started() { if (state == null) throw new InvalidOperationException("Call Start first"); }
        #endregion

        void Loop() {
            while (true) {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }   // stopped
                try { Handle(ctx); } catch (Exception e) { Console.Error.WriteLine("[CloudServer] " + e.Message); }
            }
        }

        void Handle(HttpListenerContext ctx) {
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            string field = ctx.Request.QueryString["data"];
            foreach (string pair in body.Split('&')) {
                int eq = pair.IndexOf('=');
                if (eq > 0 && WebUtility.UrlDecode(pair.Substring(0, eq)) == "data") field = WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            byte[] raw = null;
            JObject answer;
            lock (gate) {
                try { answer = Dispatch(field, ref raw); } catch (Exception e) {
                    Console.Error.WriteLine("[CloudServer] " + e);
                    answer = Fail("Server error");
                }
            }
            byte[] bytes = raw ?? Encoding.UTF8.GetBytes(Security.Encrypt(answer.ToString(Formatting.None), ""));
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = raw != null ? "application/octet-stream" : "text/plain; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        JObject Dispatch(string field, ref byte[] raw) {
            JObject req = ParseObject(Security.Decrypt(field ?? "", RequestKey));
            if (req == null) return Fail("Bad request");
            string cmd = Str(req, "cmd");
            switch (cmd) {
                case "createUser": return CreateUser(req);
                case "login": return Login(req);
                case "autoUpdate":
                    return new JObject { { "success", true }, { "msg", "" }, { "lastVersion", state.lastVersion }, { "requiredVersion", state.requiredVersion } };
            }
            // The installer is fetched before login too (AutoUpdater), so it needs no token.
            if (cmd == "download" && Str(req, "fileType").StartsWith("setup")) {
                raw = Convert.FromBase64String(state.setup);
                return null;
            }

            Session session;
            Account a = null;
            if (!state.tokens.TryGetValue(Str(req, "token"), out session) || session.expires <= Now()
                || !state.accounts.TryGetValue(session.user, out a)) return Fail("Access denied");

            string data = Str(req, "data");
            if (session.audit && Writes.Contains(cmd) && !(cmd == "syncLog" && data == ""))
                return Fail("This action is not allowed in audit mode!");

            switch (cmd) {
                case "ping": return Ok().Put("version", Version(a));
                case "load": return Ok().Put("data", Archive.Compress(a.dataset.ToString(Formatting.None)));
                case "save": return SaveOrDelete(a, Str(req, "dataType"), data, false);
                case "delete": return SaveOrDelete(a, Str(req, "dataType"), data, true);
                case "syncVat": return SyncVat(a, data);
                case "download": return Download(a, Str(req, "fileType"), Str(req, "filename"));
                case "upload": return Upload(a, Str(req, "fileType"), Str(req, "filename"), data);
                case "workplace": return SetWorkplace(a, req);
                case "audit": return RotateAuditKey(a, req);
                case "syncLog": return SyncLog(a, Str(req, "deviceId"), Str(req, "name"), data);
                case "syncSaleStatus":
                    if (Str(req, "name") == "") return Fail("No name");
                    a.saleStatus[Str(req, "name")] = data;
                    Persist();
                    return Ok();
                case "addSubscription": return AddSubscription(a);
                case "subscriber": return Subscriber(a, Str(req, "email"), req.Value<long?>("subTime") ?? 0);
            }
            return Fail("Unknown command");
        }

        #region Accounts
        JObject CreateUser(JObject req) {
            string user = Str(req, "username").Trim(), pass = Str(req, "password"), region = Str(req, "region").Trim().ToLowerInvariant();
            if (user == "" || pass == "") return Fail("Username and password are required");
            if (region == "") return Fail("Region is required");
            if (Find(user, false) != null) return Fail("User already exists");
            var a = new Account { username = user, region = region, salt = RandomNumberGenerator.GetHexString(32, true) };
            a.passwordHash = Hash(pass, a.salt);
            a.dataset = Seed(region, Now());
            state.accounts[user.ToLowerInvariant()] = a;
            Persist();
            return Ok();
        }

        JObject Login(JObject req) {
            string user = Str(req, "username").Trim(), pass = Str(req, "password"), deviceId = Str(req, "deviceId");
            bool audit = user == "";
            Account a;
            if (audit) a = pass == "" ? null : state.accounts.Values.FirstOrDefault(x => x.auditKey != "" && x.auditKey == pass);
            else {
                a = Find(user, false);
                if (a != null && Hash(pass, a.salt) != a.passwordHash) a = null;
            }
            if (a == null) return Fail("Wrong username or password").Put("token", "");

            long now = Now();
            if (!audit && deviceId != "" && !a.devices.Any(d => d.id == deviceId))
                a.devices.Add(new Workplace { id = deviceId, addTime = now, modTime = now });
            foreach (var old in state.tokens.Where(t => t.Value.expires <= now).Select(t => t.Key).ToList()) state.tokens.Remove(old);
            string token = RandomNumberGenerator.GetHexString(32, true);
            state.tokens[token] = new Session { user = a.username.ToLowerInvariant(), audit = audit, expires = now + TokenLifetime };
            Persist();
            Ad ad;
            return Ok().Put("token", token).Put("devices", JArray.FromObject(a.devices)).Put("sub", a.sub)
                .Put("ad", state.ads.TryGetValue(a.region, out ad) ? ad.lastModified : 0L).Put("version", Version(a))
                .Put("region", a.region).Put("auditKey", a.auditKey).Put("credits", a.credits).Put("url", "")
                .Put("isDealer", a.isDealer).Put("isDebug", a.isDebug).Put("isAdmin", a.isAdmin).Put("isAudit", audit);
        }

        JObject RotateAuditKey(Account a, JObject req) {
            if (Str(req, "action") != "set") return Fail("Unknown action");
            if (a.auditKey != "" && Str(req, "lastKey") != a.auditKey) return Fail("Invalid audit key");
            a.auditKey = RandomNumberGenerator.GetHexString(12);
            string owner = a.username.ToLowerInvariant();   // sessions opened with the old key end
            foreach (var old in state.tokens.Where(t => t.Value.audit && t.Value.user == owner).Select(t => t.Key).ToList()) state.tokens.Remove(old);
            Persist();
            return Ok().Put("key", a.auditKey);
        }

        JObject SetWorkplace(Account a, JObject req) {
            Workplace w = a.devices.FirstOrDefault(d => d.id == Str(req, "id"));
            if (w == null) return Fail("Workplace not found").Put("devices", JArray.FromObject(a.devices));
            string serial = Str(req, "printerSerial");
            if (serial != "") {
                // One fiscal printer belongs to one workplace.
                if (state.accounts.Values.SelectMany(x => x.devices).Any(d => d != w && d.serial == serial))
                    return Fail("This fiscal printer is locked to another device!").Put("devices", JArray.FromObject(a.devices));
                w.serial = serial;
                w.eik = Str(req, "printerEik");
            }
            if (Str(req, "name") != "") w.name = Str(req, "name");
            w.modTime = Now();
            Persist();
            return Ok().Put("devices", JArray.FromObject(a.devices));
        }
        #endregion

        #region Billing stand-in: unpaid unless SetPaid / SetDealer said otherwise
        JObject AddSubscription(Account a) {
            if (a.sub > Now()) return Ok().Put("sub", a.sub);
            return Fail("unpaid").Put("sub", a.sub);
        }

        /// <summary>A dealer gives the account `email` subTime seconds, for one credit per started 30 days.</summary>
        JObject Subscriber(Account dealer, string email, long subTime) {
            Account target = email.Trim() == "" ? null : Find(email, false);
            Func<JObject, JObject> fill = r => r.Put("exists", target != null).Put("sub", target == null ? 0L : target.sub).Put("credits", dealer.credits);
            if (!dealer.isDealer) return fill(Fail("unpaid"));
            if (target == null) return fill(Fail("User not found"));
            if (subTime <= 0) return fill(Fail("Invalid subscription time"));
            double cost = Math.Ceiling(subTime / (double)SecondsPerCredit);
            if (dealer.credits < cost) return fill(Fail("unpaid"));
            target.sub = Math.Max(Now(), target.sub) + subTime;
            dealer.credits -= cost;
            Persist();
            return fill(Ok());
        }
        #endregion

        #region Dataset
        JObject SaveOrDelete(Account a, string dataType, string data, bool delete) {
            if (!delete && dataType == "overwrite") {
                JObject whole = ParseObject(data);
                if (whole == null) return Fail("Bad data");
                long version = Version(a);
                for (int i = 0; i < Lists.GetLength(0); i++)
                    if (!(whole[Lists[i, 0]] is JArray)) whole[Lists[i, 0]] = new JArray();
                whole["version"] = version;
                a.dataset = whole;
                return Bump(a);
            }
            string list = ListFor(dataType);
            JObject record = ParseObject(data);
            if (list == null) return Fail("Unknown data type");
            if (record == null || Str(record, "id") == "") return Fail("Bad record");
            var array = (JArray)a.dataset[list];
            int index = IndexOf(array, Str(record, "id"));
            if (delete) { if (index >= 0) array.RemoveAt(index); }
            else if (index >= 0) array[index] = record;
            else array.Add(record);
            return Bump(a);
        }

        JObject SyncVat(Account a, string data) {
            JObject wrapper = ParseObject(data);
            var vats = wrapper == null ? null : wrapper["vats"] as JArray;
            if (vats == null) return Fail("Bad data");
            var array = (JArray)a.dataset["vats"];
            foreach (JObject vat in vats.OfType<JObject>().Where(v => Str(v, "id") != "")) {
                int index = IndexOf(array, Str(vat, "id"));
                if (index >= 0) array[index] = vat; else array.Add(vat);
            }
            return Bump(a);
        }

        /// <summary>Every accepted write adds exactly 1 to the dataset version.</summary>
        JObject Bump(Account a) {
            a.dataset["version"] = Version(a) + 1;
            Persist();
            return Ok().Put("version", Version(a));
        }

        static string ListFor(string dataType) {
            if (!dataType.StartsWith("Ivy.")) return null;
            for (int i = 0; i < Lists.GetLength(0); i++)
                if (("System.Collections.Generic.List`1[" + Lists[i, 1] + "]").Contains(dataType)) return Lists[i, 0];
            return null;
        }

        static int IndexOf(JArray array, string id) {
            for (int i = 0; i < array.Count; i++) if (array[i] is JObject o && Str(o, "id") == id) return i;
            return -1;
        }

        /// <summary>A new account's DB.Data: VAT groups vatGroup1..4 (Daisy symbols: Cyrillic in bg),
        /// one unit, and operator op0 (Manager, PIN SeedPin, printer operator 1 with password 1).</summary>
        static JObject Seed(string region, long now) {
            string[] names = region == "bg" ? new[] { "А", "Б", "В", "Г" } : new[] { "A", "B", "C", "D" };
            double[] rates = { 0, 20, 20, 9 };
            var vats = new JArray();
            for (int i = 0; i < 4; i++) vats.Add(Record("vatGroup" + (i + 1), now, new JObject { { "name", names[i] }, { "vat", rates[i] } }));
            string unit = region == "bg" ? "бр." : region == "ro" ? "buc" : "pcs";
            return new JObject {
                { "version", 1 }, { "items", new JArray() }, { "categories", new JArray() }, { "vats", vats },
                { "clients", new JArray() },
                { "operators", new JArray(Record("op0", now, new JObject { { "pin", SeedPin }, { "pid", 1 }, { "pass", 1 }, { "name", "Manager" }, { "role", 0 } })) },
                { "units", new JArray(Record("unit1", now, new JObject { { "pid", 1 }, { "name", unit }, { "inT", true } })) },
                { "subscribers", new JArray() }, { "codes", new JArray() } };
        }

        static JObject Record(string id, long now, JObject fields) {
            var o = new JObject { { "id", id }, { "active", true }, { "addTime", now }, { "modTime", now }, { "disTime", 0 } };
            o.Merge(fields);
            return o;
        }

        static long Version(Account a) { return a.dataset.Value<long?>("version") ?? 0; }
        #endregion

        #region Files and logs
        JObject Download(Account a, string fileType, string filename) {
            string base64;
            if (fileType == "ad" || fileType == "ads") {
                Match m = Regex.Match(filename, "^daisy_(.+)\\.jpg$");
                Ad ad;
                base64 = state.ads.TryGetValue(m.Success ? m.Groups[1].Value.ToLowerInvariant() : a.region, out ad) ? ad.image : null;
            } else if (!a.files.TryGetValue(fileType + "/" + filename, out base64)) base64 = null;
            if (string.IsNullOrEmpty(base64)) return Fail("File not found").Put("data", "");
            return Ok().Put("data", base64);
        }

        JObject Upload(Account a, string fileType, string filename, string data) {
            if (fileType == "" || filename == "") return Fail("No file name");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(data); } catch (FormatException) { return Fail("Bad data"); }
            if (bytes.Length == 0) return Fail("Bad data");
            a.files[fileType + "/" + filename] = Convert.ToBase64String(bytes);
            Persist();
            return Ok();
        }

        /// <summary>Opaque text per (device, name): a non-empty data stores it, "" fetches it.</summary>
        JObject SyncLog(Account a, string deviceId, string name, string data) {
            if (name == "") return Fail("No name").Put("data", "");
            string key = deviceId + "/" + name;
            if (data != "") {
                a.logs[key] = data;
                Persist();
                return Ok();
            }
            string text;
            return a.logs.TryGetValue(key, out text) ? Ok().Put("data", text) : Fail("Not found").Put("data", "");
        }
        #endregion

        #region Helpers
        Account Find(string user, bool mustExist) {
            Started();
            Account a;
            if (state.accounts.TryGetValue((user ?? "").Trim().ToLowerInvariant(), out a)) return a;
            if (mustExist) throw new ArgumentException("No account " + user);
            return null;
        }

        void Persist() {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(state, Formatting.Indented));
            File.Move(tmp, path, true);
        }

        static string Hash(string password, string salt) {
            return Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(salt), 10000, HashAlgorithmName.SHA256, 32));
        }

        // Strings stay strings (no date guessing), so records come back exactly as they were sent.
        static readonly JsonSerializerSettings Plain = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        static JObject ParseObject(string json) {
            try { return JsonConvert.DeserializeObject<JObject>(json ?? "", Plain); } catch (Exception) { return null; }
        }

        static string Str(JObject o, string name) {
            JToken t = o[name];
            return t == null || t.Type == JTokenType.Null ? "" : t.ToString();
        }

        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        static JObject Ok() { return new JObject { { "success", true }, { "msg", "" } }; }
        static JObject Fail(string msg) { return new JObject { { "success", false }, { "msg", msg } }; }
        #endregion
    }

    static class JObjectExtensions {
        public static JObject Put(this JObject o, string name, JToken value) { o[name] = value; return o; }
    }
}

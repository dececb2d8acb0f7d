/*
 * Keeps the per-account device record and the id of this installation. Init runs InitPaths first,
 * which sets Cloud.deviceId and, when Cloud.account is set, also sets the account folder and
 * internalPath. Load then reads or creates the record held in data. GetCurrentDevice matches
 * Cloud.deviceId against data.workplaces, and Save writes data back through JSON only while an
 * account is set.
 */
using System;
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using UniRx;
using UnityEngine.Networking;

namespace Ivy
{
    [Singleton]
    public class DeviceManager : MonoBehaviour
    {
        [Serializable]
        public class Workplace : DBRecord
        {
            public string name = "";
            public string serial = "";

            /// <summary>
            /// Returns the one-based position of this workplace's id in the list, or -1 when it is
            /// absent; an id that matches the third entry gives 3.
            /// </summary>
            public int GetIndex(DeviceManager deviceManager)
            {
                for (int i = 0; i < deviceManager.data.workplaces.Count; i++)
                {
                    if (deviceManager.data.workplaces[i].id.Equals(id))
                        return i + 1;
                }
                return -1;
            }
        }

        public class Data
        {
            public long sub;
            public long ad;
            public long syncTime;
            public string username = "";
            public string password = "";
            public string token = "";
            public string auditKey = "";
            public FiscalPrinter.Info fiscalInfo = new FiscalPrinter.Info();
            public List<Workplace> workplaces = new List<Workplace>();
        }

        public static string packageName = "app.seasy";

        public Data data = new Data();

        protected string externalPath = "device_id";
        protected string internalPath = "";

        [Singleton] public LoginScreen loginScreen;

        public Workplace GetWorkplace(string deviceId)
        {
            // The web id gets a new Workplace on each call rather than one from the list, so
            // GetIndex on it returns -1 unless the list also holds an entry whose id is web.
            if (deviceId.Equals("web"))
            {
                return new Workplace() { id = "web", name = "Web Access" };
            }
            for (int i = 0; i < data.workplaces.Count; i++)
            {
                if (data.workplaces[i].id.Equals(deviceId))
                    return data.workplaces[i];
            }
            return null;
        }

        public void Init()
        {
            // InitPaths must run first, because Load relies on internalPath, and internalPath
            // stays empty without an account.
            InitPaths();
            if (!string.IsNullOrEmpty(Cloud.account))
            {
                Load();
            }
        }

        protected void InitPaths()
        {
            externalPath = Application.persistentDataPath + "/device_id";

            LoadDeviceId();

            if (!string.IsNullOrEmpty(Cloud.account))
            {
                internalPath = Application.persistentDataPath + "/" + Cloud.account + "/device";
                if (!File.Exists(Application.persistentDataPath + "/" + Cloud.account))
                {
                    // CreateDirectory does nothing when the folder already exists, so reaching
                    // this line again is harmless.
                    Directory.CreateDirectory(Application.persistentDataPath + "/" + Cloud.account);
                }
            }
        }

        public static string GetDeviceId()
        {
            return SystemInfo.deviceUniqueIdentifier;
        }

        /// <summary>
        /// Tries SystemInfo.deviceUniqueIdentifier first. Only when that is empty does it fall back
        /// to a file at externalPath that holds the encrypted text id: followed by the id.
        /// </summary>
        protected void LoadDeviceId()
        {
            string id = GetDeviceId();
            if (!string.IsNullOrEmpty(id))
            {
                Cloud.deviceId = id;
                return;
            }
            if (!File.Exists(externalPath))
            {
                // With no system id and no file, a new id is generated and stored encrypted, so
                // later runs read the same one back.
                Cloud.deviceId = GUID.Get();
                File.WriteAllText(externalPath, Security.Encrypt("id:" + Cloud.deviceId));
                return;
            }
            // Used when the stored text lacks the id: prefix or has nothing after it; this id is
            // not written to the file.
            id = GUID.Get();
            string text = Security.Decrypt( File.ReadAllText(externalPath) );
            if (text.StartsWith("id:"))
            {
                string[] parts = text.Split(':');
                if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
                {
                    id = parts[1];
                }
            }
            Cloud.deviceId = id;
        }

        protected void Load()
        {
            // A missing file resets data to defaults and saves it straight away, so the next Load
            // finds a file.
            if (!File.Exists(internalPath))
            {
                data = new Data();
                Save();
                return;
            }

            data = JSON.Load<Data>("device");
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(Cloud.account))
            {
                return;
            }
            // Any exception from JSON.Save is discarded, so callers never see a failed write.
            try
            {
                JSON.Save("device", data);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null when no device id is known or when no workplace matches it.
        /// </summary>
        public Workplace GetCurrentDevice()
        {
            if (string.IsNullOrEmpty(Cloud.deviceId))
                return null;

            return GetWorkplace(Cloud.deviceId);
        }
    }
}

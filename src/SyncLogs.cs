using System;
using System.Collections.Generic;
using System.IO;
using UniRx;
using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// Keeps the day logs of this device (sales_, csales_, rsales_ and oplog_ files in the
    /// account's logs folder) in step with the server, and reads the logs of any workplace.
    /// The server stores the text of a log file as it is, encrypted with the account key.
    /// </summary>
    [Singleton]
    public class SyncLogs : MonoBehaviour
    {
        /// <summary>
        /// Which log files still have to be uploaded, kept in a small file in the account folder.
        /// </summary>
        public static class Meta
        {
            [Serializable]
            private class Data
            {
                public List<string> unsynced = new List<string>();
            }

            private static string GetPath()
            {
                return Application.persistentDataPath + "/" + Cloud.account + "/logs_meta";
            }

            private static Data Load()
            {
                Data data = null;
                if (File.Exists(GetPath()))
                {
                    data = JSON.Load<Data>(GetPath());
                }
                return data != null ? data : new Data();
            }

            public static List<string> GetUnsynced()
            {
                return Load().unsynced;
            }

            /// <summary>
            /// path is the full path of a log file; only its name is kept.
            /// </summary>
            public static void SetSync(string path, bool synced)
            {
                Data data = Load();
                string name = Path.GetFileName(path);
                if (synced)
                {
                    data.unsynced.Remove(name);
                }
                else if (!data.unsynced.Contains(name))
                {
                    data.unsynced.Add(name);
                }
                JSON.Save(GetPath(), data);
            }
        }

        public static string GetPath(string name)
        {
            return Application.persistentDataPath + "/" + Cloud.account + "/logs/" + name;
        }

        public static string GetOperatorLogName(DateTime day)
        {
            return "oplog_" + day.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Uploads the log files not yet synced, one after another, then calls onDone. A transport
        /// failure stops the upload; the files stay unsynced for the next time.
        /// </summary>
        public void Init(Action onDone)
        {
            if (string.IsNullOrEmpty(Cloud.account) || string.IsNullOrEmpty(Cloud.token))
            {
                onDone?.Invoke();
                return;
            }
            Upload(new Queue<string>(Meta.GetUnsynced()), onDone);
        }

        protected void Upload(Queue<string> names, Action onDone)
        {
            if (names.Count == 0)
            {
                onDone?.Invoke();
                return;
            }

            string path = GetPath(names.Dequeue());
            if (!File.Exists(path))
            {
                Meta.SetSync(path, true);
                Upload(names, onDone);
                return;
            }

            string text = File.ReadAllText(path);
            Cloud.Request(new SyncLogsRequest(Path.GetFileName(path), Cloud.deviceId, text), (bool success, string result) =>
            {
                if (!success)
                {
                    onDone?.Invoke();
                    return;
                }

                CloudResponse response = JsonUtility.FromJson<CloudResponse>(result);
                // A file changed during the upload stays unsynced, so the change goes up next time.
                if (response != null && response.success && File.Exists(path) && File.ReadAllText(path).Equals(text))
                {
                    Meta.SetSync(path, true);
                }
                Upload(names, onDone);
            });
        }

        /// <summary>
        /// Reads a sales log such as "sales_20240305" of a workplace. The callback is always called,
        /// with false and null when the log cannot be had.
        /// </summary>
        public void Get(string className, string deviceId, Action<bool, SalesLog> callback)
        {
            Get<SalesLog>(className, deviceId, callback);
        }

        /// <summary>
        /// Reads the operator log of a day of a workplace, like the sales logs.
        /// </summary>
        public void Get(DateTime date, string deviceId, Action<bool, OperatorLog> callback)
        {
            Get<OperatorLog>(GetOperatorLogName(date), deviceId, callback);
        }

        /// <summary>
        /// This device's own logs are read from the local file; the logs of other workplaces, and
        /// ours when the file is missing, are fetched from the server.
        /// </summary>
        protected void Get<T>(string name, string deviceId, Action<bool, T> callback) where T : class
        {
            string path = GetPath(name);
            if (deviceId.Equals(Cloud.deviceId) && File.Exists(path))
            {
                T log = JSON.Load<T>(path);
                // Answered on the next frame, as the server's answer is, so a screen that asks as
                // it is enabled has its lists awake by then.
                Observable.NextFrame().Subscribe((UniRx.Unit _) => callback?.Invoke(log != null, log)).AddTo(this);
                return;
            }

            Cloud.Request(new SyncLogsRequest(name, deviceId), (bool success, string result) =>
            {
                T log = null;
                if (success)
                {
                    SyncLogsResponse response = JsonUtility.FromJson<SyncLogsResponse>(result);
                    if (response != null && response.success && !string.IsNullOrEmpty(response.data))
                    {
                        string json = Security.Decrypt(response.data, JSON.GetKey());
                        if (!string.IsNullOrEmpty(json))
                        {
                            log = JsonUtility.FromJson<T>(json);
                        }
                    }
                }
                callback?.Invoke(log != null, log);
            });
        }
    }
}

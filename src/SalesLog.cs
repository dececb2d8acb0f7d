using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Ivy
{
    [System.Serializable]
    public class SalesLog
    {
        public List<Sale> items = new List<Sale>();

        /// <summary>
        /// Cancelled sales go in a separate "csales" file per day. A missing file yields an empty
        /// log.
        /// </summary>
        public static SalesLog Load(System.DateTime dateTime, bool canceled = false)
        {
            string sPath = Application.persistentDataPath + "/" + Cloud.account + "/logs";
            if (!Directory.Exists(sPath))
            {
                Directory.CreateDirectory(sPath);
            }
            string sPrefix = "sales";
            if (canceled)
            {
                sPrefix = "csales";
            }
            sPath += "/" + sPrefix + "_" + dateTime.ToString("yyyyMMdd");
            if (!File.Exists(sPath))
            {
                return new SalesLog();
            }
            return JSON.Load<SalesLog>(sPath);
        }

        public static void Add(Sale sale)
        {
            SalesLog Log = Load(sale.dateTime, sale.st == Sale.Status.Canceled);
            if (Log == null)
            {
                Log = new SalesLog();
            }
            // Removes only the last entry with the same docNo, so re-recording a sale replaces it
            // instead of duplicating it; a sale without a docNo is always added.
            for (var i = Log.items.Count - 1; i >= 0; i--)
            {
                if (!string.IsNullOrEmpty(sale.docNo) && Log.items[i].docNo.Equals(sale.docNo))
                {
                    Log.items.RemoveAt(i);
                    break;
                }
            }
            Log.items.Add(sale);
            string sPrefix = "sales";
            if (sale.st == Sale.Status.Canceled)
            {
                sPrefix = "csales";
            }
            // Must match the path Load builds, so that the file read and the file written are the
            // same day file.
            var path = Application.persistentDataPath + "/" + Cloud.account + "/logs/" + sPrefix + "_" + sale.dateTime.ToString("yyyyMMdd");
            JSON.Save(path, Log);
            // Marks this day file as not yet synced so the next upload includes it.
            SyncLogs.Meta.SetSync(path, false);
        }
    }
}

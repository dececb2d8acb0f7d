/*
 * Keeps one JSON log of sales per account and day under the persistent data path, with canceled
 * sales in a separate file. Add reads the day's log through Load, replaces or appends the sale,
 * writes the file back and clears its sync flag.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Ivy
{
    [System.Serializable]
    public class SalesLog
    {
        public List<Sale> items = new List<Sale>();

        public static SalesLog Load(System.DateTime dateTime, bool canceled = false)
        {
            string path = Application.persistentDataPath + "/" + Cloud.account + "/logs";
            // Load runs before every save in Add, so creating the folder here lets JSON.Save write
            // into it.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string prefix = "sales";
            if (canceled)
            {
                prefix = "csales";
            }
            // The day is written as eight digits, year then month then day, with no file
            // extension.
            path += "/" + prefix + "_" + dateTime.ToString("yyyyMMdd");
            if (!File.Exists(path))
            {
                // A missing file yields an empty log, so a new day starts fresh.
                return new SalesLog();
            }
            return JSON.Load<SalesLog>(path);
        }

        public static void Add(Sale sale)
        {
            SalesLog log = Load(sale.dateTime, sale.st == Sale.Status.Canceled);
            if (log == null)
            {
                log = new SalesLog();
            }
            // Removes only the last entry with the same docNo, so re-recording a sale replaces it
            // instead of duplicating it; a sale without a docNo is always added.
            for (var i = log.items.Count - 1; i >= 0; i--)
            {
                if (!string.IsNullOrEmpty(sale.docNo) && log.items[i].docNo.Equals(sale.docNo))
                {
                    log.items.RemoveAt(i);
                    break;
                }
            }
            log.items.Add(sale);
            string prefix = "sales";
            if (sale.st == Sale.Status.Canceled)
            {
                prefix = "csales";
            }
            // This must match the path built in Load, or the next Load would not find this file.
            var path = Application.persistentDataPath + "/" + Cloud.account + "/logs/" + prefix + "_" + sale.dateTime.ToString("yyyyMMdd");
            JSON.Save(path, log);
            SyncLogs.Meta.SetSync(path, false);
        }
    }
}

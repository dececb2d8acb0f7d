// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    [Singleton]
    public class CSVManager : MonoBehaviour
    {
        public void ImportItems(string csv) { }
        public string GetItemsCSV() { return null; }
        public string ExportCSV(string csv, string name, string folder) { return null; }
        public void ShareFile(string path) { }
        public void ExportDB_NAP() { }
        public void ExportOperatorLog(List<OperatorStatsRow> rows, DateTime startDate, DateTime endDate) { }
        public void ExportItemSales(List<StatsItemRow> rows, DateTime startDate, DateTime endDate, string fileName) { }
        public void ExportSales(List<Sale> sales, DateTime startDate, DateTime endDate, string fileName) { }
        public void ExportSaleDetails(Sale sale, string fileName) { }
    }
}

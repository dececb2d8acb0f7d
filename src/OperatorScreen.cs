/*
 * Lists operators as OperatorRow rows, with adding, filtering by name or id, sorting by id or
 * name, and CSV export. LibrarySection runs the refresh cycle. This class supplies the record
 * type, row setup, filter and sort. Export picks a folder, writes the operators CSV there and
 * shares the file.
 */
using UnityEngine;
using SFB;
using System.Linq;

namespace Ivy
{
    public class OperatorScreen : LibrarySection
    {
        [Singleton]
        public CSVManager csvManager;
        public ImageReader imageReader;

        protected override void Awake()
        {
            base.Awake();
            // Set after base.Awake, which does not read it. Refresh uses it to fetch Operator
            // records.
            recordType = typeof(Operator);
        }

        protected override void OnRowAdded(GameObject go, DBRecord record)
        {
            go.GetComponent<OperatorRow>().Init(record as Operator);
        }

        protected override void SortList()
        {
            var operatorList = records.Cast<Operator>();

            switch (sortType)
            {
                // There are no price cases, so a price sort type leaves operators in filtered
                // order. Descending cases reverse the ascending result.
                case SortButton.SortType.AddedAsc:
                    records = operatorList.OrderBy(f => f.pid).ToList();
                    break;
                case SortButton.SortType.AddedDesc:
                    records = operatorList.OrderBy(f => f.pid).Reverse().ToList();
                    break;
                case SortButton.SortType.NameAsc:
                    records = operatorList.OrderBy(f => f.name).ToList();
                    break;
                case SortButton.SortType.NameDesc:
                    records = operatorList.OrderBy(f => f.name).Reverse().ToList();
                    break;
            }
        }

        protected override bool FilterRecord(DBRecord record)
        {
            Operator op = (record as Operator);

            if (string.IsNullOrEmpty(filterText))
            {
                return true;
            }

            if (op.name.ToLower().Contains(filterText.ToLower()))
            {
                return true;
            }

            // The id is matched as text, so the filter "12" finds pids 12, 120 and 312.
            if ((op.pid.ToString()).ToLower().Contains(filterText.ToLower()))
            {
                return true;
            }

            return false;
        }

        public void OnAddRecord()
        {
            Operator op = new Operator();
            OnAddRecord(op);
        }

        public void ExportOperators()
        {
            Veil.ShowMessage("Exporting operators...", 0f);

            try
            {
                var extensions = new[] {
                    new ExtensionFilter("CSV Files", "csv" )
                };

                // Exceptions are swallowed so the veil is always hidden.
                var paths = StandaloneFileBrowser.OpenFolderPanel("Select folder", "", false);
                if (paths.Length > 0)
                {
                    // The file ExportCSV writes is shared straight away.
                    csvManager.ShareFile(csvManager.ExportCSV(csvManager.GetOperatorsCSV(), "DB_Operators", paths[0]));
                }
            }
            catch
            {
            }

            Reset();
            Veil.Hide();
        }

        public void OnBackButtonClicked()
        {
            gameObject.SetActive(false);
        }
    }
}

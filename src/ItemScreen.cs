/*
 * Lists the stored items as ItemRow rows and lets the user add, filter, sort, import and export
 * them. LibrarySection drives the cycle: its Refresh fetches every Item, keeps those FilterRecord
 * accepts, calls SortList and gives the count to the list, which calls back into OnRowAdded for
 * each row. Import and export go through CSVManager with a native file or folder dialog. Both end
 * with Reset, so the list is rebuilt from the database, and then hide the veil.
 */
using UnityEngine;
using SFB;
using System.IO;
using System.Linq;

namespace Ivy
{
    public class ItemScreen : LibrarySection
    {
        [Singleton]
        public BarcodeReader barcodeReader;
        [Singleton]
        public ImageReader imageReader;
        [Singleton]
        public GalleryScreen galleryScreen;
        [Singleton]
        public CSVManager csvManager;
        [Singleton]
        public WebGL webGL;

        public GameObject buttonImport;
        public GameObject buttonExport;

        protected override void Awake()
        {
            base.Awake();
            // recordType tells Refresh which record list to fetch. It is set after base.Awake,
            // which wires listeners and does not read it.
            recordType = typeof(Item);
        }



        protected override void OnRowAdded(GameObject go, DBRecord record)
        {
            go.GetComponent<ItemRow>().Init(record as Item);
        }

        public void OnAddRecord()
        {
            Item item = new Item();

            OnAddRecord(item);
        }

        protected override void SortList()
        {
            var itemList = records.Cast<Item>();

            switch (sortType)
            {
                case SortButton.SortType.AddedAsc:
                    records = itemList.OrderBy(f => f.pid).ToList();
                    break;
                case SortButton.SortType.AddedDesc:
                    // Descending orders reverse the stable ascending sort, so items with equal
                    // keys also come out in reverse of their stored order. A sort type with no
                    // case here leaves records in filtered order.
                    records = itemList.OrderBy(f => f.pid).Reverse().ToList();
                    break;
                case SortButton.SortType.NameAsc:
                    records = itemList.OrderBy(f => f.name).ToList();
                    break;
                case SortButton.SortType.NameDesc:
                    records = itemList.OrderBy(f => f.name).Reverse().ToList();
                    break;
                case SortButton.SortType.PriceAsc:
                    records = itemList.OrderBy(f => f.price).ToList();
                    break;
                case SortButton.SortType.PriceDesc:
                    records = itemList.OrderBy(f => f.price).Reverse().ToList();
                    break;
            }
        }

        protected override bool FilterRecord(DBRecord record)
        {
            Item item = (record as Item);

            if (string.IsNullOrEmpty(filterText))
            {
                return true;
            }

            // filterText is already lowercase from OnFilter, so the match is case-insensitive. For
            // example, the filter "tea" matches an item named "Green Tea" or any item whose
            // category is "Teas".
            if (item.name.ToLower().Contains(filterText.ToLower()))
            {
                return true;
            }

            // An item with no category can only match by name.
            if (item.category != null && (item.category.name.ToLower().Contains(filterText.ToLower())))
            {
                return true;
            }

            return false;
        }

        public void ImportItems()
        {
            if(Cloud.isAudit)
            {
                Veil.ShowMessage("This action is not allowed in audit mode!", 0f, Veil.MessageBoxButtons.OK);
                return;
            }

            Veil.ShowMessage("Importing...", 0f);

            try
            {
                var extensions = new[] {
                    new ExtensionFilter("CSV Files", "csv" )
                };
                var path = StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);

                // A cancelled dialog returns an empty array, and the list is still reset and the
                // veil hidden.
                if (path.Length != 0 && File.Exists(path[0]))
                {
                    string csv = File.ReadAllText(path[0]);
                    csvManager.ImportItems(csv);
                }
                Reset();
                Veil.Hide();
            }
            catch(System.Exception e)
            {
                // The message replaces "Importing...", so the user learns the import failed.
                UnityEngine.Debug.Log(e.Message);
                Veil.ShowMessage("Import failed!", 0f, Veil.MessageBoxButtons.OK);
            }
            
        }

        public void ExportItems()
        {
            Veil.ShowMessage("Exporting...", 0f);

            // The CSV text is built before the folder is chosen, so it is produced even when the
            // dialog is cancelled.
            string csv = csvManager.GetItemsCSV();

            string path = "";
            var paths = StandaloneFileBrowser.OpenFolderPanel("Select folder", "", false);
            if (paths.Length > 0)
            {
                path = csvManager.ExportCSV(csv, "DB_Items", paths[0]);
            }

            // An empty path, for instance when no folder was picked, skips sharing.
            if(!string.IsNullOrEmpty(path))
            {
                csvManager.ShareFile(path);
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

/*
 * Menu action that shows an exporting message and then starts the database export.
 */
namespace Ivy
{
    public class MenuDBExport : Menu
    {
        [Singleton]
        public CSVManager csvManager;

        public void OnAction()
        {
            Veil.ShowMessage("Exporting database...");
            csvManager.ExportDB_NAP();
        }
    }
}

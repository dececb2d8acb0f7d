/*
 * Menu action that shows a sync message and then pings the current cloud database.
 */
namespace Ivy
{
    public class MenuPing : Menu
    {
        public void OnAction()
        {
            Veil.ShowMessage("Synchronizing database", 1f);
            ((CloudDB)DB.current).Ping();
        }

    }
}

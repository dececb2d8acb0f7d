/*
 * Menu action that logs out through the cloud manager.
 */
namespace Ivy
{
    public class MenuLogout : Menu
    {
        [Singleton]
        public TopBar topBar;

        public void OnAction()
        {
            Cloud.manager.Logout();
        }
    }
}

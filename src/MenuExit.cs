/*
 * Menu action that asks a yes/no question and quits the application only on yes.
 */
using UnityEngine;

namespace Ivy
{
    public class MenuExit : Menu
    {
        public void OnAction()
        {
            Veil.ShowMessage("Do you really want to exit?", 0f, Veil.MessageBoxButtons.YesNo, (bool confirm) =>
            {
                if (confirm)
                {
                    Application.Quit();
                }

            });
        }

    }
}

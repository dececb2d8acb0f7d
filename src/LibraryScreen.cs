/*
 * Hosts the library's sections and shows one at a time when its tab button is pressed. On enable
 * it checks that the cloud database answers and logs out if it does not. It also builds the
 * dashboard's summary of record counts. Sections are gathered on each enable, inactive ones
 * included, and are indexed by button position.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ivy
{
    [Singleton]
    public class LibraryScreen : Screen
    {
        [Singleton]
        public ManagerMobile manager;

        protected LibrarySection[] sections;


        private void OnEnable()
        {
            sections = GetComponentsInChildren<LibrarySection>(true);
            Ping();
        }

        public void OnButtonClicked(GameObject button)
        {
            HideAll();

            // The button's position among its siblings picks the section, so the buttons must sit
            // in the same order as the LibrarySection children found in OnEnable.
            var index = button.transform.GetSiblingIndex();
            sections[index].Show();
            sections[index].Refresh();
        }

        public void HideAll()
        {
            foreach (var section in sections)
            {
                section.Hide();
            }
        }

        /// <summary>
        /// Any failed ping ends the session through manager.Logout.
        /// </summary>
        public void Ping()
        {
            (DB.current as CloudDB).Ping((bool success) =>
            {
                if(!success)
                {
                    manager.Logout();
                }
            });
        }

        /// <summary>
        /// Reused across GetInfo calls and cleared at the start of each one.
        /// </summary>
        protected System.Text.StringBuilder infoString = new System.Text.StringBuilder();

        public DashboardScreen.Info GetInfo()
        {
            DashboardScreen.Info info = new DashboardScreen.Info();

            info.title = Dictionary.Translate("Database");

            infoString.Clear();

            infoString.Append(Dictionary.Translate("Items"));
            infoString.Append(": ");
            // A count of zero items or zero measure units is drawn in red, while categories and
            // clients always show a plain count. The pos tag places every count at the same
            // horizontal offset.
            if (DB.current.data.items.Count == 0)
            {
                infoString.AppendLine("<pos=300><color=#FF0000>0</color></pos>");
            }
            else
            {
                infoString.AppendLine("<pos=300>" + DB.current.data.items.Count.ToString() + "</pos>");
            }
            infoString.Append(Dictionary.Translate("Categories"));
            infoString.Append(": ");
            infoString.AppendLine("<pos=300>" + DB.current.data.categories.Count.ToString() + "</pos>");
            infoString.Append(Dictionary.Translate("Clients"));
            infoString.Append(": ");
            infoString.AppendLine("<pos=300>" + DB.current.data.clients.Count.ToString() + "</pos>");
            infoString.Append(Dictionary.Translate("Measure Units"));
            infoString.Append(": ");
            if (DB.current.data.units.Count == 0)
            {
                infoString.AppendLine("<pos=300><color=#FF0000>0</color></pos>");
            }
            else
            {
                infoString.AppendLine("<pos=300>" + DB.current.data.units.Count.ToString() + "</pos>");
            }

            info.text = infoString.ToString();

            return info;
        }
    }
}

/*
 * Handles a menu entry click. Action entries receive an OnAction message. An entry with child
 * objects becomes the main menu's current submenu. Otherwise its screen and every ancestor Screen
 * are shown after their sibling screens are deactivated, the menu hides, and the top bar shows
 * this button's title.
 */
using TMPro;
using UnityEngine;

namespace Ivy
{
    public class MenuButton : MonoBehaviour
    {
        public Menu menu;
        public TextMeshProUGUI title;
        public SVGImage icon;

        protected MainMenu mainMenu;

        void Awake()
        {
            mainMenu = GetComponentInParent<MainMenu>();           
        }

        public void OnClick()
        {
            if (menu != null)
            {
                if (menu.action)
                {
                    menu.SendMessage("OnAction");
                    // An action with no children simply closes the menu; one with children falls
                    // through to open the submenu.
                    if (menu.transform.childCount == 0)
                    {
                        mainMenu.Hide();
                    }
                }

                if (menu.transform.childCount > 0)
                {
                    mainMenu.currentMenu = menu;
                    mainMenu.Refresh();
                }
                else if (menu.screen != null)
                {
                    // Clicking the screen that is already open just closes the menu.
                    if (menu.screen.gameObject.active)
                    {
                        mainMenu.Hide();
                        return;
                    }
                    // includeInactive is true so that inactive parent screens are found too; the
                    // list also includes the screen itself.
                    var screens = menu.screen.GetComponentsInParent<Screen>(true);
                    foreach (var screenObject in screens)
                    {
                        HideAllSiblings(screenObject.gameObject);
                        screenObject.Show();
                    }
                    mainMenu.Hide();
                    mainMenu.topBarTitle.text = title.text;
                    mainMenu.currentMenu = null;
                    mainMenu.Refresh();
                }
            }
        }
        /// <summary>
        /// Deactivates every sibling that has a Screen, including go itself, which is why the
        /// caller shows each one right after.
        /// </summary>
        public void HideAllSiblings(GameObject go)
        {
            var screenCount = go.transform.parent.childCount;
            for (int i = 0; i < screenCount; i++)
            {
                var screenObject = go.transform.parent.GetChild(i).gameObject;
                if (screenObject.GetComponent<Screen>() != null)
                {
                    screenObject.SetActive(false);
                }
            }
        }
    }
}

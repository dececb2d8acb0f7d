using TMPro;
using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// The side menu: one button per menu of the current level, made from the template button.
    /// The menus are a tree of Menu objects under menusParent; a menu with child menus opens them
    /// as a submenu.
    /// </summary>
    [Singleton]
    public class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// The submenu shown, or null for the root menus.
        /// </summary>
        public Menu currentMenu;

        public TextMeshProUGUI topBarTitle;

        /// <summary>
        /// The menu panel that Show and Hide switch.
        /// </summary>
        public GameObject panel;
        /// <summary>
        /// Parent of the buttons; its first child is the inactive template MenuButton.
        /// </summary>
        public Transform buttonsParent;
        /// <summary>
        /// Parent of the root Menu objects.
        /// </summary>
        public Transform menusParent;
        public GameObject buttonBack;

        public void Show()
        {
            panel.SetActive(true);
            Refresh();
        }

        public void Hide()
        {
            panel.SetActive(false);
        }

        /// <summary>
        /// Goes up from a submenu to its parent level.
        /// </summary>
        public void OnBackButtonClick()
        {
            if (currentMenu != null)
            {
                currentMenu = currentMenu.transform.parent.GetComponent<Menu>();
            }
            Refresh();
        }

        /// <summary>
        /// Rebuilds the buttons for the children of currentMenu, leaving out the menus this account
        /// and operator may not see.
        /// </summary>
        public void Refresh()
        {
            // Child 0 is the template, so the buttons made earlier start at 1. They are taken out at
            // once, as Destroy only happens at the end of the frame.
            for (int i = buttonsParent.childCount - 1; i >= 1; i--)
            {
                GameObject old = buttonsParent.GetChild(i).gameObject;
                old.transform.SetParent(null, false);
                Destroy(old);
            }

            if (buttonBack != null)
            {
                buttonBack.SetActive(currentMenu != null);
            }

            Transform menus = currentMenu != null ? currentMenu.transform : menusParent;
            GameObject template = buttonsParent.GetChild(0).gameObject;
            for (int i = 0; i < menus.childCount; i++)
            {
                Menu menu = menus.GetChild(i).GetComponent<Menu>();
                if (menu == null || !IsVisible(menu))
                {
                    continue;
                }

                GameObject go = Instantiate(template, buttonsParent);
                go.name = menu.name;
                MenuButton button = go.GetComponent<MenuButton>();
                button.menu = menu;
                button.title.text = Dictionary.Translate(menu.name);
                go.SetActive(true);
            }
        }

        protected bool IsVisible(Menu menu)
        {
            if (!menu.gameObject.activeSelf)
            {
                return false;
            }
#if UNITY_WEBGL
            if (!menu.showInWeb)
            {
                return false;
            }
#endif
            if (Cloud.isAudit && !menu.showInAudit)
            {
                return false;
            }

            switch (menu.accountType)
            {
                case Menu.AccountType.Normal:
                    // Dealer accounts see their own menus and the ones for all accounts.
                    if (Cloud.isDealer)
                    {
                        return false;
                    }
                    break;
                case Menu.AccountType.Dealer:
                    if (!Cloud.isDealer)
                    {
                        return false;
                    }
                    break;
                case Menu.AccountType.Admin:
                    if (!Cloud.isAdmin)
                    {
                        return false;
                    }
                    break;
            }

            // Managers see every menu; others only the menus that need no role or their own role.
            if (menu.requiresRole)
            {
                if (Cloud.op == null)
                {
                    return false;
                }
                if (Cloud.op.role != Operator.Role.Manager && menu.role != Cloud.op.role)
                {
                    return false;
                }
            }

            return true;
        }
    }
}

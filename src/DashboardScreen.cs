/*
 * Fills a four-panel dashboard and sends menu selections to their screens. While the component is
 * enabled, Refresh runs once at once and then every second through a UniRx interval. Each run
 * rewrites slots 0 to 3 of titles and texts from the current workplace, the logged-in operator,
 * and the Info returned by the printer, library and subscription screens. OnDisable disposes that
 * subscription. ShowMenuScreen checks the operator's role, then activates the chain of Screen
 * components above the menu's target and deactivates their sibling screens.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using System.Text;
using TMPro;
using UniRx;
using System.Security.Cryptography;

namespace Ivy
{
    [Singleton]
    public class DashboardScreen : Screen
    {
        [Singleton] public FiscalPrinterScreen fiscalPrinterScreen;
        [Singleton] public LibraryScreen libraryScreen;
        [Singleton] public SubscriptionScreen subscriptionScreen;
        [Singleton] public MainMenu mainMenu;
        [Singleton] public FiscalMobile fiscal;
        [Singleton] public DeviceManager deviceManager;
        [Singleton] public TopBar topBar;

        public TextMeshProUGUI[] titles;
        public TextMeshProUGUI[] texts;
        private IDisposable timer;
        StringBuilder infoString = new StringBuilder();

        /// <summary>
        /// A title and body pair that other screens return for one dashboard panel; ToString joins
        /// them with a line break, so title A and text B give A, a new line, then B.
        /// </summary>
        public class Info
        {
            public string title = "";
            public string text = "";

            public override string ToString()
            {
                return title + "\n" + text;
            }
        }

        public void OnEnable()
        {
            Refresh();
            // The subscription is kept so that OnDisable can stop the per-second refresh; enabling
            // again creates a fresh one.
            timer = Observable.Interval(TimeSpan.FromSeconds(1)).Subscribe(_ => Refresh());
            topBar.title.text = Dictionary.Translate("Dashboard");
        }

        public void OnDisable()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Expects titles and texts to hold at least four entries each: slot 0 shows the workplace
        /// and operator, and slots 1 to 3 show the panels in the order below.
        /// </summary>
        public void Refresh()
        {

            DeviceManager.Workplace device = deviceManager.GetCurrentDevice();
            // With no current device, the workplace title keeps whatever it showed before.
            // GetIndex is one-based, so a device that is second in the list and named Bar shows as
            // Workplace #2: Bar.
            if (device != null)
            {
                if (!string.IsNullOrEmpty(device.name))
                {
                    titles[0].text = string.Format("{0} #{1}: {2}", Dictionary.Translate("Workplace"), device.GetIndex(deviceManager), device.name);
                }
                else
                {
                    titles[0].text = string.Format("{0} #{1}", Dictionary.Translate("Workplace"), device.GetIndex(deviceManager));
                }
            }
            // The pos tags make TextMeshPro start each value at the same horizontal offset, so the
            // two rows line up; the role is translated first and then lower-cased.
            texts[0].text = Dictionary.Translate("Operator") + ": <pos=300>" + Cloud.op.name + "</pos>\n" +
                Dictionary.Translate("Role") + ": <pos=300>" + Dictionary.Translate(Cloud.op.role.ToString()).ToLower() + "</pos>";
            
            Info printerInfo = fiscalPrinterScreen.GetInfo(true);
            titles[1].text = printerInfo.title;
            texts[1].text = printerInfo.text;
            
            Info libraryInfo = libraryScreen.GetInfo();
            titles[2].text = libraryInfo.title;
            texts[2].text = libraryInfo.text;

            Info subs = subscriptionScreen.GetInfo();
            titles[3].text = subs.title;
            texts[3].text = subs.text;
        }

        /// <summary>
        /// Non-managers can only open menus that need no role, or whose role matches their own.
        /// Anything else returns silently and changes nothing.
        /// </summary>
        public void ShowMenuScreen(Menu menu)
        {
            if (Cloud.op.role != Operator.Role.Manager && menu.requiresRole && menu.role != Cloud.op.role)
                return;

            // Passing true includes inactive objects, and the result covers the target screen plus
            // every Screen above it, so nested parent screens open along with it.
            Screen[] screens = menu.screen.GetComponentsInParent<Screen>(true);
            foreach (Screen s in screens)
            {
                // HideAllSiblings also deactivates s itself, so Show has to come after it.
                HideAllSiblings(s.gameObject);
                s.Show();
            }

            mainMenu.Hide();
            mainMenu.topBarTitle.text = Dictionary.Translate(menu.transform.name);
        }

        /// <summary>
        /// Deactivates every child of go's parent that carries a Screen, go included; children
        /// without a Screen are left as they are.
        /// </summary>
        public void HideAllSiblings(GameObject go)
        {
            var parent = go.transform.parent;
            int childCount = parent.childCount;
            for (int i = 0; i < childCount; i++)
            {
                GameObject sibling = parent.GetChild(i).gameObject;
                if (sibling.GetComponent<Screen>() != null)
                {
                    sibling.SetActive(false);
                }
            }
        }
    }
}

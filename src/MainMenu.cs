// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    [Singleton]
    public class MainMenu : MonoBehaviour
    {
        public Menu currentMenu;
        public TextMeshProUGUI topBarTitle;
        public void Hide() { }
        public void Refresh() { }
    }
}

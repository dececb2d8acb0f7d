// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public static class Veil
    {
        public enum MessageBoxButtons { None, OK, Cancel, YesNo }
        public static void Show() { }
        public static void Hide(float delay = 0f) { }
        public static void ShowMessage(string message, float time = 0f, MessageBoxButtons buttons = MessageBoxButtons.None, Action<bool> onSelect = null) { }
    }
}

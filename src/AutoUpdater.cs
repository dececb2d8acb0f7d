// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public static class AutoUpdater
    {
        public static void Check(Action<bool, bool> callback) { }
        public static void Update() { }
    }
}

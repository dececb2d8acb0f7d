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
    public class BarcodeReader : MonoBehaviour
    {
        public void StartScan(Action<string> onScan) { }
        public void StopScan() { }
        public void ClearInput() { }
    }
}

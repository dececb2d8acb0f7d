// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public class BluetoothDevice
    {
        public string name;
        public string address;
        public bool isPaired;
        public BluetoothDevice(string name, string address, bool isPaired) { }
    }
}

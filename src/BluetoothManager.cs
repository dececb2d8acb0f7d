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
    public class BluetoothManager : MonoBehaviour
    {
        [Serializable] public class DataEvent : UnityEvent<List<byte>> { }
        public UnityEvent OnConnect = new UnityEvent();
        public UnityEvent OnDisconnect = new UnityEvent();
        public DataEvent OnDataReceive = new DataEvent();
        public bool scanning;
        public BluetoothDevice device;
        public void Init() { }
        public List<BluetoothDevice> GetDevices() { return null; }
        public void Connect(BluetoothDevice device) { }
        public void Disconnect() { }
        public void StartScan() { }
        public void StopScan() { }
        public void Send(byte[] data) { }
    }
}

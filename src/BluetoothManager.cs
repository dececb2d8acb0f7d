using System;
using System.Collections.Generic;
using Devices;
using UnityEngine;
using UnityEngine.Events;

namespace Ivy
{
    /// <summary>
    /// The app's link to the printer over the Bluetooth radio: scans for devices, keeps one serial
    /// connection open and raises its events on the player loop.
    /// </summary>
    [Singleton]
    public class BluetoothManager : MonoBehaviour
    {
        [Serializable]
        public class DataEvent : UnityEvent<List<byte>>
        {
        }

        public UnityEvent OnConnect = new UnityEvent();
        public UnityEvent OnDisconnect = new UnityEvent();
        public DataEvent OnDataReceive = new DataEvent();

        /// <summary>
        /// True from StartScan until StopScan.
        /// </summary>
        public bool scanning;

        /// <summary>
        /// The device of the open link, set before OnConnect fires.
        /// </summary>
        public BluetoothDevice device;

        protected List<BluetoothDevice> foundDevices = new List<BluetoothDevice>();
        // A device is paired once a link to it has been opened, as the radio pairs on the first
        // connection.
        protected List<BluetoothDevice> pairedDevices = new List<BluetoothDevice>();
        protected IConnection connection;

        public void Init()
        {
            scanning = false;
            foundDevices.Clear();
        }

        /// <summary>
        /// The paired devices first, then the devices found by the last scan.
        /// </summary>
        public List<BluetoothDevice> GetDevices()
        {
            List<BluetoothDevice> devices = new List<BluetoothDevice>(pairedDevices);
            foreach (BluetoothDevice found in foundDevices)
            {
                if (FindDevice(devices, found.address) == null)
                {
                    devices.Add(found);
                }
            }
            return devices;
        }

        public void StartScan()
        {
            scanning = true;
            foundDevices.Clear();
            foreach (var found in BluetoothRadio.Discover())
            {
                foundDevices.Add(new BluetoothDevice(found.name, found.address, FindDevice(pairedDevices, found.address) != null));
            }
        }

        public void StopScan()
        {
            // A pending timed stop must not end a scan started after this one.
            CancelInvoke("StopScan");
            scanning = false;
        }

        /// <summary>
        /// OnConnect fires once the link is open. When no device answers nothing fires, and the
        /// caller's own timeout gives up.
        /// </summary>
        public void Connect(BluetoothDevice device)
        {
            if (device == null || string.IsNullOrEmpty(device.address))
            {
                return;
            }

            Disconnect();

            // The callbacks check that their link is still the open one, so a late callback of an
            // earlier link is ignored.
            IConnection opened = null;
            opened = BluetoothRadio.Connect(device.address, (data) =>
            {
                if (opened != null && connection == opened)
                {
                    OnDataReceive.Invoke(new List<byte>(data));
                }
            }, () =>
            {
                // The device dropped the link.
                if (opened != null && connection == opened)
                {
                    connection = null;
                    OnDisconnect.Invoke();
                }
            });
            connection = opened;
            if (connection == null)
            {
                Debug.Log("Bluetooth: cannot connect to " + device.address);
                return;
            }

            this.device = device;
            if (FindDevice(pairedDevices, device.address) == null)
            {
                pairedDevices.Add(new BluetoothDevice(device.name, device.address, true));
            }

            OnConnect.Invoke();
        }

        /// <summary>
        /// Closes the open link, if any, and fires OnDisconnect.
        /// </summary>
        public void Disconnect()
        {
            if (connection == null)
            {
                return;
            }

            IConnection closing = connection;
            connection = null;
            closing.Close();

            OnDisconnect.Invoke();
        }

        public void Send(byte[] data)
        {
            if (connection == null)
            {
                Debug.Log("Bluetooth: not connected, data dropped");
                return;
            }
            connection.Send(data);
        }

        protected static BluetoothDevice FindDevice(List<BluetoothDevice> devices, string address)
        {
            return devices.Find(d => d.address.Equals(address, StringComparison.OrdinalIgnoreCase));
        }
    }
}

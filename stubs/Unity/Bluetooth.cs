// Stand-in for the device's Bluetooth radio (a native plugin in the real app): the one entry point BluetoothManager (src) uses. In this step the radio lists nothing and connects to nothing.
using System;
using System.Collections.Generic;

namespace Devices
{
    /// <summary>
    /// An open serial (SPP) link to one device.
    /// </summary>
    public interface IConnection
    {
        /// <summary>Sends the bytes to the device.</summary>
        void Send(byte[] data);

        /// <summary>Closes the link. The onClosed callback given to Connect is not called for it.</summary>
        void Close();
    }

    public static class BluetoothRadio
    {
        /// <summary>
        /// The devices in range that answer a discovery (name and MAC address).
        /// </summary>
        public static List<(string name, string address)> Discover()
        {
            return new List<(string name, string address)>();
        }

        /// <summary>
        /// Opens a link to the device with this address, or returns null when none answers.
        /// onData gets each chunk of bytes the device sends and onClosed is called once when the
        /// device drops the link; both are called on the player loop (Player.Post).
        /// </summary>
        public static IConnection Connect(string address, Action<byte[]> onData, Action onClosed)
        {
            return null;
        }
    }
}

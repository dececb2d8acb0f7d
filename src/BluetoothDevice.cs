namespace Ivy
{
    /// <summary>
    /// A Bluetooth device as the app lists and links it: its name, its MAC address and whether it
    /// is already paired with this device.
    /// </summary>
    public class BluetoothDevice
    {
        public string name;
        public string address;
        public bool isPaired;

        public BluetoothDevice(string name, string address, bool isPaired)
        {
            this.name = name;
            this.address = address;
            this.isPaired = isPaired;
        }
    }
}

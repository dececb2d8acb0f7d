/*
 * Shows one Bluetooth device as a list row: Init keeps the device, fills the name and address
 * labels, and shows the bond icon only when the device is paired.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Ivy
{
    public class FiscalDeviceRow : MonoBehaviour
    {
        public BluetoothDevice device;
        public Image bondIcon;
        public TextMeshProUGUI textName;
        public TextMeshProUGUI textAddress;

        public void Init (BluetoothDevice btDevice)
        {
            bondIcon.gameObject.SetActive (btDevice.isPaired);

            device = btDevice;
            textName.text = btDevice.name;
            textAddress.text = btDevice.address;
        }
    }
}

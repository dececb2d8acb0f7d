using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ivy
{
    /// <summary>
    /// An input field with a toggle that switches its option on or off (e.g. the screen saver time).
    /// </summary>
    public class InputToggle : MonoBehaviour
    {
        public TMP_InputField inputField;
        public Toggle toggle;
    }
}

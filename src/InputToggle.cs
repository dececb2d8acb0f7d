// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public class InputToggle : MonoBehaviour
    {
        public TMP_InputField inputField;
        public Toggle toggle;
    }
}

// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public class FieldValidation : MonoBehaviour
    {
        public bool focusOnFail;
        public TMP_InputField InputField { get { return null; } }
        public FieldStatus Validate() { return null; }
    }
}

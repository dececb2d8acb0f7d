// Stand-in (compile surface, to be filled)
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : Selectable
    {
        public string text { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused { get; }
        [System.Serializable] public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; set; }
        public void ActivateInputField() { }
        public void DeactivateInputField(bool clearSelection = false) { }
    }
    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text { get; set; }
        }
        public List<OptionData> options { get; set; }
        public int value { get; set; }
        public void AddOptions(List<string> options) { }
        public void ClearOptions() { }
    }
}

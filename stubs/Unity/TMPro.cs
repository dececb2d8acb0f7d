// Stand-in for TextMeshPro (TMPro): texts, TMP_InputField and TMP_Dropdown as state plus events.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        string m_text = "";

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        static TMP_InputField focused;

        string m_Text = "";
        bool allowInput;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        /// <summary>Fires with the text when the field loses focus.</summary>
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        /// <summary>Fires with the text when Return is pressed in the focused field.</summary>
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public bool readOnly { get; set; }

        /// <summary>Setting it fires onValueChanged only on a real change; null is "".</summary>
        public string text
        {
            get { return m_Text; }
            set
            {
                string v = value ?? "";
                if (v == m_Text)
                {
                    return;
                }
                m_Text = v;
                onValueChanged.Invoke(v);
            }
        }

        public bool isFocused
        {
            get { return allowInput; }
        }

        /// <summary>
        /// Focuses an active, enabled, interactable field: the field focused before loses focus and
        /// this one becomes the EventSystem's selected object.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || allowInput)
            {
                return;
            }
            if (focused != null && focused != this)
            {
                focused.DeactivateInputField();
            }
            allowInput = true;
            focused = this;
            EventSystem.current.SetSelectedGameObject(gameObject, null);
        }

        /// <summary>Ends editing of a focused field and fires onEndEdit.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!allowInput)
            {
                return;
            }
            allowInput = false;
            if (focused == this)
            {
                focused = null;
            }
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
        }

        protected virtual void Update()
        {
            if (allowInput && Input.GetKeyDown(KeyCode.Return))
            {
                onSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public OptionData() { }

            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        int m_Value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>
        /// Clamped to the options; ignored while there are none. Setting it fires onValueChanged
        /// only on a real change.
        /// </summary>
        public int value
        {
            get { return m_Value; }
            set
            {
                if (options.Count == 0)
                {
                    return;
                }
                int v = Math.Clamp(value, 0, options.Count - 1);
                if (v == m_Value)
                {
                    return;
                }
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options)
            {
                this.options.Add(new OptionData(option));
            }
        }

        /// <summary>Removes every option and sets value to 0 without firing onValueChanged, as in TMP.</summary>
        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
        }
    }
}

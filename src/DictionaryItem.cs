/*
 * Pulls its string from Dictionary.Translate whenever the component is enabled, or when the key
 * property changes while it is active, then fills numbered placeholders such as {0} from
 * parameters. GetText looks up the TMP_Text once and caches it. Every step is skipped when the
 * GameObject has no TMP_Text.
 */
using System;
using TMPro;
using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// Shows the translation of key, formatted with parameters, in the TMP text of its GameObject
    /// while it is enabled, and empties the text while it is disabled.
    /// </summary>
    public class DictionaryItem : MonoBehaviour
    {
        public string[] parameters;

        protected string textKey = "";
        protected TMP_Text text;

        public string key
        {
            get
            {
                return textKey;
            }
            set
            {
                textKey = value;
                // Setting the key while inactive only stores it; OnEnable shows it later.
                if (enabled && gameObject.activeInHierarchy)
                {
                    Refresh();
                }
            }
        }

        private void OnEnable()
        {
            Refresh();
        }

        private void OnDisable()
        {
            if (GetText() != null)
            {
                GetText().text = "";
            }
        }

        protected void Refresh()
        {
            if (GetText() == null)
            {
                return;
            }
            string value = Dictionary.Translate(textKey);
            if (parameters != null && parameters.Length > 0)
            {
                try
                {
                    // A malformed or out-of-range placeholder, e.g. {2} with two parameters,
                    // throws FormatException, and the unformatted translation is shown instead.
                    value = string.Format(value, (object[])parameters);
                }
                catch (FormatException)
                {
                }
            }
            GetText().text = value;
        }

        protected TMP_Text GetText()
        {
            if (text == null)
            {
                text = GetComponent<TMP_Text>();
            }
            return text;
        }
    }
}

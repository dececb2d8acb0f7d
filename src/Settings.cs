/*
 * Stores program settings as a list of string key/value options in the "settings.json" file,
 * loaded once in Awake. The typed Set overloads turn the value into a string, add the key if it is
 * new and schedule a save. The typed getters parse the stored string back and fall back to the
 * given default when the key is missing. Saves are debounced: each Save restarts a 0.1-second
 * Invoke, so a burst of Set calls writes the file once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Ivy
{
    [SingletonAttribute]
    public class Settings : MonoBehaviour
    {

        [Serializable]
        public class Data
        {
            public List<Option> options = new List<Option>();
        }

        public Data data;

        public void Awake()
        {
            Load();
        }

        protected virtual void Load()
        {
            data = JSON.Load<Data>("settings.json");

            // A missing or unreadable file starts with no options.
            if (data == null)
            {
                data = new Data();
            }
        }

        public virtual void Save()
        {
            // Cancelling first means only the last call within 0.1 seconds leads to a write.
            CancelInvoke("DoSave");
            Invoke("DoSave", 0.1f);
        }

        protected void DoSave()
        {
            // Also cancels any pending save, so a direct call is not followed by a second write.
            CancelInvoke("DoSave");
            JSON.Save("settings.json", data);
        }

        [Serializable]
        public class Option
        {
            public string key = "";
            public string value = "";
            public Option(string key, string value = "")
            {
                this.key = key;
                this.value = value;
            }
        }

        /// <summary>
        /// Returns null for an unknown key, so the getters give their defaultValue; the setters
        /// add the key.
        /// </summary>
        protected Option GetOption(string key)
        {
            foreach (Option option in data.options)
            {
                // Returns the first option with the key; keys added through Set stay unique
                // because Set reuses an existing option.
                if (option.key.Equals(key))
                {
                    return option;
                }
            }
            return null;
        }

        protected Option AddOption(string key)
        {
            Option o = new Option(key);
            data.options.Add(o);
            return o;
        }

        /// <summary>
        /// Save settings
        /// </summary>
        public void Set(string key, string value)
        {
            Option o = GetOption(key) ?? AddOption(key);
            o.value = value;
            Save();
        }

        public void Set(string key, int value)
        {
            Option o = GetOption(key) ?? AddOption(key);
            o.value = value.ToString();
            Save();
        }

        public void Set(string key, double value)
        {
            Option o = GetOption(key) ?? AddOption(key);
            // Invariant culture keeps the dot as the decimal separator whatever the device culture
            // is.
            o.value = value.ToString(CultureInfo.InvariantCulture);
            Save();
        }

        public void Set(string key, bool value)
        {
            Option o = GetOption(key) ?? AddOption(key);
            // Booleans are stored as "1" and "0".
            o.value = value ? "1" : "0";
            Save();
        }

        /// <summary>
        /// Get settings
        /// </summary>
        public string GetString(string key, string defaultValue = "")
        {
            Option option = GetOption(key);
            if (option != null)
            {
                return option.value;
            }
            return defaultValue;
        }

        public int GetInt(string key, int defaultValue = 0)
        {
            Option option = GetOption(key);
            if (option != null)
            {
                return Math.GetInt(option.value, defaultValue);
            }
            return defaultValue;
        }

        public double GetDouble(string key, double defaultValue = 0)
        {
            Option option = GetOption(key);
            if (option != null)
            {
                return Math.GetDouble(option.value, defaultValue);
            }
            return defaultValue;
        }

        public bool GetBool(string key, bool defaultValue = false)
        {
            Option option = GetOption(key);
            if (option != null)
            {
                // An existing key is parsed without the default, so defaultValue applies only when
                // the key is absent.
                return Math.GetBool(option.value);
            }
            return defaultValue;
        }

    }
}

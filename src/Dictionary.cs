using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// Translates the app's texts. English is the source language: a key with no entry translates to
    /// itself. Each language has a file StreamingAssets/lang_&lt;language&gt;.txt with one "key=value"
    /// a line ("\n" in a key or value stands for a new line; lines starting with '#' are comments).
    /// </summary>
    public class Dictionary
    {
        public static readonly Dictionary Instance = new Dictionary();

        public string currentLanguage = "en";

        protected System.Collections.Generic.Dictionary<string, string> entries = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Reads the current language's file, then calls back (also when there is no file).
        /// </summary>
        public static void Load(Action onLoaded)
        {
            Instance.entries.Clear();
            string path = Application.streamingAssetsPath + "/lang_" + Instance.currentLanguage + ".txt";
            try
            {
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        int separator = line.IndexOf('=');
                        if (line.StartsWith("#") || separator <= 0)
                        {
                            continue;
                        }
                        Instance.entries[Unescape(line.Substring(0, separator))] = Unescape(line.Substring(separator + 1));
                    }
                }
            }
            catch (IOException e)
            {
                Debug.LogError("[Dictionary.Load] " + e.Message);
            }

            if (onLoaded != null)
            {
                onLoaded();
            }
        }

        public static string Translate(string key)
        {
            if (key == null)
            {
                return "";
            }
            string value;
            if (Instance.entries.TryGetValue(key, out value) && !string.IsNullOrEmpty(value))
            {
                return value;
            }
            return key;
        }

        private static string Unescape(string text)
        {
            return text.Replace("\\n", "\n");
        }
    }

    public static class DictionaryExtensions
    {
        public static string Translate(this string key)
        {
            return Dictionary.Translate(key);
        }
    }
}

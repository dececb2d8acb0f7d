// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public class Dictionary
    {
        public static Dictionary Instance;
        public string currentLanguage;
        public static string Translate(string key) { return key; }
        public static void Load(Action onLoaded) { }
    }

    public static class DictionaryExtensions
    {
        public static string Translate(this string key) { return Dictionary.Translate(key); }
    }
}

// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public class DictionaryItem : MonoBehaviour
    {
        public string key;
        public string[] parameters;
    }
}

// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public class BaseList : MonoBehaviour
    {
        protected Transform content;
        protected GameObject itemPrefab;
        protected virtual void Awake() { }
        public virtual void Clear() { }
        public void Reset() { }
        public GameObject AddRow() { return null; }
        public GameObject GetRow(int index) { return null; }
        public int GetRowCount() { return 0; }
    }
}

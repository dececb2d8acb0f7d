// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    [Singleton]
    public class SyncLogs : MonoBehaviour
    {
        public static class Meta
        {
            public static void SetSync(string path, bool synced) { }
        }
        public void Init(Action onDone) { }
        public void Get(string className, string deviceId, Action<bool, SalesLog> callback) { }
        public void Get(DateTime date, string deviceId, Action<bool, OperatorLog> callback) { }
    }
}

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
    public class SubscriptionScreen : Screen
    {
        public UnityEvent onSubAdded = new UnityEvent();
        public DashboardScreen.Info GetInfo() { return null; }
        public void LogOperator(OperatorLogInfo.Action action, string data = "") { }
    }
}

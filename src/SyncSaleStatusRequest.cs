// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    [Serializable]
    public class SyncSaleStatusRequest : CloudRequest
    {
        public SyncSaleStatusRequest(string name, string data) { }
    }
}

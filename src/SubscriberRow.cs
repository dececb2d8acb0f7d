// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public class SubscriberRow : MonoBehaviour
    {
        public void Init(Subscriber subscriber) { }
    }
}

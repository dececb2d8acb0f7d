// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public static class TimeHelper
    {
        public static long GetTimestamp(DateTime dateTime) { return 0; }
        public static DateTime GetDateTime(long timestamp) { return DateTime.Now; }
    }
}

/*
 * Writes first-run defaults only when the settings file held no options, and sets the currency
 * text from the cloud region on every load.
 */
using System;
using UnityEngine;

namespace Ivy
{
    public class SettingsMobile : Settings
    {

        protected override void Load()
        {
            base.Load();
            if (data.options.Count == 0)
            {
                Set("screensaverTime", 30);
                Set("screensaverEnabled", false);
                Set("keepScreenOn", true);
            }

            if (Cloud.region.Equals("ro")) Set("currency", "lei");
            else Set("currency", "лв");
        }
    }
}

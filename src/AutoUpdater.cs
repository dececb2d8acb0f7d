/*
 * Asks the cloud whether a newer or required version exists, and installs the update. Check races
 * the server reply against a timer; a shared flag lets only the first of the two reach the
 * callback, and answering stops the timer. Update downloads the region's setup file, writes it to
 * persistent storage, starts it on Windows NT and quits.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using UniRx;
using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// Asks the server for the last and the required version, and installs the update.
    /// </summary>
    public static class AutoUpdater
    {
        // Web drops a request it cancels without an answer, so the check gives up by itself.
        private const float checkTimeout = 15;

        /// <summary>
        /// Calls back once: (have update, is it required); (false, false) when it cannot tell.
        /// </summary>
        public static void Check(Action<bool, bool> callback)
        {
            bool answered = false;
            IDisposable timer = null;
            // The single exit for both the timer and the server reply, so the callback runs at
            // most once.
            Action<bool, bool> answer = (haveUpdate, isRequired) =>
            {
                if (answered)
                {
                    return;
                }
                answered = true;
                if (timer != null)
                {
                    timer.Dispose();
                }
                if (callback != null)
                {
                    callback(haveUpdate, isRequired);
                }
            };
            // If the timer wins, a late server reply is ignored by the answered flag.
            timer = Observable.Timer(TimeSpan.FromSeconds(checkTimeout)).Subscribe(_ => answer(false, false));

            Cloud.Request(new AutoUpdateRequest(Application.platform.ToString(), Application.version), (bool success, string result) =>
            {
                AutoUpdateResponse response = null;
                double version;
                try
                {
                    if (success)
                    {
                        response = JsonUtility.FromJson<AutoUpdateResponse>(result);
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.Log("[AutoUpdater.Check] " + e.Message);
                }
                // The version is parsed with a fixed culture so that "1.5" reads the same in every
                // locale; a version such as "1.2.3" does not parse and gives (false, false).
                if (response == null || !response.success ||
                    !double.TryParse(Application.version, NumberStyles.Float, CultureInfo.GetCultureInfo("en-US"), out version))
                {
                    answer(false, false);
                    return;
                }
                // Example: app 1.5, required 1.4, last 1.6 gives (true, false); required 1.6 gives
                // (true, true) even if last is lower.
                bool isRequired = response.requiredVersion > version;
                answer(isRequired || response.lastVersion > version, isRequired);
            });
        }

        /// <summary>
        /// Downloads the setup, starts it and quits.
        /// </summary>
        public static void Update()
        {
            string filename = "setup_" + Cloud.region + ".exe";
            Veil.ShowMessage("Downloading update...", 0, Veil.MessageBoxButtons.None);
            DownloadFile.Start(filename, "setup", (byte[] data) =>
            {
                // A failed or empty download leaves the app running.
                if (data == null || data.Length == 0)
                {
                    Veil.ShowMessage("Cannot download the update!");
                    return;
                }
                string path = Application.persistentDataPath + "/" + filename;
                try
                {
                    File.WriteAllBytes(path, data);
                    // On other platforms the setup is only written, and the app still quits.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError("[AutoUpdater.Update] " + e.Message);
                    Veil.ShowMessage("Cannot download the update!");
                    return;
                }
                Application.Quit();
            });
        }
    }

    [Serializable]
    public class AutoUpdateRequest : CloudRequest
    {
        public string os = "";
        public string ver = "";

        public AutoUpdateRequest(string os, string ver)
        {
            // The command name the server dispatches this request on.
            this.cmd = "autoUpdate";
            this.os = os;
            this.ver = ver;
        }
    }
}

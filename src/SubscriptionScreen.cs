using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Ivy
{
    /// <summary>
    /// The account's subscription: its state for the dashboard, the trial request, and the
    /// operator log that records who did what on this device.
    /// </summary>
    [Singleton]
    public class SubscriptionScreen : Screen
    {
        [Singleton]
        public Settings settings;
        [Singleton]
        public DeviceManager deviceManager;

        public TextMeshProUGUI labelInfo;

        public UnityEvent onSubAdded = new UnityEvent();

        protected System.Text.StringBuilder infoString = new System.Text.StringBuilder();

        private void OnEnable()
        {
            RefreshInfo();
        }

        protected void RefreshInfo()
        {
            if (labelInfo != null)
            {
                labelInfo.text = GetInfo().ToString();
            }
        }

        /// <summary>
        /// The expiry date of the subscription (red when there is none or it has passed) and the
        /// account's credit.
        /// </summary>
        public DashboardScreen.Info GetInfo()
        {
            DashboardScreen.Info info = new DashboardScreen.Info();

            info.title = Dictionary.Translate("Subscription");

            infoString.Clear();
            infoString.Append(Dictionary.Translate("Expires"));
            infoString.Append(": ");
            if (Cloud.sub == 0)
            {
                infoString.AppendLine("<pos=300><color=#FF0000>" + Dictionary.Translate("None") + "</color></pos>");
            }
            else if (Cloud.sub < TimeHelper.GetTimestamp(DateTime.Now))
            {
                infoString.AppendLine("<pos=300><color=#FF0000>" + TimeHelper.GetDateTime(Cloud.sub).ToString("dd-MM-yyyy") + "</color></pos>");
            }
            else
            {
                infoString.AppendLine("<pos=300>" + TimeHelper.GetDateTime(Cloud.sub).ToString("dd-MM-yyyy") + "</pos>");
            }
            infoString.Append(Dictionary.Translate("Credit"));
            infoString.Append(": ");
            infoString.AppendLine("<pos=300>" + Cloud.credits + " " + settings.GetString("currency", "") + "</pos>");

            info.text = infoString.ToString();

            return info;
        }

        public void OnTrialClick()
        {
            Veil.ShowMessage("Please wait...", 0f, Veil.MessageBoxButtons.None);
            Cloud.Request(new SubscriptionRequest(true), (bool success, string result) =>
            {
                if (!success)
                {
                    Veil.ShowMessage("Cannot connect to server!", 0f, Veil.MessageBoxButtons.OK);
                    return;
                }

                SubscriptionResponse response = JsonUtility.FromJson<SubscriptionResponse>(result);
                if (response != null && response.success)
                {
                    Cloud.sub = response.sub;
                    Cloud.expired = Cloud.sub == 0 || Cloud.sub < TimeHelper.GetTimestamp(DateTime.Now);
                    // Kept for the offline login.
                    deviceManager.data.sub = Cloud.sub;
                    deviceManager.Save();

                    Veil.ShowMessage(string.IsNullOrEmpty(response.msg) ? "Done!" : response.msg, 0f, Veil.MessageBoxButtons.OK);
                    onSubAdded.Invoke();
                }
                else
                {
                    Veil.ShowMessage(response != null ? response.msg : "Cannot connect to server!", 0f, Veil.MessageBoxButtons.OK);
                }
                RefreshInfo();
            });
        }

        /// <summary>
        /// A subscription is bought on the web site.
        /// </summary>
        public void OnBuyClick()
        {
            Application.OpenURL("https://www.pos-cloud.example/#plans");
        }

        /// <summary>
        /// Appends the action of the logged-in operator to today's operator log of this device and
        /// marks the file for upload. Without an operator or a session (after a logout), or in
        /// audit mode, nothing is logged.
        /// </summary>
        public void LogOperator(OperatorLogInfo.Action action, string data = "")
        {
            if (Cloud.op == null || string.IsNullOrEmpty(Cloud.token) || string.IsNullOrEmpty(Cloud.account) || Cloud.isAudit)
            {
                return;
            }

            DateTime now = DateTime.Now;
            string path = SyncLogs.GetPath(SyncLogs.GetOperatorLogName(now));

            OperatorLog log = null;
            if (File.Exists(path))
            {
                log = JSON.Load<OperatorLog>(path);
            }
            if (log == null)
            {
                log = new OperatorLog();
            }
            log.deviceId = Cloud.deviceId;
            log.items.Add(new OperatorLogInfo
            {
                time = TimeHelper.GetTimestamp(now),
                act = action,
                role = Cloud.op.role,
                id = Cloud.op.id,
                name = Cloud.op.name,
                data = data == null ? "" : data,
                sync = false
            });

            JSON.Save(path, log);
            SyncLogs.Meta.SetSync(path, false);
        }
    }
}

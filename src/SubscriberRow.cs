using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// Row of a dealer's subscriber: shows the name, the email and, once known from the server,
    /// the expiry of the subscriber's account; the editor saves the subscriber and adds months of
    /// subscription to that account, paid with the dealer's credit.
    /// </summary>
    public class SubscriberRow : RecordRow
    {
        public TextMeshProUGUI textName;
        public TextMeshProUGUI textSub;
        public TMP_InputField inputName;
        public TMP_InputField inputEmail;
        public TMP_InputField inputMonths;

        protected Subscriber subscriber;
        protected SubscriberScreen subscriberScreen;
        /// <summary>
        /// The expiry the server last reported per subscriber email, while the app runs.
        /// </summary>
        protected static Dictionary<string, long> expiries = new Dictionary<string, long>();

        // A month of subscription, in seconds (the unit of SubscriberRequest.subTime).
        protected const long monthSeconds = 30L * 24 * 60 * 60;

        public override void Init(DBRecord record)
        {
            base.Init(record);
            subscriberScreen = GetComponentInParent<SubscriberScreen>();
        }

        protected override void InitRecord()
        {
            // Edits go to a clone, so closing the editor throws them away.
            subscriber = DBRecord.Clone<Subscriber>(record);

            textName.text = string.Format("{0}\n{1}", subscriber.name, subscriber.email);
            long sub;
            expiries.TryGetValue(subscriber.email.ToLower(), out sub);
            textSub.text = sub > 0 ? TimeHelper.GetDateTime(sub).ToString("dd-MM-yyyy") : "";
        }

        protected override void FillFields()
        {
            inputName.text = subscriber.name;
            inputEmail.text = subscriber.email;
            inputMonths.text = "";

            Refresh();
        }

        public void OnNameChange()
        {
            subscriber.name = inputName.text;
        }

        public void OnEmailChange()
        {
            subscriber.email = inputEmail.text.Trim();
        }

        protected override void RefreshFields()
        {
            subscriberScreen.Validate();
        }

        public void OnSaveClick()
        {
            if (Cloud.isAudit)
            {
                Veil.ShowMessage("This action is not allowed in audit mode!", 0f, Veil.MessageBoxButtons.OK);
                return;
            }

            if (!subscriberScreen.Validate())
            {
                return;
            }

            int months = 0;
            int.TryParse(inputMonths.text, out months);

            // Read before the save gives the record an id.
            bool isNewRecord = string.IsNullOrEmpty(subscriber.id);
            Subscriber saved = record as Subscriber;
            if (!isNewRecord && saved.name.Equals(subscriber.name) && saved.email.Equals(subscriber.email))
            {
                AddMonths(months, false);
                return;
            }

            Veil.ShowMessage("Saving...");
            (DB.current as CloudDB).Save(subscriber, (bool success) =>
            {
                if (!success)
                {
                    Veil.ShowMessage("Cannot connect to server!", 2f, Veil.MessageBoxButtons.OK);
                    return;
                }

                DB.current.SetRecord<Subscriber>(subscriber);
                record = subscriber;
                AddMonths(months, isNewRecord);
            }, () =>
            {
                Veil.ShowMessage("Database changed, reloading...", 2f);
                subscriberScreen.Reset();
            });
        }

        /// <summary>
        /// Asks the server to add the months to the account with the subscriber's email. The
        /// answer carries the account's new expiry and the dealer's remaining credit.
        /// </summary>
        protected void AddMonths(int months, bool isNewRecord)
        {
            if (months <= 0)
            {
                Veil.Hide();
                Close(isNewRecord);
                return;
            }

            Veil.ShowMessage("Saving...");
            Cloud.Request(new SubscriberRequest(subscriber.email, months * monthSeconds), (bool success, string result) =>
            {
                SubscriberResponse response = null;
                if (success)
                {
                    response = JsonUtility.FromJson<SubscriberResponse>(result);
                }
                if (response == null)
                {
                    Veil.ShowMessage("Cannot connect to server!", 2f, Veil.MessageBoxButtons.OK);
                    return;
                }
                if (!response.success)
                {
                    Veil.ShowMessage(response.msg, 0f, Veil.MessageBoxButtons.OK);
                    return;
                }

                expiries[subscriber.email.ToLower()] = response.sub;
                Cloud.credits = response.credits;
                subscriberScreen.SetMonthsText();

                Veil.ShowMessage("Done!", 2f);
                Close(isNewRecord);
            });
        }

        protected void Close(bool isNewRecord)
        {
            CloseField();
            // A new subscriber gets its place in the list.
            if (isNewRecord)
            {
                subscriberScreen.Reset();
            }
        }
    }
}

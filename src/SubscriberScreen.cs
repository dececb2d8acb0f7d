/*
 * Lists Subscriber records in a library section. Awake sets the record type, each row is
 * initialised with its subscriber, and the search keeps records whose name or email contains the
 * filter text, ignoring case. On enable, the top bar title and the account credit line are set
 * after a 0.2 s delay.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;

namespace Ivy
{
    [Singleton]
    public class SubscriberScreen : LibrarySection
    {
        public TextMeshProUGUI textMonths;

        [Singleton]
        public TopBar topBar;
        [Singleton]
        public Settings settings;

        protected override void OnEnable()
        {
            // The title and credit are set 0.2 s after enabling rather than at once.
            Invoke(nameof(SetTitle), 0.2f);
            base.OnEnable();
        }

        protected void SetTitle()
        {
            topBar.title.text = "Subscribers".Translate();
            SetMonthsText();
        }

        public void SetMonthsText()
        {
            // The credit line shows the cloud credit balance followed by the configured currency.
            textMonths.text = string.Format("{0}: {1} {2}", "Credit".Translate(), Cloud.credits, settings.GetString("currency", ""));
        }

        protected override void Awake()
        {
            base.Awake();
            recordType = typeof(Subscriber);
        }

        protected override void OnRowAdded(GameObject go, DBRecord record)
        {
            go.GetComponent<SubscriberRow>().Init(record as Subscriber);
        }

        protected override bool FilterRecord(DBRecord record)
        {
            Subscriber subscriber = record as Subscriber;

            // An empty filter keeps every subscriber; otherwise, for example, "ann" matches the
            // name "Joanna".
            if (string.IsNullOrEmpty(filterText))
                return true;

            if (subscriber.name.ToLower().Contains(filterText.ToLower()))
                return true;

            if (subscriber.email.ToLower().Contains(filterText.ToLower()))
                return true;

            return false;
        }

        public void OnAddRecord()
        {
            Subscriber subscriber = new Subscriber();
            // A blank subscriber is passed to the base add flow.
            OnAddRecord(subscriber);
        }

        public void OnBackButtonClicked()
        {
            gameObject.SetActive(false);
        }
    }
}

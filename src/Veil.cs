using System;
using TMPro;
using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// The busy veil and the message box. The static methods work through the live instance.
    /// </summary>
    public class Veil : MonoBehaviour
    {
        public enum MessageBoxButtons { None, OK, Cancel, YesNo }

        #region Editor data
        public GameObject veil = null;
        public GameObject messageBox = null;
        public TMP_Text messageText = null;
        public GameObject okButton = null;
        public GameObject yesButton = null;
        public GameObject noButton = null;
        public GameObject cancelButton = null;
        #endregion

        static Veil instance;

        protected Action<bool> onSelect;

        void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// Shows the translated message in place of the one shown. With time &gt; 0 it hides itself
        /// after that many seconds. OK and Yes answer onSelect(true), No answers false, and Cancel
        /// answers true (the caller gets "canceled").
        /// </summary>
        public static void ShowMessage(string message, float time = 0, MessageBoxButtons buttons = MessageBoxButtons.OK, Action<bool> onSelect = null)
        {
            if (!Check(message))
            {
                return;
            }
            instance.CancelInvoke("HideNow");
            instance.onSelect = onSelect;
            SetActive(instance.veil, false);
            if (instance.messageText != null)
            {
                instance.messageText.text = Dictionary.Translate(message);
            }
            SetActive(instance.okButton, buttons == MessageBoxButtons.OK);
            SetActive(instance.yesButton, buttons == MessageBoxButtons.YesNo);
            SetActive(instance.noButton, buttons == MessageBoxButtons.YesNo);
            SetActive(instance.cancelButton, buttons == MessageBoxButtons.Cancel);
            SetActive(instance.messageBox, true);
            if (time > 0)
            {
                instance.Invoke("HideNow", time);
            }
        }

        /// <summary>
        /// Shows the busy veil until Hide.
        /// </summary>
        public static void Show()
        {
            if (!Check(null))
            {
                return;
            }
            instance.CancelInvoke("HideNow");
            instance.onSelect = null;
            SetActive(instance.messageBox, false);
            SetActive(instance.veil, true);
        }

        /// <summary>
        /// Hides the veil and the message box, after delay seconds if delay &gt; 0.
        /// </summary>
        public static void Hide(float delay = 0)
        {
            if (!Check(null))
            {
                return;
            }
            instance.CancelInvoke("HideNow");
            if (delay > 0)
            {
                instance.Invoke("HideNow", delay);
            }
            else
            {
                instance.HideNow();
            }
        }

        public void OnOK()
        {
            Select(true);
        }

        public void OnYes()
        {
            Select(true);
        }

        public void OnNo()
        {
            Select(false);
        }

        public void OnCancel()
        {
            Select(true);
        }

        protected void Select(bool answer)
        {
            // Hidden first, so the answer may show a new message.
            Action<bool> callback = onSelect;
            CancelInvoke("HideNow");
            HideNow();
            if (callback != null)
            {
                callback(answer);
            }
        }

        protected void HideNow()
        {
            onSelect = null;
            SetActive(veil, false);
            SetActive(messageBox, false);
        }

        static bool Check(string message)
        {
            if (instance == null)
            {
                Debug.LogError("Veil.instance is not found! " + message);
                return false;
            }
            return true;
        }

        static void SetActive(GameObject go, bool active)
        {
            if (go != null && go.activeSelf != active)
            {
                go.SetActive(active);
            }
        }
    }
}

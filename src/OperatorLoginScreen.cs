/*
 * Logs an operator in by a four-character PIN matched against the operator records of the current
 * database. A match on an active operator sets Cloud.op, raises onOperatorLoginSuccess and clears
 * the input. Three misses in a row lock the input for 30 seconds, and disabling the screen resets
 * the miss count.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Ivy {
    [Singleton]
	public class OperatorLoginScreen : Screen {
		#region Editor data
		public TMP_InputField pinInput = null;
		public TextMeshProUGUI errorText = null;
		#endregion

		#region Singleton
        [Singleton]
        public LoginScreen loginScreen = null;
        #endregion

        #region Events
        public UnityEvent onOperatorLoginSuccess = new UnityEvent();
        #endregion

        private int attempts = 0;

        private void Awake() {
            focusOnFirstInput = true;
        }

        private void OnEnable() {
			
        }

        public void OperatorLogin() {
            errorText.text = "";
            if(pinInput.text.Length != 4) {
                return;
            }
            if(Validate()) {
                foreach(Operator op in DB.current.GetRecords<Operator>()) {
                    // The text is compared as a number, so "0123" matches PIN 123.
                    if(op.pin == Math.GetInt(pinInput.text)) {
                        if(!op.active) {
                            errorText.text = "This operator is not active";
                            return;
                        }
                        Cloud.op = op;
                        onOperatorLoginSuccess.Invoke();
                        pinInput.text = "";
                        return;
                    }
                }
                attempts++;
                // The number shown is attempts left: 2, then 1, then 0 on the third miss, which
                // also resets the counter and sets the lock.
                errorText.text = Dictionary.Translate("Wrong operator access code!") + " " + (3 - attempts);
                if(attempts >= 3) {
                    attempts = 0;
                    pinInput.GetComponent<FieldValidationTimeLock>().lockUntil = DateTime.Now.AddSeconds(30);
                }
            }
        }

        public void CloseOperatorScreen() {
            Hide();
            loginScreen.Show();
        }

        public void OnDisable() {
            attempts = 0;
        }
    }
}

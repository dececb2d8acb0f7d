/*
 * Drives account login: it takes typed or remembered credentials, sends them through the login
 * component and routes the reply to a server redirect, an offline fallback, an error message or
 * success. On success it stores credentials, token, subscription, workplaces and audit key in the
 * device data, keeps or erases the remembered account file, and raises onLoginSuccess for
 * listeners. An audit key in the audit panel replaces username and password. The url, offline and
 * region fields of LoginResponse decide which path OnLoginComplete takes.
 */
using System;
using System.IO;
using UnityEngine;
using TMPro;
using Ivy;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Ivy {
    [Serializable]
    public class LoginResponse: CloudResponse {
        public string token = "";
        public List<DeviceManager.Workplace> devices = new List<DeviceManager.Workplace>();
        public bool offline = false;
        public long sub = 0;
        public long ad = 0;
        public int version = 0;
        public string region = "";
        public string auditKey = "";
        public double credits = 0f;
        public string url = "";
        public bool isDealer = false;
        public bool isDebug = false;
        public bool isAdmin = false;
        public bool isAudit = false;
    }

    [Singleton]
    public class LoginScreen : Screen {
        #region Editor data
        public TMP_InputField inputUsername = null;
        public TMP_InputField inputPassword = null;
        public TMP_InputField inputAuditKey = null;
        public GameObject panelAudit = null;
        public DictionaryItem textStatus = null;
        public Toggle toggleRemember = null;
        public TextMeshProUGUI textSignUpLink = null;
        public TextMeshProUGUI textVersion = null;
        #endregion
        #region Events
        public class LoginSuccessEvent : UnityEvent<LoginResponse> {
        }
        public LoginSuccessEvent onLoginSuccess = new LoginSuccessEvent();
        public UnityEvent onLoginShow = new UnityEvent();
        #endregion
        #region Singleton
        [Singleton]
        public LoginMobile login = null;
        [Singleton]
        public Settings settings = null;
        [Singleton]
        public SignUpScreen signUpScreen = null;
        [Singleton]
        public DeviceManager deviceManager = null;
        #endregion
        protected string lastError = "";
        void Awake() {
            // FillFields, which may start an automatic login, runs 0.1 seconds after Awake rather
            // than during it.
            Invoke("FillFields", 0.1f);
        }
        public void OnEnable() {
            onLoginShow.Invoke();
        }

        public override void Update() {
            base.Update();

            if(Input.GetKeyDown(KeyCode.Return)) {
                OnLoginButtonClick();
            }
        }

        public void OnLoginButtonClick() {
            lastError = "";
            textStatus.enabled = false;

            // A key in the visible audit panel takes priority: it goes out as the password with an
            // empty username and bypasses Validate and the username trim.
            if(panelAudit.activeSelf && !string.IsNullOrEmpty(inputAuditKey.text)) {
                Veil.ShowMessage("Connecting...", buttons: Veil.MessageBoxButtons.None);
                login.Login(new LoginRequest("", inputAuditKey.text, Cloud.deviceId, Application.platform.ToString(), Application.version), OnLoginComplete);
                return;
            }

            if(!Validate()) {
                return;
            }

            // Only space characters are trimmed, and the trimmed name is what later names the
            // account folder.
            inputUsername.text = inputUsername.text.Trim(' ');
            if(login != null) {
                Veil.ShowMessage("Connecting...", buttons: Veil.MessageBoxButtons.None);
                login.Login(new LoginRequest(inputUsername.text, inputPassword.text, Cloud.deviceId, Application.platform.ToString(), Application.version), OnLoginComplete);
            }
        }

        public void OnSignUpButtonClick() {
            signUpScreen.Show();
            Hide();
        }

        public void ShowAudit() {
            panelAudit.SetActive(true);
        }

        public void HideAudit() {
            panelAudit.SetActive(false);
            inputAuditKey.text = "";
        }

        private void OnLoginComplete(LoginResponse loginResponse) {
            // A non-empty url redirects: it becomes Cloud.url, is kept in PlayerPrefs under
            // serverUrl, and the same login is sent again to that server.
            if(!string.IsNullOrEmpty(loginResponse.url)) {
                Cloud.url = loginResponse.url;
                PlayerPrefs.SetString("serverUrl", Cloud.url);
                PlayerPrefs.Save();
                OnLoginButtonClick();
                return;
            }
            // Offline fallback: when the reply is flagged offline and this username has a device
            // file in its Base64-named folder, the cached device data is checked against the typed
            // input.
            if(loginResponse.offline && File.Exists(Application.persistentDataPath + "/" + Security.Base64EncodeString(inputUsername.text) + "/device")) {
                Cloud.account = Security.Base64EncodeString(inputUsername.text);
                deviceManager.Init();
                // Accepted only if the cached subscription is non-zero and not earlier than now,
                // and the stored username and password are non-empty and equal the typed ones
                // exactly.
                if(deviceManager.data.sub != 0 && deviceManager.data.sub >= TimeHelper.GetTimestamp(DateTime.Now) && !string.IsNullOrEmpty(deviceManager.data.username) && !string.IsNullOrEmpty(deviceManager.data.password) && inputUsername.text.Equals(deviceManager.data.username) && inputPassword.text.Equals(deviceManager.data.password)) {
                    // A success reply is rebuilt from the cache with version 0 and raised
                    // directly, skipping OnLoginSuccess, the region check, remember-me handling
                    // and Veil.Hide.
                    loginResponse.success = true;
                    loginResponse.token = deviceManager.data.token;
                    loginResponse.version = 0;
                    loginResponse.sub = deviceManager.data.sub;
                    loginResponse.devices = deviceManager.data.workplaces;
                    onLoginSuccess.Invoke(loginResponse);
                    return;
                }
            }
            Veil.Hide(0);
            if(!loginResponse.success) {
                Cloud.account = "";
                lastError = loginResponse.msg;
                OnLoginFailed();
            } else {
                // A successful login whose region differs from Cloud.region stops here with a
                // message; nothing is saved and no event is raised.
                if(!Cloud.region.Equals(loginResponse.region)) {
                    Veil.ShowMessage("This account is from different region!");
                    return;
                }
                OnLoginSuccess(loginResponse);
            }
        }

        protected void OnLoginFailed() {
            // The message is translated on each call, so OnLanguageChange can call this again to
            // show it in the new language.
            textStatus.parameters = new string[] {
                Dictionary.Translate(lastError)
            };
            textStatus.enabled = true;
        }

        protected void OnLoginSuccess(LoginResponse loginResponse) {
            // Set before deviceManager.Init, in the same order as the offline path; this Base64
            // name is the folder the offline check looks for.
            Cloud.account = Security.Base64EncodeString(inputUsername.text);
            deviceManager.Init();
            // These saved fields are exactly what OnLoginComplete compares against on a later
            // offline login.
            deviceManager.data.username = inputUsername.text;
            deviceManager.data.password = inputPassword.text;
            deviceManager.data.token = loginResponse.token;
            deviceManager.data.sub = loginResponse.sub;
            deviceManager.data.workplaces = loginResponse.devices;
            deviceManager.data.auditKey = loginResponse.auditKey;
            deviceManager.Save();

            if(toggleRemember.isOn) {
                settings.Set("rememberLogin", true);
                // Username and password are joined with a newline and encrypted; FillFields splits
                // on that newline and fills the fields only when exactly two parts come back.
                File.WriteAllText(Application.persistentDataPath + "/account", Security.Encrypt(inputUsername.text + "\n" + inputPassword.text));
            } else {
                settings.Set("rememberLogin", false);
                string filePath = Application.persistentDataPath + "/account";
                if(File.Exists(filePath)) {
                    File.Delete(filePath);
                }
                inputUsername.text = "";
                inputPassword.text = "";
            }
            inputAuditKey.text = "";
            textStatus.enabled = false;
            onLoginSuccess.Invoke(loginResponse);
        }

        public void FillFields() {
            if(!string.IsNullOrEmpty(Application.version)) {
                textVersion.text = Application.version;
            }
            // The toggle defaults to on but auto-login defaults to off, so on a first run the box
            // is ticked and no login starts.
            toggleRemember.isOn = settings.GetBool("rememberLogin", true);
            if(settings.GetBool("rememberLogin", false)) {
                string filePath = Application.persistentDataPath + "/account";
                if(File.Exists(filePath)) {
                    string[] data = Security.Decrypt(File.ReadAllText(filePath)).Split('\n');
                    if(data.Length == 2) {
                        inputUsername.text = data[0];
                        inputPassword.text = data[1];
                    }
                }
                // Login is attempted whenever remember-me is stored as on, even when the account
                // file is missing or malformed, using whatever the fields already hold.
                OnLoginButtonClick();
            }
        }

        public void OnLanguageChange() {
            if(lastError.Length > 0) {
                OnLoginFailed();
            }
        }
    }
}

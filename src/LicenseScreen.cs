/*
 * Takes a first-run user through the EULA and then the privacy policy before the login screen, and
 * skips both once the stored agreement version equals version. Each text is loaded from streaming
 * assets in the current language. When that file is missing or empty, the English file is used
 * instead. OK does nothing until the text has been scrolled to the end. Accepting the EULA opens
 * the privacy policy half a second later, and accepting that saves version to PlayerPrefs and
 * shows login.
 */
using System;
using System.Collections;
using System.IO;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.UI.ProceduralImage;

namespace Ivy
{
    [Singleton]
    public class LicenseScreen : Screen
    {
        [Singleton]
        public LoginScreen loginScreen;

        /// <summary>
        /// Setting this to any value other than the saved eulaVersion makes users accept both texts
        /// again.
        /// </summary>
        public int version;

        public enum AgreementType
        {
            EULA, PrivacyPolicy
        }

        AgreementType agreementType;

        public TextMeshProUGUI licenseTexts;
        public DictionaryItem title;

        public ProceduralImage buttonColor;

        bool hasRead;

        /// <summary>
        /// colors[0] marks the OK button before the text is read and colors[1] after.
        /// </summary>
        public Color[] colors;

        public VerticalLayoutGroup listLayout;

        public void OnScrollChange(Vector2 position)
        {
            // A y position at or below 0.01 counts as the end of the text. hasRead then stays true
            // until Show or EULA acceptance clears it.
            if (position.y <= 0.01f)
            {
                buttonColor.color = colors[1];
                hasRead = true;
            }
        }

        public void OnOkButtonClick()
        {
            if (!hasRead)
                return;

            Hide();
            if (agreementType == AgreementType.EULA)
            {
                Observable.Timer(TimeSpan.FromSeconds(0.5f)).Subscribe(_ => Show(AgreementType.PrivacyPolicy));
                // The flag is cleared so the privacy policy must also be scrolled through before
                // it can be accepted.
                hasRead = false;
                return;
            }

            Hide();
            PlayerPrefs.SetInt("eulaVersion", version);
            PlayerPrefs.Save();
            loginScreen.Show();
        }

        public void Show(AgreementType agreementType)
        {
            // This path is also reached for the privacy policy step, which still shows because
            // eulaVersion is only written after that text is accepted.
            if (PlayerPrefs.GetInt("eulaVersion", 0) == version)
            {
                Hide();
                loginScreen.Show();
                return;
            }

            Show();

            if (agreementType == AgreementType.EULA)
            {
                title.key = "EULA";

                LoadText("eula_" + Dictionary.Instance.currentLanguage + ".txt", (string text) =>
                {
                    if (string.IsNullOrEmpty(text))
                    {
                        LoadText("eula_en.txt", (string text2) =>
                        {
                            SetText(text2);
                        });
                    }
                    else
                    {
                        SetText(text);
                    }            
                });
            }
            else
            {
                title.key = "Privacy Policy";

                LoadText("privacy_" + Dictionary.Instance.currentLanguage + ".txt", (string text) =>
                {
                    if (string.IsNullOrEmpty(text))
                    {
                        LoadText("privacy_en.txt", (string text2) =>
                        {
                            SetText(text2);
                        });
                    }
                    else
                    {
                        SetText(text);
                    }
                    
                });
            }

            hasRead = false;
            this.agreementType = agreementType;
            buttonColor.color = colors[0];
        }

        protected void SetText(string text)
        {
            Hide();
            // The screen hides and reappears 0.1 s later, and the text is assigned right after
            // Show.
            Observable.Timer(TimeSpan.FromSeconds(0.1f)).Subscribe(_ =>
            {
                Show();
                licenseTexts.text = text;
            });
        }

        protected void OnLanguageChange()
        {
            Hide();
            Observable.Timer(TimeSpan.FromSeconds(0.1f)).Subscribe(_ =>
            {
                Show(agreementType);
            });
        }

        public void LoadText(string name, Action<string> callback)
        {
            var path = string.Format("{0}/{1}", Application.streamingAssetsPath, name);
            Debug.Log(path);

            // On some platforms, such as Android or WebGL, streamingAssetsPath is a URL that File
            // cannot read, so those paths are fetched with UnityWebRequest.
            if (path.Contains("://"))
            {
                StartCoroutine(LoadAsync(path, (string text) =>
                {
                    callback.Invoke(text);
                }));
            }
            else
            {
                if (!File.Exists(path))
                {
                    // A missing file yields "", which Show treats as the cue to load the English
                    // text.
                    callback.Invoke("");
                    return;
                }
                callback.Invoke(File.ReadAllText(path));
            }
        }

        private IEnumerator LoadAsync(string url, Action<string> callback)
        {
            yield return null;

            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();

            if (callback != null)
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    callback.Invoke(www.downloadHandler.text);
                }
                else
                {
                    // A request error also yields "", which leads to the same English fallback as
                    // a missing file.
                    callback.Invoke("");
                }
            }
            www.Dispose();
        }

        public void OnCloseButtonClick()
        {
            Application.Quit();
        }
    }
}

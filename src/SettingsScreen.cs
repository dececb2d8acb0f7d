/*
 * Drives the settings screen: each enable loads stored values into the controls, and each change
 * handler writes its control's value back through Settings and applies it where needed. Screen
 * saver changes reload the ScreenSaver singleton, the keep-screen-on toggle sets the device sleep
 * timeout, and the scale slider drives the canvas through ResolutionChangeSlider. In audit mode
 * the audit key, discount dropdown and screen saver controls are hidden. The audit key handler
 * asks the cloud for a new key and saves it on the device.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System;
using UniRx;

namespace Ivy
{
    [Singleton]
    public class SettingsScreen : Screen
    {
        /// <summary>
        /// Dropdown options come from these names in declaration order and the stored setting is
        /// the dropdown index, so reordering members changes what saved values mean.
        /// </summary>
        public enum DiscountPriority
        {
            Sale,
            Item,
            Highest,
            Sum,
            Multiply
        }

        //screensaver
        public InputToggle inputToggleScreenSaver;
        public Toggle toggleKeepScreenOnToggle;
        public Image blockerDiscount;
        public Toggle toggleKeepBluetoothOnToggle;
        public TextMeshProUGUI labelAuditKey;
        public TMP_Dropdown discountDropdown;
        public DiscountPriority discountType = DiscountPriority.Highest;
        public Slider sliderScreenScale;

        [Singleton] public Settings settings;
        [Singleton] public ScreenSaver screenSaver;
        [Singleton] public SalesScreen salesScreen;
        [Singleton] public DeviceManager deviceManager;

        private void Awake()
        {
        }

        private void OnEnable()
        {
            Init();
        }

        public void Init()
        {
            // The blocker covers the discount choice while the current sale has lines; clicking it
            // asks the user to finish open sales.
            blockerDiscount.gameObject.SetActive(salesScreen.currentSale != null && salesScreen.currentSale.data.Count > 0);
            sliderScreenScale.value = (float)settings.GetDouble("screenScale", 0.5f);
            // The slider value is restored first so the ResolutionChangeSlider applies the stored
            // scale to the canvas.
            sliderScreenScale.GetComponent<ResolutionChangeSlider>().Init();
            toggleKeepScreenOnToggle.isOn = settings.GetBool("keepScreenOn", false);
            toggleKeepBluetoothOnToggle.isOn = settings.GetBool("keepBluetoothOn", false);
            // Applies the stored keep-screen-on choice to the device sleep timeout each time the
            // screen opens.
            OnKeepScreenOnChange();

            if (Cloud.isAudit)
            {
                labelAuditKey.gameObject.SetActive(false);
                discountDropdown.gameObject.SetActive(false);
                inputToggleScreenSaver.gameObject.SetActive(false);
            }
            else
            {
                inputToggleScreenSaver.inputField.text = settings.GetString("screensaverTime", "");
                inputToggleScreenSaver.toggle.isOn = settings.GetBool("screensaverEnabled", false);

                // The audit key is only shown to a logged-in Manager; for everyone else the label
                // is hidden and emptied.
                if (Cloud.op == null || Cloud.op.role != Operator.Role.Manager)
                {
                    labelAuditKey.gameObject.SetActive(false);
                    labelAuditKey.text = "";
                }
                else
                {
                    labelAuditKey.gameObject.SetActive(true);
                    labelAuditKey.text = deviceManager.data.auditKey;
                }

                FillDropdown();
            }
        }

        public void OnScreenSaverChange()
        {
            int seconds = 20;
            // A failed parse sets seconds to 0, which the clamp raises to 20: "abc" becomes 20,
            // "45" stays 45.
            int.TryParse(inputToggleScreenSaver.inputField.text, out seconds);
            if (seconds <= 20) { seconds = 20; }
            // The field is rewritten with the cleaned value so the user sees what was saved.
            inputToggleScreenSaver.inputField.text = seconds.ToString();
            settings.Set("screensaverTime", seconds);
            settings.Set("screensaverEnabled", inputToggleScreenSaver.toggle.isOn);
            // ScreenSaver reads the new values back from settings.
            screenSaver.Init();
        }

        public void OnKeepScreenOnChange()
        {
            settings.Set("keepScreenOn", toggleKeepScreenOnToggle.isOn);
            UnityEngine.Screen.sleepTimeout = toggleKeepScreenOnToggle.isOn ? SleepTimeout.NeverSleep : SleepTimeout.SystemSetting;
        }

        public void OnKeepBluetoothOnChange()
        {
            settings.Set("keepBluetoothOn", toggleKeepBluetoothOnToggle.isOn);
        }

        public void OnScreenScaleChange()
        {
            // Saved as a double to match the GetDouble read in Init.
            settings.Set("screenScale", (double)sliderScreenScale.value);
        }

        public void OnDiscountDropdownChange()
        {
            settings.Set("discountType", discountDropdown.value);
        }

        public void OnDiscountBlockerClick()
        {
            Veil.ShowMessage(Dictionary.Translate("Please finish your open sales first"), 0, Veil.MessageBoxButtons.OK);
        }

        protected void OnLanguageChange()
        {
            // Rebuilds the options so the translated labels follow the new language.
            FillDropdown();
        }

        public void FillDropdown()
        {
            discountDropdown.ClearOptions();
            List<string> options = new List<string>();
            string[] names = Enum.GetNames(typeof(DiscountPriority));
            for (int i = 0; i < names.Length; ++i)
            {
                options.Add(Dictionary.Translate(names[i]));
            }
            discountDropdown.AddOptions(options);
            // The stored index is set after the options are added so it points at an existing
            // entry.
            discountDropdown.value = settings.GetInt("discountType", 0);
        }

        public void OnAuditKeyChange()
        {
            // On success with a non-empty key the label and device data are updated and saved; a
            // server refusal shows its message, and a failed request shows a connection error.
            AuditRequest request = new AuditRequest(deviceManager.data.auditKey);
            Cloud.Request(request, (success, response) =>
            {
                if (success)
                {
                    AuditResponse auditResponse = JsonUtility.FromJson<AuditResponse>(response);
                    if (auditResponse != null && auditResponse.success && !string.IsNullOrEmpty(auditResponse.key))
                    {
                        labelAuditKey.text = auditResponse.key;
                        deviceManager.data.auditKey = auditResponse.key;
                        deviceManager.Save();
                    }
                    else
                    {
                        if(auditResponse != null)
                            Veil.ShowMessage(auditResponse.msg, 0, Veil.MessageBoxButtons.OK);
                    }
                }
                else
                {
                    Veil.ShowMessage("Cannot connect to server!",4, Veil.MessageBoxButtons.OK);
                }
            });
        }
    }
}

/*
 * Drives the app's first and later starts from one data folder. A fresh folder gets a device_id
 * file and the license screen, which shows the licence agreement and then, on the same screen, the
 * privacy policy; each is accepted only after a scroll to the bottom. Login then appears and
 * eulaVersion 1 is stored, and restarting on that folder skips to login with the same device id.
 * Closing the agreement instead sets Player.quit.
 */
using System.IO;
using Ivy;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Ivy.Tests
{
    public class StartTests
    {
        static void Accept(LicenseScreen license, string expected)
        {
            Assert.Contains(expected, license.licenseTexts.text);
            license.OnOkButtonClick();
            Assert.True(license.gameObject.activeSelf, "OK works only after reading to the bottom");
            ScrollRect scroll = license.GetComponent<ScrollRect>();
            // Setting the top first makes the move to 0, the bottom, a real change of position
            // even if the view already sat there.
            scroll.verticalNormalizedPosition = 1;
            scroll.verticalNormalizedPosition = 0;
            license.OnOkButtonClick();
        }

        [Fact]
        public void FirstStartShowsTheAgreementsThenLoginAndTheNextStartGoesStraightToLogin()
        {
            string data = TestApp.NewDataFolder();
            TestApp.Start(data);
            LicenseScreen license = TestApp.Screen<LicenseScreen>();
            TestApp.RunUntil(() => license.licenseTexts.text.Length > 0);
            Assert.False(TestApp.Shown<LoginScreen>());
            Assert.True(File.Exists(Path.Combine(data, "device_id")));
            string deviceId = Cloud.deviceId;

            Accept(license, "END USER LICENCE AGREEMENT");
            // The screen swaps its text to the privacy policy and shows itself again.
            TestApp.RunUntil(() => license.licenseTexts.text.Contains("PRIVACY POLICY") && license.gameObject.activeSelf);
            Accept(license, "PRIVACY POLICY");
            Assert.True(TestApp.Shown<LoginScreen>());
            Assert.Equal(1, PlayerPrefs.GetInt("eulaVersion", 0));

            TestApp.Start(data);
            TestApp.RunUntil(() => TestApp.Shown<LoginScreen>());
            Assert.False(TestApp.Shown<LicenseScreen>());
            Assert.Equal(deviceId, Cloud.deviceId);
        }

        [Fact]
        public void DecliningTheAgreementQuitsTheApp()
        {
            TestApp.Start(TestApp.NewDataFolder());
            LicenseScreen license = TestApp.Screen<LicenseScreen>();
            TestApp.RunUntil(() => license.licenseTexts.text.Length > 0);

            license.OnCloseButtonClick();

            TestApp.RunUntil(() => Player.quit, 1);
        }
    }
}

extern alias server;
using System;
using System.Collections.Generic;
using System.Net.Http;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Server = server::Ivy.CloudServer.Server;

namespace Ivy.Tests
{
    // A test of the app against the cloud server stand-in, driven as a person drives the app.
    public abstract class AppTest : IDisposable
    {
        protected const string User = "shop";
        protected const string Password = "secret";
        protected static readonly string SeedPin = Server.SeedPin.ToString();
        protected readonly Server server = new Server();
        protected readonly string data = TestApp.NewDataFolder();
        protected GameObject app;

        protected AppTest()
        {
            server.Start(0, TestApp.NewDataFolder());
        }

        public void Dispose()
        {
            server.Stop();
        }

        protected static long Now(double days = 0)
        {
            return TimeHelper.GetTimestamp(DateTime.Now.AddDays(days));
        }

        protected static T Get<T>() where T : Component
        {
            return Scene.Get<T>();
        }

        protected static void RunUntil(Func<bool> condition, float seconds = 10)
        {
            TestApp.RunUntil(condition, seconds);
        }

        protected static void Wait(float seconds)
        {
            Player.RunUntil(() => false, seconds);
        }

        protected string Message()
        {
            Veil veil = app.GetComponentInChildren<Veil>(true);
            return veil.messageBox.activeInHierarchy ? veil.messageText.text : null;
        }

        /// <summary>Starts the app on this test's data folder, pointed at the server.</summary>
        protected void Start(string region = "bg")
        {
            // A restart comes a moment after the last action, as a person's does, so pending saves are written.
            if (app != null) Wait(1);
            app = TestApp.Start(data, server.Url, region);
            RunUntil(() => TestApp.Shown<LicenseScreen>() || TestApp.Shown<LoginScreen>());
        }

        /// <summary>Reads both agreements to the bottom and accepts them, as a person does.</summary>
        protected void AcceptAgreements()
        {
            LicenseScreen license = Get<LicenseScreen>();
            foreach (string title in new[] { "END USER", "PRIVACY" })
            {
                RunUntil(() => license.gameObject.activeSelf && license.licenseTexts.text.Contains(title));
                ScrollRect scroll = license.GetComponent<ScrollRect>();
                scroll.verticalNormalizedPosition = 1;
                scroll.verticalNormalizedPosition = 0;
                license.OnOkButtonClick();
            }
            RunUntil(() => TestApp.Shown<LoginScreen>());
            // The login screen fills its fields 0.1 s after it first wakes.
            Wait(0.2f);
        }

        protected void SignUp(string user = User, string password = Password, string confirm = Password)
        {
            Get<LoginScreen>().OnSignUpButtonClick();
            SignUpScreen signUp = Get<SignUpScreen>();
            signUp.inputUsername.text = user;
            signUp.inputPassword.text = password;
            signUp.inputPasswordConfirm.text = confirm;
            signUp.OnSignUpClick();
            RunUntil(() => Message() != "Signing up...");
        }

        protected void Login(string user = User, string password = Password)
        {
            LoginScreen login = Get<LoginScreen>();
            login.inputUsername.text = user;
            login.inputPassword.text = password;
            login.OnLoginButtonClick();
            RunUntil(() => Message() != "Connecting...");
        }

        /// <summary>A new paid account logged in, remembered, up to the operator's PIN (the licence check passed by the server's test call).</summary>
        protected void LoginPaid(string region = "bg")
        {
            Start(region);
            AcceptAgreements();
            SignUp();
            RunUntil(() => TestApp.Shown<LoginScreen>());
            server.SetPaid(User, Now(30));
            Get<LoginScreen>().toggleRemember.isOn = true;
            Login();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
        }

        protected void OperatorLogin(string pin)
        {
            OperatorLoginScreen screen = Get<OperatorLoginScreen>();
            screen.pinInput.text = pin;
            screen.OperatorLogin();
            Wait(0.1f);
        }

        /// <summary>From the dashboard: opens the fiscal printer screen, scans, connects the default printer, answers Yes to the lock and waits until its info is read.</summary>
        protected void ConnectPrinter()
        {
            Get<DashboardScreen>().ShowMenuScreen(Scene.Find("App/UI/MainMenu/menusParent/Fiscal printer").GetComponent<Menu>());
            FiscalPrinterScreen screen = Get<FiscalPrinterScreen>();
            RunUntil(() => screen.listDevices.GetRowCount() > 0);
            screen.Connect(screen.listDevices.GetRow(0).GetComponent<FiscalDeviceRow>());
            RunUntil(() => Message() == "Are you sure you want to lock your device to this fiscal printer?");
            app.GetComponentInChildren<Veil>(true).OnYes();
            // In "bg" the payment types a new printer lacks are set right after.
            RunUntil(() => !string.IsNullOrEmpty(Cloud.printerSerial) && Message() == null && screen.panelInfo.activeSelf
                && (Cloud.region == "ro" || Get<FiscalMobile>().printer?.info.paymentsSynced == true));
        }

        /// <summary>What another device of the account sends: a request straight to the server, with its own login.</summary>
        protected string OtherDevice(CloudRequest request)
        {
            if (otherToken == null)
            {
                var login = new LoginRequest(User, Password, "other-device", "Android", "1.0");
                otherToken = JsonUtility.FromJson<LoginResponse>(Post(login)).token;
            }
            request.token = otherToken;
            return Post(request);
        }

        string otherToken;

        string Post(CloudRequest request)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "data", Security.Encrypt(JsonUtility.ToJson(request), Server.RequestKey) } });
            using (var client = new HttpClient())
                return Security.Decrypt(client.PostAsync(server.Url, form).Result.Content.ReadAsStringAsync().Result, "");
        }
    }
}

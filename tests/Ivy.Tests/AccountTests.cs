/*
 * Runs the account flow end to end against the server that AppTest starts. Each test drives
 * screens by filling fields and calling their click handlers, then waits with RunUntil for the
 * screen or message that the server's answer leads to. Between steps the server's state is changed
 * with SetPaid, SetDealer, SetAd, Stop and Start to steer the app into paid, unpaid, dealer or
 * offline paths. Start reuses the test's data folder, so what the app stored locally, such as a
 * remembered login or a cached licence, carries into the next start. Sign-up needs the agreements
 * accepted first and ends on the login screen.
 */
using System.IO;
using Ivy;
using UnityEngine;
using Xunit;

namespace Ivy.Tests
{
    // Sign up, log in, the licence check, offline login, the operator's PIN, audit and sync.
    public class AccountTests : AppTest
    {
        [Fact]
        public void SignUpRefusesEmptyAndMismatchedFieldsAndATakenName()
        {
            Start();
            AcceptAgreements();
            SignUpScreen signUp = Get<SignUpScreen>();

            // An empty password fills the error text of the password field's validation. A
            // mismatched confirmation fills the confirm field's error instead, and neither leaves
            // the sign-up screen.
            SignUp(User, "");
            Assert.NotEmpty(signUp.inputPassword.GetComponent<FieldValidation>().errorText.text);
            SignUp(User, Password, "other");
            Assert.NotEmpty(signUp.inputPasswordConfirm.GetComponent<FieldValidation>().errorText.text);
            Assert.True(TestApp.Shown<SignUpScreen>());

            // The default arguments are User and Password, so this first complete sign-up succeeds
            // and hands the name on to the login screen.
            SignUp();
            Assert.Equal("Sign Up Successful", Message());
            RunUntil(() => TestApp.Shown<LoginScreen>());
            Assert.Equal(User, Get<LoginScreen>().inputUsername.text);

            // The same name a second time is refused by the server, because the account now exists
            // there.
            SignUp();
            Assert.Equal("User already exists", Message());
        }

        [Fact]
        public void LoginRefusesAWrongPasswordAndAnUnpaidAccountAndRemembersAPaidOne()
        {
            Start();
            AcceptAgreements();
            SignUp();
            RunUntil(() => TestApp.Shown<LoginScreen>());
            LoginScreen login = Get<LoginScreen>();
            // Remember login is on until the user turns it off.
            Assert.True(login.toggleRemember.isOn);

            // A wrong password shows in the status line on the login screen, not in the message
            // box.
            Login(User, "wrong");
            Assert.True(login.textStatus.enabled);
            Assert.Equal("Wrong username or password", login.textStatus.GetComponent<TMPro.TMP_Text>().text);

            // The password is right, but the account has no paid licence yet. After OK the app
            // stays on login and Cloud.token is empty, so no session is kept.
            Login();
            Assert.StartsWith("You need Pro license", Message());
            app.GetComponentInChildren<Veil>(true).OnOK();
            Assert.True(TestApp.Shown<LoginScreen>());
            Assert.Equal("", Cloud.token);

            // Now(30) makes the licence paid until 30 days from now, so this login gets past the
            // licence check to the PIN screen.
            server.SetPaid(User, Now(30));
            login.toggleRemember.isOn = true;
            Login();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());

            // A restart on the same data folder reaches the PIN screen with no login typed,
            // because the last login was remembered.
            Start();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
        }

        [Fact]
        public void AnExpiredDealerSeesTheAdBeforeThePin()
        {
            Start();
            AcceptAgreements();
            SignUp();
            RunUntil(() => TestApp.Shown<LoginScreen>());
            // The 4x4 texture lets the test recognise the shown ad by its sprite width. The ad is
            // set for "bg", the region Start uses by default.
            server.SetDealer(User, 5);
            var image = new Texture2D(4, 4);
            server.SetAd("bg", image.EncodeToPNG(), Now());

            Login();

            ManagerMobile manager = Get<ManagerMobile>();
            // The ad is shown when the parent of imageAd turns active. The PIN screen appears only
            // after HideDaisyAd.
            RunUntil(() => manager.imageAd.transform.parent.gameObject.activeSelf);
            Assert.Equal(4, manager.imageAd.sprite.texture.width);
            Assert.False(TestApp.Shown<OperatorLoginScreen>());
            manager.HideDaisyAd();
            Assert.True(TestApp.Shown<OperatorLoginScreen>());
        }

        [Fact]
        public void OfflineLoginWorksOnlyWhileTheCachedLicenceIsValid()
        {
            LoginPaid();
            // With the server gone, the restart can only use what the app cached. The wait is 30 s
            // instead of the default 10.
            server.Stop();
            Start();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>(), 30);
            Assert.True(Cloud.offline);

            // The server comes back on a fresh data folder that holds no account, so the
            // remembered login fails and the status line shows; the account is then made again.
            server.Start(server.Port, TestApp.NewDataFolder());
            Start();
            RunUntil(() => Get<LoginScreen>().textStatus.enabled);
            SignUp();
            RunUntil(() => TestApp.Shown<LoginScreen>());
            // Now(-1) makes the licence paid only until yesterday, so this login is refused.
            server.SetPaid(User, Now(-1));
            Login();
            Assert.StartsWith("You need Pro license", Message());
            // Offline again, with the last licence seen by the app expired, the restart stays on
            // login.
            server.Stop();
            Start();
            RunUntil(() => Get<LoginScreen>().textStatus.enabled, 30);
            Assert.False(TestApp.Shown<OperatorLoginScreen>());
        }

        [Fact]
        public void OperatorPinOpensTheDashboardAndThreeWrongOnesLockTheField()
        {
            LoginPaid();
            OperatorLoginScreen screen = Get<OperatorLoginScreen>();

            OperatorLogin("1234");
            Assert.StartsWith("Wrong operator access code!", screen.errorText.text);
            // After three wrong codes the field is locked, so even the seed PIN is refused and
            // Cloud.op stays null.
            OperatorLogin("1235");
            OperatorLogin("1236");
            OperatorLogin(SeedPin);
            Assert.True(TestApp.Shown<OperatorLoginScreen>());
            Assert.Null(Cloud.op);

            // After a restart the seed PIN works again and logs in the seeded operator, op0.
            Start();
            RunUntil(() => TestApp.Shown<OperatorLoginScreen>());
            OperatorLogin(SeedPin);
            Assert.True(TestApp.Shown<DashboardScreen>());
            Assert.Equal("op0", Cloud.op.id);
        }

        [Fact]
        public void TheAuditKeyFromSettingsLogsInWithoutAPinAndWritesAreRefused()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            SettingsScreen settings = Get<SettingsScreen>();
            settings.Show();
            // Each OnAuditKeyChange replaces the key. The label is awaited until it is filled,
            // then until it differs, so first is the older key and key the current one.
            settings.OnAuditKeyChange();
            RunUntil(() => settings.labelAuditKey.text != "");
            string first = settings.labelAuditKey.text;
            settings.OnAuditKeyChange();
            RunUntil(() => settings.labelAuditKey.text != first);
            string key = settings.labelAuditKey.text;
            Cloud.manager.Logout();

            LoginScreen login = Get<LoginScreen>();
            login.ShowAudit();
            // The replaced key is refused: the status line shows and nothing opens.
            login.inputAuditKey.text = first;
            login.OnLoginButtonClick();
            RunUntil(() => login.textStatus.enabled);
            login.inputAuditKey.text = key;
            login.OnLoginButtonClick();
            // The current key logs in without a PIN, and the top bar showing marks that the app is
            // in.
            RunUntil(() => Get<TopBar>().gameObject.activeSelf);

            Assert.True(Cloud.isAudit);
            Assert.False(TestApp.Shown<OperatorLoginScreen>());
            // Assert.False on a bool? fails on null too. The save must therefore have called back
            // at once with false, not stayed unanswered.
            bool? saved = null;
            ((CloudDB)DB.current).Save(new Item { name = "Tea" }, ok => saved = ok);
            Assert.False(saved);
            Assert.Equal("This action is not allowed in audit mode!", Message());
        }

        [Fact]
        public void ThePingReloadsWhatAnotherDeviceSavedAndLogoutReturnsToLogin()
        {
            LoginPaid();
            OperatorLogin(SeedPin);
            var item = new Item { id = "other1", name = "Tea" };

            // OtherDevice posts the record straight to the server under a second login, so the app
            // learns of it only from the server.
            Assert.Contains("\"success\":true", OtherDevice(new SaveRequest(JsonUtility.ToJson(item), typeof(Item).ToString())));

            // Nothing in the app is touched here. The record arrives through the app's own
            // periodic reload, which is allowed up to 130 s.
            RunUntil(() => DB.current.GetRecord<Item>("other1") != null, 130);
            Get<MainMenu>().Show();
            Scene.Find("App/UI/MainMenu/panel/buttonsParent/Logout").GetComponent<MenuButton>().OnClick();
            Assert.True(TestApp.Shown<LoginScreen>());
            Assert.False(TestApp.Shown<DashboardScreen>());
        }
    }
}

/*
 * Handles the sign-up form: after validation it trims spaces from the username, sends a sign-up
 * request for the current region and shows a waiting message. On a successful reply it turns on
 * remembered login, copies the credentials into the login screen, clears this form, hides the
 * sign-up link, and shows the login screen two seconds after hiding itself. A failed reply shows
 * the server's message.
 */
using System;
using TMPro;
using UniRx;
using UnityEngine;

namespace Ivy
{
    [Singleton]
    public class SignUpScreen : Screen
    {
        public TMP_InputField inputUsername;
        public TMP_InputField inputPassword;
        public TMP_InputField inputPasswordConfirm;
        [Singleton] public SignUp signUp;
        [Singleton] public LoginScreen loginScreen;
        [Singleton] public Settings settings;
        [Singleton] public DeviceManager deviceManager;

        public void OnSignUpClick()
        {
            if (!Validate()) { return; }
            // Only space characters are trimmed, and the trimmed name is the one sent and later
            // copied to the login screen.
            inputUsername.text = inputUsername.text.Trim(' ');
            SignUpRequest request = new SignUpRequest(Cloud.region, inputUsername.text, inputPassword.text);
            Veil.ShowMessage("Signing up...", 0, Veil.MessageBoxButtons.None);
            signUp.Send(request, OnSignUpSuccess);
        }

        public void OnSignUpSuccess(CloudResponse response)
        {
            if (response.success)
            {
                Veil.ShowMessage("Sign Up Successful", 10, Veil.MessageBoxButtons.OK);
                // Remembered login is switched on so the copied credentials can be kept after
                // login.
                settings.Set("rememberLogin", true);
                loginScreen.inputUsername.text = inputUsername.text;
                loginScreen.inputPassword.text = inputPassword.text;
                inputUsername.text = "";
                inputPassword.text = "";
                inputPasswordConfirm.text = "";

                loginScreen.textSignUpLink.gameObject.SetActive(false);

                Hide();
                // The login screen appears through a UniRx timer two seconds after this screen
                // hides.
                Observable.Timer(TimeSpan.FromSeconds(2))
                .Subscribe(_ => 
                {
                    loginScreen.Show();
                });
            }
            else
            {
                // The reply's own message is shown for a failed sign-up.
                Veil.ShowMessage(response.msg, 4, Veil.MessageBoxButtons.OK);
            }
        }

        public void HideScreen()
        {
            Hide();
            loginScreen.Show();
        }
    }

}

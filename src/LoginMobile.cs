/*
 * Sends a login request to the cloud and turns the reply into a LoginResponse for the caller. When
 * the request fails, it retries once against a fixed fallback server. LoginRequest carries the
 * credentials and device details, with cmd set to "login".
 */
using System;
using UnityEngine;

namespace Ivy
{
    [Singleton]
    public class LoginMobile : MonoBehaviour, ILogin
    {
        public void Login(LoginRequest loginRequest, Action<LoginResponse> onComplete)
        {
            Cloud.Request(loginRequest, (bool success, string result) =>
            {
                // When a saved server URL exists and differs from the current one, a failed
                // request retries once at a set address; a retry only happens while Cloud.url
                // differs from both the stored URL and that address.
                if(!success && !string.IsNullOrEmpty(PlayerPrefs.GetString("serverUrl", "")))
                {
                    if (!Cloud.url.Equals(PlayerPrefs.GetString("serverUrl", "")) && !Cloud.url.Equals("https://server.example/server.php"))
                    {
                        Cloud.url = "https://server.example/server.php";
                        // The retry passes on the same callback, so onComplete is called once, by
                        // whichever attempt does not retry.
                        Login(loginRequest, onComplete);
                        return;
                    }
                }


                if (onComplete != null)
                {
                    LoginResponse loginResponse = null;
                    if (!success)
                    {
                        // A request that did not go through is reported with its error text as msg
                        // and offline set to true. A reply the server did answer never has offline
                        // set this way.
                        loginResponse = new LoginResponse
                        {
                            success = false,
                            msg = result,
                            offline = true
                        };
                    }
                    else
                    {
                        loginResponse = JsonUtility.FromJson<LoginResponse>(result);
                        // Success is judged by the presence of a token, not by a flag in the JSON.
                        // A reply without a token counts as failed even though the request itself
                        // went through.
                        loginResponse.success = !string.IsNullOrEmpty(loginResponse.token);
                    }
                    onComplete(loginResponse);
                }               
            });
        }
    }

    [Serializable]
    public class LoginRequest : CloudRequest
    {
        public string username = "";
        public string password = "";
        public string deviceId = "";
        public string os = "";
        public string ver = "";

        public LoginRequest(string username, string password, string deviceId, string os, string ver)
        {
            this.cmd = "login";
            this.username = username;
            this.password = password;
            this.deviceId = deviceId;
            this.os = os;
            this.ver = ver;
        }
    }
}

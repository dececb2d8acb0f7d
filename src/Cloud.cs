/*
 * Sends every server call through one static entry point. A CloudRequest or subclass gets the
 * stored session token, is turned into JSON, encrypted and posted as the single "data" form field,
 * and the reply comes back to the caller as text. Static fields hold session state shared across
 * screens: token, subscription, role flags, region and the offline flag. Each decrypted reply is
 * first read as the base CloudResponse, so an "Access denied" failure logs out through the
 * registered manager before the caller sees the text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Ivy;

namespace Ivy {
    public class Cloud {
        private const string publicKey = "<PUBLIC_KEY>";
        public static string url = "https://www.pos-cloud.example/server.php";
        public static string deviceId = "";
        public static string token = "";
        public static long sub = 0;
        public static double credits = 0f;
        public static bool expired = false;
        public static Operator op = null;
        public static string account = "";
        public static bool offline = false;
        public static string printerSerial = "";
        public static string region = "";

        public static bool isDealer = false;
        public static bool isDebug = false;
        public static bool isAdmin = false;
        public static bool isAudit = false;
        public static int devicesCount = 1;

        public static ManagerMobile manager = null;

        public static void Request(CloudRequest cloudRequest, Action<bool, string> onComplete) {
            // The token is attached only once one has been stored, so requests made before that
            // keep the empty default.
            if(!string.IsNullOrEmpty(token)) {
                cloudRequest.token = token;
            }
            Web.Request request = new Web.Request() {
                url = url,
                parameters = new Dictionary<string, string>() {
                    { "data", Security.Encrypt(JsonUtility.ToJson(cloudRequest), publicKey) }
                }
            };
            request.OnComplete = (success, text, data) => {
                if(!success) {
                    // The warning shows only on the change into offline mode; later failures stay
                    // silent until something sets offline back to false.
                    if(!offline) {
                        offline = true;
                        Veil.ShowMessage("Cannot connect to server!");
                    }
                    if(onComplete != null) {
                        onComplete.Invoke(false, text);
                    }
                    return;
                }

                try {
                    // Setup downloads keep the raw response bytes on the request and skip
                    // decryption, so their callback receives the text unchanged.
                    if(cloudRequest.cmd.Equals("download") && (cloudRequest as DownloadFileRequest).fileType.StartsWith("setup")) {
                        cloudRequest.data = data;
                    } else {
                        if(text.Length > 0) {
                            text = Security.Decrypt(text, "");
                           
                            // The base-type parse serves only the access check; callers get the
                            // decrypted text and parse their own subtype from it.
                            CloudResponse response = JsonUtility.FromJson<CloudResponse>(text);
                            if(response != null && !response.success && response.msg.Equals("Access denied")) {
                                manager.Logout();
                            }
                        }
                    }
                } catch(Exception e) {
                    Debug.Log(e.Message);
                }
                if(onComplete != null) {
                    onComplete.Invoke(success, text);
                }
            };
            Web.SendRequest(request);
        }
    }

    [Serializable]
    public class CloudRequest {
        public string cmd = "";
        public string token = "";
        /// <summary>
        /// NonSerialized keeps the file bytes out of the JSON payload.
        /// </summary>
        [NonSerialized] public byte[] data;//attached file
    }

    [Serializable]
    public class CloudResponse {
        public bool success = false;
        public string msg = "";
    }
}

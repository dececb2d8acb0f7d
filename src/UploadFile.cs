/*
 * Uploads bytes to the cloud: they are base64-encoded into an UploadFileRequest with cmd upload,
 * and the callback gets the response's success flag, or false when the request fails or its text
 * does not parse.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Ivy {
    public class UploadFile {
        public static void Start(string filename, string fileType, byte[] data, System.Action<bool> callback) {
            string base64data = Security.Base64Encode(data);

            UploadFileRequest request = new UploadFileRequest(filename, fileType, base64data);
            Cloud.Request(request, delegate(bool success, string result){
                CloudResponse response = null;

                if(success) {
                    try {
                        // A parse exception is swallowed so the callback still runs, with false.
                        response = JsonUtility.FromJson<CloudResponse>(result);
                    } catch(System.Exception) {
                    }
                }

                if(response != null) {
                    if(callback != null) callback(response.success);
                } else {
                    if(callback != null) callback(false);
                }
            });
        }
    }


    /// <summary>
    /// Request body for the upload command; data holds the file as base64 text.
    /// </summary>
    public class UploadFileRequest : CloudRequest {
        public string filename = "";
        public string fileType = "";
        public string data = "";

        public UploadFileRequest(string filename, string fileType, string data) {
            this.filename = filename;
            this.fileType = fileType;
            this.data = data;
            this.cmd = "upload";
        }
    }
}

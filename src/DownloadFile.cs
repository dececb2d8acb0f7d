/*
 * Gets a file's bytes for Cloud.account and passes them to a callback, reading a cached copy from
 * persistent storage when one exists and otherwise asking the cloud with a download request.
 * Downloaded bytes arrive as base64 in the response's data field, are decoded, written to the
 * cache folder and then returned. SetImage builds on Start to show the result as a sprite.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;

namespace Ivy {
    public class DownloadFile {
        /// <summary>
        /// Each branch calls callback once and returns: with the bytes, or with null on an empty
        /// filename, a failed request, a null response or empty data.
        /// </summary>
        public static void Start(string filename, string fileType, System.Action<byte[]> callback) {
            if(string.IsNullOrEmpty(filename)) {
                if(callback != null) callback(null);
                return;
            }

            string folder;

            // Example: filename logo.png of type image is cached at persistentDataPath, then the
            // account, then images/logo.png.
            if(fileType.Equals("image")) {
                folder = Application.persistentDataPath + "/" + Cloud.account + "/images";
            } else if(fileType.StartsWith("setup") || fileType.Equals("ads")) {
                folder = Application.persistentDataPath ?? "";
            } else {
                folder = Application.persistentDataPath + "/" + Cloud.account;
            }
            string path = folder + "/" + filename;

            // Setup and ads types skip the cache and are fetched every time, though ads downloads
            // are still written to the storage root.
            if(!fileType.StartsWith("setup") && !fileType.Equals("ads") && File.Exists(path)) {
                byte[] data = File.ReadAllBytes(path);
                if(callback != null) callback(data);
                return;
            }

            DownloadFileRequest request = new DownloadFileRequest(filename, fileType);
            Cloud.Request(request, delegate(bool success, string result) {
                DownloadFileResponse response = null;

                if(success) {
                    // Setup types get request.data instead of the parsed response, and nothing is
                    // written to disk for them.
                    if(fileType.StartsWith("setup")) {
                        if(callback != null) callback(request.data);
                        return;
                    } else {
                        response = JsonUtility.FromJson<DownloadFileResponse>(result);
                        if(response != null) {
                            if(!string.IsNullOrEmpty(response.data)) {
                                byte[] buffer = Security.Base64Decode(response.data);
                                // The folder is created on first download so WriteAllBytes does
                                // not fail on a missing directory.
                                if(!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                                File.WriteAllBytes(path, buffer);
                                if(callback != null) callback(buffer);
                            } else {
                                if(callback != null) callback(null);
                            }
                            return;
                        }
                    }
                }

                if(callback != null) callback(null);

            });
        }

        public static void SetImage(string filename, Image image) {
            DownloadFile.Start(filename, "image", delegate(byte[] data) {
                if(image != null) {
                    // The 4x4 size is only a starting size; LoadImage resizes the texture to the
                    // decoded image.
                    Texture2D texture = new Texture2D(4, 4);
                    if(data != null && texture.LoadImage(data)) {
                        // Pivot at the centre and 100 pixels per unit; preserveAspect keeps
                        // non-square images undistorted.
                        image.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f, 100);
                        image.preserveAspect = true;
                        image.color = Color.white;
                    } else {
                        // A failed load destroys the unused texture and hides the image by making
                        // it clear.
                        Object.Destroy(texture);
                        image.sprite = null;
                        image.color = Color.clear;
                    }
                }
            });
        }
    }
}

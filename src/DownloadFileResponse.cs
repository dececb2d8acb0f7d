/*
 * Reply to the download command; data holds the file as base64, decoded by DownloadFile.Start.
 */
namespace Ivy {
    public class DownloadFileResponse : CloudResponse {
        public string data = "";
    }
}

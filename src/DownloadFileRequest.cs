/*
 * Request for the cloud download command, carrying file name and type; DownloadFile.Start builds
 * one and sends it through Cloud.Request.
 */
namespace Ivy {
    public class DownloadFileRequest : CloudRequest {
        public string filename = "";
        public string fileType = "";

        public DownloadFileRequest(string filename, string fileType) {
            this.filename = filename;
            this.fileType = fileType;
            this.cmd = "download";
        }
    }
}

/*
 * Request for the syncLog command, sending a log name, a device id and optional data text, which
 * defaults to empty.
 */
using System;

namespace Ivy {
    [Serializable]
    public class SyncLogsRequest : CloudRequest {
        public string name = "";
        public string data = "";
        public string deviceId = "";

        public SyncLogsRequest(string name, string deviceId, string data = "") {
            cmd = "syncLog";
            this.name = name;
            this.deviceId = deviceId;
            this.data = data;
        }
    }
}

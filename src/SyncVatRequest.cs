/*
 * Request for the syncVat command, sending its data as a single text field.
 */
using System;

namespace Ivy {
    [Serializable]
    public class SyncVatRequest : CloudRequest {
        public string data = "";

        public SyncVatRequest(string data) {
            cmd = "syncVat";
            this.data = data;
        }
    }
}

using System;

namespace Ivy {
    [Serializable]
    public class SyncSaleStatusRequest : CloudRequest {
        public string name = "";
        public string data = "";

        /// <summary>
        /// A cloud request with cmd "syncSaleStatus": the printer's text about a receipt, under the
        /// receipt's document number (or "docNo-log" for the command log of a sale).
        /// </summary>
        public SyncSaleStatusRequest(string name, string data) {
            cmd = "syncSaleStatus";
            this.name = name;
            this.data = data;
        }
    }
}

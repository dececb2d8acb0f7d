/*
 * Cloud request with the command "workplace", carrying a workplace's id and name plus
 * printerSerial and printerEik as JSON fields.
 */
using System;
using UnityEngine;

namespace Ivy {
    [Serializable]
    public class WorkplaceRequest : CloudRequest
    {
        public string id = "";
        public string name = "";
        public string printerSerial = "";
        public string printerEik = "";
        /// <summary>
        /// The arguments come in a different order from the fields: name, serial, eik, then id.
        /// </summary>
        public WorkplaceRequest(string name, string printerSerial, string printerEik, string id) : base()
        {
            cmd = "workplace";
            this.id = id;
            this.name = name;
            this.printerSerial = printerSerial;
            this.printerEik = printerEik;
        }
    }
}

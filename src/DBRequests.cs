/*
 * Request and response shapes for the cloud record commands, serialized with JsonUtility so that
 * their public fields become the JSON handed to Cloud.Request. Each request constructor sets cmd
 * to its command name: save and delete carry a record's JSON and its type name, and ping carries
 * the device id.
 */
using System;
using UnityEngine;

namespace Ivy
{
    [Serializable]
    public class DBLoadRequest: CloudRequest
    {

        public DBLoadRequest() : base()
        {
            cmd = "load";
        }
    }

    [Serializable]
    public class DBLoadResponse : CloudResponse
    {
        /// <summary>
        /// Compressed payload, unpacked by Archive.Decompress in CloudDB.Load.
        /// </summary>
        public string data = "";
    }

    [Serializable]
    public class SaveRequest : CloudRequest
    {
        public string dataType = "";
        public string data = "";
        public SaveRequest(string data, string dataType) : base () {
            cmd = "save";
            this.data = data;
            this.dataType = dataType;
        }
    }

    [Serializable]
    public class DBDeleteRequest : CloudRequest
    {
        public string dataType = "";
        public string data = "";
        public DBDeleteRequest(string data, string dataType) : base()
        {
            cmd = "delete";
            this.data = data;
            this.dataType = dataType;
        }
    }

    [Serializable]
    public class PingRequest : CloudRequest
    {
        public string id = "";

        public PingRequest(string deviceId) : base()
        {
            cmd = "ping";
            id = deviceId;
        }
    }

    

}

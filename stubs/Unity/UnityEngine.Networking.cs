// Stand-in (compile surface, to be filled)
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace UnityEngine.Networking
{
    public class UnityWebRequest : System.IDisposable
    {
        public static UnityWebRequest Get(string uri) { throw null; }
        public static UnityWebRequest Post(string uri, WWWForm formData) { throw null; }
        public int timeout { get; set; }
        public string error { get; }
        public DownloadHandler downloadHandler { get; set; }
        public UnityWebRequestAsyncOperation SendWebRequest() { throw null; }
        public void Dispose() { }
    }
    public class UnityWebRequestAsyncOperation : AsyncOperation { }
    public class DownloadHandler : System.IDisposable
    {
        public string text { get; }
        public byte[] data { get; }
        public void Dispose() { }
    }
}

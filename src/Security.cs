// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public static class Security
    {
        public static string Encrypt(string text, string key = null) { return text; }
        public static string Decrypt(string text, string key = null) { return text; }
        public static string GetMD5(string text) { return text; }
        public static string Base64Encode(byte[] data) { return null; }
        public static byte[] Base64Decode(string data) { return null; }
        public static string Base64EncodeString(string text) { return text; }
        public static string Base64DecodeString(string data) { return data; }
    }
}

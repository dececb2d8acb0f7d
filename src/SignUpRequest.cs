/*
 * Request for the createUser command, carrying region, username and password as JSON fields beside
 * the inherited cmd and token.
 */
using System;
using UnityEngine;

namespace Ivy {
    [Serializable]
    public class SignUpRequest : CloudRequest {
        public string region = "";
        public string username = "";
        public string password = "";

        public SignUpRequest(string region, string username, string password) {
            this.cmd = "createUser";
            this.region = region;
            this.username = username;
            this.password = password;
        }
    }
}

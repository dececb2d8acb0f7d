/*
 * Builds the "audit" command with action "set" and the previous key, and AuditResponse carries
 * back a key.
 */
namespace Ivy {
    public class AuditRequest : CloudRequest {
        public string action = "";
        public string lastKey = "";

        public AuditRequest(string lastKey) {
            this.cmd = "audit";
            this.action = "set";
            this.lastKey = lastKey;
        }
    }

    public class AuditResponse : CloudResponse {
        public string key = "";
    }
}

/*
 * Request for the cloud subscriber command, carrying an email address and a subTime value.
 */
namespace Ivy {
    public class SubscriberRequest : CloudRequest {
        public string email = "";
        public long subTime;

        public SubscriberRequest(string email, long subTime) {
            cmd = "subscriber";
            this.email = email;
            this.subTime = subTime;
        }
    }
}

/*
 * Request for the addSubscription command, either with a trial flag alone or for a purchase with
 * its id, receipt and app id.
 */
namespace Ivy {
    public class SubscriptionRequest : CloudRequest {
        public bool trial;
        public string purchaseId = "";
        public string receipt = "";
        public string appId = "";
        public bool reset;

        public SubscriptionRequest(bool trial) {
            cmd = "addSubscription";
            this.trial = trial;
        }

        /// <summary>
        /// Chains to the trial constructor with false, so cmd is set and trial is off for
        /// purchases.
        /// </summary>
        public SubscriptionRequest(string purchaseId, string receipt, string appId) : this(false) {
            this.purchaseId = purchaseId;
            this.receipt = receipt;
            this.appId = appId;
        }
    }
}

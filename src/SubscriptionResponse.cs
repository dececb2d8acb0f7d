/*
 * Reply to the addSubscription command, holding a single sub value.
 */
namespace Ivy {
    public class SubscriptionResponse : CloudResponse {
        public long sub;
    }
}

/*
 * Reply fields for the subscriber command: whether the subscriber exists, plus sub and credits
 * values.
 */
namespace Ivy {
    public class SubscriberResponse : CloudResponse {
        public bool exists;
        public long sub;
        public double credits;
    }
}

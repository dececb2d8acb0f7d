/*
 * Server reply that adds two version numbers, lastVersion and requiredVersion.
 */
namespace Ivy {
    public class AutoUpdateResponse : CloudResponse {
        public double lastVersion = 0;
        public double requiredVersion = 0;
    }
}

/*
 * Reply listing workplace devices, starting as an empty list rather than null.
 */
using System.Collections.Generic;

namespace Ivy {
    public class WorkplaceResponse : CloudResponse {
        public List<DeviceManager.Workplace> devices = new List<DeviceManager.Workplace>();
    }
}

/*
 * Reply to the syncLog command, carrying its data as text.
 */
using System;

namespace Ivy {
    [Serializable]
    public class SyncLogsResponse : CloudResponse {
        public string data = "";
    }
}

/*
 * Serializable row recording an operator action with its time, operator id and name, and extra
 * data.
 */
using System;

namespace Ivy {
	[Serializable]
	public class OperatorStatsRow {
        public DateTime date;
        public string id = "";
        public string name = "";
        public string action = "";
        public string data = "";

        public OperatorStatsRow() {
        }
	}
}

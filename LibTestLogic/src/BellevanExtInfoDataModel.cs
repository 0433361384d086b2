/*
 * Holds three text fields, all plain auto-properties with no logic.
 */
using System;

namespace MelviRix.Test.Logic
{
	public class BellevanExtInfoDataModel
	{
		public String TesterEmployeeID { get; set; }
		public String StopCond { get; set; }
		public String InstrumentSetup { get; set; }
	}
}

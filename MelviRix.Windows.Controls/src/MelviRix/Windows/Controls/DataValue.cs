/*
 * Holds one numeric reading with its status code, a flag for showing that status, and a decimal
 * position.
 */
using System;

namespace MelviRix.Windows.Controls
{
	public struct DataValue
	{
		public double value;
		public UInt16 status;
		public bool showStatus;
		public int deciPos;
	};
}

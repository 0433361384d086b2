/*
 * Callback returning a file's data count, interval and time span.
 */
using System;

namespace MelviRix.Monitor
{
	public delegate bool LoadDataFileInfoDelegate(string filePath, out int dataNum, out double interval, out DateTime startTime, out DateTime endTime);
}

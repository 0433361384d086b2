using System;
using System.Threading;

namespace MelviRix.Data.Provider
{
	/// <summary>
	/// Runs an action while holding a named mutex for a data file, so that a writer and the
	/// readers of the same file take turns.
	/// </summary>
	public static class FileMutexExecutor
	{
		/// <param name="name">file name (without folder) the mutex stands for</param>
		public static void MutexExec(string name, Action action)
		{
			using (Mutex mutex = new Mutex(false, "MelviRix.DataFile." + name))
			{
				bool owned = false;
				try
				{
					try
					{
						owned = mutex.WaitOne();
					}
					catch (AbandonedMutexException)
					{
						owned = true;
					}
					action();
				}
				finally
				{
					if (owned)
					{
						mutex.ReleaseMutex();
					}
				}
			}
		}
	}
}

/*
 * Callback returning success, a local path and a follow-up Action.
 */
using System;

namespace MelviRix.Monitor
{
	public delegate bool DownloadAsyncFileHandler(object sender, string virtualPath, out string localFilePath, Action<string> postAction);
}

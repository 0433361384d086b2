/*
 * Callback mapping a virtual path to a local path, reporting success.
 */
namespace MelviRix.Monitor
{
	public delegate bool DownloadFileHandler(object sender, string virtualPath, out string localFilePath);
}

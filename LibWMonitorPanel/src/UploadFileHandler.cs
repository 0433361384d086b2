/*
 * Callback taking a virtual path and a local file path, returning success.
 */
namespace MelviRix.Monitor
{
	public delegate bool UploadFileHandler(object sender, string virtualPath, string localFilePath);
}

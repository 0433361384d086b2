using MelviRix.Log;
using System;
using System.IO;

namespace MelviRix.FileService
{
    /// <summary>
    /// Whole-file transfers between a local file and a file under the server's data folder, in
    /// blocks through FileServiceExecutor.
    /// </summary>
    public static class FileServiceHelper
    {
        public const int BlockSize = 1024 * 1024;

        /// <summary>
        /// Sends the local file to virtualPath, replacing what is there
        /// </summary>
        public static FileErrorCode UploadFile(string localFilePath, string virtualPath)
        {
            try
            {
                using (FileStream stream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return FileServiceExecutor.Execute(client =>
                    {
                        byte[] buffer = new byte[BlockSize];
                        long offset = 0;
                        int read;
                        do
                        {
                            read = stream.Read(buffer, 0, BlockSize);
                            byte[] data = new byte[read];
                            Array.Copy(buffer, data, read);
                            client.WriteFileBlock(virtualPath, offset, data);
                            offset += read;
                        } while (read == BlockSize && client.LastErrorCode == FileErrorCode.Success);
                    });
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                return GetErrorCode(ex);
            }
        }

        /// <summary>
        /// Fetches virtualPath into the local file; on failure no local file is left
        /// </summary>
        public static FileErrorCode DownloadFile(string virtualPath, string localFilePath)
        {
            FileErrorCode result;
            try
            {
                using (FileStream stream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write))
                {
                    result = FileServiceExecutor.Execute(client =>
                    {
                        byte[] data;
                        do
                        {
                            // An empty block may come across as null.
                            if (client.ReadFileBlock(virtualPath, stream.Position, BlockSize, out data) == FileErrorCode.Success && data != null)
                            {
                                stream.Write(data, 0, data.Length);
                            }
                        } while (client.LastErrorCode == FileErrorCode.Success && data != null && data.Length == BlockSize);
                    });
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                result = GetErrorCode(ex);
            }

            if (result != FileErrorCode.Success && File.Exists(localFilePath))
            {
                File.Delete(localFilePath);
            }
            return result;
        }

        /// <summary>
        /// The code of a file operation's exception: a missing file or a bad path is InvalidPath,
        /// a file in use FileOccupyOrLocked, any other IO fault FileDiskOption.
        /// </summary>
        public static FileErrorCode GetErrorCode(Exception ex)
        {
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is ArgumentException
                || ex is NotSupportedException || ex is PathTooLongException)
            {
                return FileErrorCode.InvalidPath;
            }
            // ERROR_SHARING_VIOLATION (32), ERROR_LOCK_VIOLATION (33)
            int win32 = ex.HResult & 0xFFFF;
            if (ex is IOException && (win32 == 32 || win32 == 33))
            {
                return FileErrorCode.FileOccupyOrLocked;
            }
            return FileErrorCode.FileDiskOption;
        }
    }
}

/*
 * Wraps the IFileService channel so that each operation's FileErrorCode is both returned and kept
 * in LastErrorCode. FileServiceExecutor reads that property after a batch of calls to learn how
 * the last one ended.
 */
using System;
using System.ServiceModel;

namespace MelviRix.FileService
{
    /// <summary>
    /// Forwards to the file service channel (client endpoint configuration "FileService") and
    /// stores every result in LastErrorCode.
    /// </summary>
    public class FileServiceClient : ClientBase<IFileService>, IDisposable
    {
        public FileServiceClient(string uri)
            : base("FileService", uri)
        {
            // Starts at NoError, so a client on which no call has run reports success.
            LastErrorCode = FileErrorCode.NoError;
        }

        /// <summary>
        /// Overwritten by each call, so it reflects only the most recent operation.
        /// </summary>
        public FileErrorCode LastErrorCode { get; private set; }

        /// <summary>
        /// Whether relativePath/fileName exists on the server; false when the call fails
        /// </summary>
        public bool IsFileExist(string relativePath, string fileName)
        {
            bool exist;
            LastErrorCode = Channel.IsFileExist(relativePath, fileName, out exist);
            return exist;
        }

        public FileErrorCode DeleteFile(string virtualPath)
        {
            LastErrorCode = Channel.DeleteFile(virtualPath);
            return LastErrorCode;
        }

        public FileErrorCode WriteFileBlock(string virtualPath, long offset, byte[] data)
        {
            LastErrorCode = Channel.WriteFileBlock(virtualPath, offset, data);
            return LastErrorCode;
        }

        public FileErrorCode ReadFileBlock(string virtualPath, long offset, int count, out byte[] data)
        {
            LastErrorCode = Channel.ReadFileBlock(virtualPath, offset, count, out data);
            return LastErrorCode;
        }

        public void Dispose()
        {
            // Abort drops the channel without the close exchange and leaves it Closed, so the
            // Close that follows has nothing further to do.
            if (State != CommunicationState.Closed)
            {
                Abort();
            }
            Close();
        }
    }
}

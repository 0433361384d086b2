using System.ServiceModel;

namespace MelviRix.FileService
{
    /// <summary>
    /// Files under the server's data folder, each named by its path relative to that folder
    /// ("\" or "/" separated). Files go across in blocks.
    /// </summary>
    [ServiceContract]
    public interface IFileService
    {
        [OperationContract]
        FileErrorCode IsFileExist(string relativePath, string fileName, out bool exist);

        [OperationContract]
        FileErrorCode DeleteFile(string virtualPath);

        /// <summary>
        /// Writes data at offset; offset 0 makes the file new (and its folders)
        /// </summary>
        [OperationContract]
        FileErrorCode WriteFileBlock(string virtualPath, long offset, byte[] data);

        /// <summary>
        /// Up to count bytes from offset; fewer at the end of the file
        /// </summary>
        [OperationContract]
        FileErrorCode ReadFileBlock(string virtualPath, long offset, int count, out byte[] data);
    }
}

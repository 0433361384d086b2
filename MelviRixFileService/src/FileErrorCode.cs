namespace MelviRix.FileService
{
    /// <summary>
    /// The result of a file service call. Success and NoError are the same value; a missing file
    /// or a path outside the server's data folder is InvalidPath.
    /// </summary>
    public enum FileErrorCode
    {
        Success = 0,
        NoError = Success,
        FileExist,
        FileOccupyOrLocked,
        FileDiskOption,
        InvalidPath,
        /// <summary>
        /// The service did not answer or the link failed
        /// </summary>
        CommunicationError,
    }
}

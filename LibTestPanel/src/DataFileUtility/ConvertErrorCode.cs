/*
 * Result codes for data-file conversion; None (0) means success.
 */
namespace DataFileUtility
{
    public enum ConvertErrorCode
    {
        None = 0,
        OpenFileFailed = 1,
        SaveFileFailed = 2,
        ConvertPartialChannel = 3,
    }
}

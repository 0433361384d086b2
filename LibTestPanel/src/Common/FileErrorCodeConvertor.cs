/*
 * Maps a file-service error code onto the message error code with the same meaning through a
 * single switch, so results from the file service can be reported as message codes. Any code
 * without its own case falls back to FAIL.
 */
namespace MelviRix.Test.Panel.Common
{
    using MelviRix.FileService;
    using Message = MelviRix.Message;

    public static class FileErrorCodeConvertor
    {
        /// <summary>
        /// convert file error code to message error code
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static Message.ErrorCode ConvertErrorCode(FileErrorCode code)
        {
            // Starts as FAIL so the method returns a failure whenever no case assigns a more
            // specific value.
            Message.ErrorCode result = Message.ErrorCode.FAIL;
            switch (code)
            {
                case FileErrorCode.Success:
                    {
                        result = Message.ErrorCode.Success;
                    }
                    break;
                //文件已存在
                case FileErrorCode.FileExist:
                    {
                        result = Message.ErrorCode.ERROR_FILE_EXISTS;
                    }
                    break;
                //文件被占用或者锁住了
                case FileErrorCode.FileOccupyOrLocked:
                    {
                        result = Message.ErrorCode.ERROR_FILE_OCCUPY_OR_LOCKED;
                    }
                    break;
                //文件磁盘操作错误
                case FileErrorCode.FileDiskOption:
                    {
                        result = Message.ErrorCode.ERROR_FILE_DISK_OPTION;
                    }
                    break;
                //路径有误
                case FileErrorCode.InvalidPath:
                    {
                        result = Message.ErrorCode.ERROR_INVALID_FILE_PATH;
                    }
                    break;
                // Catches every FileErrorCode value not listed above, including integer values
                // cast to FileErrorCode that name no member; all of them map to the generic FAIL
                // instead of throwing.
                default:
                    result = Message.ErrorCode.FAIL;
                    break;
            }

            return result;
        }
    }
}

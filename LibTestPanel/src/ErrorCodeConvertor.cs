/*
 * Maps picture panel error values to message error codes for virtual data files; INCONSISTENT and
 * POINTS_LESS_THAN_TWO both map to the same time range inconsistent code.
 */
using System;

using Message = MelviRix.Message;
using MelviRix.Monitor;

namespace MelviRix.Test.Panel
{
    public class ErrorCodeConvertor
    {
        /// <summary>
        /// エラーコードのコンバート
        /// </summary>
        /// <param name="panelError"></param>
        /// <returns></returns>
        public static Message.ErrorCode Convert(PicturePanelError panelError)
        {
            Message.ErrorCode errorCode = Message.ErrorCode.CommonSuccess;
            switch (panelError)
            {
                case PicturePanelError.FILE_NOT_FOUND_ERR:
                    errorCode = Message.ErrorCode.TestRunVirtualDataFileNotFound;
                    break;
                case PicturePanelError.DATA_EMPTY_ERR:
                    errorCode = Message.ErrorCode.TestRunVirtualDataFileEmpty;
                    break;
                case PicturePanelError.DATA_INVALID:
                    errorCode = Message.ErrorCode.TestRunVirtualDataFileInvalid;
                    break;
                case PicturePanelError.INCONSISTENT:
                    errorCode = Message.ErrorCode.TestRunVirtualDataTimeRangeInconsistent;
                    break;
                case PicturePanelError.POINTS_LESS_THAN_TWO:
                    errorCode = Message.ErrorCode.TestRunVirtualDataTimeRangeInconsistent;
                    break;
                // Any value not listed above maps to CommonSuccess, so a caller sees it as no
                // error.
                default:
                    errorCode = Message.ErrorCode.CommonSuccess;
                    break;
            }
            return errorCode;
        }
    }
}

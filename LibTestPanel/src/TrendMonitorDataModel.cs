using MelviRix.Monitor;

namespace MelviRix.Test.Panel
{
    public static class TrendMonitorDataModel
    {
        /// <summary>
        /// Number of data between two cursors, both included.
        /// </summary>
        public static long CalcCursorDataNum(long cursorA, long cursorB)
        {
            return CursorHelper.CalcCursorDataNum(cursorA, cursorB);
        }
    }
}

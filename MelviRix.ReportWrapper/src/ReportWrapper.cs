/*
 * Declares P/Invoke bindings to the native Report.dll and a few managed helpers around them.
 * RTOpen returns an IntPtr report handle, which the outline, region, replace, merge, update, save
 * and close functions take as their first argument. RTInitialize and RTSetLogCallback take no
 * handle. The two public RTGetOutlineTree and RTGetOptionRegionList overloads give the caller a
 * handle-based call that returns a string. Each of them allocates a fixed byte buffer, lets the
 * native side fill it, and decodes the result as UTF-8 JSON.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace MelviRix.ReportWrapper
{
    public static class ReportWrapper
    {
        /// <summary>
        /// The numeric values 0 to 4 are what the native side passes into the log callback, so the
        /// member order must not change.
        /// </summary>
        public enum LogLevel
        {
            Debug = 0,
            Info,
            Warning,
            Error,
            Fatal
        };

        /// <summary>
        /// StdCall with Unicode makes the native side call back with a UTF-16 string pointer, which
        /// the runtime turns into logInfo.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]

        public delegate void ReportLogCallback(LogLevel level, String logInfo);

        /// <summary>
        /// Nothing in this class stores the delegate, so the caller must keep it referenced.
        /// Otherwise the garbage collector can reclaim it while native code still holds the
        /// function pointer.
        /// </summary>
        [DllImport("Report.dll")]
        public static extern bool RTSetLogCallback(ReportLogCallback callback);

        //--------------------------------------------------
        // 7.4.3	验证数据源有效
        //--------------------------------------------------
        [DllImport("Report.dll")]
        public static extern bool RTUsable(byte[] productData, int dataSize, byte[] serialNoData, int serialNoSize);

        //--------------------------------------------------
        // 7.4.1	初始化
        //--------------------------------------------------
        [DllImport("Report.dll")]
        public static extern bool RTInitialize(bool bDisplayExceptionInfo = false, bool bDisplayWord = false);

        //--------------------------------------------------
        // 7.4.2	反初始化
        //--------------------------------------------------
        [DllImport("Report.dll")]
        public static extern bool RTFinialize();

        //--------------------------------------------------
        // 7.4.4	设置基准数据文件
        //--------------------------------------------------
        [DllImport("Report.dll", CharSet = CharSet.Unicode)]
        public static extern bool RTSetRefDataFile(String pctszRefDataFile);

        //--------------------------------------------------
        // 7.4.5	设置数据文件
        //--------------------------------------------------
        [DllImport("Report.dll", CharSet = CharSet.Unicode)]
        public static extern bool RTSetDataFile(String pctszDataFile);

        //--------------------------------------------------
        // 7.4.6	打开模板文件
        //--------------------------------------------------
        [DllImport("Report.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr RTOpen(String pctszTemplateFile, String pctszDataPathPrefix, String pctszResPath);


        //--------------------------------------------------
        //--------------------------------------------------
        // 内部调用，用户请使用RTGetOutlineTree()替代.
        //--------------------------------------------------
        [DllImport("Report.dll")]
        private static extern bool RTGetOutlineTree(IntPtr hReport, Byte[] jsonBuffer, int bufLen);
        /// <summary>
        /// Allocates a 1 MiB buffer (1024 * 1024 = 1,048,576 bytes) and passes its length so the
        /// native side knows how much it may write. It then decodes the buffer into the JSON
        /// outline string.
        /// </summary>
        public static bool RTGetOutlineTree(IntPtr hReport, out string jsonOutlineTree)
        {
            // An out parameter must be assigned on every path, so a native failure or a decode
            // exception leaves the caller with an empty string rather than null.
            jsonOutlineTree = "";
            int bufLen = 1024 * 1024;
            byte[] bytes = new byte[bufLen];
            // Overload resolution picks the private extern here because the second argument is a
            // byte array, not an out string.
            bool bRet = RTGetOutlineTree(hReport, bytes, bufLen);
            if (bRet)
            {
                try
                {
                    // The whole buffer is decoded, and the unused tail of zero bytes becomes '\0'
                    // characters. For example, 20 bytes of JSON would yield 20 characters plus
                    // 1,048,556 '\0' characters, and TrimEnd strips those.
                    jsonOutlineTree = System.Text.Encoding.UTF8.GetString(bytes).TrimEnd('\0');
                }
                catch(Exception exp)
                {
                }
            }
            // Returns the native result even if decoding threw, so true can come back with an
            // empty string.
            return bRet;
        }


        //--------------------------------------------------
        // 7.4.8	过滤大纲
        //--------------------------------------------------
        [DllImport("Report.dll", CharSet = CharSet.Unicode)]
        public static extern bool RTSetFilterOutlineTree(IntPtr hReport, String jsonOutlineTree);


        //--------------------------------------------------
        //--------------------------------------------------
        // 内部调用，用户请使用RTGetOptionRegionList()替代.
        //--------------------------------------------------
        [DllImport("Report.dll")]
        private static extern bool RTGetOptionRegionList(IntPtr hReport, Byte[] jsonBuffer, int bufLen);
        /// <summary>
        /// Follows the same pattern as RTGetOutlineTree but with a 100 KiB buffer (1024 * 100 =
        /// 102,400 bytes) for the JSON array of option regions.
        /// </summary>
        public static bool RTGetOptionRegionList(IntPtr hReport, out string jsonOptionRegionArray)
        {
            // Initialised first so the out parameter is still an empty string when the native call
            // fails.
            jsonOptionRegionArray = "";
            int bufLen = 1024 * 100;
            byte[] bytes = new byte[bufLen];
            bool bRet = RTGetOptionRegionList(hReport, bytes, bufLen);
            if (bRet)
            {
                try
                {
                    // The trailing zero bytes of the buffer decode to '\0' characters, and
                    // trimming them leaves only the JSON text the native side wrote.
                    jsonOptionRegionArray = System.Text.Encoding.UTF8.GetString(bytes).TrimEnd('\0');
                }
                catch (Exception exp)
                {
                }
            }

            // The native success flag is passed through unchanged, whether or not decoding
            // succeeded.
            return bRet;
        }
        
        

        //--------------------------------------------------
        // 7.4.10	单一文档条件剪切
        //--------------------------------------------------
        [DllImport("Report.dll")]
        public static extern bool RTReplace(IntPtr hReport, bool bUsePlainText = false);
        

        //--------------------------------------------------
        // 7.4.11	合并文档内容
        //--------------------------------------------------
        [DllImport("Report.dll")]
        public static extern bool RTMerge(IntPtr hReport1, IntPtr hReport2, bool bUseNewSection = false, bool bUsePageBreak = false);

        //--------------------------------------------------
        // 7.4.12	合并文档内容
        //--------------------------------------------------
        [DllImport("Report.dll", CharSet = CharSet.Unicode)]
        public static extern bool RTMergeByPath(IntPtr hReport1, String pctszNextDocFileName, bool bUseNewSection = false, bool bUsePageBreak = false);


        //--------------------------------------------------
        // 7.4.14	更新域
        //--------------------------------------------------
        [DllImport("Report.dll")]
        public static extern bool RTUpdateFields(IntPtr hReport);

        //--------------------------------------------------
        // 7.4.15	更新目录
        //--------------------------------------------------
        [DllImport("Report.dll")]
        public static extern bool RTUpdateTableOfContents(IntPtr hReport);

        //--------------------------------------------------
        // 7.4.16	去除水印
        //--------------------------------------------------
        [DllImport("Report.dll")]
        public static extern bool RTRemoveWatermarks(IntPtr hReport);


        //--------------------------------------------------
        // 7.4.17	保存文档
        //--------------------------------------------------
        [DllImport("Report.dll")]
        public static extern bool RTSave(IntPtr hReport);


        //--------------------------------------------------
        // 7.4.18	另存为PDF
        //--------------------------------------------------
        [DllImport("Report.dll", CharSet = CharSet.Unicode)]
        public static extern bool RTSaveAsPdf(IntPtr hReport, String pctszFileName);

        //--------------------------------------------------
        // 7.4.19	另存为Word
        //--------------------------------------------------
        [DllImport("Report.dll", CharSet = CharSet.Unicode)]
        public static extern bool RTSaveAsDoc(IntPtr hReport, String pctszFileName);


        //--------------------------------------------------
        // 7.4.20	关闭报告
        //--------------------------------------------------
        [DllImport("Report.dll")]
        public static extern bool RTClose(IntPtr hReport);

    }
}

using System;

namespace MelviRix.Test.Base
{
    public class BenchTerminalSetting
    {
        #region fields
        public Int64 ID { get; set; }
        public Int64 BenchID { get; set; }

        /// <summary>
        /// 端子所在的通道ID (ODD PF)
        /// </summary>
        public Int64 ChID { get; set; }

        /// <summary>
        /// 端子编号 (MV01, MV02, MV03, MV04)
        /// </summary>
        public String TerminalNo { get; set; }

        /// <summary>
        /// 端子別名 (terminalName)
        /// </summary>
        public String TerminalName { get; set; }

        /// <summary>
        /// 端子所在的通道 (链接回来的，非存储数据库用)
        /// </summary>
        public DeviceChannelSetting Channel { get; set; }
        #endregion

        /// <summary>
        /// All three IDs default to -1 and Channel to null, so the linked channel must be assigned
        /// after construction.
        /// </summary>
        public BenchTerminalSetting()
        {
            ID = (-1);
            BenchID = (-1);
            ChID = (-1);

            TerminalNo = "01";
            TerminalName = "terminal01";
            Channel = null;
        }
    }
}

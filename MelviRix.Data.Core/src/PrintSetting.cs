/*
 * Print options as settable properties, with constructor defaults for all data of the current
 * group on a single page.
 */
using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// プリント時の設定を保持するクラス
    /// </summary>
    public class PrintSetting
    {
        public PrintSetting()
        {
            PageType = PrintPageType.SinglePage;
            // Start and End take the widest DateTime span.
            Start = DateTime.MinValue;
            End = DateTime.MaxValue;
            // GridTime is in seconds: 60 * 60 is 3600, one hour.
            GridTime = 60 * 60;
            RangeType = PrintRangeType.AllData;
            GroupType = PrintGroupType.CurrentGroup;
            // -1 has every bit of the long set, so every group bit is on.
            GroupMask = -1;
        }

        /// <summary>印刷ページ種別</summary>
        public PrintPageType PageType { get; set; }
        /// <summary>開始日時</summary>
        public DateTime Start { get; set; }
        /// <summary>終了日時</summary>
        public DateTime End { get; set; }
        /// <summary>グリッド線間隔時間（秒）</summary>
        public double GridTime { get; set; }
        /// <summary>印刷データ範囲</summary>
        public PrintRangeType RangeType { get; set; }
        /// <summary>印刷グループ種別</summary>
        public PrintGroupType GroupType { get; set; }
        /// <summary>グループのビット表現情報。マルチページ時に有効</summary>
        public long GroupMask { get; set; }
    }
}

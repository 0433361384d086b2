namespace MelviRix.Data.Core
{
    /// <summary>
    /// アラームの種類を表す列挙型
    /// </summary>
    public enum AlarmType
    {
        /// <summary>
        /// The numbers are stored values. Keep them as they are when adding members, and note the
        /// gap between 8 and 21.
        /// </summary>
        None = 0,               // アラーム無し
        NON = None,
        NONE = None,
        CH_ALARM_NONE = None,
        HiAL = High,
        LoAL = Low,
        High = 1,               // ＨＩＧＨアラーム
        Low = 2,                // ＬＯＷアラーム
        DifferenceHigh = 3,     // 差異、差（高）アラーム
        DifferenceLow = 4,      // 差異、差（低）アラーム
        RateHigh = 5,           // 変化率（高）アラーム
        RateLow = 6,            // 変化率（低）アラーム
        DelayHigh = 7,          // Delay（高）アラーム
        DelayLow = 8,           // Delay（低）アラーム
        // 温度調節計
        PvHigh = 21,            // ＰＶ Ｈｉｇｈアラーム
        PvLow = 22,             // ＰＶ Ｌｏｗアラーム
        DevHigh = 23,           // ＰＶ Ｄｅｖｉａｔｉｏｎアラーム（高）
        DevLow = 24,            // ＰＶ Ｄｅｖｉａｔｉｏｎアラーム（低）
        DevHighLow = 25,        // ＰＶ Ｄｅｖｉａｔｉｏｎアラーム（高低）
        DevWithin = 26,         // ＰＶ Ｄｅｖｉａｔｉｏｎアラーム（偏差内）
        SpHigh = 27,            // ＳＰ Ｈｉｇｈアラーム
        SpLow = 28,             // ＳＰ Ｌｏｗアラーム
        OutHigh = 29,           // ＭＶ Ｈｉｇｈアラーム
        OutLow = 30,            // ＭＶ Ｌｏｗアラーム
        /// <summary>
        /// Catch-all for controller alarms that fit no other member.
        /// </summary>
        Etc = 31,
        // Names the panels (045) use.
        No = None,
    }
}

/*
 * Status codes stored with each channel value in one byte: 0 means no status and 1 to 12 each name
 * one processing, input, range or data condition. Most members are extra names that resolve to one
 * of these thirteen codes, so different names compare equal and a switch may carry only one case
 * per value.
 */
namespace MelviRix.Data.Core
{
    /// <summary>
    /// 物理チャネルステータス列挙型
    /// </summary>
    public enum DataStatus : byte
    {
        /// <summary>
        /// ステータス無し
        /// </summary>
        STATUS_None = 0,
        /// <summary>
        /// Each alias below takes the value of the STATUS_ member it names, even one declared
        /// further down. Since several names share a value, Enum.ToString on such a value may
        /// return any of them, so compare values rather than names.
        /// </summary>
        STATUS_Normal = STATUS_None,
        Normal = STATUS_None,
        Valid = STATUS_None,
        Good = STATUS_None,
        VALID = STATUS_None,
        NORMAL_DATA = STATUS_None,
        InternalError = STATUS_Error,
        NoData = STATUS_NoData,
        DATA_STATUS = STATUS_NoData,
        MIN_MAX_STATUS = STATUS_NoData,
        MIXED_DATA = STATUS_NA,
        Predict = STATUS_NA,
        PositiveOver = STATUS_PlusOver,
        MAX_OVER_DATA = STATUS_PlusOver,
        NegativeOver = STATUS_MinusOver,
        MIN_OVER_DATA = STATUS_MinusOver,
        Invalid = STATUS_Invalid,
        NotAvailable = STATUS_NA,
        Overflow = STATUS_PlusOver,
        Underflow = STATUS_MinusOver,
        OK = STATUS_None,
        None = STATUS_None,
        Caution = STATUS_None,
        Warning = STATUS_None,
        DUMMY = STATUS_NA,
        ERR_DATA_NO = STATUS_NoData,
        /// <summary>
        /// OUTSIDE_PLOT and Outside take the over-upper-limit code 5; no alias here takes the
        /// under-lower-limit code 4.
        /// </summary>
        OUTSIDE_PLOT = STATUS_NoIsOver,
        Outside = STATUS_NoIsOver,
        PEGGED = STATUS_PlusOver,
        PosInf = STATUS_PlusOver,
        NegInf = STATUS_MinusOver,
        /// <summary>
        /// NAN maps to the calculation-error code, 9.
        /// </summary>
        NAN = STATUS_Illegal,
        FormatError = STATUS_Error,
        NotDefined = STATUS_NA,
        Error = STATUS_Error,
        InRange = STATUS_None,
        OverRange = STATUS_PlusOver,
        UnderRange = STATUS_MinusOver,
        DATA_STS_VALID = STATUS_None,
        HIGH_OVER = STATUS_PlusOver,
        LOW_OVER = STATUS_MinusOver,
        INPUT_ERROR = STATUS_Error,
        /// <summary>
        /// SENSOR_BURNOUT is the only alias of code 12, the out-of-measuring-range status.
        /// </summary>
        SENSOR_BURNOUT = STATUS_Burnout,
        kBaseNoData = STATUS_NoData,
        kSpecNoData = STATUS_NoData,
        /// <summary>
        /// 処理エラー
        /// </summary>
        STATUS_Error = 1,
        /// <summary>
        /// 入力不定
        /// </summary>
        STATUS_NA = 2,
        /// <summary>
        /// データなし
        /// </summary>
        STATUS_NoData = 3,
        /// <summary>
        /// 下限値未満
        /// </summary>
        STATUS_NoIsUnder = 4,
        /// <summary>
        /// 上限値超過
        /// </summary>
        STATUS_NoIsOver = 5,
        /// <summary>
        /// ＋オーバフロー
        /// </summary>
        STATUS_PlusOver = 6,
        /// <summary>
        /// ーオーバフロー
        /// </summary>
        STATUS_MinusOver = 7,
        /// <summary>
        /// フィルタリングによりスキップ
        /// </summary>
        STATUS_Skip = 8,
        /// <summary>
        /// 演算エラー
        /// </summary>
        STATUS_Illegal = 9,
        /// <summary>
        /// データ欠損
        /// </summary>
        STATUS_Lack = 10,
        /// <summary>
        /// データ不正
        /// </summary>
        STATUS_Invalid = 11,
        /// <summary>
        /// 測定レンジ外
        /// </summary>
        STATUS_Burnout = 12
    }
}

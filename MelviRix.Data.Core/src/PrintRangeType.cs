/*
 * Which stored data a print covers; PrintSetting defaults to AllData.
 */
namespace MelviRix.Data.Core
{
    /// <summary>
    /// 印刷時の範囲設定情報
    /// </summary>
    public enum PrintRangeType
    {
        AllData = 0,
        CursorData = 1,
        RangeData = 2,
    }
}

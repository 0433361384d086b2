/*
 * Absolute or relative trend time; every alias maps to one of the two values, 0 or 1.
 */
using MelviRix.Data;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 趋势时间显示相关设定
    /// </summary>
    public enum TrendTimeMode
    {
        Absolute = 0, // 绝对时刻(用系统时刻设定测试开始)
        Relative = 1,  // 相对时间(用相对时间设定测试开始)
        AbsoluteTime = Absolute,
        ExecTime = Absolute,
        Index = Absolute,
        RelativeTime = Relative,
        ElapsedTimeMode = Relative,
    }
}

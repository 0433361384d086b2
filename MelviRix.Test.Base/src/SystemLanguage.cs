/*
 * Selectable system languages with fixed values, Chinese being zero.
 */
using MelviRix.Data;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 系统语言
    /// </summary>
    public enum SystemLanguage
    {
        Chinese = 0,
        English = 1,
        Japanese = 2
    }
}

/*
 * Work usage kind; Logger is the only one besides None.
 */
namespace MelviRix.Data.Core
{
    public enum WorkTypes
    {
        None = 0,       // 種類なし
        Logger = 1,     // ロガーモード
    }
}

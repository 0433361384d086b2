using System;

namespace MelviRix.Math
{
    /// <summary>
    /// 演算を実行するインスタンスの状態を表す列挙型
    /// </summary>
    public enum MathStatus
    {
        /// <summary>
        /// 不定
        /// </summary>
        None = 0,
        /// <summary>
        /// 停止中
        /// </summary>
        Stop = 1,
        /// <summary>
        /// 稼働中
        /// </summary>
        Running = 2,
    }
}

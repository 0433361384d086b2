using System;

namespace MelviRix.Math
{
    /// <summary>
    /// パラメータの型を表す列挙型
    /// </summary>
    public enum ParamTypes
    {
        /// <summary>
        /// 不定
        /// </summary>
        None = 0,
        /// <summary>
        /// 値
        /// </summary>
        Value = 1,
        /// <summary>
        /// 文字列
        /// </summary>
        String = 2,
        /// <summary>
        /// 実値のチャンネル番号を示すタグインデックス
        /// </summary>
        TagIndex = 3,
        /// <summary>
        /// 既定 (043 の応用関数の値パラメータ、Value と同様に扱う)
        /// </summary>
        Default = 4,
    }
}

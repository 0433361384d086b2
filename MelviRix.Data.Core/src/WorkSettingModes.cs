namespace MelviRix.Data.Core
{
    /// <summary>
    /// ワークの設定モード
    /// </summary>
    public enum WorkSettingModes
    {
        /// <summary>
        /// 簡易設定のワーク
        /// </summary>
        Simple = 0,

        /// <summary>
        /// 詳細設定のワーク
        /// </summary>
        Detail = 1,
    }
}

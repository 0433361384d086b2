namespace MelviRix.Data.Core
{
    /// <summary>
    /// 印刷時のグループ情報
    /// </summary>
    public enum PrintGroupType
    {
        /// <summary>現在のグループ</summary>
        CurrentGroup = 0,
        /// <summary>すべてのグループ</summary>
        AllGroup = 1,
        /// <summary>チェックで選択されているグループ</summary>
        SelectedGroup = 2,
    }
}

namespace MelviRix.Data.Core
{
    /// <summary>
    /// ワークのアクセス権限の種類
    /// </summary>
    public enum WorkAccessTypes
    {
        /// <summary>
        /// Values rise with the level of rights, so they can be compared with &lt; and &gt;.
        /// </summary>
        None = 0,        // アクセス権無し
        Monitor = 1,     // 閲覧のみ
        Operator = 2,    // 閲覧、操作
        Editor = 3,      // ファイルの編集
        Owner = 4        // オーナー権限所有者
    };
}

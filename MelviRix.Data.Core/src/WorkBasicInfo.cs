using System;


namespace MelviRix.Data.Core
{
    /// <summary>
    /// ワークの基本情報を格納する構造体
    /// </summary>
    public struct WorkBasicInfo
    {
        /// <summary>
        /// ワークのGUID
        /// </summary>
        public Guid id;
        /// <summary>
        /// ワークの利用モード種類
        /// </summary>
        public WorkTypes type;
        /// <summary>
        /// ワークの設定モード
        /// </summary>
        public WorkSettingModes settingMode;
        /// <summary>
        /// ワークの所有者名
        /// </summary>
        public string owner;
        /// <summary>
        /// ログイン中のユーザー権限情報
        /// </summary>
        public WorkAccessTypes requestUserAccess;
        /// <summary>
        /// ワークの名前
        /// </summary>
        public string name;
        /// <summary>
        /// ワークのコメント
        /// </summary>
        public string comment;
    }
}

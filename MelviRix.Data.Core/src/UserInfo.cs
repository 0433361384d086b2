using System;


namespace MelviRix.Data.Core
{
    /// <summary>
    /// ユーザー情報を格納する構造体
    /// </summary>
    public struct UserInfo
    {
        /// <summary>
        /// ユーザー毎の一意なID
        /// </summary>
        public Guid id;

        /// <summary>
        /// ユーザーの種類
        /// </summary>
        public int type;

        /// <summary>
        /// ユーザーの名前
        /// </summary>
        public string name;

        /// <summary>
        /// ユーザーのフルネーム情報
        /// </summary>
        public string fullName;
    }
}

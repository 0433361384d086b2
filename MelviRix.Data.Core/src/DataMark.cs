using System;


namespace MelviRix.Data.Core
{
    /// <summary>
    /// マーク情報を表す構造体
    /// </summary>
    public struct DataMark
    {
        /// <summary>
        /// マーク作成時に記録した時間
        /// </summary>
        public DateTime time;

        /// <summary>
        /// データ上の時間
        /// </summary>
        public DateTime dataTime;

        /// <summary>
        /// マークを打った位置（データ上の位置）
        /// </summary>
        public long dataNo;

        /// <summary>
        /// マークに対応したグループマスク情報
        /// </summary>
        public long groupMask;

        /// <summary>
        /// マークの名前
        /// </summary>
        public string label;

        /// <summary>
        /// マークのインデックスが入る
        /// </summary>
        public int MarkNo;

        /// <summary>
        /// モニターグループ番号
        /// </summary>
        public int monitorGroupNo;
    }
}

using System;

namespace MelviRix.Data.CSVFile
{
    /// <summary>
    /// CSVファイル出力のパラメータ
    /// </summary>
    public class CSVFileSetting
    {
        #region フィールド
        /// <summary>
        /// The fixed number of file comment rows, which always produces eight "File Comment n"
        /// header lines.
        /// </summary>
        private const int fileCommentNum = 8; // ファイルコメント数

        #endregion

        #region プロパティ
        /// <summary>
        /// データ取得開始時刻
        /// </summary>
        public DateTime StartTime;
        /// <summary>
        /// データ取得終了時刻
        /// </summary>
        public DateTime EndTime;
        /// <summary>
        /// Start,Pause操作者
        /// </summary>
        public string StartUser;
        /// <summary>
        /// Stop操作者
        /// </summary>
        public string StopUser;
        /// <summary>
        /// ファイルコメント
        /// </summary>
        public String[] FileComments;
        /// <summary>
        /// データ取得間隔
        /// </summary>
        public double? Interval;
        /// <summary>
        /// データ取得数
        /// </summary>
        public int? dataNum;

        #endregion
        #region	メソッド

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CSVFileSetting()
        {
            // DateTime.MinValue is used when no time is set, and it is written as 0001/01/01
            // 00:00:00 in the header.
            StartTime = DateTime.MinValue;
            EndTime = DateTime.MinValue;
            StartUser = "";
            StopUser = "";
            // Every comment slot starts as an empty string, so the header always writes eight
            // comment rows.
            FileComments = new string[fileCommentNum];
            for (int i = 0; i < fileCommentNum; i++)
                FileComments[i] = "";

        }

        #endregion
    }
}

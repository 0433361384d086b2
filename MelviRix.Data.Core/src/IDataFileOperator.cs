using System;
using System.Collections.Generic;


namespace MelviRix.Data.Core
{
    /// <summary>
    /// データファイル処理インターフェイス
    /// </summary>
    public interface IDataFileOperator
    {
        /// <summary>
        /// TAG情報一覧
        /// </summary>
        List<TagInfo> Tags { get; }
        /// <summary>
        /// 記録開始データ番号
        /// </summary>
        long OriginNo { get; }
        /// <summary>
        /// 記録開始時間
        /// </summary>
        DateTime OriginTime { get; }
        /// <summary>
        /// データ記録間隔
        /// </summary>
        double Interval { get; }
        /// <summary>
        /// データ数
        /// </summary>
        long FileDataNum { get; }

        /// <summary>
        /// 書き込み専用でデータファイルを開く
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <returns>処理結果。成功:true,失敗;false</returns>
        bool OpenWriter(string path);
        /// <summary>
        /// 読み込み専用でデータファイルを開く
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <returns>処理結果。成功:true,失敗;false</returns>
        bool OpenReader(string path);
        /// <summary>
        /// ファイルを閉じる（書き込み時）
        /// </summary>
        void CloseWriter();
        /// <summary>
        /// ファイルを閉じる（読み込み時）
        /// </summary>
        void CloseReader();

        /// <summary>
        /// マークファイルをマージする。クローズ前にコールすることを推奨
        /// </summary>
        void MergeMarkFile();

        /// <summary>
        /// 情報セクションを読み込む
        /// </summary>
        /// <returns></returns>
        bool ReadInfo();
        /// <summary>
        /// Reads markNum marks starting at startNo; the default -1 reads through to the end.
        /// </summary>
        bool ReadMark(int startNo, int markNum = -1);
        /// <summary>
        /// マークを戻す
        /// </summary>
        /// <param name="marks">マークのリスト</param>
        /// <returns></returns>
        bool ReadMark(out List<DataMark> marks);
        /// <summary>
        /// データを読み込む
        /// </summary>
        /// <param name="startNo">開始データ番号</param>
        /// <param name="dataNum"></param>
        /// <returns></returns>
        bool ReadData(long startNo, int dataNum = -1);
        /// <summary>
        /// 読み込んだデータをバイト配列にして戻す
        /// </summary>
        /// <param name="startNo">開始データ番号</param>
        /// <param name="endNo">終了データ番号</param>
        /// <param name="data">取得データ</param>
        /// <returns></returns>
        bool ReadData(ref long startNo, ref long endNo, out byte[] data);

        /// <summary>
        /// 情報セクションのデータをファイルに書き込む
        /// </summary>
        /// <returns></returns>
        bool WriteInfo();
        /// <summary>
        /// Both writers return true on success, like the other file methods here.
        /// </summary>
        bool WriteMark();
        bool WriteData();
    }
}

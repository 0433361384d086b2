using System;
using System.Collections.Generic;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// データプロバイダインターフェイス。
    /// 扱っているすべてのデータには、データ番号
    /// でアクセスする。データ番号は、必ずしも０が起点ではない。
    /// 記録開始された時刻に対応するデータ番号については、
    /// OriginNoプロパティから取得できる。
    /// またGetDataNo(time)からパラメータに時間情報を加えることで
    /// データ番号を取得できる。
    /// </summary>
    public interface IDataProvider
    {
        /// <summary>
        /// データ記録間隔
        /// </summary>
        double Interval { get; }
        /// <summary>
        /// TAG数
        /// </summary>
        int TagNum { get; }
        /// <summary>
        /// TAG情報リスト
        /// </summary>
        List<TagInfo> Tags { get; }

        /// <summary>
        /// 格納済みデータ個数
        /// </summary>
        int DataNum { get; }
        /// <summary>
        /// 記録開始時間
        /// </summary>
        DateTime OriginTime { get; }
        /// <summary>
        /// 記録開始された時点でのデータ番号
        /// </summary>
        /// <seealso cref="OriginTime"/>
        long OriginNo { get; }
        /// <summary>
        /// 次のデータ番号
        /// </summary>
        /// <remarks>
        /// 記録済みデータ番号の最新のもの+１
        /// </remarks>
        long NextNo { get; }

        /// <summary>
        /// データ番号の有効範囲を取得する
        /// </summary>
        /// <param name="start">開始番号</param>
        /// <param name="end">終了番号</param>
        void GetDataRange(out long start, out long end);
        /// <summary>
        /// 指定したデータ番号に対応するタイムスタンプを取得する
        /// </summary>
        /// <param name="dataNo">取得するデータの番号</param>
        /// <param name="time">タイムスタンプ</param>
        /// <returns>取得結果</returns>
        bool GetTime(long dataNo, out DateTime time);
        /// <summary>
        /// 指定したタイムスタンプに対応するデータ番号を取得する
        /// </summary>
        /// <param name="time">タイムスタンプ</param>
        /// <returns>データ番号</returns>
        long GetDataNo(DateTime time);

        /// <summary>
        /// 指定したインデックスの物理チャネルの
        /// IChannelを取得する
        /// </summary>
        /// <param name="index">TAGチャネルインデックス</param>
        /// <returns>物理チャネルのIChannel</returns>
        /// <seealso cref="IChannel"/>
        IChannel GetChannel(int index);

        /// <summary>
        /// DataProviderが保持しているチャネル単位のデータサイズ合計を取得する
        /// </summary>
        /// <returns>チャネル単位のデータサイズ</returns>
        int GetScanSize();
        /// <summary>
        /// 指定のデータ番号の全物理チャネルのデータを格納した配列を取得する
        /// </summary>
        /// <param name="dataNo">データ番号</param>
        /// <returns>取得データ配列</returns>
        byte[] GetScanData(long dataNo);

        /// <summary>
        /// 指定の開始データ番号から格納できるだけの
        /// データを追加する
        /// </summary>
        /// <param name="dataNo">追加開始データ番号</param>
        /// <param name="dataBuffer">格納データバッファ</param>
        /// <returns>追加した終了データ番号</returns>
        long AppendData(long dataNo, byte[] dataBuffer);
        /// <summary>
        /// データプロバイダインターフェイスが保持するすべてのチャネルへ
        /// データを追加する時に使う。
        /// </summary>
        /// <param name="dataNo"></param>
        /// <param name="dataBuffer"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        long AppendData(long dataNo, byte[] dataBuffer, ref int pos);
        /// <summary>
        /// Records a gap at dataNo and returns the last data number appended.
        /// </summary>
        long AppendLackData(long dataNo);
        /// <summary>
        /// Replaces stored data at an existing number rather than appending.
        /// </summary>
        bool UpdataData(long dataNo, byte[] dataBuffer);
        void AppendData(IDataProvider provider);

        /// <summary>
        /// Returns an id. Pass that id to UpdateBarricade to move the barricade to a data number,
        /// and to RemoveBarricade to release it.
        /// </summary>
        long CreateBarricade();
        void UpdateBarricade(long id, long dataNo);
        void RemoveBarricade(long id);

        /// <summary>
        /// Returns a provider holding the data from startNo to endNo.
        /// </summary>
        void GetData(long startNo, long endNo, out IDataProvider provider);
        void GetData(int channelIndex, long dataNo, out double data, out DataStatus status, out byte alarm);
        void GetData(int channelIndex, long dataNo, out double data, out ushort status);
        /// <summary>
        /// The overloads without a data number read the latest value.
        /// </summary>
        void GetData(int channelIndex, out double data, out DataStatus status, out byte alarm);
        void GetAlarm(int channelIndex, long dataNo, out byte alarm);

        bool GetAlarmHold();
        void AckAlarm();

        /// <summary>
        /// The channel is chosen by its index into Tags.
        /// </summary>
        void GetMinMax(int channelIndex, long startNo, long endNo, out double min, out double max, out DataStatus status, out byte alarm);
        void GetMax(int channelIndex, out long dataNo, out double max);
        void GetMin(int channelIndex, out long dataNo, out double min);

        /// <summary>
        /// 格納マーク数
        /// </summary>
        [Obsolete("MarkNum is obsolete(2024.5.8). Store mark in DisplaySetting instead.", false)]
        int MarkNum { get; }
        /// <summary>
        /// Still in the interface, so implementers must keep providing it.
        /// </summary>
        [Obsolete("AppendMark is obsolete(2024.5.8). Store mark in DisplaySetting instead.", false)]
        void AppendMark(DataMark mark);
        [Obsolete("GetMark is obsolete(2024.5.8). Store mark in DisplaySetting instead.", false)]
        bool GetMark(int markNo, out DataMark mark);
        void GetAverage(int channelIndex, out int dataNum, out double average);
        void GetAverage(int channelIndex, long startNo, long endNo, out int dataNum, out double average);
    }

    /// <summary>
    /// 予測演算チャネル用の拡張されたデータプロバイダインターフェイス
    /// </summary>
    public interface IPredictDataProvider : IDataProvider
    {
        /// <summary>
        /// The number after the last predicted value, which is beyond NextNo.
        /// </summary>
        long NextPredictDataNo { get; }
    }

}

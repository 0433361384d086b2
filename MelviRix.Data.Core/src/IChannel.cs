/*
 * Interfaces through which one channel's samples are read and written by data number. IChannel
 * combines tag, alarm, decimal-point and unit information, the origin number, time and interval
 * that place samples in time, and per-number values with a status and an alarm byte. It also
 * covers range statistics, alarm holding and acknowledgement, and raw byte transfer of scans.
 * IPredictChannel adds a separate set of predicted values with its own count and next number.
 */
using System;
using System.Collections.Generic;


namespace MelviRix.Data.Core
{
    /// <summary>
    /// 物理チャネルの入出力を管理するためのインターフェイス
    /// </summary>
    public interface IChannel
    {
        /// <summary>
        /// 対象チャネルのTAG情報を取得する
        /// </summary>
        /// <returns>TAG情報</returns>
        TagInfo GetTagInfo();
        /// <summary>
        /// True for a channel that gives the frames of stream channels.
        /// </summary>
        bool IsFraming { get; }
        /// <summary>
        /// 対象チャネルのアラーム情報を取得する
        /// </summary>
        /// <param name="level">アラームNo</param>
        /// <param name="alarm">アラーム情報</param>
        void GetAlarmSetting(int level, out AlarmSetting alarm);
        /// <summary>
        /// 対象チャネルの小数点位置を取得する
        /// </summary>
        /// <returns>小数点位置</returns>
        int GetDeciPos();
        /// <summary>
        /// 対象チャネルの単位文字列を取得する
        /// </summary>
        /// <returns>単位文字列</returns>
        string GetUnit();

        long GetOriginNo();
        void SetOriginNo(long no);
        long GetNextNo();

        DateTime GetOriginTime();
        void SetOriginTime(DateTime time);

        double GetInterval();
        void SetInterval(double interval);

        int GetDataNum();
        /// <summary>
        /// Status comes either as a DataStatus with an alarm byte or as a ushort; the last overload
        /// takes no data number.
        /// </summary>
        void GetData(long no, out double data, out DataStatus status, out byte alarm);
        void GetData(long no, out double data, out ushort status);
        void GetData(out double data, out DataStatus status, out byte alarm);

        void GetAlarm(long no, out byte alarm);

        bool DataStatusExist { get; }

        /// <summary>
        /// The range queries return a single status and alarm byte for the whole start-to-end span.
        /// </summary>
        void GetMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm);
        void GetNormalMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm);

        double GetMax(out long dataNo);
        double GetMin(out long dataNo);

        double GetAverage(out int dataNum);
        double GetAverage(long start, long end, out int dataNum);

        void AckAlarm();
        bool GetAlarmHold();
        void SetAlarmHold(bool hold);

        int GetDataType();
        object GetDataList();
        List<ushort> GetStatusList();
        int GetScanSize();
        byte[] GetScanData(long dataNo);

        void LimitDataNum();

        /// <summary>
        /// pos is passed by reference so the read position in a shared buffer can move past this
        /// channel's bytes for the next channel.
        /// </summary>
        void AppendData(long dataNo, byte[] buffer, ref int pos);
        void AppendData(long dataNo, object dataList, List<ushort> statusList);
        void AppendLackData(long dataNo);
        bool UpdateData(long dataNo, byte[] buffer, ref int pos);
        void CompressData();
        void CompressData(long startNo, long endNo);
        /// <summary>
        /// An omitted status and alarm default to STATUS_None and 0.
        /// </summary>
        byte[] ConvertToDataBuffer(double value, DataStatus status = DataStatus.STATUS_None, byte alarm = 0);
    }

    /// <summary>
    /// 予測演算チャネルの入出力を管理するインターフェイス
    /// </summary>
    public interface IPredictChannel : IChannel
    {
        int GetPredictDataNum();
        long GetPredictNextNo();
        int GetRealisticDataNum();
        int GetMaxPredictDataNum();
        void UpdatePredictDatas(List<double> predictValues);
        void GetPredictDatas(out long predictStartNo, out List<double> predictValues);
    }
}

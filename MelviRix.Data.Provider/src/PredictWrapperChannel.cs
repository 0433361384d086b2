using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Channel for Predict Data, using expired no to decide when to cut down data automaticly.
    /// It's a wrapper class for original channel.
    /// The constraint to use this class:
    /// 1. Do not call original channel's append, appendlack, compress, limit data, these methos,
    ///     but use predictChannel's similar function instead.
    ///     When original channel's data appended, predict channel will get notify.
    /// 2. Update predict result by calling UpdatePredictDatas,
    ///     the start no of new predict datas must be the old predict  start no+1.
    /// </summary>
    public class PredictWrapperChannel : IPredictChannel, IChannel
    {
        #region Member
        /// <summary>
        /// original realistic channel, maybe include predict space
        /// </summary>
        private readonly IChannel _realisticChannel;

        /// <summary>
        /// predict values, start nos are GetNextNo()
        /// </summary>
        private List<double> _predictDatas;

        /// <summary>
        /// if true data will be compressed when append to original channel.
        /// if false data will be compressed when query, and cache compressed data.
        /// </summary>
        private bool _eagerCompress;

        /// <summary>
        /// compressed data cache
        /// usage: start no = current GetNextNo()
        ///     we only cache those compressed data, that are not backuped to array.
        /// </summary>
        private CompressDataCache<CompressDataValue> _compressDataCache;
        #endregion

        #region Properties
        public bool DataStatusExist
        {
            get
            {
                return _realisticChannel.DataStatusExist;
            }
        }
        #endregion

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="realisticChannel"></param>
        /// <param name="eagerCompress"></param>
        public PredictWrapperChannel(IChannel realisticChannel, bool eagerCompress = false)
        {
            _realisticChannel = realisticChannel;
            _predictDatas = new List<double>();
            _eagerCompress = eagerCompress;

            // init compress data cache
            _compressDataCache = new CompressDataCache<CompressDataValue>(GetCompressPeriod(), 0, 0, CalcMinMaxDataFrowRaw, MergeCompressData);
        }

        #region IChannel Members
        public void AckAlarm()
        {
            _realisticChannel.AckAlarm();
        }

        public void AppendData(long dataNo, byte[] buffer, ref int pos)
        {
            _realisticChannel.AppendData(dataNo, buffer, ref pos);
            OnAppendRealisticData(1);
        }

        public void AppendData(long dataNo, object dataList, List<ushort> statusList)
        {
            _realisticChannel.AppendData(dataNo, dataList, statusList);
            OnAppendRealisticData(statusList.Count);
        }

        public void AppendLackData(long dataNo)
        {
            // The real channel may add several lack samples for one call, so the count of dropped
            // forecast values is taken from the change in its next number rather than assumed to
            // be one.
            long lastNextNo = _realisticChannel.GetNextNo();
            _realisticChannel.AppendLackData(dataNo);
            long nextNo = _realisticChannel.GetNextNo();

            // For example, next number 100 before and 103 after removes the first three forecast
            // values.
            OnAppendRealisticData((int)(nextNo - lastNextNo));
        }

        /// <summary>
        /// 简简单单压缩数据
        /// </summary>
        public void CompressData()
        {
            _realisticChannel.CompressData();

            CompressPredictDatas();
        }

        public void CompressData(long startNo, long endNo)
        {
            _realisticChannel.CompressData(startNo, endNo);

            // IMPORTANT: If compressed datas include predict datas, the predict datas will be compressed as well.
            if (endNo >= GetNextNo())
            {
                CompressPredictDatas();
            }
        }
        public byte[] ConvertToDataBuffer(double value, DataStatus status = DataStatus.Normal, byte alarm = 0)
        {
            return _realisticChannel.ConvertToDataBuffer(value, status, alarm);
        }

        public void GetAlarm(long no, out byte alarm)
        {
            _realisticChannel.GetAlarm(no, out alarm);
        }

        public bool GetAlarmHold()
        {
            return _realisticChannel.GetAlarmHold();
        }

        public void GetAlarmSetting(int level, out AlarmSetting alarm)
        {
            _realisticChannel.GetAlarmSetting(level, out alarm);
        }

        public double GetAverage(out int dataNum)
        {
            return _realisticChannel.GetAverage(out dataNum);
        }

        public double GetAverage(long start, long end, out int dataNum)
        {
            return _realisticChannel.GetAverage(start, end, out dataNum);
        }

        public void GetData(long no, out double data, out DataStatus status, out byte alarm)
        {
            data = 0;
            status = DataStatus.Invalid;
            alarm = 0;

            // Real samples are read from the wrapped channel; anything below its next number never
            // falls through to the forecast list.
            if (no < _realisticChannel.GetNextNo())
            {
                _realisticChannel.GetData(no, out data, out status, out alarm);
            }
            else if (no >= GetNextNo() && no < GetPredictNextNo() && _predictDatas != null)
            {
                data = _predictDatas[(int)(no - GetNextNo())];
                status = DataStatus.Normal;
                alarm = 0;
            }
        }

        public void GetData(long no, out double data, out ushort status)
        {
            data = double.NaN;
            status = 768;

            // This overload also rejects numbers before the origin, returning NaN with the default
            // status when out of range.
            if (no >= GetOriginNo() && no < GetNextNo())
            {
                _realisticChannel.GetData(no, out data, out status);
            }
            else if (no >= GetNextNo() && no < GetPredictNextNo() && _predictDatas != null)
            {
                data = _predictDatas[(int)(no - GetNextNo())];
                status = 0;
            }
        }

        public void GetData(out double data, out DataStatus status, out byte alarm)
        {
            _realisticChannel.GetData(out data, out status, out alarm);
        }

        public object GetDataList()
        {
            return _realisticChannel.GetDataList();
        }

        public int GetDataNum()
        {
            return _realisticChannel.GetDataNum();
        }

        public int GetDataType()
        {
            return _realisticChannel.GetDataType();
        }

        public int GetDeciPos()
        {
            return _realisticChannel.GetDeciPos();
        }

        public double GetInterval()
        {
            return _realisticChannel.GetInterval();
        }

        public double GetMax(out long dataNo)
        {
            return _realisticChannel.GetMax(out dataNo);
        }

        public double GetMin(out long dataNo)
        {
            return _realisticChannel.GetMin(out dataNo);
        }

        public void GetMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm)
        {
            // Three cases: the range is wholly real, wholly forecast, or spans both and the two
            // results are merged.
            if (end < _realisticChannel.GetNextNo())
            {
                _realisticChannel.GetMinMax(start, end, out min, out max, out status, out alarm);
            }
            else if (start >= _realisticChannel.GetNextNo())
            {
                CalcMinMaxDataUsingCache(start, end, out min, out max);
                status = DataStatus.Normal;
                alarm = 0;
            }
            else
            {
                // The real part ends at the last real number, and the forecast part starts at the
                // next number, so no sample is counted twice.
                _realisticChannel.GetMinMax(start, _realisticChannel.GetNextNo() - 1, out min, out max, out status,
                                            out alarm);

                double predictDataMin;
                double predictDataMax;
                CalcMinMaxDataUsingCache(_realisticChannel.GetNextNo(), end, out predictDataMin, out predictDataMax);
                if (min > predictDataMin)
                {
                    min = predictDataMin;
                }
                if (max < predictDataMax)
                {
                    max = predictDataMax;
                }
            }
        }

        public long GetNextNo()
        {
            return _realisticChannel.GetNextNo();
        }

        public void GetNormalMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm)
        {
            if (end < _realisticChannel.GetNextNo())
            {
                _realisticChannel.GetNormalMinMax(start, end, out min, out max, out status, out alarm);
            }
            else if (start >= _realisticChannel.GetNextNo())
            {
                CalcMinMaxDataUsingCache(start, end, out min, out max);
                status = DataStatus.Normal;
                alarm = 0;
            }
            else
            {
                _realisticChannel.GetNormalMinMax(start, _realisticChannel.GetNextNo() - 1, out min, out max, out status,
                                                  out alarm);

                double predictDataMin;
                double predictDataMax;
                CalcMinMaxDataUsingCache(_realisticChannel.GetNextNo(), end, out predictDataMin, out predictDataMax);
                // Forecast min and max are NaN when every value in range is NaN, so they only
                // replace the real result when present.
                if (!double.IsNaN(predictDataMin) && min > predictDataMin)
                {
                    min = predictDataMin;
                }
                if (!double.IsNaN(predictDataMax) && max < predictDataMax)
                {
                    max = predictDataMax;
                }
            }
        }

        public long GetOriginNo()
        {
            return _realisticChannel.GetOriginNo();
        }

        public DateTime GetOriginTime()
        {
            return _realisticChannel.GetOriginTime();
        }

        /// <summary>
        /// no predict data returned
        /// </summary>
        /// <param name="dataNo"></param>
        /// <returns></returns>
        public byte[] GetScanData(long dataNo)
        {
            return _realisticChannel.GetScanData(dataNo);
        }

        public int GetScanSize()
        {
            return _realisticChannel.GetScanSize();
        }

        public List<ushort> GetStatusList()
        {
            return _realisticChannel.GetStatusList();
        }

        public TagInfo GetTagInfo()
        {
            return _realisticChannel.GetTagInfo();
        }

        public bool IsFraming { get { return _realisticChannel.IsFraming; } }

        public string GetUnit()
        {
            return _realisticChannel.GetUnit();
        }

        /// <summary>
        /// 简简单单限制数据总量，如果超出限制则删除至最大限制值。
        /// The predict / trend datas are not needed to be cut down.
        /// IMPORTANT:
        ///     Use PredictWrapperChannel's limitdatanum function instead of wrapped channel's.
        /// </summary>
        public void LimitDataNum()
        {
            // Only real samples are trimmed; forecast values are dropped as real ones arrive, not
            // by this limit.
            _realisticChannel.LimitDataNum();
        }

        public void SetAlarmHold(bool hold)
        {
            _realisticChannel.SetAlarmHold(hold);
        }

        public void SetInterval(double interval)
        {
            _realisticChannel.SetInterval(interval);
        }

        /// <summary>
        /// 重置原始序号
        /// </summary>
        /// <param name="no"></param>
        public void SetOriginNo(long no)
        {
            _realisticChannel.SetOriginNo(no);
        }

        public void SetOriginTime(DateTime time)
        {
            _realisticChannel.SetOriginTime(time);
        }

        /// <summary>
        /// 修改数据，返回是否需要重新计算统计数据
        /// </summary>
        /// <param name="dataNo">requirement: dataNo > GetOriginNo(), does not require < GetNextNo()</param>
        /// <param name="buffer"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        public bool UpdateData(long dataNo, byte[] buffer, ref int pos)
        {
            return _realisticChannel.UpdateData(dataNo, buffer, ref pos);
        }

        public int GetMaxPredictDataNum()
        {
            // Fixed upper bound; UpdatePredictDatas does not check it.
            return 10000;
        }
        #endregion

        #region IPredictChannel

        public int GetPredictDataNum()
        {
            return _predictDatas.Count;
        }

        public long GetPredictNextNo()
        {
            // Forecast numbers run from GetNextNo() up to, but not including, this value.
            return GetNextNo() + GetPredictDataNum();
        }

        public int GetRealisticDataNum()
        {
            return _realisticChannel.GetDataNum();
        }

        public void UpdatePredictDatas(List<double> predictValues)
        {
            // update predict datas
            _predictDatas = predictValues;
            // Cached ranges belong to the previous forecast values, so they are cleared before any
            // new compression.
            ResetCompressData();
            // if eagercompress mode, begin compressing new predict datas
            if (_eagerCompress)
            {
                CompressPredictDatas();
            }
        }
        public void GetPredictDatas(out long predictStartNo, out List<double> predictValues)
        {
            if (_predictDatas != null)
            {
                predictValues = new List<double>(_predictDatas);
                predictStartNo = GetNextNo();
            }
            else
            {
                predictStartNo = -1;
                predictValues = null;
            }
        }
        
        /// <summary>
        /// When realistic channel append a few data, do corresponding work.
        /// </summary>
        /// <param name="appendNum"></param>
        public void OnAppendRealisticData(int appendNum)
        {
            if (_predictDatas != null)
            {
                // Appended real samples replace the oldest forecast values one for one, keeping
                // the first forecast at GetNextNo().
                if (appendNum < _predictDatas.Count)
                {
                    // remove data in front of predict datas
                    _predictDatas.RemoveRange(0, appendNum);
                    // adjust compressed data cache
                    _compressDataCache.OnHeadDataExpired(_realisticChannel.GetNextNo());
                }
                else
                {
                    // Once as many real samples as forecasts have arrived, no forecast remains and
                    // the cache is emptied.
                    _predictDatas.Clear();
                    ResetCompressData();
                }
            }
        }

        #endregion

        #region Private Method
        /// <summary>
        /// predict datas are able to compress
        ///     no need to consider predict datas after realistic channel, which is removing no use datas ASAP
        /// </summary>
        private void CompressPredictDatas()
        {
            // The cache start is moved to the current next number first, because compressed blocks
            // are keyed from there.
            _compressDataCache.AdjustStartDataNo(_realisticChannel.GetNextNo());

            // Compresses up to the last forecast number; with next number 100 and 20 forecasts
            // that is 119.
            _compressDataCache.CompressData(_realisticChannel.GetNextNo() + _predictDatas.Count - 1);
        }

        /// <summary>
        /// compress data
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        private CompressDataValue CalcMinMaxDataFrowRaw(long start, long end)
        {
            double min = double.NaN;
            double max = double.NaN;

            CalcMinMaxDataFromRaw(start, end, out min, out max);

            return new CompressDataValue { min = min, max = max };
        }


        /// <summary>
        /// 基于原始数据获取实例数据的统计值。
        /// 只有start no在Origin no和next no之间，end no在next no和next
        ///     no之间才可以调用，接口无滤波！！！
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        private void CalcMinMaxDataFromRaw(long start, long end, out double min, out double max)
        {
            min = double.NaN;
            max = double.NaN;

            // Converts sample numbers to list indexes and clamps them to the list, so out-of-range
            // ends are cut rather than thrown on.
            int start_index = (int)(start - _realisticChannel.GetNextNo());
            int end_index = (int)(end - _realisticChannel.GetNextNo());
            if (start_index < 0)
                start_index = 0;
            if (end_index >= _predictDatas.Count)
                end_index = _predictDatas.Count - 1;

            CalcMinMaxDataFromRawIndex(start_index, end_index, out min, out max);
        }


        /// <summary>
        /// 基于原始数据获取统计值。输入index下标而非dataNo，便于重用。
        /// 只有start no大于等于0且小于_datas.Count，end no大于等于0小于_datas.Count才可以调用，接口无滤波！！！
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        private void CalcMinMaxDataFromRawIndex(int startIndex, int endIndex, out double min, out double max)
        {
            min = double.NaN;
            max = double.NaN;

            // NaN values are skipped; if all are NaN both results stay NaN.
            for (int i = startIndex; i <= endIndex; i++)
            {
                if (!double.IsNaN(_predictDatas[i]))
                {
                    if (double.IsNaN(min) || min > _predictDatas[i])
                    {
                        min = _predictDatas[i];
                    }
                    if (double.IsNaN(max) || max < _predictDatas[i])
                    {
                        max = _predictDatas[i];
                    }
                }
            }
        }

        private CompressDataValue MergeCompressData(CompressDataValue a, CompressDataValue b)
        {
            double min = a.min;
            double max = a.max;

            // A NaN side counts as empty, so merging with an empty block keeps the other block's
            // value.
            if (double.IsNaN(min) || (!double.IsNaN(b.min) && min > b.min))
            {
                min = b.min;
            }
            if (double.IsNaN(max) || (!double.IsNaN(b.max) && max < b.max))
            {
                max = b.max;
            }

            return new CompressDataValue { min = min, max = max };
        }

        /// <summary>
        /// when predict data is combined with realistic data, there maybe inconsist
        ///     use max(xx1,xxx2), min(xx1,xx2)
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        private void CalcMinMaxDataUsingCache(long start, long end, out double min, out double max)
        {
            // IMPORTANT: Please ensure the MergeCompressData's validity for all Compress Types:
            //  1. Min, Max: need seperate handle.
            //  2. Average: need weighting average.
            //  3. LastValue: need seperate handle
            //  4. Compress: need handle.
            CompressDataValue compressValue = _compressDataCache.GetCompressData(start, end);
            min = compressValue.min;
            max = compressValue.max;
        }

        private int GetCompressPeriod()
        {
            // The block size of the cache is the same count used by the typed channels for
            // compression.
            return ChannelData<Int16>.dataNumToCompress;
        }

        /// <summary>
        /// reset compress data
        /// </summary>
        private void ResetCompressData()
        {
            _compressDataCache.Clear();
        }

        private struct CompressDataValue
        {
            public double min;
            public double max;
        }
        #endregion
    }
}

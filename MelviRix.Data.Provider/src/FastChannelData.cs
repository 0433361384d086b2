/*
 * Holds one channel's samples as 16-bit raw values and converts them on read with raw * Scale +
 * Offset, mapping three reserved raw codes to NaN, float max and float min. Samples are addressed
 * by data number, with originNo being the number of dataList[0]. Appending pads gaps with zeros,
 * and LimitDataNum trims the head, advancing originNo and originTime. Each append updates running
 * overall min and max values. A CompressDataCache of 1000-sample min/max summaries, filled only by
 * CompressData, lets GetMinMax merge block summaries with raw edge scans; it is not serialized and
 * is recreated empty after deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Only fields marked DataMember are serialized; the compression cache is rebuilt in
    /// OnDeserialized.
    /// </summary>
    [DataContract]
    public class FastChannelData : IChannel
    {
        /// <summary>
        /// Limit handed to DataReleaseAlgorithm in LimitDataNum; AppendData does not check it.
        /// </summary>
        [DataMember]
        int maxDataNum;
        [DataMember]
        List<Int16> dataList;
        /// <summary>
        /// Running extremes start at the opposite limits so the first valid sample replaces both; a
        /// data number of -1 means no valid sample has been seen yet.
        /// </summary>
        [DataMember]
        Int16 minValue = Int16.MaxValue;
        [DataMember]
        Int16 maxValue = Int16.MinValue;
        [DataMember]
        long minValueDataNo = -1;
        [DataMember]
        long maxValueDataNo = -1;

        /// <summary>
        /// Conversion is applied at read time, so changing Scale or Offset changes how every stored
        /// raw sample reads back.
        /// </summary>
        [DataMember]
        double scale = 1.0;
        public double Scale
        {
            set { scale = value; }
            get { return scale; }
        }
        [DataMember]
        double offset;
        public double Offset
        {
            set { offset = value; }
            get { return offset; }
        }

        [DataMember]
        TagInfo tagInfo;
        /// <summary>
        /// Data number of dataList[0]; the stored range is originNo through originNo + count - 1.
        /// </summary>
        [DataMember]
        long originNo;
        /// <summary>
        /// Time of the sample at originNo; RemoveData advances it together with originNo.
        /// </summary>
        [DataMember]
        DateTime originTime;
        [DataMember]
        double interval;
        [DataMember]
        bool alarmHold;

        /// <summary>
        /// Each cached summary covers 1000 consecutive data numbers, with block starts at multiples
        /// of 1000 because the offset is 0.
        /// </summary>
        public const int dataNumToCompress = 1000;
        CompressDataCache<CompressDataValue> _compressDataCache;

        /// <summary>
        /// Raw code for no data: statistics and min/max scans skip it, and reads return NaN.
        /// </summary>
        const Int16 illegalDataValue = Int16.MinValue;
        const Int16 maxDataValue = Int16.MaxValue;
        const Int16 minDataValue = Int16.MinValue + 1;

        public FastChannelData(TagInfo tagInfo, long originNo, DateTime originTime, double interval, int maxDataNum)
        {
            this.dataList = new List<short>();

            // Both callbacks index dataList relative to originNo, so every range the cache asks
            // for must lie inside the stored samples.
            _compressDataCache = new CompressDataCache<CompressDataValue>(
                dataNumToCompress,
                compressOffset: 0,
                startDataNo: 0,
                calcFunc: (s, e) => CalcMinMaxDataFrowRaw(s, e),
                mergeFunc: (a, b) => MergeCompressData(a, b));

            this.minValue = Int16.MaxValue;
            this.maxValue = Int16.MinValue;
            this.minValueDataNo = -1;
            this.maxValueDataNo = -1;

            this.tagInfo = tagInfo;
            this.originNo = originNo;
            this.originTime = originTime;
            this.interval = interval;
            this.maxDataNum = maxDataNum;

            this.alarmHold = false;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Deserialization does not run the constructor, so without this line the field would
            // be null; the new cache starts at number 0 and is realigned to originNo by the next
            // CompressData().
            _compressDataCache = new CompressDataCache<CompressDataValue>(dataNumToCompress, 0, 0, CalcMinMaxDataFrowRaw, MergeCompressData);
        }

        public List<float> GetFloatDataList()
        {
            List<float> fDataList = new List<float>(dataList.Count);
            // Scales every raw value, including the reserved codes that CalcValue maps specially.
            dataList.ForEach(d => fDataList.Add((float)(d * scale + offset)));
            return fDataList;
        }
        /// <summary>
        /// This channel keeps no per-sample status.
        /// </summary>
        public bool DataStatusExist { get { return false; } }

        public TagInfo GetTagInfo()
        {
            return tagInfo;
        }
        public bool IsFraming { get { return tagInfo.IsFraming(); } }
        public void GetAlarmSetting(int level, out AlarmSetting alarm)
        {
            alarm = new AlarmSetting();
            // level is used directly as the index into alarmTypes and alarmValues.
            alarm.type = tagInfo.channelInfo.alarmTypes[level];
            alarm.value = tagInfo.channelInfo.alarmValues[level];
        }
        public int GetDataType()
        {
            return tagInfo.dataType;
        }
        public int GetDeciPos()
        {
            return tagInfo.channelInfo.decimalPoint;
        }
        public string GetUnit()
        {
            // A null unit reads as an empty string.
            return tagInfo.channelInfo.unit ?? "";
        }
        public long GetOriginNo()
        {
            return originNo;
        }
        public void SetOriginNo(long no)
        {
            originNo = no;
        }
        public long GetNextNo()
        {
            // Number the next appended sample would get, e.g. originNo 500 with 300 samples gives
            // 800.
            return originNo + (long)dataList.Count;
        }
        public DateTime GetOriginTime()
        {
            return originTime;
        }
        public void SetOriginTime(DateTime time)
        {
            originTime = time;
        }
        public double GetInterval()
        {
            return interval;
        }
        public void SetInterval(double interval)
        {
            this.interval = interval;
        }
        public int GetDataNum()
        {
            return dataList.Count;
        }
        /// <summary>
        /// A number outside the stored range leaves data 0 and status NoData.
        /// </summary>
        public void GetData(long no, out double data, out DataStatus status, out byte alarm)
        {
            data = 0;
            status = DataStatus.NoData;
            alarm = 0;

            if (dataList.Count > 0)
            {
                long firstDataNo = originNo;
                long lastDataNo = originNo + dataList.Count - 1;

                if (no >= firstDataNo && no <= lastDataNo)
                {
                    int index = (int)(no - firstDataNo);
                    data = CalcValue(dataList[index]);
                    status = DataStatus.Normal;
                    alarm = 0;
                }
            }
        }
        public void GetData(long no, out double data, out UInt16 status)
        {
            data = 0;
            // Status is 0x300 when the number is outside the stored range and 0 when a value is
            // found.
            status = 0x300;

            if (dataList.Count > 0)
            {
                long firstDataNo = originNo;
                long lastDataNo = originNo + dataList.Count - 1;

                if (no >= firstDataNo && no <= lastDataNo)
                {
                    int index = (int)(no - firstDataNo);
                    data = CalcValue(dataList[index]);
                    status = 0;
                }
            }
        }
        /// <summary>
        /// Reads the newest sample.
        /// </summary>
        public void GetData(out double data, out DataStatus status, out byte alarm)
        {
            data = 0;
            status = DataStatus.NoData;
            alarm = 0;

            if (dataList.Count > 0)
            {
                int index = dataList.Count - 1;
                data = CalcValue(dataList[index]);
                status = DataStatus.Normal;
                alarm = 0;
            }
        }
        public void GetAlarm(long no, out byte alarm)
        {
            alarm = 0;
        }
        public void GetMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm)
        {
            // When the range is reversed or the channel is empty, min stays Double.MaxValue and
            // max stays Double.MinValue, with status NoData | Invalid | Predict.
            min = Double.MaxValue;
            max = Double.MinValue;
            status = DataStatus.Normal;
            alarm = 0;

            if ((start <= end) && dataList.Count > 0)
            {
                // Clamps both ends into the stored range, e.g. a request for 0-5000 on samples
                // 1000-2999 queries 1000-2999; the cache callbacks need this.
                LimitDataNo(ref start);
                LimitDataNo(ref end);

                // A range with no valid sample comes back as NaN for min and max.
                CompressDataValue cData = _compressDataCache.GetCompressData(start, end);

                min = cData.min;
                max = cData.max;

                if (min == Double.MaxValue)
                {
                    min = Double.NaN;
                }
                if (max == Double.MinValue)
                {
                    max = Double.NaN;
                }
            }
            else
            {
                status = DataStatus.NoData | DataStatus.Invalid | DataStatus.Predict;
            }
        }

        /// <summary>
        /// No separate filtering is applied; the result is the same as GetMinMax.
        /// </summary>
        public void GetNormalMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm)
        {
            GetMinMax(start, end, out min, out max, out status, out alarm);
        }

        /// <summary>
        /// Overall maximum since construction; before any valid sample, dataNo is -1 and the value
        /// is NaN, because maxValue still holds the no-data code.
        /// </summary>
        public double GetMax(out long dataNo)
        {
            dataNo = maxValueDataNo;
            return CalcValue(maxValue);
        }
        /// <summary>
        /// Before any valid sample, dataNo is -1 and the value is float max, because minValue still
        /// holds the code that CalcValue maps to float max.
        /// </summary>
        public double GetMin(out long dataNo)
        {
            dataNo = minValueDataNo;
            return CalcValue(minValue);
        }
        public double GetAverage(out int dataNum)
        {
            throw new NotSupportedException();
        }
        public double GetAverage(long start, long end, out int dataNum)
        {
            throw new NotSupportedException();
        }
        public object GetDataList()
        {
            // Returns the internal list itself, not a copy.
            return dataList;
        }
        public object GetDataList(long startNo, long endNo)
        {
            // Both ends must be stored, e.g. with originNo 1000 and 500 samples, the range
            // 1200-1300 returns 101 samples in a new list; any end outside the stored range gives
            // null.
            int startPos = (int)(startNo - originNo);
            int endPos = (int)(endNo - originNo);

            if (startPos >= 0 && startPos < dataList.Count &&
                endPos >= 0 && endPos < dataList.Count)
            {
                int num = endPos - startPos + 1;
                return dataList.GetRange(startPos, num);
            }

            return null;
        }
        public List<ushort> GetStatusList()
        {
            throw new NotSupportedException();
        }

        public int GetScanSize()
        {
            // Each scan value is a 4-byte float.
            return sizeof(float);
        }
        public byte[] GetScanData(long dataNo)
        {
            double data;
            ushort status;
            GetData(dataNo, out data, out status);
            // The status is ignored, so an out-of-range number yields the bytes of 0.
            return BitConverter.GetBytes((float)data);
        }
        public void AppendData(long dataNo, byte[] buffer, ref int pos)
        {
            throw new NotSupportedException();
        }
        public void AppendData(long dataNo, object dataList, List<ushort> statusList)
        {
            // Padding first makes the new data start exactly at dataNo when dataNo is beyond
            // GetNextNo; otherwise nothing is padded and the data goes at the current end.
            AppendLackData(dataNo);
            // The object must be a List<Int16>; any other type throws InvalidCastException.
            this.dataList.AddRange((List<Int16>)dataList);
            // The statistics scan starts at dataNo, so padding zeros added before it are not
            // counted.
            UpdateStatistic(dataNo);
        }
        public void AppendLackData(long dataNo)
        {
            long nextNo = GetNextNo();

            if (dataNo > nextNo)
            {
                // E.g. with next number 800 and dataNo 805, five zeros fill 800-804; they are
                // ordinary raw values and read back as Offset.
                int lackSize = (int)(dataNo - nextNo);

                while (lackSize-- > 0)
                {
                    dataList.Add(0);
                }
            }
        }
        public bool UpdateData(long dataNo, byte[] buffer, ref int pos)
        {
            throw new NotSupportedException();
        }
        public void LimitDataNum()
        {
            // DataReleaseAlgorithm decides how many head samples to drop, given the limit and the
            // current count.
            int numToRemove = DataReleaseAlgorithm.CalcDataNumToRemove(maxDataNum, GetDataNum());

            if (numToRemove > 0)
            {
                RemoveData(numToRemove);

                // Runs after RemoveData so the cache drops blocks that now precede originNo;
                // originNo must exceed the cache's valid start, or OnHeadDataExpired throws.
                _compressDataCache.OnHeadDataExpired(originNo);
            }
        }
        public void AckAlarm()
        {
            alarmHold = false;
        }
        public bool GetAlarmHold()
        {
            return alarmHold;
        }
        public void SetAlarmHold(bool hold)
        {
            alarmHold = hold;
        }
        public void CompressData()
        {
            // Realigns the cache to originNo, and any change clears every block; after
            // LimitDataNum the cache start already equals originNo, so blocks survive.
            _compressDataCache.AdjustStartDataNo(originNo);

            long endDataNo = GetNextNo() - 1;
            // Adds only complete blocks up to the last stored number, e.g. with originNo 1500,
            // next number 4200 and no blocks yet, it stores 2000-2999 and 3000-3999.
            _compressDataCache.CompressData(endDataNo);
        }

        public void CompressData(long startNo, long endNo)
        {
            // Refreshes stored blocks overlapping startNo..endNo; blocks not yet created are left
            // for CompressData().
            _compressDataCache.RecompressData(startNo, endNo);
        }

        public byte[] ConvertToDataBuffer(double value, DataStatus status, byte alarm)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Three reserved codes skip scaling: no-data reads as NaN, Int16.MaxValue as float max and
        /// Int16.MinValue + 1 as float min. Any other raw value becomes raw * scale + offset, e.g.
        /// 250 with scale 0.1 and offset -5 gives 20.
        /// </summary>
        private float CalcValue(Int16 rawData)
        {
            float ret = 0;

            if (rawData == illegalDataValue)
            {
                ret = Single.NaN;
            }
            else if (rawData == maxDataValue)
            {
                ret = Single.MaxValue;
            }
            else if (rawData == minDataValue)
            {
                ret = Single.MinValue;
            }
            else
            {
                ret = (float)(rawData * scale + offset);
            }

            return ret;
        }

        /// <summary>
        /// Clamps into originNo..originNo + count - 1; GetMinMax calls it only when the list is
        /// non-empty, which a valid upper bound needs.
        /// </summary>
        private void LimitDataNo(ref long dataNo)
        {
            if (dataNo < originNo)
            {
                dataNo = originNo;
            }
            else if (dataNo > originNo + dataList.Count - 1)
            {
                dataNo = originNo + dataList.Count - 1;
            }
        }

        private void RemoveData(int num)
        {
            // Caps at the current count, so asking for more than exists empties the list.
            int remove_count = (num < dataList.Count) ? num : dataList.Count;
            dataList.RemoveRange(0, remove_count);

            originNo += remove_count;
            // interval is taken in seconds: interval 0.01 with 500 samples removed advances
            // originTime by 5000 ms, and the millisecond total is cast to int.
            originTime += new TimeSpan(0, 0, 0, 0, (int)(interval * 1000 * remove_count));
        }

        private void UpdateStatistic(long startDataNo)
        {
            // Only strict comparisons replace the extremes, so ties keep the earliest data number;
            // the no-data code is skipped.
            for (long i = startDataNo; i < GetNextNo(); i++)
            {
                int pos = (int)(i - originNo);
                Int16 data = dataList[pos];

                if (data != illegalDataValue)
                {
                    if (data < minValue)
                    {
                        minValue = data;
                        minValueDataNo = i;
                    }
                    if (data > maxValue)
                    {
                        maxValue = data;
                        maxValueDataNo = i;
                    }
                }
            }
        }

        /// <summary>
        /// Per-block summary; NaN in a field means the block held no valid sample.
        /// </summary>
        private struct CompressDataValue
        {
            public float min;
            public float max;
        }

        /// <summary>
        /// Indexes raw samples relative to originNo, so startNo..endNo must be stored. No-data
        /// codes are skipped, and min and max stay NaN when no valid sample remains; the other
        /// reserved codes are compared as raw numbers and converted by CalcValue.
        /// </summary>
        CompressDataValue CalcMinMaxDataFrowRaw(long startNo, long endNo)
        {
            Int16 min = Int16.MaxValue, max = Int16.MinValue;
            for (long lngl = startNo; lngl <= endNo; lngl++)
            {
                int pos = (int)(lngl - originNo);
                if (dataList[pos] != illegalDataValue && dataList[pos] < min)
                {
                    min = dataList[pos];
                }
                if (dataList[pos] != illegalDataValue && dataList[pos] > max)
                {
                    max = dataList[pos];
                }
            }

            float fmin = Single.NaN;
            float fmax = Single.NaN;
            if (min != Int16.MaxValue)
            {
                fmin = CalcValue(min);
            }
            if (max != Int16.MinValue)
            {
                fmax = CalcValue(max);
            }

            return new CompressDataValue
            {
                min = fmin,
                max = fmax,
            };
        }

        /// <summary>
        /// A NaN in a is replaced by b's value and a NaN in b is ignored, e.g. (NaN, NaN) with
        /// (1.5, 3.0) gives (1.5, 3.0), and (2.0, 4.0) with (NaN, NaN) stays (2.0, 4.0).
        /// </summary>
        CompressDataValue MergeCompressData(CompressDataValue a, CompressDataValue b)
        {
            float min = a.min, max = a.max;
            if (Single.IsNaN(min) || (!Single.IsNaN(b.min) && min > b.min))
            {
                min = b.min;
            }
            if (Single.IsNaN(max) || (!Single.IsNaN(b.max) && max < b.max))
            {
                max = b.max;
            }

            return new CompressDataValue
            {
                min = min,
                max = max,
            };
        }


    }
}

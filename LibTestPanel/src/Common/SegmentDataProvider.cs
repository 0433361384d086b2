/*
 * Wraps an existing data provider and pairs it with a fixed, inclusive range of data numbers. A
 * consumer that calls GetDataRange sees only that segment, while every other call reads or writes
 * the wrapped provider. The range is checked once against the wrapped provider's OriginNo and
 * NextNo at construction and does not change afterwards. No state is kept apart from the wrapped
 * reference and the two bounds, so later appends to the wrapped provider show through immediately.
 */
namespace MelviRix.Test.Panel.Common
{
    using MelviRix.Data.Core;
    using System;
    using System.Collections.Generic;
    
    /// <summary>
    /// Passes every member except GetDataRange straight to the wrapped provider. The stored segment
    /// bounds are checked and kept, and GetDataRange reports them; queries and appends act on the
    /// whole raw data, not just the segment.
    /// </summary>
    public class SegmentDataProvider : IDataProvider
    {
        /// <summary>
        /// Target of every forwarded call; set once in the constructor and never reassigned.
        /// </summary>
        private IDataProvider _rawDataProvider;
        private long _startNo;
        /// <summary>
        /// Inclusive upper bound: the constructor requires it to be below NextNo, so it names an
        /// existing record.
        /// </summary>
        private long _endNo;

        public SegmentDataProvider(IDataProvider rawDataProvider, long startNo, long endNo)
        {
            // OriginNo is treated as inclusive and NextNo as exclusive: with OriginNo 100 and
            // NextNo 200, start 100 and end 199 pass, while end 200 or start 99 throws.
            if(startNo < rawDataProvider.OriginNo || endNo >= rawDataProvider.NextNo)
            {
                throw new ArgumentOutOfRangeException(string.Format("startNo is: {0}, endNo is: {1}, is not in the raw data provider's data range.", startNo, endNo));
            }

            // Fields are assigned only after the check, so a rejected range leaves no partly built
            // instance.
            _rawDataProvider = rawDataProvider;
            _startNo = startNo;
            _endNo = endNo;
        }

        public double Interval
        {
            get { return _rawDataProvider.Interval; }
        }

        public int TagNum
        {
            get { return _rawDataProvider.TagNum; }
        }

        public List<TagInfo> Tags
        {
            get { return _rawDataProvider.Tags; }
        }

        /// <summary>
        /// Reports the wrapped provider's count, not the number of records between _startNo and
        /// _endNo.
        /// </summary>
        public int DataNum
        {
            get { return _rawDataProvider.DataNum; }
        }

        public DateTime OriginTime
        {
            get { return _rawDataProvider.OriginTime; }
        }

        public long OriginNo
        {
            get { return _rawDataProvider.OriginNo; }
        }

        public long NextNo
        {
            get { return _rawDataProvider.NextNo; }
        }

        [Obsolete]
        public int MarkNum
        {
            get { return _rawDataProvider.MarkNum; }
        }

        public void AckAlarm()
        {
            _rawDataProvider.AckAlarm();
        }

        public long AppendData(long dataNo, byte[] dataBuffer)
        {
            return _rawDataProvider.AppendData(dataNo, dataBuffer);
        }
        
        public long AppendData(long dataNo, byte[] dataBuffer, ref int pos)
        {
            return _rawDataProvider.AppendData(dataNo, dataBuffer, ref pos);
        }

        /// <summary>
        /// Data appended here lands in the wrapped provider and may move its NextNo past _endNo;
        /// the stored segment bounds do not grow with it.
        /// </summary>
        public void AppendData(IDataProvider provider)
        {
             _rawDataProvider.AppendData(provider);
        }

        public long AppendLackData(long dataNo)
        {
            return _rawDataProvider.AppendLackData(dataNo);
        }

        [Obsolete]
        public void AppendMark(DataMark mark)
        {
             _rawDataProvider.AppendMark(mark);
        }

        public long CreateBarricade()
        {
            return _rawDataProvider.CreateBarricade();
        }

        public void GetAlarm(int channelIndex, long dataNo, out byte alarm)
        {
             _rawDataProvider.GetAlarm(channelIndex, dataNo, out alarm);
        }

        public bool GetAlarmHold()
        {
            return _rawDataProvider.GetAlarmHold();
        }

        public void GetAverage(int channelIndex, out int dataNum, out double average)
        {
             _rawDataProvider.GetAverage(channelIndex, out dataNum, out average);
        }

        /// <summary>
        /// The startNo and endNo given here go to the wrapped provider unchanged; they are not
        /// clipped to the segment bounds.
        /// </summary>
        public void GetAverage(int channelIndex, long startNo, long endNo, out int dataNum, out double average)
        {
             _rawDataProvider.GetAverage(channelIndex, startNo, endNo, out dataNum, out average);
        }

        public IChannel GetChannel(int index)
        {
            return _rawDataProvider.GetChannel(index);
        }

        /// <summary>
        /// As in the ranged averaging overload, the requested range is passed through as is, so
        /// segment data is obtained only by first reading the bounds from GetDataRange.
        /// </summary>
        public void GetData(long startNo, long endNo, out IDataProvider provider)
        {
             _rawDataProvider.GetData(startNo, endNo, out provider);
        }

        public void GetData(int channelIndex, long dataNo, out double data, out DataStatus status, out byte alarm)
        {
             _rawDataProvider.GetData(channelIndex, dataNo, out data, out status, out alarm);
        }

        public void GetData(int channelIndex, long dataNo, out double data, out ushort status)
        {
             _rawDataProvider.GetData(channelIndex, dataNo, out data, out status);
        }

        public void GetData(int channelIndex, out double data, out DataStatus status, out byte alarm)
        {
             _rawDataProvider.GetData(channelIndex, out data, out status, out alarm);
        }

        public long GetDataNo(DateTime time)
        {
            return _rawDataProvider.GetDataNo(time);
        }

        /// <summary>
        /// Returns the segment range, _startNo and _endNo.
        /// </summary>
        public void GetDataRange(out long start, out long end)
        {
             // Both values come from the constructor and are fixed, so repeated calls return the
             // same pair even after the wrapped provider grows.
             start = _startNo;
             end = _endNo;
        }

        [Obsolete]
        public bool GetMark(int markNo, out DataMark mark)
        {
            return _rawDataProvider.GetMark(markNo, out mark);
        }

        public void GetMax(int channelIndex, out long dataNo, out double max)
        {
             _rawDataProvider.GetMax(channelIndex, out dataNo, out max);
        }

        public void GetMin(int channelIndex, out long dataNo, out double min)
        {
             _rawDataProvider.GetMin(channelIndex, out dataNo, out min);
        }

        public void GetMinMax(int channelIndex, long startNo, long endNo, out double min, out double max, out DataStatus status, out byte alarm)
        {
             _rawDataProvider.GetMinMax(channelIndex, startNo, endNo, out min, out max, out status, out alarm);
        }

        public byte[] GetScanData(long dataNo)
        {
            return _rawDataProvider.GetScanData(dataNo);
        }

        public int GetScanSize()
        {
            return _rawDataProvider.GetScanSize();
        }

        public bool GetTime(long dataNo, out DateTime time)
        {
            return _rawDataProvider.GetTime(dataNo, out time);
        }

        public void RemoveBarricade(long id)
        {
             _rawDataProvider.RemoveBarricade(id);
        }

        /// <summary>
        /// Overwrites a record in the wrapped provider whether or not dataNo lies inside the
        /// segment; the result is the wrapped call's return value.
        /// </summary>
        public bool UpdataData(long dataNo, byte[] dataBuffer)
        {
            return _rawDataProvider.UpdataData(dataNo, dataBuffer);
        }

        public void UpdateBarricade(long id, long dataNo)
        {
             _rawDataProvider.UpdateBarricade(id, dataNo);
        }
    }
}

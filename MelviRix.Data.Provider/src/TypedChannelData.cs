using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider.TypedChannelData
{
    /// <summary>
    /// Channel of one stored type for LowDelayDataProvider; the storage and rules are those of
    /// ChannelData, the type follows the tag's allocation type (Bool is kept as one byte).
    /// </summary>
    class BoolChannelData : ChannelData<byte>
    {
        public BoolChannelData(TagInfo tagInfo, long originNo, DateTime originTime, double interval, int maxDataNum, bool statusExist = true)
            : base(tagInfo, originNo, originTime, interval, maxDataNum, statusExist)
        {
        }
    }

    class ShortChannelData : ChannelData<Int16>
    {
        public ShortChannelData(TagInfo tagInfo, long originNo, DateTime originTime, double interval, int maxDataNum, bool statusExist = true)
            : base(tagInfo, originNo, originTime, interval, maxDataNum, statusExist)
        {
        }
    }

    class UShortChannelData : ChannelData<UInt16>
    {
        public UShortChannelData(TagInfo tagInfo, long originNo, DateTime originTime, double interval, int maxDataNum, bool statusExist = true)
            : base(tagInfo, originNo, originTime, interval, maxDataNum, statusExist)
        {
        }
    }

    class Int32ChannelData : ChannelData<Int32>
    {
        public Int32ChannelData(TagInfo tagInfo, long originNo, DateTime originTime, double interval, int maxDataNum, bool statusExist = true)
            : base(tagInfo, originNo, originTime, interval, maxDataNum, statusExist)
        {
        }
    }

    class UInt32ChannelData : ChannelData<UInt32>
    {
        public UInt32ChannelData(TagInfo tagInfo, long originNo, DateTime originTime, double interval, int maxDataNum, bool statusExist = true)
            : base(tagInfo, originNo, originTime, interval, maxDataNum, statusExist)
        {
        }
    }

    class FloatChannelData : ChannelData<float>
    {
        public FloatChannelData(TagInfo tagInfo, long originNo, DateTime originTime, double interval, int maxDataNum, bool statusExist = true)
            : base(tagInfo, originNo, originTime, interval, maxDataNum, statusExist)
        {
        }
    }

    class DoubleChannelData : ChannelData<Double>
    {
        public DoubleChannelData(TagInfo tagInfo, long originNo, DateTime originTime, double interval, int maxDataNum, bool statusExist = true)
            : base(tagInfo, originNo, originTime, interval, maxDataNum, statusExist)
        {
        }
    }

    /// <summary>
    /// Ring buffer of whole scan records (all channels of one data number laid end to end), kept
    /// beside the channels so a record can be read without visiting every channel.
    /// Numbers not held, and numbers filled in for missing data, read as the origin record the
    /// buffer was built with (the provider's record for a number no channel holds).
    /// </summary>
    class ScanDataBuffer
    {
        private readonly object lockObj = new object();
        private readonly List<byte[]> records = new List<byte[]>();
        private readonly int maxDataNum;
        private readonly int scanSize;
        private readonly byte[] originScan;
        private long originNo;
        private DateTime originTime;
        private double interval;

        public ScanDataBuffer(long originNo, DateTime originTime, double interval, int maxDataNum, int scanSize, byte[] originScan)
        {
            this.originNo = originNo;
            this.originTime = originTime;
            this.interval = interval;
            this.maxDataNum = maxDataNum;
            this.scanSize = scanSize;
            this.originScan = new byte[scanSize];
            if (originScan != null)
            {
                Array.Copy(originScan, this.originScan, Math.Min(scanSize, originScan.Length));
            }
        }

        public long GetNextNo()
        {
            lock (lockObj)
            {
                return originNo + records.Count;
            }
        }

        public void SetOriginNo(long no)
        {
            lock (lockObj)
            {
                originNo = no;
            }
        }

        public void SetOriginTime(DateTime time)
        {
            lock (lockObj)
            {
                originTime = time;
            }
        }

        public void SetInterval(double interval)
        {
            lock (lockObj)
            {
                this.interval = interval;
            }
        }

        /// <summary>
        /// Gets a copy of the record of dataNo.
        /// </summary>
        public byte[] GetScanData(long dataNo)
        {
            byte[] scan = new byte[scanSize];
            lock (lockObj)
            {
                long index = dataNo - originNo;
                byte[] src = (index >= 0 && index < records.Count) ? records[(int)index] : originScan;
                Array.Copy(src, scan, scanSize);
            }
            return scan;
        }

        /// <summary>
        /// Appends the record at pos of buffer as dataNo; a gap before dataNo is filled first.
        /// </summary>
        public void AppendData(long dataNo, byte[] buffer, int pos)
        {
            byte[] scan = new byte[scanSize];
            Array.Copy(buffer, pos, scan, 0, scanSize);
            lock (lockObj)
            {
                FillLack(dataNo);
                records.Add(scan);
            }
        }

        /// <summary>
        /// Overwrites the held record of dataNo with the record at pos of buffer.
        /// </summary>
        public bool UpdateData(long dataNo, byte[] buffer, int pos)
        {
            lock (lockObj)
            {
                long index = dataNo - originNo;
                if (index < 0 || index >= records.Count || pos < 0 || pos + scanSize > buffer.Length)
                {
                    return false;
                }
                Array.Copy(buffer, pos, records[(int)index], 0, scanSize);
                return true;
            }
        }

        /// <summary>
        /// Fills the numbers up to dataNo (exclusive) with the origin record.
        /// </summary>
        public void AppendLackData(long dataNo)
        {
            lock (lockObj)
            {
                FillLack(dataNo);
            }
        }

        /// <summary>
        /// Removes the oldest records by the same rule as the channels.
        /// </summary>
        public void LimitDataNum()
        {
            lock (lockObj)
            {
                int removeNum = Math.Min(DataReleaseAlgorithm.CalcDataNumToRemove(maxDataNum, records.Count), records.Count);
                if (removeNum > 0)
                {
                    records.RemoveRange(0, removeNum);
                    originNo += removeNum;
                    originTime = DataProviderHelper.AddInterval(originTime, interval, removeNum);
                }
            }
        }

        private void FillLack(long dataNo)
        {
            long gap = dataNo - (originNo + records.Count);
            if (gap <= 0)
            {
                return;
            }
            if (gap >= maxDataNum)
            {
                // Filler records would all be dropped again: start over at dataNo.
                records.Clear();
                originTime = DataProviderHelper.AddInterval(originTime, interval, (int)(dataNo - originNo));
                originNo = dataNo;
                return;
            }
            for (long i = 0; i < gap; i++)
            {
                records.Add((byte[])originScan.Clone());
            }
        }
    }
}

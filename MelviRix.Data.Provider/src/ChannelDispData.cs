/*
 * Keeps a channel's history as one min/max pair per record (DispData<T>) in the inherited
 * dataList, where a record's index is its data number minus originNo, with an optional parallel
 * statusList of 16-bit status words. ParseDataPart turns incoming scan bytes into pairs.
 * GetScanData and ConvertToDataBuffer turn pairs back into scan bytes through MakeScanData, which
 * writes the status word ahead of min and max. The display reads (GetData and the min/max
 * GetValue) scale values with TransDataByDeciPos, while GetRawValue and the scan path use stored
 * values unchanged. UpdateStatistic and the two range methods fold records into extremes and treat
 * over-range statuses separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// These KnownType entries let data contract serialization accept ChannelData of the listed
    /// element types where a broader type is declared. T must be the element type that the
    /// channel's data type maps to, because ParseDataPart casts through object to
    /// DispData&lt;T&gt;.
    /// </summary>
    [DataContract]
    [KnownType("GetTypes")]
    [KnownType(typeof(ChannelData<byte>))]
    [KnownType(typeof(ChannelData<bool>))]
    [KnownType(typeof(ChannelData<short>))]
    [KnownType(typeof(ChannelData<ushort>))]
    [KnownType(typeof(ChannelData<int>))]
    [KnownType(typeof(ChannelData<uint>))]
    [KnownType(typeof(ChannelData<float>))]
    [KnownType(typeof(ChannelData<double>))]
    internal class ChannelDispData<T> : ChannelData<DispData<T>>, IDispChannel where T : new()
    {
        public ChannelDispData(TagInfo tagInfo, long originNo, DateTime originTime, double interval, int maxDataNum, bool statusExist = true)
            : base(tagInfo, originNo, originTime, interval, maxDataNum, statusExist)
        {
        }

        //
        // IDispChannel
        //
        #region IDispChannel

        /// <summary>
        /// データ番号を元に最小値と最大値を得ます。
        /// </summary>
        /// <param name="no"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="status"></param>
        /// <param name="alarm"></param>
        public void GetData(long no, out double min, out double max, out DataStatus status, out byte alarm)
        {
            // These defaults come back unchanged when the list is empty or the number is outside
            // the stored range.
            min = 0.0;
            max = 0.0;
            status = DataStatus.InternalError;
            alarm = 0;
            if (dataList.Count > 0)
            {
                long startNo = this.originNo;
                // The valid numbers run from originNo to originNo + Count - 1. For example, origin
                // 100 with 5 records accepts 100 to 104, and number 103 maps to index 3.
                long endNo = this.originNo + dataList.Count - 1;
                if (no >= startNo && no <= endNo)
                {
                    int index = (int)(no - startNo);
                    this.GetValue(index, out min, out max);
                    var stsVal = this.GetStatusValue(index);
                    // Bits 8 to 11 of the stored word become the status and the low byte becomes
                    // the alarm. For example, 0x0203 gives status value 2 and alarm 3.
                    status = (DataStatus)((stsVal & 0x0f00) >> 8);
                    alarm = (byte)(stsVal & 0xff);
                    // With no status list there is no stored status, so a NaN min or max is the
                    // only way this method reports a bad record.
                    if (null == statusList)
                    {
                        if (Double.IsNaN(min) || Double.IsNaN(max))
                        {
                            status = DataStatus.InternalError;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// データ番号を元に最小値と最大値を得ます。
        /// </summary>
        /// <param name="no"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="status"></param>
        public void GetData(long no, out double min, out double max, out ushort status)
        {
            min = 0.0;
            max = 0.0;
            // The value 0x300 is returned as is when no record matches. Otherwise the stored
            // status word is returned whole, not split into status and alarm.
            status = 0x300;
            if (dataList.Count > 0)
            {
                long startNo = this.originNo;
                long endNo = this.originNo + dataList.Count - 1;
                if (no >= startNo && no <= endNo)
                {
                    int index = (int)(no - startNo);
                    this.GetValue(index, out min, out max);
                    status = this.GetStatusValue(index);
                }
            }
        }

        /// <summary>
        /// 最後のデータを得ます。
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="status"></param>
        /// <param name="alarm"></param>
        public void GetData(out double min, out double max, out DataStatus status, out byte alarm)
        {
            min = 0.0;
            max = 0.0;
            status = DataStatus.InternalError;
            alarm = 0;
            if (dataList.Count > 0)
            {
                // This always reads the newest stored record, whatever its data number.
                int index = dataList.Count - 1;
                GetValue(index, out min, out max);
                status = (DataStatus)GetStatus(index);
                alarm = GetAlarm(index);
            }
        }


        /// <summary>
        /// MAX/MINの値を得ます
        /// </summary>
        /// <param name="index"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public void GetValue(int index, out double min, out double max)
        {
            min = 0.0;
            max = 0.0;
            if (index >= 0 && index < dataList.Count)
            {
                // Both values are scaled by TransDataByDeciPos. An index outside the list leaves
                // both at 0.0.
                min = TransDataByDeciPos(dataList[index].GetMin());
                max = TransDataByDeciPos(dataList[index].GetMax());
            }
        }

        #endregion


        //
        // IDataChannel
        //
        #region IDataChannel

        /// <summary>
        /// スキャンデータのバッファサイズを得る
        /// </summary>
        /// <returns></returns>
        public override int GetScanSize()
        {
            // The low byte of the data type is the width of one value in bytes, doubled for min
            // and max. The status word adds 2 bytes, so a low byte of 4 with status present gives
            // 10.
            int size = (this.tagInfo.dataType & 0xff) * 2;
            if (this.DataStatusExist)
            {
                size += 2;
            }
            return size;
        }

        /// <summary>
        /// スキャンデータを得る
        /// </summary>
        /// <param name="dataNo"></param>
        /// <returns></returns>
        public override byte[] GetScanData(long dataNo)
        {
            // The index is derived from dataNo with no range check here. Out-of-range handling is
            // left to GetStatusValue and GetRawValue.
            var status = GetStatusValue((int)(dataNo - this.originNo));

            double rawMin; double rawMax;
            // Unscaled stored values are packed here, not the TransDataByDeciPos values that the
            // display reads return.
            GetRawValue(dataNo, out rawMin, out rawMax);
            return MakeScanData(rawMin, rawMax, status);
        }

        /// <summary>
        /// 指定したインデックスの値を得る
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public override double GetValue(int index)
        {
            double value = 0d;
            if (index >= 0 && index < dataList.Count)
            {
                // The result is the midpoint of the stored min and max, without decimal-position
                // scaling. An out-of-range index returns 0.
                value = dataList[index].GetValue();
            }

            return value;
        }

        /// <summary>
        /// 実値を得る
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public override double GetRealValue(int index)
        {
            double value = 0d;
            ushort status = 0;

            if (index >= 0 && index < dataList.Count)
            {
                value = dataList[index].GetValue();
                if (null != this.statusList)
                {
                    status = this.statusList[index];
                }
            }
            // The high byte of the status word is passed as the DataStatus. Status stays 0 when
            // there is no status list or the index is out of range.
            return DataHelper.GetRealValue(value, (DataStatus)((status & 0xff00) >> 8));
        }

        /// <summary>
        /// バッファからデータ系列構造体に変換する
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        protected override DispData<T> ParseDataPart(byte[] buffer, ref int pos)
        {
            DispData<T> data;
            // The allocation type chosen from the channel's data type selects the reader. A T that
            // differs from it makes the cast through object throw InvalidCastException.
            DataType t = DataTypeHelper.GetAllocDataType((DataType)this.GetDataType());
            if (t == DataType.Bool8)
            {
                // For Bool8, any nonzero byte is stored as 1.
                byte min = (buffer[pos] > 0 ? (byte)1 : (byte)0);
                byte max = (buffer[pos + 1] > 0 ? (byte)1 : (byte)0);
                data = (DispData<T>)(object)new DispData<byte>(min, max);
            }
            else if (t == DataType.Int16)
            {
                // Min is read at pos and max immediately after it, one value width apart.
                short min = BitConverter.ToInt16(buffer, pos);
                short max = BitConverter.ToInt16(buffer, pos + 2);
                data = (DispData<T>)(object)new DispData<short>(min, max);
            }
            else if (t == DataType.Word16)
            {
                ushort min = BitConverter.ToUInt16(buffer, pos);
                ushort max = BitConverter.ToUInt16(buffer, pos + 2);
                data = (DispData<T>)(object)new DispData<ushort>(min, max);
            }
            else if (t == DataType.Int32)
            {
                int min = BitConverter.ToInt32(buffer, pos);
                int max = BitConverter.ToInt32(buffer, pos + 4);
                data = (DispData<T>)(object)new DispData<int>(min, max);
            }
            else if (t == DataType.Word32)
            {
                uint min = BitConverter.ToUInt32(buffer, pos);
                uint max = BitConverter.ToUInt32(buffer, pos + 4);
                data = (DispData<T>)(object)new DispData<uint>(min, max);
            }
            else if (t == DataType.Float)
            {
                float min = BitConverter.ToSingle(buffer, pos);
                float max = BitConverter.ToSingle(buffer, pos + 4);
                data = (DispData<T>)(object)new DispData<float>(min, max);
            }
            else if (t == DataType.Double)
            {
                double min = BitConverter.ToDouble(buffer, pos);
                double max = BitConverter.ToDouble(buffer, pos + 8);
                data = (DispData<T>)(object)new DispData<double>(min, max);
            }
            else
            {
                // An unrecognised type stores a default pair, but pos still advances below.
                data = new DispData<T>();
            }
            // This advances past both values by twice the width in the type's low byte, matching
            // the offset at which max was read.
            pos += ((int)t & 0xff) * 2;
            return data;
        }

        /// <summary>
        /// min/maxのデータを更新する
        /// </summary>
        /// <param name="startDataNo"></param>
        protected override void UpdateStatistic(long startDataNo)
        {
            // Every record is visited from startDataNo through the one before GetNextNo().
            // minValue and maxValue carry over between calls, and NaN means no extreme has been
            // recorded yet.
            for (long actualDataNo = startDataNo; actualDataNo < this.GetNextNo(); actualDataNo++)
            {
                int index = (int)(actualDataNo - this.originNo);
                DataStatus status = DataStatus.Normal;
                if (null != statusList)
                {
                    // The high byte of the status word is the DataStatus. Without a status list,
                    // every record counts as Normal.
                    status = (DataStatus)(statusList[index] >> 8);
                }
                if ((byte)status == 0)
                {
                    double min; double max;
                    GetValue(index, out min, out max);
                    // The extreme and the data number where it occurred are updated together.
                    if (Double.IsNaN(minValue) || min < minValue)
                    {
                        minValue = min;
                        this.minValueDataNo = actualDataNo;
                    }
                    if (Double.IsNaN(maxValue) || max > maxValue)
                    {
                        maxValue = max;
                        this.maxValueDataNo = actualDataNo;
                    }
                }
                else if (status == DataStatus.PositiveOver)
                {
                    // Pinning the extreme to Double.MaxValue means no later normal value can
                    // exceed it. Double.MinValue has the same effect for the minimum.
                    maxValue = Double.MaxValue;
                    maxValueDataNo = actualDataNo;
                }
                else if (status == DataStatus.NegativeOver)
                {
                    minValue = Double.MinValue;
                    minValueDataNo = actualDataNo;
                }
            }
        }

        /// <summary>
        /// 変換なし、補正なしデータをスキャンデータバッファに変換する
        /// </summary>
        /// <param name="value"></param>
        /// <param name="status"></param>
        /// <param name="alarm"></param>
        /// <returns></returns>
        public override byte[] ConvertToDataBuffer(double value, DataStatus status, byte alarm)
        {
            // NaN and infinities are stored as 0 rather than encoded.
            if (Double.IsInfinity(value) || Double.IsNaN(value))
            {
                value = 0.0;
            }
            // RetransDataByDeciPos turns the value back into stored units. The same raw value is
            // written as both min and max.
            ushort statusVal = CombineStatus(status, alarm);
            double rawValue = RetransDataByDeciPos(value);
            return MakeScanData(rawValue, rawValue, statusVal);
        }

        /// <summary>
        /// min/maxのデータを取得する
        /// </summary>
        /// <paramref name="start">開始データ番号</paramref>
        /// <paramref name="end">終了データ番号</paramref>
        /// <paramref name="min">取得した最小値</paramref>
        /// <paramref name="max">取得した最大値</paramref>
        /// <paramref name="status">min/maxのデータのステータス</paramref>
        /// <paramref name="alarmSts">アラームステータス（min/maxデータ有効範囲を廃した）</paramref>
        protected override void GetMinMaxData(long start, long end, out double min, out double max, out DataStatus minStatus, out DataStatus maxStatus, out byte alarmSts)
        {
            // The extremes start at opposite limits so the first included record sets them. If no
            // record is included, they stay there and both statuses remain InternalError.
            min = Double.MaxValue;
            max = Double.MinValue;
            minStatus = DataStatus.InternalError;
            maxStatus = DataStatus.InternalError;
            alarmSts = 0;
            for (long i = start; i <= end; i++)
            {
                double datMin = 0.0;
                double datMax = 0.0;
                DataStatus status = DataStatus.Normal;
                byte alarm = 0;
                // The status-and-alarm GetData overload returns scaled values and reports
                // InternalError for numbers outside the stored range, so the check below skips
                // those numbers.
                this.GetData(i, out datMin, out datMax, out status, out alarm);

                // Only Normal and the two over-range statuses take part, and only their alarms are
                // ORed into alarmSts.
                if(status != DataStatus.Normal && status != DataStatus.PositiveOver && status != DataStatus.NegativeOver)
                {
                    continue;
                }
                // Only a record whose status byte is zero widens min and max. Over-range records
                // affect only the statuses.
                if ((byte)status == 0)
                {
                    min = (min < datMin ? min : datMin);
                    max = (max > datMax ? max : datMax);
                }
                alarmSts |= alarm;
                if (status == DataStatus.PositiveOver)
                {
                    maxStatus = DataStatus.PositiveOver;
                }
                else if (status == DataStatus.NegativeOver)
                {
                    minStatus = DataStatus.NegativeOver;
                }
                else if ((byte)status == 0)
                {
                    if (minStatus == DataStatus.InternalError)
                        minStatus = DataStatus.Normal;
                    if (maxStatus == DataStatus.InternalError)
                        maxStatus = DataStatus.Normal;
                }
            }
            // A side that was never set copies the other side. For example, only PositiveOver
            // records leave maxStatus PositiveOver and minStatus becomes PositiveOver too.
            if (minStatus == DataStatus.InternalError)
                minStatus = maxStatus;
            if (maxStatus == DataStatus.InternalError)
                maxStatus = minStatus;
        }

        /// <summary>
        /// min/maxのデータを取得する（オーバーのデータは対象外）
        /// </summary>
        /// <paramref name="start">開始データ番号</paramref>
        /// <paramref name="end">終了データ番号</paramref>
        /// <paramref name="min">取得した最小値</paramref>
        /// <paramref name="max">取得した最大値</paramref>
        /// <paramref name="status">min/maxのデータのステータス</paramref>
        /// <paramref name="alarmSts">アラームステータス</paramref>
        protected override void GetNormalMinMaxData(long start, long end, out double min, out double max, out DataStatus minStatus, out DataStatus maxStatus, out byte alarmSts)
        {
            min = Double.MaxValue;
            max = Double.MinValue;
            minStatus = DataStatus.InternalError;
            maxStatus = DataStatus.InternalError;
            alarmSts = 0;
            for (long i = start; i <= end; i++)
            {
                double datMin = 0.0;
                double datMax = 0.0;
                DataStatus status = DataStatus.Normal;
                byte alarm = 0;
                // Unlike GetMinMaxData, over-range records are ignored here, including their alarm
                // bits.
                this.GetData(i, out datMin, out datMax, out status, out alarm);

                // Both statuses switch to Normal as soon as one zero-status record is found. With
                // no such record, both stay InternalError and min and max keep their starting
                // limits.
                if ((byte)status == 0)
                {
                    min = (min < datMin ? min : datMin);
                    max = (max > datMax ? max : datMax);

                    minStatus = DataStatus.Normal;
                    maxStatus = DataStatus.Normal;
                    alarmSts |= alarm;
                }
            }
        }

        /// <summary>
        /// 生データを取得する
        /// </summary>
        /// <paramref name="dataNo"></paramref>
        /// <paramref name="min"></paramref>
        /// <paramref name="max"></paramref>
        protected void GetRawValue(long dataNo, out double min, out double max)
        {
            min = 0.0;
            max = 0.0;
            // Stored values are returned without decimal-position scaling. An index outside the
            // list gives 0.0 for both.
            int index = (int)(dataNo - this.originNo);
            if (index >= 0 && index < dataList.Count)
            {
                min = dataList[index].GetMin();
                max = dataList[index].GetMax();
            }
        }

        /// <summary>
        /// スキャンデータを生成する
        /// </summary>
        /// <paramref name="min"></paramref>
        /// <paramref name="max"></paramref>
        /// <paramref name="status"></paramref>
        /// <returns></returns>
        private byte[] MakeScanData(double min, double max, ushort status)
        {
            // The layout is an optional 2-byte status word, then min, then max, each as wide as
            // the low byte of the allocation type. For a 2-byte type with status present, the
            // status sits at bytes 0 to 1, min at 2 to 3 and max at 4 to 5.
            int size = GetScanSize();
            byte[] buffer = new byte[size];
            DataType t = DataTypeHelper.GetAllocDataType((DataType)this.tagInfo.dataType);
            int dataSize = (int)t & 0xff;
            int pos = 0;

            if (this.DataStatusExist)
            {
                byte[] b = BitConverter.GetBytes(status);
                int len = 2;
                Array.Copy(b, buffer, len);
                pos += len;
            }

            new List<double>() { min, max }
                .ForEach(d =>
                    {
                        if (t == DataType.Bool8)
                        {
                            // Integer and Bool8 targets are rounded with Math.Round, which by
                            // default sends a midpoint to the even neighbour, so 2.5 is written as
                            // 2.
                            buffer[pos] = (byte)Math.Round(d);
                        }
                        else if (t == DataType.Int16)
                        {
                            byte[] b = BitConverter.GetBytes((short)(Math.Round(d)));
                            Array.Copy(b, 0, buffer, pos, b.Length);
                        }
                        else if (t == DataType.Word16)
                        {
                            byte[] b = BitConverter.GetBytes((ushort)(Math.Round(d)));
                            Array.Copy(b, 0, buffer, pos, b.Length);
                        }
                        else if (t == DataType.Int32)
                        {
                            byte[] b = BitConverter.GetBytes((int)(Math.Round(d)));
                            Array.Copy(b, 0, buffer, pos, b.Length);
                        }
                        else if (t == DataType.Word32)
                        {
                            byte[] b = BitConverter.GetBytes((uint)(Math.Round(d)));
                            Array.Copy(b, 0, buffer, pos, b.Length);
                        }
                        else if (t == DataType.Float)
                        {
                            // Float narrows the double to single precision.
                            byte[] b = BitConverter.GetBytes((float)d);
                            Array.Copy(b, 0, buffer, pos, b.Length);
                        }
                        else if (t == DataType.Double)
                        {
                            byte[] b = BitConverter.GetBytes(d);
                            Array.Copy(b, 0, buffer, pos, b.Length);
                        }
                        // pos advances even for an unrecognised type, leaving those bytes zero.
                        pos += dataSize;
                    });
            return buffer;
        }

        #endregion
    }
}

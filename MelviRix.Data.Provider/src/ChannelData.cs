/*
 * Holds one channel's samples, numbered consecutively from originNo, with an optional parallel
 * list of 16-bit status words, and is serializable as a data contract. AppendData takes samples
 * from a byte buffer or from whole lists, pads any gap through AppendLackData, then updates the
 * alarm hold flag and the running min and max. LimitDataNum drops samples from the head and
 * advances originNo and originTime. Range min/max queries go through a CompressDataCache built
 * over blocks of dataNumToCompress samples with CalcMinMaxDataFrowRaw and MergeCompressData as
 * callbacks. Integer values are stored raw and divided by a power of ten on read, and MakeScanData
 * reverses that when writing buffers.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using System.Runtime.Serialization;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// The fields marked DataMember are what gets serialized, and KnownType names GetTypes so the
    /// closed generic type is accepted on deserialization. T needs a parameterless constructor
    /// because filler samples and unknown data types use new T().
    /// </summary>
    [DataContract()]
    [KnownType("GetTypes")]
    class ChannelData<T> : IChannel where T : new()
    {
        /// <summary>
        /// Block size handed to the compress cache; it also sets the gap limit up to which
        /// AppendLackData fills sample by sample, and the step its shortcut aligns the new originNo
        /// to.
        /// </summary>
        public static readonly int dataNumToCompress = 100;
        /// <summary>
        /// Target sample count; used by LimitDataNum, by the gap threshold and origin offset in
        /// AppendLackData, and by the capacity trimming test in RemoveData.
        /// </summary>
        [DataMember()]
        protected int maxDataNum;

        /// <summary>
        /// dataList[i] is the raw, unscaled sample whose data number is originNo + i.
        /// </summary>
        [DataMember()]
        protected List<T> dataList;

        /// <summary>
        /// Indexed like dataList when statuses are kept, null otherwise; each word holds the data
        /// status in bits 8 to 11, alarm bits in the low byte, and 0x8000 as the no-data mark added
        /// on append.
        /// </summary>
        [DataMember()]
        protected List<ushort> statusList;

        [DataMember()]
        protected TagInfo tagInfo;

        /// <summary>
        /// Data number of dataList[0]; RemoveData moves it forward and the shortcut in
        /// AppendLackData can make it jump.
        /// </summary>
        [DataMember()]
        protected long originNo;

        [DataMember()]
        protected DateTime originTime;

        /// <summary>
        /// Seconds between consecutive samples; used to move originTime whenever the origin shifts.
        /// </summary>
        [DataMember()]
        protected double interval;

        /// <summary>
        /// Set when an appended status raises an alarm bit the previous status lacked; it stays set
        /// until AckAlarm or SetAlarmHold(false).
        /// </summary>
        [DataMember()]
        protected bool alarmHold;

        /// <summary>
        /// Status word of the last appended sample, compared with the next one to find newly raised
        /// alarm bits.
        /// </summary>
        [DataMember()]
        protected ushort prevStatus;

        /// <summary>
        /// Running statistics over appended samples in scaled units, with NaN and -1 until
        /// UpdateStatistic sets them; an over-range status pins them to Double.MaxValue or
        /// Double.MinValue, and RemoveData does not reset them.
        /// </summary>
        [DataMember()]
        protected double minValue;

        [DataMember()]
        protected double maxValue;

        [DataMember()]
        protected long minValueDataNo;

        [DataMember()]
        protected long maxValueDataNo;

        /// <summary>
        /// Not a data member, so deserialization does not restore it and OnDeserialized builds a
        /// new, empty one.
        /// </summary>
        private  CompressDataCache<CompressDataValue> _compressDataCache;

        /// <summary>
        /// 测点数据
        /// </summary>
        /// <param name="tagInfo">数据点的标签信息，不为空</param>
        /// <param name="originNo">数据开始编号</param>
        /// <param name="originTime">起始点对应的时间</param>
        /// <param name="interval">数据按时间间隔保存，该参数为时间间隔(s)</param>
        /// <param name="maxDataNum">保存的最大数据个数</param>
        /// <param name="statusExist">是否保存数据状态</param>
        public ChannelData(TagInfo tagInfo, long originNo, DateTime originTime, double interval, int maxDataNum, bool statusExist = true)
        {
            // tagInfo must not be null, since many getters read through it without a check.
            this.tagInfo = tagInfo;
            dataList = new List<T>();
            // Without a status list every status read back is 0 and buffers carry no status word.
            if (statusExist)
            {
                statusList = new List<ushort>();
            }
            else
            {
                statusList = null;
            }
            this.originNo = originNo;
            this.originTime = originTime;
            this.interval = interval;
            this.maxDataNum = maxDataNum;
            this.alarmHold = false;
            this.prevStatus = 0;
            // NaN marks the statistics as unset; UpdateStatistic tests for it before its first
            // comparison.
            this.minValue = Double.NaN;
            this.maxValue = Double.NaN;
            this.minValueDataNo = -1;
            this.maxValueDataNo = -1;

            // The cache gets the block size and the two callbacks that compute a block from raw
            // samples and merge two blocks; SetOriginNo and CompressData later align its start to
            // originNo.
            _compressDataCache = new CompressDataCache<CompressDataValue>(dataNumToCompress, 0, 0, CalcMinMaxDataFrowRaw, MergeCompressData);
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Deserialization does not run the constructor and the cache is not serialized, so
            // without this the field would stay null and every GetMinMax call would fail.
            _compressDataCache = new CompressDataCache<CompressDataValue>(dataNumToCompress, 0, 0, CalcMinMaxDataFrowRaw, MergeCompressData);
        }

        public bool DataStatusExist
        {
            get
            {
                // Decides whether AppendData and UpdateData read a status word and whether
                // MakeScanData writes one.
                return statusList != null;
            }
        }

        public TagInfo GetTagInfo()
        {
            return tagInfo; 
        }

        public bool IsFraming { get { return tagInfo.IsFraming(); } }

        /// <summary>
        /// 获取报警设置，根据报警的等级获取
        /// </summary>
        public void GetAlarmSetting(int level, out AlarmSetting alarm)
        {
            // level must be a valid index into both alarmTypes and alarmValues of the channel
            // info.
            alarm = new AlarmSetting();
            alarm.type = tagInfo.channelInfo.alarmTypes[level];
            alarm.value = tagInfo.channelInfo.alarmValues[level];
        }

        /// <summary>
        /// 获取数据类型
        /// </summary>
        public int GetDataType()
        {
            return tagInfo.dataType;
        }

        /// <summary>
        /// 获取数据小数点
        /// </summary>
        public int GetDeciPos()
        {
            return tagInfo.channelInfo.decimalPoint;
        }

        /// <summary>
        /// 获取单位
        /// </summary>
        public string GetUnit()
        {
            // A missing unit comes back as an empty string.
            return tagInfo.channelInfo.unit ?? "";
        }

        /// <summary>
        /// 获取数据起始编号
        /// </summary>
        public long GetOriginNo()
        {
            return originNo;
        }

        /// <summary>
        /// 设置当前数据起始点
        /// </summary>
        public void SetOriginNo(long no)
        {
            // The compress cache moves to the same start so its blocks follow the new origin;
            // stored samples and originTime are left unchanged.
            originNo = no;
            _compressDataCache.AdjustStartDataNo(no);
        }

        /// <summary>
        /// 获取的数据的下一组数据的编号
        /// </summary>
        public long GetNextNo()
        {
            // e.g. originNo 1000 with 50 stored samples gives 1050, the number the next appended
            // sample should carry.
            return originNo + dataList.Count;
        }

        /// <summary>
        /// 获取数据起始时间
        /// </summary>
        public DateTime GetOriginTime()
        {
            return originTime;
        }

        /// <summary>
        /// 设置数据起始时间
        /// </summary>
        public void SetOriginTime(DateTime time)
        {
            originTime = time;
        }

        /// <summary>
        /// 获取时间间隔
        /// </summary>
        public double GetInterval()
        {
            return interval;
        }

        /// <summary>
        /// 设置时间间隔
        /// </summary>
        public void SetInterval(double interval)
        {
            // Stored samples are not retimed; the new interval only affects later origin shifts.
            this.interval = interval;
        }

        /// <summary>
        /// 获取数据数量
        /// </summary>
        public int GetDataNum()
        {
            return dataList.Count;
        }

        /// <summary>
        /// 根据数据编号获取数据和状态
        /// </summary>
        public void GetData(long no, out double data, out DataStatus status, out byte alarm)
        {
            // An empty list or a number outside the stored range returns 0 with DATA_STATUS and no
            // alarm.
            data = 0;
            status = DataStatus.DATA_STATUS;
            alarm = 0;
            if (dataList.Count > 0)
            {
                long firstNo = originNo;
                long lastNo = originNo + dataList.Count - 1;
                if (no >= firstNo && no <= lastNo)
                {
                    // The range check keeps the offset below dataList.Count, so the cast to int
                    // cannot overflow.
                    int pos = (int)(no - firstNo);
                    // The raw sample is divided by the decimal ratio; e.g. raw 1234 with two
                    // decimals gives 12.34.
                    data = TransDataByDeciPos(GetValue(pos));
                    var sts = GetStatusValue(pos);
                    // The 0x0f00 mask takes the status field and leaves out the 0x8000 no-data
                    // mark; the low byte is the alarm.
                    status = (DataStatus)((sts & 0x0f00) >> 8);
                    alarm = (byte)(sts & 0xff);

                    // With no status list the status decoded from 0 is replaced by DATA_STATUS
                    // when the value is NaN.
                    if (statusList == null && Double.IsNaN(data))
                    {
                        status = DataStatus.DATA_STATUS;
                    }
                }
            }
        }

        /// <summary>
        /// 获取数据和状态
        /// </summary>
        public void GetData(long no, out double data, out ushort status)
        {
            // Unlike the overload above, a missing number yields NaN and a packed word with
            // DATA_STATUS in the status byte, which GetScanData then writes out.
            data = Double.NaN;
            status = (ushort)((int)DataStatus.DATA_STATUS << 8);
            if (dataList.Count > 0)
            {
                long firstNo = originNo;
                long lastNo = originNo + dataList.Count - 1;
                if (no >= firstNo && no <= lastNo)
                {
                    int pos = (int)(no - firstNo);
                    data = TransDataByDeciPos(GetValue(pos));
                    // The full stored word is returned, including the alarm byte and the 0x8000
                    // mark.
                    status = GetStatusValue(pos);
                }
            }
        }

        /// <summary>
        /// 获取最新数据和状态
        /// </summary>
        public void GetData(out double data, out DataStatus status, out byte alarm)
        {
            // Reads the newest sample; an empty channel gives 0 with DATA_STATUS.
            data = 0;
            status = DataStatus.DATA_STATUS;
            alarm = 0;
            if (dataList.Count > 0)
            {
                int pos = dataList.Count - 1;
                data = TransDataByDeciPos(GetValue(pos));
                status = (DataStatus)GetStatus(pos);
                alarm = GetAlarm(pos);
            }
        }

        /// <summary>
        /// 获取指定数据序号的报警
        /// </summary>
        public void GetAlarm(long no, out byte alarm)
        {
            // With an empty list lastNo is originNo - 1, so every number falls outside and alarm
            // is 0.
            long firstNo = originNo;
            long lastNo = originNo + dataList.Count - 1;
            if (no >= firstNo && no <= lastNo)
            {
                int pos = (int)(no - firstNo);
                alarm = GetAlarm(pos);
            }
            else
            {
                alarm = 0;
            }
        }

        /// <summary>
        /// 获取指定区间的最小值和最大值
        /// </summary>
        public void GetMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm)
        {
            // These sentinels are returned unchanged when start is after end or end is before
            // originNo.
            min = Double.MaxValue;
            max = Double.MinValue;
            status = DataStatus.MIN_MAX_STATUS;
            alarm = 0;
            if (start <= end && end >= originNo)
            {
                // Both ends are clamped into the stored range before the cache is asked, so a
                // range starting before originNo begins at originNo.
                LimitDataNo(ref start);
                LimitDataNo(ref end);

                CompressDataValue data = _compressDataCache.GetCompressData(start, end);
                min = data.min;
                max = data.max;
                status = data.status;
                alarm = data.alarm;
            }
        }

        /// <summary>
        /// 获取指定区间的有效最小值和最大值
        /// </summary>
        public void GetNormalMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm)
        {
            min = Double.MaxValue;
            max = Double.MinValue;
            status = DataStatus.MIN_MAX_STATUS;
            alarm = 0;
            // There is no end >= originNo test here, and the samples are scanned directly instead
            // of going through the compress cache.
            if (start <= end)
            {
                LimitDataNo(ref start);
                LimitDataNo(ref end);

                DataStatus minSts, maxSts;
                // Only NORMAL_DATA samples count; the two side statuses are then packed into one
                // value by MergeMinMaxStatus.
                GetNormalMinMaxData(start, end, out min, out max, out minSts, out maxSts, out alarm);
                MergeMinMaxStatus(minSts, maxSts, ref status);
            }
        }

        /// <summary>
        /// 获取历史数据最大值
        /// </summary>
        public double GetMax(out long dataNo)
        {
            // dataNo stays -1 and the value NaN until UpdateStatistic has set them.
            dataNo = maxValueDataNo;
            return maxValue;
        }

        /// <summary>
        /// 获取历史数据最小值
        /// </summary>
        public double GetMin(out long dataNo)
        {
            dataNo = minValueDataNo;
            return minValue;
        }

        /// <summary>
        /// 获取平均值
        /// </summary>
        public double GetAverage(out int dataNum)
        {
            // Averages the whole stored range, from originNo to the newest number.
            return GetAverage(originNo, GetNextNo() - 1, out dataNum);
        }

        /// <summary>
        /// 获取指定区间的平均值
        /// </summary>
        public double GetAverage(long start, long end, out int dataNum)
        {
            double avg = 0;
            dataNum = 0;
            // An inverted range or one ending before originNo returns 0 with dataNum 0.
            if (start <= end && end >= originNo)
            {
                int num = 0;
                double sum = 0;
                // Clamping keeps the loop indices inside dataList.
                LimitDataNo(ref start);
                LimitDataNo(ref end);
                for (int i = (int)(start - originNo); i <= (int)(end - originNo); i++)
                {
                    // GetRealValue gives the unscaled sample as DataHelper maps it for its status;
                    // samples it turns into NaN are skipped and not counted.
                    double value = GetRealValue(i);
                    if (!Double.IsNaN(value))
                    {
                        sum += value;
                        num++;
                    }
                }
                if (num > 0)
                {
                    // Scaling is applied once to the mean of raw values, e.g. raw 1234 and 1236
                    // with two decimals give sum 2470, mean 1235 and result 12.35; a non-finite
                    // sum is returned unscaled.
                    if (!Double.IsNaN(sum) && !Double.IsNegativeInfinity(sum) && !Double.IsPositiveInfinity(sum))
                    {
                        avg = TransDataByDeciPos(sum / num);
                    }
                    else
                    {
                        avg = sum / num;
                    }
                }
                // dataNum counts only the samples that contributed, so a range of NaN values
                // returns 0 with dataNum 0.
                dataNum = num;
            }
            return avg;
        }

        /// <summary>
        /// 获取数据列表，实现类型为指定的泛型类
        /// </summary>
        public object GetDataList()
        {
            // The field itself is returned, so a caller that changes the list changes this
            // channel's data.
            return dataList;
        }

        /// <summary>
        /// 获取数据状态列表
        /// </summary>
        public List<ushort> GetStatusList()
        {
            return statusList;
        }

        /// <summary>
        /// 获取一个数据包含数据部分和状态部分的大小
        /// </summary>
        public virtual int GetScanSize()
        {
            // The low byte of the data type code is taken as the value's byte width, the same
            // width ParseDataPart advances by, and two bytes are added for a status word.
            int size = tagInfo.dataType & 0xff;
            if (DataStatusExist)
            {
                size += sizeof(ushort);
            }
            return size;
        }

        /// <summary>
        /// 获取所需编号的数据写到存储缓冲区
        /// </summary>
        public virtual byte[] GetScanData(long dataNo)
        {
            double data;
            ushort status;
            // A number outside the stored range is written as NaN with a DATA_STATUS word.
            GetData(dataNo, out data, out status);
            return MakeScanData(data, status);
        }

        /// <summary>
        /// 附加另一个数据
        /// </summary>
        public void AppendData(long dataNo, byte[] buffer, ref int pos)
        {
            // Per sample the buffer holds the status word first, when statuses are kept, then the
            // value; pos is advanced past both.
            ushort status = 0;
            if (DataStatusExist)
            {
                status = BitConverter.ToUInt16(buffer, pos);
                pos += sizeof(ushort);
            }
            // Gaps are filled first so that a dataNo after the next number still lands at index
            // dataNo - originNo.
            AppendLackData(dataNo);
            T data = ParseDataPart(buffer, ref pos);
            dataList.Add(data);

            if (statusList != null)
            {
                // Statuses other than normal, max-over and min-over get the 0x8000 mark before
                // storing; prevStatus and the alarm test use the unmarked word.
                ushort newStatus = NeedAppendNoDataMask(status) ? (ushort)(status | 0x8000) : status;
                statusList.Add(newStatus);
                if (!alarmHold)
                {
                    // (status ^ prevStatus) & status keeps alarm bits set now but not before; e.g.
                    // previous alarm 0x01 and new 0x03 leave 0x02, so the hold is raised, and it
                    // is not cleared here.
                    alarmHold = ((status ^ prevStatus) & status & 0xff) > 0;
                }
                prevStatus = status;
            }
            // Statistics are scanned from dataNo to the newest sample, so filler samples placed
            // before dataNo are not counted.
            UpdateStatistic(dataNo);

        }
        /// <summary>
        /// 更新某个数据包商
        /// </summary>
        public bool UpdateData(long dataNo, byte[] buffer, ref int pos)
        {
            bool exces = false;
            ushort status = 0;
            if (DataStatusExist)
            {
                status = BitConverter.ToUInt16(buffer, pos);
                pos += sizeof(ushort);
            }
            // Only an already stored number is overwritten; the status word is consumed even when
            // the number is outside, but the value part is then left unread.
            int num = (int)(dataNo - originNo);
            if (num >= 0 && num < GetDataNum())
            {
                T data = ParseDataPart(buffer, ref pos);
                dataList[num] = data;
                // The same no-data marking as on append is applied to the replacement status.
                ushort newStatus = NeedAppendNoDataMask(status) ? (ushort)(status | 0x8000) : status;
                if (statusList != null)
                {
                    statusList[num] = newStatus;
                }
                // Statistics, alarm hold and prevStatus are not touched when a sample is replaced.
                exces = true;
            }
            return exces;
        }

        /// <summary>
        /// 附加另一个数据
        /// </summary>
        public void AppendData(long dataNo, object dataList, List<ushort> statusList)
        {
            // dataList must be a List<T>, since the cast throws otherwise; statuses are appended
            // only when both the incoming and the own status list exist.
            AppendLackData(dataNo);
            this.dataList.AddRange((List<T>)dataList);
            if (statusList != null)
            {
                if (this.statusList != null)
                {
                    for (int i = 0; i < statusList.Count; i++)
                    {
                        var sts = statusList[i];
                        // Each incoming status is marked and checked for new alarm bits the same
                        // way as in the buffer overload.
                        ushort newSts = NeedAppendNoDataMask(sts) ? (ushort)(sts | 0x8000) : sts;
                        this.statusList.Add(newSts);
                        if (!alarmHold)
                        {
                            alarmHold = ((sts ^ prevStatus) & sts & 0xff) > 0;
                        }
                        prevStatus = sts;
                    }
                }
            }
            UpdateStatistic(dataNo);
        }

        public void AppendLackData(long dataNo)
        {
            // Nothing happens when dataNo is at or before the next number.
            var nextNo = GetNextNo();
            if (dataNo > nextNo)
            {
                // All filler samples share one default value and the fixed status word 0x0a00,
                // which has no alarm bits.
                var num = new T();
                ushort status = 0x0a00;

                int gap = (int)(dataNo - nextNo);
                // A small gap is filled sample by sample; e.g. originNo 1000, 50 samples and
                // maxDataNum 500 with dataNo 1100 give a gap of 50, below 600, so 50 fillers are
                // added.
                if (gap < maxDataNum + dataNumToCompress)
                {// add non-existent data by default value. Before use this value, you MUST make sure maxDataNum + dataNumToCompress IS larger than gap value.
                    while (gap-- > 0)
                    {
                        dataList.Add(num);
                        if (statusList != null)
                        {
                            statusList.Add(status);
                        }
                    }
                }
                else
                {// calculate the new origniNo and originTime, which is ALIGN WITH THE COMPRESS STEP.
                    // A large gap drops everything and restarts maxDataNum samples before a
                    // block-aligned point; e.g. originNo 1000, maxDataNum 500 and dataNo 3055 give
                    // (2055 / 100) * 100 = 2000, so newOriginNo is 2500 and 555 fillers follow.
                    long newOriginNo = originNo + (dataNo - originNo) / dataNumToCompress * dataNumToCompress - maxDataNum;
                    // originTime is moved by the same number of intervals as the origin.
                    DateTime newOriginTime = DataProviderHelper.AddInterval(originTime, interval, (int)(newOriginNo - originNo));

                    // add lack data to dataList until next compress step need these data
                    dataList.Clear();
                    if (statusList != null)
                    {
                        statusList.Clear();
                    }
                    // The cached blocks describe the dropped samples, so the cache is emptied as
                    // well.
                    _compressDataCache.Clear();
                    for (int i = 0; i < (dataNo - newOriginNo); i++)
                    {
                        dataList.Add(num);
                        if (statusList != null)
                        {
                            statusList.Add(status);
                        }
                    }

                    System.Diagnostics.Trace.WriteLine(String.Format(
                        "Append lack data through shortcut, pre originNo: {0}, new originNo: {1}, pre originTime: {2}, new originTime: {3}.",
                        originNo, newOriginNo, originTime, newOriginTime));
                    originNo = newOriginNo;
                    originTime = newOriginTime;
                }
            }
        }

        public void LimitDataNum()
        {
            // DataReleaseAlgorithm decides, from maxDataNum and the current count, how many head
            // samples to drop.
            var removeNum = DataReleaseAlgorithm.CalcDataNumToRemove(maxDataNum, GetDataNum());

            if (removeNum > 0)
            {
                RemoveData(removeNum);
                // The cache is told the new origin only after the head samples and originNo have
                // been updated.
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
            // The cache start is aligned to originNo first, since RemoveData and AppendLackData
            // move the origin, then it compresses up to the newest stored number.
            _compressDataCache.AdjustStartDataNo(originNo);
            var lastDataNo = GetNextNo() - 1;
            _compressDataCache.CompressData(lastDataNo);
        }
        /// <summary>
        /// 压缩指定范围的数据， 用于恢复数据
        /// </summary>
        public void CompressData(long startNo, long endNo)
        {            
            // Unlike the overload above, the cache start is not aligned to originNo first.
            _compressDataCache.RecompressData(startNo, endNo);
        }

        public virtual byte[] ConvertToDataBuffer(double value, DataStatus status, byte alarm)
        {
            // Infinite and NaN values are written as 0 so the integer conversions in MakeScanData
            // get a finite number.
            if (Double.IsInfinity(value) || Double.IsNaN(value))
            {
                value = 0;
            }
            // The status goes into the high byte and the alarm into the low byte.
            ushort combinedStatus = CombineStatus(status, (byte)alarm);
            return MakeScanData(value, combinedStatus);
        }

#region Protect Method

        private static Type[] GetTypes()
        {
            // The KnownType attribute finds this method by name, so renaming it breaks
            // deserialization.
            return new Type[] { typeof(ChannelData<T>) };
        }

        public virtual double GetValue(int index)
        {
            double value = 0.0;
            if (index >= 0 && index < dataList.Count)
            {
                // Returns the raw, unscaled sample as a double, or 0 for an index outside the
                // list.
                value = Convert.ToDouble(dataList[index]);
            }
            return value;
        }

        public virtual double GetRealValue(int index)
        {
            double value = 0.0;
            ushort status = 0;
            if (index >= 0 && index < dataList.Count)
            {
                value = Convert.ToDouble(dataList[index]);
                if (statusList != null)
                {
                    status = statusList[index];
                }
            }

            // The whole high byte is passed as the status, and a channel without statuses passes
            // 0.
            return DataHelper.GetRealValue(value, (DataStatus)(byte)(status >> 8));
        }

        public byte GetStatus(int index)
        {
            // Bits 8 to 11 of the stored word; 0 when statuses are not kept or the index is
            // outside.
            return (byte)((GetStatusValue(index) & 0x0f00) >> 8);
        }

        public byte GetAlarm(int index)
        {
            return (byte)(GetStatusValue(index) & 0xff);
        }

        public ushort GetStatusValue(int index)
        {
            ushort status = 0;
            if (statusList != null && index >= 0 && index < statusList.Count)
            {
                status = statusList[index];
            }
            return status;
        }

        protected virtual void GetMinMaxData(long start, long end, 
            out double min, out double max, out DataStatus minStatus, out DataStatus maxStatus,
            out byte alarmSts)
        {
            // Inverted sentinels let the first normal value set both min and max; with no normal
            // value they stay Double.MaxValue and Double.MinValue.
            min = Double.MaxValue;
            max = Double.MinValue;
            minStatus = DataStatus.DATA_STATUS;
            maxStatus = DataStatus.DATA_STATUS;
            alarmSts = 0;
            for (var dataNo = start; dataNo <= end; dataNo++)
            {
                double value;
                DataStatus status;
                byte alarm;
                // GetData returns scaled values, so min and max come out in display units.
                GetData(dataNo, out value, out status, out alarm);
                // Max-over and min-over samples set the status of their side and add alarm bits
                // but no value; every other status is ignored.
                if (status == DataStatus.NORMAL_DATA || status == DataStatus.MAX_OVER_DATA || status == DataStatus.MIN_OVER_DATA)
                {
                    if (status == DataStatus.NORMAL_DATA)
                    {
                        min = min < value ? min : value;
                        max = max > value ? max : value;
                    }
                    alarmSts |= alarm;
                    if (status == DataStatus.MAX_OVER_DATA)
                    {
                        maxStatus = DataStatus.MAX_OVER_DATA;
                    }
                    else if (status == DataStatus.MIN_OVER_DATA)
                    {
                        minStatus = DataStatus.MIN_OVER_DATA;
                    }
                    else if (status == DataStatus.NORMAL_DATA)
                    {
                        // A side that has already seen an over-range sample keeps that status
                        // instead of dropping back to NORMAL_DATA.
                        if (minStatus == DataStatus.DATA_STATUS)
                        {
                            minStatus = DataStatus.NORMAL_DATA;
                        }
                        if (maxStatus == DataStatus.DATA_STATUS)
                        {
                            maxStatus = DataStatus.NORMAL_DATA;
                        }
                    }
                }
            }
            // A side that saw nothing takes the other side's status; e.g. normal values plus one
            // max-over give NORMAL_DATA and MAX_OVER_DATA, while a lone max-over gives
            // MAX_OVER_DATA on both sides.
            if (minStatus == DataStatus.DATA_STATUS)
            {
                minStatus = maxStatus;
            }
            if (maxStatus == DataStatus.DATA_STATUS)
            {
                maxStatus = minStatus;
            }
        }

        /// <summary>
        /// 获取有效的最小值最大值，与GetMinMaxData不同，此方法只会获取状态正确的数据，不会读取VIP数据和UIP数据
        /// </summary>
        protected virtual void GetNormalMinMaxData(long start, long end,
            out double min, out double max, out DataStatus minStatus, out DataStatus maxStatus,
            out byte alarmSts)
        {
            // Both statuses stay DATA_STATUS when no normal sample is found, and alarm bits are
            // taken from normal samples alone.
            min = Double.MaxValue;
            max = Double.MinValue;
            minStatus = DataStatus.DATA_STATUS;
            maxStatus = DataStatus.DATA_STATUS;
            alarmSts = 0;
            for (var dataNo = start; dataNo <= end; dataNo++)
            {
                double value;
                DataStatus status;
                byte alarm;
                GetData(dataNo, out value, out status, out alarm);
                if (status == DataStatus.NORMAL_DATA)
                {
                    // 不统计VIP数据和UIC数据
                    min = min < value ? min : value;
                    max = max > value ? max : value;
                    minStatus = DataStatus.NORMAL_DATA;
                    maxStatus = DataStatus.NORMAL_DATA;
                    alarmSts |= alarm;
                }
             }
        }

        private double TransDoubleDataByStatus(DataStatus status, double data)
        {
            // Over-range statuses become the extreme doubles so a block reports them as its
            // overall max or min.
            double value = data;
            if (status == DataStatus.MAX_OVER_DATA)
            {
                value = Double.MaxValue;
            }
            else if (status == DataStatus.MIN_OVER_DATA)
            {
                value = Double.MinValue;
            }

            return value;
        }

        private void MergeMinMaxStatus(DataStatus min, DataStatus max, ref DataStatus status)
        {
            // Packs min into the high nibble and max into the low nibble; when either side is not
            // DATA_STATUS both nibbles become NORMAL_DATA, so only the all-DATA_STATUS and
            // all-NORMAL_DATA packings come out.
            if (!(min == DataStatus.DATA_STATUS && max == DataStatus.DATA_STATUS))
            {
                min = DataStatus.NORMAL_DATA;
                max = DataStatus.NORMAL_DATA;
            }
            status = (DataStatus)(((byte)min << 4) | (byte)max);
        }

        private void MergeMaxMin(ref double min, ref double max, double newMin, double newMax)
        {
            // Each candidate is compared with both min and max, so either bound can widen from
            // either value.
            if (newMin < min)
            {
                min = newMin;
            }
            if (newMax <min)
            {
                min = newMax;
            }
            if (newMin > max)
            {
                max = newMin;
            }
            if (newMax > max)
            {
                max = newMax;
            }
        }

        private void MergeStatus(ref DataStatus sts, DataStatus newSts)
        {
            DataStatus minSts, maxSts, newMinSts, newMaxSts;
            // Both packed statuses are split into a min part from the high nibble and a max part
            // from the low nibble.
            minSts = (DataStatus)((byte)sts >> 4);
            maxSts = (DataStatus)((byte)sts & 0x0f);
            newMinSts = (DataStatus)((byte)newSts >> 4);
            newMaxSts = (DataStatus)((byte)newSts & 0x0f);
            // Per side, an over-range status on either input wins, two DATA_STATUS stay
            // DATA_STATUS, any other pair that is not two NORMAL_DATA becomes MIXED_DATA, and two
            // NORMAL_DATA stay NORMAL_DATA.
            if (minSts == DataStatus.MIN_OVER_DATA || newMinSts == DataStatus.MIN_OVER_DATA)
            {
                minSts = DataStatus.MIN_OVER_DATA;
            }
            else if (minSts == DataStatus.DATA_STATUS && newMinSts == DataStatus.DATA_STATUS)
            {
                minSts = DataStatus.DATA_STATUS;
            }
            else if (minSts != DataStatus.NORMAL_DATA || newMinSts != DataStatus.NORMAL_DATA)
            {
                minSts = DataStatus.MIXED_DATA;
            }
            else
            {
                minSts = DataStatus.NORMAL_DATA;
            }
            if (maxSts == DataStatus.MAX_OVER_DATA || newMaxSts == DataStatus.MAX_OVER_DATA)
            {
                maxSts = DataStatus.MAX_OVER_DATA;
            }
            else if (maxSts == DataStatus.DATA_STATUS && newMaxSts == DataStatus.DATA_STATUS)
            {
                maxSts = DataStatus.DATA_STATUS;
            }
            else if (maxSts != DataStatus.NORMAL_DATA || newMaxSts != DataStatus.NORMAL_DATA)
            {
                maxSts = DataStatus.MIXED_DATA;
            }
            else
            {
                maxSts = DataStatus.NORMAL_DATA;
            }

            // The merged sides are repacked by MergeMinMaxStatus.
            MergeMinMaxStatus(minSts, maxSts, ref sts);
        }

        private void LimitDataNo(ref long dataNo)
        {
            // Clamps into originNo to originNo + Count - 1; with an empty list the upper bound is
            // originNo - 1.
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
            // No more than the stored count is removed, so originNo advances by at most that
            // count.
            int removeNum = num < dataList.Count ? num : dataList.Count;
            dataList.RemoveRange(0, removeNum);
            if (DataStatusExist)
            {
                statusList.RemoveRange(0, removeNum);
            }
            // Capacity is trimmed only when it exceeds both twice maxDataNum and twice the
            // remaining count; e.g. maxDataNum 1000 with capacity 4096 and 1000 left trims,
            // capacity 1500 does not.
            if (dataList.Capacity > maxDataNum * 2 && dataList.Capacity > dataList.Count * 2)
            {
                dataList.TrimExcess();
                if (statusList != null)
                {
                    statusList.TrimExcess();
                }
            }
            originNo += removeNum;
            // originTime moves by the removed count of intervals so it stays the time of
            // dataList[0].
            originTime = DataProviderHelper.AddInterval(originTime, interval, removeNum);
        }

        protected virtual double TransDataByDeciPos(double data)
        {
            // Only the integer allocation types with a positive decimal position are scaled; float
            // and double pass through unchanged.
            int deciPos = GetDeciPos();
            DataType dataTypeAlloc = DataTypeHelper.GetAllocDataType((DataType)tagInfo.dataType);
            double value = data;
            switch (dataTypeAlloc)
            {
                case DataType.HALF:
                case DataType.HALF_U:
                case DataType.INT:
                case DataType.INT_U:
                    if (deciPos > 0)
                    {
                        // e.g. raw 1234 with deciPos 2 becomes 12.34.
                        value = TransDeciPos(data, deciPos);
                    }
                    break;
                default:
                    break;
            }
            return value;
        }

        protected virtual double RetransDataByDeciPos(double data)
        {
            int deciPos = GetDeciPos();
            DataType dataTypeAlloc = DataTypeHelper.GetAllocDataType((DataType)tagInfo.dataType);
            double value = data;
            switch (dataTypeAlloc)
            {
                case DataType.HALF:
                case DataType.HALF_U:
                case DataType.INT:
                case DataType.INT_U:
                    if (deciPos > 0)
                    {
                        // The inverse of TransDataByDeciPos: 12.34 with deciPos 2 becomes 1234,
                        // which MakeScanData then rounds.
                        value = RetransDeciPos(data, deciPos);
                    }
                    break;
                default:
                    break;
            }
            return value;
        }

        protected virtual T ParseDataPart(byte[] buffer, ref int pos)
        {
            T data;
            // The switch is on the allocation type that the tag's data type maps to.
            DataType dataTypeAlloc = DataTypeHelper.GetAllocDataType((DataType)GetDataType());
            switch (dataTypeAlloc)
            {
                case (DataType.INTEGER):
                    // A single byte is read as a flag: any nonzero byte stores 1 and zero stores
                    // 0.
                    data = (T)(object)(buffer[pos] > 0 ? (byte)1 : (byte)0);
                    break;
                case (DataType.HALF):
                    // Unboxing through object succeeds only when T is exactly the type read here.
                    data = (T)(object)BitConverter.ToInt16(buffer, pos);
                    break;
                case (DataType.HALF_U):
                    data = (T)(object)BitConverter.ToUInt16(buffer, pos);
                    break;
                case (DataType.INT):
                    data = (T)(object)BitConverter.ToInt32(buffer, pos);
                    break;
                case (DataType.INT_U):
                    data = (T)(object)BitConverter.ToUInt32(buffer, pos);
                    break;
                case (DataType.FLOAT):
                    data = (T)(object)BitConverter.ToSingle(buffer, pos);
                    break;
                case (DataType.DOUBLE):
                    data = (T)(object)BitConverter.ToDouble(buffer, pos);
                    break;
                default:
                    data = new T();
                    break;
            }

            // pos advances by the low byte of the allocation type code, the same width GetScanSize
            // counts.
            pos += (int)dataTypeAlloc & 0xff;
            return data;
        }

        #region  FOR DataRelease

        private bool NeedAppendNoDataMask(ushort status)
        {
            // Only the three statuses that carry a usable value return false; every other status
            // returns true.
            var sts = (DataStatus)((status & 0x0f00) >> 8);
            switch(sts)
            {
                case DataStatus.NORMAL_DATA:
                case DataStatus.MAX_OVER_DATA:
                case DataStatus.MIN_OVER_DATA:
                    return false;
            }
            return true;
        }

        #endregion
       

        private static double TransDeciPos(double value, int deciPos)
        {
            // deciPos must be 0 to 9, the indices of deciPosRatios.
            return value / deciPosRatios[deciPos];
        }

        internal static double RetransDeciPos(double value, int deciPos)
        {
            return value * deciPosRatios[deciPos];
        }

        protected virtual void UpdateStatistic(long startDataNo)
        {
            // startDataNo must not be before originNo, because the index is taken relative to it.
            for (var dataNo = startDataNo; dataNo < GetNextNo(); dataNo++)
            {
                // 此方法应在数据加到队列中后再调用
                int index = (int)(dataNo - originNo);
                DataStatus status = DataStatus.NORMAL_DATA;
                // Without a status list every sample counts as NORMAL_DATA.
                if (statusList != null)
                {
                    status = (DataStatus)(statusList[index] >> 8);
                }
                if (status == DataStatus.NORMAL_DATA)
                {
                    // Statistics are kept in scaled units, the same units GetData returns.
                    var realValue = TransDataByDeciPos(GetValue(index));
                    if (Double.IsNaN(minValue) || realValue < minValue)
                    {
                        minValue = realValue;
                        minValueDataNo = dataNo;
                    }
                    if (Double.IsNaN(maxValue) || realValue > maxValue)
                    {
                        maxValue = realValue;
                        maxValueDataNo = dataNo;
                    }
                }
                else if (status == DataStatus.MAX_OVER_DATA)
                {
                    // An over-range sample pins the maximum to Double.MaxValue, and later normal
                    // samples cannot lower it again.
                    maxValue = Double.MaxValue;
                    maxValueDataNo = dataNo;
                }
                else if (status == DataStatus.MIN_OVER_DATA)
                {
                    minValue = Double.MinValue;
                    minValueDataNo = dataNo;
                }
            }
        }

        private byte[] MakeScanData(double dvalue, ushort status)
        {
            // The scaled value is turned back into raw units before it is written.
            dvalue = RetransDataByDeciPos(dvalue);
            // GetScanSize sets the buffer length, so the status word and value fill it exactly.
            byte[] scanData = new byte[GetScanSize()];
            DataType dataTypeAlloc = DataTypeHelper.GetAllocDataType((DataType)tagInfo.dataType);
            int pos = 0;
            if (DataStatusExist)
            {
                // The status word goes first, in BitConverter byte order, matching the read in
                // AppendData.
                byte[] tagStatusBits = BitConverter.GetBytes(status);
                int statusSize = sizeof(UInt16);
                Array.Copy(tagStatusBits, scanData, statusSize);
                pos += statusSize;
            }
            switch (dataTypeAlloc)
            {
                case (DataType.INTEGER):
                    // Integer types are rounded to the nearest whole number before the narrowing
                    // cast.
                    scanData[pos] = (byte)Math.Round(dvalue); 
                    break;
                case (DataType.HALF):
                    byte[] halfBuff = BitConverter.GetBytes((Int16)Math.Round(dvalue));
                    Array.Copy(halfBuff, 0, scanData, pos, halfBuff.Length);
                    break;
                case (DataType.HALF_U):
                    byte[] halfUBuff = BitConverter.GetBytes((UInt16)Math.Round(dvalue));
                    Array.Copy(halfUBuff, 0, scanData, pos, halfUBuff.Length);
                    break;
                case (DataType.INT):
                    byte[] intBuff = BitConverter.GetBytes((Int32)Math.Round(dvalue));
                    Array.Copy(intBuff, 0, scanData, pos, intBuff.Length);
                    break;
                case (DataType.INT_U):
                    byte[] intUBuff = BitConverter.GetBytes((UInt32)Math.Round(dvalue));
                    Array.Copy(intUBuff, 0, scanData, pos, intUBuff.Length);
                    break;
                case (DataType.FLOAT):
                    byte[] floatBuff = BitConverter.GetBytes((Single)dvalue);
                    Array.Copy(floatBuff, 0, scanData, pos, floatBuff.Length);
                    break;
                case (DataType.DOUBLE):
                    byte[] doubleBuff = BitConverter.GetBytes(dvalue);
                    Array.Copy(doubleBuff, 0, scanData, pos, doubleBuff.Length);
                    break;
                default:
                    break;
            }
            return scanData;
        }

        protected ushort CombineStatus(DataStatus status, byte alarm)
        {
            // e.g. status byte 0x02 and alarm 0x05 give 0x0205.
            return (ushort)(((byte)status << 8) + alarm);
        }

#endregion

#region Compress data
        /// <summary>
        /// One compressed block: scaled min and max, the packed min/max status, and the OR of the
        /// block's alarm bytes.
        /// </summary>
        struct CompressDataValue
        {
            public double min;
            public double max;
            public DataStatus status;
            public byte alarm;
        }
      
        /// <summary>
        /// 返回一个数据段的压缩后的数据
        /// </summary>
        private CompressDataValue CalcMinMaxDataFrowRaw(long startNo, long endNo)
        {
            // Builds a block over startNo to endNo from the stored samples through GetMinMaxData.
            CompressDataValue compressValue;
            compressValue.min = Double.MaxValue;
            compressValue.max = Double.MinValue;
            compressValue.status = DataStatus.MIN_MAX_STATUS;
            double min;
            double max;
           
            DataStatus minSts;
            DataStatus maxSts;
            byte alarm=0;
            GetMinMaxData(startNo, endNo, out min, out max, out minSts, out maxSts, out alarm);
          
            // Values are taken only when both sides saw data, with over-range sides mapped to the
            // extreme doubles; otherwise min and max keep the MaxValue and MinValue sentinels.
            if (minSts != DataStatus.DATA_STATUS && maxSts != DataStatus.DATA_STATUS)
            {
                compressValue.min = TransDoubleDataByStatus(minSts, min);
                compressValue.max = TransDoubleDataByStatus(maxSts, max);
            }
            MergeMinMaxStatus(minSts, maxSts, ref compressValue.status);
         
            compressValue.alarm = alarm;
            return compressValue;
           
        }

        private CompressDataValue MergeCompressData(CompressDataValue a, CompressDataValue b)
        {
            CompressDataValue min;

            // Starts from a and widens its range with b's when both status parts taken from b
            // differ from DATA_STATUS; alarms are ORed and statuses merged by MergeStatus.
            min = a;
            
            var maxSts = (DataStatus)(byte)((byte)b.status << 4);
            var minSts = (DataStatus)((byte)b.status & 0x0f);
            if (minSts != DataStatus.DATA_STATUS && maxSts != DataStatus.DATA_STATUS)
            {
                if (b.min < min.min)
                {
                    min.min = b.min;
                }
                if (b.max > min.max)
                {
                    min.max = b.max;
                }
            }
            MergeStatus(ref min.status, b.status);
            min.alarm |= b.alarm;
            return min;
        }
#endregion

        /// <summary>
        /// Powers of ten indexed by decimal position 0 to 9.
        /// </summary>
        private static int[] deciPosRatios = new int[] { 
                                                1,
                                                10,
                                                100,
                                                1000,
                                                10000,
                                                100000,
                                                1000000,
                                                10000000,
                                                100000000,
                                                1000000000};
    }
}

/*
 * Presents several providers as one provider whose data numbers are whole seconds of the TB clock,
 * so their channels can be drawn against one X axis. Each read goes through a TBChannel. The
 * channel converts the TB number to a time, removes its provider's offset and asks the provider
 * for the sample at or before that time. Results that carry a data number are converted back. The
 * range is the union of the channels' ranges, recomputed on every read. Every write or buffer
 * operation throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Read-only view of several providers on the TB time base (TBTime): data number n is the
    /// second n of the clock, and each channel answers it with its provider's sample at or before
    /// that time. A provider can be shifted in time (TBDualWaveForm aligns the starts). The tags are
    /// the providers' tags one after the other, so channel index = tags of the providers before +
    /// the tag's own index. Writing goes to the providers themselves, not through this view.
    /// </summary>
    public class TBDataProvider : IDataProvider
    {
        /// <summary>
        /// Kept by reference; channel indexes and offsets follow its order.
        /// </summary>
        private readonly List<IDataProvider> providers;
        /// <summary>
        /// Sized once to the provider count; every offset starts at 0, meaning no shift.
        /// </summary>
        private readonly double[] offsets;

        public TBDataProvider(List<IDataProvider> providers)
        {
            this.providers = providers;
            offsets = new double[providers.Count];
        }

        public List<IDataProvider> Providers { get { return providers; } }

        /// <summary>Seconds added to the times of provider index (0-based).</summary>
        public double GetOffset(int index) { return offsets[index]; }
        /// <summary>
        /// No cached state depends on the offsets: OriginNo, NextNo and every read compute from
        /// them again.
        /// </summary>
        public void SetOffset(int index, double seconds) { offsets[index] = seconds; }

        /// <summary>Index of the first tag of a provider (0-based) among all tags.</summary>
        public int GetTagOffset(int providerIndex)
        {
            // The sum of the tag counts of earlier providers. With providers of 3 and 5 tags,
            // provider 1 starts at tag 3, and a provider 2 would start at tag 8.
            return providers.Take(providerIndex).Sum(p => p.TagNum);
        }

        private IEnumerable<TBChannel> Channels()
        {
            // One channel per provider, with no inner channel. Such a TBChannel serves only the
            // range queries, which use the provider rather than a channel.
            return providers.Select((p, i) => new TBChannel(this, i, null));
        }

        public double Interval { get { return 1.0; } }
        public int TagNum { get { return providers.Sum(p => p.TagNum); } }
        public List<TagInfo> Tags { get { return providers.SelectMany(p => p.Tags).ToList(); } }
        /// <summary>
        /// Clamped at 0 so an empty view never reports a negative count.
        /// </summary>
        public int DataNum { get { return (int)Math.Max(0, NextNo - OriginNo); } }
        public DateTime OriginTime { get { return TBTime.ToDateTime(OriginNo); } }
        /// <summary>
        /// The earliest origin and the latest next number among the providers, so the view spans
        /// every provider; with no providers both are 0.
        /// </summary>
        public long OriginNo { get { return providers.Count == 0 ? 0 : Channels().Min(c => c.GetOriginNo()); } }
        public long NextNo { get { return providers.Count == 0 ? 0 : Channels().Max(c => c.GetNextNo()); } }

        public void GetDataRange(out long start, out long end)
        {
            start = OriginNo;
            // With no data, end is start minus one.
            end = NextNo - 1;
        }

        public bool GetTime(long dataNo, out DateTime time)
        {
            time = TBTime.ToDateTime(dataNo);
            // The time is filled in for any number; the result only says whether the number lies
            // in OriginNo..NextNo-1.
            return dataNo >= OriginNo && dataNo < NextNo;
        }

        public long GetDataNo(DateTime time) { return TBTime.ToDataNo(time); }

        public IChannel GetChannel(int index)
        {
            // Walks the providers, subtracting each tag count. With tag counts 3 and 5, index 4
            // gives provider 1, channel 1; an index past all tags returns null.
            for (int i = 0; i < providers.Count; i++)
            {
                if (index < providers[i].TagNum)
                    return new TBChannel(this, i, providers[i].GetChannel(index));
                index -= providers[i].TagNum;
            }
            return null;
        }

        /// <summary>
        /// Each call wraps a new TBChannel. For an index past the last tag, GetChannel returns null
        /// and the call throws NullReferenceException.
        /// </summary>
        public void GetData(int channelIndex, long dataNo, out double data, out DataStatus status, out byte alarm) { GetChannel(channelIndex).GetData(dataNo, out data, out status, out alarm); }
        public void GetData(int channelIndex, long dataNo, out double data, out ushort status) { GetChannel(channelIndex).GetData(dataNo, out data, out status); }
        public void GetData(int channelIndex, out double data, out DataStatus status, out byte alarm) { GetChannel(channelIndex).GetData(out data, out status, out alarm); }
        public void GetAlarm(int channelIndex, long dataNo, out byte alarm) { GetChannel(channelIndex).GetAlarm(dataNo, out alarm); }
        /// <summary>
        /// Alarm hold is reported when any provider holds; acknowledging goes to every provider.
        /// </summary>
        public bool GetAlarmHold() { return providers.Any(p => p.GetAlarmHold()); }
        public void AckAlarm() { providers.ForEach(p => p.AckAlarm()); }
        public void GetMinMax(int channelIndex, long startNo, long endNo, out double min, out double max, out DataStatus status, out byte alarm) { GetChannel(channelIndex).GetMinMax(startNo, endNo, out min, out max, out status, out alarm); }
        /// <summary>
        /// Max and min keep the provider's value, and the channel converts the data number to the
        /// TB clock.
        /// </summary>
        public void GetMax(int channelIndex, out long dataNo, out double max) { max = GetChannel(channelIndex).GetMax(out dataNo); }
        public void GetMin(int channelIndex, out long dataNo, out double min) { min = GetChannel(channelIndex).GetMin(out dataNo); }
        public void GetAverage(int channelIndex, out int dataNum, out double average) { average = GetChannel(channelIndex).GetAverage(out dataNum); }
        public void GetAverage(int channelIndex, long startNo, long endNo, out int dataNum, out double average) { average = GetChannel(channelIndex).GetAverage(startNo, endNo, out dataNum); }

        private static NotSupportedException ReadOnly() { return new NotSupportedException("TBDataProvider is a read-only time view; use the providers themselves."); }
        public int GetScanSize() { throw ReadOnly(); }
        public byte[] GetScanData(long dataNo) { throw ReadOnly(); }
        public long AppendData(long dataNo, byte[] dataBuffer) { throw ReadOnly(); }
        public long AppendData(long dataNo, byte[] dataBuffer, ref int pos) { throw ReadOnly(); }
        public long AppendLackData(long dataNo) { throw ReadOnly(); }
        public bool UpdataData(long dataNo, byte[] dataBuffer) { throw ReadOnly(); }
        public void AppendData(IDataProvider provider) { throw ReadOnly(); }
        public long CreateBarricade() { throw ReadOnly(); }
        public void UpdateBarricade(long id, long dataNo) { throw ReadOnly(); }
        public void RemoveBarricade(long id) { throw ReadOnly(); }
        public void GetData(long startNo, long endNo, out IDataProvider provider) { throw ReadOnly(); }
#pragma warning disable CS0618
        public int MarkNum { get { throw ReadOnly(); } }
        public void AppendMark(DataMark mark) { throw ReadOnly(); }
        public bool GetMark(int markNo, out DataMark mark) { throw ReadOnly(); }
#pragma warning restore CS0618
    }

    /// <summary>One channel of a provider seen on the TB time base (see TBDataProvider).</summary>
    public class TBChannel : IChannel
    {
        /// <summary>
        /// Null for the range-only channels made by TBDataProvider.Channels; the data members
        /// dereference it.
        /// </summary>
        private readonly TBDataProvider view;
        private readonly int providerIndex;
        private readonly IChannel channel;

        public TBChannel(TBDataProvider view, int providerIndex, IChannel channel)
        {
            this.view = view;
            this.providerIndex = providerIndex;
            this.channel = channel;
        }

        /// <summary>
        /// Looked up through the view on each call, so nothing about the provider is cached here.
        /// </summary>
        private IDataProvider Provider { get { return view.Providers[providerIndex]; } }

        private DateTime TimeOf(long sourceNo)
        {
            return DataHelper.GetProviderDataTime(Provider, sourceNo).AddSeconds(view.GetOffset(providerIndex));
        }

        /// <summary>The provider's sample at or before TB number no.</summary>
        public long ToSourceNo(long no)
        {
            // Removes the offset before the lookup: with an offset of 10 s, the TB number of
            // 12:00:15 reads the provider's last sample at or before 12:00:05.
            return DataHelper.GetEqualOrLessDataNo(Provider, TBTime.ToDateTime(no).AddSeconds(-view.GetOffset(providerIndex)));
        }

        /// <summary>
        /// The reverse direction: the sample's time plus the offset, as a TB number.
        /// </summary>
        public long ToTBNo(long sourceNo) { return TBTime.ToDataNo(TimeOf(sourceNo)); }

        public long GetOriginNo()
        {
            DateTime t = TimeOf(Provider.OriginNo);
            // A first sample off a whole second, such as 12:00:05.300, puts the origin one number
            // after ToDataNo of that time. A first sample at 12:00:05.000 leaves it at ToDataNo of
            // that time.
            return TBTime.ToDataNo(t) + (t.Ticks % TimeSpan.TicksPerSecond != 0 ? 1 : 0);
        }

        public long GetNextNo()
        {
            // The last sample's TB number plus one. An empty provider gives the origin, so its
            // data count is 0.
            return Provider.NextNo > Provider.OriginNo ? ToTBNo(Provider.NextNo - 1) + 1 : GetOriginNo();
        }

        public DateTime GetOriginTime() { return TBTime.ToDateTime(GetOriginNo()); }
        public double GetInterval() { return 1.0; }
        public int GetDataNum() { return (int)(GetNextNo() - GetOriginNo()); }
        public void GetData(long no, out double data, out DataStatus status, out byte alarm) { channel.GetData(ToSourceNo(no), out data, out status, out alarm); }
        public void GetData(long no, out double data, out ushort status) { channel.GetData(ToSourceNo(no), out data, out status); }
        /// <summary>
        /// The current value needs no conversion.
        /// </summary>
        public void GetData(out double data, out DataStatus status, out byte alarm) { channel.GetData(out data, out status, out alarm); }
        public void GetAlarm(long no, out byte alarm) { channel.GetAlarm(ToSourceNo(no), out alarm); }
        /// <summary>
        /// Each range end is converted on its own to the sample at or before it, so the source
        /// range can start earlier than the first TB number asked for.
        /// </summary>
        public void GetMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm) { channel.GetMinMax(ToSourceNo(start), ToSourceNo(end), out min, out max, out status, out alarm); }
        public void GetNormalMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm) { channel.GetNormalMinMax(ToSourceNo(start), ToSourceNo(end), out min, out max, out status, out alarm); }
        /// <summary>
        /// The provider's data number of the extreme is converted to the TB clock before it is
        /// returned.
        /// </summary>
        public double GetMax(out long dataNo) { double v = channel.GetMax(out dataNo); dataNo = ToTBNo(dataNo); return v; }
        public double GetMin(out long dataNo) { double v = channel.GetMin(out dataNo); dataNo = ToTBNo(dataNo); return v; }
        /// <summary>
        /// In both averages, dataNum counts the provider's samples, not TB numbers.
        /// </summary>
        public double GetAverage(out int dataNum) { return channel.GetAverage(out dataNum); }
        public double GetAverage(long start, long end, out int dataNum) { return channel.GetAverage(ToSourceNo(start), ToSourceNo(end), out dataNum); }
        public byte[] GetScanData(long dataNo) { return channel.GetScanData(ToSourceNo(dataNo)); }

        /// <summary>
        /// These descriptive members pass straight to the provider's channel.
        /// </summary>
        public TagInfo GetTagInfo() { return channel.GetTagInfo(); }
        public bool IsFraming { get { return channel.IsFraming; } }
        public void GetAlarmSetting(int level, out AlarmSetting alarm) { channel.GetAlarmSetting(level, out alarm); }
        public int GetDeciPos() { return channel.GetDeciPos(); }
        public string GetUnit() { return channel.GetUnit(); }
        public bool DataStatusExist { get { return channel.DataStatusExist; } }
        public void AckAlarm() { channel.AckAlarm(); }
        public bool GetAlarmHold() { return channel.GetAlarmHold(); }
        public void SetAlarmHold(bool hold) { channel.SetAlarmHold(hold); }
        public int GetDataType() { return channel.GetDataType(); }
        public int GetScanSize() { return channel.GetScanSize(); }
        public byte[] ConvertToDataBuffer(double value, DataStatus status = DataStatus.STATUS_None, byte alarm = 0) { return channel.ConvertToDataBuffer(value, status, alarm); }

        private static NotSupportedException ReadOnly() { return new NotSupportedException("TBChannel is a read-only time view; use the provider's channel."); }
        /// <summary>
        /// The view has no storage of its own, so setters, lists and writes throw
        /// NotSupportedException.
        /// </summary>
        public void SetOriginNo(long no) { throw ReadOnly(); }
        public void SetOriginTime(DateTime time) { throw ReadOnly(); }
        public void SetInterval(double interval) { throw ReadOnly(); }
        public object GetDataList() { throw ReadOnly(); }
        public List<ushort> GetStatusList() { throw ReadOnly(); }
        public void LimitDataNum() { throw ReadOnly(); }
        public void AppendData(long dataNo, byte[] buffer, ref int pos) { throw ReadOnly(); }
        public void AppendData(long dataNo, object dataList, List<ushort> statusList) { throw ReadOnly(); }
        public void AppendLackData(long dataNo) { throw ReadOnly(); }
        public bool UpdateData(long dataNo, byte[] buffer, ref int pos) { throw ReadOnly(); }
        public void CompressData() { throw ReadOnly(); }
        public void CompressData(long startNo, long endNo) { throw ReadOnly(); }
    }
}

using System;
using System.ComponentModel;
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls
{
    /// <summary>
    /// One row of WChannelValueControl's table: the channel of one wave of a group and its value,
    /// the latest one or the one at a cursor.
    /// </summary>
    public class ChannelValue : INotifyPropertyChanged
    {
        private readonly IDataProvider dataProvider;
        private WaveSetting wave;
        private IChannel channel;

        public event PropertyChangedEventHandler PropertyChanged;

        public int GroupNo { get; private set; }
        public int WaveNo { get; private set; }
        public string ChannelName { get; private set; }
        public string Value { get; private set; }
        public bool ChannelVisible { get { return wave.use; } }

        /// <summary>
        /// The channel the row's data belongs to: its own channel, or for a stream channel the framing channel
        /// that gives its frames (set by ChannelValueDataModel.Setup).
        /// </summary>
        public IChannel Relation { get; set; }

        /// <summary>
        /// The channel's kind (the kind bits of its channel type; TagInfo.TAG_TYPE_STREAM for a stream channel).
        /// </summary>
        public int ChannelType
        {
            get { return channel == null ? 0 : channel.GetTagInfo().channelInfo.type & (int)MelviRix.Data.Core.ChannelType.KindMask; }
        }

        public ChannelValue(int groupNo, int waveNo, IDataProvider dataProvider, WaveSetting wave)
        {
            GroupNo = groupNo;
            WaveNo = waveNo;
            this.dataProvider = dataProvider;
            this.wave = wave;
        }

        public void Setup(IChannel channel)
        {
            this.channel = channel;
            Relation = channel != null && !channel.GetTagInfo().IsStream() ? channel : null;
            ChannelName = channel == null ? string.Empty : TagInfoUtility.GetTagDisplayTitle(channel.GetTagInfo(), LabelMode.TagIndex | LabelMode.TagComment);
            Value = string.Empty;
            OnPropertyChanged("ChannelName");
            OnPropertyChanged("Value");
        }

        public IChannel GetChannel() { return channel; }

        public IDataProvider GetDataProvider() { return dataProvider; }

        /// <summary>
        /// Nothing puts a row of this table in X-Y mode: the X-Y graph keeps its own table settings (ChannelValueWXYModify).
        /// </summary>
        public bool IsXYAxisMode() { return false; }

        public void SetChannelVisible(bool visible)
        {
            if (wave.use == visible) return;
            wave.use = visible;
            OnPropertyChanged("ChannelVisible");
        }

        public void UpdateSetting(DisplaySetting setting)
        {
            wave = setting.groups[GroupNo].waves[WaveNo];
            OnPropertyChanged("ChannelVisible");
        }

        /// <summary>
        /// Shows the latest value.
        /// </summary>
        public void UpdateData()
        {
            if (channel == null || channel.GetNextNo() <= channel.GetOriginNo()) return;
            double data;
            DataStatus status;
            byte alarm;
            channel.GetData(out data, out status, out alarm);
            SetValue(data, status);
        }

        /// <summary>
        /// Shows the value at data number no; a number outside the channel's data clears it.
        /// </summary>
        public void UpdateCursorValue(long no)
        {
            if (channel == null) return;
            if (no < channel.GetOriginNo() || no >= channel.GetNextNo())
            {
                Value = string.Empty;
                OnPropertyChanged("Value");
                return;
            }
            double data;
            DataStatus status;
            byte alarm;
            channel.GetData(no, out data, out status, out alarm);
            SetValue(data, status);
        }

        private void SetValue(double data, DataStatus status)
        {
            Value = DataHelper.FormatData(data, status, channel.GetDeciPos(), channel.GetUnit());
            OnPropertyChanged("Value");
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

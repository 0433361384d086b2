/*
 * Holds one channel row for the value tables. Group and channel names are fixed at construction
 * from the display setting and the tag. UpdateData sets the cursor reading, and SetMaxMin sets the
 * maximum and minimum. Each update formats numbers with the tag's decimal point and unit and
 * raises PropertyChanged for every property it changes.
 */
using System;
using System.ComponentModel;
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// One row of the value tables of ChannelValueDataModel: the channel of one wave of a display
    /// group with its value at the cursor and its maximum and minimum.
    /// </summary>
    public class ChannelValue : INotifyPropertyChanged
    {
        private readonly TagInfo tagInfo;
        /// <summary>
        /// Taken once in the constructor; the row never looks the wave up again from a later
        /// display setting, and visibility toggles write to this wave.
        /// </summary>
        private readonly WaveSetting wave;

        public event PropertyChangedEventHandler PropertyChanged;

        public int GroupNo { get; private set; }
        public int WaveNo { get; private set; }
        public int TagIndex { get { return tagInfo.index; } }
        public string GroupName { get; private set; }
        public string ChannelName { get; private set; }
        public string Unit { get { return tagInfo.channelInfo.unit; } }
        public double Interval { get; private set; }
        public long DataNo { get; private set; }
        public DateTime DataTime { get; private set; }
        /// <summary>
        /// Value, Max and Min stay null until UpdateData or SetMaxMin first runs.
        /// </summary>
        public string Value { get; private set; }
        public string Max { get; private set; }
        public string Min { get; private set; }

        /// <summary>
        /// A channel is shown while its wave is in use.
        /// </summary>
        public bool ChannelVisible { get { return wave.use; } }

        public ChannelValue(TagInfo tagInfo, DisplaySetting displaySetting, int groupNo, int waveNo, double interval)
        {
            this.tagInfo = tagInfo;
            GroupSetting group = displaySetting.groups[groupNo];
            wave = group.waves[waveNo];
            GroupNo = groupNo;
            WaveNo = waveNo;
            GroupName = group.groupName;
            ChannelName = TagInfoUtility.GetTagDisplayTitle(tagInfo, displaySetting.labelMode);
            Interval = interval;
        }

        public void SetChannelVisible(bool visible)
        {
            if (wave.use == visible) return;
            wave.use = visible;
            OnPropertyChanged("ChannelVisible");
        }

        public void SetMaxMin(double max, double min)
        {
            // The extremes are formatted with Normal status, whatever the data they came from.
            Max = Format(max, DataStatus.Normal);
            Min = Format(min, DataStatus.Normal);
            OnPropertyChanged("Max");
            OnPropertyChanged("Min");
        }

        public void UpdateData(long dataNo, DateTime time, double value, ushort status)
        {
            DataNo = dataNo;
            DataTime = time;
            // The reading's own status goes to the formatter, unlike SetMaxMin, which always
            // passes Normal.
            Value = Format(value, (DataStatus)status);
            OnPropertyChanged("DataNo");
            OnPropertyChanged("DataTime");
            OnPropertyChanged("Value");
        }

        private string Format(double value, DataStatus status)
        {
            return DataHelper.FormatData(value, status, tagInfo.decimalPoint, tagInfo.channelInfo.unit);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

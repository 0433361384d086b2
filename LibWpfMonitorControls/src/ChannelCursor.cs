/*
 * Gives one channel's readings at two cursors and their difference for a cursor table.
 * ChannelCursor pairs two ChannelCursorValue objects built from the same tag, group and wave. It
 * passes settings and data to both and derives Diff from them. Each ChannelCursorValue looks up
 * its WaveSetting in the display setting by GroupNo and WaveNo, formats its value with the tag's
 * decimal point and unit, and reports changes through PropertyChanged for binding.
 */
using System;
using System.ComponentModel;
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// One row of the cursor table of TBChannelCursorDataModel: the channel of one wave read at
    /// cursor A and at cursor B, and the difference B-A.
    /// </summary>
    public class ChannelCursor
    {
        public ChannelCursorValue CursorA { get; private set; }
        public ChannelCursorValue CursorB { get; private set; }

        /// <summary>B-A, empty unless both cursors read a valid value.</summary>
        public string Diff { get; private set; } = "";
        public string DiffValueString { get { return Diff; } }

        public ChannelCursor(TagInfo tagInfo, DisplaySetting displaySetting, int groupNo, int waveNo)
        {
            // Both cursors share the tag and the wave indices; only the data passed to UpdateData
            // tells them apart.
            CursorA = new ChannelCursorValue(tagInfo, displaySetting, groupNo, waveNo);
            CursorB = new ChannelCursorValue(tagInfo, displaySetting, groupNo, waveNo);
        }

        public void UpdateSetting(DisplaySetting setting)
        {
            CursorA.UpdateSetting(setting);
            CursorB.UpdateSetting(setting);
        }

        public void UpdateData(long dataNoA, double valueA, ushort statusA, DateTime timeA, long dataNoB, double valueB, ushort statusB, DateTime timeB)
        {
            CursorA.UpdateData(dataNoA, valueA, statusA, timeA);
            CursorB.UpdateData(dataNoB, valueB, statusB, timeB);
            // Diff is computed after both updates so that IsValid reflects the new data. The
            // difference uses A's formatting, e.g. A=1.5 and B=4.0 give Format(2.5). An unset
            // cursor (data number -1) or a non-Normal status on either side leaves Diff empty.
            Diff = (CursorA.IsValid && CursorB.IsValid) ? CursorA.Format(valueB - valueA) : "";
        }
    }

    /// <summary>
    /// The value of one channel at one cursor.
    /// </summary>
    public class ChannelCursorValue : INotifyPropertyChanged
    {
        private readonly TagInfo tagInfo;
        private WaveSetting wave;

        public event PropertyChangedEventHandler PropertyChanged;

        public int GroupNo { get; private set; }
        public int WaveNo { get; private set; }
        public int MonitorGroupNo { get { return wave.monitorGroupNo; } }
        public int TagIndex { get { return tagInfo.index; } }
        public string ChannelName { get; private set; }
        public long DataNo { get; private set; } = -1;
        public DateTime Time { get; private set; }
        public string Value { get; private set; } = "";
        public string ValueString { get { return Value; } }
        public string ChannelLabel { get { return ChannelName; } }
        public bool IsValid { get; private set; }

        /// <summary>A channel is shown while its wave is in use.</summary>
        public bool ChannelVisible { get { return wave.use; } }

        public ChannelCursorValue(TagInfo tagInfo, DisplaySetting displaySetting, int groupNo, int waveNo)
        {
            this.tagInfo = tagInfo;
            GroupNo = groupNo;
            WaveNo = waveNo;
            // This runs after GroupNo and WaveNo are set, because UpdateSetting looks the wave up
            // by them.
            UpdateSetting(displaySetting);
        }

        public void UpdateSetting(DisplaySetting setting)
        {
            // The wave is looked up again on each settings change, so ChannelVisible and
            // MonitorGroupNo follow the new setting's wave.
            wave = setting.groups[GroupNo].waves[WaveNo];
            ChannelName = TagInfoUtility.GetTagDisplayTitle(tagInfo, setting.labelMode);
            OnPropertyChanged("ChannelName");
        }

        public void SetChannelVisible(bool visible)
        {
            // Returns early when nothing changes, so no ChannelVisible notification is raised for
            // a no-op.
            if (wave.use == visible) return;
            wave.use = visible;
            OnPropertyChanged("ChannelVisible");
        }

        /// <summary>A negative data number clears the value.</summary>
        public void UpdateData(long dataNo, double value, ushort status, DateTime time)
        {
            DataNo = dataNo;
            Time = time;
            // A non-Normal status still gets formatted text in Value, but IsValid stays false, so
            // no difference is taken from it.
            IsValid = dataNo >= 0 && (DataStatus)status == DataStatus.Normal;
            Value = dataNo < 0 ? "" : DataHelper.FormatData(value, (DataStatus)status, tagInfo.decimalPoint, tagInfo.channelInfo.unit);
            OnPropertyChanged("Value");
        }

        internal string Format(double value)
        {
            return DataHelper.FormatData(value, DataStatus.Normal, tagInfo.decimalPoint, tagInfo.channelInfo.unit);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using MelviRix.Data.Core;
using MelviRix.Test.Base;

namespace MelviRix.Monitor
{
    /// <summary>
    /// One row of the output channel table: the channel of one wave and its value at the cursor.
    /// With a translation table the value is shown as the table's name for it.
    /// </summary>
    public class CtrlChannelValue : INotifyPropertyChanged
    {
        private readonly TagInfo tagInfo;
        private readonly NameValueTable transTable;

        public event PropertyChangedEventHandler PropertyChanged;

        public int GroupNo { get; private set; }
        public int WaveNo { get; private set; }
        public string GroupName { get; private set; }
        public string ChannelName { get; private set; }
        public int TagIndex { get { return tagInfo.index; } }
        public long DataNo { get; private set; } = -1;
        public DateTime DataTime { get; private set; }
        public double RawValue { get; private set; }
        public string Value { get; private set; } = "";

        /// <summary>With a translation table the setpoint is chosen by name (SetValueInt), else typed (SetValueStr).</summary>
        public bool EnumValueMode { get { return transTable != null; } }

        /// <summary>The setpoint in enum mode; -1 while none is pending.</summary>
        public int SetValueInt { get; set; } = -1;

        /// <summary>The typed setpoint; empty while none is pending.</summary>
        public string SetValueStr { get; set; } = "";

        public void ClearSetValue()
        {
            SetValueInt = -1;
            SetValueStr = "";
        }

        public CtrlChannelValue(TagInfo tagInfo, DisplaySetting displaySetting, int groupNo, int waveNo, NameValueTable transTable)
        {
            this.tagInfo = tagInfo;
            this.transTable = transTable;
            GroupNo = groupNo;
            WaveNo = waveNo;
            GroupName = displaySetting.groups[groupNo].groupName;
            ChannelName = TagInfoUtility.GetTagDisplayTitle(tagInfo, displaySetting.labelMode);
        }

        /// <summary>
        /// The channel name without a trailing part in brackets, e.g. "Mode(1)" gives "Mode", so
        /// the variants of one channel share a translation table.
        /// </summary>
        public static string TrimChannelNameSuffix(string chName)
        {
            return chName == null ? null : Regex.Replace(chName, @"\s*[\(\[][^\(\)\[\]]*[\)\]]\s*$", "").Trim();
        }

        public void UpdateData(long dataNo, DateTime time, double value, ushort status)
        {
            DataNo = dataNo;
            DataTime = time;
            RawValue = value;
            Value = (transTable != null && (DataStatus)status == DataStatus.Normal)
                ? transTable.GetName((int)System.Math.Round(value))
                : DataHelper.FormatData(value, (DataStatus)status, tagInfo.decimalPoint, tagInfo.channelInfo.unit);
            OnPropertyChanged("Value");
        }

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

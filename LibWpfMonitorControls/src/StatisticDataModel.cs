using System;
using System.Collections.Generic;
using System.ComponentModel;
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// View model of StatisticPanel: the cursor range of one monitor group and one row of
    /// statistics per channel, as text in the display setting's label and time modes.
    /// </summary>
    public class StatisticDataModel : INotifyPropertyChanged
    {
        private readonly StatisticResult result;
        private readonly bool dimensionAutoConvert;
        private int timeMode;

        public event PropertyChangedEventHandler PropertyChanged;

        public int MonitorGroupNo { get { return result.MonitorGroupNo; } }
        public string MonitorGroupStr { get { return (result.MonitorGroupNo + 1).ToString(); } }
        public long CursorA { get { return result.CursorA; } }
        public long CursorB { get { return result.CursorB; } }
        public long CursorDiff { get { return result.CursorB - result.CursorA; } }
        public string StartDateStr { get { return result.StartTime.ToString("yyyy/MM/dd"); } }
        public string StartTimeStr { get { return TimeStr(result.StartTime, result.CursorA); } }
        public string EndDateStr { get { return result.EndTime.ToString("yyyy/MM/dd"); } }
        public string EndTimeStr { get { return TimeStr(result.EndTime, result.CursorB); } }
        public string DataTimeDiffStr { get { return DataUtility.GetTimeSpanStr(result.EndTime - result.StartTime); } }
        /// <summary>
        /// A new list on each UpdateDisplaySetting, so a binding sees the change.
        /// </summary>
        public List<StatisticChannelItem> StatisticChannelItemsView { get; private set; }

        public StatisticDataModel(StatisticResult result, LabelMode labelMode, int timeMode, bool dimensionAutoConvert)
        {
            this.result = result;
            this.dimensionAutoConvert = dimensionAutoConvert;
            UpdateDisplaySetting(labelMode, timeMode);
        }

        public void UpdateDisplaySetting(LabelMode labelMode, int timeMode)
        {
            this.timeMode = timeMode;
            List<StatisticChannelItem> items = new List<StatisticChannelItem>();
            foreach (SChannelStatisticResult r in result.StatisticList)
            {
                items.Add(new StatisticChannelItem(r, labelMode, dimensionAutoConvert));
            }
            StatisticChannelItemsView = items;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        /// <summary>
        /// Time mode 0 shows the clock time, any other the time elapsed at the data number.
        /// </summary>
        private string TimeStr(DateTime time, long dataNo)
        {
            return timeMode == 0 ? time.ToString("HH:mm:ss.fff") : DataUtility.GetDateTimeStr(time, dataNo, result.Interval, timeMode);
        }
    }

    /// <summary>
    /// One channel's statistics as text, with the channel's decimal places and unit.
    /// </summary>
    public class StatisticChannelItem
    {
        public string ChannelNoStr { get; private set; }
        public string Min { get; private set; }
        public string Max { get; private set; }
        public string Average { get; private set; }
        public string PeakToPeak { get; private set; }
        public string RMS { get; private set; }
        public string Percent95 { get; private set; }

        /// <summary>
        /// With dimensionAutoConvert the values are shown in powers of ten (exponent form).
        /// </summary>
        public StatisticChannelItem(SChannelStatisticResult r, LabelMode labelMode, bool dimensionAutoConvert)
        {
            ChannelNoStr = TagInfoUtility.GetTagDisplayTitle(r.Tag, labelMode);
            Func<double, string> f = v => DataHelper.FormatData(v, DataStatus.Normal, r.Tag.decimalPoint, r.Tag.channelInfo.unit, dimensionAutoConvert);
            Min = f(r.Min);
            Max = f(r.Max);
            Average = f(r.Average);
            PeakToPeak = f(r.PeakToPeak);
            RMS = f(r.RMS);
            Percent95 = f(r.Percent95);
        }
    }
}

using System;
using System.ComponentModel;
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Data numbers and times at cursors A and B and their difference, shown as text in the
    /// display setting's time mode (0: absolute time, else elapsed time from the data number).
    /// </summary>
    public class DoubleCursorInfo : INotifyPropertyChanged
    {
        private readonly double interval;
        private int timeMode;

        public event PropertyChangedEventHandler PropertyChanged;

        public long DataNoA { get; private set; } = -1;
        public long DataNoB { get; private set; } = -1;
        public DateTime TimeA { get; private set; } = DateTime.MinValue;
        public DateTime TimeB { get; private set; } = DateTime.MinValue;
        public string TimeAStr { get { return TimeStr(TimeA, DataNoA); } }
        public string TimeBStr { get { return TimeStr(TimeB, DataNoB); } }

        /// <summary>B minus A, empty while either cursor is unset.</summary>
        public string TimeDiffStr
        {
            get { return (DataNoA < 0 || DataNoB < 0) ? "" : DataUtility.GetTimeSpanStr(TimeB - TimeA); }
        }

        /// <summary>Each cursor on its own, and B minus A, under the names the printed cursor table reads.</summary>
        public CursorPoint CursorA { get { return new CursorPoint(DataNoA, TimeA, TimeAStr); } }
        public CursorPoint CursorB { get { return new CursorPoint(DataNoB, TimeB, TimeBStr); } }
        public long DataNoDiff { get { return DataNoB - DataNoA; } }
        public string DataTimeDiffStr { get { return TimeDiffStr; } }

        public DoubleCursorInfo(double interval)
        {
            this.interval = interval;
        }

        public void UpdateTimeMode(int timeMode)
        {
            this.timeMode = timeMode;
            OnPropertyChanged(null);
        }

        public void UpdateData(long dataNoA, double valueA, ushort statusA, DateTime timeA, long dataNoB, double valueB, ushort statusB, DateTime timeB)
        {
            DataNoA = dataNoA;
            TimeA = timeA;
            DataNoB = dataNoB;
            TimeB = timeB;
            OnPropertyChanged(null);
        }

        private string TimeStr(DateTime time, long dataNo)
        {
            return dataNo < 0 ? "" : DataUtility.GetDateTimeStr(time, dataNo, interval, timeMode);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// One cursor: its data number, its date and its time (as the time mode gives it).
    /// </summary>
    public class CursorPoint
    {
        public long DataNo { get; private set; }
        public string CursorDateStr { get; private set; }
        public string CursorTimeStr { get; private set; }

        public CursorPoint(long dataNo, DateTime time, string timeStr)
        {
            DataNo = dataNo;
            CursorDateStr = dataNo < 0 ? "" : time.ToString("yyyy/MM/dd");
            CursorTimeStr = timeStr;
        }
    }
}

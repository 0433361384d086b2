using MelviRix.Data.Core;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// The client's own display and behaviour options, read by the panels through IServerDataModel.
    /// </summary>
    public class AppSetting
    {
        /// <summary>Recalculate the range statistics whenever the cursors move.</summary>
        public bool AutoCalcRangeMath { get; set; }
        /// <summary>Sound an alarm while a channel is in alarm.</summary>
        public bool AlarmSound { get; set; } = true;
        /// <summary>How channels are labelled in the graphs.</summary>
        public LabelMode ChLableMode { get; set; } = LabelMode.TagIndex;
        /// <summary>Hide the data-block loading view of large data files.</summary>
        public bool HideDataLoadProcess { get; set; }
        /// <summary>How the time axis of the trend graphs is shown.</summary>
        public TrendTimeMode TrendGraphTimeMode { get; set; } = TrendTimeMode.Absolute;
    }
}

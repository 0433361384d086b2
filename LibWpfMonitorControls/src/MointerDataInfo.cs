/*
 * Holds settable values for one monitor data set: a number, an interval, a current flag, a data
 * count, start and end times, and a scale.
 */
namespace MelviRix.WPF.Controls.Monitor {
    public class MointerDataInfo {
        public int No { get; set; }
        public double Interval { get; set; }
        public bool IsCurrent { get; set; }
        public int DataNum { get; set; }
        public System.DateTime Start { get; set; }
        public System.DateTime End { get; set; }
        public int Scale { get; set; }
    }
}

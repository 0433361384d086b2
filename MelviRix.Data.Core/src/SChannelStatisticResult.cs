namespace MelviRix.Data.Core
{
    /// <summary>Statistics of one channel between the two cursors of a <see cref="StatisticResult"/>.</summary>
    public class SChannelStatisticResult
    {
        public TagInfo Tag;
        public double Min;
        public double Max;
        public double Average;
        public double PeakToPeak;
        public double RMS;
        public double Percent95;
    }
}

namespace MelviRix.LibPQAnalyzerProxy
{
    /// <summary>
    /// Analysis attributes of one signal, as LibTestCalc (038) fills them.
    /// </summary>
    public struct DATA_ATTR_C
    {
        /// <summary>Sample rate in Hz.</summary>
        public uint samp_rate;
        /// <summary>Highest fundamental frequency in Hz; cycles shorter than its period are noise.</summary>
        public uint fd_frq_max;
        /// <summary>Allowed deviation of the fundamental in Hz.</summary>
        public int fd_dev_lmt;
        /// <summary>Frequency width of a harmonic band, as a part of the fundamental.</summary>
        public double harmonic_cal_width;
        /// <summary>Filter applied before the harmonic analysis: a BandType value, -1 for none.</summary>
        public int fliterBandType;
        public uint fliterCutoff1;
        public uint fliterCutoff2;
    }

    /// <summary>
    /// Filter kinds of IirFilter.
    /// </summary>
    public enum BandType
    {
        LowPass = 0,
        HighPass = 1,
        BandPass = 2,
        BandStop = 3,
    }

    /// <summary>
    /// State of the two IIR stages, carried from block to block: w holds each stage's last two
    /// inputs, x its last two outputs.
    /// </summary>
    public class FilterConnectInfo
    {
        public int depth;
        public double[][] w;
        public double[][] x;
    }
}

namespace MelviRix.Osci
{
    /// <summary>
    /// Settings a calibration sends to one channel (SendCmdList).
    /// </summary>
    public enum CalibProperty
    {
        // DL series
        Range,
        ProbeRange,
        ABMode,
        ABLevel,
        BWidth,
        ExtInputRange,
        LogicABGain,
        Direct,

        // WT5000
        CURRENT_RANGE,
        CONDITION_RANGE,
        CONDITION_SREATIO,
        CONDITION_PROBE,
        CONDITION_CT,
        SYNCHRONIZATION,
        HARMONICS_FUND_SET,
        FILTER_CF,
        WIRING,
    }

    /// <summary>
    /// One calibration command: which channel, which setting, and its value as text.
    /// </summary>
    public class CalibChannelSet
    {
        public int ChIndex { get; set; }
        public CalibProperty CmdType { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Defaults shared by the device comms.
    /// </summary>
    public static class CommonDevParams
    {
        /// <summary>
        /// Default record length of DL850/DL950/SL1000 (points): 1 s at the default 100 kHz.
        /// </summary>
        public const long RecordTime850 = 100000;
        /// <summary>
        /// Default record time of DL350 (seconds).
        /// </summary>
        public const long RecordTime350 = 1;
        /// <summary>
        /// Batch size (bytes) for reading a WT5000 streaming block.
        /// </summary>
        public const int WT5000DataNum = 204800;
        /// <summary>
        /// Batch size (bytes) for reading a PA5000 block: one channel's 8000 bytes.
        /// </summary>
        public const int PA5000DataNum = 8000;
    }
}

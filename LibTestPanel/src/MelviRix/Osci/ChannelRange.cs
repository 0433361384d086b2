namespace MelviRix.Osci
{
    /// <summary>
    /// The two ranges whose value is itself the channel's span (see WaveDataFile.CalcOsciChSpan).
    /// </summary>
    public static class ChannelRange
    {
        public const RangeType TEST_2V = RangeType.RT_200mV;
        public const RangeType TEST_5V = RangeType.RT_500mV;
    }
}

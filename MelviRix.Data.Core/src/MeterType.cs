namespace MelviRix.Data.Core
{
    public enum MeterType
    {
        /// <summary>
        /// The numeric values are stored, so keep them stable.
        /// </summary>
        Bar = 0,
        Analog = 1,
        Thermo = 2,
        // Names the server's tests (036) use.
        METERTYPE_PLAIN = Bar,
        MONITOR = Bar, // 029
        LinePlot = Bar, // 029
        DIGIT = Bar,
        // Names the panels (045) use.
        NUMERIC_FLOAT = Bar,
        TYPE_F = Bar,
        Linear = Bar,
        Green = Bar,
        Needle = Analog,
        NO = Bar, // 051 WBarControl
    }
}

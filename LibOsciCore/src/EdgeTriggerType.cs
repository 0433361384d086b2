namespace MelviRix.Osci
{
    /// <summary>
    /// Edge direction: the names and values of MelviRix.DriverEx.OsciDevices.EdgeTriggerType
    /// (rising, falling, either one), with the names other files use as aliases.
    /// </summary>
    public enum EdgeTriggerType
    {
        // Where names share a value, ToString (and Json.NET's StringEnumConverter) gives the name a binary
        // search over the value-sorted members lands on. Each group is ordered so that this is the name
        // listed in the next comment line, on a runtime that keeps declaration order among equal values
        // (Mono does so for enums of up to 16 members only).
        // Up, Down, UpDown
        RisingEdge = Up,
        Up = 0,
        POSITIVE = Up,
        FallingEdge = Down,
        Down = 1,
        NEGATIVE = Down,
        ETT_FALLINGEDGE = Down,
        UpDown = 2,
        EDGE = UpDown,
    }
}

namespace MelviRix.Osci
{
    /// <summary>
    /// Input coupling of a channel: the names and values of MelviRix.DriverEx.OsciDevices.CouplingMode,
    /// with the names other files use as aliases.
    /// </summary>
    public enum CouplingMode
    {
        // Where names share a value, ToString (and Json.NET's StringEnumConverter) gives the name a binary
        // search over the value-sorted members lands on. Each group is ordered so that this is the name
        // listed in the next comment line, on a runtime that keeps declaration order among equal values
        // (Mono does so for enums of up to 16 members only).
        // AC, DC, GND
        Ac = AC,
        AC = 0,
        Dc = DC,
        DC = 1,
        eDCCoupling = DC,
        GND = 2,
        Ground = GND,
    }
}

namespace MelviRix.Osci
{
    /// <summary>
    /// Probe attenuation as an int carrier: a positive value is the voltage probe ratio (sent as its
    /// number), a negative value a current probe / ATC digitiser (-1, -10, -100 are sent as "C1",
    /// "C10", "C100").
    /// </summary>
    public enum ProbeType
    {
        // Where names share a value, ToString (and Json.NET's StringEnumConverter) gives the name a binary
        // search over the value-sorted members lands on. Each group is ordered so that this is the name
        // listed in the next comment line, on a runtime that keeps declaration order among equal values
        // (Mono does so for enums of up to 16 members only).
        // X1, ATCX1, ATCX10, ATCX100
        P1X = X1,
        X1 = 1,
        e1X = X1,
        ATCX1 = -1,
        AX1 = ATCX1,
        AQ1670 = ATCX1,
        ATCX10 = -10,
        AX10 = ATCX10,
        AQ1670_10x = ATCX10,
        ATCX100 = -100,
    }
}

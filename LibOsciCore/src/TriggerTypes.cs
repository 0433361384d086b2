namespace MelviRix.Osci
{
    /// <summary>
    /// Trigger condition of a channel inside an AND trigger. 0 = no condition set.
    /// </summary>
    public enum AndTriggerType
    {
        // Where names share a value, ToString (and Json.NET's StringEnumConverter) gives the name a binary
        // search over the value-sorted members lands on. Each group is ordered so that this is the name
        // listed in the next comment line, on a runtime that keeps declaration order among equal values
        // (Mono does so for enums of up to 16 members only).
        // OFF, eEnable
        Off = OFF,
        Disable = OFF,
        OFF = 0,
        INVALID = OFF,
        eEnable = 1,
    }

    /// <summary>
    /// Trigger condition of a channel inside an OR trigger. 0 = no condition set.
    /// </summary>
    public enum OrTriggerType
    {
        // ordered as AndTriggerType
        Off = OFF,
        Disable = OFF,
        OFF = 0,
        INVALID = OFF,
        eEnable = 1,
    }
}

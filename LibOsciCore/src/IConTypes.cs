namespace MelviRix.Osci
{
    /// <summary>
    /// Current input terminal of a power analyser element (stored as int in OsciChannel.ConType;
    /// the name is sent to the device).
    /// </summary>
    public enum IConTypes
    {
        DIRECT = 0,
        EXT = 1,
        CT = 2,
    }

    /// <summary>
    /// Module kind of a power analyser element; an element whose Module is "CT" has a current sensor.
    /// </summary>
    public enum ElementModuleType
    {
        CT,
    }
}

namespace MelviRix.DriverEx
{
    /// <summary>
    /// Output type of a power source; AC_DC combines both outputs.
    /// </summary>
    public enum ACDCMode
    {
        AC,
        DC,
        AC_DC,
        ac = AC,
        dc = DC,
    }
}

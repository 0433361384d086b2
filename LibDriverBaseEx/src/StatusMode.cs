namespace MelviRix.DriverEx
{
    /// <summary>
    /// ON is 0, so a default StatusMode value is ON, not OFF.
    /// </summary>
    public enum StatusMode
    {
        ON, 
        OFF,
        On = ON,
        Off = OFF,
        Start = ON, Stop = OFF,
        // With these aliases ToString() may give any name of a value: no device text is taken from it.
        STATUS_MODE_ON = ON, STATUS_MODE_OFF = OFF,
    }
}

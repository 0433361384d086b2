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
    }
}

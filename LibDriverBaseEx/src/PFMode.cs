namespace MelviRix.DriverEx
{
    /// <summary>
    /// Values are fixed at Lead 0 and Lag 1.
    /// </summary>
    public enum PFMode
    {
        Lead = 0,
        Lag = 1,
        // A resistive load has neither lead nor lag; it reads as the default, Lead.
        Resistance = Lead,
        // A positive phase angle is a lagging power factor.
        Positive = Lag,
        // 045: the value a failed read leaves, the default.
        PObject = Lead,
    }
}

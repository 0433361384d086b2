namespace MelviRix.DriverEx
{
    /// <summary>
    /// Work modes of an AC load; None comes first, so it is the default value.
    /// </summary>
    public enum ACLoadWorkMode
    {
        None,
        CC,
        CP,
        CR,
        CC_Rectifier,
        CP_Rectifier,
        CC_LeadLag,
        CP_LeadLag,
        Current = CC,
    }
}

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
        ConstantCurrent = CC,
        // Range modes of the AN2920X loads: modes of their own, so they stay distinct keys.
        RangeCC = 8, RangeCP = 9,
        // 007's names (device texts CR, CPRE, CCPH, CPPH): distinct modes, as they are dictionary keys.
        CurrentRange = CR, ConstantPower = CP, ChopCurrent = CC_LeadLag, ChopPower = CP_LeadLag,
        // 045 device control panel names: constant current, resistance, power.
        CurrentMode = CC, ResistanceMode = CR, PowerMode = CP,
    }
}

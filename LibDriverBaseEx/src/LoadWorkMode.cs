namespace MelviRix.DriverEx
{
    /// <summary>
    /// DC load modes; None comes first, so it is the default value.
    /// </summary>
    public enum LoadWorkMode
    {
        None,
        CC,
        CV,
        CR,
        CP,
        // The load is being set up: no work mode yet.
        SETuP = None,
        NULL = None, ConstantCurrent = CC, ConstantVoltage = CV, ConstantPower = CP, Resistance = CR,
        Current = CC,
        // 045 device control panel names.
        CurrentMode = CC, ResistanceMode = CR, PowerMode = CP,
    }
}

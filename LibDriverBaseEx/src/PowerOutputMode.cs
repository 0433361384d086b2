namespace MelviRix.DriverEx
{
    /// <summary>
    /// Unknown comes first, so it is the default value; the combined members name more than one
    /// regulation mode.
    /// </summary>
    public enum PowerOutputMode
    {
        Unknown,
        CC,
        CV,
        CP,
        CC_CV,
        CC_CV_CP,
        // Independent outputs: no regulation mode is stated.
        Independent = Unknown,
        // The output as programmed (015 AC source): no regulation mode is stated either.
        Prog_Output = Unknown,
        // 006/007/008 names: constant voltage or current (with power); an AC source's outputs (AC_CV, DC_CV,
        // ZGX15 TAC Peripheral/OutputAC, Chroma 61860 AC3P4W) are voltage-regulated.
        CVCC = CC_CV, CVCC_CP = CC_CV_CP, POWER_OUTPUT_MODE_VI = CC_CV, POWER_OUTPUT_MODE_CV = CV,
        AC_CV = CV, DC_CV = CV, Peripheral = CV, OutputAC = CV, AC3P4W = CV,
        // 045 names: source output, series outputs, none; no regulation mode is stated.
        Sour = Unknown, Series = Unknown, None = Unknown,
    }
}

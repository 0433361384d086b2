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
    }
}

namespace MelviRix.Data.Core
{
    /// <summary>
    /// The numeric values are stored, so keep them stable.
    /// </summary>
    public enum DigitFormat
    {
        Float = 0,
        Exponent = 1,
        FIXED_DIGIT = Float,
        FORMAT = Float,
        DIGITFORMAT_THREE = Float,
        AUTO = Float,
    }
}

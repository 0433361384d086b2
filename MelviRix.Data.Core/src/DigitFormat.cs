/*
 * Number display format with two values, fixed-point Float (0) and Exponent (1); every other
 * member is a further name for one of them.
 */
namespace MelviRix.Data.Core
{
    public enum DigitFormat
    {
        Float = 0,
        Exponent = 1,
        FIXED_DIGIT = Float,
        FORMAT = Float,
        Fixed = Float,
        F = Float,
        Floating = Exponent,
        E = Exponent,
        DIGITFORMAT_THREE = Float,
        AUTO = Float,
        VALUE = Float, // 029
        FormatValue = Float, // 029
        // Names the panels (045) use.
        DEFAULT = Float,
        Auto = Float,
        DIGIT_NUMERIC = Float,
        DecimalPoint = Float,
        F6 = Float,
        DF_INT = Float, // 051 WBarControl: fixed point
    }
}

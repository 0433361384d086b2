namespace MelviRix.Data.Core
{
    /// <summary>
    /// The numeric values are stored, so keep them stable.
    /// </summary>
    public enum DigitFormat
    {
        Float = 0,
        Exponent = 1,
    }
}

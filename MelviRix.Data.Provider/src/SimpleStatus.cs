namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Alarm bits of a scan status word (low byte, one bit per alarm level), as
    /// DataProviderGenerator sets them on its first channel.
    /// </summary>
    public enum SimpleStatus : ushort
    {
        /// <summary>
        /// Level 1 alarm: the value is above the positive threshold.
        /// </summary>
        Ppos = 0x0001,
        /// <summary>
        /// Level 2 alarm: the value is below the negative threshold.
        /// </summary>
        Pneg = 0x0002,
    }

    /// <summary>
    /// Device status codes 13 to 15, following the data status codes 1 to 12 (DataStatus)
    /// that DataProviderGenerator writes into a scan status word.
    /// </summary>
    public enum StsSts : byte
    {
        /// <summary>
        /// Calibrating.
        /// </summary>
        CAL = 0x0d,
        /// <summary>
        /// Request pending.
        /// </summary>
        REQ = 0x0e,
        /// <summary>
        /// Counting (CT).
        /// </summary>
        CT = 0x0f,
    }
}

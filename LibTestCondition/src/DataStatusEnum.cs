namespace MelviRix.Test.Condition
{
    /// <summary>
    /// Channel status words (status in the high byte, alarm bits in the low byte, as the
    /// providers store them) that the condition checks give to scans they did not read.
    /// </summary>
    public enum DataStatusEnum : ushort
    {
        /// <summary>
        /// The value's data type cannot be read (status Illegal)
        /// </summary>
        ALLOC_TYPE = 0x0900,
        /// <summary>
        /// No scan was recorded (status Lack, as for missing scans)
        /// </summary>
        PRE_CONNECT = 0x0a00,
    }
}

namespace MelviRix.Modbus
{
    /// <summary>
    /// Register data types of a define file (SMRRegister.dataType, SMRTransTable.toDataType).
    /// B: high 16-bit word first; L: low word first. 0 is no type, so a register that is not found
    /// (a default SMRRegister) matches none.
    /// </summary>
    public static class SMRDATATYPE
    {
        public const int INT16 = 1;
        public const int UINT16 = 2;
        public const int INT32B = 3;
        public const int INT32L = 4;
        public const int UINT32B = 5;
        public const int UINT32L = 6;
        public const int FLOATB = 7;
        public const int FLOATL = 8;
        public const int DOUBLEB = 9;
        public const int DOUBLEL = 10;
    }
}

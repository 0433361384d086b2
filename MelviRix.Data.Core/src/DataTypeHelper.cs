using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// Maps a tag's data type code to the type its values are stored in (the allocation type),
    /// and names the raw type codes of the stored types.
    /// </summary>
    public class DataTypeHelper
    {
        /// <summary>
        /// Raw type codes of the stored types, as a tag's dataType holds them.
        /// </summary>
        public const int DT_BOOL8 = (int)DataType.Bool;
        public const int DT_INT16 = (int)DataType.Short;
        public const int DT_WORD16 = (int)DataType.UShort;
        public const int DT_INT32 = (int)DataType.Long;
        public const int DT_WORD32 = (int)DataType.ULong;
        public const int DT_FLOAT = (int)DataType.Float;
        public const int DT_DOUBLE = (int)DataType.Double;

        /// <summary>
        /// Gets the allocation type of a data type code. Scale, log and output bits are ignored;
        /// the size, float and unsigned bits decide. Every one-byte type is stored as Bool
        /// (one byte holding 0 or 1). A code with no storable type gives None.
        /// The low byte of the result is the stored value's width in bytes.
        /// </summary>
        public static DataType GetAllocDataType(DataType dataType)
        {
            uint code = (uint)dataType;
            bool isFloat = (code & (uint)DataType.FloatMask) != 0;
            bool isUnsigned = (code & (uint)DataType.UnsignedMask) != 0;
            switch (code & (uint)DataType.SizeMask)
            {
                case 1:
                    return DataType.Bool;
                case 2:
                    return isUnsigned ? DataType.UShort : DataType.Short;
                case 4:
                    if (isFloat)
                        return DataType.Float;
                    return isUnsigned ? DataType.ULong : DataType.Long;
                case 8:
                    return isFloat ? DataType.Double : DataType.None;
                default:
                    return DataType.None;
            }
        }
    }
}

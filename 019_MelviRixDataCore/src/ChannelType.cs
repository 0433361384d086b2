using System;


namespace MelviRix.Data.Core
{
    #region List of Channel Types
    /// <summary>
    /// 物理チャネルの型を表す列挙型
    /// </summary>
    public enum ChannelType : uint
    {
        /// <summary>
        /// 不明な型
        /// </summary>
        None = 0,
        /// <summary>
        /// Members combine a byte size in the low 8 bits with the flag masks below. For example,
        /// Float 260 = 0x100|4 and UShort 514 = 0x200|2.
        /// </summary>
        Bool = 513,
        Short = 2,
        UShort = 514,
        Long = 4,
        ULong = 516,
        Float = 260,
        Double = 264,
        SizeMask = 0xFF,
        FloatMask = 0x0100,
        UnsignedMask = 0x0200,
        LogMask = 0x0400,
        AlternateMask = 0x0800,
        ScaleKindMask = 0xF000,
        ScaleMask = 0x1000,
        NewScaleMask = 0x2000,
        /// <summary>
        /// The M* members are the base types with this bit added, e.g. MFloat = 0x01000000|Float.
        /// </summary>
        MinMaxMask = 0x01000000,
        DISPLAY = MinMaxMask,
        WaveDisp = MinMaxMask,
        REAL = Float,
        OutputMask = 0x80000000,
        TimeMask = 0x10000000,
        /// <summary>
        /// The bit layout differs from DataType, so a value of one enum cannot be tested with the
        /// other enum's masks.
        /// </summary>
        AllocMask = 0x7FFF03FF,

        MShort = 0x01000002,
        MUShort = 0x01000202,
        MLong = 0x01000004,
        MULong = 0x01000204,
        MFloat = 0x01000104,
        MDouble = 0x01000108,
        /// <summary>
        /// Keeps the size, float and unsigned bits: 0x3FF = SizeMask|FloatMask|UnsignedMask.
        /// </summary>
        DataTypeMask = 0x3FF
    }
    #endregion
}

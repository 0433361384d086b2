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
        // Type names of 016 (RecordDataType) and 017 (ChType): a reading is a float, an enumeration code a small unsigned number.
        Analog = Float, NumberInCell = Float, NumberInArray = Float, Enum = UShort,
        // Type names of 006 and 009: a measured (monitor) channel has no output bit, a written one (setpoint) has it;
        // a value of no stated type is None, a single-precision one Float, one scaled to its range has the scale bit.
        MonitorChannel = None, WriteChannel = OutputMask, SetPoint = OutputMask, Virtual = Float, BoolType = Bool,
        TYPE_INV = None, TYPE_SINGLE = Float, TYPE_RANGE = ScaleMask,
        // 054 (MQTT readings, as 055's channels of the same kind are Float) and 063 (output state code 0/1).
        ctDigital = Float, enum_device = UShort,
        // 033 (WT5000Controller): a measured value channel, the float type the other oscilloscope controllers give.
        TAG_PROPERTY_MEASUREMENT = Float,
        OutputMask = 0x80000000,
        TimeMask = 0x10000000,
        /// <summary>
        /// Kind of channel (bits 16-19; 0 is an ordinary measured channel). A stream channel's samples come in
        /// frames that a framing channel gives. LatchMask marks a bit channel whose state is latched.
        /// </summary>
        KindMask = 0x000F0000,
        Stream = 0x00010000,
        Framing = 0x00020000,
        Transient = 0x00030000,
        Event = 0x00040000,
        Status = 0x00050000,
        Relative = 0x00060000,
        LatchMask = 0x00100000,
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
        DataTypeMask = 0x3FF,
        // Names the panels (045) use.
        Voltage = Float,
        CHANNEL_OSCI = Float,
    }
    #endregion
}

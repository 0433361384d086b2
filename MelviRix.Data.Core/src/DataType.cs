using System;


namespace MelviRix.Data.Core
{
    /// <summary>
    /// 物理チャネルのデータ型。
    /// チャネルの型判定には、ビットマスク情報を組み合わせて
    /// 制御する
    /// 
    /// [例]型が実数値型かどうか
    /// (appearance & (int)DataType.FloatMask) == (int)DataType.FloatMask
    /// </summary>
    public enum DataType : uint
    {
        /// <summary>
        /// 不明なデータ型
        /// </summary>
        None = 0,
        /// <summary>
        /// データは１バイト型整数
        /// </summary>
        Byte = 1,
        /// <summary>
        /// データはbool型
        /// </summary>
        Bool = 6145,
        /// <summary>
        /// データは２バイト整数型
        /// </summary>
        Short = 2,
        /// <summary>
        /// データは符号なし２バイト整数型
        /// </summary>
        UShort = 2050,
        /// <summary>
        /// データは４バイト整数型
        /// </summary>
        Long = 4,
        /// <summary>
        /// データは符号なし４バイト整数型
        /// </summary>
        ULong = 2052,
        /// <summary>
        /// データはfloat型
        /// </summary>
        Float = 1028,
        /// <summary>
        /// データはdouble型
        /// </summary>
        Double = 1032,
        BYTE = Bool,
        Bool8 = Bool,
        INTEGER = Bool,
        WORD = Short,
        HALF = Short,
        Int16 = Short,
        UWORD = UShort,
        HALF_U = UShort,
        UInt16 = UShort,
        Word16 = UShort,
        DWORD = Long,
        INT = Long,
        Int32 = Long,
        UDWORD = ULong,
        INT_U = ULong,
        UInt32 = ULong,
        Word32 = ULong,
        FLOAT = Float,
        DOUBLE = Double,
        BOOL = Bool,
        INT16 = Short,
        UINT16 = UShort,
        INT32 = Long,
        UINT32 = ULong,
        BIT = Bool,
        SHORT = Short,
        USHORT = UShort,
        UINT = ULong,
        Float32 = Float,
        Uint32 = ULong,
        kInt32 = Long,
        DoubleType = Double,
        ADT_FLOAT = Float, // 033 WT5000Controller
        CHANNEL_FLOAT = Float, // 045
        Float16 = Float, // 045
        Real = Float, Integer = INTEGER,
        /// <summary>
        /// データサイズ判定のビットマスク
        /// </summary>
        SizeMask = 0xFF,
        /// <summary>
        /// 上位バイトを使うデータ型判定のビットマスク
        /// </summary>
        TypeMask = 0xFF00,
        /// <summary>
        /// スケール付きのデータ型判定のビットマスク
        /// </summary>
        ScaleMask = 0x0100,
        /// <summary>
        /// 対数スケールが有効なデータ型判定のビットマスク
        /// </summary>
        LogMask = 0x0200,
        /// <summary>
        /// 実数値データ型判定のビットマスク
        /// </summary>
        FloatMask = 0x0400,
        // A binary floating-point value (060 names the float bit so).
        kBin = FloatMask,
        /// <summary>
        /// 符号なしデータ型の判定のビットマスク
        /// </summary>
        UnsignedMask = 0x0800,
        /// <summary>
        /// 代替データ型判定のビットマスク
        /// </summary>
        AlternateMask = 0x1000,
        /// <summary>
        /// 指数スケールが有効なデータ型のビットマスク
        /// </summary>
        LineLogMask = 0x2000,
        /// <summary>
        /// 出力データかどうか判定のビットマスク
        /// </summary>
        OutputMask = 0x80000000
    }
}

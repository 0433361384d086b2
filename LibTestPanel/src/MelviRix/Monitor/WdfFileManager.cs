/*
 * Declares interop types for a WDF waveform file library reached through unmanaged handles. They
 * are a sequential parameter struct, enums for its defaults, open modes, data types, string
 * lengths, result codes and file types, and delegate signatures for the library's functions. The
 * open and close delegates take the handle by ref. Every other delegate takes the handle with a
 * trace index, and most also take a block index. Values come back through ref arguments or
 * caller-supplied StringBuilders, and each call returns an int status.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using MelviRix.Osci;

namespace MelviRix.Monitor
{
    #region Struct
    /// <summary>
    /// Sequential layout keeps the fields in declared order with their declared sizes. Reordering,
    /// removing or retyping a field changes the memory layout the other side reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WDFAccessParam64
    {
        public UInt32 version;		// Should be always WDF_VERSION_1_0_0(1)
        public UInt32 trace;
        public UInt32 block;
        public Int64 start;
        public Int64 count;
        public Int64 ppRate;		// 131072 ##### Its value is always always 131072.
        public Int32 waveType;		// 0 ### fixed
        public Int32 dataType;		// WDFVDataType ###fixed
        public Int64 cntOut;		// Count of gotten data array 
        public IntPtr dst;		// Destination buffer
        public Int32 box;		// 0, always
        public Int32 compMode;		// WDFWaveformCompMode
        public Int32 rsv1;
        public Int32 rsv2;
        public Int32 rsv3;
        public Int32 rsv4;
    }
    #endregion Struct

    #region Enum
    /// <summary>
    /// The enum's underlying type is int, so each value needs a cast before it is stored in the
    /// UInt32, Int64 or Int32 fields of WDFAccessParam64.
    /// </summary>
    public enum WDFAccessParam64DefaultValue
    {
        WDF_DEFAULT_ACSPRM64_VERSION = 0x00000001,    // Version Initial
        /// <summary>
        /// 128 * 1024 evaluates to 131072, the value the ppRate field expects.
        /// </summary>
        WDF_DEFAULT_ACSPRM64_PPRATE = 128 * 1024,     // 1:1024 Initial Value
        WDF_DEFAULT_ACSPRM64_WAVETYPE = 0x00000000,   // ####fixed
        WDF_DEFAULT_ACSPRM64_DATATYPE = 0x00000000,   // WDFVDataType ### fixed
        WDF_DEFAULT_ACSPRM64_COMPMODE = 0x00000000,   // WDFWaveformCompMode
    }

    public enum WDFOpenModeKind
    {
        wdfOpenModeNormal = 0x00000000,
        wdfOpenModeDualCapture = 0x00000001,
    }

    /// <summary>
    /// By their names, the 0x10-range values are 16-bit types and the 0x20-range values are 32-bit
    /// types.
    /// </summary>
    public enum WDFVDataType
    {
        wdfDataTypeUINT16 = 0x00000010,   // Lossless compression data
        wdfDataTypeSINT16 = 0x00000011,
        wdfDataTypeLOGIC16 = 0x00000014,
        wdfDataTypeUINT32 = 0x00000020,   // Lossy compression data
        wdfDataTypeSINT32 = 0x00000021,   // CF 850
        wdfDataTypeFLOAT = 0x00000022,	  // DL 750 / DL 950 
        wdfDataTypeLOGIC32 = 0x00000024, // CF652 and after
    }

    /// <summary>
    /// 0x11 is 17 and 0x21 is 33. These lengths go with the trace, bit, unit, date and time strings
    /// that the delegates return through StringBuilder arguments.
    /// </summary>
    public enum WDFStringLength
    {
        MAX_WDF_TRACE_NAME = 0x11,   // Maximam number of charactors for trace names.
        MAX_WDF_BIT_NAME = 0x11,     // Maximam number of charactors for bit names
        MAX_WDF_V_UNIT = 0x11,       // Maximam number of charactors for Volt unit
        MAX_WDF_H_UNIT = 0x11,       // Maximam number of charactors for Time unit
        MAX_WDF_DATE = 0x21,         // Maximam number of charactors for date
        MAX_WDF_TIME = 0x21,         // Maximam number of charactors for time
    }

    /// <summary>
    /// The delegates return int, so a result is compared with these values by casting; WDF_OK is 0
    /// and WDF_ERR is 0x3e8, which is 1000.
    /// </summary>
    public enum WDFResultKind
    {
        WDF_OK = 0x0000,
        WDF_ERR = 0x3e8,
        WDF_ERR_Error = -1,
        WDF_ERR_InvalidHandle = 1,
        WDF_ERR_InvalidParameter = 2,

        WDF_ERR_Open = 100,
        WDF_ERR_Alloc = 101,
        WDF_ERR_FileAccess = 102,

        WDF_ERR_NotDualCap = 105,

        WDF_ERR_UnknownVersion = 200,
        WDF_ERR_UnknownFormat = 201,

        WDF_ERR_ParamBoundary = 300,

        WDF_ERR_DataValue = 901,
        WDF_ERR_CantReadDataType = 902
    }

    /// <summary>
    /// None is 0, the default an unset field of this type holds.
    /// </summary>
    public enum WDFFileTypes
    {
        None = 0,
        DL850 = 1,
        DL850E = 2,
        DL350 = 3,
        DL950 = 4,
    }
    #endregion Enum

    #region Delegate
    /// <summary>
    /// The handle is passed by ref so the open call can write it back. The mode is a
    /// WDFOpenModeKind value cast to uint.
    /// </summary>
    public delegate int DGWdfOpenFileEx(ref IntPtr handle, string fileName, uint mode);
    public delegate int DGWdfCloseFile(ref IntPtr handle);
    /// <summary>
    /// The count comes back through the ref argument; the return value is only the status.
    /// </summary>
    public delegate int DGWdfGetTraceNumber(IntPtr handle, ref uint traceNumber);
    public delegate int DGWdfGetTraceBlockNumber(IntPtr handle, uint trace, ref uint blockNumber);
    /// <summary>
    /// The name is written into the StringBuilder, so the caller sizes it before the call.
    /// </summary>
    public delegate int DGWdfGetTraceName(IntPtr handle, uint trace, StringBuilder traceName);
    public delegate int DGWdfGetVResolution(IntPtr handle, uint trace, uint block, ref double vResolution);
    public delegate int DGWdfGetVOffset(IntPtr handle, uint trace, uint block, ref double vOffset);
    public delegate int DGWdfGetVMaxData(IntPtr handle, uint trace, uint block, ref double vmax);
    public delegate int DGWdfGetVMinData(IntPtr handle, uint trace, uint block, ref double vmin);
    public delegate int DGWdfGetVUnit(IntPtr handle, uint trace, uint block, StringBuilder vUnit);
    /// <summary>
    /// The data type comes back as an int-backed enum through the ref argument.
    /// </summary>
    public delegate int DGWdfGetVDataType(IntPtr handle, uint trace, uint block, ref WDFVDataType vDataType);
    public delegate int DGWdfIsEnabledVIllegalData(IntPtr handle, uint trace, ref int enable);
    public delegate int DGWdfGetVIllegalData(IntPtr handle, uint trace, uint block, ref double vIllegalData);
    public delegate int DGWdfGetHResolution(IntPtr handle, uint trace, uint block, ref double hResolution);
    public delegate int DGWdfGetRawHResolution(IntPtr handle, uint trace, uint block, ref double hRawResolution);
    public delegate int DGWdfGetHOffset(IntPtr handle, uint trace, uint block, ref double hOffset);
    public delegate int DGWdfGetHUnit(IntPtr handle, uint trace, uint block, StringBuilder hUnit);
    public delegate int DGWdfGetDate(IntPtr handle, uint trace, uint block, StringBuilder date);
    public delegate int DGWdfGetTime(IntPtr handle, uint trace, uint block, StringBuilder time);
    public delegate int DGWdfGetBlockSize64(IntPtr handle, uint trace, uint block, ref Int64 blockSize);
    /// <summary>
    /// Unlike the other calls, this one takes its parameter block as a raw byte array rather than
    /// as a typed struct.
    /// </summary>
    public delegate int DGWdfGetScaleWave64(IntPtr handle, byte[] param);
    #endregion Delegate
}

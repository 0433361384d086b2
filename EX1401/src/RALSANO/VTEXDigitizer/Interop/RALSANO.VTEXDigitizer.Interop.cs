/*
 * COM interop declarations that EX1401 uses to load saved settings, check and stop a running
 * measurement, set records per trigger, start acquisition, read records and fetch the sample rate.
 * The interfaces are IUnknown-based, so each member binds to a native vtable slot by its
 * declaration order; reordering or removing members changes which native method gets called.
 */
namespace RALSANO.VTEXDigitizer.Interop
{
	using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The values are those the State property returns. EX1401 compares only against Idle and
    /// aborts for any other value.
    /// </summary>
    [Guid("E2891DC6-84BC-497C-AC3B-373F64624F11")]
    [TypeIdentifier("012756cc-af51-4aa7-8e92-01b570497942", "RALSANO.VTEXDigitizer.Interop.VTEXDigitizerMeasurementStateEnum")]
    public enum VTEXDigitizerMeasurementStateEnum
    {
        VTEXDigitizerMeasurementStateIdle = 0x3e8,
        VTEXDigitizerMeasurementStateMeasuring = 0x3ee,
        VTEXDigitizerMeasurementStateMixed = 0x3f0,
        VTEXDigitizerMeasurementStatePretriggerSamples = 0x3ed,
        VTEXDigitizerMeasurementStateSettling = 0x3e9,
        VTEXDigitizerMeasurementStateTriggerHoldoff = 0x3ef,
        VTEXDigitizerMeasurementStateWaitingForArm = 0x3eb,
        VTEXDigitizerMeasurementStateWaitingForStart = 0x3ea,
        VTEXDigitizerMeasurementStateWaitingForTrigger = 0x3ec
    }

    [ComImport, TypeIdentifier, Guid("4F43348A-B559-4AC4-B260-FE03229A6A41"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVTEXDigitizerConfiguration
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void LoadSavedConfiguration();
    }

    [ComImport, Guid("2EFCA488-092B-42A3-B8B2-063EA925E799"), TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVTEXDigitizerMeasurement
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Initiate();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Abort();
        /// <summary>
        /// Takes a wait limit in ms and a requested record count, and fills in ActualRecords, the
        /// comma-separated channel names, the sample and timestamp arrays, and a text block that
        /// ParseData scans for Valid Data and Over-Range flags. The arrays are passed by reference,
        /// so the callee can replace them with arrays of its own length.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Read([In] int MaxTimeMilliseconds, [In] int NumRecords, [In, Out] ref int ActualRecords, [In, Out, MarshalAs(UnmanagedType.BStr)] ref string Channel, [In, Out] ref double[] Data, [In, Out] ref double[] TimeSeconds, [In, Out] ref double[] TimeFraction, [In, Out, MarshalAs(UnmanagedType.BStr)] ref string AdditionalData);

        /// <summary>
        /// Declared as a long; Connect sets it to 0 before Initiate.
        /// </summary>
        [DispId(0x60010004)]
        long NumRecordsPerTrigger { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [param: In] set; }

        [DispId(0x60010006)]
        VTEXDigitizerMeasurementStateEnum State { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get; }

        [DispId(0x6001000d)]
        IVTEXDigitizerMeasurementSampling Sampling { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get; }
    }

    [ComImport, TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("31DE4FB9-A427-407E-87E9-316D6DBABB31")]
    public interface IVTEXDigitizerMeasurementSampling
    {
        /// <summary>
        /// Read in Connect and truncated to int; ReadBasicInfo derives the sample interval from it.
        /// </summary>
        [DispId(0x60010009)]
        double SampleRate { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [param: In] set; }
    }
}

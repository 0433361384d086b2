/*
 * Declares the main digitizer COM interface. EX1401 casts its object to this interface to call
 * Initialize, and reaches the utility, measurement and configuration objects through it.
 */
namespace RALSANO.VTEXDigitizer.Interop
{
	 using System;
	 using System.Runtime.InteropServices;
	 using System.Runtime.CompilerServices;
	 using Ivi.Driver.Interop;
	


	     #region Enumerations
	     #endregion Enumerations

	/// <summary>
	/// Connect calls Initialize with IdQuery and Reset true, and the reconnect in ReadData passes
	/// Reset false. Both pass an empty OptionString.
	/// </summary>
	[ComImport, TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("04449AB5-87D5-4C88-A05F-37C9CB919F4B")]
	
	public interface IVTEXDigitizer: Ivi.Driver.Interop.IIviDriver 
	{
	     // BeginPropGroup Utility

	     [DispId(0x60010002)]
            Ivi.Driver.Interop.IIviDriverUtility Utility { [return: MarshalAs(UnmanagedType.Interface)][MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get; }
	     // EndPropGroup Utility

	     [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            void Initialize([In, MarshalAs(UnmanagedType.BStr)] string ResourceName, [In] bool IdQuery, [In] bool Reset, [In, Optional, MarshalAs(UnmanagedType.BStr)] string OptionString);

		/// <summary>
		/// TryExecute checks this before reading the error queue or closing, so both happen only on
		/// an open session.
		/// </summary>
		[DispId(0x60010004)]
		bool Initialized { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get; }

		/// <summary>
		/// Called by Disconnect and by TryExecute after a COM error. ReadData may then initialize
		/// the same object again.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
		void Close();

		/// <summary>
		/// Reached through EX1401's class-typed field without a cast, for Abort, Initiate, Read,
		/// State and Sampling.
		/// </summary>
		[DispId(0x60020006)]
		IVTEXDigitizerMeasurement Measurement {[return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get ;}

		[DispId(0x60020007)]
		IVTEXDigitizerConfiguration Configuration {[return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get ;}
	};
}

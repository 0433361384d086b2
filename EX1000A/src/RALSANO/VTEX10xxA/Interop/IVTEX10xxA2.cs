/*
 * Declares the root COM interface of the driver as seen from .NET. Initialize opens a session on a
 * named resource and Close ends it. The read-only properties hand out typed sub-interfaces for
 * arm, channels, measurement, time, system, trigger and platform, and each getter returns a COM
 * interface pointer marshaled to that interface type.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  /// <summary>
  /// The GUID is the interface ID the runtime asks for through QueryInterface when a COM object is
  /// cast to this type. TypeIdentifier lets this declaration count as the same type as any other
  /// that carries that identity. With an IUnknown layout, members are called by vtable slot in
  /// declaration order, so reordering or inserting members sends calls to the wrong slot.
  /// </summary>
  [Guid("5DD39E3D-4833-4C10-AD40-9C1164FB1E3B")]
  [TypeIdentifier]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  public interface IVTEX10xxA2 : IVTEX10xxA
  {
    /// <summary>
    /// ResourceName and OptionString travel as BSTRs, and the two flags go as COM booleans.
    /// OptionString is marked optional for COM callers.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void Initialize([MarshalAs(UnmanagedType.BStr), In] string ResourceName, [In] bool IdQuery, [In] bool Reset, [MarshalAs(UnmanagedType.BStr), In, Optional] string OptionString);

    [MethodImpl(MethodImplOptions.InternalCall)]
    void Close();

    [DispId(1610743808)]
    IVTEX10xxAArm Arm { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(1610743810)]
    IVTEX10xxAChannels Channels { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(1610743811)]
    IVTEX10xxAMeasurement Measurement { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(1610743815)]
    IVTEX10xxATime Time { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(1610743816)]
    IVTEX10xxASystem System { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

    /// <summary>
    /// Measurement2 and Channels2 return the extended interfaces, which add members to what
    /// Measurement and Channels offer; the getter a caller picks decides which set of members is
    /// reachable.
    /// </summary>
    [DispId(1610809344)]
    IVTEX10xxAMeasurement2 Measurement2 { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(1610809345)]
    IVTEX10xxAChannels2 Channels2 { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(1610809346)]
    IVTEX10xxATrigger2 Trigger2 { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(1610809349)]
    IVTEX10xxA2Platform Platform { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
  }
}

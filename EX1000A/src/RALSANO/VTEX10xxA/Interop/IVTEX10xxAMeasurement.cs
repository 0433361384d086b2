/*
 * Starts and stops acquisition through Initiate and Abort, and holds two read-write flags,
 * ReportTimestamps and ReportCJC.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [Guid("BE8DDD6D-8BB4-4227-A0AA-C15609D786E6")]
  [TypeIdentifier]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  public interface IVTEX10xxAMeasurement
  {
    /// <summary>
    /// Initiate and Abort take no arguments; because PreserveSig is not set, a failing HRESULT
    /// surfaces as an exception rather than as a return value.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void Initiate();

    [MethodImpl(MethodImplOptions.InternalCall)]
    void Abort();

    [DispId(1610678283)]
    bool ReportTimestamps { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    [DispId(1610678285)]
    bool ReportCJC { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
  }
}

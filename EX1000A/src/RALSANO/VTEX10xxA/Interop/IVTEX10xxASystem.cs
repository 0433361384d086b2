/*
 * Exposes the device serial number as a read-only string, returned as a BSTR and reached through
 * the System getter of IVTEX10xxA2.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [Guid("BB8AA1EC-5617-416D-9981-D1D6978B2C0B")]
  [TypeIdentifier]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  public interface IVTEX10xxASystem
  {
    [DispId(1610678280)]
    string SerialNumber { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
  }
}

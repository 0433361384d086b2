/*
 * Exposes a single read-only Model string, which the driver returns as a BSTR and callers reach
 * through the Platform getter of IVTEX10xxA2.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [Guid("F4F66B7F-14F6-46F5-A3EB-2DE6E8C5960C")]
  [TypeIdentifier]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  public interface IVTEX10xxA2Platform
  {
    [DispId(1610678275)]
    string Model { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

  }
}

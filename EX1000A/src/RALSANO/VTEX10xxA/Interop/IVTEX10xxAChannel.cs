/*
 * Represents one channel with a single read-write Enabled flag; it is obtained by name from the
 * Channels collection, and each get or set is a COM call.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [Guid("BE6D93FA-2C6F-4EE3-AAE7-7B85D7B5701A")]
  [TypeIdentifier]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  public interface IVTEX10xxAChannel
  {
    [DispId(1610678272)]
    bool Enabled { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
  }
}

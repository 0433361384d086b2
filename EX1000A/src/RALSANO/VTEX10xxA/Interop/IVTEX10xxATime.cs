/*
 * Reads the system time from the driver as two doubles, seconds and a fractional part, written
 * into the caller's variables because both pass In, Out by ref.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [Guid("DF06768A-0E18-490D-9EE2-280EBA4F2CCA")]
  [TypeIdentifier]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  public interface IVTEX10xxATime
  {
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetSystemTime([In, Out] ref double TimeSeconds, [In, Out] ref double TimeFractional);
  }
}

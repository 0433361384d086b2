/*
 * Holds the arm settings: ConfigureSources writes three source kinds (trigger bus, digital I/O and
 * LAN events), QuerySources reads them back, and Delay, Infinite and Immediate are single
 * read-write values.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [Guid("C142B556-819E-4CFE-BB5E-21743D841A42")]
  [TypeIdentifier]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  public interface IVTEX10xxAArm
  {
    /// <summary>
    /// Each source kind comes as an int detection array paired with a bool enabled array. The
    /// arrays are marked In, so changes the server makes to them are not copied back, even though
    /// they pass by ref.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void ConfigureSources([In] ref int[] TriggerBusDetections, [In] ref bool[] TriggerBusEnableds, [In] ref int[] DigitalIODetections, [In] ref bool[] DigitalIOEnableds, [In] ref int[] LANEventDetections, [In] ref bool[] LANEventEnableds, [In] bool TimerEnabled, [In] bool Immediate);

    /// <summary>
    /// Uses the same parameter layout as ConfigureSources but In, Out, so results arrive in the
    /// caller's variables, and the ref lets arrays returned by the server replace the ones passed
    /// in.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void QuerySources([In, Out] ref int[] TriggerBusDetections, [In, Out] ref bool[] TriggerBusEnableds, [In, Out] ref int[] DigitalIODetections, [In, Out] ref bool[] DigitalIOEnableds, [In, Out] ref int[] LANEventDetections, [In, Out] ref bool[] LANEventEnableds, [In, Out] ref bool TimerEnabled, [In, Out] ref bool Immediate);

    [DispId(1610678275)]
    double Delay { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    [DispId(1610678277)]
    bool Infinite { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    [DispId(1610678285)]
    bool Immediate { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
  }
}

/*
 * Configures triggering: ConfigureSources and QuerySources use the same array layout as the arm
 * interface, Delay and Infinite match its settings, and TimerEnabled, TimerInterval and
 * TriggerSourceTimer set up a timer source.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [ComImport]
  [Guid("8C2E26E7-1897-4702-A866-C39854F745B9")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [TypeIdentifier]
  public interface IVTEX10xxATrigger2 : IVTEX10xxATrigger
  {
    /// <summary>
    /// Detection and enabled arrays pair up per source kind. Because they are In only, changes the
    /// server makes to them do not reach the caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void ConfigureSources([In] ref int[] TriggerBusDetections, [In] ref bool[] TriggerBusEnableds, [In] ref int[] DigitalIODetections, [In] ref bool[] DigitalIOEnableds, [In] ref int[] LANEventDetections, [In] ref bool[] LANEventEnableds, [In] bool TimerEnabled, [In] bool Immediate);

    [MethodImpl(MethodImplOptions.InternalCall)]
    void QuerySources([In, Out] ref int[] TriggerBusDetections, [In, Out] ref bool[] TriggerBusEnableds, [In, Out] ref int[] DigitalIODetections, [In, Out] ref bool[] DigitalIOEnableds, [In, Out] ref int[] LANEventDetections, [In, Out] ref bool[] LANEventEnableds, [In, Out] ref bool TimerEnabled, [In, Out] ref bool Immediate);

    [DispId(1610678277)]
    double Delay { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    [DispId(1610678279)]
    bool Infinite { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    [DispId(1610678281)]
    bool TimerEnabled { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    /// <summary>
    /// TimerInterval is a plain double, and this declaration fixes no unit or range, so the driver
    /// decides which values it accepts.
    /// </summary>
    [DispId(1610678283)]
    double TimerInterval { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    /// <summary>
    /// TriggerSourceTimer has only a setter, so it can be written but not read back through this
    /// interface.
    /// </summary>
    [DispId(1610743808)]
    double TriggerSourceTimer { [MethodImpl(MethodImplOptions.InternalCall)] set; }
  }
}

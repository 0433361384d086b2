/*
 * Adds temperature units and a fetch call to the measurement interface; TemperatureUnits takes
 * values of VTEX10xxATemperatureUnitsEnum.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [Guid("AB567C72-6BF2-40D8-B425-B1310B3416F8")]
  [TypeIdentifier]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  public interface IVTEX10xxAMeasurement2 : IVTEX10xxAMeasurement
  {
    [DispId(1610678287)]
    VTEX10xxATemperatureUnitsEnum TemperatureUnits { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    /// <summary>
    /// All three arrays and ActualSamples pass In, Out by ref, so the server can replace them, and
    /// results must be read from these variables after the call. The int result is the method's
    /// return value, and a failing HRESULT throws instead of returning.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    int FetchOTDEx([In] int MaxTimeSeconds, [In] int RequestedScans, [In, Out] ref double[] StartTimesSeconds, [In, Out] ref double[] StartTimesFractions, [In, Out] ref double[] Samples, [In, Out] ref int ActualSamples);
  }
}

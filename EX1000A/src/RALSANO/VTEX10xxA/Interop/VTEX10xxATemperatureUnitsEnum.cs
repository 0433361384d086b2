/*
 * Picks the unit for the TemperatureUnits property of the measurement interface: Fahrenheit is 0
 * and Celsius is 1, so a default-initialized value means Fahrenheit.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.InteropServices;

  [Guid("7BD9FEEA-42BD-41BA-A62D-0EECE9E7F0BC")]
  [TypeIdentifier("0c29111d-64ba-4df3-8c31-35add3679153", "RALSANO.VTEX10xxA.Interop.VTEX10xxATemperatureUnitsEnum")]
  public enum VTEX10xxATemperatureUnitsEnum
  {
    VTEX10xxATemperatureUnitsFahrenheit,
    VTEX10xxATemperatureUnitsCelsius,
  }
}

/*
 * Selects how a channel reading is converted, from Voltage (0) through the lettered types to two
 * user entries. Values count up from 0, so TypeK is 2 and User1 is 10, and inserting a member
 * shifts every later value.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.InteropServices;

  [Guid("5A4886E9-05E7-49D7-B508-0305F3F1222C")]
  [TypeIdentifier("0c29111d-64ba-4df3-8c31-35add3679153", "RALSANO.VTEX10xxA.Interop.VTEX10xxAEuConversionEnum")]
  public enum VTEX10xxAEuConversionEnum
  {
    VTEX10xxAEuConversionVoltage,
    VTEX10xxAEuConversionTypeJ,
    VTEX10xxAEuConversionTypeK,
    VTEX10xxAEuConversionTypeT,
    VTEX10xxAEuConversionTypeE,
    VTEX10xxAEuConversionTypeB,
    VTEX10xxAEuConversionTypeS,
    VTEX10xxAEuConversionTypeR,
    VTEX10xxAEuConversionTypeN,
    VTEX10xxAEuConversionUser0,
    VTEX10xxAEuConversionUser1,
  }
}

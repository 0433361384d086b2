/*
 * Lists channel types that pass to the driver as integers: None is 0, TC is 1 and Voltage is 2, so
 * member order fixes each value.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.InteropServices;

  [Guid("A8442DE7-4FCE-4094-8E17-F27A1B719030")]
  [TypeIdentifier("0c29111d-64ba-4df3-8c31-35add3679153", "RALSANO.VTEX10xxA.Interop.VTEX10xxAChannelTypeEnum")]
  public enum VTEX10xxAChannelTypeEnum
  {
    VTEX10xxAChannelTypeNone,
    VTEX10xxAChannelTypeTC,
    VTEX10xxAChannelTypeVoltage,
  }
}

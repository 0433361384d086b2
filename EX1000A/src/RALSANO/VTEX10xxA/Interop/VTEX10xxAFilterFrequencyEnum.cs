/*
 * Names filter frequencies from 4 Hz to 1 kHz. The driver sees only the integer, so 4Hz is 0 and
 * 1kHz is 5, and the numbers do not scale with the frequency.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.InteropServices;

  [Guid("1C6534A7-2F8A-49CC-9D5C-D4D06922E2D3")]
  [TypeIdentifier("0c29111d-64ba-4df3-8c31-35add3679153", "RALSANO.VTEX10xxA.Interop.VTEX10xxAFilterFrequencyEnum")]
  public enum VTEX10xxAFilterFrequencyEnum
  {
    VTEX10xxAFilterFrequency4Hz,
    VTEX10xxAFilterFrequency15Hz,
    VTEX10xxAFilterFrequency40Hz,
    VTEX10xxAFilterFrequency100Hz,
    VTEX10xxAFilterFrequency500Hz,
    VTEX10xxAFilterFrequency1kHz,
  }
}

// Stands in for the enumerations of the VTEX10xxA IVI-COM interop assembly (RALSANO.VTEX10xxA.Interop).
// Values in the order of the type library (0 upwards); the EX1000A recipe file stores them by name.
namespace RALSANO.VTEX10xxA.Interop
{
    public enum VTEX10xxATemperatureUnitsEnum
    {
        VTEX10xxATemperatureUnitsFahrenheit,
        VTEX10xxATemperatureUnitsCelsius,
    }

    public enum VTEX10xxAEuConversionEnum
    {
        /// <summary>Plain voltage, no thermocouple conversion.</summary>
        VTEX10xxAEuConversionNone,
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

    public enum VTEX10xxAFilterFrequencyEnum
    {
        VTEX10xxAFilterFrequency4Hz,
        VTEX10xxAFilterFrequency15Hz,
        VTEX10xxAFilterFrequency40Hz,
        VTEX10xxAFilterFrequency100Hz,
        VTEX10xxAFilterFrequency500Hz,
        VTEX10xxAFilterFrequency1kHz,
    }

    public enum VTEX10xxAChannelTypeEnum
    {
        VTEX10xxAChannelTypeNone,
        VTEX10xxAChannelTypeTC,
        VTEX10xxAChannelTypeVoltage,
    }
}

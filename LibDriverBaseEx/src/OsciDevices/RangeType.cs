/*
 * Names full-scale channel ranges whose values are millivolts, with 0 meaning Auto. For example,
 * RT_1V is 1000 and RT_2000V is 2000000. All values differ, so each maps back to one name, but the
 * declaration order is not ascending.
 */
namespace MelviRix.DriverEx.OsciDevices
{
    public enum RangeType
    {
        Auto = 0,
        RT_5mV = 005,
        RT_10mV = 10,
        RT_20mV = 20,
        RT_50mV = 50,
        RT_100mV = 100,
        RT_200mV = 200,
        RT_500mV = 500,
        RT_1V = 1000,
        RT_1_5V = 1500,
        RT_2V = 2000,
        RT_3V = 3000,
        RT_5V = 5000,
        RT_6V = 6000,
        RT_10V = 10000,
        RT_15V = 15000,
        RT_20V = 20000,
        RT_30V = 30000,
        RT_50V = 50000,
        RT_60V = 60000,
        RT_100V = 100000,
        RT_150V = 150000,
        RT_200V = 200000,
        RT_300V = 300000,
        RT_500V = 500000,
        RT_600V = 600000,
        RT_1000V = 1000000,
        RT_1500V = 1500000,
        RT_2000V = 2000000,
        RT_667mV = 667,
        RT_333mV = 333,
        RT_167mV = 167,
        /// <summary>
        /// Fractional ranges keep only their integer part, so 66.7 mV is stored as 66.
        /// </summary>
        RT_66_7mV = 66,
        RT_33_3mV = 33,
        RT_16_7mV = 16,
        RT_6_67mV = 6,
        RT_250mV = 250,
        RT_25mV = 25,
    };
}

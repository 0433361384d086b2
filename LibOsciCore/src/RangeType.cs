namespace MelviRix.Osci
{
    /// <summary>
    /// Channel range as an int carrier: the names and values of MelviRix.DriverEx.OsciDevices.RangeType
    /// (millivolts, Auto = 0; RT_1_5V is 1500, RT_2000V is 2000000), so the test panel converts between
    /// the two by name. Drivers also cast their own ints into it (V/div x 10000 for DL/SL/DLM, value x
    /// 1000 for WT5000/ZLG). Aliases carry the names other files use, with the value of the same range:
    /// _10mV.. (PicoScope), r200mV.. (high-speed channel setup), Range_5000/A5000/V1000/e5V (power
    /// analyser placeholders, replaced by the range read from the device).
    /// </summary>
    public enum RangeType
    {
        // Where names share a value, ToString (and Json.NET's StringEnumConverter) gives the name a binary
        // search over the value-sorted members lands on. Members are declared in value order (Mono then
        // keeps that order) and each group is ordered so that this is the RT_ name.
        // RT_6_67mV, RT_16_7mV, RT_33_3mV, RT_66_7mV, RT_167mV, RT_333mV and RT_667mV are fractional
        // ranges truncated to whole millivolts; values must stay distinct, because the enum is matched
        // by value.
        Auto = 0,
        RT_5mV = 5,
        RT_6_67mV = 6,
        RT_10mV = 10,
        _10mV = RT_10mV,
        RT_16_7mV = 16,
        _20mV = RT_20mV,
        RT_20mV = 20,
        RT_25mV = 25,
        RT_33_3mV = 33,
        _50mV = RT_50mV,
        RT_50mV = 50,
        RT_66_7mV = 66,
        RT_100mV = 100,
        _100mV = RT_100mV,
        RT_167mV = 167,
        RT_200mV = 200,
        _200mV = RT_200mV,
        r200mV = RT_200mV,
        RT_250mV = 250,
        RT_333mV = 333,
        _500mV = RT_500mV,
        RT_500mV = 500,
        r500mV = RT_500mV,
        RT_667mV = 667,
        RT_1V = 1000,
        _1V = RT_1V,
        r1V = RT_1V,
        RT_1_5V = 1500,
        RT_2V = 2000,
        _2V = RT_2V,
        r2V = RT_2V,
        RT_3V = 3000,
        _5V = RT_5V,
        RT_5V = 5000,
        r5V = RT_5V,
        Range_5000 = RT_5V,
        A5000 = RT_5V,
        e5V = RT_5V,
        RT_6V = 6000,
        _10V = RT_10V,
        r10V = RT_10V,
        RT_10V = 10000,
        RT_15V = 15000,
        _20V = RT_20V,
        r20V = RT_20V,
        RT_20V = 20000,
        RT_30V = 30000,
        RT_50V = 50000,
        _50V = RT_50V,
        r50V = RT_50V,
        RT_60V = 60000,
        _100V = RT_100V,
        RT_100V = 100000,
        r100V = RT_100V,
        RT_150V = 150000,
        _200V = RT_200V,
        RT_200V = 200000,
        r200V = RT_200V,
        RT_300V = 300000,
        RT_500V = 500000,
        r500V = RT_500V,
        RT_600V = 600000,
        r1000V = RT_1000V,
        RT_1000V = 1000000,
        V1000 = RT_1000V,
        RT_1500V = 1500000,
        RT_2000V = 2000000,
        r2000V = RT_2000V,
    }
}

// Stands in for the vendor's DAQ API of the DA100 data logger family (the calls ProxyProcess.exe makes),
// answering as the unit of DAQUnit.cs in unit slot 0. Channel numbers are unit * 100 + module * 10 + channel.
namespace DAQAPI
{
    public static class DAQDA100
    {
        public static int openDA100(string address, out int errCode)
        {
            return DAQUnit.Open(address, out errCode);
        }

        public static int closeDA100(int daqda100)
        {
            return DAQUnit.Close(daqda100);
        }

        /// <summary>The measurement interval in seconds.</summary>
        public static double unitIntervalDA100(int daqda100)
        {
            return DAQUnit.Get(daqda100) != null ? 0.5 : 0;
        }

        /// <summary>1 for a fitted unit.</summary>
        public static int unitValidDA100(int daqda100, int unitNo)
        {
            return DAQUnit.Get(daqda100) != null && unitNo == 0 ? 1 : 0;
        }

        public static int moduleCodeDA100(int daqda100, int unitNo, int moduleNo)
        {
            return unitValidDA100(daqda100, unitNo) == 1 && moduleNo == 0 ? DAQMX100.ModuleTypeVoltage : 0;
        }

        /// <summary>Above 0 for a channel in use.</summary>
        public static int channelStatusDA100(int daqda100, int chType, int chNo)
        {
            return DAQUnit.Get(daqda100) != null && DAQUnit.HasChannel(chNo) ? 1 : 0;
        }

        /// <summary>Returns the length of the unit text.</summary>
        public static int toChannelUnitDA100(int daqda100, int chType, int chNo, out string unit)
        {
            unit = channelStatusDA100(daqda100, chType, chNo) > 0 ? "V" : "";
            return unit.Length;
        }

        public static int channelPointDA100(int daqda100, int chType, int chNo)
        {
            return DAQUnit.DecimalPoint;
        }

        public static int measInstChDA100(int daqda100, int chType)
        {
            return DAQMX100.measInstChMX100(daqda100);
        }

        public static void measGetDataDA100(int daqda100, int chType, int chNo, out double value, out int status)
        {
            int valid;
            DAQMX100.measGetDataMX100(daqda100, chNo, out value, out valid, out status);
        }
    }
}

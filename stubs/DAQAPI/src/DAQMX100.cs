// Stands in for the vendor's DAQ API of the MX100 data logger (the calls ProxyProcess.exe makes), answering as
// the unit of DAQUnit.cs. Functions return 0 for success unless noted.
namespace DAQAPI
{
    public static class DAQMX100
    {
        public const int StatusNormal = 1;
        /// <summary>Module type of the 4-channel DC voltage module.</summary>
        public const int ModuleTypeVoltage = 1;

        public static int openMX100(string address, out int errCode)
        {
            return DAQUnit.Open(address, out errCode);
        }

        public static int closeMX100(int daqmx100)
        {
            return DAQUnit.Close(daqmx100);
        }

        public static int measStartMX100(int daqmx100)
        {
            return DAQUnit.Get(daqmx100) != null ? 0 : 1;
        }

        public static int measStopMX100(int daqmx100)
        {
            return DAQUnit.Get(daqmx100) != null ? 0 : 1;
        }

        /// <summary>Returns the length of the serial number, 0 when the handle is unknown.</summary>
        public static int toUnitSerialMX100(int daqmx100, out string serialNo)
        {
            var unit = DAQUnit.Get(daqmx100);
            serialNo = unit != null ? "MX" + unit.Address.GetHashCode().ToString("X8") : "";
            return serialNo.Length;
        }

        /// <summary>Returns the FIFO's measurement interval in ms.</summary>
        public static int statusFIFOIntervalMX100(int daqmx100, int fifoNo)
        {
            return DAQUnit.Get(daqmx100) != null && fifoNo == 0 ? 500 : 0;
        }

        public static int moduleTypeMX100(int daqmx100, int moduleNo)
        {
            return DAQUnit.Get(daqmx100) != null && moduleNo == 0 ? ModuleTypeVoltage : 0;
        }

        public static int moduleChNumMX100(int daqmx100, int moduleNo)
        {
            return moduleTypeMX100(daqmx100, moduleNo) != 0 ? DAQUnit.ChannelNum : 0;
        }

        /// <summary>Returns 1 when the channel exists, 0 otherwise.</summary>
        public static int GetChannelInfoMX100(int daqmx100, int chNo, out int deciPos, out double rangeMin, out double rangeMax, out double min, out double max, out string tagNo, out string tagComment, out string unit)
        {
            bool exists = DAQUnit.Get(daqmx100) != null && DAQUnit.HasChannel(chNo);
            deciPos = DAQUnit.DecimalPoint;
            rangeMin = min = -DAQUnit.Range;
            rangeMax = max = DAQUnit.Range;
            tagNo = string.Format("CH{0:D3}", chNo);
            tagComment = tagNo;
            unit = "V";
            return exists ? 1 : 0;
        }

        public static int measInstChMX100(int daqmx100)
        {
            var unit = DAQUnit.Get(daqmx100);
            if (unit == null)
            {
                return 1;
            }
            unit.Measure();
            return 0;
        }

        /// <summary>The value of the last measurement; valid 1 and status 1 for a fitted channel.</summary>
        public static void measGetDataMX100(int daqmx100, int chNo, out double value, out int valid, out int status)
        {
            var unit = DAQUnit.Get(daqmx100);
            bool exists = unit != null && DAQUnit.HasChannel(chNo);
            value = exists ? unit.Value(chNo) : 0;
            valid = exists ? 1 : 0;
            status = exists ? StatusNormal : 0;
        }
    }
}

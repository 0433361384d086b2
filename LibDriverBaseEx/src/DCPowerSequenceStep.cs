/*
 * Holds one step of a DC power sequence: an output mode, low and high values for voltage, current
 * and power, and a ramp time and a duration in seconds. IDevDCPower.StartExecuteSequence takes a
 * list of these steps together with a repeat count.
 */
namespace MelviRix.DriverEx
{
    public class DCPowerSequenceStep
    {
        public PowerOutputMode PowerOutputMode
        {
            get;
            set;
        }
        public double VoltageLow
        {
            get;
            set;
        }
        public double VoltageHigh
        {
            get;
            set;
        }
        public double CurrentLow
        {
            get;
            set;
        }
        public double CurrentHigh
        {
            get;
            set;
        }
        public double PowerLow
        {
            get;
            set;
        }
        public double PowerHigh
        {
            get;
            set;
        }
        public double RampTimeSec
        {
            get;
            set;
        }
        public double DurationTimeSec
        {
            get;
            set;
        }
    }
}

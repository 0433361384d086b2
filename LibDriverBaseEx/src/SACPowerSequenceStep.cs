/*
 * Holds one step of a sequence for IDevSACPower.StartExecuteSequence. A step has an output mode,
 * fixed AC and DC voltages and a frequency, low and high current and power values, and a ramp time
 * and duration in seconds. Unlike DCPowerSequenceStep, voltage has no low/high pair.
 */
namespace MelviRix.DriverEx
{
    public class SACPowerSequenceStep
    {
        public PowerOutputMode PowerOutputMode
        {
            get;
            set;
        }
        public double ACVoltage
        {
            get;
            set;
        }
        public double DCVoltage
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
        public double Frequency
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

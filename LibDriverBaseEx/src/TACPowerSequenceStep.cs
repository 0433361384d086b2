/*
 * Holds one step of a sequence for IDevTACPower.StartExecuteSequence. AC voltage, DC voltage and
 * phase angle are given separately for phases A, B and C. The current and power low/high pairs,
 * the frequency, and the ramp time and duration in seconds are shared by all phases. The per-phase
 * fields mirror that interface's PhaseSelection-based setters.
 */
namespace MelviRix.DriverEx
{
    public class TACPowerSequenceStep
    {
        public PowerOutputMode PowerOutputMode
        {
            get;
            set;
        }
        public double ACVoltageA
        {
            get;
            set;
        }
        public double ACVoltageB
        {
            get;
            set;
        }
        public double ACVoltageC
        {
            get;
            set;
        }
        public double DCVoltageA
        {
            get;
            set;
        }
        public double DCVoltageB
        {
            get;
            set;
        }
        public double DCVoltageC
        {
            get;
            set;
        }
        public double PhaseDegreeA
        {
            get;
            set;
        }
        public double PhaseDegreeB
        {
            get;
            set;
        }
        public double PhaseDegreeC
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
        /// <summary>
        /// One frequency serves all three phases here, while SetPowerACFrequency takes a phase.
        /// </summary>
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

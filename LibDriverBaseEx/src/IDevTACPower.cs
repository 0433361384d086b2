/*
 * Controls a power source phase by phase. AC voltage, DC voltage, AC frequency, phase angle, and
 * current and power limits each take a PhaseSelection. The mode and status calls apply to the
 * whole source. Each setter has a matching getter, and sequences take TACPowerSequenceStep lists.
 */
using System.Collections.Generic;

namespace MelviRix.DriverEx
{
    public interface IDevTACPower : IDevCommon
    {
        bool SetPowerACDCMode(ACDCMode acdc);
        bool SetPowerOutputMode(PowerOutputMode output);
        bool SetPowerFuncMode(PowerFuncMode funcMode);
        bool SetPowerStatus(StatusMode status);
        bool SetPowerACVoltage(PhaseSelection phase, double voltage);
        bool SetPowerDCVoltage(PhaseSelection phase, double voltage);
        bool SetPowerACFrequency(PhaseSelection phase, double frequency);
        bool SetPowerACPhaseDegree(PhaseSelection phase, double degree);
        /// <summary>
        /// Unlike IDevDCPower and IDevSACPower, a limit here is a single value per phase, not a
        /// min/max pair.
        /// </summary>
        bool SetPowerCurrentLimit(PhaseSelection phase, double current);
        bool SetPowerPowerLimit(PhaseSelection phase, double power);
        bool StartExecuteSequence(List<TACPowerSequenceStep> stepList, int repeatCount, out string errorMsg);
        bool StopExecuteSequence();
        bool GetPowerACDCMode(out ACDCMode acdc);
        bool GetPowerOutputMode(out PowerOutputMode output);
        bool GetPowerFuncMode(out PowerFuncMode funcMode);
        bool GetPowerStatus(out StatusMode status);
        bool GetPowerACVoltage(PhaseSelection phase, out double voltage);
        bool GetPowerDCVoltage(PhaseSelection phase, out double voltage);
        bool GetPowerACFrequency(PhaseSelection phase, out double frequency);
        bool GetPowerACPhaseDegree(PhaseSelection phase, out double degree);
        bool GetPowerCurrentLimit(PhaseSelection phase, out double current);
        bool GetPowerPowerLimit(PhaseSelection phase, out double power);
    }
}

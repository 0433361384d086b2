/*
 * Controls a power source that has separate AC and DC voltage setpoints and an output frequency.
 * It also has the mode, status, current and power calls of IDevDCPower, but only current has
 * min/max limits. Each setter has a matching getter, and sequences take SACPowerSequenceStep
 * lists.
 */
using System.Collections.Generic;

namespace MelviRix.DriverEx
{
    public interface IDevSACPower : IDevCommon
    {
        bool SetPowerACDCMode(ACDCMode acdc);
        bool SetPowerOutputMode(PowerOutputMode output);
        bool SetPowerFuncMode(PowerFuncMode funcMode);
        bool SetPowerStatus(StatusMode status);
        bool SetPowerACVoltage(double voltage);
        bool SetPowerDCVoltage(double voltage);
        bool SetPowerCurrent(double current);
        bool SetPowerPower(double power);
        bool SetPowerCurrentLimit(double min, double max);
        bool SetPowerFrequency(double frequency);
        /// <summary>
        /// These steps carry AC and DC voltage and a frequency instead of voltage low/high values,
        /// matching the setters above.
        /// </summary>
        bool StartExecuteSequence(List<SACPowerSequenceStep> stepList, int repeatCount, out string errorMsg);
        bool StopExecuteSequence();

        bool GetPowerACDCMode(out ACDCMode acdc);
        bool GetPowerOutputMode(out PowerOutputMode output);
        bool GetPowerFuncMode(out PowerFuncMode funcMode);
        bool GetPowerStatus(out StatusMode status);
        bool GetPowerACVoltage(out double voltage);
        bool GetPowerDCVoltage(out double voltage);
        bool GetPowerCurrent(out double current);
        bool GetPowerPower(out double power);
        bool GetPowerCurrentLimit(out double min, out double max);
        bool GetPowerFrequency(out double frequency);
    }
}

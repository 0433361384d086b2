/*
 * Controls a DC power source through paired set and get calls. These cover the AC/DC, output and
 * function modes, status, voltage, current and power setpoints, and min/max limits for each of the
 * three. A step sequence can also be started and stopped. Getters return values through out
 * parameters, and each call reports only a bool.
 */
using System.Collections.Generic;

namespace MelviRix.DriverEx
{
    public interface IDevDCPower : IDevCommon
    {
        bool SetPowerACDCMode(ACDCMode acdc);
        bool SetPowerOutputMode(PowerOutputMode output);
        bool SetPowerFuncMode(PowerFuncMode funcMode);
        bool SetPowerStatus(StatusMode status);
        bool SetPowerVoltage(double voltage);
        bool SetPowerCurrent(double current);
        bool SetPowerPower(double power);
        bool SetPowerVoltageLimit(double min, double max);
        bool SetPowerCurrentLimit(double min, double max);
        bool SetPowerPowerLimit(double min, double max);
        /// <summary>
        /// Unlike the setters, this call also hands back text through errorMsg. StopExecuteSequence
        /// is its counterpart and takes no arguments.
        /// </summary>
        bool StartExecuteSequence(List<DCPowerSequenceStep> stepList, int repeatCount, out string errorMsg);
        bool StopExecuteSequence();
        bool GetPowerACDCMode(out ACDCMode acdc);
        bool GetPowerOutputMode(out PowerOutputMode output);
        bool GetPowerFuncMode(out PowerFuncMode funcMode);
        bool GetPowerStatus(out StatusMode status);
        bool GetPowerVoltage(out double voltage);
        bool GetPowerCurrent(out double current);
        bool GetPowerPower(out double power);
        bool GetPowerVoltageLimit(out double min, out double max);
        bool GetPowerCurrentLimit(out double min, out double max);
        bool GetPowerPowerLimit(out double min, out double max);
    }
}

/*
 * Controls a DC load through work mode, on/off status, voltage, current, power and resistance
 * setpoints, and min/max limits for voltage and current. Each setter has a matching getter that
 * returns its value through out parameters. Every call reports its outcome only as a bool.
 */
namespace MelviRix.DriverEx
{
    public interface IDevDCLoad : IDevCommon
    {
        bool SetLoadWorkMode(LoadWorkMode output);
        bool SetLoadStatus(StatusMode status);
        bool SetLoadVoltage(double voltage);
        bool SetLoadCurrent(double current);
        bool SetLoadPower(double power);
        bool SetLoadVoltageLimit(double min, double max);
        bool SetLoadCurrentLimit(double min, double max);
        bool SetLoadResistance(double resistance);

        bool GetLoadWorkMode(out LoadWorkMode output);
        bool GetLoadStatus(out StatusMode status);
        bool GetLoadCurrent(out double current);
        bool GetLoadVoltage(out double voltage);
        bool GetLoadPower(out double power);
        bool GetLoadVoltageLimit(out double min, out double max);
        bool GetLoadCurrentLimit(out double min, out double max);
        bool GetLoadResistance(out double resistance);
    }
}

/*
 * Controls an AC load phase by phase. Every call except the status pair takes a PhaseSelection,
 * which can be A, B, C or All. This covers work mode, current, crest factor, power, resistance,
 * degree, power factor, lead/lag mode and a phase-limit switch. Status switches the whole load at
 * once. Each setter has a matching getter.
 */
namespace MelviRix.DriverEx
{
    public interface IDevTACLoad : IDevCommon
    {
        bool SetACLoadWorkMode(PhaseSelection phase, ACLoadWorkMode workMode);
        bool SetACLoadStatus(StatusMode status);
        bool SetACLoadCurrent(PhaseSelection phase, double current);
        bool SetACLoadCrestFactor(PhaseSelection phase, double crestFactor);
        bool SetACLoadPower(PhaseSelection phase, double power);
        bool SetACLoadResistance(PhaseSelection phase, double resistance);
        bool SetACLoadDegree(PhaseSelection phase, double degree);
        bool SetACLoadPowerFactor(PhaseSelection phase, double powerFactor);
        bool SetACLoadPFMode(PhaseSelection phase, PFMode pfMode);
        bool SetACLoadPhaseLimit(PhaseSelection phase, bool limitOn);
        /// <summary>
        /// Even with PhaseSelection.All, a getter returns a single value through its out parameter.
        /// </summary>
        bool GetACLoadWorkMode(PhaseSelection phase, out ACLoadWorkMode workMode);
        bool GetACLoadStatus(out StatusMode status);
        bool GetACLoadCurrent(PhaseSelection phase, out double current);
        bool GetACLoadCrestFactor(PhaseSelection phase, out double crestFactor);
        bool GetACLoadPower(PhaseSelection phase, out double power);
        bool GetACLoadResistance(PhaseSelection phase, out double resistance);
        bool GetACLoadDegree(PhaseSelection phase, out double degree);
        bool GetACLoadPowerFactor(PhaseSelection phase, out double powerFactor);
        bool GetACLoadPFMode(PhaseSelection phase, out PFMode pfMode);
        bool GetACLoadPhaseLimit(PhaseSelection phase, out bool limitOn);
    }
}

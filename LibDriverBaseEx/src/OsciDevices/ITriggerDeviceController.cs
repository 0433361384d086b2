/*
 * Controls an acquisition device whose channels are picked by string name. Each channel can be set
 * for range, coupling, enable and an edge trigger with level and hysteresis. The acquisition calls
 * start a single capture, poll it with GetAcqState, force a trigger or stop it.
 */
namespace MelviRix.DriverEx.OsciDevices
{
    /// <summary>
    /// The Programmable OSC Interface 
    /// </summary>
    public interface ITriggerDeviceController : IDevCommon
    {
        bool StartSingleAcq();
        bool StopAcq();
        bool GetAcqState(out bool isAcqing);
        bool ForceTrigger();
        bool SetTriggerPosition(double percent);
        bool SetChRange(string ch, RangeType range);
        bool SetChCoupling(string ch, CouplingMode coupling);
        bool SetChEnable(string ch, bool enable);
        bool SetEdgeTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis);
        bool SetSampleRate(long sampleRate, long recordLength = 1000000);
    }
}

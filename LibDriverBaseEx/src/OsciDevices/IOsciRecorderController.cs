namespace MelviRix.DriverEx.OsciDevices
{
    /// <summary>
    /// Programmable OSC Recorder Interface
    /// </summary>
    public interface IOsciRecorderController : IDevCommon
    {
        /// <summary>
        /// Starts recording; use GetAcqState to tell whether acquisition is running.
        /// </summary>
        bool StartAcq();
        bool StopAcq();
        bool GetAcqState(out bool isAcqing);
    }
}

/*
 * Implements ITriggerDeviceController without sending anything to an instrument. Every
 * configuration and command method returns true, ExecuteAndRecv returns an empty reply, and
 * GetAcqState reports that no acquisition is running. Only starting and stopping an acquisition
 * have an effect, and both go to the TriggerWaveMonitorDataModel given at construction.
 */
using MelviRix.DriverEx.OsciDevices;
using MelviRix.Test.Panel.DeviceController.OsciDevices;
using System.Windows;

namespace MelviRix.Test.Panel.DeviceController.OsciDevices
{
    internal class TriggerDeviceControllerDemo : ITriggerDeviceController
    {
        /// <summary>
        /// Target of StartSingleAcq and StopAcq; it is not null-checked, so it must be set for
        /// those two calls.
        /// </summary>
        private TriggerWaveMonitorDataModel _monitorDataModel;
        public TriggerDeviceControllerDemo(TriggerWaveMonitorDataModel monitorDataModel)
        {
            this._monitorDataModel = monitorDataModel;
        }

        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            // The reply is always empty, whatever the command.
            recvMessage = string.Empty;
            return true;
        }

        public bool ExecuteOnDevice(string command)
        {
            return true;
        }

        public bool ForceTrigger()
        {
            return true;
        }

        public bool GetAcqState(out bool isAcqing)
        {
            // Always reports that no acquisition is running.
            isAcqing = false;
            return true;
        }

        public bool SetChCoupling(string ch, CouplingMode coupling)
        {
            return true;
        }

        public bool SetChEnable(string ch, bool enable)
        {
            return true;
        }

        public bool SetChRange(string ch, RangeType range)
        {
            return true;
        }

        public bool SetEdgeTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis)
        {
            return true;
        }

        public bool SetSampleRate(long sampleRate, long recordLength = 1000000L)
        {
            return true;
        }

        public bool SetTriggerPosition(double percent)
        {
            return true;
        }

        public bool StartSingleAcq()
        {
            // Success comes from the monitor model's Start result.
            return this._monitorDataModel.Start(controlRun: false);
        }

        public bool StopAcq()
        {
            // Stop's outcome is not inspected, so this method always reports success.
            this._monitorDataModel.Stop(controlStop: false);
            return true;
        }
    }
}

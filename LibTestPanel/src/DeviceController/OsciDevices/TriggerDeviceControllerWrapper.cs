/*
 * Adapts a WaveformOsciController to ITriggerDeviceController. Command, trigger, channel and
 * sampling calls are forwarded to the controller, and its result is returned. The three enum-typed
 * arguments are converted to the Osci enums by member name. Starting and stopping an acquisition
 * go to the TriggerWaveMonitorDataModel instead. The controller can be swapped with
 * SetWaveformOsciController, and every forwarding method reads the field at call time, so later
 * calls use the new controller.
 */
using MelviRix.Log;
using MelviRix.DriverEx.OsciDevices;
using System.Windows;

namespace MelviRix.Test.Panel.DeviceController.OsciDevices
{
    /// <summary>
    /// A <see cref="MelviRix.DriverEx.OsciDevices.ITriggerDeviceController"/> wrapper
    /// </summary>
    public class TriggerDeviceControllerWrapper : ITriggerDeviceController
    {
        /// <summary>
        /// Read on every forwarding call. Replacing it changes where all later calls go.
        /// </summary>
        private MelviRix.Osci.WaveformOsciController _waveformOsciController;
        private TriggerWaveMonitorDataModel _monitorDataModel;

        public TriggerDeviceControllerWrapper(MelviRix.Osci.WaveformOsciController waveformOsciController, TriggerWaveMonitorDataModel monitorDataModel)
        {
            this._waveformOsciController = waveformOsciController;
            this._monitorDataModel = monitorDataModel;
        }

        /// <summary>
        /// The value is stored as given, so passing null makes later forwarding calls dereference
        /// null.
        /// </summary>
        public void SetWaveformOsciController(MelviRix.Osci.WaveformOsciController waveformOsciController)
        {
            this._waveformOsciController = waveformOsciController;
        }

        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            // The reply text comes straight from the controller's TestCommand.
            return this._waveformOsciController.TestCommand(command, out recvMessage);
        }

        public bool ExecuteOnDevice(string command)
        {
            return this._waveformOsciController.SendCommand(command);
        }

        public bool ForceTrigger()
        {
            return this._waveformOsciController.ForceTrigger();
        }

        public bool GetAcqState(out bool isAcqing)
        {
            return this._waveformOsciController.GetAcqState(out isAcqing);
        }

        public bool SetChCoupling(string ch, CouplingMode coupling)
        {
            // Coupling is converted by name before forwarding; see ConvertEnum.
            return this._waveformOsciController.SetChCoupling(ch, ConvertEnum(coupling));
        }
        
        public bool SetChEnable(string ch, bool enable)
        {
            return this._waveformOsciController.SetChEnable(ch, enable);
        }

        public bool SetChRange(string ch, RangeType range)
        {
            return this._waveformOsciController.SetChRange(ch, ConvertEnum(range));
        }

        public bool SetEdgeTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis)
        {
            // Only the trigger type is converted. Level and hysteresis are passed through
            // unchanged.
            return this._waveformOsciController.SetEdgeTrigger(ch, ConvertEnum(triggerType), level, hysteresis);
        }

        /// <summary>
        /// The default record length of 1000000 applies when the caller omits it, and is passed on
        /// explicitly.
        /// </summary>
        public bool SetSampleRate(long sampleRate, long recordLength = 1000000L)
        {
            return this._waveformOsciController.SetSampleRate(sampleRate, recordLength);
        }

        public bool SetTriggerPosition(double percent)
        {
            return this._waveformOsciController.SetTriggerPosition(percent);
        }

        public bool StartSingleAcq()
        {
            // Acquisition start goes through the monitor model, not the oscilloscope controller.
            return this._monitorDataModel.Start(controlRun: false);
        }

        public bool StopAcq()
        {
            // Stop's outcome is not checked, so true is always returned.
            this._monitorDataModel.Stop(controlStop: false);
            return true;
        }

        /// <summary>
        /// Maps by name: ToString then Enum.TryParse into Osci.CouplingMode, which is
        /// case-sensitive here. For example, a member named DC maps to the Osci member named DC. If
        /// parsing fails, an Information entry is logged and typeEnum holds the default value,
        /// which is zero, and that is returned.
        /// </summary>
        Osci.CouplingMode ConvertEnum(CouplingMode couplingMode)
        {
            var typeStr = couplingMode.ToString();
            Osci.CouplingMode typeEnum;
            // If the value is not a named member, ToString gives a number, and TryParse accepts
            // numeric strings, so that number carries over as is.
            if (!System.Enum.TryParse(typeStr, out typeEnum))
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Unknown coupling mode: {typeStr}");
            }
            return typeEnum;
        }

        Osci.RangeType ConvertEnum(RangeType rangeType)
        {
            var typeStr = rangeType.ToString();
            Osci.RangeType typeEnum;
            // Same name-based mapping for RangeType. On failure, the default Osci.RangeType value
            // is returned after logging.
            if (!System.Enum.TryParse(typeStr, out typeEnum))
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Unknown rangeType: {typeStr}");
            }
            return typeEnum;
        }

        Osci.EdgeTriggerType ConvertEnum(EdgeTriggerType edgeTriggerType)
        {
            var typeStr = edgeTriggerType.ToString();
            Osci.EdgeTriggerType typeEnum;
            // Same name-based mapping for EdgeTriggerType. A failed parse logs and returns the
            // default value.
            if (!System.Enum.TryParse(typeStr, out typeEnum))
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Unknown EdgeTriggerType: {typeStr}");
            }
            return typeEnum;
        }
    }

}

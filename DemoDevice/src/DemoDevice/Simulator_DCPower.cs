/*
 * Simulates a DC power supply driver with no hardware behind it. Connection, command and sequence
 * calls succeed at once, and most getters return fixed values. The one piece of state is the
 * output switch: SetPowerStatus writes it, and both GetPowerStatus and ReadData read it back, so
 * switching the output on changes the status getter and the polled channel together. Every other
 * setter accepts its arguments and discards them, so a later getter still returns its constant.
 * ReadChannelInfo declares channel 0, and ReadData keys its sample by that same number.
 */
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using System;
using System.Collections.Generic;
using Driver = MelviRix.Driver;


namespace DemoDevice
{
    public class Simulator_DCPower : Driver.DeviceCommBase, IDevDCPower
    {
        /// <summary>
        /// Holds 1 when the simulated output is on and 0 when it is off. Because it starts at 0, a
        /// new instance reports Off and polls 0 until SetPowerStatus is called.
        /// </summary>
        private int _outputStatus = 0;

        #region IDevCommon
        /// <summary>
        /// Ignores comm, reconnect and configRecipe and reports success, so connecting or
        /// reconnecting never fails.
        /// </summary>
        public override bool Connect(Driver.IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            return true;
        }

        public override bool Disconnect(Driver.IComm comm)
        {
            return true;
        }

        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            recvMessage = "";

            return true;
        }

        public bool ExecuteOnDevice(string command)
        {
            return true;
        }

        /// <summary>
        /// Returns a fixed identity: one device type, a one-element port array whose entry is 0, a
        /// config URL that still holds its {0} placeholder, and the id that the other simulators in
        /// this namespace also return.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "Simulator-DCPower" };
            portNos = new ushort[1];
            configUrl = "http://{0}";
            id = 40099;

            return true;
        }

        public bool GetPowerACDCMode(out ACDCMode acdc)
        {
            acdc = ACDCMode.dc;

            return true;
        }

        public bool GetPowerCurrent(out double current)
        {
            current = 1;

            return true;
        }

        /// <summary>
        /// The bounds stay 0 to 1000 whatever SetPowerCurrentLimit was given.
        /// </summary>
        public bool GetPowerCurrentLimit(out double min, out double max)
        {
            min = 0;
            max = 1000;

            return true;
        }

        public bool GetPowerFuncMode(out PowerFuncMode funcMode)
        {
            funcMode = PowerFuncMode.Voltage;

            return true;
        }

        public bool GetPowerOutputMode(out PowerOutputMode output)
        {
            output = PowerOutputMode.Independent;

            return true;
        }

        public bool GetPowerPower(out double power)
        {
            power = 1000;

            return true;
        }

        public bool GetPowerPowerLimit(out double min, out double max)
        {
            min = 0;
            max = 1000;

            return true;
        }

        /// <summary>
        /// Only the value 1 maps to On. Since SetPowerStatus writes just 0 or 1, this mirrors the
        /// last status set.
        /// </summary>
        public bool GetPowerStatus(out StatusMode status)
        {
            if (_outputStatus == 1)
                status = StatusMode.On;
            else
                status = StatusMode.Off;

            return true;
        }

        public bool GetPowerVoltage(out double voltage)
        {
            voltage = 50;

            return true;
        }

        public bool GetPowerVoltageLimit(out double min, out double max)
        {
            min = 0;
            max = 1000;
            return true;
        }

        /// <summary>
        /// Reports a fixed serial and a one-second interval, with FIFO mode and time calibration
        /// both off.
        /// </summary>
        public override bool ReadBasicInfo(Driver.IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "simulator";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// Declares a single channel numbered 0, which is the key ReadData uses for its sample.
        /// </summary>
        public override bool ReadChannelInfo(Driver.IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();

            channels.Add(new ChannelInfo()
            {
                no = 0,
                tagNo = "Status",
                tagComment = "Status",
                decimalPoint = 0,
                min = 0,
                max = 100,
                unit = "",
                type = 2
            });


            return true;
        }

        /// <summary>
        /// Returns one sample for channel 0 taken from _outputStatus and stamped with local time.
        /// For example, after SetPowerStatus(StatusMode.On) the dictionary is {0: [1.0]}, and after
        /// Off it is {0: [0.0]}.
        /// </summary>
        public override bool ReadData(Driver.IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>()
            {
                {0, new List<double>(){ _outputStatus } }
            };

            // Both change flags are always false, so this device never signals a configuration or
            // session change.
            configChanged = false;
            sessionChanged = false;
            
            return true;
        }

        #endregion
        #region IPowerSupplyDevice
        /// <summary>
        /// This setter and the others apart from SetPowerStatus only return true. For example,
        /// SetPowerVoltage(10) followed by GetPowerVoltage still yields 50.
        /// </summary>
        public bool SetPowerACDCMode(ACDCMode acdc)
        {
            return true;
        }

        public bool SetPowerCurrent(double current)
        {
            return true;
        }

        public bool SetPowerCurrentLimit(double min, double max)
        {
            return true;
        }

        public bool SetPowerFuncMode(PowerFuncMode funcMode)
        {
            return true;
        }

        public bool SetPowerOutputMode(PowerOutputMode output)
        {
            return true;
        }

        public bool SetPowerPower(double power)
        {
            return true;
        }

        public bool SetPowerPowerLimit(double min, double max)
        {
            return true;
        }

        /// <summary>
        /// Any status other than On is stored as 0, so it reads back as Off in both GetPowerStatus
        /// and ReadData.
        /// </summary>
        public bool SetPowerStatus(StatusMode status)
        {
            _outputStatus = (status == StatusMode.On) ? 1 : 0;

            return true;
        }

        public bool SetPowerVoltage(double voltage)
        {
            return true;
        }

        public bool SetPowerVoltageLimit(double min, double max)
        {
            return true;
        }

        /// <summary>
        /// No sequence runs: stepList and repeatCount are ignored, errorMsg is empty and success is
        /// reported. StopExecuteSequence likewise has nothing to stop.
        /// </summary>
        public bool StartExecuteSequence(List<DCPowerSequenceStep> stepList, Int32 repeatCount, out string errorMsg)
        {
            errorMsg = "";
            return true;
        }

        public bool StopExecuteSequence()
        {
            return true;
        }
        #endregion
    }
}

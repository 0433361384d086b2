/*
 * Simulates a single-phase AC power supply driver with no hardware and no stored state. Connect,
 * Disconnect, command execution and sequence calls report success at once. Each getter returns a
 * constant and each setter discards its argument, so values read back never reflect what was set.
 * Polling goes through ReadChannelInfo, which declares channel 0, and ReadData, which always
 * reports the value 1 for that channel.
 */
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using System;
using System.Collections.Generic;
using Driver = MelviRix.Driver;


namespace DemoDevice
{
    public class Simulator_SACPower : Driver.DeviceCommBase, IDevSACPower
    {
        #region IDevCommon

        /// <summary>
        /// Ignores comm and its other arguments and reports success.
        /// </summary>
        public override bool Connect(Driver.IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            return true;
        }

        public override bool Disconnect(Driver.IComm comm)
        {
            return true;
        }

        /// <summary>
        /// Sends nothing; the reply is an empty string and the call still succeeds.
        /// </summary>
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
        /// Has the same shape and id as the other simulators in this namespace; only the device
        /// type string differs.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "Simulator-SACPower" };
            portNos = new ushort[1];
            configUrl = "http://{0}";
            id = 40099;

            return true;
        }

        /// <summary>
        /// Reports AC mode, consistent with the AC voltage of 220 and frequency of 50 below and the
        /// DC voltage of 0.
        /// </summary>
        public bool GetPowerACDCMode(out ACDCMode acdc)
        {
            acdc = ACDCMode.ac;

            return true;
        }

        public bool GetPowerACVoltage(out double voltage)
        {
            voltage = 220;

            return true;
        }

        public bool GetPowerCurrent(out double current)
        {
            current = 10;

            return true;
        }

        /// <summary>
        /// The bounds are 0 to 10, so the 10 returned by GetPowerCurrent sits at the upper bound.
        /// </summary>
        public bool GetPowerCurrentLimit(out double min, out double max)
        {
            min = 0;
            max = 10;


            return true;
        }

        public bool GetPowerDCVoltage(out double voltage)
        {
            voltage = 0;

            return true;
        }        

        public bool GetPowerFrequency(out double frequency)
        {
            frequency = 50;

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

        /// <summary>
        /// Always returns On, even after SetPowerStatus(StatusMode.Off), because no status is kept.
        /// </summary>
        public bool GetPowerStatus(out StatusMode status)
        {
            status = StatusMode.On;

            return true;
        }

        /// <summary>
        /// Uses fixed serial text and a one-second interval, with FIFO mode and time calibration
        /// off.
        /// </summary>
        public override bool ReadBasicInfo(Driver.IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "simulator-SACPower";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// Declares one channel numbered 0, whose number is the key ReadData uses.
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
        /// Always yields {0: [1.0]} stamped with local time, matching the On status that
        /// GetPowerStatus reports. Both change flags stay false.
        /// </summary>
        public override bool ReadData(Driver.IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>()
            {
                {0, new List<double>(){ 1 } }
            };

            configChanged = false;
            sessionChanged = false;

            return true;
        }

        #endregion
        #region IPowerSupplyDevice
        /// <summary>
        /// Every setter in this region only returns true. For example, SetPowerFrequency(60) leaves
        /// GetPowerFrequency returning 50.
        /// </summary>
        public bool SetPowerACDCMode(ACDCMode acdc)
        {
            return true;
        }

        public bool SetPowerACVoltage(double voltage)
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

        public bool SetPowerDCVoltage(double voltage)
        {
            return true;
        }


        public bool SetPowerFrequency(double frequency)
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

        /// <summary>
        /// The status is not stored, so ReadData and GetPowerStatus keep reporting on.
        /// </summary>
        public bool SetPowerStatus(StatusMode status)
        {
            return true;
        }

        /// <summary>
        /// The step list and repeat count are ignored; errorMsg is empty and success is reported
        /// without running anything.
        /// </summary>
        public bool StartExecuteSequence(List<SACPowerSequenceStep> stepList, Int32 repeatCount, out string errorMsg)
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

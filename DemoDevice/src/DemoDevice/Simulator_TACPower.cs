/*
 * Simulates a three-phase AC power supply driver with no hardware and no stored state. Per-phase
 * getters ignore their PhaseSelection argument and return one constant for every phase. Setters,
 * including the per-phase ones, discard their inputs and return true. Connection, command and
 * sequence calls succeed at once. Polling exposes a single status channel 0 that ReadData always
 * fills with 1, in line with GetPowerStatus returning On.
 */
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using System;
using System.Collections.Generic;
using Driver = MelviRix.Driver;


namespace DemoDevice
{
    public class Simulator_TACPower : Driver.DeviceCommBase, IDevTACPower
    {
        #region IDevCommon

        /// <summary>
        /// Reports success without using comm, reconnect or configRecipe.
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
        /// Sends nothing; the reply is an empty string and the call succeeds.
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
        /// Returns a fixed identity with the same shape and id as the other simulators in this
        /// namespace.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "Simulator-TACPower" };
            portNos = new ushort[1];
            configUrl = "http://{0}";
            id = 40099;

            return true;
        }

        public bool GetPowerACDCMode(out ACDCMode acdc)
        {
            acdc = ACDCMode.ac;

            return true;
        }

        /// <summary>
        /// Returns 400 for every phase; the phase argument is unused here and in each getter below.
        /// </summary>
        public bool GetPowerACFrequency(PhaseSelection phase, out double frequency)
        {
            frequency = 400;

            return true;
        }

        public bool GetPowerACPhaseDegree(PhaseSelection phase, out double degree)
        {
            degree = 0;

            return true;
        }

        public bool GetPowerACVoltage(PhaseSelection phase, out double voltage)
        {
            voltage = 100;

            return true;
        }

        /// <summary>
        /// Returns one limit value per phase rather than a min and max pair, and it stays 10
        /// whatever SetPowerCurrentLimit received.
        /// </summary>
        public bool GetPowerCurrentLimit(PhaseSelection phase, out double current)
        {
            current = 10;

            return true;
        }

        public bool GetPowerDCVoltage(PhaseSelection phase, out double voltage)
        {
            voltage = 0;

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

        /// <summary>
        /// Returns a single value of 1000, unaffected by SetPowerPowerLimit.
        /// </summary>
        public bool GetPowerPowerLimit(PhaseSelection phase, out double power)
        {
            power = 1000;

            return true;
        }

        /// <summary>
        /// Always returns On, since SetPowerStatus stores nothing.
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
            serialNo = "simulator-TACPower";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// Declares one channel numbered 0, the key ReadData uses.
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
        /// Always yields {0: [1.0]} stamped with local time; both change flags stay false.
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

        #region ITriphasePowerSupplyDevice
        /// <summary>
        /// Every setter in this region only returns true. For example, SetPowerACVoltage with any
        /// phase and value 230 leaves GetPowerACVoltage at 100.
        /// </summary>
        public bool SetPowerACDCMode(ACDCMode acdc)
        {
            return true;
        }

        public bool SetPowerACFrequency(PhaseSelection phase, double frequency)
        {
            return true;
        }

        public bool SetPowerACPhaseDegree(PhaseSelection phase, double degree)
        {
            return true;
        }

        public bool SetPowerACVoltage(PhaseSelection phase, double voltage)
        {
            return true;
        }

        public bool SetPowerCurrentLimit(PhaseSelection phase, double current)
        {
            return true;
        }

        public bool SetPowerDCVoltage(PhaseSelection phase, double voltage)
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

        public bool SetPowerPowerLimit(PhaseSelection phase, double power)
        {
            return true;
        }

        /// <summary>
        /// The status is not kept, so polling and GetPowerStatus keep reporting on.
        /// </summary>
        public bool SetPowerStatus(StatusMode status)
        {
            return true;
        }

        /// <summary>
        /// The step list and repeat count are ignored; errorMsg is empty and success is reported
        /// without running anything.
        /// </summary>
        public bool StartExecuteSequence(List<TACPowerSequenceStep> stepList, Int32 repeatCount, out string errorMsg)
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

/*
 * Simulates a three-phase AC load driver with no hardware and no state. Every per-phase getter
 * ignores its PhaseSelection argument, so all phases report the same constant. Every setter
 * discards its inputs and returns true, so nothing set is ever read back. Polling uses one status
 * channel numbered 0 from ReadChannelInfo, and ReadData always reports 1 for it, in line with
 * GetACLoadStatus always returning On.
 */
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using System;
using System.Collections.Generic;
using Driver = MelviRix.Driver;


namespace DemoDevice
{
    public class Simulator_TACLoad : Driver.DeviceCommBase, IDevTACLoad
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
        /// The phase argument is unused here and in every getter below, so each phase gets the same
        /// value.
        /// </summary>
        public bool GetACLoadCrestFactor(PhaseSelection phase, out double crestFactor)
        {
            crestFactor = 1;

            return true;
        }

        public bool GetACLoadCurrent(PhaseSelection phase, out double current)
        {
            current = 10;

            return true;
        }

        public bool GetACLoadDegree(PhaseSelection phase, out double degree)
        {
            degree = 0;

            return true;
        }

        public bool GetACLoadPFMode(PhaseSelection phase, out PFMode pfMode)
        {
            pfMode = PFMode.Resistance;

            return true;
        }

        /// <summary>
        /// The phase limit always reads as off, whatever SetACLoadPhaseLimit received.
        /// </summary>
        public bool GetACLoadPhaseLimit(PhaseSelection phase, out bool limitOn)
        {
            limitOn = false;

            return true;
        }

        public bool GetACLoadPower(PhaseSelection phase, out double power)
        {
            power = 1000;

            return true;
        }

        public bool GetACLoadPowerFactor(PhaseSelection phase, out double powerFactor)
        {
            powerFactor = 1;

            return true;
        }

        public bool GetACLoadResistance(PhaseSelection phase, out double resistance)
        {
            resistance = 10;

            return true;
        }

        /// <summary>
        /// Always returns On; SetACLoadStatus does not change it.
        /// </summary>
        public bool GetACLoadStatus(out StatusMode status)
        {
            status = StatusMode.On;

            return true;
        }

        public bool GetACLoadWorkMode(PhaseSelection phase, out ACLoadWorkMode workMode)
        {
            workMode = ACLoadWorkMode.Current;

            return true;
        }

        /// <summary>
        /// Returns a fixed identity with the same shape and id as the other simulators in this
        /// namespace.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "Simulator-TACLoad" };
            portNos = new ushort[1];
            configUrl = "http://{0}";
            id = 40099;

            return true;
        }

        /// <summary>
        /// The serial text is fixed and the polling interval is one second.
        /// </summary>
        public override bool ReadBasicInfo(Driver.IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "simulator-TACLoad";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// Declares the single channel 0 that ReadData fills.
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
        /// Always returns {0: [1.0]}, stamped with local time, with no configuration or session
        /// change.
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

        #region ITriphaseACLoadDevice

        /// <summary>
        /// Every setter in this region only returns true, for any phase. For example,
        /// SetACLoadResistance with any phase and value 20 leaves GetACLoadResistance at 10.
        /// </summary>
        public bool SetACLoadCrestFactor(PhaseSelection phase, double crestFactor)
        {
            return true;
        }

        public bool SetACLoadCurrent(PhaseSelection phase, double current)
        {
            return true;
        }

        public bool SetACLoadDegree(PhaseSelection phase, double degree)
        {
            return true;
        }

        public bool SetACLoadPFMode(PhaseSelection phase, PFMode pfMode)
        {
            return true;
        }

        public bool SetACLoadPhaseLimit(PhaseSelection phase, bool limitOn)
        {
            return true;
        }

        public bool SetACLoadPower(PhaseSelection phase, double power)
        {            
            return true;
        }

        public bool SetACLoadPowerFactor(PhaseSelection phase, double powerFactor)
        {            
            return true;
        }

        public bool SetACLoadResistance(PhaseSelection phase, double resistance)
        {            
            return true;
        }

        /// <summary>
        /// The status is not stored, so polling and GetACLoadStatus keep reporting on.
        /// </summary>
        public bool SetACLoadStatus(StatusMode status)
        {            
            return true;
        }

        public bool SetACLoadWorkMode(PhaseSelection phase, ACLoadWorkMode workMode)
        {
            return true;
        }
        #endregion

    }
}

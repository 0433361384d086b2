/*
 * Simulates a DC electronic load driver with no hardware and no stored state. Connection and
 * command calls succeed without using comm. Each getter returns a constant and each setter
 * discards its input, so values set are never read back. It exposes one status channel numbered 0,
 * and ReadData always reports 1 for it, in line with GetLoadStatus returning On.
 */
using System;
using System.Collections.Generic;

using MelviRix.Data.Core;
using MelviRix.Driver;

namespace MelviRix.Driver
{
    public class Simulator_DCLoad : DeviceCommBase, DriverEx.IDevDCLoad
    {
        #region IDevCommon

        /// <summary>
        /// Reports success without using comm, reconnect or configRecipe.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {

            return true;
        }

        public override bool Disconnect(IComm comm)
        {

            return true;
        }

        /// <summary>
        /// Uses id 40049, the same id as Simulator in this namespace, with a single port entry of
        /// 0.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {            
            devTypes = new string[] { "Simulator-DCLoad" };            
            portNos = new ushort[1];
            configUrl = "http://{0}";
			id = 40049;
            return true;
        }

        /// <summary>
        /// Reports a fixed serial and a one-second interval, with FIFO mode and time calibration
        /// off.
        /// </summary>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "Simulator-DCLoad";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            return true;

        }

        /// <summary>
        /// Declares the single channel 0 that ReadData fills.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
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
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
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
        /// Every setter in this region returns true and stores nothing. For example,
        /// SetLoadCurrent(2) leaves GetLoadCurrent returning 5.
        /// </summary>
        public bool SetLoadWorkMode( DriverEx.LoadWorkMode output)
        {
            return true;
        }
        public bool SetLoadStatus( DriverEx.StatusMode status)
        {
            return true;
        }
        public bool SetLoadVoltage( double voltage)
        {
            return true;
        }
        public bool SetLoadCurrent( double current)
        {
            return true;
        }
        public bool SetLoadPower( double power)
        {
            return true;
        }

        public bool SetLoadVoltageLimit( double min, double max)
        {
            return true;
        }
        public bool SetLoadCurrentLimit( double min, double max)
        {
            return true;
        }

        public bool SetLoadResistance( double resistance)
        {
            return true;

        }
        /// <summary>
        /// Returns the SETuP work mode regardless of what SetLoadWorkMode received.
        /// </summary>
        public bool GetLoadWorkMode(out DriverEx.LoadWorkMode output)
        {
            output = DriverEx.LoadWorkMode.SETuP;            

            return true;
        }

        /// <summary>
        /// Always returns On, matching the 1 that ReadData reports.
        /// </summary>
        public bool GetLoadStatus(out DriverEx.StatusMode status)
        {
            status = DriverEx.StatusMode.On;

            return true;

        }
        /// <summary>
        /// The current of 5, voltage of 220, power of 200 and resistance of 50 are independent
        /// constants, none derived from another.
        /// </summary>
        public bool GetLoadCurrent(out double current)
        {
            current = 5;           

            return true;
        }
        public bool GetLoadVoltage(out double voltage)
        {
            voltage = 220;

            return true;
        }

        public bool GetLoadPower(out double power)
        {
            power = 200;

            return true;

        }
        /// <summary>
        /// Both limit getters return 0 to 1000, whatever the matching setter received.
        /// </summary>
        public bool GetLoadVoltageLimit(out double min, out double max)
        {
            min = 0;
            max = 1000;

            return true;
        }
        public bool GetLoadCurrentLimit(out double min, out double max)
        {            
            min = 0;
            max = 1000;

            return true;
        }
        public bool GetLoadResistance(out double resistance)
        {
            resistance = 50;

            return true;

        }

        #endregion

        #region ICommonDevice

        /// <summary>
        /// Sends nothing and reports success; ExecuteAndRecv likewise returns an empty reply.
        /// </summary>
        public bool ExecuteOnDevice(string command)
        {
            return true;
        }

        public bool ExecuteAndRecv(string command, out string recvMessage)
        {           
            recvMessage = "";

            return true;
        }


        #endregion


    }
}

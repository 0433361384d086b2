using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Driver;

namespace Tests.Shared
{
    /// <summary>
    /// What AnalyzerDrivers.Tests adds to the shared ServerDomain (../Shared/ServerDomain.cs).
    /// </summary>
    public partial class ServerDomain
    {
        /// <summary>
        /// Loads the drivers and sets one up as the engine does, with no channels yet.
        /// </summary>
        public bool Setup(string driverName, CommType commType, int port, string extData)
        {
            LoadDrivers();
            var param = new CommParam() { CommType = commType, ExtData = extData, Timeout = 3000 };
            param.Ethernet.Host = "127.0.0.1";
            param.Ethernet.Port = (ushort)port;
            device = new DeviceBase();
            return device.Setup(param, driverName, null);
        }

        public string ReadSerialNo()
        {
            string serialNo;
            TimeSpan interval;
            bool fifoMode, timeCalib;
            return device.ReadBasicInfo(out serialNo, out interval, out fifoMode, out timeCalib) ? serialNo : null;
        }

        /// <summary>
        /// The channels as "no:tagNo:unit".
        /// </summary>
        public string[] ReadChannelInfo()
        {
            List<ChannelInfo> channels;
            return device.ReadChannelInfo(out channels) ? channels.Select(c => c.no + ":" + c.tagNo + ":" + c.unit).ToArray() : null;
        }

        public string ExecuteOnDevice(string command)
        {
            string reply;
            return device.ExecuteOnDevice(command, out reply) ? reply : null;
        }
    }
}

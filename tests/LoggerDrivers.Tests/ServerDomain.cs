using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Driver;

namespace Tests.Shared
{
    /// <summary>
    /// What LoggerDrivers.Tests adds to the shared ServerDomain (../Shared/ServerDomain.cs).
    /// </summary>
    public partial class ServerDomain
    {
        private CommParam param;
        private string driverName;

        /// <summary>
        /// Loads the drivers with no licence (DESIGN.md: empty end-user name, product bytes all
        /// zero). Sets the driver up on a socket link, connects and reads its channel list; then
        /// sets it up again with that list, as the engine does before it polls.
        /// </summary>
        public string[] Open(string driver, int port, string extData)
        {
            LoadDrivers();
            driverName = driver;
            param = new CommParam() { CommType = CommType.Ethernet, ExtData = extData, Timeout = 2000 };
            param.Ethernet.Host = "127.0.0.1";
            param.Ethernet.Port = (ushort)port;
            device = new DeviceBase();
            if (!device.Setup(param, driverName, new List<ChannelInfo>()) || !device.Connect(false, null))
            {
                return null;
            }
            List<ChannelInfo> channels;
            if (!device.ReadChannelInfo(out channels))
            {
                return null;
            }
            device.Disconnect();
            device = new DeviceBase();
            device.Setup(param, driverName, channels);
            return device.Connect(false, null) ? channels.Select(c => c.no + ":" + c.tagNo).ToArray() : null;
        }

        public void Close()
        {
            device.Disconnect();
        }

        /// <summary>
        /// Calls a driver method returning Boolean as the test layer does; returns its result and out values.
        /// </summary>
        public Tuple<bool, Dictionary<string, object>> Execute(string method, object[] args, string[] paramNames)
        {
            return Execute(method, "Boolean", args, paramNames);
        }
    }
}

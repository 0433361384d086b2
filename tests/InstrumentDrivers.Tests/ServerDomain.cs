using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Driver;

namespace Tests.Shared
{
    /// <summary>
    /// What InstrumentDrivers.Tests adds to the shared ServerDomain (../Shared/ServerDomain.cs):
    /// DeviceBase set up as the server's engine does, on a socket to the fake instrument on 127.0.0.1.
    /// </summary>
    public partial class ServerDomain
    {
        /// <summary>
        /// Loads the drivers with no licence (empty end-user name, product bytes all zero) and
        /// sets up driverName on a socket to 127.0.0.1:port with the given channel count.
        /// </summary>
        public static ServerDomain Start(string driverName, ushort port, int channelCount, int trimTailSize = 0)
        {
            var server = Start();
            if (!server.remote.Setup(driverName, port, channelCount, trimTailSize))
            {
                server.Dispose();
                throw new InvalidOperationException(driverName + " is not a loaded driver.");
            }
            return server;
        }

        // ---- run inside the server domain ----

        private bool Setup(string driverName, ushort port, int channelCount, int trimTailSize)
        {
            LoadDrivers();
            var param = new CommParam() { CommType = CommType.SOCKET, TMTrimTailSize = trimTailSize };
            param.Ethernet.Host = "127.0.0.1";
            param.Ethernet.Port = port;
            var channels = Enumerable.Range(1, channelCount).Select(no => new ChannelInfo() { no = no, tagNo = "CH" + no }).ToList();
            device = new DeviceBase();
            return device.Setup(param, driverName, channels);
        }

        /// <summary>Serial number and interval in milliseconds, or null when the read fails.</summary>
        public Tuple<string, double> ReadBasicInfo()
        {
            string serialNo;
            TimeSpan interval;
            bool fifoMode, timeCalib;
            return device.ReadBasicInfo(out serialNo, out interval, out fifoMode, out timeCalib)
                ? Tuple.Create(serialNo, interval.TotalMilliseconds) : null;
        }

        /// <summary>Each channel as "no:tagNo:unit", or null when the read fails.</summary>
        public string[] ReadChannelInfo()
        {
            List<ChannelInfo> channels;
            return device.ReadChannelInfo(out channels) ? channels.Select(c => c.no + ":" + c.tagNo + ":" + c.unit).ToArray() : null;
        }
    }
}

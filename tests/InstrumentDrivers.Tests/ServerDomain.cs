using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.DriverEx;

// Test domains are made one at a time: Mono does not create AppDomains side by side reliably.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace InstrumentDrivers.Tests
{
    /// <summary>
    /// Runs DriverHelper and DeviceBase as the server's engine does, in an AppDomain whose entry
    /// assembly is this exe, so LoadDrivers reads the Drivers/ folder beside it. The link is a
    /// socket to the fake instrument on 127.0.0.1.
    /// </summary>
    public class ServerDomain : MarshalByRefObject, IDisposable
    {
        public static void Main()
        {
        }

        private AppDomain domain;
        private ServerDomain remote;

        /// <summary>
        /// Loads the drivers with no licence (empty end-user name, product bytes all zero) and
        /// sets up driverName on a socket to 127.0.0.1:port with the given channel count.
        /// </summary>
        public static ServerDomain Start(string driverName, ushort port, int channelCount, int trimTailSize = 0)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            var domain = AppDomain.CreateDomain("server", null, new AppDomainSetup { ApplicationBase = bin });
            domain.ExecuteAssembly(Path.Combine(bin, "InstrumentDrivers.Tests.exe"));
            var server = new ServerDomain();
            server.domain = domain;
            server.remote = (ServerDomain)domain.CreateInstanceAndUnwrap(typeof(ServerDomain).Assembly.FullName, typeof(ServerDomain).FullName);
            if (!server.remote.Setup(driverName, port, channelCount, trimTailSize))
            {
                server.Dispose();
                throw new InvalidOperationException(driverName + " is not a loaded driver.");
            }
            return server;
        }

        public ServerDomain Remote => remote;

        public void Dispose()
        {
            AppDomain.Unload(domain);
        }

        // ---- run inside the server domain ----

        private DeviceBase device;

        private bool Setup(string driverName, ushort port, int channelCount, int trimTailSize)
        {
            DriverHelper.Setup("", new byte[100]);
            DriverHelper.LoadDrivers();
            var param = new CommParam() { CommType = CommType.SOCKET, TMTrimTailSize = trimTailSize };
            param.Ethernet.Host = "127.0.0.1";
            param.Ethernet.Port = port;
            var channels = Enumerable.Range(1, channelCount).Select(no => new ChannelInfo() { no = no, tagNo = "CH" + no }).ToList();
            device = new DeviceBase();
            return device.Setup(param, driverName, channels);
        }

        public bool Connect()
        {
            return device.Connect(false, null);
        }

        public void Disconnect()
        {
            device.Disconnect();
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

        /// <summary>The first value of each channel, or null when the read fails.</summary>
        public Dictionary<int, double> ReadData()
        {
            DateTime t;
            Dictionary<int, List<double>> data;
            bool configChanged, sessionChanged;
            return device.ReadData(out t, out data, out configChanged, out sessionChanged)
                ? data.ToDictionary(kv => kv.Key, kv => kv.Value.First()) : null;
        }

        public int WriteData(Dictionary<int, double> data)
        {
            return device.WriteData(data);
        }

        /// <summary>
        /// Calls a driver method as the test layer does; returns its result and out values.
        /// </summary>
        public Tuple<bool, Dictionary<string, object>> Execute(string method, string returnType, object[] args, string[] paramNames)
        {
            var info = new DevExecuteInfo();
            info.Method = new Method() { Name = method, ReturnType = returnType, Parameters = args.Select(a => new Paramter()).ToList() };
            info.Args = args.ToList();
            info.ParamNames = paramNames.ToList();
            bool ret = device.ExecuteOnDeviceEx(info);
            return Tuple.Create(ret, info.OutArgs);
        }
    }
}

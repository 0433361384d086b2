using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Driver;

// Test domains are made one at a time: Mono does not create AppDomains side by side reliably.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AnalyzerDrivers.Tests
{
    /// <summary>
    /// Runs DriverHelper as the server does: in its own AppDomain whose entry assembly is this
    /// exe, so LoadDrivers reads the Drivers/ folder beside it. DriverDict is static, so every
    /// test gets a fresh domain.
    /// </summary>
    public class ServerDomain : MarshalByRefObject, IDisposable
    {
        public static void Main()
        {
        }

        private AppDomain domain;
        private ServerDomain remote;

        public static ServerDomain Start()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            var domain = AppDomain.CreateDomain("server", null, new AppDomainSetup { ApplicationBase = bin });
            domain.ExecuteAssembly(Path.Combine(bin, "AnalyzerDrivers.Tests.exe"));
            var server = new ServerDomain();
            server.domain = domain;
            server.remote = (ServerDomain)domain.CreateInstanceAndUnwrap(typeof(ServerDomain).Assembly.FullName, typeof(ServerDomain).FullName);
            return server;
        }

        public ServerDomain Remote => remote;

        public void Dispose()
        {
            AppDomain.Unload(domain);
        }

        // ---- run inside the server domain ----

        private DeviceBase device;

        /// <summary>
        /// No licence (DESIGN.md): empty end-user name, product bytes all zero.
        /// </summary>
        public string[] LoadDrivers()
        {
            DriverHelper.Setup("", new byte[100]);
            DriverHelper.LoadDrivers();
            return DriverHelper.DriverDict.Keys.OrderBy(k => k).ToArray();
        }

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

        public bool Connect()
        {
            return device.Connect(false, null);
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

        public Dictionary<int, double> ReadData()
        {
            DateTime t;
            Dictionary<int, List<double>> data;
            bool configChanged, sessionChanged;
            return device.ReadData(out t, out data, out configChanged, out sessionChanged)
                ? data.ToDictionary(kv => kv.Key, kv => kv.Value.Single()) : null;
        }

        public string ExecuteOnDevice(string command)
        {
            string reply;
            return device.ExecuteOnDevice(command, out reply) ? reply : null;
        }

        public bool Disconnect()
        {
            return device.Disconnect();
        }
    }
}

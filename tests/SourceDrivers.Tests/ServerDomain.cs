using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.DriverEx;

// Test domains are made one at a time: Mono does not create AppDomains side by side reliably.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SourceDrivers.Tests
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
            domain.ExecuteAssembly(Path.Combine(bin, "SourceDrivers.Tests.exe"));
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
        /// No licence (DESIGN.md): empty end-user name, product bytes all zero; then the driver
        /// is set up on a socket link to host:port, as the engine does.
        /// </summary>
        public bool Setup(string driverName, CommType commType, string host, int port)
        {
            DriverHelper.Setup("", new byte[100]);
            DriverHelper.LoadDrivers();
            var param = new CommParam() { CommType = commType, Timeout = 2000 };
            param.Ethernet.Host = host;
            param.Ethernet.Port = (ushort)port;
            device = new DeviceBase();
            return device.Setup(param, driverName, new List<ChannelInfo>());
        }

        public bool Connect()
        {
            return device.Connect(false, null);
        }

        public Dictionary<int, double> ReadData()
        {
            DateTime t;
            Dictionary<int, List<double>> data;
            bool configChanged, sessionChanged;
            return device.ReadData(out t, out data, out configChanged, out sessionChanged)
                ? data.ToDictionary(kv => kv.Key, kv => kv.Value.Single()) : null;
        }

        /// <summary>
        /// Calls a driver method as the test layer does and returns its result.
        /// </summary>
        public bool Execute(string method, params object[] args)
        {
            var info = new DevExecuteInfo();
            info.Method = new Method() { Name = method, ReturnType = "Boolean", Parameters = args.Select(a => new Paramter()).ToList() };
            info.Args = args.ToList();
            info.ParamNames = args.Select((a, i) => "p" + i).ToList();
            return device.ExecuteOnDeviceEx(info);
        }
    }
}

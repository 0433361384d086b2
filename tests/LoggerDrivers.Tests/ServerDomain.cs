using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.DriverEx;

// Test domains are made one at a time: Mono does not create AppDomains side by side reliably.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LoggerDrivers.Tests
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
            domain.ExecuteAssembly(Path.Combine(bin, "LoggerDrivers.Tests.exe"));
            var server = new ServerDomain();
            server.domain = domain;
            server.remote = (ServerDomain)domain.CreateInstanceAndUnwrap(typeof(ServerDomain).Assembly.FullName, typeof(ServerDomain).FullName);
            // No licence (DESIGN.md): empty end-user name, product bytes all zero.
            server.remote.LoadDrivers();
            return server;
        }

        public ServerDomain Remote => remote;

        public void Dispose()
        {
            AppDomain.Unload(domain);
        }

        // ---- run inside the server domain ----

        private DeviceBase device;
        private CommParam param;
        private string driverName;

        public string[] LoadDrivers()
        {
            DriverHelper.Setup("", new byte[100]);
            DriverHelper.LoadDrivers();
            return DriverHelper.DriverDict.Keys.OrderBy(k => k).ToArray();
        }

        /// <summary>
        /// Sets the driver up on a socket link, connects and reads its channel list; then sets it
        /// up again with that list, as the engine does before it polls.
        /// </summary>
        public string[] Open(string driver, int port, string extData)
        {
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

        public Dictionary<int, double> ReadData()
        {
            DateTime t;
            Dictionary<int, List<double>> data;
            bool configChanged, sessionChanged;
            return device.ReadData(out t, out data, out configChanged, out sessionChanged)
                ? data.ToDictionary(kv => kv.Key, kv => kv.Value.Single()) : null;
        }

        public int WriteData(Dictionary<int, double> values)
        {
            return device.WriteData(values);
        }

        public void Close()
        {
            device.Disconnect();
        }

        /// <summary>
        /// Calls a driver method as the test layer does; returns its result and out values.
        /// </summary>
        public Tuple<bool, Dictionary<string, object>> Execute(string method, object[] args, string[] paramNames)
        {
            var info = new DevExecuteInfo();
            info.Method = new Method() { Name = method, ReturnType = "Boolean", Parameters = args.Select(a => new Paramter()).ToList() };
            info.Args = args.ToList();
            info.ParamNames = paramNames.ToList();
            bool ret = device.ExecuteOnDeviceEx(info);
            return Tuple.Create(ret, info.OutArgs);
        }
    }
}

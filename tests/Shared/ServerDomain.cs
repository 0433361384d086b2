using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MelviRix.Driver;
using MelviRix.DriverEx;

// Test domains are made one at a time: Mono does not create AppDomains side by side reliably.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.Shared
{
    /// <summary>
    /// Runs DriverHelper as the server does: in its own AppDomain whose entry assembly is this
    /// exe, so LoadDrivers reads the Drivers/ folder beside it. DriverDict is static, so every
    /// test gets a fresh domain. Shared by the driver test projects; how each one sets a driver
    /// up stands in its own ServerDomain.cs.
    /// </summary>
    public partial class ServerDomain : MarshalByRefObject, IDisposable
    {
        public static void Main()
        {
        }

        private AppDomain domain;
        private ServerDomain remote;

        public static ServerDomain Start()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string exe = Path.Combine(bin, typeof(ServerDomain).Assembly.GetName().Name + ".exe");
            // The exe's config is the domain's, as the server's is its own.
            var domain = AppDomain.CreateDomain("server", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = exe + ".config" });
            domain.ExecuteAssembly(exe);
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

        public string[] LoadDrivers(string endUserName, byte[] productInfo)
        {
            DriverHelper.Setup(endUserName, productInfo);
            DriverHelper.LoadDrivers();
            return DriverHelper.DriverDict.Keys.OrderBy(k => k).ToArray();
        }

        /// <summary>
        /// No licence: empty end-user name, product bytes all zero.
        /// </summary>
        public string[] LoadDrivers()
        {
            return LoadDrivers("", new byte[100]);
        }

        public bool Connect()
        {
            return device.Connect(false, null);
        }

        public bool Disconnect()
        {
            return device.Disconnect();
        }

        /// <summary>The value of each channel, or null when the read fails.</summary>
        public Dictionary<int, double> ReadData()
        {
            DateTime t;
            Dictionary<int, List<double>> data;
            bool configChanged, sessionChanged;
            return device.ReadData(out t, out data, out configChanged, out sessionChanged)
                ? data.ToDictionary(kv => kv.Key, kv => kv.Value.Single()) : null;
        }

        public int WriteData(Dictionary<int, double> data)
        {
            return device.WriteData(data);
        }

        /// <summary>
        /// The host culture the server runs under, e.g. "de-DE".
        /// </summary>
        public void SetCulture(string name)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(name);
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

using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.Driver.DriverProxy;
using MelviRix.Driver.LibDriverProxyContract;

namespace Tests.Shared
{
    /// <summary>
    /// What LoggerDrivers.Tests adds to the shared ServerDomain (../Shared/ServerDomain.cs).
    /// </summary>
    public partial class ServerDomain
    {
        private CommParam param;

        /// <summary>
        /// Loads the drivers with no licence (empty end-user name, product bytes all
        /// zero). Sets the driver up on a socket link, connects and reads its channel list; then
        /// sets it up again with that list, as the engine does before it polls.
        /// </summary>
        public string[] Open(string driver, int port, string extData)
        {
            LoadDrivers();
            return Open(() => DriverHelper.CreateDeviceComm(driver), port, extData);
        }

        /// <summary>
        /// As Open, for a driver class the server runs only inside DriverProxy.exe (DriverHelper
        /// registers its *Proxy class): made from the DLL that holds the registered class.
        /// </summary>
        public string[] Open(string registered, string driver, int port, string extData)
        {
            LoadDrivers();
            Type type = DriverHelper.DriverDict[registered].Type.Assembly.GetTypes().First(t => t.Name == driver);
            return Open(() => DriverHelper.CreateDeviceComm(type), port, extData);
        }

        private string[] Open(Func<IDeviceComm> driver, int port, string extData)
        {
            param = new CommParam() { CommType = CommType.Ethernet, ExtData = extData, Timeout = 2000 };
            param.Ethernet.Host = "127.0.0.1";
            param.Ethernet.Port = (ushort)port;
            device = new DeviceBase();
            IDeviceComm made = driver();
            if (made == null || !device.Setup(param, made, new List<ChannelInfo>()) || !device.Connect(false, null))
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
            device.Setup(param, driver(), channels);
            return device.Connect(false, null) ? channels.Select(c => c.no + ":" + c.tagNo).ToArray() : null;
        }

        /// <summary>
        /// Runs DriverProxy.exe's service class here for a driver class the server runs only in that
        /// program, from the DLL that holds the registered *Proxy class, as ProxyDeviceBase names it;
        /// returns the channels (no:tagNo:unit) its ReadChannelInfo answers, or null.
        /// </summary>
        public string[] ReadChannelInfoThroughDriverProxy(string registered, string driver)
        {
            LoadDrivers();
            var service = new DriverProxyService(DriverHelper.DriverDict[registered].Type.Assembly.Location, driver);
            param = new CommParam() { CommType = CommType.Ethernet, Timeout = 2000 };
            param.Ethernet.Host = "127.0.0.1";
            var comm = new FakeComm(new SyncSocket(param.Ethernet.Host, param.Ethernet.Port, param.Timeout, param));
            service.CreateInstance(comm);
            List<ChannelInfo> channels = null;
            bool read = service.SetConfig(comm, param, TimeSpan.FromSeconds(1), new List<ChannelInfo>())
                && service.Connect(comm, false) && service.ReadChannelInfo(comm, out channels);
            service.Disconnect(comm);
            service.ShutdownProxy();
            return read && service.Shutdown.WaitOne(0) ? channels.Select(c => c.no + ":" + c.tagNo + ":" + c.unit).ToArray() : null;
        }

        /// <summary>
        /// What the engine reads on each connect before it polls: the basic info, then the
        /// channels (no:tagNo), or null.
        /// </summary>
        public string[] ReadChannelInfo()
        {
            string serialNo;
            TimeSpan interval;
            bool fifoMode, timeCalib;
            List<ChannelInfo> channels;
            return device.ReadBasicInfo(out serialNo, out interval, out fifoMode, out timeCalib) && device.ReadChannelInfo(out channels)
                ? channels.Select(c => c.no + ":" + c.tagNo).ToArray() : null;
        }

        /// <summary>Every value of each channel, or null when the read fails.</summary>
        public Dictionary<int, List<double>> ReadScans()
        {
            DateTime t;
            Dictionary<int, List<double>> data;
            bool configChanged, sessionChanged;
            return device.ReadData(out t, out data, out configChanged, out sessionChanged) ? data : null;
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

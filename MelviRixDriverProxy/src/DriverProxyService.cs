/*
 * Loads a driver type from a DLL and relays each service call to one instance of it, so the driver
 * runs inside this process. With InstanceContextMode.Single, every client call reaches this one
 * object and shares its driver field. The order of calls is: construct, then CreateInstance, then
 * the driver calls; ShutdownProxy sets Shutdown, which Program.Run waits on before it closes the
 * host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;

using MelviRix.Data.Core;
using MelviRix.Driver.LibDriverProxyContract;

namespace MelviRix.Driver.DriverProxy
{
    /// <summary>
    /// The service DriverProxy.exe hosts: one instance of the named driver class from the named DLL,
    /// made by CreateInstance; each call goes to it with the FakeComm as its IComm (it carries the
    /// link's address). ShutdownProxy lets the program end.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class DriverProxyService : IDriverProxyService
    {
        /// <summary>
        /// Found once in the constructor and reused by each CreateInstance call.
        /// </summary>
        private readonly Type driverType;
        /// <summary>
        /// Null until CreateInstance runs, so a driver call before that throws
        /// NullReferenceException; a second CreateInstance replaces the instance.
        /// </summary>
        private IDeviceComm driver;

        public readonly ManualResetEvent Shutdown = new ManualResetEvent(false);

        public DriverProxyService(string dllPath, string driverName)
        {
            // Takes the first type with this simple name that implements IDeviceComm; First throws
            // InvalidOperationException when none matches, so the proxy fails at start-up.
            driverType = Assembly.LoadFrom(dllPath).GetTypes()
                .First(t => t.Name == driverName && typeof(IDeviceComm).IsAssignableFrom(t));
        }

        public void CreateInstance(FakeComm comm)
        {
            // The driver type needs a public parameterless constructor.
            driver = (IDeviceComm)Activator.CreateInstance(driverType);
        }

        public int GetProxyPid()
        {
            return Process.GetCurrentProcess().Id;
        }

        public void ShutdownProxy()
        {
            Shutdown.Set();
        }

        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            driver.CheckChannelConfig(offlineChannels, channelValids);
        }

        public bool Connect(FakeComm comm, bool reconnect)
        {
            return driver.Connect(comm, reconnect);
        }

        public bool Disconnect(FakeComm comm)
        {
            return driver.Disconnect(comm);
        }

        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            return driver.GetDriverInfo(out devTypes, out portNos, out configUrl, out id);
        }

        public bool ReadBasicInfo(FakeComm comm, ref string serialNo, ref TimeSpan interval, ref bool fifoMode, ref bool timeCalib)
        {
            // The ref arguments are passed as out, so the driver's values replace whatever the
            // client sent.
            return driver.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);
        }

        public bool ReadChannelInfo(FakeComm comm, out List<ChannelInfo> channels)
        {
            return driver.ReadChannelInfo(comm, out channels);
        }

        public bool ReadData(FakeComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            return driver.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged);
        }

        public bool SetConfig(FakeComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            return driver.SetConfig(comm, param, interval, channels);
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            driver.UpdateChannelInfo(channels);
        }

        public int WriteData(FakeComm comm, Dictionary<int, double> dataDict)
        {
            return driver.WriteData(comm, dataDict);
        }
    }
}

using System.Collections.Generic;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.DriverEx;

namespace Tests.Shared
{
    /// <summary>
    /// What SourceDrivers.Tests adds to the shared ServerDomain (../Shared/ServerDomain.cs).
    /// </summary>
    public partial class ServerDomain
    {
        /// <summary>
        /// No licence: empty end-user name, product bytes all zero; then the driver
        /// is set up on a socket link to host:port, as the engine does.
        /// </summary>
        public bool Setup(string driverName, CommType commType, string host, int port)
        {
            LoadDrivers();
            var param = new CommParam() { CommType = commType, Timeout = 2000 };
            param.Ethernet.Host = host;
            param.Ethernet.Port = (ushort)port;
            device = new DeviceBase();
            return device.Setup(param, driverName, new List<ChannelInfo>());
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

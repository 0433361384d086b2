using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;

using MelviRix.Driver.LibDriverProxyContract;

namespace MelviRix.Driver.DriverProxy
{
    /// <summary>
    /// DriverProxy.exe /dllPath=&lt;driver dll&gt; /driverName=&lt;class&gt; /pipeName=&lt;net.pipe address&gt;:
    /// hosts one driver behind IDriverProxyService on the named pipe until ShutdownProxy.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The program sits in DriverProxy/ beside LibDriverProxyClient.dll; its libraries and the
            // drivers' are in that folder.
            string libFolder = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string file = Path.Combine(libFolder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            return Run(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string[] args)
        {
            Func<string, string> arg = name => args.Where(a => a.StartsWith("/" + name + "=", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring(name.Length + 2).Trim('"')).FirstOrDefault();
            string dllPath = arg("dllPath"), driverName = arg("driverName"), pipeName = arg("pipeName");
            if (dllPath == null || driverName == null || pipeName == null)
            {
                Console.WriteLine("Usage: DriverProxy /dllPath=<driver dll> /driverName=<class> /pipeName=<net.pipe address>");
                return 1;
            }

            var service = new DriverProxyService(dllPath, driverName);
            var host = new ServiceHost(service);
            // As the client's binding (DriverProxyClient): no security, large buffered messages.
            host.AddServiceEndpoint(typeof(IDriverProxyService), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                MaxReceivedMessageSize = Int32.MaxValue,
                SendTimeout = new TimeSpan(0, 3, 0),
                ReceiveTimeout = new TimeSpan(0, 3, 0)
            }, pipeName);
            host.Open();
            service.Shutdown.WaitOne();
            host.Close();
            return 0;
        }
    }
}

using System;
using System.ServiceModel;

namespace MelviRix.Proxy
{
    /// <summary>
    /// ProxyProcess.exe &lt;port&gt;: hosts IProxy on net.tcp://localhost:&lt;port&gt;, reports
    /// "Proxy is running" on its first output line and ends on "Exit" (or the end of its input).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ushort portNo;
            if (args.Length < 1 || !ushort.TryParse(args[0], out portNo))
            {
                Console.WriteLine("Usage: ProxyProcess <port>");
                return 1;
            }

            var host = new ServiceHost(new ProxyService(), new Uri(string.Format("net.tcp://localhost:{0}", portNo)));
            try
            {
                host.AddServiceEndpoint(typeof(IProxy), new NetTcpBinding("TestServiceTcpBinding"), "");
                host.Open();
            }
            catch (Exception e)
            {
                Console.WriteLine("Proxy failed to start: " + e.Message);
                return 1;
            }
            Console.WriteLine("Proxy is running");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "Exit")
            {
            }
            host.Close();
            return 0;
        }
    }
}

// Stands in for the process control of the iPQAnalyzer helper (MelviRix.PQClient library, not in the tree).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MelviRix.Osci;

namespace MelviRix.PQClient
{
    /// <summary>
    /// Starts (or attaches to) the iPQAnalyzer process and controls its monitoring over the
    /// osci named pipe.
    /// </summary>
    public class PQProcess
    {
        public const string ProcessName = "iPQAnalyzer";
        public const string OsciPipeAddress = "net.pipe://localhost/MelviRix/iPQAnalyzer/osci";

        private PQOsciExecutor executor = new PQOsciExecutor(OsciPipeAddress);

        /// <summary>
        /// Attaches to a running iPQAnalyzer, or starts exePath (empty: iPQAnalyzer.exe beside
        /// the program), then waits until its pipe answers.
        /// </summary>
        public bool ConnectToiPQAProcess(string exePath)
        {
            if (Process.GetProcessesByName(ProcessName).Length == 0)
            {
                if (string.IsNullOrEmpty(exePath))
                {
                    exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProcessName + ".exe");
                }
                if (!File.Exists(exePath))
                {
                    return false;
                }
                Process.Start(exePath);
            }

            for (int i = 0; i < 50; i++)
            {
                if (executor.Execute(client => client.IsMonitoring()))
                {
                    return true;
                }
                Thread.Sleep(200);
            }
            return false;
        }

        public PQOsciExecutor GetExecutor()
        {
            return executor;
        }

        public bool iPQAStartMonitor(OsciDeviceType devType, string host)
        {
            bool ret = false;
            return executor.Execute(client => { ret = client.StartMonitor(devType, host); }) && ret;
        }

        public bool iPQAStopMonitor()
        {
            bool ret = false;
            return executor.Execute(client => { ret = client.StopMonitor(); }) && ret;
        }

        public void ShutdowniPQAProcess()
        {
            executor.Execute(client => { client.Shutdown(); });
            executor.Disconnect();
        }
    }
}

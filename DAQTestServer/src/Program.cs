/*
 * Reads the config and starts a ServerRunner. If starting throws, the exception is logged,
 * flushed, printed, and the exit code is 1. After that, one ManualResetEvent is set by whichever
 * comes first: Ctrl+C, process exit, a Unix signal (when Mono.Posix loads), or a line or end of
 * standard input. Main then stops the runner and returns 0.
 */
using System;
using System.Threading;

using MelviRix.Log;
using MelviRix.Server.Base;

namespace MelviRix.Server
{
    /// <summary>
    /// DAQTestServer.exe: runs the test server until Enter, the end of standard input or a signal
    /// (Ctrl+C, SIGTERM), then closes everything.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            ServerConfig config = ServerConfig.Read();
            ServerRunner runner = new ServerRunner(config);
            try
            {
                runner.Start();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                LogWriter.Instance.Flush();
                Console.Error.WriteLine(ex);
                return 1;
            }

            Console.WriteLine("DAQTestServer answers at {0}. Press Enter to stop.", config.ServiceAddress);

            ManualResetEvent stop = new ManualResetEvent(false);
            // Setting e.Cancel keeps Ctrl+C from killing the process, so runner.Stop still runs.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            WaitForSignal(stop);

            // A background thread, so a ReadLine that is still blocked does not keep the process
            // alive after Main returns. Errors are swallowed so that a broken console still sets
            // stop.
            Thread input = new Thread(() =>
            {
                try
                {
                    // ReadLine gives null at the end of standard input.
                    Console.In.ReadLine();
                }
                catch (Exception)
                {
                }
                stop.Set();
            });
            input.IsBackground = true;
            input.Start();

            stop.WaitOne();
            runner.Stop();
            Console.WriteLine("DAQTestServer stopped.");
            return 0;
        }

        /// <summary>
        /// Under Mono, SIGTERM and SIGINT are taken through Mono.Posix where it is present
        /// </summary>
        private static void WaitForSignal(ManualResetEvent stop)
        {
            // Type.GetType returns null when the assembly cannot be loaded. In that case the
            // method returns, and the other stop sources remain.
            Type unixSignal = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            Type signum = Type.GetType("Mono.Unix.Native.Signum, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (unixSignal == null || signum == null)
            {
                return;
            }

            Array signals = Array.CreateInstance(unixSignal, 2);
            signals.SetValue(Activator.CreateInstance(unixSignal, Enum.Parse(signum, "SIGTERM")), 0);
            signals.SetValue(Activator.CreateInstance(unixSignal, Enum.Parse(signum, "SIGINT")), 1);
            // Looks up the static WaitAny(UnixSignal[], int) by reflection. Timeout -1 waits
            // without limit.
            var waitAny = unixSignal.GetMethod("WaitAny", new Type[] { signals.GetType(), typeof(int) });
            Thread thread = new Thread(() =>
            {
                waitAny.Invoke(null, new object[] { signals, -1 });
                stop.Set();
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}

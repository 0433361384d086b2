/*
 * Runs the test server's lifetime. Start brings up, in order, the message registry, the database,
 * the DAQ engine, the prediction manager, the TestService, a 100 ms thread-pool timer and two WCF
 * hosts; Stop takes them down in roughly the reverse order. The timer callback drives the engine
 * and the message manager on every tick, and the service's session and schedule checks on every
 * tenth tick. The engine and the service are shared by the start thread, the timer threads and the
 * hosts' call threads, so Stop closes the hosts first and only then disposes the timer and
 * finalizes the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.FileService;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Server.LibPredictEngine;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.TestServer;

namespace MelviRix.Server
{
    /// <summary>
    /// Starts and stops the parts of the test server in order: messages, database, DAQ engine,
    /// prediction, the scheduler timer, recovery of running tests and the WCF service host.
    /// </summary>
    public class ServerRunner
    {
        /// <summary>
        /// Milliseconds between two scheduler ticks (engine and message manager OnExecute)
        /// </summary>
        public const int TickInterval = 100;

        private readonly ServerConfig config;
        private DataEngine engine;
        private TestService service;
        private ServiceHost host;
        private ServiceHost fileHost;
        private Timer timer;
        /// <summary>
        /// Counts the ticks started so far. It is read and incremented only inside OnTick while
        /// inTick is held, so it needs no lock.
        /// </summary>
        private long tickCount;
        /// <summary>
        /// Holds 1 while an OnTick call runs and 0 otherwise; it is only set and cleared with
        /// Interlocked.Exchange.
        /// </summary>
        private int inTick;

        public ServerRunner(ServerConfig config)
        {
            this.config = config;
        }

        public TestService Service
        {
            get { return service; }
        }

        public void Start()
        {
            MessageRegister.Register();
            Directory.CreateDirectory(config.DataFolder);
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"));

            GlobalDBContext db = GlobalDBContext.Context;
            // The database is created, if needed, while its global lock is held; the finally
            // releases the lock even when EnsureCreated throws.
            db.AcquireLock();
            try
            {
                // A true result is logged as the creation of a new database; a false result writes
                // nothing to the log.
                if (DBInitializer.EnsureCreated(db.DBContext, config.AdminName, config.AdminPassword))
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "A new database was created.");
                }
            }
            finally
            {
                db.ReleaseLock();
            }

            // No licence source exists: no end-user name and all product bytes zero (the code's
            // own rules decide what follows from that). 100 bytes reach every driver id
            // (DriverHelper.IsValid reads byte id-40001, 40031 to 40100).
            ServerInfo info = new ServerInfo()
            {
                EndUserName = "",
                ProductInfo = new byte[100],
                TrialOverdueStatus = false,
            };

            engine = new DataEngine();
            engine.dataFolder = config.DataFolder;
            engine.Setup(info.EndUserName, info.ProductInfo);

            ModbusDeviceInfo[] modbusDevices;
            int devNum = 0;
            // The Modbus device list reaches DeviceHelper only when the engine reports success;
            // otherwise DeviceHelper.Setup is not called.
            if (engine.GetSupportedModbusDeviceList(out modbusDevices, ref devNum))
            {
                DeviceHelper.Setup(modbusDevices.ToList());
            }

            // A failure to initialize prediction is logged and does not stop Start.
            try
            {
                PredictAlgorithmManager.Instance.Initialize();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }

            service = new TestService(engine, config, info);

            tickCount = 0;
            // The first tick fires TickInterval ms after this line and then repeats every
            // TickInterval ms on thread-pool threads, so ticks already drive the engine while
            // RecoverTests runs and before either host accepts a client.
            timer = new Timer(OnTick, null, TickInterval, TickInterval);

            service.RecoverTests();

            // The service object itself is hosted as a singleton, so every client of this endpoint
            // shares this one TestService.
            host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(ITestService), CreateBinding(config.ServiceAddress), config.ServiceAddress);
            host.Open();

            // A second host serves the data folder through FileService on its own address, with a
            // binding chosen in the same way.
            fileHost = new ServiceHost(new FileService(config.DataFolder));
            fileHost.AddServiceEndpoint(typeof(IFileService), CreateBinding(config.FileServiceAddress), config.FileServiceAddress);
            fileHost.Open();

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "The test server answers at " + config.ServiceAddress + ".");
        }

        public void Stop()
        {
            // The hosts are closed first so that no new client call reaches the service while it,
            // the timer and the engine are shut down.
            CloseHost(fileHost);
            fileHost = null;

            CloseHost(host);
            host = null;

            // Each field is checked for null, so Stop also runs after a Start that failed
            // part-way.
            if (service != null)
            {
                service.CloseAll();
            }

            if (timer != null)
            {
                // Timer.Dispose(WaitHandle) signals the event once all running callbacks have
                // finished. Waiting up to 5 seconds keeps a tick from using the engine while
                // Finalizer runs below; a tick that takes longer than that is no longer waited
                // for.
                using (ManualResetEvent disposed = new ManualResetEvent(false))
                {
                    timer.Dispose(disposed);
                    disposed.WaitOne(TimeSpan.FromSeconds(5));
                }
                timer = null;
            }

            if (engine != null)
            {
                engine.Finalizer();
                engine = null;
            }

            try
            {
                PredictAlgorithmManager.Instance.Deinitialize();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }

            MessageManager.Manager.WriteMessageToLogFile();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "The test server stopped.");
            // Flushing comes last so the stop message and the message manager's output both reach
            // the log file.
            LogWriter.Instance.Flush();
        }

        /// <summary>
        /// The binding of the address's scheme, both with message limits large enough for data
        /// transfers: NetTcpBinding without security for net.tcp, BasicHttpBinding for http.
        /// </summary>
        public static Binding CreateBinding(string address)
        {
            if (address.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                BasicHttpBinding http = new BasicHttpBinding(BasicHttpSecurityMode.None);
                // Both sizes are raised to int.MaxValue together, so a single message may be up to
                // about 2 GB.
                http.MaxReceivedMessageSize = int.MaxValue;
                http.MaxBufferSize = int.MaxValue;
                SetLimits(http.ReaderQuotas, http);
                return http;
            }

            NetTcpBinding tcp = new NetTcpBinding(SecurityMode.None);
            tcp.MaxReceivedMessageSize = int.MaxValue;
            tcp.MaxBufferSize = int.MaxValue;
            SetLimits(tcp.ReaderQuotas, tcp);
            return tcp;
        }

        private static void CloseHost(ServiceHost serviceHost)
        {
            try
            {
                // Close waits up to 5 seconds for open calls. If it throws, for example on a
                // timeout or a faulted host, Abort tears the host down at once. A null host skips
                // Close through ?., so the catch is never reached with null.
                serviceHost?.Close(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
                serviceHost.Abort();
            }
        }

        private static void SetLimits(System.Xml.XmlDictionaryReaderQuotas quotas, Binding binding)
        {
            // The quotas object is the binding's own ReaderQuotas, so raising its limits here
            // changes what that binding accepts.
            quotas.MaxArrayLength = int.MaxValue;
            quotas.MaxStringContentLength = int.MaxValue;
            quotas.MaxBytesPerRead = int.MaxValue;
            // Array, string and per-read limits are lifted entirely and nesting depth is capped at
            // 256; a send or receive may take up to 10 minutes, which allows large transfers.
            quotas.MaxDepth = 256;
            binding.SendTimeout = TimeSpan.FromMinutes(10);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
        }

        private void OnTick(object state)
        {
            // A tick that comes while the previous one still runs is skipped.
            if (Interlocked.Exchange(ref inTick, 1) == 1)
            {
                return;
            }

            try
            {
                // The first tick gets count 0, so sessions and schedules are checked at once and
                // then on counts 10, 20 and so on, which is about once a second at 100 ms.
                long count = tickCount++;
                engine?.OnExecute(count);
                MessageManager.Manager.OnExecute(count);
                if (count % 10 == 0)
                {
                    service?.RemoveExpiredSessions();
                    service?.CheckSchedules();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than rethrown, because an exception escaping a
                // System.Threading.Timer callback ends the process.
                LogWriter.Instance.WriteToLog(ex);
            }
            finally
            {
                // The flag is released in finally, so a failed tick does not block all later
                // ticks.
                Interlocked.Exchange(ref inTick, 0);
            }
        }
    }
}

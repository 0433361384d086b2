/*
 * Hosts a device driver in a separate proxy process and talks to it over a WCF named pipe.
 * ProxyDeviceBase implements IDeviceComm by passing each call to a DriverProxyExecutor. The
 * executor either attaches to a proxy already listening on a pipe address or starts the proxy
 * executable and polls until it answers. After a failed call it rebuilds the client and tries once
 * more. DriverProxyClient wraps the service contract and sets the operation timeout before each
 * call it forwards. The pipe address comes from the device identity, and an executor is created
 * only by Connect or SetConfig; until then the other operations return defaults, and config set
 * before a Disconnect is replayed on the next Connect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Reflection;
using System.IO;
using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.Driver.LibDriverProxyContract;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;


namespace MelviRix.Driver.LibDriverProxyClient
{
    /// <summary>
    /// Each wrapper sets InnerChannel.OperationTimeout on the shared channel just before its call,
    /// so the timeout applies to that call, and the last value set stays in force for any later
    /// direct use of the channel.
    /// </summary>
    public class DriverProxyClient : ClientBase<IDriverProxyService>
    {
        public DriverProxyClient(string namePipeAddr) : base(MakeBinding(), new EndpointAddress(namePipeAddr)) { }
        /// <summary>
        /// Uses no transport security. MaxReceivedMessageSize at Int32.MaxValue lets large buffered
        /// replies, such as data dictionaries or channel lists, arrive without being rejected for
        /// size.
        /// </summary>
        private static NetNamedPipeBinding MakeBinding()
        {
            return new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                MaxReceivedMessageSize = Int32.MaxValue,
                TransferMode = TransferMode.Buffered,
                SendTimeout = new TimeSpan(0, 3, 0),     // 3 minutes sending timeout
                ReceiveTimeout = new TimeSpan(0, 3, 0)   //3 minutes receiving timeout
            };
        }

        /// <summary>
        /// The 180-second default matches the binding's 3-minute send and receive timeouts, so
        /// neither limit cuts a call short of the other.
        /// </summary>
        public void CreateInstance(FakeComm comm, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            Channel.CreateInstance(comm);
        }

        public int GetProxyPid(int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            return Channel.GetProxyPid();
        }

        public void ShutdownProxy(int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            Channel.ShutdownProxy();
        }

        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            Channel.CheckChannelConfig(offlineChannels, channelValids);
        }


        public bool Connect(FakeComm comm, bool reconnect, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            return Channel.Connect(comm, reconnect);
        }

        public bool Disconnect(FakeComm comm, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            return Channel.Disconnect(comm);
        }

        /// <summary>
        /// The out values come straight from the service reply and are not assigned on this side.
        /// </summary>
        public bool GetDriverInfo(out String[] devTypes, out UInt16[] portNos, out string configUrl, out int id, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            return Channel.GetDriverInfo(out devTypes, out portNos, out configUrl, out id);
        }

        public bool ReadBasicInfo(FakeComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            // The contract takes these by ref, so they must be definitely assigned before the
            // call. The defaults are sent along, and the service's values replace them on return.
            serialNo = null;
            interval = new TimeSpan();
            fifoMode = false;
            timeCalib = false;
            return Channel.ReadBasicInfo(comm, ref serialNo, ref interval, ref fifoMode, ref timeCalib);
        }

        public bool ReadChannelInfo(FakeComm comm, out List<ChannelInfo> channels, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            return Channel.ReadChannelInfo(comm, out channels);
        }

        public bool ReadData(FakeComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            return Channel.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged);
        }

        public bool SetConfig(FakeComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            return Channel.SetConfig(comm, param, interval, channels);
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            Channel.UpdateChannelInfo(channels);
        }

        public int WriteData(FakeComm comm, Dictionary<int, double> dataDict, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            return Channel.WriteData(comm, dataDict);
        }
    }

    /// <summary>
    /// Owns at most one client and at most one proxy process for a single pipe address.
    /// _proxyProcess is set only when this executor started the proxy itself.
    /// </summary>
    public class DriverProxyExecutor : IDisposable
    {
        private readonly string _proxyExePath;
        private readonly string _driverDllPath;
        private readonly string _driverName;
        private readonly string _namedPipeAddr;
        /// <summary>
        /// When false, the constructor first asks any proxy already answering on the pipe to shut
        /// down, so the session starts with a freshly launched proxy.
        /// </summary>
        private readonly bool _reuseExistProxy;

        /// <summary>
        /// Stays null when the executor attached to an existing proxy, so KillProcess has no effect
        /// on a proxy it did not start.
        /// </summary>
        private Process _proxyProcess = null;
        private DriverProxyClient _proxyClient = null;

        private bool _disposed = false;

        public DriverProxyExecutor(string proxyExePath, string driverDllPath, string driverName, string namedPipeAddr, bool reuseExistProxy)
        {
            _proxyExePath = proxyExePath;
            _driverDllPath = driverDllPath;
            _driverName = driverName;
            _namedPipeAddr = namedPipeAddr;
            _reuseExistProxy = reuseExistProxy;

            // The constructor can block: shutting down an old proxy waits up to 3 s, and a launch
            // polls up to 20 times with 100 ms between attempts.
            if (!reuseExistProxy)
                ShutdownProxyProcessIfExist();

            ConnectToProxyProcess();
        }

        /// <summary>
        /// The finalizer path only marks the object disposed. It does not touch the client or the
        /// process, because other managed objects may already be finalized.
        /// </summary>
        ~DriverProxyExecutor()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// On explicit disposal it asks the proxy to shut down, closes the channel, and waits up to
        /// 3000 ms for exit before killing it. Every exception is swallowed, so Dispose never
        /// throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // free managed res
                    if (_proxyClient != null)
                    {
                        try
                        {
                            Trace.WriteLine("Proxy about to be shutdown.");
                            _proxyClient.ShutdownProxy();
                            _proxyClient.Close();
                            if (_proxyProcess.WaitForExit(3000))
                                Trace.WriteLine("Proxy exited.");
                            else
                                KillProcess();
                        }
                        catch (Exception)
                        { }
                    }
                    else if (_proxyProcess != null)
                    {
                        Trace.WriteLine("Proxy going to be killed.");
                        KillProcess();
                    }
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Retry is always enabled here, and the bool chooses only whether a final failure kills a
        /// proxy this executor started.
        /// </summary>
        public bool Execute(Action<DriverProxyClient> action, bool killProxyIfFailed = false)
        {
            return Execute(action, true, killProxyIfFailed);
        }

        /// <summary>
        /// Returns true only if the action ran without throwing; the action's own result reaches
        /// the caller through variables captured by the lambda. On any exception it aborts the
        /// client and clears it. It then recurses once with canRetry false, which reconnects by
        /// attaching or launching. Example: first attempt throws, so it retries; if the second
        /// attempt also throws, the error is logged, the process is optionally killed, and the
        /// method returns false.
        /// </summary>
        public bool Execute(Action<DriverProxyClient> action, bool canRetry, bool killProxyIfFailed)
        {
            bool ret = false;

            // A client cleared by an earlier failure is rebuilt here before the action runs.
            if (_proxyClient == null)
                ConnectToProxyProcess(); // attach or lanch proxy

            // If attaching and launching both failed, the action is skipped and false is returned.
            if (_proxyClient != null)
            {
                try
                {
                    // call proxy service
                    action(_proxyClient);
                    ret = true;
                }              
                catch (CommunicationException eCom) //could be because the channel has been faulted
                {
                    // Abort, not Close, because a faulted channel cannot be closed gracefully.
                    // Clearing the field makes the retry build a new client.
                    _proxyClient.Abort();
                    _proxyClient = null;
                    if (canRetry)
                    {
                        ret = Execute(action, false, killProxyIfFailed); // try again
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, "Communication failed." + eCom.Message + eCom.StackTrace);
                        // Only a process launched by this executor can be killed, because
                        // KillProcess skips an attached proxy.
                        if (killProxyIfFailed)
                            KillProcess();
                    }
                }
                catch (Exception e) //could be because it timed out or because of something else.
                {
                    _proxyClient.Abort();
                    _proxyClient = null;
                    if (canRetry)
                    {
                        ret = Execute(action, false, killProxyIfFailed); // try again
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, "Exception: " + e.Message + e.StackTrace);
                        if (killProxyIfFailed)
                            KillProcess();
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Works in two phases. It first tries to attach to a listener at the pipe address. If that
        /// leaves no client, whether because no endpoint exists or because of another error, it
        /// launches the proxy executable and polls for the endpoint. On timeout or launch failure
        /// it kills what it started and leaves both fields null, so Execute returns false.
        /// </summary>
        private void ConnectToProxyProcess()
        {
            // first attach
            try
            {
                _proxyClient = new DriverProxyClient(_namedPipeAddr);
                _proxyClient.Open();
            }
            catch (EndpointNotFoundException) //If there is no endpoint at the address
            {
                _proxyClient.Abort();
                _proxyClient = null;
            }
            catch (Exception e) //If there's some other general error
            {
                // log it and fail with null connection
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Can't connect to service with named pipe address: " + _namedPipeAddr + e.Message + e.StackTrace);
                // No Abort here; the null client still sends control into the launch phase below.
                _proxyClient = null;
            }

            // launch proxy process
            try
            {
                if (_proxyClient == null)
                {
                    string arguments = String.Format(@"/dllPath=""{0}"" /driverName={1} /pipeName={2}", _driverDllPath, _driverName, _namedPipeAddr);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Going to start proxy process with named pipe address: {0}, arguments: {1}.", _namedPipeAddr, arguments));

                    ProcessStartInfo startInfo = new ProcessStartInfo(_proxyExePath, arguments);
                    startInfo.CreateNoWindow = true;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.UseShellExecute = true;

                    _proxyProcess = Process.Start(startInfo);

                    // connect to process
                    const int maxRetries = 20;
                    const int retryPeriod = 100;
                    int triesCount = maxRetries;
                    bool started = false;
                    // Because of the post-decrement test, the body runs at most maxRetries (20)
                    // times. A sleep of retryPeriod follows each failed Open, so the wait is about
                    // 2 s plus the time the attempts take.
                    while (!started && triesCount-- > 0)
                    {
                        try
                        {
                            _proxyClient = new DriverProxyClient(_namedPipeAddr);
                            _proxyClient.Open();
                            started = true;
                            break;
                        }
                        catch (Exception)
                        {
                            // Discards the half-opened client before the next attempt builds a new
                            // one.
                            _proxyClient.Abort();
                            _proxyClient = null;
                        }
                        Thread.Sleep(retryPeriod);
                    }

                    // The proxy never opened its endpoint in time, so the process it started is
                    // killed rather than left orphaned.
                    if (!started)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Wait for proxy process timeout.");
                        KillProcess();
                        _proxyProcess = null;
                        _proxyClient = null;
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Start proxy process failed." + e.Message + e.StackTrace);
                KillProcess();
                _proxyProcess = null;
                _proxyClient = null;
            }
        }

        /// <summary>
        /// Kills only the tracked process and clears the field on success. A failure is logged
        /// rather than thrown, and the field then keeps its value.
        /// </summary>
        private void KillProcess()
        {
            if (_proxyProcess != null)
            {
                try
                {
                    int processId = _proxyProcess.Id;
                    _proxyProcess.Kill();
                    _proxyProcess.Close();
                    _proxyProcess = null;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, String.Format("Kill proxy process succeed, pid: {0}.", processId));
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Kill proxy process failed." + e.Message + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Uses a separate short-lived client. It reads the proxy's pid with a 30 s timeout, asks
        /// the proxy to shut down, then waits 3000 ms and kills it if it is still running. Every
        /// exception is ignored, including the usual case where nothing listens at the address.
        /// </summary>
        private void ShutdownProxyProcessIfExist()
        {
            try
            {
                DriverProxyClient proxyClient = new DriverProxyClient(_namedPipeAddr);
                proxyClient.Open();
                var id = proxyClient.GetProxyPid(30);
                // The process handle is taken before ShutdownProxy, while the process still exists
                // to be looked up by id.
                var proxyProcess = Process.GetProcessById(id);
                proxyClient.ShutdownProxy();
                proxyClient.Close();
                if (proxyProcess.WaitForExit(3000))
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Shutdown exist proxy process {0}, named pipe address: {1}", id, _namedPipeAddr));
                else
                {
                    proxyProcess.Kill();
                    proxyProcess.Close();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, string.Format("Proxy process {0}, named pipe address: {1}, has been killed.", id, _namedPipeAddr));
                }
            }
            catch (EndpointNotFoundException) //If there is no endpoint at the address
            {  }
            catch (Exception) //If there's some other general error
            { }
        }
    }

    /// <summary>
    /// Subclasses supply GetDriverInfo and the comm id that names the pipe. Only Connect and
    /// SetConfig create the executor. Until then CheckChannelConfig and UpdateChannelInfo do
    /// nothing, and the read and write methods return false, 0 or null without calling out.
    /// </summary>
    public abstract class ProxyDeviceBase : IDeviceComm
    {               
        private DriverProxyExecutor _proxyExecutor = null;
        private string _pipeAddr = null;

        private readonly string _driverImplClassName;
        private readonly string _driverImplDllName;
        private readonly bool _forceX86;

        /// <summary>
        /// Written by every SetConfig, whether or not the call succeeded, and sent again by the
        /// next Connect after a Disconnect.
        /// </summary>
        private CommParam _cacheCommParam;
        private TimeSpan _cacheInterval;
        private List<ChannelInfo> _cacheChannels;

        /// <summary>
        /// Set by Disconnect and cleared only by a successful Connect, so a failed Connect replays
        /// the config again next time.
        /// </summary>
        private bool _needSetConfigWhenConnect = false;
        private readonly bool _reuseExistProxy;


        public abstract bool GetDriverInfo(out String[] devTypes, out UInt16[] portNos, out string configUrl, out int id);
        /// <summary>
        /// The result becomes part of the pipe name, so it should be stable for one device and
        /// distinct between devices. A change in it makes CheckAndPrepareProxyExecutor replace the
        /// proxy.
        /// </summary>
        protected abstract string MakeCommIdForPipeAddr(IComm comm);


        public ProxyDeviceBase(string driverImplDllName, string driverImplClassName, bool forceX86 = false, bool reuseExistProxy = false)
        {
            _driverImplDllName = driverImplDllName;
            _driverImplClassName = driverImplClassName;
            _forceX86 = forceX86;
            _reuseExistProxy = reuseExistProxy;
        }


        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            if (_proxyExecutor != null)
            {
                // The true here is killProxyIfFailed: one retry is allowed, and a final failure
                // kills a proxy this executor started.
                _proxyExecutor.Execute(client =>
                {
                    client.CheckChannelConfig(offlineChannels, channelValids);
                }, true);
            }
        }

        /// <summary>
        /// Prepares or reuses the executor, replays the cached config if flagged, then calls
        /// Connect with one retry. ret stays false if Execute fails before the lambda assigns it. A
        /// false result disposes the executor, which shuts the proxy down, so the next call starts
        /// over. configRecipe is not sent to the proxy.
        /// </summary>
        public bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            CheckAndPrepareProxyExecutor(comm);

            // check whether need to set config first
            if (_needSetConfigWhenConnect)
            {                
                if (_proxyExecutor != null)
                {
                    // The replay allows a retry without killing the proxy. Its result is ignored,
                    // and Connect goes ahead either way.
                    _proxyExecutor.Execute(client =>
                    {
                        client.SetConfig(new FakeComm(comm), _cacheCommParam, _cacheInterval, _cacheChannels);
                    }, false);
                }
            }

            bool ret = false;
            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(client =>
                {
                    ret = client.Connect(new FakeComm(comm), reconnect);
                }, true);
            }

            if (!ret)
            {
                // Disposal also shuts down or kills the proxy process, so a failed Connect leaves
                // no proxy running for this instance.
                _proxyExecutor?.Dispose();
                _proxyExecutor = null;
            }
            else
            {
                if (_needSetConfigWhenConnect)
                {
                    _needSetConfigWhenConnect = false;
                }
            }            

            return ret;
        }

        /// <summary>
        /// Uses a 60 s timeout with no retry and no kill. The executor is disposed afterwards
        /// whatever the result, and the flag is set so the next Connect sends the cached config
        /// before connecting.
        /// </summary>
        public bool Disconnect(IComm comm)
        {
            bool ret = false;
            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(client =>
                {                    
                    ret = client.Disconnect(new FakeComm(comm), 60);
                }, false, false);
            }

            _proxyExecutor?.Dispose();
            _proxyExecutor = null;

            _needSetConfigWhenConnect = true;

            return ret;
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            // Lambdas cannot capture out parameters, so locals gather the results and are copied
            // out afterwards. With no executor or a failed call, these defaults are returned.
            TimeSpan t_interval;
            bool ret = false;
            string t_serialNo = null;
            t_interval = new TimeSpan();
            bool t_fifoMode = false;
            bool t_timeCalib = false;

            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(client =>
                {                    
                    ret = client.ReadBasicInfo(new FakeComm(comm), out t_serialNo, out t_interval, out t_fifoMode, out t_timeCalib);
                }, true);
            }

            serialNo = t_serialNo;
            interval = t_interval;
            fifoMode = t_fifoMode;
            timeCalib = t_timeCalib;

            return ret;
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool ret = false;
            // Stays null, and the method returns false, when there is no executor or the call
            // fails.
            List<ChannelInfo> t_channels = null;
            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(client =>
                {
                    ret = client.ReadChannelInfo(new FakeComm(comm), out t_channels);
                }, true);
            }

            channels = t_channels;

            return ret;
        }

        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            // Gathered in locals for the same reason as in ReadBasicInfo. With no executor,
            // dataDict comes back null and both flags false.
            DateTime t_dataTime;
            bool ret = false;
            t_dataTime = new DateTime();
            Dictionary<int, List<double>> t_dataDict = null;
            bool t_configChanged = false;
            bool t_sessionChanged = false;

            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(client =>
                {                   
                    ret = client.ReadData(new FakeComm(comm), out t_dataTime, out t_dataDict, out t_configChanged, out t_sessionChanged);                    
                }, true);
            }           

            dataTime = t_dataTime;
            dataDict = t_dataDict;
            configChanged = t_configChanged;
            sessionChanged = t_sessionChanged;

            return ret;
        }

        /// <summary>
        /// Creates or replaces the executor for this comm before sending. The values are cached
        /// even when the call fails or returns false, so a later Connect replays the latest
        /// request.
        /// </summary>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {     
            CheckAndPrepareProxyExecutor(comm);

            bool ret = false;
            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(client =>
                {                    
                    ret = client.SetConfig(new FakeComm(comm), param, interval, channels);                    
                }, true);
            }

            _cacheCommParam = param;
            _cacheInterval = interval;
            _cacheChannels = channels;

            return ret;
        }        

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(client =>
                {
                    client.UpdateChannelInfo(channels);
                }, true);
            }
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Stays 0 when there is no executor or the call throws.
            int ret = 0;
            if (_proxyExecutor != null)
            {
                _proxyExecutor.Execute(client =>
                {
                    ret = client.WriteData(new FakeComm(comm), dataDict);
                }, true);
            }

            return ret;
        }

        /// <summary>
        /// Config recipes, on-device commands and device search are not passed through the proxy,
        /// and these members return fixed results.
        /// </summary>
        public bool IsConfigRecipeEnabled()
        {
            return false;
        }
        public bool ReadConfigRecipe(IComm comm, out byte[] recipe)
        {
            recipe = null;
            return false;
        }
        public bool SetConfigRecipe(IComm comm, byte[] recipe)
        {
            return false;
        }

        public bool ExecuteOnDevice(IComm comm, string command, out string recvMessage)
        {
            recvMessage = "";
            return false;
        }

        public bool CanSearchDevice()
        {
            return false;
        }

        public bool SearchDevices()
        {
            return false;
        }

        public List<DeviceBasicInfo> GetSearchedDevices()
        {
            return new List<DeviceBasicInfo>();
        }

        /// <summary>
        /// Example: if this library runs from C:\App, the result is
        /// C:\App\DriverProxy\DriverProxy.exe, or DriverProxy_x86.exe when _forceX86 is set.
        /// </summary>
        private string GetProxyExePath()
        {
            string executingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyExeName = _forceX86 ? "DriverProxy_x86.exe" : "DriverProxy.exe";
            return Path.Combine(executingPath, "DriverProxy", proxyExeName);
        }

        private string GetDriverDllPath()
        {            
            // The driver DLL is the one that holds this proxy class (in Drivers/), not a file beside
            // this library.
            string executingPath = Path.GetDirectoryName(GetType().Assembly.Location);            
            // Example: with the subclass assembly in C:\App\Drivers and _driverImplDllName
            // "Foo.dll", the result is C:\App\Drivers\Foo.dll.
            return Path.Combine(executingPath, _driverImplDllName);
        }

        private void CheckAndPrepareProxyExecutor(IComm comm)
        {
            // A pipe address derived from the comm identity differs from the cached one, so a
            // different device gets a fresh executor and proxy; the old executor is disposed
            // before being replaced.
            string commIdForPipeAddr = MakeCommIdForPipeAddr(comm);
            string namedPipeAddr = String.Format("net.pipe://localhost/DAQTestDriverProxy_{0}", commIdForPipeAddr);
            if (_proxyExecutor == null || _pipeAddr != namedPipeAddr)
            {
                string proxyExePath = GetProxyExePath();
                string driverDllPath = GetDriverDllPath();
                _proxyExecutor?.Dispose();
                // Unless _reuseExistProxy is set, this constructor first shuts down any proxy
                // already answering on the new address, then attaches to or launches one.
                _proxyExecutor = new DriverProxyExecutor(proxyExePath, driverDllPath, _driverImplClassName, namedPipeAddr, _reuseExistProxy);
                _pipeAddr = namedPipeAddr;

                // CreateInstance
                _proxyExecutor.Execute(client =>
                {
                    client.CreateInstance(new FakeComm(comm));
                }, false);
            }
        }
    }
}

/*
 * Connects to a power-quality analyzer over two paths and turns its readings into per-channel
 * values. A PQProcess object connects to the analyzer process, starts monitoring a TLC5000 device
 * at the configured host, and supplies an executor for raw device commands. A WCF named-pipe
 * client, wrapped by PQClientExecutor, reads basic info, channel lists and data scans. SetConfig
 * must run first because it creates the pipe executor, and Connect then brings up the process, the
 * pipe and monitoring in that order. ReadChannelInfo must succeed before ReadData, since it sets
 * the config and session numbers, the scan offset map and the DevTime channel that ReadData relies
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.DriverEx;
using System.ServiceModel;
using MelviRix.LibPQServiceContract;
using MelviRix.Data.Core;
using System.Diagnostics;
using System.Threading;
using MelviRix.Data.Provider;
using MelviRix.PQClient;
using MelviRix.Osci;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
    public class PQAnalyzerDriver : DeviceCommBase, IDevCommon
    {
        /// <summary>
        /// Both stay -1 until ReadChannelInfo fills them through out parameters from the service;
        /// ReadData sends them back on every call so the service can report config and session
        /// changes.
        /// </summary>
        private int _configNo = -1;
        private int _sessionNo = -1;
        /// <summary>
        /// Created lazily inside ReadData and reused afterwards; it decodes raw scans laid out in
        /// the order of the configured channels.
        /// </summary>
        private IDataProvider _dataProvider = null;

        private PQClientExecutor _pqClientExecutor;
        private MelviRix.PQClient.PQOsciExecutor _pqOsciExecutor = null;
        private MelviRix.PQClient.PQProcess _iPQAProcess = new MelviRix.PQClient.PQProcess();
        private List<ChannelInfo> _fullChannels = null;
        private TimeSpan _interval;
        /// <summary>
        /// Maps each channel number from the service's full channel list to its byte offset inside
        /// one raw scan from ReadData.
        /// </summary>
        private Dictionary<int, int> _fullChScanOffsetDict;
        private int _fullChScanSize;
        /// <summary>
        /// Stays 0 until ReadChannelInfo appends the synthetic DevTime channel; ReadData fills that
        /// channel only when this is above zero.
        /// </summary>
        private int _devTimeChNo;
        public PQAnalyzerDriver()
        {
        }

        /// <summary>
        /// Only stores settings and builds the pipe executor without opening it; the result
        /// reflects the process connection alone.
        /// </summary>
        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            this._commParam = param;
            this._channels = channels;
            this._pqClientExecutor = new PQClientExecutor("net.pipe://localhost/MelviRix/iPQAnalyzer/daq");
            return this._iPQAProcess.ConnectToiPQAProcess("");
        }

        /// <summary>
        /// Each step runs only if the previous one succeeded: process connection, pipe connection,
        /// then the device executor is fetched before monitoring starts.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool bRet = this._iPQAProcess.ConnectToiPQAProcess("");
            if (bRet == true)
            {
                bRet = this._pqClientExecutor.Connect();
            }
            if (bRet == true)
            {
                this._pqOsciExecutor = this._iPQAProcess.GetExecutor();
                bRet = this._iPQAProcess.iPQAStartMonitor(OsciDeviceType.TLC5000, this._commParam.Ethernet.Host);
            }
            return bRet;
        }

        /// <summary>
        /// Tears down in reverse order of Connect and reports success whatever the individual calls
        /// do.
        /// </summary>
        public override bool Disconnect(IComm comm)
        {
            this._iPQAProcess.iPQAStopMonitor();
            this._pqClientExecutor.Disconnect();
            this._iPQAProcess.ShutdowniPQAProcess();
            return true;
        }

        /// <summary>
        /// Raw commands go through the device executor from Connect, not through the pipe client.
        /// </summary>
        public override bool ExecuteOnDevice(IComm comm, string command, out string recvMessage)
        {
            return this.ExecuteAndRecv(command, out recvMessage);
        }

        /// <summary>
        /// Needs a prior successful Connect, because _pqOsciExecutor is null until then.
        /// </summary>
        public bool ExecuteOnDevice(string command) 
        {
            return this._pqOsciExecutor.Execute((client) => { client.ExecuteOnDevice(command); });
        }

        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            string recv = "";
            // The lambda writes the reply into the captured local; it is copied out only when
            // Execute succeeds, and an empty string is returned otherwise.
            bool bRet = this._pqOsciExecutor.Execute((client) => { client.ExecuteOnDeviceOut(command, out recv); });
            if (bRet == true) 
            {
                recvMessage = recv;
                return bRet;
            }
            recvMessage = "";
            return bRet;
        }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] {"TalbeVan-iPQAnalyzer"};
            portNos = new ushort[1];
            // The URL is a format string with a {0} placeholder.
            configUrl = "http://{0}";
            id = 0x9C76;
            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            string sNo = null;
            TimeSpan span = new TimeSpan();
            bool fifo = false;

            bool bRet = false;
            // Execute's own return value is ignored; bRet comes from the service call and stays
            // false if the pipe call never ran.
            this._pqClientExecutor.Execute((client) => { bRet = client.ReadBasicInfo(out sNo, out span, out fifo); });
            if (bRet == false)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "PQClient read basic info failed.");
            }
            serialNo = sNo;
            interval = span;
            // Cached for the data provider that ReadData builds.
            this._interval = span;
            fifoMode = fifo;
            timeCalib = false;
            return bRet;
        }

        /// <summary>
        /// Marks each offline channel valid when its number appears in a fresh channel read. If the
        /// read fails, every flag is cleared. channelValids must be at least as long as
        /// offlineChannels. Duplicate channel numbers from the service would make ToDictionary
        /// throw.
        /// </summary>
        public override void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            List<ChannelInfo> channels = null;
            if(this.ReadChannelInfo(null, out channels) && channels != null)
            {
                Dictionary<int, ChannelInfo> channelDict = channels.ToDictionary((c)=>{return c.no;});
                for(int i = 0; i < offlineChannels.Count; i++)
                {
                    if(channelDict.ContainsKey(offlineChannels[i].no) == true)
                    {
                        channelValids[i] = true;
                    }
                    else
                    {
                        channelValids[i] = false;
                    }
                }
            }
            else
            {
                for (int i = 0; i < channelValids.Count; i++)
                {
                    channelValids[i] = false;
                }
            }
        }

        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool bRet = false;
            List<ChannelInfo> chs = null;
            Stopwatch stopWatch = Stopwatch.StartNew();
            // Polls for up to about 10 seconds, sleeping 500 ms between tries, so a service that
            // keeps returning an empty list is asked roughly twenty times.
            while(stopWatch.ElapsedMilliseconds < 10 * 1000)
            {
                // The lambda writes _configNo and _sessionNo directly, so they change on every
                // attempt.
                this._pqClientExecutor.Execute((client) => { bRet = client.ReadChannelInfo(out chs, out _configNo, out _sessionNo); });
                if (bRet == true && chs != null && chs.Any() == true)
                {
                    break;
                }
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "PQClient read channels info failed, got nothing, may try again.");
                Thread.Sleep(500);
            }
            stopWatch.Stop();
            channels = chs;
            // An empty list counts as failure even if the service returned true.
            if (channels == null || channels.Any() == false) 
            {
                bRet = false;
            }

            if (bRet == true)
            {
                // Decimal points and scan offsets are taken from the service's list before DevTime
                // is appended, so DevTime gets no scan offset. chs and channels are the same list,
                // so _fullChannels also ends up holding DevTime.
                this.AdjustDecimalPoint(chs);
                this.UpdateFullChannelInfo(chs);

                // DevTime is numbered one above the highest channel (e.g. highest 37 gives 38).
                // Its 0 to 86400000 ms range covers one day.
                int chNo = channels.Max((c) => { return c.no; });
                ChannelInfo channel = new ChannelInfo 
                {
                    no = chNo + 1,
                    tagNo = "DevTime",
                    tagComment = "DevTime",
                    decimalPoint = 0,
                    min = 0,
                    max = 86400000,
                    unit = "ms",
                    type = (int)DataType.kInt32
                };
                channels.Add(channel);
                this._devTimeChNo = channel.no;
            }
            else
            {
                int chCount = (channels != null ? channels.Count() : 0);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("PQClient read channels info failed, channels: {0}, channel count: {1}", 
                    channels, chCount));
            }
            return bRet;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            bool cfgChanged = false;
            bool sesChanged = false;
            long actualStart = 0;
            long actualEnd = 0;
            DateTime firstDataTime = DateTime.MinValue;
            byte[] dataScans = null;

            bool bRet = false;

            // Both bounds are passed as -1.
            long start = -1;
            long end = -1;
            DateTime startTime = DateTime.Now;
            this._pqClientExecutor.Execute((client) => { bRet = client.ReadData(this._configNo, this._sessionNo, 
                start, end, 
                out actualStart, out actualEnd, 
                out firstDataTime, out dataScans, out cfgChanged, out sesChanged); });
                    
            dataTime = firstDataTime;
            configChanged = cfgChanged;
            sessionChanged = sesChanged;
            dataDict = new Dictionary<int, List<double>>();
            // Three outcomes follow. A successful read with data and no config change is decoded.
            // A successful read with no data yields a gap record and NaN values. A config change
            // with data yields an empty dictionary.
            if (bRet == true && dataScans != null && cfgChanged == false)
            {
                // The provider is built once, here only when the service reports a single scan
                // (start number equal to end number), with that number as its first record.
                if (actualStart == actualEnd && this._dataProvider == null)
                {
                    this._dataProvider = DataProviderHelper.ConstructDataProvider(dataTime, this._interval, this._channels, actualStart);
                }

                Dictionary<int, double> dataDictTmp;
                // Only the scan at position 0 is decoded, giving one value per configured channel.
                this.ParseAndAppendOneDataScan(dataScans, 0, this._fullChScanOffsetDict, out dataDictTmp);
                foreach (KeyValuePair<int, double> keyValue in dataDictTmp)
                {
                    List<double> dataList = null;
                    if (dataDict.TryGetValue(keyValue.Key, out dataList) == true)
                    {
                        dataList.Add(keyValue.Value);
                    }
                    else
                    {
                        dataDict.Add(keyValue.Key, new List<double> { keyValue.Value });
                    }
                }

                if (_devTimeChNo > 0)
                {
                    // DevTime is milliseconds since midnight of the first data time; 13:30:15.250
                    // gives 46,800,000 + 1,800,000 + 15,250 = 48,615,250. It replaces any earlier
                    // entry for that channel.
                    DateTime startDay = new DateTime(firstDataTime.Year, firstDataTime.Month, firstDataTime.Day);
                    TimeSpan span = firstDataTime - startDay;
                    dataDict[_devTimeChNo] = new List<double> { span.TotalMilliseconds };
                }
            }
            else if(bRet == true)
            {
                if (dataScans == null || dataScans.Length == 0)
                {
                    // If no provider exists yet, numbering starts at 0.
                    if (this._dataProvider == null)
                    {
                        this._dataProvider = DataProviderHelper.ConstructDataProvider(dataTime, this._interval, this._channels, 0);
                    }
                    // Appends a gap record at the next number so record numbering keeps advancing,
                    // then reports NaN for every tag.
                    this._dataProvider.AppendLackData(this._dataProvider.NextNo);
                    for (int i = 0; i < this._dataProvider.Tags.Count; i++)
                    {
                        dataDict[this._dataProvider.Tags[i].channelInfo.no] = new List<double> { double.NaN };
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// Caps the decimal places at 6 only for channels whose type has the kBin bit set; other
        /// channels keep theirs.
        /// </summary>
        private void AdjustDecimalPoint(List<ChannelInfo> fullChannels)
        {
            foreach (ChannelInfo channelInfo in fullChannels)
            {
                if(channelInfo.decimalPoint > 6 && (channelInfo.type & (int)DataType.kBin) != 0)
                {
                    channelInfo.decimalPoint = 6;
                }
            }
        }

        /// <summary>
        /// Each channel's slot is the low byte of its type plus 2 bytes, laid out in list order.
        /// For example, types with low bytes 4 and 8 give offsets 0 and 6 and a total of 16.
        /// ParseAndAppendOneDataScan uses the same slot length.
        /// </summary>
        private void UpdateFullChannelInfo(List<ChannelInfo> fullChannels)
        {
            this._fullChannels = fullChannels;
            this._fullChScanOffsetDict = new Dictionary<int, int>();
            int offset = 0;
            for (int i = 0; i < fullChannels.Count; i++)
            {
                ChannelInfo info = fullChannels[i];
                this._fullChScanOffsetDict[info.no] = offset;
                offset += (info.type & 0xFF) + 2;
            }
            this._fullChScanSize = offset;
        }

        /// <summary>
        /// Rebuilds a scan in the layout of the configured channels. Each slot is copied from the
        /// service's scan at its mapped offset, or filled with a no-data slot when the channel is
        /// absent from the service's list. The scan is then appended to the provider, and the
        /// decoded values are read back from the record just added (NextNo - 1). This requires
        /// _dataProvider to exist, with a scan size equal to the sum of the slot lengths.
        /// Array.Copy throws if dataScans is too short.
        /// </summary>
        private void ParseAndAppendOneDataScan(byte[] dataScans, int startPos, Dictionary<int, int> scanOffsetDict, out Dictionary<int, double> dataDict)
        {
            dataDict = new Dictionary<int, double>();

            byte[] scan = new byte[this._dataProvider.GetScanSize()];
            int pos = 0;
            for (int i = 0; i < this._channels.Count; i++)
            {
                int totalLen = (this._channels[i].type & 0xFF) + 2;
                int offset;
                if (scanOffsetDict.TryGetValue(this._channels[i].no, out offset) == true)
                {
                    Array.Copy(dataScans, startPos + offset, scan, pos, totalLen);
                }
                else
                {
                    Array.Copy(this.MakeChannelNoDataBuf(this._channels[i].type, totalLen), 0, scan, pos, totalLen);
                }

                
                pos += totalLen;
            }
            this._dataProvider.AppendData(this._dataProvider.NextNo, scan);

            long dataNo = this._dataProvider.NextNo - 1;
            for (int i = 0; i < this._dataProvider.Tags.Count; i++)
            {
                double val;
                DataStatus valStatus;
                byte ptStatus;
                this._dataProvider.GetData(i, dataNo, out val, out valStatus, out ptStatus);
                dataDict[this._dataProvider.Tags[i].channelInfo.no] = val;
            }
        }

        private byte[] MakeChannelNoDataBuf(int chType, int size)
        {
            byte[] noData = new byte[size];
            // The first two bytes hold the combined no-data status flags as a ushort, in the byte
            // order BitConverter uses on the running machine.
            byte[] noDataValue = BitConverter.GetBytes((ushort)(DataStatus.kBaseNoData | DataStatus.kSpecNoData));
            Array.Copy(noDataValue, noData, noDataValue.Length);

            for (int i = noDataValue.Length; i < noData.Length; i++)
            {
                noData[i] = 0;
            }
            return noData;
        }

    }

    /// <summary>
    /// A WCF client proxy whose IPQService operations each forward straight to the underlying
    /// channel.
    /// </summary>
    class PQClient : ClientBase<IPQService>, IPQService
    {
        public PQClient(string namePipeAddr)
            : base(MakeBinding(), new EndpointAddress(namePipeAddr))
        { }

        /// <summary>
        /// An unsecured named-pipe binding with buffered transfer. The message size limit is raised
        /// to int.MaxValue so large scan replies are accepted, and sends and receives time out
        /// after three minutes.
        /// </summary>
        private static NetNamedPipeBinding MakeBinding()
        {
            return new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                TransferMode = TransferMode.Buffered,
                SendTimeout = new TimeSpan(0, 3, 0),
                ReceiveTimeout = new TimeSpan(0, 3, 0)
            };
        }

        public bool ReadBasicInfo(out string serialNo, out TimeSpan interval, out bool fifoMode)
        {
            return this.Channel.ReadBasicInfo(out serialNo, out interval, out fifoMode);
        }

        public bool ReadChannelInfo(out List<MelviRix.Data.Core.ChannelInfo> channels, out int configNo, out int sessionNo)
        {
            return this.Channel.ReadChannelInfo(out channels, out configNo, out sessionNo);
        }

        public bool ReadData(int configNo, int sessionNo, long startNo, long endNo, out long actualStartNo, out long actualEndNo, out System.DateTime firstDataTime, out byte[] dataScans, out bool configChanged, out bool sessionChanged)
        {
            return this.Channel.ReadData(configNo, sessionNo, startNo, endNo, out actualStartNo, out actualEndNo, out firstDataTime, 
                out dataScans, out configChanged, out sessionChanged);
        }

    }

    /// <summary>
    /// Owns a single PQClient, opens it on demand, and runs actions against it with one
    /// reconnect-and-retry on failure.
    /// </summary>
    class PQClientExecutor
    {
        private readonly string _namedPipeAddr;

        private PQClient _pqClient;
        public PQClientExecutor(string namedPipeAddr)
        {
            this._namedPipeAddr = namedPipeAddr;
        }

        /// <summary>
        /// An existing client is treated as connected without checking its state.
        /// </summary>
        public bool Connect()
        {
            bool bRet = false;
            if (this._pqClient == null)
            {
                bRet = this.ConnectToIPQProcess();
            }
            else
            {
                bRet = true;
            }
            return bRet;
        }

        public bool Disconnect()
        {
            bool bRet = false;
            if (this._pqClient != null)
            {
                // Abort drops the channel immediately instead of a graceful Close; the method
                // reports success either way.
                this._pqClient.Abort();
                this._pqClient = null;
                bRet = true;
            }
            else
            {
                bRet = true;
            }
            return bRet;
        }

        public bool Execute(Action<PQClient> action)
        {
            return this.Execute(action, true);
        }

        /// <summary>
        /// Connects first if there is no client, and returns false without running the action if
        /// that fails. Any exception aborts and discards the client. When a retry is allowed, the
        /// method calls itself once with retries off, which reconnects. Only the failure of that
        /// second attempt is logged. True means only that the action ran without throwing; the
        /// action's own result travels through its captured variables.
        /// </summary>
        private bool Execute(Action<PQClient> action, bool canRetry)
        {
            bool bRet = false;
            if (this._pqClient == null)
            {
                this.ConnectToIPQProcess();
            }

            if (this._pqClient != null)
            {
                try
                {
                    action(this._pqClient);
                    bRet = true;
                }
                catch (CommunicationException e)
                {
                    this._pqClient.Abort();
                    this._pqClient = null;

                    if (canRetry == true)
                    {
                        bRet = this.Execute(action, false);
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Communication failed, {0}", e.StackTrace));
                    }
                }
                catch (Exception e)
                {
                    this._pqClient.Abort();
                    this._pqClient = null;
                    if (canRetry == true)
                    {
                        bRet = this.Execute(action, false);
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Exception, {0}", e.StackTrace));
                    }
                }
            }
            return bRet;
        }

        private bool ConnectToIPQProcess()
        {
            bool bRet = false;
            try
            {
                this._pqClient = new PQClient(this._namedPipeAddr);
                this._pqClient.Open();
                bRet = true;
            }
            catch (EndpointNotFoundException)
            {
                this._pqClient.Abort();
                this._pqClient = null;
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Can't connect to service with named pipe address: {0}, exception: {1}.", 
                    this._namedPipeAddr, e.StackTrace));
                this._pqClient = null;
            }
            return bRet;
        }

    }
}

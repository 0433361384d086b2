/*
 * Runs one data-acquisition device: it builds the connection parameters from the stored setting,
 * then polls the device on a ScanThread and stores each reading as fixed-size scans in an
 * IDataProvider that callers can read back by number or by time. OnScan is a small state machine:
 * when not connected it calls ConnectDevice and OnDeviceConnected, which read the device's mode
 * and period and build the provider; when connected it calls DoUpdateData. In non-FIFO mode the
 * runner reads on a timer and fills elapsed periods itself. In FIFO mode the device returns
 * batches of samples that are numbered sequentially or placed by DeviceTimeCalib. deviceSetting,
 * commStatus, provider and the mode fields are shared between the scan thread and public callers
 * through rwLock, and writes to the device go through ScanThread.SyncExecute.
 */
namespace MelviRix.Data.Engine {
    using MelviRix.Driver;
    using MelviRix.Data.Core;
    using MelviRix.Log;
    using MelviRix.Test.Base;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using MelviRix.Data.Provider;
    using MelviRix.DriverEx;
    using System.Diagnostics;
    using EventLogEntryType = MelviRix.Log.EventLogEntryType;

    /// <summary>
    /// Call Start to begin polling and Stop to end it. RefNum only counts users through
    /// AddReference and Dereference; nothing in this class starts or stops on it.
    /// </summary>
    public class DeviceRunner : IDevice {
        const int maxDataNumToRequire = 10000;
        public int RefNum { get; private set; }
        DeviceBase device;
        List<ChannelInfo> channels = new List<ChannelInfo>();
        List<bool> channelValids = new List<bool>();
        /// <summary>
        /// Effective sampling period in microseconds used in non-FIFO mode. After a connect it is
        /// the device period, raised to minInterval when the device reports a shorter one.
        /// </summary>
        long interval = 1000000; //us
        long minInterval = 100000; // us
        /// <summary>
        /// Period reported by the device, in microseconds. FIFO mode uses it for provider spacing
        /// and for back-dating batches.
        /// </summary>
        long deviceInterval = 1000000; //us
        ScanThread scanThread;
        IDataProvider provider;
        bool isTimeCalib;
        bool fifoMode;
        /// <summary>
        /// Upper bound on how many missed periods AppendNoFifoData fills in one update. It is set
        /// when the first data goes into a provider.
        /// </summary>
        int providerMaxDataNum;

        DeviceTimeCalib timeCalib = new DeviceTimeCalib();

        DeviceSetting deviceSetting = new DeviceSetting();
        DeviceCommStatus commStatus;

        /// <summary>
        /// Guards deviceSetting, commStatus, provider, channels, channelValids and the mode and
        /// interval fields, which the scan thread and public callers both use. The wrappers take
        /// the lock with lockTimeout milliseconds as the timeout.
        /// </summary>
        ReaderWriterLock rwLock = new ReaderWriterLock();
        readonly int lockTimeout = 5000; //millisec

        TimeSpan reconnectInterval;

        /// <summary>
        /// PC time and device time at which the current FIFO provider began. OnDeviceSessionChanged
        /// uses originTime to carry data numbering across a session change.
        /// </summary>
        DateTime originTime = DateTime.MinValue;
        DateTime originDevTime = DateTime.MinValue;
        /// <summary>
        /// Set again by Start. The first successful connect passes reconnect = false to the device
        /// and later ones pass true.
        /// </summary>
        bool firstToConnect = true;

        /// <summary>
        /// When set, a newly built provider uses the channel list read from the device instead of
        /// the one from the setting.
        /// </summary>
        public bool ReconstructChannel { get; set; }

        bool debugMode;

        #region Public Functions
        /// <summary>
        /// minInterval is in microseconds and is the shortest non-FIFO sampling period allowed.
        /// retryInterval is the scan-thread delay used after a failed read or connect.
        /// </summary>
        public DeviceRunner(DeviceSetting setting, TimeSpan retryInterval, long minInterval = 100000) {
            deviceSetting = setting;
            this.minInterval = minInterval;

            string name = "";
            // MakeCommParam also returns the device name taken from the address. That name is the
            // key for the Modbus description lookup below.
            CommParam commParam = MakeCommParam(setting, setting.DeviceType, setting.Address, out name);

            // modbus device info
            var deviceInfo = DeviceHelper.ModbusDevices.Where(d => d.description.devName == name).FirstOrDefault();

            // A DeviceBase is created only when a description matches with both a name and
            // options01. Otherwise device stays null, channels stays empty, and every later
            // ConnectDevice fails with "device is null".
            if (deviceInfo.description.devName != null && deviceInfo.description.options01 != null) {
                string options01Name = deviceInfo.description.options01; //古老设备通过模块名称选择使用哪个通讯模块

                device = new DeviceBase();
                channels = MakeDeviceChannels(setting);
                device.Setup(commParam, options01Name, channels);
            }
            // channelValids is kept index-aligned with channels, and every channel starts as
            // valid. MakeScanData reads it by the provider's tag index.
            foreach (var item in this.channels) {
                this.channelValids.Add(true);
            }

            scanThread = new ScanThread();
            // Both handlers run on the scan thread.
            scanThread.OnScan += OnScan;
            scanThread.OnStop += OnStop;

            this.reconnectInterval = retryInterval;

            RefNum = 0;

            // Debug logging of every update is on only when the DebugMode app setting is exactly
            // "1".
            string debug = ConfigurationManager.AppSettings["DebugMode"];
            debugMode = debug == "1";
        }

        /// <summary>
        /// Connects once with registeDev = true, so a device with config recipes stores its recipe
        /// in deviceSetting.ext. A device with an empty channel list also fills the setting's
        /// channels from the device. On success the caller gets the live deviceSetting object, not
        /// a copy, and the device is disconnected and marked Idle again.
        /// </summary>
        public bool TryConnectDevice(out DeviceSetting setting) {
            bool ret = ConnectDevice(false, true);
            if (ret) {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] connected and got device information, channel num: {1}.", deviceSetting.Name, deviceSetting.Channels.Count));
                setting = this.deviceSetting;

                device.Disconnect();
                SetCommStatus(DeviceCommStatus.Idle);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] disconnected.", deviceSetting.Name));
            }
            else {
                setting = null;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to connect device[{0}]!", deviceSetting.Name));
            }
            return ret;
        }
        /// <summary>
        /// Not synchronized; callers must serialize AddReference and Dereference themselves.
        /// </summary>
        public int AddReference() {
            this.RefNum++;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("AddReference Device[{0}] RefNum:{1} in DeviceRunner.", deviceSetting.Name, this.RefNum));
            return this.RefNum;
        }

        /// <summary>
        /// RefNum never drops below zero. On a call at zero the log still shows -1 and 0 is
        /// returned.
        /// </summary>
        public int Dereference() {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Dereference Device[{0}] RefNum:{1} in DeviceRunner.", deviceSetting.Name, this.RefNum - 1));
            if (this.RefNum > 0) {
                this.RefNum--;
            }
            return this.RefNum;
        }

        /// <summary>
        /// Returns a detached copy made by CopyDeviceInfo, so callers can change it without
        /// touching the runner's setting. Channel IDs are reset to -1 in the copy.
        /// </summary>
        public DeviceSetting GetSetting() {
            DeviceSetting setting = new DeviceSetting();
            using (new ReaderLockWrapper(rwLock, lockTimeout)) {
                CopyDeviceInfo(deviceSetting, setting);
            }
            return setting;
        }

        public string GetAddress() {
            string address = "";
            using (new ReaderLockWrapper(rwLock, lockTimeout)) {
                address = deviceSetting.Address;
            }
            return address;
        }

        public bool Start() {
            // Resetting provider makes the next successful connect build a fresh provider, so data
            // from an earlier run is dropped. The 50 ms delay makes the first connect attempt
            // happen almost at once.
            this.firstToConnect = true;
            provider = null;
            scanThread.Interval = new TimeSpan(0, 0, 0, 0, 50); // start right now
            scanThread.Start();
            return true;
        }
        public bool Stop() {
            // After the thread stops, OnStop disconnects the device if it is connected.
            scanThread.Stop(true);
            return true;
        }

        /// <summary>
        /// The result is in microseconds and equals minInterval or more once a device has
        /// connected.
        /// </summary>
        public long GetInterval() {
            long value = 1000000;
            using (new ReaderLockWrapper(rwLock, lockTimeout)) {
                value = this.interval;
            }
            return value;
        }
        /// <summary>
        /// Builds the list from deviceSetting's channels, not from the runner's own channel list,
        /// which ReconstructChannel or device checks may have changed.
        /// </summary>
        public List<ChannelInfo> GetChannels() {
            List<ChannelInfo> channels = null;

            using (new ReaderLockWrapper(rwLock, lockTimeout)) {
                channels = MakeDeviceChannels(deviceSetting);
            }
            return channels;
        }
        public DeviceCommStatus GetCommStatus() {
            DeviceCommStatus status = DeviceCommStatus.Idle;
            using (new ReaderLockWrapper(rwLock, lockTimeout)) {
                status = this.commStatus;
            }
            return status;
        }

        /// <summary>
        /// Both numbers stay -1 until a provider exists.
        /// </summary>
        public void GetDataRange(out long startNo, out long endNo) {
            startNo = -1; endNo = -1;
            using (new ReaderLockWrapper(rwLock, lockTimeout)) {
                if (provider != null) {
                    provider.GetDataRange(out startNo, out endNo);
                }
            }
        }

        /// <summary>
        /// Returns a new provider holding only the most recent scans. Their count comes from
        /// DataProviderHelper.CalcMaxDataNum, based on the current data interval in seconds. It
        /// returns null while no provider exists or while the provider has no origin (OriginNo
        /// below zero).
        /// </summary>
        public IDataProvider GetData() {
            IDataProvider dataProvider = null;
            using (new ReaderLockWrapper(rwLock, lockTimeout)) {
                if (provider != null && provider.OriginNo >= 0) {
                    long endNo = provider.NextNo - 1;
                    int dataNum = DataProviderHelper.CalcMaxDataNum(CalcDataInterval(), 15);
                    provider.GetData(endNo - dataNum, endNo, out dataProvider);
                }
            }
            return dataProvider;
        }

        /// <summary>
        /// The range is passed by ref so DataProviderHelper.MakeScanData can change it. The call
        /// passes int.MaxValue as the count limit, and success means a buffer came back.
        /// </summary>
        public bool ReadData(ref long startNo, ref long endNo, out byte[] dataBuf) {
            bool bRet = false;
            using (new ReaderLockWrapper(rwLock, lockTimeout)) {
                if (provider != null) {
                    dataBuf = DataProviderHelper.MakeScanData(provider, ref startNo, ref endNo, int.MaxValue);
                    bRet = dataBuf != null;
                }
                else {
                    dataBuf = null;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Copies scans from startTime up to the newest scan into one flat buffer, scanSize bytes
        /// per scan, in order. startTime is returned to the caller after being raised to the
        /// provider's origin when it is earlier.
        /// </summary>
        public bool ReadData(ref DateTime startTime, out byte[] dataBuf) {
            bool bRet = false;
            dataBuf = null;
            using (new ReaderLockWrapper(rwLock, lockTimeout)) {
                if (provider != null && provider.DataNum > 0) {
                    DateTime endTime = DateTime.MinValue;
                    // endTime is the time of the newest stored scan. A startTime after it returns
                    // false with a null buffer.
                    provider.GetTime(provider.NextNo - 1, out endTime);

                    if (startTime < provider.OriginTime) {
                        startTime = provider.OriginTime;
                    }

                    if (startTime <= endTime) {
                        long startNo = provider.GetDataNo(startTime);
                        if (startNo >= provider.OriginNo) {
                            // Counts the scans from startNo through NextNo - 1, both included. For
                            // example, NextNo 150 and startNo 100 give 50 scans.
                            int dataNum = (int)(provider.NextNo - 1 - startNo + 1);
                            // A single call returns at most 40000 scans. A caller wanting more
                            // must call again with a later startTime.
                            if (dataNum > 40000) {
                                dataNum = 40000;
                            }
                            int scanSize = provider.GetScanSize();
                            dataBuf = new byte[dataNum * scanSize];

                            for (int i = 0; i < dataNum; ++i) {
                                Buffer.BlockCopy(provider.GetScanData(startNo + i), 0, dataBuf, i * scanSize, scanSize);
                            }
                            bRet = true;
                        }
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// Runs only while the device is connected. Otherwise SyncExecute skips the action and 0 is
        /// returned.
        /// </summary>
        public int WriteData(Dictionary<int, double> dataDict) {
            int writtenNum = 0;
            SyncExecute(() => {
                writtenNum = device.WriteData(dataDict);
            });
            return writtenNum;
        }

        /// <summary>
        /// recvMessage is empty whenever the call fails, is skipped because the device is not
        /// connected, or device is null.
        /// </summary>
        public bool ExecuteOnDevice(string command, out string recvMessage) {
            bool result = false;
            string msg = "";
            if (device != null) {
                SyncExecute(() => {
                    result = device.ExecuteOnDevice(command, out msg);
                });
            }
            if (result) {
                recvMessage = msg;
            }
            else {
                recvMessage = "";
            }
            return result;
        }

        /// <summary>
        /// A null device is logged. A skipped call while not connected returns false and is not
        /// logged.
        /// </summary>
        public bool ExecuteOnDeviceEx(DevExecuteInfo info) {
            bool result = false;
            if (device != null) {
                SyncExecute(() => {
                    result = device.ExecuteOnDeviceEx(info);
                });
            }
            else {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ExecuteOnDeviceEx failed, device is null!"));
            }
            return result;
        }

        /// <summary>
        /// Unlike the other device calls, this one calls the device directly, without SyncExecute
        /// or a connection check.
        /// </summary>
        public bool CheckDeviceFunctionType(string iDevice) {
            bool result = false;
            if (device != null) {
                result = device.CheckDeviceFunctionType(iDevice);
            }
            return result;
        }
        #endregion

        #region Scan Device Function
        /// <summary>
        /// Scan-thread handler. While connected it reads data. While not connected it tries to
        /// connect. Each branch sets the delay before the next tick: the update interval after a
        /// good connect, and reconnectInterval after any failure.
        /// </summary>
        void OnScan(DateTime time, bool skip) {
            try {
                if (GetCommStatus() == DeviceCommStatus.Connected) {
                    // When skip is set the tick does nothing. A failed read moves the status to
                    // CommErr, so the next tick takes the reconnect branch.
                    if (!skip && !DoUpdateData()) {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] update data failed!", deviceSetting.Name));
                        SetCommStatus(DeviceCommStatus.CommErr);

                        device.Disconnect();
                        OnDeviceDisconnected();
                        scanThread.Interval = reconnectInterval;
                    }
                }
                else {
                    // The first connect after Start is not flagged as a reconnect, and later ones
                    // are.
                    if (ConnectDevice(!firstToConnect)) {
                        SetCommStatus(DeviceCommStatus.Connected);

                        // Switches from the retry delay to polling at half the sampling period,
                        // using the interval that OnDeviceConnected just set.
                        scanThread.Interval = CalcUpdateInterval();
                        firstToConnect = false;
                    }
                    else {
                        scanThread.Interval = reconnectInterval;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Device[{0}]  reconnect failed!", deviceSetting.Name));
                    }
                }
            }
            catch (Exception e) {
                // Exceptions are logged and dropped so the scan thread keeps ticking. The status
                // is not changed here.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "OnScan error.\n" + e.ToString());
            }
        }

        void OnStop(object sender, EventArgs args) {
            // Disconnects only when connected, so a device in CommErr or Idle is left as it is.
            if (GetCommStatus() == DeviceCommStatus.Connected) {
                bool ret = device.Disconnect();
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] disconnected, ret: {1}.", deviceSetting.Name, ret));
                SetCommStatus(DeviceCommStatus.Idle);
                OnDeviceDisconnected();
            }
        }

        /// <summary>
        /// Polls at half the sampling period, kept between 50 and 1000 ms. For example, an interval
        /// of 1,000,000 µs gives 500 ms, 100,000 µs gives 50 ms, and 5,000,000 µs gives 2500 ms,
        /// which is clamped to 1000 ms.
        /// </summary>
        TimeSpan CalcUpdateInterval() {
            int msec = (int)(interval * 0.001 / 2);
            if (msec < 50) {
                msec = 50;
            }

            if(msec > 1000) {
                msec = 1000;
            }

            return new TimeSpan(0, 0, 0, 0, msec);
        }

        /// <summary>
        /// Decides under the reader lock whether a read is due, reads the device with no lock held,
        /// then appends under the writer lock. It returns false only when the device read fails.
        /// When no read is due, or the read returns no samples, it returns true.
        /// </summary>
        bool DoUpdateData() {
            bool bRet = false;
            int dataNum = 0;
            DateTime curTime = BaseTime.GetCurrTime();

            DateTime lastPcTime = DateTime.MinValue;
            using (new ReaderLockWrapper(rwLock, lockTimeout)) {
                // FIFO mode, or a provider with no origin yet, always reads. Otherwise a read is
                // due only when at least one full interval has passed since the newest stored
                // scan. This relies on OnDeviceConnected having built the provider.
                if (fifoMode || provider.OriginNo < 0) {
                    bRet = true;
                }
                else {
                    provider.GetTime(provider.NextNo - 1, out lastPcTime);

                    // Whole periods elapsed. For example, 2.5 s since the last scan at an interval
                    // of 1,000,000 µs gives 2. The same count tells AppendNoFifoData how many
                    // scans to add.
                    dataNum = CalcIntervalNum(lastPcTime, curTime, this.interval);
                    bRet = dataNum > 0;
                }
            }
            bool result = true;
            if (bRet) {
                DateTime devTime = DateTime.MinValue;
                Dictionary<int, List<double>> dataDict = null;
                bool sessionChanged = false, timeCalibrated = false;

                Stopwatch sw = Stopwatch.StartNew();
                result = device.ReadData(out devTime, out dataDict, out timeCalibrated, out sessionChanged);

                if (result) {
                    // The device reported a time calibration, so channel info is read again before
                    // the new samples are stored.
                    if (timeCalibrated) {
                        OnDeviceConfigChanged();
                    }
                    // Only the first channel's sample count is checked. Every channel in dataDict
                    // is assumed to hold at least that many samples, because MakeScanData indexes
                    // each channel's list by the sample index.
                    if (dataDict != null && dataDict.Count > 0 && dataDict.First().Value.Count > 0) {
                        if (!fifoMode && sw.ElapsedMilliseconds > 3000) {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Device[{0}]  ReadData cost too mush time: {1} ms, may lead to test data lack!", deviceSetting.Name, sw.ElapsedMilliseconds));
                        }
                        using (new WriterLockWrapper(rwLock, this.lockTimeout)) {
                            if (fifoMode) {
                                int n = dataDict.First().Value.Count;
                                // Back-dates the batch to when its first sample was taken, one
                                // device period per sample. For example, 10 samples at 100,000 µs
                                // (100 ms) start 1000 ms before now.
                                curTime = BaseTime.GetCurrTime().AddMilliseconds(-n * (this.deviceInterval/ 1000.0));
                                AppendFifoData(curTime, devTime, dataDict, sessionChanged);
                            }
                            else {
                                AppendNoFifoData(curTime, dataDict, dataNum);
                            }
                        }
                    }
                }
                else {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Device[{0}]  DoUpdateData failed!", deviceSetting.Name));
                }
                sw.Stop();
            }
            return result;
        }

        /// <summary>
        /// Non-FIFO storage. The first call creates the provider's origin from one sample. Later
        /// calls cover dataNum elapsed periods by repeating the first new sample for the gap, then
        /// appending every returned sample.
        /// </summary>
        void AppendNoFifoData(DateTime pcTime, Dictionary<int, List<double>> dataDict, int dataNum) {
            var kv = dataDict.First();
            int tmpDataNum = kv.Value.Count;

            // The first data goes into a temporary provider with origin number 0 at pcTime, which
            // is then merged into the empty provider. Only sample 0 is stored, whatever tmpDataNum
            // is.
            if (provider.OriginNo < 0) {
                // Converts microseconds to 100-ns ticks. For example, 1,000,000 µs becomes
                // 10,000,000 ticks, which is 1 s.
                TimeSpan dataInterval = new TimeSpan(this.interval * 10);
                IDataProvider tmpProvider = DataProviderHelper.ConstructDataProvider(pcTime, dataInterval, this.channels, 0);
                this.providerMaxDataNum = DataProviderHelper.CalcMaxDataNum(dataInterval.TotalSeconds, 30);
                
                byte[] buffer = MakeScanData(tmpProvider, dataDict, 0, channelValids);
                tmpProvider.AppendData(0, buffer);

                provider.AppendData(tmpProvider);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] DoUpdateData NoFifo first time, curTime:{1:H:mm:ss.fff}", deviceSetting.Name, pcTime));
            }
            else {
                // Limits gap filling after a long pause to providerMaxDataNum scans.
                if (dataNum > this.providerMaxDataNum) {
                    dataNum = this.providerMaxDataNum;
                }
                long dataNo = provider.NextNo;
                // Fills dataNum - 1 gap scans with copies of sample 0. For example, dataNum 3 with
                // one sample gives two copies plus the sample itself, so three new scans cover
                // three periods.
                if (tmpDataNum > 0 && dataNum > 1) {
                    byte[] buffer = MakeScanData(provider, dataDict, 0, channelValids);
                    for (int j = 0; j < dataNum - 1; ++j) {
                        provider.AppendData(dataNo, buffer);
                        dataNo++;
                    }
                }
                // Each returned sample is appended after the fill, so the total added is dataNum -
                // 1 + tmpDataNum.
                for (int i = 0; i < tmpDataNum && provider != null && dataNum > 0; ++i) {
                    byte[] buffer = MakeScanData(provider, dataDict, i, channelValids);
                    provider.AppendData(dataNo, buffer);
                    dataNo++;
                }

                if (debugMode) {
                    DateTime lastPcTime = DateTime.MinValue;
                    provider.GetTime(provider.NextNo - 1, out lastPcTime);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] DoUpdateData NoFifo, curTime:{1:H:mm:ss.fff}, dataNum:{2}, provider originNo:{3}, endNo:{4}, originTime:{5:H:mm:ss.fff}, endTime:{6:H:mm:ss.fff}, dataNo:{7}",
                    deviceSetting.Name, pcTime, dataNum, provider.OriginNo, provider.NextNo - 1, provider.OriginTime, lastPcTime, dataNo));
                }
            }
        }

        /// <summary>
        /// FIFO storage. The first batch creates the provider's origin and the calibration. Later
        /// batches are numbered sequentially or placed by the calibrated time. A session change
        /// starts a new provider through OnDeviceSessionChanged.
        /// </summary>
        void AppendFifoData(DateTime pcTime, DateTime devTime, Dictionary<int, List<double>> dataDict, bool sessionChanged) {
            int tmpDataNum = dataDict.First().Value.Count;

            if (provider.OriginNo < 0) {
                if (isTimeCalib) {
                    // The calibration starts from the PC time and device time of the first batch.
                    this.timeCalib.Setup(pcTime, devTime, 300, 60);
                }

                // The provider is spaced by the device's own period rather than the effective
                // interval.
                TimeSpan dataInterval = new TimeSpan(this.deviceInterval * 10);
                IDataProvider tmpProvider = DataProviderHelper.ConstructDataProvider(pcTime, dataInterval, this.channels, 0);
                this.providerMaxDataNum = DataProviderHelper.CalcMaxDataNum(dataInterval.TotalSeconds, 30);
                AppendFifoDataToProvider(tmpProvider, devTime, dataDict);

                // Stored so a later session change can number the new provider relative to this
                // start.
                this.originTime = pcTime;
                this.originDevTime = devTime;

                provider.AppendData(tmpProvider);
                string fmt = "yyyy-MM-dd HH:mm:ss.fff";
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] DoUpdateData Fifo first time, curTime:{1}, deviceDataNum:{2}, originTime:{3}, originDevTime:{4}, sessionChanged:{5}",
                   deviceSetting.Name, pcTime.ToString(fmt), tmpDataNum, originTime.ToString(fmt), originDevTime.ToString(fmt), sessionChanged));
            }
            else {
                if (!sessionChanged) {
                    if (isTimeCalib) {
                        // lastPcTime is the time at which the next scan is expected: the newest
                        // scan's time plus one provider interval, or the origin time when no scans
                        // exist yet.
                        long no = provider.NextNo;
                        DateTime lastPcTime = provider.OriginTime;
                        if (no > 0) {
                            provider.GetTime(no - 1, out lastPcTime);
                            lastPcTime = DataProviderHelper.AddInterval(lastPcTime, provider.Interval);
                        }
                        // The calibration is updated from the current PC time, the expected
                        // next-scan time and the device time, before samples are placed.
                        this.timeCalib.CalcCalib(pcTime, lastPcTime, devTime);
                        AppendCalibFifoDataToProvider(provider, devTime, dataDict);
                        if (debugMode) {
                            int appendNum = (int)(provider.NextNo - no);
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] DoUpdateData Fifo, curTime:{1:H:mm:ss.fff}, devTime:{2:H:mm:ss.fff}, fifoTime:{3:H:mm:ss.fff}, endNo:{4}, time diff:{5:F3} ms, deviceDataNum:{6}, pcDiffMsec:{7:F3}, appendNum:{8}, calibNum:{9}",
                             deviceSetting.Name, pcTime, devTime, lastPcTime, provider.NextNo - 1, (lastPcTime - pcTime).TotalMilliseconds, tmpDataNum, (pcTime - this.originTime).TotalMilliseconds, appendNum, appendNum - tmpDataNum));
                        }
                    }
                    else {
                        // Without calibration, samples are numbered one after another from NextNo
                        // with no regard to their times.
                        long no = provider.NextNo;
                        AppendFifoDataToProvider(provider, devTime, dataDict);
                        if (debugMode) {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] DoUpdateData Fifo, pcTime:{1:H:mm:ss.fff}, devTime:{2:H:mm:ss.fff}, time diff:{3:F3} ms, provider endNo:{4}, deviceDataNum:{5}, dataNo:{6}",
                            deviceSetting.Name, pcTime, devTime, (devTime - pcTime).TotalMilliseconds, provider.NextNo - 1, tmpDataNum, no));
                        }
                    }
                }
                else {
                    OnDeviceSessionChanged(pcTime, devTime, dataDict);
                }
            }
        }

        /// <summary>
        /// Each sample gets the data number of its calibrated time, measured from the provider's
        /// origin in provider intervals. If that number is at or beyond NextNo, every number from
        /// NextNo to it gets this sample. Samples that land before NextNo are dropped. For example,
        /// NextNo 10 and a target of 12 append numbers 10, 11 and 12 with the same scan.
        /// </summary>
        void AppendCalibFifoDataToProvider(IDataProvider provider, DateTime devTime, Dictionary<int, List<double>> dataDict) {
            int tmpDataNum = dataDict.First().Value.Count;
            for (int i = 0; i < tmpDataNum; ++i) {
                long dataNo = (long)Math.Round((timeCalib.CalcFifoTime(devTime) - provider.OriginTime).TotalSeconds / provider.Interval) + provider.OriginNo;
                if (dataNo >= provider.NextNo) {
                    byte[] buffer = MakeScanData(provider, dataDict, i, channelValids);
                    for (long n = provider.NextNo; n <= dataNo; ++n) {
                        provider.AppendData(n, buffer);
                    }
                }
                // Moves devTime forward one provider interval per sample, so each sample of the
                // batch gets its own device time.
                devTime = DataProviderHelper.AddInterval(devTime, provider.Interval);
            }
        }

        /// <summary>
        /// Appends the samples in order from the provider's current NextNo, one scan each, with no
        /// time check.
        /// </summary>
        void AppendFifoDataToProvider(IDataProvider provider, DateTime devTime, Dictionary<int, List<double>> DataDict) {
            long startDataNo = provider.NextNo;
            int tmpDataNum = DataDict.First().Value.Count;
            for (int i = 0; i < tmpDataNum; ++i) {
                byte[] buffer = MakeScanData(provider, DataDict, i, channelValids);
                provider.AppendData(startDataNo, buffer);
                startDataNo++;
            }
        }
        #endregion

        /// <summary>
        /// The action runs only when the scan thread exists and the device is connected, through
        /// scanThread.SyncExecute. The return value says whether it was handed over, not whether it
        /// succeeded.
        /// </summary>
        bool SyncExecute(Action act) {
            bool ret = false;
            if (this.scanThread != null && GetCommStatus() == DeviceCommStatus.Connected) {
                this.scanThread.SyncExecute(act);
                ret = true;
            }
            return ret;
        }
        /// <summary>
        /// A successful connect sets the status to Connected before OnDeviceConnected runs. If
        /// OnDeviceConnected then fails, it sets CommErr and the result is false.
        /// </summary>
        bool ConnectDevice(bool reconnect, bool registeDev = false) {
            bool result = false;

            if (device != null && device.Connect(reconnect, deviceSetting.ext)) {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] connect succeed.", deviceSetting.Name));
                SetCommStatus(DeviceCommStatus.Connected);
                result = OnDeviceConnected(reconnect, registeDev);
            }
            else {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Device[{0}] connect failed!", deviceSetting.Name) + (device == null?  " device is null.":""));
                SetCommStatus(DeviceCommStatus.CommErr);
            }
            return result;
        }
        /// <summary>
        /// After a connect, reads the device's basic info and channel info and applies the config
        /// recipe. It then stores the FIFO, calibration and interval settings, fills an empty
        /// setting's channel list from the device, and builds the provider if none exists. If
        /// either read fails, the device is disconnected and marked CommErr.
        /// </summary>
        bool OnDeviceConnected(bool reconnect, bool registeDev) {

            string serialNo = "";
            TimeSpan interval = new TimeSpan(0, 0, 1);
            bool fifoMode = false;
            bool isTimeCalib = false;
            List<ChannelInfo> channels = new List<ChannelInfo>();

            bool result = device.ReadBasicInfo(out serialNo, out interval, out fifoMode, out isTimeCalib) && device.ReadChannelInfo(out channels);

            if (result) {
                #region Handle Device Recipe
                if (device.IsConfigRecipeEnabled()) {
                    // When registering, the device's recipe is read into the setting. On a normal
                    // connect the stored recipe, if any, is written to the device.
                    if (registeDev) {
                        byte[] recipeBuf = null;
                        if (device.ReadConfigRecipe(out recipeBuf)) {
                            using (new WriterLockWrapper(rwLock, lockTimeout)) {
                                deviceSetting.ext = recipeBuf;
                            }
                        }
                    }
                    else {
                        if (deviceSetting.ext != null) {
                            device.SetConfigRecipe(deviceSetting.ext);
                        }
                    }
                }
                #endregion

                int channelNum = 0;
                using (new WriterLockWrapper(rwLock, lockTimeout)) {
                    // Taken before the device's channels might be added below. Zero means the
                    // stored setting has no channels yet.
                    channelNum = this.deviceSetting.Channels.Count; //the channel num in device setting in db
                    this.fifoMode = fifoMode;
                    this.isTimeCalib = isTimeCalib;

                    // TimeSpan to microseconds. For example, 0.5 s gives 500,000 µs. A device
                    // period below minInterval (say 50,000 µs against 100,000 µs) is raised to
                    // minInterval for non-FIFO sampling.
                    this.deviceInterval = (long)(interval.TotalMilliseconds * 1000);
                    if (deviceInterval >= this.minInterval) {
                        this.interval = this.deviceInterval;
                    }
                    else {
                        this.interval = this.minInterval;
                    }

                    this.device.UpdateChannelInfo(channels);
                    this.device.CheckChannelConfig(this.channels, this.channelValids);
                }

                #region Construct Device Setting From Read Channel Terms  设备配置时可以自动读取通道信息而不用手工配置
                // Channels read from the device get ID and DevID -1 and RefNum 0. Only here is the
                // serial number stored in the setting.
                if (channelNum == 0) {
					using (new WriterLockWrapper(rwLock, lockTimeout)) {
                    	this.deviceSetting.SerialNo = serialNo;
                    	foreach (ChannelInfo channel in channels) {
                        	this.deviceSetting.Channels.Add(new DeviceChannelSetting {
                            	ID = -1,
                            	DevID = -1,
                            	RefNum = 0,
                            	Channel = channel
                        	});
                    	}
					}
                }
                #endregion

                #region Construct Data Provider
                using (new WriterLockWrapper(rwLock, lockTimeout)) {
                    // An existing provider is kept across reconnects, so data numbering continues.
                    // Start clears it to force a new one.
                    if (this.provider == null) {
                        double dataInterval = this.CalcDataInterval();

                        if (this.ReconstructChannel) {
                            // Replaces the runner's channel list with the device's list and marks
                            // every channel valid again, keeping channelValids aligned with
                            // channels.
                            this.device.ReadChannelInfo(out this.channels);
                            this.channelValids.Clear();

                            foreach (var ch in this.channels) {
                                this.channelValids.Add(true);
                            }
                        }
                        this.provider = DataProviderHelper.ConstructDataProvider(this.channels, dataInterval);
                    }
                }
                #endregion
            }
            else {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Device[{0}] can't load device setting!", deviceSetting.Name));
                device.Disconnect();
                OnDeviceDisconnected();

                SetCommStatus(DeviceCommStatus.CommErr);
            } 

            return result;
        }
        void OnDeviceDisconnected() {
        }

        /// <summary>
        /// Refreshes the device's channel info after a time calibration, then rechecks the runner's
        /// channels and validity flags under the writer lock. The recheck happens even when the
        /// device returned a null list.
        /// </summary>
        void OnDeviceConfigChanged() {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] OnDeviceConfigChanged", deviceSetting.Name));
            List<ChannelInfo> channels = new List<ChannelInfo>();
            bool ret = device.ReadChannelInfo(out channels);
            if (ret && channels != null) {
                device.UpdateChannelInfo(channels);
            }
            if (ret) {
                using (new WriterLockWrapper(rwLock, lockTimeout)) {
                    device.CheckChannelConfig(this.channels, this.channelValids);
                }
            }
        }
        /// <summary>
        /// Replaces the provider and restarts the calibration when the device reports a new
        /// session. The new provider's first number continues from the old origin by the PC time
        /// elapsed since originTime, so data numbers keep rising across the change.
        /// </summary>
        void OnDeviceSessionChanged(DateTime pcTime, DateTime devTime, Dictionary<int, List<double>> dataDict) {
            double dataInterval = this.CalcDataInterval();
            long origionNo = this.provider.OriginNo;
            this.provider = DataProviderHelper.ConstructDataProvider(this.channels, dataInterval);
            this.timeCalib.Setup(pcTime, devTime, 300, 60);

            TimeSpan tmpInterval = new TimeSpan(this.deviceInterval * 10);
            TimeSpan timeDif = pcTime - this.originTime;
            // For example, an old origin number of 0, 30 s since originTime and a data interval of
            // 0.5 s give a start number of 60.
            long startNo = (long)(timeDif.TotalSeconds / dataInterval) + origionNo;
            IDataProvider tmpProvider = DataProviderHelper.ConstructDataProvider(pcTime, tmpInterval, this.channels, startNo);
            
            AppendFifoDataToProvider(tmpProvider, devTime, dataDict);

            this.originTime = pcTime;
            this.originDevTime = devTime;

            this.provider.AppendData(tmpProvider);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Device[{0}] OnDeviceSessionChanged, originTime:{1:H:mm:ss.fff}, originDevTime:{2:H:mm:ss.fff}, startNo:{3}", deviceSetting.Name, pcTime, devTime, startNo));
        }

        /// <summary>
        /// Every status change goes through the writer lock, so GetCommStatus never reads a
        /// half-written value.
        /// </summary>
        void SetCommStatus(DeviceCommStatus status) {
            using (new WriterLockWrapper(rwLock, lockTimeout)) {
                commStatus = status;
            }
        }

        /// <summary>
        /// interval is in microseconds. The result is truncated toward zero, so a partial period
        /// counts as none.
        /// </summary>
        static int CalcIntervalNum(DateTime start, DateTime end, long interval) {
            return (int)((end - start).TotalMilliseconds * 1000 / interval);
        }
        /// <summary>
        /// Builds one scan for sample dataIndex by writing each tag's converted value into
        /// consecutive slots, in the provider's tag order. Each slot is sized by its channel. A tag
        /// whose channel number is missing from DataDict gets 0 with NotAvailable. valids is
        /// indexed by tag position.
        /// </summary>
        static byte[] MakeScanData(IDataProvider dataProvider, Dictionary<int, List<double>> DataDict, int dataIndex, List<bool> valids) {
            byte[] buffer = new byte[dataProvider.GetScanSize()];

            int startIndex = 0;
            for (int i = 0; i < dataProvider.TagNum; ++i) {
                TagInfo tag = dataProvider.Tags[i];
                IChannel ch = dataProvider.GetChannel(i);
                int dataSize = ch.GetScanSize();
                if (DataDict.ContainsKey(tag.channelInfo.no)) {
                    double value = DataDict[tag.channelInfo.no][dataIndex];
                    DataStatus status = DeviceRunner.CalcDataStatus(value, valids[i]);
                    Array.Copy(ch.ConvertToDataBuffer(value, status), 0, buffer, startIndex, dataSize);
                }
                else {
                    double value = 0;
                    DataStatus status = DataStatus.NotAvailable;
                    Array.Copy(ch.ConvertToDataBuffer(value, status), 0, buffer, startIndex, dataSize);
                }
                startIndex += dataSize;
            }
            return buffer;
        }

        /// <summary>
        /// A channel marked invalid always gives Invalid. Otherwise Double.MaxValue means Overflow,
        /// Double.MinValue means Underflow, NaN means Invalid, and any other value means Valid.
        /// </summary>
        static DataStatus CalcDataStatus(double value, bool valid) {
            DataStatus status = DataStatus.Valid;

            if (valid) {
                if (value == Double.MaxValue) {
                    status = DataStatus.Overflow;
                }
                else if (value == Double.MinValue) {
                    status = DataStatus.Underflow;
                }
                else if (double.IsNaN(value)) {
                    status = DataStatus.Invalid;
                }
                else {
                    status = DataStatus.Valid;
                }
            }
            else {
                status = DataStatus.Invalid;
            }

            return status;
        }

        /// <summary>
        /// Turns a comma-separated address into CommParam. The first field picks Ethernet, Serial,
        /// GPIB or USB. Modbus devices are parsed with the Modbus format and other devices with the
        /// custom format. deviceName is set to the parsed remote address or name. An unknown first
        /// field is logged and returns a default Ethernet CommParam with an empty name.
        /// </summary>
        static CommParam MakeCommParam(DeviceSetting setting, string devType, string address, out string deviceName) {
            // devType must be numeric; int.Parse throws a FormatException otherwise.
            int devType1 = int.Parse(devType);
            deviceName = "";

            CommParam param = new CommParam() { CommType = CommType.Ethernet };
            string commTypeDescription = " ";

            string[] items = address.Split(',');
            if (items.Length > 0) {
                commTypeDescription = items[0];
            }

            if (commTypeDescription == "Ethernet") {
                if (DeviceHelper.IsModbusDevice(devType1)) {
                    string host = "", remoteAddr = "", user = "", @operator = "", name = "";
                    int port = 0, station = 0, timeout = 0, accessNo = 0;

                    DeviceHelper.ParseModbusAddress(address, out commTypeDescription, out host, out port, out remoteAddr, out station, out accessNo, out timeout, out user, out @operator, out name);

                    // Modbus over Ethernet packs remote address, station, access number and
                    // timeout into ExtData.
                    param.CommType = CommType.GeneralEth;
                    param.Ethernet.Host = host;
                    param.Ethernet.Port = (ushort)port;
                    param.ExtData = string.Format("{0},{1},{2},{3}", remoteAddr, station, accessNo, timeout); // only remote addr, station, accessno, timeout
                    deviceName = remoteAddr;
                }
                else {
                    string host = "", remoteAddr = "";
                    int port = 0;
                    DeviceHelper.ParseCustomAddress(address, out commTypeDescription, out host, out port, out remoteAddr);
                    param.CommType = CommType.GeneralEth;
                    param.Ethernet.Host = host;
                    param.Ethernet.Port = (ushort)port;
                    param.ExtData = string.Format("{0},{1},{2},{3}", remoteAddr, setting.UserName, setting.UserID, setting.Password); // only remote addr
                    deviceName = remoteAddr;
                }
            }
            else if (commTypeDescription == "Serial") {
                // In the serial branch only device type 1 is parsed with the Modbus format.
                if (devType1 == 1) {
                    string portDescription = "", parity = "", name = "", user = "", @operator = "", extra = "";
                    int port = 0, baudRate = 0, stopBits = 0, station = 0, accessNo = 0, timeout = 0;

                    DeviceHelper.ParseModbusAddress(address, out commTypeDescription, out portDescription, out port, out baudRate, out parity, out stopBits, out name, out station, out accessNo, out timeout, out user, out @operator, out extra);

                    param.CommType = CommType.GeneralSerial;
                    // The port number becomes a Windows COM name. For example, 3 becomes COM3.
                    param.RS232.Port = string.Format("COM{0}", port);
                    param.RS232.BaudRate = baudRate;

                    if (parity == "EVEN") {
                        param.RS232.Parity = Parity.Even;
                    }
                    else if (parity == "ODD") {
                        param.RS232.Parity = Parity.Odd;
                    }
                    else {
                        param.RS232.Parity = Parity.None;
                    }

                    // Stop bits 1 and 2 map directly, and any other value becomes OnePointFive.
                    // Parity other than EVEN or ODD becomes None.
                    if (stopBits == 1) { param.RS232.StopBits = StopBits.One; }
                    else if (stopBits == 2) { param.RS232.StopBits = StopBits.Two; }
                    else { param.RS232.StopBits = StopBits.OnePointFive; }

                    param.Timeout = timeout;

                    param.ExtData = string.Format("{0},{1},{2},{3}", name, station, accessNo, timeout);
                    deviceName = name;
                }
                else {
                    string portDescription = "", parity = "", name = "";
                    int port = 0, baudRate = 0, stopBits = 0;
                    DeviceHelper.ParseCustomAddress(address, out commTypeDescription, out portDescription, out port, out baudRate, out parity, out stopBits, out name);

                    param.CommType = CommType.GeneralSerial;
                    param.RS232.Port = string.Format("COM{0}", port);
                    param.RS232.BaudRate = baudRate;

                    if (parity == "EVEN") {
                        param.RS232.Parity = Parity.Even;
                    }
                    else if (parity == "ODD") {
                        param.RS232.Parity = Parity.Odd;
                    }
                    else {
                        param.RS232.Parity = Parity.None;
                    }

                    if (stopBits == 1) { param.RS232.StopBits = StopBits.One; }
                    else if (stopBits == 2) { param.RS232.StopBits = StopBits.Two; }
                    else { param.RS232.StopBits = StopBits.OnePointFive; }

                    // Unlike the Modbus serial branch, no timeout is set here, and ExtData holds
                    // the name followed by the setting's user name, user ID and password.
                    param.ExtData = string.Format("{0},{1},{2},{3}", name, setting.UserName, setting.UserID, setting.Password); // only remote addr
                    deviceName = name;
                }
            }
            else if (commTypeDescription == "GPIB") {
                string host = "", name = "";
                int address1 = 0;
                DeviceHelper.ParseCustomAddress(address, out commTypeDescription, out host, out address1, out name);

                param.CommType = CommType.Gpib;
                param.Gpib.Address = address1;
                param.ExtData = string.Format("{0},{1}", name, address1); // only remote addr
                deviceName = name;
            }
            else if (commTypeDescription == "USB") {
                string param1 = "", name = "";
                int port = 0;

                DeviceHelper.ParseUsbAddress(address, out commTypeDescription, out param1, out port, out name);

                param.CommType = CommType.GeneralUsb;
                param.GeneralUsb.Param = param1;
                param.GeneralUsb.Port = port;
                param.ExtData = string.Format("{0},{1},{2},{3}", name, setting.UserName, setting.UserID, setting.Password); // only remote addr
                deviceName = name;
            }
            else {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Device[{0}]'s address[{1}] is wrong in MakeCommParam()", setting.Name, address));
            }

            return param;
        }

        /// <summary>
        /// Copies the descriptive fields and clones each channel with IDs reset to -1 and RefNum 0,
        /// so the copy shares no channel objects with the source. ext is not copied.
        /// </summary>
        static void CopyDeviceInfo(DeviceSetting src, DeviceSetting dst) {
            dst.Type = src.Type;
            dst.ParentID = src.ParentID;
            dst.ParentType = src.ParentType;
            dst.DisplayName = src.DisplayName;
            dst.Name = src.Name;
            dst.CreateTime = src.CreateTime;
            dst.UpdateTime = src.UpdateTime;
            dst.OwnerID = src.OwnerID;
            dst.CheckTime = src.CheckTime;
            dst.ValidTime = src.ValidTime;
            dst.Comment = src.Comment;
            dst.RefID = src.RefID;
            dst.Guid = src.Guid;

            dst.DeviceType = src.DeviceType;
            dst.Address = src.Address;
            dst.UserName = src.UserName;
            dst.UserID = src.UserID;
            dst.Password = src.Password;
            dst.SerialNo = src.SerialNo;
            dst.Status = src.Status;

            dst.Channels = new System.Collections.ObjectModel.ObservableCollection<DeviceChannelSetting>();
            foreach (DeviceChannelSetting item in src.Channels) {
                dst.Channels.Add(new DeviceChannelSetting {
                    Channel = item.Channel.Clone() as ChannelInfo,
                    DevID = -1,
                    ID = -1,
                    RefNum = 0
                });
            }
        }
        /// <summary>
        /// Each ChannelInfo is cloned, so changes to the returned list do not touch the setting.
        /// </summary>
        static List<ChannelInfo> MakeDeviceChannels(DeviceSetting setting) {
            List<ChannelInfo> channels = new List<ChannelInfo>();
            foreach (DeviceChannelSetting item in setting.Channels) {
                channels.Add(item.Channel.Clone() as ChannelInfo);
            }
            return channels;
        }

        /// <summary>
        /// Returns the provider spacing in seconds: the device period in FIFO mode and the
        /// effective interval otherwise. For example, 500,000 µs gives 0.5.
        /// </summary>
        double CalcDataInterval() {
            double dataInterval = 1.0;
            if (fifoMode) {
                dataInterval = deviceInterval / 1000000.0;
            }
            else {
                dataInterval = interval / 1000000.0;
            }
            return dataInterval;
        }
    }
}

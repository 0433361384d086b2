/*
 * Runs a multi-device acquisition pipeline and serves its computed data to readers. Start wraps
 * each device in a DeviceData with its own provider. Each Execute call then polls every device,
 * and once all of them report ready it builds the chain a single time: synchronizer (skipped in
 * fast mode), then resampler, then calculator, whose output becomes dataProvider. Later ticks
 * synchronize, resample and, under the writer lock, calculate, while the query methods read
 * dataProvider under the reader lock. Control methods map a flat tag index or a device name to a
 * device through the test and device settings, and rely on devices and deviceSettings holding the
 * same devices at the same positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Test.Base;
using MelviRix.Data.Engine.Sync;
using MelviRix.Log;
using MelviRix.DriverEx;

namespace MelviRix.Data.Engine
{
    /// <summary>构成演算式数据提供者的数据采集任务。
    /// </summary>
    public class DAQTask : ITask
    {
        /// <summary>获取或设置测试设定。
        /// </summary>
        protected TestSetting testSetting;
        /// <summary>获取或设置设备运行对象列表。
        /// </summary>
        protected List<IDevice> devices;
        /// <summary>获取或设置设备设定列表。
        /// </summary>
        protected List<DeviceSetting> deviceSettings;
        /// <summary>获取或设置设备数据列表。
        /// </summary>
        protected List<DeviceData> deviceDataList;
        /// <summary>获取或设置演算后的数据提供者。
        /// </summary>
        protected IDataProvider dataProvider;
        /// <summary>获取或设置数据同步器。
        /// </summary>
        protected SynchronizerBase synchronizer;
        /// <summary>获取或设置重采样器。
        /// </summary>
        protected DataProviderResampler resampler;
        /// <summary>获取或设置数据演算器。
        /// </summary>
        protected DataProviderCalculator calculator;
        /// <summary>获取或设置运行状态标志。
        /// </summary>
        protected bool running;
        /// <summary>获取或设置快速模式标志。快速模式时不进行数据同步运算。
        /// </summary>
        protected bool fastMode;
        /// <summary>获取或设置每次请求的最大数据个数。
        /// </summary>
        protected int maxDataNumToRequire = 1000;
        /// <summary>获取或设置原始数据已就绪标志。
        /// </summary>
        protected bool deviceDataReady;
        /// <summary>获取或设置保护数据的读写锁。
        /// </summary>
        protected System.Threading.ReaderWriterLock rwLock = new System.Threading.ReaderWriterLock();
        /// <summary>获取或设置读写锁的超时。
        /// </summary>
        private readonly int lockTimeout = 5000;

        /// <summary>初始化DAQTask的新实例。
        /// </summary>
        /// <param name="testSetting">测试设定。</param>
        /// <param name="deviceSettings">设备设定。</param>
        /// <param name="devices">设备运行对象。</param>
        public DAQTask(TestSetting testSetting, List<DeviceSetting> deviceSettings, List<IDevice> devices)
        {
            // Assigns a no-op handler to LogWriter's log-appended hook on the type itself, so
            // constructing any DAQTask replaces whatever handler was set before.
            LogWriter.LogAppendedEvent = log => { };

            this.testSetting = testSetting;
            this.deviceSettings = deviceSettings;
            this.devices = devices;

            this.deviceDataList = new List<DeviceData>();

            // The synchronizer, resampler and calculator are created unconfigured here; they get
            // their providers only in OnDeviceDataReady, once every device has data.
            this.synchronizer = new NearestPointSynchronizer();
            this.resampler = new DataProviderResampler();
            this.calculator = new DataProviderCalculator();

            // 限制原始数据的获取量
            maxDataNumToRequire = DataProviderHelper.CalcMaxDataNum(testSetting.Interval, 30);

            // Fast mode applies only below 1 ms: an interval of 0.0005 turns it on, while 0.001
            // leaves it off.
            fastMode = testSetting.Interval < 0.001;
            // Starting false makes UpdateData keep probing the devices on each tick until all of
            // them are ready.
            deviceDataReady = false;
        }

        /// <summary>启动采集。
        /// </summary>
        /// <returns>是否启动成功。</returns>
        public bool Start()
        {
            // Devices are wrapped in order, so positions in deviceDataList follow devices; the
            // cast requires every entry to be a DeviceRunner, otherwise an InvalidCastException is
            // thrown.
            for (int d = 0; d < this.devices.Count; d++)
            {
                List<ChannelInfo> chList = ((DeviceRunner)this.devices[d]).GetChannels();
                // The device interval is scaled down by 1e6 before the provider is built, so a
                // device reporting 100000 gives 0.1.
                double interval = this.devices[d].GetInterval() / 1.0e6;
                IDataProvider provider = DataProviderHelper.ConstructDataProvider(chList, interval);
                this.deviceDataList.Add(new DeviceData(devices[d], provider));
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to start DAQTask. FastMode:{0}", fastMode));

            this.running = true;
            return true;
        }

        /// <summary>停止采集。
        /// </summary>
        public void Stop()
        {
            // Only the flag is cleared: Execute stops updating, but dataProvider and the device
            // wrappers stay, so queries keep returning the last computed data.
            this.running = false;

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Stop DAQTask."));
        }

        /// <summary>获取运行状态。
        /// </summary>
        /// <returns>运行中的状态</returns>
        public bool IsRunning()
        {
            return this.running;
        }

        /// <summary>执行一次采集处理，运行中时更新数据。
        /// </summary>
        public void Execute()
        {
            // Because polling is gated by running, calls before Start or after Stop do nothing.
            if (this.running)
            {
                this.UpdateData();
            }
        }

        /// <summary>获取数据提供者。
        /// </summary>
        /// <param name="startNo">开始数据No。</param>
        /// <param name="endNo">结束数据No。</param>
        /// <param name="maxDataNum">可留空(-1时为自动)。</param>
        /// <returns>数据提供者。</returns>
        public IDataProvider GetDataProvider(ref long startNo, ref long endNo, int maxDataNum = -1)
        {
            IDataProvider tempProvider = null;
            using (var wrapper = new Test.Base.ReaderLockWrapper(this.rwLock, lockTimeout))
            {
                // Until OnDeviceDataReady has built dataProvider and the helper reports it ready,
                // the result is null and the ref arguments are left as given.
                if (DataProviderHelper.IsDataProviderReady(this.dataProvider))
                {
                    long minNo, maxNo;
                    this.GetDataRange(out minNo, out maxNo);

                    // A value of -1 means starting from the oldest held sample, and any start
                    // before minNo is also pulled up to minNo.
                    if (startNo == -1)
                    {
                        startNo = minNo;
                    }
                    if (startNo < minNo)
                    {
                        startNo = minNo;
                    }

                    // A value of -1 means up to the newest sample; an explicit endNo is not
                    // clamped here and is only rejected by the range check below.
                    if (endNo == -1)
                    {
                        endNo = maxNo;
                    }

                    // The automatic size is derived from the provider interval with a factor of 5
                    // and is capped at 8000 points.
                    if (maxDataNum <= 0)
                    {
                        maxDataNum = DataProviderHelper.CalcMaxDataNum(this.dataProvider.Interval, 5);
                        if (maxDataNum > 8000)
                        {
                            maxDataNum = 8000;
                        }
                    }
                    // An oversized window keeps its end and moves its start forward, so the newest
                    // data wins. For example, a range of 0..20000 with both ends -1 and a limit of
                    // 8000 gives startNo 20000 - 8000 + 1 = 12001.
                    if (endNo - startNo + 1 > maxDataNum)
                    {
                        startNo = endNo - maxDataNum + 1;
                    }

                    // If the adjusted window falls outside the held range or is reversed, nothing
                    // is fetched and null is returned, but startNo and endNo keep their adjusted
                    // values.
                    if ((startNo >= minNo) && (startNo <= maxNo)
                        && (endNo >= minNo) && (endNo <= maxNo)
                        && (endNo >= startNo))
                    {
                        this.dataProvider.GetData(startNo, endNo, out tempProvider);
                        // The ref arguments are overwritten with the range the copy actually
                        // holds, so the caller learns what it received.
                        tempProvider.GetDataRange(out startNo, out endNo);
                    }
                }
            }
            return tempProvider;
        }

        /// <summary>获取原始数据。
        /// </summary>
        /// <param name="startNo">开始数据No。可留空(-1)，使用当前值。</param>
        /// <param name="endNo">结束数据No。可留空(-1)，使用当前值</param>
        /// <param name="dataBuf">数据。</param>
        public void GetRawData(ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            // The reader lock lets several callers read at once, while the writer lock that
            // UpdateData takes around Calculate keeps them out during an update.
            using (var wrapper = new Test.Base.ReaderLockWrapper(this.rwLock, lockTimeout))
            {
                if (DataProviderHelper.IsDataProviderReady(this.dataProvider))
                {
                    // The helper caps the scan count at maxDataNumToRequire, which the constructor
                    // derived with a factor of 30, and it may adjust startNo and endNo through
                    // ref.
                    dataBuf = DataProviderHelper.MakeScanData(this.dataProvider, ref startNo, ref endNo, maxDataNumToRequire);
                }
                else
                {
                    // Before the pipeline is ready the buffer is null and the ref values stay as
                    // given.
                    dataBuf = null;
                }
            }
        }

        /// <summary>获取数据提供者。
        /// </summary>
        /// <returns>数据提供者。</returns>
        public IDataProvider GetDataProvider()
        {
            IDataProvider ret = null;
            using (var wrapper = new Test.Base.ReaderLockWrapper(this.rwLock, lockTimeout))
            {
                // Only a null dataProvider gives a null result. Otherwise a copy with cloned tags
                // is built, and data is added only when OriginNo is non-negative, so a provider
                // with a negative OriginNo yields a copy with tags and no data.
                if (this.dataProvider != null)
                {
                    // 构建数据提供者对象，使用当前数据提供者的tag信息。
                    List<TagInfo> tags;
                    // The copy gets cloned tags, so it shares no tag objects with the live
                    // provider.
                    this.GetTags(out tags);
                    ret = new MemDataProvider(tags, 1000);

                    // 获取当前数据提供者的数据，拷贝至新数据提供者。
                    if (this.dataProvider.OriginNo >= 0)
                    {
                        ret.AppendData(this.dataProvider);
                    }
                }
            }
            return ret;
        }

        /// <summary>获取测量点信息。
        /// </summary>
        /// <param name="tags">标记信息。</param>
        /// <returns>如果成功返回 true,否则为false。</returns>
        public bool GetTags(out List<TagInfo> tags)
        {
            bool ret = false;
            using (var wrapper = new Test.Base.ReaderLockWrapper(this.rwLock, lockTimeout))
            {
                // tags receives a new list before the null check, so callers get an empty list
                // rather than null when nothing is built yet.
                tags = new List<TagInfo>();
                if (this.dataProvider != null)
                {
                    // 克隆数据提供者的tag信息
                    foreach (TagInfo tag in this.dataProvider.Tags)
                    {
                        // Each tag is cloned, so callers can change their list without touching
                        // dataProvider's own tags.
                        tags.Add((TagInfo)tag.Clone());
                    }
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>获取数据范围.。
        /// </summary>
        /// <param name="startNo">开始数据No。</param>
        /// <param name="endNo">结束数据No。</param>
        public void GetDataRange(out long startNo, out long endNo)
        {
            using (var wrapper = new Test.Base.ReaderLockWrapper(this.rwLock, lockTimeout))
            {
                // A result of -1 for both ends signals that no data range exists yet.
                startNo = -1L;
                endNo = -1L;
                if (DataProviderHelper.IsDataProviderReady(this.dataProvider))
                {
                    this.dataProvider.GetDataRange(out startNo, out endNo);
                }
            }
        }

        /// <summary>获取通道的警报保持状态。
        /// </summary>
        /// <returns>是否处于保持状态。</returns>
        public bool GetAlarmHold()
        {
            bool ret = false;
            using (var wrapper = new Test.Base.ReaderLockWrapper(this.rwLock, lockTimeout))
            {
                if (DataProviderHelper.IsDataProviderReady(this.dataProvider))
                {
                    // The loop stops at the first channel found in hold; the result is false when
                    // no channel is held or the pipeline is not ready.
                    for (int i = 0; i < this.dataProvider.TagNum; i++)
                    {
                        if (this.dataProvider.GetChannel(i).GetAlarmHold())
                        {
                            ret = true;
                            break;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>取消通道的警报。
        /// </summary>
        public void AckAlarm()
        {
            // A writer lock is taken because acknowledging changes channel state that GetAlarmHold
            // reads under the reader lock.
            using (var wrapper = new Test.Base.WriterLockWrapper(this.rwLock, lockTimeout))
            {
                if (DataProviderHelper.IsDataProviderReady(this.dataProvider))
                {
                    for (int i = 0; i < this.dataProvider.TagNum; i++)
                    {
                        this.dataProvider.GetChannel(i).AckAlarm();
                    }
                }
            }
        }

        /// <summary>获取设备数。
        /// </summary>
        /// <returns>设备数。</returns>
        public int GetDeviceNum()
        {
            return this.devices.Count;
        }

        /// <summary>获取设备。
        /// </summary>
        /// <param name="index">索引号。</param>
        /// <returns>索引所对应的设备。</returns>
        public IDevice GetDevice(int index)
        {
            IDevice ret = null;
            // An out-of-range index yields null instead of throwing.
            if (0 <= index && index < this.devices.Count)
            {
                ret = devices[index];
            }
            return ret;
        }


        // ----------------------------------------------------------------
        #region 控制
        /// <summary>输出指示值。
        /// </summary>
        /// <param name="tagIndex">索引号。</param>
        /// <param name="value">输出值。</param>
        /// <returns>如果成功返回 true,否则为false。</returns>
        public bool WriteData(int tagIndex, double value)
        {
            long devID = -1;
            int chIndex = -1;
            // The flat tag index is resolved to a device ID and channel number through the test
            // setting; a channel number of 0 is accepted here.
            if (this.FindChannel(this.testSetting, tagIndex, out devID, out chIndex) && devID >= 0 && chIndex >= 0)
            {
                DeviceSetting deviceSetting = this.deviceSettings
                    .Where(d => d.ID == devID).FirstOrDefault();
                if (deviceSetting != null)
                {
                    // The device is taken from devices at the position of the first setting with
                    // that ID, which assumes both lists order the devices the same way.
                    int devIndex = this.deviceSettings.IndexOf(deviceSetting);
                    IDevice device = this.devices[devIndex];
                    if (device != null)
                    {
                        // The device's WriteData takes a map of channel number to value; here the
                        // map holds just this one channel.
                        Dictionary<int, double> values = new Dictionary<int, double>();
                        values.Add(chIndex, value);
                        device.WriteData(values);
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            string.Format("Can not find IDevice in DAQTask.WriteData({0},{1})", tagIndex, value));
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        string.Format("Can not find DeviceSetting in DAQTask.WriteData({0},{1})", tagIndex, value));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Can not find channel in DAQTask.WriteData({0},{1})", tagIndex, value));
            }
            // The result is true on every path, so lookup failures show up only in the log.
            return true;
        }

        /// <summary>对设备直接执行控制命令。
        /// </summary>
        /// <param name="tagIndex">索引号。</param>
        /// <param name="command">命令。</param>
        /// <param name="recvMessage">接收到的消息。</param>
        /// <returns>如果成功返回 true,否则为false。</returns>
        public bool ExecuteOnDevice(int tagIndex, string command, out string recvMessage)
        {
            recvMessage = "";
            long devID = -1;
            int chIndex = -1;
            // Here the channel number must be above zero and devID non-negative; otherwise the
            // call returns false with a log entry and recvMessage stays empty.
            bool ret = this.FindChannel(this.testSetting, tagIndex, out devID, out chIndex) && devID >= 0 && chIndex > 0;
            if (ret)
            {
                DeviceSetting deviceSetting = this.deviceSettings
                    .Where(d => d.ID == devID).FirstOrDefault();
                // The device is located by the name of the first setting with this ID; when no
                // setting matches, null is passed on and the name overload does its own lookup and
                // logging.
                ret = this.ExecuteOnDevice(deviceSetting?.Name, command, out recvMessage);
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Can not find channel in DAQTask.ExecuteOnDevice({0},{1})", tagIndex, command));
            }
            return ret;
        }

        /// <summary>对设备直接执行控制命令。
        /// </summary>
        /// <param name="devName">设备名称。</param>
        /// <param name="command">命令。</param>
        /// <param name="recvMessage">接收到的消息。</param>
        /// <returns>如果成功返回 true,否则为false。</returns>
        public bool ExecuteOnDevice(string devName, string command, out string recvMessage)
        {
            // recvMessage is set before any lookup, so it is an empty string rather than
            // unassigned on each lookup failure.
            recvMessage = "";
            bool ret = false;
            // The first setting whose Name equals devName is used, and its position selects the
            // entry in devices.
            DeviceSetting deviceSetting = this.deviceSettings
                    .Where(d => d.Name == devName).FirstOrDefault();
            if (deviceSetting != null)
            {
                int devIndex = this.deviceSettings.IndexOf(deviceSetting);
                IDevice device = this.devices[devIndex];
                if (device != null)
                {
                    ret = device.ExecuteOnDevice(command, out recvMessage);
                }
                else
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        string.Format("Can not find IDevice in DAQTask.ExecuteOnDevice({0},{1})", devName, command));
                }
            }
            else
            {
                ret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Can not find DeviceSetting in DAQTask.ExecuteOnDevice({0},{1})", devName, command));
            }
            return ret;
        }

        /// <summary>对设备直接执行控制命令。
        /// </summary>
        /// <param name="tagIndex">索引号。</param>
        /// <param name="command">命令。</param>
        /// <returns>如果成功返回 true,否则为false。</returns>
        public bool ExecuteOnDeviceEx(int tagIndex, DevExecuteInfo command)
        {
            long devID = -1;
            int chIndex = -1;
            // The same rule applies as in the string-command overload: devID must be non-negative
            // and the channel number above zero.
            bool ret = this.FindChannel(this.testSetting, tagIndex, out devID, out chIndex) && devID >= 0 && chIndex > 0;
            if (ret)
            {
                DeviceSetting deviceSetting = this.deviceSettings
                    .Where(d => d.ID == devID).FirstOrDefault();
                // This delegates by name and passes null when no setting has the ID.
                ret = this.ExecuteOnDeviceEx(deviceSetting?.Name, command);
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        string.Format("Can not find channel in DAQTask.ExecuteOnDeviceEx({0},{1})", tagIndex, command));
            }
            return ret;
        }


        /// <summary>对设备直接执行控制命令。
        /// </summary>
        /// <param name="devName">设备名称。</param>
        /// <param name="command">命令。</param>
        /// <returns>如果成功返回 true,否则为false。</returns>
        public bool ExecuteOnDeviceEx(string devName, DevExecuteInfo command)
        {
            bool ret = false;
            DeviceSetting deviceSetting = this.deviceSettings
                    .Where(d => d.Name == devName).FirstOrDefault();
            if (deviceSetting != null)
            {
                int devIndex = this.deviceSettings.IndexOf(deviceSetting);
                IDevice device = this.devices[devIndex];
                if (device != null)
                {
                    ret = device.ExecuteOnDeviceEx(command);
                }
                else
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        string.Format("Can not find IDevice in DAQTask.ExecuteOnDeviceEx({0},{1})", devName, command));
                }
            }
            else
            {
                ret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Can not find DeviceSetting in DAQTask.ExecuteOnDeviceEx({0},{1})", devName, command));
            }
            return ret;
        }

        /// <summary>获取设备的类型
        /// </summary>
        /// <param name="devName">设备名称。</param>
        /// <param name="devFuncInterface">设备能力接口名称。</param>
        /// <returns>如果含有该接口返回 true,否则为false。</returns>
        public bool CheckDeviceFunctionType(string devName, string devFuncInterface)
        {
            bool ret = false;
            // It uses the same name lookup and positional device match as ExecuteOnDevice; any
            // lookup failure returns false with a log entry.
            DeviceSetting deviceSetting = this.deviceSettings
                .Where(d => d.Name == devName).FirstOrDefault();
            if (deviceSetting != null)
            {
                int devIndex = this.deviceSettings.IndexOf(deviceSetting);
                IDevice device = this.devices[devIndex];
                if (device != null)
                {
                    ret = device.CheckDeviceFunctionType(devFuncInterface);
                }
                else
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        string.Format("Can not find IDevice in DAQTask.CheckDeviceFunctionType({0},{1})", devName, devFuncInterface));
                }
            }
            else
            {
                ret = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Can not find DeviceSetting in DAQTask.CheckDeviceFunctionType({0},{1})", devName, devFuncInterface));
            }
            return ret;
        }


        /// <summary>获取设备类型，取得设备名称。
        /// </summary>
        /// <param name="devFuncInterface">设备能力接口名称。</param>
        /// <param name="devNames">设备名称。</param>
        public void GetFunctionTypeDevices(string devFuncInterface, out List<string> devNames)
        {
            devNames = new List<string>();
            // deviceSettings is walked by index and devices is read at the same index, so devices
            // needs at least as many entries or indexing throws; null devices are skipped.
            for (int i = 0; i < this.deviceSettings.Count; i++)
            {
                IDevice device = this.devices[i];
                if (device != null && device.CheckDeviceFunctionType(devFuncInterface))
                {
                    devNames.Add(this.deviceSettings[i].Name);
                }
            }
        }
        #endregion
        // ----------------------------------------------------------------

        // ----------------------------------------------------------------
        #region 私有函数
        /// <summary>更新原始数据并进行滤波、同步、插值、线性化及演算处理.
        /// </summary>
        /// <returns>是否成功</returns>
        public virtual bool UpdateData()
        {
            // Every device wrapper is polled first on each tick, whether or not the pipeline has
            // been built yet.
            for (int i = 0; i < this.deviceDataList.Count; i++)
            {
                this.deviceDataList[i].OnExecute(0);
            }

            // deviceDataReady works as a one-way latch: once all devices are ready,
            // OnDeviceDataReady runs once and this check is skipped from then on.
            if (!this.deviceDataReady)
            {
                this.deviceDataReady = this.IsDeviceDataProviderReady();
                if (this.deviceDataReady)
                {
                    this.OnDeviceDataReady();
                }
            }

            // Any() keeps an empty device list from running the pipeline, because
            // IsDeviceDataProviderReady reports true for an empty list.
            if (this.deviceDataReady && this.deviceDataList.Any())
            {
                // 数据同步
                if (!this.fastMode)
                {
                    // Fast mode skips synchronization, because the resampler was set up directly
                    // on the first device's provider.
                    this.synchronizer.Synchronize();
                }

                // 重采样
                this.resampler.Resample();

                // Only the calculation step, whose output provider is dataProvider, runs under the
                // writer lock, so readers never see it mid-update; synchronization and resampling
                // run without the lock.
                using (var wrapper = new Test.Base.WriterLockWrapper(this.rwLock, lockTimeout))
                {
                    // 数据演算、线性化
                    this.calculator.Calculate();
                }
            }

            return true;
        }

        /// <summary>设备接数据完成后，自动初始化后续任务
        /// </summary>
        protected virtual void OnDeviceDataReady()
        {
            //准备重采样器和演算器
            List<IDataProvider> providers = new List<IDataProvider>();
            // Providers are gathered in deviceDataList order, which also becomes the order of
            // their blocks in each synchronized scan.
            this.deviceDataList.ForEach(d =>
                {
                    providers.Add(d.GetDataProvider());
                });

            // The current base time is passed through CalcIntegralTime with the test interval
            // before it becomes the synchronizer's first sync time.
            DateTime currTime = DataProviderHelper.CalcIntegralTime(BaseTime.GetCurrTime(), this.testSetting.Interval);

            IDataProvider syncProvider = null;
            if (!this.fastMode)
            {
                // syncProvider stays null in fast mode, so the resampler source chosen below must
                // match the mode.
                syncProvider = this.synchronizer.Setup(currTime, this.testSetting.Interval, providers);
            }

            // 检查通道
            List<int> chIndexList = null;
            List<string> chNames = null;
            List<string> tagNos = null;

            // The channel index, name and tag number lists come from the test setting's
            // measurement tags and are handed to the resampler as arrays.
            DAQTask.MakeChannelIndexes(this.testSetting, this.deviceSettings, out chIndexList, out chNames, out tagNos);

            //　准备演算数据提供者
            IDataProvider resampleProvider = null;
            // In fast mode only providers[0] feeds the resampler, so data from any further device
            // does not reach dataProvider.
            if (!this.fastMode)
            {
                resampleProvider = this.resampler.Setup(syncProvider, chIndexList.ToArray(), chNames.ToArray(), tagNos.ToArray());
            }
            else
            {
                // 如果时快速模式 直接使用设备源数据
                resampleProvider = this.resampler.Setup(providers[0], chIndexList.ToArray(), chNames.ToArray(), tagNos.ToArray());
            }

            // 准备演算以及线性化
            this.dataProvider = this.calculator.Setup(resampleProvider, this.testSetting);

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "OnDeviceDataReady");
        }


        /// <summary>查找索引编号所对应的通道。
        /// </summary>
        /// <param name="setting">测试设定。</param>
        /// <param name="tagIndex">索引号。</param>
        /// <param name="devID">设备ID。</param>
        /// <param name="chNo">通道号。</param>
        /// <returns>如果成功返回 true,否则为false。</returns>
        private bool FindChannel(TestSetting setting, int tagIndex, out long devID, out int chNo)
        {
            // tagIndex counts channels across all groups in order. For example, groups with 3 and
            // 2 channels map tagIndex 4 to the second channel of the second group; devID and chNo
            // stay -1 when the index is past the end.
            bool ret = false;
            devID = -1;
            chNo = -1;

            int idx = 0;

            DeviceChannelSetting chSetting = null;
            // Both loop conditions end the scan as soon as chSetting has been set.
            for (int i = 0; i < setting.Groups.Count && chSetting == null; i++)
            {
                for (int j = 0; j < setting.Groups[i].Channels.Count && chSetting == null; j++)
                {
                    if (idx == tagIndex)
                    {
                        TestChannelSetting ch = setting.Groups[i].Channels[j];
                        DeviceChannelSetting setter = null;
                        // A channel with a Terminal resolves to the terminal's channel setting,
                        // otherwise to its own Channel.
                        if (ch.Terminal != null)//中继器
                        {
                            setter = ch.Terminal.Channel;
                        }
                        else
                        {
                            setter = ch.Channel;
                        }

                        chSetting = setter;
                        devID = chSetting.DevID;
                        chNo = chSetting.Channel.no;
                        ret = true;
                    }
                    idx++;
                }
            }
            return ret;
        }

        /// <summary>查找通道。
        /// </summary>
        /// <param name="setting">测试设定。</param>
        /// <param name="id">通道ID。</param>
        /// <returns>如果成功返回 channel,否则为null。</returns>
        private static DeviceChannelSetting FindChannel(TestSetting setting, long id)
        {
            // This searches the same flattened channel order with the same Terminal substitution
            // and returns the first resolved setting whose ID equals id, or null.
            DeviceChannelSetting ret = null;
            for (int i = 0; i < setting.Groups.Count && ret == null; i++)
            {
                for (int j = 0; j < setting.Groups[i].Channels.Count && ret == null; j++)
                {
                    TestChannelSetting ch = setting.Groups[i].Channels[j];
                    DeviceChannelSetting setter = null;
                    if (ch.Terminal != null)//中继器
                    {
                        setter = ch.Terminal.Channel;
                    }
                    else
                    {
                        setter = ch.Channel;
                    }

                    if (setter.ID == id)
                    {
                        ret = setter;
                    }
                }
            }
            return ret;
        }

        /// <summary>创建期望的通道索引号列表。
        /// </summary>
        /// <param name="setting">测试设定。</param>
        /// <param name="dev">设备运行对象。</param>
        /// <param name="chEnableList">指定的通道索引号列表。</param>
        private static void MakeChannelFilter(TestSetting setting, IDevice dev,
            out List<bool> chEnableList)
        {
            // It builds one flag per device channel, in the device's own channel order, set to
            // true when the test setting contains a channel with that ID.
            chEnableList = new List<bool>();
            foreach (DeviceChannelSetting chSetting in dev.GetSetting().Channels)
            {
                DeviceChannelSetting findChSetting = FindChannel(setting, chSetting.ID);
                chEnableList.Add(findChSetting != null);
            }
        }

        /// <summary>创建期望的测量通道列表。
        /// </summary>
        /// <param name="setting">测试设定。</param>
        /// <param name="devSettings">设备列表。</param>
        /// <param name="chIndexList">指定的测量通道列表。</param>
        /// <param name="chNames">通道名称列表。</param>
        /// <param name="tagNos">Tag编号列表。</param>
        private static void MakeChannelIndexes(TestSetting setting, List<DeviceSetting> devSettings,
            out List<int> chIndexList, out List<string> chNames, out List<string> tagNos)
        {
            chIndexList = new List<int>();
            chNames = new List<string>();
            tagNos = new List<string>();

            // chIndexList ends up as whatever MakeMeasTagInfos assigns; when that call returns
            // null tags, chNames and tagNos stay the empty lists created above.
            List<TagInfo> tags = setting.MakeMeasTagInfos(devSettings, out chIndexList);
            if (tags != null)
            {
                // Names come from tagComment and numbers from tagNo, both in tag order, so the two
                // lists line up by position.
                chNames = tags.Select(t => t.tagComment).ToList();
                tagNos = tags.Select(t => t.tagNo).ToList();
            }
        }

        /// <summary>验证所有设备数据已就绪
        /// </summary>
        /// <returns>所有设备数据已就绪时返回 true,否则为false。</returns>
        protected bool IsDeviceDataProviderReady()
        {
            // The check starts true and stops at the first device that is not ready, so an empty
            // deviceDataList counts as ready.
            bool ret = true;
            for (int i = 0; i < this.deviceDataList.Count && ret; i++)
            {
                ret = this.deviceDataList[i].IsDeviceDataReady();
            }
            return ret;
        }
        #endregion
    }
}

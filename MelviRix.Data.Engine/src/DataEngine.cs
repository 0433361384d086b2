/*
 * Keeps a shared clock and derives two kinds of in-memory data providers from a source provider,
 * and runs the engine that owns devices and tasks. BaseTime anchors the wall-clock time once and
 * then advances it by stopwatch milliseconds times a correction factor. DataProviderCalculator and
 * DataProviderResampler work the same way: Setup builds a MemDataProvider with adjusted tag info,
 * and each later Calculate or Resample call copies the scans from the last processed number up to
 * the source's NextNo. DAQTaskNoResampler polls its devices and aligns their providers to an
 * interval-aligned start taken from BaseTime. DataEngine keeps tasks in a dictionary keyed by the
 * test setting ID, guarded by a reader-writer lock, and forwards each per-task call to the task it
 * finds, returning defaults when there is none.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Data.EngineEx;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Driver;
using MelviRix.Test.Base;
using System.Linq;
using MelviRix.DriverEx;

namespace MelviRix.Data.Engine
{
    /// <summary>
    /// Static clock whose current time is originTime plus (stopwatch ms since originTick) times
    /// modulus; originTime equal to DateTime.MinValue is the "not running" state checked by
    /// IsRunning.
    /// </summary>
    public static class BaseTime
    {
        // ==================== Fields ====================
        static DateTime originTime = DateTime.MinValue;
        /// <summary>
        /// Stopwatch reading, in milliseconds, taken when originTime was captured; CalcTime
        /// measures elapsed time from here.
        /// </summary>
        static long originTick = 0;
        /// <summary>
        /// Rate factor applied to elapsed milliseconds: 1 after Initialize or Reset, 0 after
        /// Finialize, or the value passed to SetCorrectionModulus.
        /// </summary>
        static double modulus = 0;
        /// <summary>
        /// Finialize stops but does not reset this stopwatch, so a later Initialize resumes from
        /// its old elapsed value; offsets still come out right because CalcTime only uses
        /// differences from originTick.
        /// </summary>
        static System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Guards every field; C# locks are re-entrant, which lets SetCorrectionModulus and
        /// GetCurrTime call GetTickCount while already holding it.
        /// </summary>
        static object lockObject = new object();

        public static void Initialize()
        {
            lock (lockObject)
            {
                // Only the first call after start-up or Finialize takes effect; repeated calls
                // keep the existing anchor.
                if (originTime == DateTime.MinValue)
                {
                    originTime = GetRTCTime();
                    // Read before sw.Start, so the anchor tick is the stopwatch value at the
                    // moment the clock starts counting.
                    originTick = GetTickCount();
                    modulus = 1;
                    sw.Start();
                }
            }
        }

        /// <summary>
        /// Clears the anchor so IsRunning turns false and GetCurrTime returns DateTime.MinValue
        /// until Initialize is called again.
        /// </summary>
        public static void Finialize()
        {
            lock (lockObject)
            {
                originTime = DateTime.MinValue;
                originTick = 0;
                modulus = 0;
                sw.Stop();
            }
        }

        /// <summary>
        /// Local wall-clock time, used only as the anchor by Initialize and Reset.
        /// </summary>
        public static DateTime GetRTCTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Milliseconds counted by the private stopwatch, not the operating system's tick count.
        /// </summary>
        public static long GetTickCount()
        {
            long ret = 0;
            lock (lockObject)
            {
                ret = sw.ElapsedMilliseconds;
            }
            return ret;
        }

        /// <summary>
        /// Re-anchors at the current corrected time before switching factors, so time stays
        /// continuous. Example: origin 10:00:00, originTick 0, modulus 1; at tick 60000 the call
        /// sets origin 10:01:00 and originTick 60000, and with modulus 1.001 tick 61000 then gives
        /// 10:01:00 plus 1001 ms. Returns false and changes nothing when not running.
        /// </summary>
        public static bool SetCorrectionModulus(double modulus)
        {
            bool ret = false;

            lock (lockObject)
            {
                if (IsRunning())
                {
                    // Must run before originTick and modulus change, because GetCurrTime computes
                    // with the old anchor and factor.
                    originTime = GetCurrTime();
                    originTick = GetTickCount();
                    BaseTime.modulus = modulus;
                    ret = true;
                }

                // log
                LogWriter.Instance.WriteToLog(EventLogEntryType.Trace, string.Format("BaseTime.SetCorrectionModulus, modulus:{0}, running:{1}, ret:{2}", modulus, IsRunning(), ret));
            }
            return ret;
        }

        /// <summary>
        /// Returns DateTime.MinValue when the clock is not running.
        /// </summary>
        public static DateTime GetCurrTime()
        {
            DateTime ret = DateTime.MinValue;
            lock (lockObject)
            {
                if (IsRunning())
                {
                    ret = CalcTime(GetTickCount());
                }
            }
            return ret;
        }

        /// <summary>
        /// Drops any correction and re-anchors to the wall clock, but only while running; sw.Start
        /// has no effect on a stopwatch that is already running.
        /// </summary>
        public static bool Reset()
        {
            bool ret = false;
            lock (lockObject)
            {
                if (IsRunning())
                {
                    originTime = GetRTCTime();
                    originTick = GetTickCount();
                    modulus = 1;
                    sw.Start();
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Floor of x + 0.5 rounds half up. Example: modulus 1.0005 and 1000 elapsed ms give
        /// 1000.5, and Floor(1001.0) is 1001 ms.
        /// </summary>
        private static DateTime CalcTime(long ticks)
        {
            long offset = (long)(System.Math.Floor(modulus * (ticks - originTick) + 0.5));
            return originTime.AddMilliseconds(offset);
        }

        private static bool IsRunning()
        {
            return (originTime != DateTime.MinValue);
        }

    }

    /// <summary>
    /// Builds a provider in which channels with scaling, a LoAL/HiAL alarm or a changed decimal
    /// point hold recalculated float values with alarm status, while other channels are copied byte
    /// for byte.
    /// </summary>
    public class DataProviderCalculator
    {
        // ==================== Field ====================
        protected long dataNo = -1;
        protected IDataProvider srcProvider = null;
        protected IDataProvider dstProvider = null;
        /// <summary>
        /// One destination scan, reused and overwritten for every data number before AppendData.
        /// </summary>
        protected byte[] dstDataScan = null;
        /// <summary>
        /// testChList, devChList and calcChList are parallel lists indexed by tag position and
        /// filled by SetupCh.
        /// </summary>
        protected List<TestChannelSetting> testChList = null;
        protected List<DeviceChannelSetting> devChList = null;
        protected List<bool> calcChList = null; // true if scaling or channel error is defined

        // ==================== Constructor & Destructor ====================
        public DataProviderCalculator()
        {
        }

        // ==================== Public Method ====================
        public IDataProvider Setup(IDataProvider provider, TestSetting setting)
        {
            srcProvider = provider;
            
            testChList = new List<TestChannelSetting>();
            devChList = new List<DeviceChannelSetting>();
            calcChList = new List<bool>();

            dataNo = provider.OriginNo;

            List<TagInfo> taginfos = new List<TagInfo>();
            for (int i = 0; i < provider.Tags.Count; i++)
            {
                // SetupCh appends only when a channel setting exists for tag i; the devChList[i]
                // lookup below relies on every tag having one, so that list positions equal tag
                // indices.
                SetupCh(setting, i, provider);

                TagInfo info = provider.Tags[i].Clone() as TagInfo;

                // The decimal point, unit and alarm settings of the output tag come from the
                // device channel setting, not from the source tag.
                ChannelInfo newInfo = devChList[i].Channel;
                info.decimalPoint = (Int16)newInfo.decimalPoint;
                info.channelInfo.decimalPoint = (Int16)newInfo.decimalPoint;
                info.channelInfo.unit = newInfo.unit;

                // Bounded by the cloned tag's alarm array, so newInfo's alarmTypes and alarmValues
                // must be at least that long.
                for (int a = 0; a < info.channelInfo.alarmTypes.Length; a++)
                {
                    info.channelInfo.alarmTypes[a] = newInfo.alarmTypes[a];
                    info.channelInfo.alarmValues[a] = newInfo.alarmValues[a];
                }

                // Calculated channels are stored as float/real, so scaled fractional values
                // survive; MakeScanData then encodes them as FLOAT.
                if (calcChList[i])
                {
                    info.dataType = (int)DataType.FLOAT;
                    info.channelInfo.type = (int)ChannelType.REAL;
                }

                taginfos.Add(info);
            }

            // The destination keeps the source's origin number, origin time and interval, so data
            // numbers line up between the two; its capacity comes from CalcMaxDataNum(interval,
            // 30).
            dstProvider = new MemDataProvider(taginfos, provider.OriginNo, provider.OriginTime, provider.Interval, DataProviderHelper.CalcMaxDataNum(provider.Interval, 30), true, false);

            // Sized from the destination layout, which can differ from the source where a
            // channel's type changed.
            dstDataScan = new byte[dstProvider.GetScanSize()];

            return dstProvider;
        }

        /// <summary>
        /// Setup must run first. Processes data numbers from the saved position up to, but not
        /// including, the source's NextNo, so repeated calls only append new scans.
        /// </summary>
        public void Calculate()
        {
            for (long dataNo = this.dataNo; dataNo < srcProvider.NextNo; dataNo++)
            {
                int srcPos = 0;
                int dstPos = 0;
                byte[] srcDataScan = srcProvider.GetScanData(dataNo);

                // Channels sit back to back in a scan, so srcPos and dstPos advance separately by
                // each side's own channel size.
                for (int ch = 0; ch < srcProvider.TagNum; ch++)
                {
                    int srcScanSize = srcProvider.GetChannel(ch).GetScanSize();
                    int dstScanSize = dstProvider.GetChannel(ch).GetScanSize();

                    if (calcChList[ch])
                    {
                        // expand the data
                        double dvalue = 0;
                        UInt16 status = 0;
                        // Decoded value and status of this channel.
                        srcProvider.GetData(ch, dataNo, out dvalue, out status);

                        CalcScaling(ch, ref dvalue, ref status);

                        // Encoded with the destination tag's data type, which Setup set to FLOAT
                        // for calculated channels.
                        byte[] dstScanData = MakeScanData(dstProvider.Tags[ch].dataType, dstScanSize, dvalue, status);
                        Array.Copy(dstScanData, 0, dstDataScan, dstPos, dstScanSize);
                    }
                    else
                    {
                        // Raw source bytes are copied unchanged for channels that are not
                        // calculated.
                        Array.Copy(srcDataScan, srcPos, dstDataScan, dstPos, srcScanSize);
                    }

                    dstPos += dstScanSize;
                    srcPos += srcScanSize;
                }

                dstProvider.AppendData(dataNo, dstDataScan);
            }
            this.dataNo = srcProvider.NextNo;
        }

        // ==================== Private Method ====================
        private void SetupCh(TestSetting setting, int tagIndex, IDataProvider provider)
        {
            // Maps the flat tag index to a test channel; when none matches, nothing is appended
            // for this tag.
            TestChannelSetting tch = GetChannelSetting(setting, tagIndex);
            if (tch != null)
            {
                DeviceChannelSetting dch = null;
                // A terminal's channel setting takes precedence over the test channel's own.
                if (tch.Terminal != null)
                {
                    dch = tch.Terminal.Channel;
                }
                else
                {
                    dch = tch.Channel;
                }

                testChList.Add(tch);
                devChList.Add(dch);

                bool alarm = false;
                // Stops at the first LoAL or HiAL slot; other alarm types do not force
                // calculation.
                for (int i = 0; i < dch.Channel.alarmTypes.Length && !alarm; i++)
                {
                    alarm = dch.Channel.alarmTypes[i] == (Int16)AlarmType.LoAL || dch.Channel.alarmTypes[i] == (Int16)AlarmType.HiAL;
                }

                // A decimal point that differs from the source tag also marks the channel as
                // calculated, so it is rewritten as a float value.
                bool diffDP = dch.Channel.decimalPoint != provider.Tags[tagIndex].channelInfo.decimalPoint;

                bool isCalc = tch.Scaling || alarm || diffDP;
                calcChList.Add(isCalc);
            }
        }

        /// <summary>
        /// Does nothing for an index outside the lists. Otherwise, when the status high byte is
        /// zero, applies value*A+B if scaling is on, then tests LoAL/HiAL limits against the scaled
        /// value.
        /// </summary>
        private void CalcScaling(int tagIndex, ref double value, ref UInt16 status)
        {
            if (0 <= tagIndex && tagIndex < testChList.Count && tagIndex < devChList.Count)
            {
                TestChannelSetting tch = testChList[tagIndex];
                DeviceChannelSetting dch = devChList[tagIndex];

                // Bit i of the new status is set when alarm slot i trips. For example, a HiAL in
                // slot 2 with a value at or above its limit gives status 0x04.
                byte valiStatus = (byte)(status >> 8);
                byte chAlarm = (byte)0x00;

                // A nonzero high byte leaves both the value and the status exactly as read.
                if (valiStatus == 0)
                {
                    if (tch.Scaling)
                    {
                        // Example: A = 2, B = 1 and a raw 3.5 give 8.0.
                        value = value * tch.A + tch.B;
                    }

                    for (int i = 0; i < dch.Channel.alarmTypes.Length && i < dch.Channel.alarmValues.Length; i++)
                    {
                        if (dch.Channel.alarmTypes[i] == (Int16)AlarmType.LoAL)
                        {
                            // LoAL trips at or below its limit, for example a limit of 10 with a
                            // value of 10 sets the bit; HiAL trips at or above its limit.
                            if (value <= dch.Channel.alarmValues[i])
                            {
                                chAlarm |= (byte)((byte)0x01 << i);
                            }
                        }
                        else if (dch.Channel.alarmTypes[i] == (Int16)AlarmType.HiAL)
                        {
                            if (value >= dch.Channel.alarmValues[i])
                            {
                                chAlarm |= (byte)((byte)0x01 << i);
                            }
                        }
                    }

                    // The whole status is replaced: the low byte holds the alarm mask and the high
                    // byte is zero.
                    status = chAlarm;
                }
            }
        }

        /// <summary>
        /// Layout: 2 status bytes from BitConverter, in machine byte order, then the value encoded
        /// by its allocation type; unused bytes stay zero. dataSize must cover both parts, or
        /// Array.Copy throws. An unmatched type leaves the value bytes zero.
        /// </summary>
        private static byte[] MakeScanData(int dataType, int dataSize, double dvalue, UInt16 status)
        {
            byte[] ret = new byte[dataSize];

            DataType allocType = DataTypeHelper.GetAllocDataType((DataType)dataType);

            int scanPos = 0;

            byte[] tmpStatus = BitConverter.GetBytes(status);
            int sizeStatus = sizeof(UInt16);
            Array.Copy(tmpStatus, ret, sizeStatus);
            scanPos += sizeStatus;

            if (allocType == DataType.BIT)
            {
                // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes
                // 4; the same applies to the integer branches below.
                ret[scanPos] = (byte)(System.Math.Round(dvalue));
            }
            else if (allocType == DataType.SHORT)
            {
                byte[] tmp = BitConverter.GetBytes((Int16)(System.Math.Round(dvalue)));
                Array.Copy(tmp, 0, ret, scanPos, tmp.Length);
            }
            else if (allocType == DataType.USHORT)
            {
                byte[] tmp = BitConverter.GetBytes((UInt16)(System.Math.Round(dvalue)));
                Array.Copy(tmp, 0, ret, scanPos, tmp.Length);
            }
            else if (allocType == DataType.INT)
            {
                byte[] tmp = BitConverter.GetBytes((int)(System.Math.Round(dvalue)));
                Array.Copy(tmp, 0, ret, scanPos, tmp.Length);
            }
            else if (allocType == DataType.UINT)
            {
                byte[] tmp = BitConverter.GetBytes((UInt32)(System.Math.Round(dvalue)));
                Array.Copy(tmp, 0, ret, scanPos, tmp.Length);
            }
            else if (allocType == DataType.FLOAT)
            {
                // The cast to float keeps only about 7 significant digits.
                byte[] tmp = BitConverter.GetBytes((float)dvalue);
                Array.Copy(tmp, 0, ret, scanPos, tmp.Length);
            }
            else if (allocType == DataType.DOUBLE)
            {
                byte[] tmp = BitConverter.GetBytes(dvalue);
                Array.Copy(tmp, 0, ret, scanPos, tmp.Length);
            }

            return ret;
        }

        /// <summary>
        /// Counts channels group by group in order. Example: groups of 3 and 2 channels with
        /// tagIndex 4 give the second channel of the second group; an index past the total returns
        /// null.
        /// </summary>
        private static TestChannelSetting GetChannelSetting(TestSetting setting, int tagIndex)
        {
            int index = 0;
            TestChannelSetting tch = null;
            for (int ig = 0; ig < setting.Groups.Count && tch == null; ig++)
            {
                TestGroupSetting groupSetting = setting.Groups[ig];
                for (int ic = 0; ic < groupSetting.Channels.Count && tch == null; ic++)
                {
                    if (index == tagIndex)
                    {
                        tch = groupSetting.Channels[ic];
                    }
                    index++;
                }
            }
            return tch;
        }
    }

    /// <summary>
    /// Builds a provider holding a chosen subset of source channels, in the given order, by copying
    /// raw scan bytes without conversion.
    /// </summary>
    public class DataProviderResampler
    {
        // ==================== Field ====================
        protected long dataNo = -1;
        protected IDataProvider srcProvider = null;
        /// <summary>
        /// Byte size and scan offset of each source channel, computed once in Setup.
        /// </summary>
        protected int[] srcChannelScanSizes = null;
        protected int[] srcChannelScanPos = null;

        /// <summary>
        /// Source channel indexes in destination order; Resample copies them in this order.
        /// </summary>
        protected int[] channelIndexes = null;
        protected string[] channelNames = null;
        protected IDataProvider dstProvider = null;
        protected byte[] dstDataScan = null;

        // ==================== Constructor & Destructor ====================
        public DataProviderResampler()
        {
        }

        // ==================== Public Method ====================
        public IDataProvider Setup(IDataProvider provider, int[] channelIndexes, string[] chNames, string[] tagNos)
        {
            srcProvider = provider;

            // Tag info is cloned from the source, so each destination channel has the same scan
            // size as its source channel.
            dstProvider = MakeDataProvider(provider, channelIndexes, chNames, tagNos);
            this.channelIndexes = channelIndexes;
            this.channelNames = chNames;

            dataNo = provider.OriginNo;

            int dataScanSize = dstProvider.GetScanSize();
            dstDataScan = new byte[dataScanSize];

            srcChannelScanSizes = new int[provider.TagNum];
            srcChannelScanPos = new int[provider.TagNum];
            int scanPos = 0;
            // Offsets are running sums; sizes 6, 6 and 10 give positions 0, 6 and 12.
            for (int i = 0; i < provider.TagNum; i++)
            {
                srcChannelScanSizes[i] = provider.GetChannel(i).GetScanSize();
                srcChannelScanPos[i] = scanPos;
                scanPos += srcChannelScanSizes[i];
            }

            return dstProvider;
        }

        public void Resample()
        {
            // Does nothing until Setup has run; afterwards it covers the same incremental range as
            // Calculate.
            if (srcProvider != null && dstProvider != null)
            {
                for (long dataNo = this.dataNo; dataNo < srcProvider.NextNo; dataNo++)
                {
                    byte[] srcDataScan = srcProvider.GetScanData(dataNo);

                    int dstPos = 0;
                    foreach (int ch in channelIndexes)
                    {
                        int srcPos = srcChannelScanPos[ch];
                        int scanSize = srcChannelScanSizes[ch];
                        Array.Copy(srcDataScan, srcPos, dstDataScan, dstPos, scanSize);
                        dstPos += scanSize;
                    }

                    dstProvider.AppendData(dataNo, dstDataScan);
                }

                this.dataNo = srcProvider.NextNo;
            }
        }

        // ==================== Private Method ====================
        private IDataProvider MakeDataProvider(IDataProvider provider, int[] channelIndexes, string[] chNames, string[] tagNos)
        {
            List<TagInfo> taginfos = new List<TagInfo>();
            // Stops at the shorter of channelIndexes and chNames.
            for (int i = 0; i < channelIndexes.Length && i < chNames.Length; i++)
            {
                int index = channelIndexes[i];
                TagInfo info = provider.Tags[index].Clone() as TagInfo;
                taginfos.Add(info);
            }
            
            // Renumbers the clones 0..n-1 and replaces their tag number and comment, so tagNos
            // needs at least as many entries as there are clones.
            for (int i = 0; i < taginfos.Count; i++)
            {
                taginfos[i].index = (Int16)i;
                taginfos[i].channelInfo.no = i;
                taginfos[i].tagNo = tagNos[i];
                taginfos[i].tagComment = chNames[i];
            }

            int maxDataNum = DataProviderHelper.CalcMaxDataNum(provider.Interval, 30);

            IDataProvider ret = new MemDataProvider(taginfos, provider.OriginNo, provider.OriginTime, provider.Interval, maxDataNum, true, false);

            return ret;
        }
    }

    /// <summary>
    /// The constructor requires a non-empty device list whose first entry is a DeviceRunner;
    /// otherwise the cast yields null and setting ReconstructChannel throws.
    /// </summary>
    public class DAQTaskNoResampler : DAQTask
    {
        public DAQTaskNoResampler(TestSetting testSetting, List<DeviceSetting> deviceSettings, List<IDevice> devices)
            : base(testSetting, deviceSettings, devices)
        {
            // NOTE: Only support one device
            (devices[0] as DeviceRunner).ReconstructChannel = true;
        }

        /// <summary>
        /// Gathers each device's provider and aligns the start to the test interval using BaseTime,
        /// which must be running or GetCurrTime returns DateTime.MinValue. In fast mode no
        /// synchronizer is set up and dataProvider becomes null.
        /// </summary>
        protected override void OnDeviceDataReady()
        {
            List<IDataProvider> providers = new List<IDataProvider>();
            deviceDataList.ForEach(
                delegate(DeviceData d)
                {
                    providers.Add(d.GetDataProvider());
                });

            DateTime startTime = DataProviderHelper.CalcIntegralTime(BaseTime.GetCurrTime(), testSetting.Interval);
            IDataProvider dp = null;
            if (!fastMode)
            {
                dp = synchronizer.Setup(startTime, testSetting.Interval, providers);
            }

            this.dataProvider = dp;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Trace, "OnDeviceDataReady");
        }

        /// <summary>
        /// Each call polls every device once, runs OnDeviceDataReady on the first call where the
        /// providers are ready, and synchronizes on every call after that unless in fast mode; it
        /// always returns true.
        /// </summary>
        public override bool UpdateData()
        {
            for (int i = 0; i < deviceDataList.Count; i++)
            {
                deviceDataList[i].OnExecute(0);
            }

            if (!deviceDataReady)
            {
                deviceDataReady = IsDeviceDataProviderReady();
                if (deviceDataReady)
                {
                    OnDeviceDataReady();
                }
            }

            if (deviceDataReady && deviceDataList.Any() && !fastMode)
            {
                synchronizer.Synchronize();
            }
            return true;
        }

    }

    /// <summary>
    /// Owns the device manager, the modules and the task table; per-task methods look up the task
    /// under the read lock and call it after the lock is released.
    /// </summary>
    public class DataEngine : IExecutable
    {
        // ==================== Fields ====================
        private List<BaseModule> moduleList = new List<BaseModule>();

        /// <summary>
        /// Guards the tasks dictionary and changes to maxTestNum; every wrapper waits up to
        /// lockTimeout (10000 ms).
        /// </summary>
        private ReaderWriterLock rwLock = new ReaderWriterLock();
        private readonly int lockTimeout = 10000;

        public string dataFolder = null;

        private Dictionary<long, ITask> tasks = new Dictionary<long, ITask>();
        private DeviceManager deviceManager = new DeviceManager();

        /// <summary>
        /// Static, so the task limit is shared by all DataEngine instances.
        /// </summary>
        private static int maxTestNum = 10;

        // ==================== Constructor & Destructor ====================
        public DataEngine()
        {
            moduleList.Add(new BaseTimeModule());

            // Modules start when the engine is constructed; calling Initialize again starts them
            // again.
            Initialize();
        }

        /// <summary>
        /// productInfo needs at least two bytes; byte 1 (0–255) becomes the task limit. A zero
        /// limit falls back to 10 only for an empty user name or "DebugUser"; otherwise it stays 0
        /// and CreateTask refuses every task.
        /// </summary>
        public void Setup(string endUserName, byte[] productInfo)
        {
            DriverHelper.Setup(endUserName, productInfo);
            DriverHelper.LoadDrivers();

            maxTestNum = productInfo[1];
            if (maxTestNum <= 0)
            {
                if (endUserName.Length <= 0 || endUserName == "DebugUser")
                {
                    maxTestNum = 10;
                }
            }
        }

        // ==================== Public Method ====================
        public void Initialize()
        {
            foreach (BaseModule m in moduleList)
            {
                m.Start();
            }
        }

        /// <summary>
        /// An ordinary method, not a C# finalizer, so callers must invoke it to stop the modules.
        /// </summary>
        public void Finalizer()
        {
            foreach (BaseModule m in moduleList)
            {
                m.Stop();
            }
        }

        public bool MountDevice(DeviceSetting setting)
        {
            // The device is looked up later by ID, so only success is reported here.
            IDevice dev = deviceManager.AllocDevice(setting);
            if (dev != null)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Trace, string.Format("MountDevice[Name:{0}, ID:{1}] succeed.", setting.Name, setting.ID));
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("MountDevice[Name:{0}, ID:{1}] failed.", setting.Name, setting.ID));
            }
            return dev != null;
        }

        public bool UnmountDevice(DeviceSetting setting)
        {
            bool ret = deviceManager.FreeDevice(setting.ID);
            if (ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Trace, string.Format("UnmountDevice[Name:{0}, ID:{1}] succeed.", setting.Name, setting.ID));
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("UnmountDevice[Name:{0}, ID:{1}] failed.", setting.Name, setting.ID));
            }
            return ret;
        }

        /// <summary>
        /// Returns setting.ID on success or -1 once the limit is reached. If the ID is already
        /// present, the existing task is kept and the new one is not stored, but the ID is still
        /// returned.
        /// </summary>
        public long CreateTask(TaskType type, TestSetting setting, DeviceSetting[] deviceSettings)
        {
            long ID = -1;
            List<IDevice> devices = new List<IDevice>();
            foreach (DeviceSetting s in deviceSettings)
            {
                devices.Add(deviceManager.GetDevice(s.ID));
            }

            // Device lookups above run before the lock; only the count check and insert are
            // serialized.
            using (new WriterLockWrapper(rwLock, lockTimeout))
            {
                // Example: with a limit of 3 and 3 tasks stored, the call is refused and returns
                // -1.
                if (tasks.Count < maxTestNum)
                {
                    ITask task = null;
                    if (type == TaskType.DAQTaskNoResampler)
                    {
                        task = new DAQTaskNoResampler(setting, deviceSettings.ToList(), devices);
                    }
                    else
                    {
                        task = new DAQTask(setting, deviceSettings.ToList(), devices);
                    }

                    ID = setting.ID;
                    if (!tasks.ContainsKey(ID))
                    {
                        tasks.Add(ID, task);
                    }

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Trace, string.Format("Succeed to create task in DataEngine.CreateTask(). TaskNum:{0}, maxNum:{1}", tasks.Count, maxTestNum));
                }
                else
                {
                    ID = -1;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to create task due to reach max num in DataEngine.CreateTask(). TaskNum:{0}, maxNum:{1}", tasks.Count, maxTestNum));
                }
            }
            return ID;
        }

        /// <summary>
        /// Removal happens under the write lock, but Stop runs after release, so other callers are
        /// not blocked while the task stops.
        /// </summary>
        public void DeleteTask(long ID)
        {
            ITask task = null;
            using (new WriterLockWrapper(rwLock, lockTimeout))
            {
                if (tasks.ContainsKey(ID))
                {
                    task = tasks[ID];
                    tasks.Remove(ID);
                }
            }
            if (task != null)
            {
                if (task.IsRunning())
                {
                    task.Stop();
                }
            }
        }

        public void GetTaskNumInfo(out int runningNum, out int maxNum)
        {
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                // Counts every registered task, whether running or not.
                runningNum = tasks.Count;
                maxNum = maxTestNum;
            }
        }

        public void UpdateMaxTestNum(int maxNum)
        {
            using (new WriterLockWrapper(rwLock, lockTimeout))
            {
                maxTestNum = maxNum;
            }
        }

        /// <summary>
        /// The only forwarder that catches exceptions: a failing task start is logged and reported
        /// as false.
        /// </summary>
        public bool Start(long taskID)
        {
            bool ret = false;

            try
            {
                ITask task = GetTaskWithReadLock(taskID);
                if (task != null)
                {
                    ret = task.Start();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Engine start task failed."));
                LogWriter.Instance.WriteToLog(ex);
            }

            return ret;
        }

        public void Stop(long taskID)
        {
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                task.Stop();
            }
        }

        public void Execute(long taskID)
        {
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                task.Execute();
            }
        }

        public bool IsRunning(long taskID)
        {
            bool ret = false;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.IsRunning();
            }

            return ret;
        }

        public IDataProvider GetDataProvider(long taskID)
        {
            IDataProvider ret = null;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.GetDataProvider();
            }

            return ret;
        }

        public IDataProvider GetDataProvider(long taskID, ref long startNo, ref long endNo, int maxDataNum = -1)
        {
            IDataProvider ret = null;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.GetDataProvider(ref startNo, ref endNo, maxDataNum);
            }

            return ret;
        }

        public void GetRawData(long taskID, ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            dataBuf = null;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                task.GetRawData(ref startNo, ref endNo, out dataBuf);
            }
        }

        public void GetDataRange(long taskID, out long startNo, out long endNo)
        {
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                task.GetDataRange(out startNo, out endNo);
            }
            else
            {
                // Both numbers are -1 when no task has this ID.
                startNo = -1;
                endNo = -1;
            }
        }

        public bool GetAlarmHold(long taskID)
        {
            bool ret = false;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.GetAlarmHold();
            }
            return ret;
        }

        public void AckAlarm(long taskID)
        {
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                task.AckAlarm();
            }
        }

        public List<DeviceCommStatus> GetDeviceStatus(long taskID)
        {
            List<DeviceCommStatus> ret = new List<DeviceCommStatus>();

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                int num = task.GetDeviceNum();
                for (int i = 0; i < num; i++)
                {
                    IDevice dev = task.GetDevice(i);
                    if (dev != null)
                    {
                        DeviceCommStatus status = dev.GetCommStatus();
                        ret.Add(status);
                    }
                }
            }
            return ret;
        }

        public bool GetTags(long taskID, out List<TagInfo> tags)
        {
            bool ret = false;

            tags = null;

            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.GetTags(out tags);
            }
            return ret;
        }

        /// <summary>
        /// Ignores its arguments and always reports success.
        /// </summary>
        public bool AppendMark(long taskID, int fifoNo, long groupMask, long dataNo, string label)
        {
            return true;
        }

        public bool RegisteGA10Device(DeviceSetting setting, out DeviceSetting registedDevice)
        {
            // Clears the caller's own channel list before registering the device through the
            // static DeviceManager.RegisteDevice.
            setting.Channels.Clear();
            return DeviceManager.RegisteDevice(setting, out registedDevice);
        }

        public bool UnregisteGA10Device(DeviceSetting setting)
        {
            return true;
        }

        /// <summary>
        /// Adds one entry per supported type of each loaded driver, pairing types and port numbers
        /// by position up to the shorter list; options01 carries the driver name that DeviceSearch
        /// later uses to create the device comm.
        /// </summary>
        public bool GetSupportedModbusDeviceList(out ModbusDeviceInfo[] infos, ref int devNum)
        {
            List<ModbusDeviceInfo> devInfos = new List<ModbusDeviceInfo>();

            foreach (KeyValuePair<string, DriverInfo> pair in DriverHelper.DriverDict)
            {
                string driverName = pair.Key;
                DriverInfo driverInfo = pair.Value;

                for (int i = 0; i < driverInfo.SupportedDeviceTypeList.Count && i < driverInfo.SupportedDevicePortNoList.Count; i++)
                {
                    ModbusDeviceInfo info = new ModbusDeviceInfo()
                    {
                        description = new SPModbusDescription()
                        {
                            devName = driverInfo.SupportedDeviceTypeList[i],
                            optionNum = 0,
                            options01 = driverName,
                            options02 = driverInfo.Url,
                            options03 = "",
                            options04 = "",
                            options05 = "_DataEngineEx_"
                        },
                        
                        portNo = driverInfo.SupportedDevicePortNoList[i],
                    };

                    devInfos.Add(info);
                }
            }

            infos = devInfos.ToArray();

            // Adds to the caller's count instead of replacing it: devNum 3 with 4 entries becomes
            // 7.
            devNum += infos.Length;

            return true;
        }

        public bool WriteData(long taskID, int tagIndex, double value)
        {
            bool ret = false;
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.WriteData(tagIndex, value);
            }
            return ret;
        }

        public bool ExecuteOnDevice(long taskID, int tagIndex, string command, out string recvMessage)
        {
            // recvMessage is empty when no task has this ID.
            recvMessage = "";
            bool ret = false;
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.ExecuteOnDevice(tagIndex, command, out recvMessage);
            }
            return ret;
        }

        public bool ExecuteOnDevice(long taskID, string devName, string command, out string recvMessage)
        {
            recvMessage = "";
            bool ret = false;
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.ExecuteOnDevice(devName, command, out recvMessage);
            }
            return ret;
        }

        public bool ExecuteOnDeviceEx(long taskID, int tagIndex, DevExecuteInfo command)
        {
            bool ret = false;
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.ExecuteOnDeviceEx(tagIndex, command);
            }
            return ret;
        }

        public bool ExecuteOnDeviceEx(long taskID, string devName, DevExecuteInfo command)
        {
            bool ret = false;
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.ExecuteOnDeviceEx(devName, command);
            }
            else
            {
                // The only forwarder that logs a missing task.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Can't find the specify engine task, id: {0}, dev name: {1}.", taskID, devName));
            }
            return ret;
        }

        public bool CheckDeviceFunctionType(long taskID, string devName, string devFuncInterface)
        {
            bool ret = false;
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                ret = task.CheckDeviceFunctionType(devName, devFuncInterface);
            }
            return ret;
        }

        public void GetFunctionTypeDevices(long taskID, string devFuncInterface, out List<string> devNames)
        {
            ITask task = GetTaskWithReadLock(taskID);
            if (task != null)
            {
                task.GetFunctionTypeDevices(devFuncInterface, out devNames);
            }
            else
            {
                // Callers always get a list, empty when the task is missing.
                devNames = new List<string>();
            }
        }

        /// <summary>
        /// Passes the caller's count to every module in registration order.
        /// </summary>
        public void OnExecute(long count)
        {
            foreach (BaseModule m in moduleList)
            {
                m.OnExecute(count);
            }
        }

        // ==================== Private Method ====================
        private ITask GetTaskWithReadLock(long ID)
        {
            // The lock covers only the lookup; a task returned here can be removed and stopped by
            // DeleteTask while the caller is still using it.
            using (new ReaderLockWrapper(rwLock, lockTimeout))
            {
                return GetTaskWithoutLock(ID);
            }
        }

        /// <summary>
        /// The caller must hold rwLock; returns null for an unknown ID.
        /// </summary>
        private ITask GetTaskWithoutLock(long ID)
        {
            ITask task = null;
            if (tasks.ContainsKey(ID))
            {
                task = tasks[ID];
            }
            return task;
        }
    }
}

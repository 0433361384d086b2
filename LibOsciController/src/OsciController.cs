/*
 * Drives one oscilloscope connection. Open picks a communication object by device type, and
 * StartAcq starts recording or acquisition on the device, builds an in-memory data provider and
 * starts a background task that polls the device about every 50 ms, copying newly latched raw data
 * per channel into the provider. Readers call GetDataRange, GetData and GetMetaData from other
 * threads. commLockObject serializes device calls and dataLockObject guards the provider.
 * commStatus records how polling ended, and readers stop receiving data once it is
 * IDLE_WITH_DISCARD, until the next Open or StartAcq sets IDLE again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;

namespace MelviRix.Osci
{
    public class OsciController : IOsciController, IOsciConfig
    {
        /// <summary>
        /// Active device link created by Open or by the LCD methods; null while closed.
        /// </summary>
        private IOsciDeviceComm comm;

        /// <summary>
        /// Configuration given by SetupOfflineDevice; when set, ConstructDataProvider makes it the
        /// comm's device after copying scale and offset from matching live channels.
        /// </summary>
        private OsciDevice offlineDev;

        /// <summary>
        /// Non-null while the polling task exists; StartAcq refuses to start a second one, and
        /// StopAcq and Close join it before clearing it.
        /// </summary>
        private Task acqTask;
        /// <summary>
        /// Starts true; the polling loop runs only while it is false and checks it once per pass,
        /// so setting it must be followed by waiting on acqTask.
        /// </summary>
        private bool stopFlag;
        /// <summary>
        /// Rebuilt on every successful StartAcq and replaced by a new instance each time; appends
        /// and most reads happen under dataLockObject.
        /// </summary>
        private MemDataProvider memDataProvider;

        private CommStatus commStatus;

        /// <summary>
        /// Lock order: UpdateMemData holds commLockObject while waiting for a task that takes
        /// dataLockObject, and no code here takes commLockObject while holding dataLockObject, so
        /// the two cannot block each other.
        /// </summary>
        private object commLockObject;
        private object dataLockObject;

        /// <summary>
        /// Set by ConstructDataProvider to the device's acquisition start time; DateTime.MinValue
        /// until then.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Last type passed to Open; ConstructDataProvider and SetAnalyzedDataNo treat
        /// DTM_PC_OFFLINE differently.
        /// </summary>
        private OsciDeviceType devType;

        /// <summary>
        /// Looked up before the built-in types, so an entry overrides a built-in type;
        /// DTM_PC_OFFLINE has no built-in branch and can only open through this dictionary.
        /// </summary>
        private Dictionary<OsciDeviceType, CreateCommInstanceFunc> commInstanceCreatorDict;
        
        /// <summary>
        /// Raised from the polling task's thread, not the caller's, when the device reports the end
        /// of its data; the sender is this controller and the args are null.
        /// </summary>
        public EventHandler FileReadEndEvent  ;

        /// <summary>
        /// additionalCreatorDict may be null, in which case Open offers only the built-in device
        /// types.
        /// </summary>
        public OsciController(Dictionary<OsciDeviceType, CreateCommInstanceFunc> additionalCreatorDict = null)
        {
            StartTime = DateTime.MinValue;

            comm = null;
            offlineDev = null;

            acqTask = null;
            stopFlag = true;
            memDataProvider = null;
            commStatus = CommStatus.CLOSED;
            commLockObject = new object();
            dataLockObject = new object();

            commInstanceCreatorDict = additionalCreatorDict;
        }

        /// <summary>
        /// Any previous connection is closed first, joining its polling task. Returns false when
        /// the type has no creator or when comm.Open fails; commStatus becomes IDLE only on
        /// success.
        /// </summary>
        public bool Open(string host, OsciDeviceType devType = OsciDeviceType.DTM_SL1000)
        { 
            this.devType = devType;

            if (comm != null)
            {    
                Close();
            }

            // A caller-supplied creator is the only path that receives host at construction; the
            // built-in types get it later through comm.Open.
            if (commInstanceCreatorDict != null && commInstanceCreatorDict.ContainsKey(devType))
            {
                comm = commInstanceCreatorDict[devType](host);
            }
            else if (devType == OsciDeviceType.DTM_SL1000)
            {
                comm = new SL1000Comm();
            }
            else if (devType == OsciDeviceType.DTM_DL350)
            {
                comm = new DL350Comm();
            }
            else if (devType == OsciDeviceType.DTM_DL850)
            {
                comm = new DL850Comm();
            }
            else if (devType == OsciDeviceType.DTM_DL950)
            {
                comm = new DL950Comm();
            }
            else if (devType == OsciDeviceType.PICO2000_P210)
            {
                // PICO2000_P210 maps to the PICO2K variant and PICO2000_P220 to PICO4K, both in
                // the same PICO2000Comm class.
                comm = new PICO2000Comm(PICO2000Comm.PICODevType.PICO2K);
            }
            else if (devType == OsciDeviceType.PICO2000_P220)
            {
                comm = new PICO2000Comm(PICO2000Comm.PICODevType.PICO4K);
            }
            else
            {
                // An unsupported type leaves comm null, so Open returns false without contacting
                // host.
                comm = null;
            }
           
            bool ret = false;

            if (comm != null)
            {
                ret = comm.Open(host);
                if (ret)
                {
                    commStatus = CommStatus.IDLE;
                }
            }

            return ret;
        }

        /// <summary>
        /// The polling task is joined before the lock is taken so the loop is not inside a device
        /// call when comm is closed and set to null; commStatus becomes CLOSED only if a connection
        /// existed.
        /// </summary>
        public void Close()
        {
            if( acqTask != null )
            {
                stopFlag = true;
                acqTask.Wait();
                acqTask = null;
            }

            lock(commLockObject)
            {
                if( comm != null )
                {
                    commStatus = CommStatus.CLOSED;
                    comm.Close();
                    comm = null;
                }
            }
        }


        /// <summary>
        /// 设置一个离线配置，允许在通讯进行的情况下设置一些通讯库参数
        /// </summary>
        public void SetupOfflineDevice(OsciDevice dev)
        {
            offlineDev = dev;
        }

        /// <summary>
        /// 获取当前通讯状态
        /// </summary>
        public CommStatus GetCommStatus()
        {
            return commStatus;
        }

        /// <summary>
        /// Both out flags stay false and the result is false when there is no connection.
        /// </summary>
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            isAcq = false;
            isRec = false;
            bool ret = false;

            lock( commLockObject )
            {
                if( comm != null )
                {
                    ret = comm.GetDevStatus(out isAcq, out isRec);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns false without acting when not open or when a polling task already exists. If the
        /// device is already acquiring it is stopped first, then recording (startDevRec) or
        /// acquisition is started. On success the provider is rebuilt, which may wait several
        /// seconds for the device to run, and the polling task starts; if the provider cannot be
        /// built, acquisition is stopped on the device and false is returned.
        /// </summary>
        public bool StartAcq(bool startDevRec)
        {
            bool ret = false;

            if( comm != null && acqTask == null )
            {
                bool isAcq = false;
                bool isRec = false;

                if( GetDevStatus(out isAcq, out isRec) )
                {
                    // 若设备采集有效，停止采集
                    if(isAcq)
                    {
                        // acqTask is null here, checked above, so this only sends the stop to the
                        // device.
                        StopAcq();
                    }

                    if(startDevRec)
                    {
                        ret = StartDevRec();
                    }
                    else
                    {
                        ret = comm.StartAcq(false);
                    }

                    if( ret )
                    {
                        // Cleared before the task starts so the loop's first check lets it poll.
                        stopFlag = false;
                        commStatus = CommStatus.IDLE;
                        // The old provider is dropped so IsDataProviderConstructed and GetMetaData
                        // report nothing until the new one is built.
                        memDataProvider = null;

                        if (ConstructDataProvider())
                        {
                            // StartAcqMemData returns at once if comm or the provider is null, so
                            // the task is started only after ConstructDataProvider succeeded.
                            acqTask = new Task(StartAcqMemData);
                            acqTask.Start();
                        }
                        else
                        {
                            ret = false;
                            comm.StopAcq();
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// The task is joined before the device is stopped, so the task's final UpdateMemData call
        /// still sees the device running.
        /// </summary>
        public void StopAcq()
        {
            if( acqTask != null )
            {
                // The loop sees the flag only between passes, so Wait can last up to one poll plus
                // the final update the task performs on a normal stop.
                stopFlag = true;
                acqTask.Wait();
                acqTask = null;
            }

            lock(commLockObject)
            {
                if( comm != null )
                {
                    comm.StopAcq();
                }
            }
        }

        public bool StartDevRec()
        {
            bool ret = false;

            lock(commLockObject)
            {
                if (comm != null)
                {
                    ret = comm.StartRec();
                }
            }

            return ret;
        }

        public void StopDevRec()
        {
            lock (commLockObject)
            {
                if (comm != null)
                {
                    comm.StopRec();
                }
            }
        }

        /// <summary>
        /// Passes true to comm.StartAcq, whereas StartAcq passes false; what the flag selects is
        /// decided by the comm class.
        /// </summary>
        public bool StartDevAcq()
        {
            bool ret = false;

            lock (commLockObject)
            {
                if (comm != null)
                {
                    ret = comm.StartAcq(true);
                }
            }

            return ret;
        }

        public void StopDevAcq()
        {
            lock (commLockObject)
            {
                if (comm != null)
                {
                    comm.StopAcq();
                }
            }
        }

        /// <summary>
        /// Works without Open: with no connection it creates a comm for one of the four DTM types,
        /// leaving it unopened in comm with commStatus unchanged, so a later Open calls Close on it
        /// first. Any other type leaves comm null and returns false.
        /// </summary>
        public bool TurnDevLcdOn(OsciDeviceType devType, string host)
        {
            bool ret = false;
            lock (commLockObject)
            {
                if (comm == null)
                {
                    if (devType == OsciDeviceType.DTM_SL1000)
                    {
                        comm = new SL1000Comm();
                    }
                    else if (devType == OsciDeviceType.DTM_DL350)
                    {
                        comm = new DL350Comm();
                    }
                    else if (devType == OsciDeviceType.DTM_DL850)
                    {
                        comm = new DL850Comm();
                    }
                    else if (devType == OsciDeviceType.DTM_DL950)
                    {
                        comm = new DL950Comm();
                    } 
                }

                if (comm != null)
                {
                    ret = comm.TurnLcdOn(host);
                }
            }

            return ret;
        }

        /// <summary>
        /// Same creation rules as TurnDevLcdOn, then switches the display off through
        /// comm.TurnLcdOff.
        /// </summary>
        public bool TurnDevLcdOff(OsciDeviceType devType, string host)
        {
            bool ret = false;
            lock (commLockObject)
            {
                if (comm == null)
                {
                    if (devType == OsciDeviceType.DTM_SL1000)
                    {
                        comm = new SL1000Comm();
                    }
                    else if (devType == OsciDeviceType.DTM_DL350)
                    {
                        comm = new DL350Comm();
                    }
                    else if (devType == OsciDeviceType.DTM_DL850)
                    {
                        comm = new DL850Comm();
                    }
                    else if (devType == OsciDeviceType.DTM_DL950)
                    {
                        comm = new DL950Comm();
                    } 
                }

                if (comm != null)
                {
                    ret = comm.TurnLcdOff(host);
                }
            }

            return ret;
        }

        
        /// <summary>
        /// 判断内存dataprovider是否已经构建好
        /// </summary>
        public bool IsDataProviderConstructed()
        {
            return (memDataProvider != null);
        }

       
        /// <summary>
        /// 获取内存dataprovider采样间隔
        /// </summary>
        public bool GetAcqInterval(out double interval)
        {
            // interval is the reciprocal of the device sample rate chosen in
            // ConstructDataProvider; it stays 0.0 and the result false before a provider exists.
            interval = 0.0;
            bool ret = false;

            lock(dataLockObject)
            {
                if (memDataProvider != null)
                {
                    interval = memDataProvider.Interval;
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns false in the discard state even though a provider exists, so readers stop
        /// polling ranges after the task marks data as discarded.
        /// </summary>
        public bool GetDataRange(out long startDataNo, out long endDataNo)
        {
            startDataNo = 0;
            endDataNo = 0;
            bool ret = false;

            lock(dataLockObject)
            {
                if( memDataProvider != null && commStatus != CommStatus.IDLE_WITH_DISCARD )
                {
                    memDataProvider.GetDataRange(out startDataNo, out endDataNo);
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// A reversed range returns false. A start before the provider's OriginNo means that data
        /// is no longer held: for example, with OriginNo 1000 and startDataNo 900, dataMissed is
        /// set and false returned. Otherwise bytes come from the provider, and the result is true
        /// only for non-empty output. With no provider, both results stay false.
        /// </summary>
        public bool GetData(int chIndex, long startDataNo, long endDataNo, out bool dataMissed, out byte[] dataBytes)
        {
            dataBytes = null;
            dataMissed = false;
            bool ret = false;

            if (endDataNo >= startDataNo)
            {
                lock (dataLockObject)
                {
                    // 如果数据丢弃则工作状态改为discard
                    if (memDataProvider == null || startDataNo >= memDataProvider.OriginNo)
                    {
                        if (memDataProvider != null && commStatus != CommStatus.IDLE_WITH_DISCARD)
                        {
                            memDataProvider.GetData(chIndex, startDataNo, endDataNo, out dataBytes);
                            ret = (dataBytes != null && dataBytes.Length != 0);
                        }
                    }
                    else
                    {
                        dataMissed = true;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 获取当前的矢量值以及量程对应关系
        /// </summary>
        public bool GetMetaData(out List<TagInfo> tags, out long originNo, out DateTime originTime, out double interval,
                                    out List<double> scales, out List<double> offsets)
        {
            // The defaults set below (originNo -1, interval 1.0, empty lists) are what callers
            // receive whenever the result is false.
            bool ret = false;

            lock (dataLockObject)
            {
                tags = new List<TagInfo>();
                originNo = -1;
                originTime = DateTime.MinValue;
                interval = 1.0;
                scales = new List<double>();
                offsets = new List<double>();

                if (memDataProvider != null && DataProviderHelper.IsDataProviderReady(memDataProvider))
                {
                    tags = memDataProvider.Tags;
                    // The origin is the newest written sample; for example, with NextNo 5000,
                    // originNo is 4999 and originTime is that sample's timestamp.
                    originNo = memDataProvider.NextNo - 1;
                    memDataProvider.GetTime(originNo, out originTime);
                    interval = memDataProvider.Interval;
                    // Scales and offsets come back in tag order, the same order as tags.
                    scales = FastDataProviderHelper.GetChScales(memDataProvider);
                    offsets = FastDataProviderHelper.GetChOffsets(memDataProvider);

                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// 设置矢量表示对应的量程
        /// </summary>
        public bool SetRange(List<OsciChannel> newRanges)
        {
            lock (commLockObject)
            {
                return comm.SetRange(newRanges);
            }
        }
        /// <summary>
        /// 下发指定的设置命令，一般用在校准的时候使用
        /// </summary>
        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            bool ret = false;
            lock (commLockObject)
            {
                ret = comm.SendCmdList(host, cmdList);
            }

            return ret;
        }

        public bool SendCommand(string cmd)
        {
            bool ret = false;
            lock (commLockObject)
            {
                if (comm != null)
                {
                    ret = comm.TestSendCommand(cmd);
                }
            }
            return ret;
        }

        /// <summary>
        /// Null until StartAcq has built a provider; each StartAcq replaces the instance, so a held
        /// reference can go stale.
        /// </summary>
        public IDataProvider GetDataProvider()
        {
            return memDataProvider;
        }

        /// <summary>
        /// Forwarded only for DTM_PC_OFFLINE; every other device type ignores the call.
        /// </summary>
        public void SetAnalyzedDataNo(long dataNo)
        {
            if (comm != null && devType == OsciDeviceType.DTM_PC_OFFLINE)
            {
                comm.SetAnalyzedDataNo(dataNo);
            }
        }

        /// <summary>
        /// 开机的时候配置示波器降低运行速率
        /// </summary>
        public bool SetupMode()
        {
            return comm.SetupMode();
        }

        /// <summary>
        /// 下发
        /// </summary>
        public bool SendConfig(OsciDevice device)
        {
            lock (commLockObject)
            {
                // Replacing comm.Device here means a later ConstructDataProvider builds tags,
                // scales and sample rate from this device's channels.
                comm.Device = device;
                return comm.SendSetting();
            }
        }

        public bool SendInitSetting(OsciDevice device)
        {
            lock (commLockObject)
            {
                // A null device keeps the comm's current device and resends its initial setting.
                if (device != null)
                {
                    comm.Device = device;
                }
                return comm.SendInitSetting();
            }
        }

        public bool TestCommand(string cmd, out string buf)
        {
            // buf stays empty and the result false when there is no connection.
            buf = "";
            lock (commLockObject)
            {
                if (comm == null)
                {
                    return false;
                }
                else
                {
                    return comm.TestCommand(cmd, out buf);
                }
            }
        }

        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            return comm.ChannelsShowOrHide(showCHannels, hideCHannels);
        }

        /// <summary>
        /// 获取配配置
        /// </summary>
        public bool RecvConfig(string[] allowedModel , out OsciDevice device)
        {
            bool ret = false;
            lock (commLockObject)
            {
                // A null allowedModel uses the parameterless receive.
                if (allowedModel != null)
                {
                    ret = comm.ReceiveSetting(allowedModel);
                }
                else
                {
                    ret = comm.ReceiveSetting();
                }
            }
            // On success device is comm.Device as updated by the receive; on failure it is null.
            if (ret)
            {

                device = comm.Device;
            }
            else
            {
                device = null;
            }
            
            return ret;
        }

        #region 内存数据相关

        /// <summary>
        /// 启动内存采集
        /// </summary>
        private void StartAcqMemData()
        {
            if (comm != null && memDataProvider != null)
            {
                long lastLatchCount = 0;
                long lastDataNo = 0;
                bool isEnd = false;
                long tickCount = 0;

                // 实时数据捕获程序
                while (stopFlag == false)
                {
                    // 50ms更新一次
                    if (DateTime.Now.Ticks - tickCount > 50 * 10000)
                    {
                        tickCount = DateTime.Now.Ticks;

                        // lastLatchCount and lastDataNo carry progress from one poll to the next;
                        // UpdateMemData advances them when new data arrives.
                        if (UpdateMemData(ref lastLatchCount, ref lastDataNo, out isEnd))
                        {
                            // 继续更新
                        }
                        else if (isEnd)
                        {
                         
                            // The device reported the end of its data, including a failed
                            // latch-count read, so the loop stops without the final extra update.
                            commStatus = CommStatus.IDLE_WITH_END;
                            // 通讯终止
                            if (FileReadEndEvent != null)
                            {
                              
                                FileReadEndEvent(this, null);
                            }
                            break;
                        }
                        else
                        {
                            
                            // Any other failure, such as the device no longer running, a channel
                            // read failing or an append error, marks the data as discarded, so
                            // GetData and GetDataRange return false until status is reset.
                            commStatus = CommStatus.IDLE_WITH_DISCARD;

                            break;
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }
                if (commStatus != CommStatus.IDLE_WITH_DISCARD && isEnd == false)
                {
                    // 如果正常退出继续获取一把
                    UpdateMemData(ref lastLatchCount, ref lastDataNo, out isEnd);
                }
            }
        }

        /// <summary>
        /// Checks once that the device runs, then retries once per second up to six more times.
        /// Once it runs, it applies any offline configuration, reads the start time, builds one tag
        /// per channel and creates the provider. Returns false with no provider if the device never
        /// runs or gives no start time.
        /// </summary>
        private bool ConstructDataProvider()
        {
            bool ret = false;
            bool runstate = false;

            if (comm != null)
            {
                runstate = comm.IsRunning();

                // 等待最多6秒，或者运行了结束
                // 1G模式下最多可能要等6秒。
                for (int i = 0; i < 6 && runstate == false; i++)
                {
                    Thread.Sleep(1000);
                    runstate = comm.IsRunning();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Waiting For Acq Started...");
                }

                if (runstate)
                {
                    // 更新设备信息
                    UpdateCommDevice();

                    DateTime originTime = DateTime.MinValue;
                    if (comm.GetAcqStartTime(out originTime))
                    {
                        StartTime = originTime;
                        // 创建tag数组
                        List<TagInfo> tags = MakeTagInfos();
                        if (tags != null)
                        {
                            // 用最小采样间隔来确定按照实时质控的模式下的内存数据的采样间隔
                            double interval = 1.0 / comm.Device.GetChannelsSampleRate();
                            // 按照20秒来开
                            int dataCount = (int)Math.Round(20 / interval);

                            //视频文件夹特制
                            if (devType == OsciDeviceType.DTM_PC_OFFLINE)
                            {
                                dataCount = (int)100E6;
                            }

                            // Capacity is 20 s of samples at the device sample rate: at 100 kHz
                            // the interval is 1e-5 s and dataCount is round(20 / 1e-5) =
                            // 2,000,000. For DTM_PC_OFFLINE it is fixed at 100,000,000.
                            memDataProvider = new MemDataProvider(tags, 0, originTime, interval, dataCount, false, true);

                            //Scale,Offset设置
                            int tagCount = tags.Count;
                            for (int i = 0; i < tagCount; i++)
                            {
                                // Scale and Offset are copied by index, so provider channel i
                                // matches comm.Device.Channels[i], the order MakeTagInfos used.
                                FastChannelData ch = memDataProvider.GetChannel(i) as FastChannelData;
                                if (ch != null)
                                {
                                    ch.Scale = comm.Device.Channels[i].Scale;
                                    ch.Offset = comm.Device.Channels[i].Offset;
                                }
                            }
                            ret = true;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Each offline channel takes Scale and Offset from the live channel with the same ChNo and
        /// SubChNo; unmatched offline channels keep their own values. The offline configuration
        /// then replaces the device, so live channels it lacks are no longer acquired.
        /// </summary>
        private void UpdateCommDevice()
        {
            if (offlineDev != null && comm.Device != null)
            {
                foreach(OsciChannel ch in offlineDev.Channels)
                {
                    OsciChannel chComm = comm.Device.Channels.Find(c => { return c.CompareTo(ch.ChNo, ch.SubChNo); });
                    if (chComm != null)
                    {
                        ch.Scale = chComm.Scale;
                        ch.Offset = chComm.Offset;
                    }
                }

                comm.Device = offlineDev;
            }
        }

        /// <summary>
        /// One tag per device channel in channel order; returns null only when there is no
        /// connection.
        /// </summary>
        private List<TagInfo> MakeTagInfos()
        {
            List<TagInfo> tags = null;

            if (comm != null)
            {
                int channelCount = comm.Device.Channels.Count;
                tags = new List<TagInfo>(channelCount);

                for (int i = 0; i < channelCount; i++)
                {
                    tags.Add(Convert(i, comm.Device.Channels[i]));
                }
            }

            return tags;
        }

        /// <summary>
        /// Tag index, device channel number and channel info number all equal the channel's
        /// position; the label serves as both tag number and comment, and every alarm entry is
        /// zero.
        /// </summary>
        private TagInfo Convert(int tagIndex, OsciChannel ch)
        {
            TagInfo tag = new TagInfo()
            {
                index = (short)tagIndex,
                devIndex = 0,
                devChNo = tagIndex,

                dataType = 0x0404, // 麻痹的，不知道是什么东西
                decimalPoint = 6,
                tagNo = ch.ChLabel,
                tagComment = ch.ChLabel,

                channelInfo = new ChannelInfo()
                {
                    no = tagIndex,
                    type = 0x0104,
                    decimalPoint = 6,			///< 小数点位置
                    min = -30000.0f,				///< 数据最小值
                    max = 30000.0f, 				///< 数据最大值
                    origMin = 0.0f, 				///< 原始数据最小值
                    origMax = 0.0f, 				///< 原始数据最大值
                    rangeMin = 0.0f,				///< 量程下限
                    rangeMax = 0.0f,				///< 量程上限
                    tagNo = ch.ChLabel,			///< tag号
                    tagComment = ch.ChLabel, 	///< tag注释
                    unit = ch.Unit,				///< 单位

                    alarmTypes = new short[4],	///< 报警类型, 报警类型可以根据实际的量程生成
                    alarmValues = new double[4]	///< 报警值,  报警值可以按照实际的量程进行生成
                }
            };

            for (int i = 0; i < 4; i++)
            {
                tag.channelInfo.alarmTypes[i] = 0;
                tag.channelInfo.alarmValues[i] = 0;
            }
            return tag;
        }

        /// <summary>
        /// Runs under commLockObject. If the device runs and a latch succeeds, it reads the latch
        /// count; when that count has advanced, it reads each channel's raw data between the old
        /// and new counts and hands it to one consumer task that appends it to the provider.
        /// Returns false if the device is not running or a channel read or append fails. A failed
        /// latch-count read sets isEnd, while a failed latch returns true with no new data.
        /// </summary>
        private bool UpdateMemData(ref long lastLatchCount, ref long lastDataNo, out bool isEnd)
        {
            isEnd = false;
            bool ret = false;
            lock (commLockObject)
            {
                ret = comm.IsRunning();
                // 刷新数据
                if (ret && memDataProvider != null && comm.ExecLatch())
                {
                    long latchCount = 0;
                    long dataNo = 0;
                    ret = comm.GetLatchCount(out latchCount, out isEnd);
                    if (ret)
                    {
                        // 整体数据对应的最新更新点
                        if (latchCount > lastLatchCount)
                        {
                            int chCount = comm.Device.Channels.Count;
                            dataNo = 0;
                            Task gettask = null;
                            // Each item is (channel index, starting sample number, bytes). Every
                            // channel in one round starts at the same lastDataNo: with lastDataNo
                            // 1000, channels 0, 1 and 2 are all appended at sample 1000.
                            ConcurrentQueue<Tuple<int, long, byte[]>> dataQueue = new ConcurrentQueue<Tuple<int, long, byte[]>>();
                            // 获取更新数据
                            for (int i = 0; i < chCount; i++)
                            {
                                byte[] data = null;
                                // 每个通道数据的长度有可能是不一样的。
                                if (comm.GetRawData(comm.Device.Channels[i].ChNo, comm.Device.Channels[i].SubChNo,
                                                    comm.Device.Channels[i].SampleRateRatio,
                                                    lastLatchCount, latchCount, ref data, ref dataNo))
                                {
                                    var sysLastDataNo = lastDataNo;
                                    var sysI = i;
                                    dataQueue.Enqueue(Tuple.Create(sysI,sysLastDataNo,data));

                                    // The consumer starts on the first successful read, so
                                    // appending overlaps with reading the remaining channels.
                                    if (gettask == null)
                                    {
                                        // The consumer holds dataLockObject for the whole round,
                                        // so readers wait until every channel of the round is
                                        // appended. It sleeps 20 ms when the queue is empty and
                                        // stops on the null item.
                                        gettask = Task.Factory.StartNew(() =>
                                            {
                                                lock (dataLockObject)
                                                {
                                                    var restart = true;
                                                    while (restart)
                                                    {
                                                        Tuple<int, long, byte[]> restdata;
                                                        if (dataQueue.TryDequeue(out restdata))
                                                        {
                                                            if (restdata == null)
                                                            {
                                                                restart = false;
                                                                continue;
                                                            }
                                                            memDataProvider.AppendData(restdata.Item1, restdata.Item2, restdata.Item3);
                                                        }
                                                        else
                                                        {
                                                            Thread.Sleep(20);
                                                        }
                                                    }
                                                }
                                            });
                                    }
                                }
                                else
                                {
                                    ret = false;
                                    break;
                                }
                            }
                            // The null item is queued even after a failed read breaks the loop, so
                            // a consumer that has already started always finishes and the Wait
                            // below returns.
                            dataQueue.Enqueue(null);
                            //生产者会发送一个null，会end循环，不然就死锁了。
                            try
                            {
                                if (gettask != null)
                                {
                                    // 防止新数据的添加和当前数据的同时生效
                                    gettask.Wait();
                                }
                            }
                            catch (AggregateException ae)
                            {
                                // An exception thrown inside the consumer surfaces here through
                                // Wait; it is logged and the round counts as failed.
                                ret = false;
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, ae.Message);
                            }

                            // dataNo is filled by the GetRawData calls through ref; adding it
                            // moves the next round's start, so with lastDataNo 1000 and dataNo 500
                            // the next round appends at 1500.
                            lastDataNo += dataNo;
                            lastLatchCount = latchCount;
                        }
                    }
                    else
                    {
                        // A failed latch-count read is reported as end of data, so the polling
                        // loop takes its end branch instead of discarding.
                        isEnd = true;
                    }
                }
            }

            return ret;
        }

        public OsciDeviceType GetDevType()
        {
            return this.devType;
        }

        #endregion
    }
}

/*
 * Acquires sampled waveforms from a WT5000Comm link and keeps them in an in-memory store that
 * clients query by sample number. Open creates and opens the link. StartAcq reads the instrument
 * settings, overlays any offline configuration, starts the instrument and launches a background
 * task. That task polls packets, checks their sequence numbers and converts each accepted packet
 * into per-channel samples, building the MemDataProvider on the first one. Readers use
 * dataLockObject, while calls on the link made by the task and the command methods share
 * commLockObject. A gap in packet numbers or a 3-second stall sets COMM_ERROR, and after that
 * range and data queries fail.
 */
using System;
using System.Collections.Generic;

using System.Threading;
using System.Threading.Tasks;

using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Osci;
using MelviRix.Log;
using TagProperties = MelviRix.Data.Core.ChannelType;
using CHAlarmTypes = MelviRix.Data.Core.AlarmType;

namespace MelviRix.Osci
{
    /// <summary>
    /// Implements both the acquisition interface and the configuration interface on one link. The
    /// configuration methods call comm directly.
    /// </summary>
    public class WT5000Controller : IOsciController, IOsciConfig
    {
        /// <summary>
        /// Link to the instrument. It is null until Open or an LCD call creates it, and Close
        /// resets it to null.
        /// </summary>
        private WT5000Comm comm;
        /// <summary>
        /// Configuration given through SetupOfflineDevice. When set, StartAcq copies scales and
        /// offsets into it and then uses it as the link's device.
        /// </summary>
        private OsciDevice offlineDev;

        /// <summary>
        /// Background polling task. It is non-null only from a successful StartAcq until StopAcq or
        /// Close, and while set it blocks a second StartAcq.
        /// </summary>
        private Task acqTask;
        /// <summary>
        /// Loop condition of the polling task. It starts true, so nothing polls until StartAcq
        /// clears it.
        /// </summary>
        private bool stopFlag;

        /// <summary>
        /// In-memory sample store. It is null until the first accepted packet, and each StartAcq
        /// resets it to null so a new run builds a fresh store.
        /// </summary>
        private MemDataProvider memDataProvider;
        //save into data provider locker
        private object dataLockObject;

        /// <summary>
        /// Read by clients without a lock. The polling task sets it to COMM_ERROR, while Open,
        /// StartAcq and Close set it back to READY or INIT.
        /// </summary>
        private CommStatus commStatus;

        /// <summary>
        /// Serializes calls on comm between the polling task and caller threads.
        /// </summary>
        private object commLockObject;


        //for cal check
        public DateTime StartTime
        {
            get;
            set; 
        }

        /// <summary>
        /// Expected step between consecutive packet numbers, derived from the device Interval. An
        /// Interval of 0 or 20 gives 5, 1000 or more gives 1, and other values give 1000 / Interval
        /// in integer division, so 100 gives 10 and 300 gives 3. Without a device the step is 1.
        /// </summary>
        private int waveNoDiff
        {
            get
            {
                int diff = 1;
                if (comm != null && comm.Device != null)
                {

                    if (comm.Device.Interval == 0 || comm.Device.Interval == 20)
                    {
                        diff = 5;

                    }
                    else if (comm.Device.Interval >= 1000)
                    {
                        diff = 1;
                    }
                    else
                    {
                        diff = 1000 / comm.Device.Interval;
                    }
                }

                return diff;
            }
        }

        /// <summary>
        /// Starts in INIT status with stopFlag set, so no polling happens until Open and StartAcq.
        /// </summary>
        public WT5000Controller()
        {
            //init
            this.StartTime = DateTime.MinValue;

            this.comm = null;
            this.offlineDev = null;
            this.acqTask = null;
            this.stopFlag = true;
            this.commStatus = CommStatus.DATA_TRANSFERING_INIT;

            this.memDataProvider = null;
            this.commLockObject = new object();
            this.dataLockObject = new object();
        }

        #region IOsciController 成员

        /// <summary>
        /// An existing link is closed first, which also stops a running acquisition. Only
        /// OSCI_WT5000 creates a link, so other types leave comm null and return false. The status
        /// becomes READY only when the link opens.
        /// </summary>
        public bool Open(string host, OsciDeviceType devType = OsciDeviceType.OSCI_WT5000)
        {
            if (comm != null)
            {
                this.Close();
            }
            if (devType == OsciDeviceType.OSCI_WT5000)
            {
                //create
                this.comm = new WT5000Comm();
            }
            else
            {
                this.comm = null;
            }
            
            //open
            bool res = false;
            if (null != this.comm)
            {
                res = this.comm.Open(host);
                if (res)
                {
                    this.commStatus = CommStatus.DATA_TRANSFERING_READY;
                }
            }
            return res;
        }


        public void Close()
        {
            // The task is stopped and awaited before commLockObject is taken. Its ReadData takes
            // the same lock, so waiting while holding it would block both threads forever.
            if (this.acqTask != null)
            {
                this.stopFlag = true;
                this.acqTask.Wait();
                this.acqTask = null;
            }

            lock (this.commLockObject)
            {
                if (null != this.comm)
                {
                    this.commStatus = CommStatus.DATA_TRANSFERING_INIT;
                    this.comm.Close();
                    this.comm = null;


                }
            }
        }

        public void SetupOfflineDevice(OsciDevice dev)
        {
            this.offlineDev = dev;
        }


        public CommStatus GetCommStatus()
        {
            return this.commStatus;
        }

        /// <summary>
        /// With no link, both flags and the result stay false.
        /// </summary>
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            isAcq = false;
            isRec = false;

            bool res = false;
            lock (this.commLockObject)
            {
                if (null != this.comm)
                {
                    res = this.comm.GetDevStatus(out isAcq, out isRec);
                }
            }


            return res;
        }

        /// <summary>
        /// Needs a link and no running task, otherwise it returns false without touching the
        /// instrument.
        /// </summary>
        public bool StartAcq(bool startDevRec)
        {
            bool res = false;
            if (this.comm != null && this.acqTask == null)
            {
                // The settings are read from the instrument first so the device description
                // matches the hardware before UpdateCommDevice overlays the offline configuration.
                res = comm.ReceiveSetting();
                if (res)
                {
                    this.UpdateCommDevice();
                }

                bool isAcq = false, isRec = false;
                res = res && this.GetDevStatus(out isAcq, out isRec);
                if (res)
                {
                    //stop acq first
                    if (isAcq)
                    {
                        // Acquisition already running on the instrument is stopped first. acqTask
                        // is null at this point, so StopAcq only stops the instrument.
                        this.StopAcq();
                    }

                    res = this.comm.StartAcq(true);
                    if (res)
                    {
                        this.stopFlag = false;
                        this.commStatus = CommStatus.DATA_TRANSFERING_READY;
                        // Dropping the previous store makes the first packet of this run build a
                        // new one with the current channels and start time.
                        this.memDataProvider = null;
                        this.acqTask = new Task(this.StartAcqMemData);
                        this.acqTask.Start();
                    }
                    else
                    {
                        // When starting fails, the instrument is told to stop again and no task is
                        // launched.
                        this.comm.StopAcq();
                    }

                }
            }



            return res;
        }

        /// <summary>
        /// The instrument is stopped before the task is ended. The task's final read after its loop
        /// can then still collect one packet already sent, which is kept only if its number follows
        /// the last stored one.
        /// </summary>
        public void StopAcq()
        {
            lock (this.commLockObject)
            {
                if (this.comm != null)
                {
                    this.comm.StopAcq();
                }
            }

            if (this.acqTask != null)
            {
                this.stopFlag = true;
                this.acqTask.Wait();
                this.acqTask = null;
            }


           
        }

        public bool StartDevRec()
        {
            return true;
        }

        public void StopDevRec()
        {
        }

        public bool StartDevAcq()
        {
            return true;
        }

        public void StopDevAcq()
        {
        }


        /// <summary>
        /// Can create a link without opening it and passes host straight to the LCD command. A link
        /// created here stays in comm.
        /// </summary>
        public bool TurnDevLcdOn(OsciDeviceType devType, string host)
        {
            bool ret = false;

            lock (this.commLockObject)
            {
                if (null == this.comm && devType == OsciDeviceType.OSCI_WT5000)
                {
                    this.comm = new WT5000Comm();
                }

                if (null != this.comm)
                {
                    ret = this.comm.TurnLcdOn(host);
                }
            }


            return ret;
        }
        public bool TurnDevLcdOff(OsciDeviceType devType, string host)
        {
            bool ret = false;
            lock (this.commLockObject)
            {
                if (null == this.comm && devType == OsciDeviceType.OSCI_WT5000)
                {
                    this.comm = new WT5000Comm();
                }

                if (null != this.comm)
                {
                    ret = this.comm.TurnLcdOff(host);
                }
            }

            return ret;
        }
        /// <summary>
        /// Becomes true once the polling task has stored its first packet.
        /// </summary>
        public bool IsDataProviderConstructed()
        {
            return null != this.memDataProvider;
        }

        public bool GetAcqInterval(out double interval)
        {
            interval = 0.0;
            bool res = false;

            lock (this.dataLockObject)
            {
                if (this.memDataProvider != null)
                {

                    interval = this.memDataProvider.Interval;
                    res = true;
                }

            }
            return res;
        }

        /// <summary>
        /// Fails while nothing has been stored or after COMM_ERROR, and the range then reads 0..0.
        /// </summary>
        public bool GetDataRange(out long startDataNo, out long endDataNo)
        {
            startDataNo = 0;
            endDataNo = 0;

            bool res = false;

            //check range
            lock (this.dataLockObject)
            {
                if (this.memDataProvider != null && this.commStatus != CommStatus.COMM_ERROR)
                {
                    this.memDataProvider.GetDataRange(out startDataNo, out endDataNo);
                    res = true;
                }

            }

            return res;
        }

        /// <summary>
        /// An inverted range returns false. When start is below OriginNo, the request is older than
        /// what memory holds, so dataMissed is set and nothing is returned. After COMM_ERROR the
        /// call fails without flagging missed data, and an empty byte array also counts as failure.
        /// </summary>
        public bool GetData(int chIndex, long startDataNo, long endDataNo, out bool dataMissed, out byte[] dataBytes)
        {

            dataBytes = null;
            dataMissed = false;
            bool res = false;

            if (endDataNo >= startDataNo)
            {
                lock (this.dataLockObject)
                {
                    if (this.memDataProvider == null)
                    {
                    }
                    else if (startDataNo >= this.memDataProvider.OriginNo)
                    {
                        //data remains
                        if (this.commStatus != CommStatus.COMM_ERROR)
                        {
                            this.memDataProvider.GetData(chIndex, startDataNo, endDataNo, out dataBytes);
                            res = dataBytes != null && dataBytes.Length != 0;
                        }

                    }
                    else
                    {
                        dataMissed = true;
                    }
                }

            }

            return res;
        }

        /// <summary>
        /// Until the provider is ready, the defaults (originNo -1, interval 1, empty lists) are
        /// returned with false. originNo is the newest stored sample, NextNo - 1, and originTime is
        /// its timestamp; if NextNo is 500, originNo is 499.
        /// </summary>
        public bool GetMetaData(out List<TagInfo> tags, out long originNo, out DateTime originTime, out double interval, out List<double> scales, out List<double> offsets)
        {
            bool res = false;

            lock (this.dataLockObject)
            {
                tags = new List<TagInfo>();
                originNo = -1;
                originTime = System.DateTime.MinValue;
                interval = 1;
                scales = new List<double>();
                offsets = new List<double>();

                //check range
                if (this.memDataProvider != null && DataProviderHelper.IsDataProviderReady(this.memDataProvider))
                {
                    tags = this.memDataProvider.Tags;
                    originNo = this.memDataProvider.NextNo - 1;
                    this.memDataProvider.GetTime(originNo, out originTime);
                    interval = this.memDataProvider.Interval;
                    scales = FastDataProviderHelper.GetChScales(this.memDataProvider);
                    offsets = FastDataProviderHelper.GetChOffsets(this.memDataProvider);
                    res = true;
                }
            }

            return res;
        }

        public bool SetRange(List<OsciChannel> newRanges)
        {
            return comm.SetRange(newRanges);
        }

        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            return comm.SendCmdList(host, cmdList);
        }
        public bool SendCommand(string cmd)
        {
            lock (this.commLockObject)
            {
                if (null != this.comm)
                {
                    return this.comm.TestSendCommand(cmd);
                }
            }
            return false;
        }

        public IDataProvider GetDataProvider()
        {
            return this.memDataProvider;
        }


        #endregion

        #region IOsciConfig 成员

        public bool SetupMode()
        {
            return comm.SetupMode();
        }

        /// <summary>
        /// Replaces the link's device before sending, so later reads of comm.Device see this
        /// configuration.
        /// </summary>
        public bool SendConfig(OsciDevice device)
        {
            this.comm.Device = device;
            return comm.SendSetting();
        }

        /// <summary>
        /// A null device resends the settings of the current comm.Device.
        /// </summary>
        public bool SendInitSetting(OsciDevice device)
        {
            if (device != null)
            {
                comm.Device = device;
            }

            return comm.SendInitSetting();
        }


        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            lock (this.commLockObject)
            {
                if (this.comm != null)
                {
                    return comm.TestCommand(cmd, out buf);
                }
            }
            return false;
        }

        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            return this.comm.ChannelsShowOrHide(showCHannels, hideCHannels);
        }


        /// <summary>
        /// A null model list receives settings without model filtering. device is null whenever
        /// receiving fails.
        /// </summary>
        public bool RecvConfig(string[] allowedModel, out OsciDevice device)
        {
            bool res = false;
            if (allowedModel != null)
            {
                res = this.comm.ReceiveSetting(allowedModel);
            }
            else
            {
                res = this.comm.ReceiveSetting();
            }


            //update device
            if (res)
            {
                device = this.comm.Device;
            }
            else
            {
                device = null;
            }

            return res;


        }

        #endregion

        #region private operation
        /// <summary>
        /// Body of acqTask. Time is measured in DateTime ticks of 100 ns, so 30,000,000 ticks is 3
        /// s and 2,500,000 ticks is 250 ms.
        /// </summary>
        private void StartAcqMemData()
        {

            if (this.comm == null)
            {
                return;
            }

            // firstWaveDataNo holds the first packet number seen in this run, and lastWaveDataNo
            // the last number accepted or resynced. Both stay -1 until a packet arrives.
            int firstWaveDataNo = -1;
            int lastWaveDataNo = -1; 

            // Holds the tick count of the last poll attempt, which limits reads to one per 250 ms.
            long commIntervalInNano = 0;
            long currentTick = 0;
            // Tick count of the last stored packet. It stays zero until one is stored, which
            // disables the stall check while waiting for the first packet.
            long lastTick = 0;

            while (!this.stopFlag)
            {
                currentTick = DateTime.Now.Ticks;

                // Stall check: more than 3 s without a stored packet ends the loop with
                // COMM_ERROR.
                if (lastTick == 0 || (currentTick - lastTick) < 30000000)               
                {
                    if ((currentTick - commIntervalInNano) > 2500000)
                    {
                        commIntervalInNano = currentTick;

                        byte[] data;
                        DateTime acqTime;
                        int waveDataNo, waveDataNum, waveDataSize;


                        // ReadData returns false when no packet is ready, and the loop then waits
                        // for the next 250 ms slot.
                        if (ReadData(out data, out acqTime, out waveDataNo, out waveDataNum, out waveDataSize))
                        {
                            if (firstWaveDataNo < 0)
                            {
                                firstWaveDataNo = waveDataNo;
                            }

                            // lastWaveDataNo stays non-positive until a packet numbered above zero
                            // is accepted, so until then every packet is stored without a sequence
                            // check.
                            if (lastWaveDataNo > 0)
                            {
                                // Only a packet exactly one step ahead is stored; with waveNoDiff
                                // 5 and a last number of 40, packet 45 is stored and refreshes
                                // lastTick.
                                if (waveDataNo == (lastWaveDataNo + this.waveNoDiff))
                                {
                                        

                                    lastWaveDataNo = waveDataNo;
                                    this.UpdateMemData(acqTime, data, waveDataNum, waveDataSize);

                                    //successful, update lastTick
                                    lastTick = currentTick;

                                }
                                else
                                {                                    
                                    //Packet dropped
                                    if (firstWaveDataNo > 0 && (waveDataNo - lastWaveDataNo) > this.waveNoDiff)
                                    {
                                        // A forward jump larger than one step means packets were
                                        // lost; with step 5, going from 40 to 55 ends the run with
                                        // COMM_ERROR and the stored data stops growing.
                                        commStatus = CommStatus.COMM_ERROR;

                                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("CommError happened in WT5000Controller due to uncontinuous waveNo. StartWaveDataNo:{0}, lastWaveDataNo:{1} ,nextWaveDataNo:{2}", firstWaveDataNo, lastWaveDataNo, waveDataNo));

                                            break;


                                    }
                                    else
                                    { 
                                        // A backward jump, a jump smaller than one step, or any
                                        // jump when the first number was not positive only resyncs
                                        // to the new number. That packet is not stored and
                                        // lastTick is not refreshed.
                                        lastWaveDataNo = waveDataNo;
                                    }
                                }

                            }
                            else
                            {
                                // The first usable packet is stored unconditionally and becomes
                                // the base for later sequence checks.
                                lastWaveDataNo = waveDataNo;
                                this.UpdateMemData(acqTime, data, waveDataNum, waveDataSize);

                                //successful, update lastTick
                                lastTick = currentTick;
                            }
                        }


                    }
                    else
                    {
                        // Between poll slots the task sleeps briefly instead of spinning.
                        Thread.Sleep(10);
                    }


                }
                else
                {
                    // Logs the packet numbers seen so far before ending the loop.
                    commStatus = CommStatus.COMM_ERROR;

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("CommError happened. StartWaveDataNo:{0}, lastWaveDataNo:{1}", firstWaveDataNo, lastWaveDataNo));
                    
                    break;
                }
            }

            //try to write dataprovider but wait time is not enough: here get another data

            //Here we stop acq while oscilloscope is sending data and top level controller notifies not data showing, and closes comm.
            //But lastly data missed. So enable read data once more.
            if (this.commStatus != CommStatus.COMM_ERROR)
            {

                // After a normal stop, one more read collects a packet that arrived during the
                // stop. It is stored only when both tracked numbers are positive and it follows
                // the last accepted number exactly.
                byte[] data;
                DateTime acqTime;
                int waveDataNo, waveDataNum, waveDataSize;

                if (ReadData(out data, out acqTime, out waveDataNo, out waveDataNum, out waveDataSize))
                {
                    if(lastWaveDataNo > 0 && firstWaveDataNo > 0 && waveDataNo == lastWaveDataNo + this.waveNoDiff)
                    {
                        this.UpdateMemData(acqTime, data, waveDataNum, waveDataSize);
                    }
                    
                }
                
            }
        }



        /// <summary>
        /// Builds the store with one tag per device channel. interval is the reciprocal of the
        /// channel sample rate, and scaledChNum is round(20 / interval), that is 20 times the rate:
        /// at 10 samples/s, interval is 0.1 and scaledChNum is 200.
        /// </summary>
        private bool ConstructDataProvider(DateTime startTime)
        {
            bool res = false;
            List<TagInfo> tags = this.MakeTagInfos();

            if (tags != null)
            {
                double interval = 1.0 / this.comm.Device.GetChannelsSampleRate();
                int scaledChNum = (int)Math.Round(20 * 1 / interval);
                this.memDataProvider = new MemDataProvider(tags, 0, startTime, interval, scaledChNum, false, true);


                //enable fast 
                int chNum = tags.Count;
                // Scale and Offset are copied by position. This lines up because MakeTagInfos
                // built the tags in the order of the device channels.
                for (int i = 0; i < chNum; i++)
                {
                    FastChannelData fast = this.memDataProvider.GetChannel(i) as FastChannelData;
                    if (fast != null)
                    {
                        fast.Scale = this.comm.Device.Channels[i].Scale;
                        fast.Offset = this.comm.Device.Channels[i].Offset;
                    }
                }


                res = true;
            }

            return res;
        }

        /// <summary>
        /// Matches channels by ChNo and SubChNo, and offline channels without a match keep their
        /// own values. The offline device object itself then becomes comm.Device, so later changes
        /// to it reach the link.
        /// </summary>
        private void UpdateCommDevice()
        {
            if (this.offlineDev != null && this.comm.Device != null)
            {
                //save scales, offsets
                foreach (OsciChannel ch in this.offlineDev.Channels)
                {
                    OsciChannel other = this.comm.Device.Channels.Find(c => c.CompareTo(ch.ChNo, ch.SubChNo));
                    if (other != null)
                    {
                        ch.Scale = other.Scale;
                        ch.Offset = other.Offset;
                    }
                }

                this.comm.Device = this.offlineDev;
            }
        }


        /// <summary>
        /// Returns null without a link; otherwise one tag per channel in device order, so each tag
        /// index equals its channel's position.
        /// </summary>
        private List<TagInfo> MakeTagInfos()
        {
            List<TagInfo> tags = null;
            if (this.comm != null)
            {


                int enabledChNum = this.comm.Device.Channels.Count;
               
                tags = new List<TagInfo>(enabledChNum);

                for (int i = 0; i < enabledChNum; i++)
                {

                    tags.Add(Convert(i, this.comm.Device.Channels[i]));
                }


            }

            return tags;
        }

        /// <summary>
        /// The channel label serves as both tag number and comment. The display range is fixed at
        /// ±30000 with six decimals, and all four alarm slots are set to none.
        /// </summary>
        private TagInfo Convert(int tagIndex, OsciChannel ch)
        {
            TagInfo tag = new TagInfo()
            {
                index = (short)tagIndex,
                devIndex = 0,
                devChNo = tagIndex,
                dataType = (int)DataType.ADT_FLOAT,
                decimalPoint = 6,
                tagNo = ch.ChLabel,
                tagComment = ch.ChLabel,
                channelInfo = new ChannelInfo()
                {
                    no = tagIndex,
                    type = (int)TagProperties.TAG_PROPERTY_MEASUREMENT,
                    decimalPoint = 6,
                    min = -30000.0,
                    max = 30000.0,
                    origMin = 0,
                    origMax = 0,
                    rangeMin = 0,
                    rangeMax = 0,
                    tagNo = ch.ChLabel,
                    tagComment = ch.ChLabel,
                    unit = ch.Unit,
                    alarmTypes = new short[4],
                    alarmValues = new double[4]
                }
            };


            for (int i = 0; i < 4; i++)
            {
                tag.channelInfo.alarmTypes[i] = (short)CHAlarmTypes.CH_ALARM_NONE;
                tag.channelInfo.alarmValues[i] = 0D;
            }

            return tag;
        }


        /// <summary>
        /// Readiness is checked first so a read is attempted only when a packet is waiting. Both
        /// steps run under commLockObject so caller commands cannot interleave with them. When no
        /// packet is ready, the outputs get placeholders with waveDataNo -1.
        /// </summary>
        private bool ReadData( out byte[] data, out DateTime time, out int waveDataNo, out int waveDataNum, out int waveDataSize)
        {

            bool res = false;

            lock (this.commLockObject)
            {
                res = this.comm.IsDataReady();
                if (res)
                {
                    res = this.comm.ReadData(out data, out time, out waveDataNo, out waveDataNum, out waveDataSize);
                }
                else
                {
                    data = null;
                    time = DateTime.MinValue;
                    waveDataNo = -1;
                    waveDataNum = 0;
                    waveDataSize = 0;
                }
                
            }

            return res;

        }

        /// <summary>
        /// Called only from the polling task. The first packet builds the store, stamped with that
        /// packet's time, and sets StartTime. Each packet is appended at NextNo, so sample numbers
        /// stay contiguous whatever the packet numbers were.
        /// </summary>
        private void UpdateMemData(DateTime waveDataTime, byte[] data, int waveDataNum, int waveDataSize)
        {
            
            lock (this.dataLockObject)
            {

                if (this.memDataProvider == null)
                {
                    this.ConstructDataProvider(waveDataTime);
                    this.StartTime = waveDataTime;
                }

                //NOTICE dataNo is agree with client's expression

                this.AppendData(this.memDataProvider.NextNo, data, waveDataNum, waveDataSize);
                
            }
        }

        private void AppendData_old(long dataNo, byte[] dataBytes, int waveDataNum, int waveDataSize)
        {
            int chNum = this.memDataProvider.TagNum;

            List<List<short>> shorts = new List<List<short>>();
            for(int k = 0;k < chNum; k++)
            {
                shorts.Add(new List<short>());
            }
  
            //calc the real data of each sample point
            int offsetDataSize = ((waveDataSize + 31) / 32) * 32 + 32;
            int dataOffset;
            for (int chIndex = 0; chIndex < chNum; chIndex++)
            {
                FastChannelData channel = this.memDataProvider.GetChannel(chIndex) as FastChannelData;

                dataOffset = offsetDataSize * chIndex;
                for (int j = 0; j < waveDataNum; j++)
                {
                    float wD = (float)BitConverter.ToSingle(dataBytes, dataOffset);

                    short wDs = 0; ;
                    if (channel.Scale > 0)
                    {
                        int wDsS = (int)(wD / channel.Scale);
                        if (wDsS > short.MaxValue)
                        {
                            wDs = short.MinValue;
                        }
                        else if (wDsS < -short.MaxValue)
                        {
                            wDs = short.MinValue;
                        }
                        else
                        {
                            wDs = (short)wDsS;
                        }
                    }
                    else
                    {
                        wDs = short.MinValue;
                    }

                    shorts[chIndex].Add(wDs);

                    dataOffset += 4;
                }


            }


            //Writedata once again
            for (int chIndex = 0; chIndex < chNum; chIndex++)
            {
                FastChannelData channel = this.memDataProvider.GetChannel(chIndex) as FastChannelData;

                channel.AppendData(dataNo, shorts[chIndex], null);

                channel.CompressData();
                channel.LimitDataNum();
            }
        }

        /// <summary>
        /// Each packet holds one block per channel. The block stride rounds waveDataSize up to a
        /// multiple of 32 and adds 32: 100 bytes gives 128 + 32 = 160, so channel 2 starts at byte
        /// 320. Channels are decoded in parallel and then appended in channel order.
        /// </summary>
        private void AppendData(long dataNo, byte[] dataBytes, int waveDataNum, int waveDataSize)
        {
           

            int chNum = this.memDataProvider.TagNum;

            int offsetDataSize = ((waveDataSize + 31) / 32) * 32 + 32;
            Task<List<short>>[] tasks = new Task<List<short>>[chNum];

            for (int i = 0; i < chNum; i++)
            {
                // Copies the loop variable so each lambda gets its own channel index.
                int tempChIndex = i;

                tasks[i] = Task<List<short>>.Factory.StartNew(() =>
                {
                    return this.GetShortList(dataBytes, tempChIndex, offsetDataSize, waveDataNum);
                });
            }

            // All conversions must finish before appending, so every channel receives its list for
            // the same dataNo.
            Task.WaitAll(tasks);

            //Writedata once again
            for (int chIndex = 0; chIndex < chNum; chIndex++)
            {
                FastChannelData channel = this.memDataProvider.GetChannel(chIndex) as FastChannelData;

                channel.AppendData(dataNo, tasks[chIndex].Result, null);

                // Each channel is compressed and trimmed after every append.
                channel.CompressData();
                channel.LimitDataNum();
            }
        }

        /// <summary>
        /// Reads waveDataNum 4-byte floats from the channel's block and divides each by Scale,
        /// truncating toward zero; 1.2345 with Scale 0.001 gives 1234.
        /// </summary>
        private List<short> GetShortList(byte[] dataBytes, int chIndex, int offsetDataSize, int waveDataNum)
        {
            List<short> res = new List<short>();

            //calc the real data of each sample point
            FastChannelData channel = this.memDataProvider.GetChannel(chIndex) as FastChannelData;

            int dataOffset = offsetDataSize * chIndex;
            for (int j = 0; j < waveDataNum; j++)
            {
                float wD = BitConverter.ToSingle(dataBytes, dataOffset);

                short wDs = 0; ;

                // A non-positive Scale cannot convert, so the sample is stored as -32768.
                if (channel.Scale > 0)
                {
                    int wDsS = (int)(wD / channel.Scale);

                    // Results are clamped to ±32766, so 40 with Scale 0.001 gives 40000 and is
                    // stored as 32766. -32768 therefore appears only in the non-positive Scale
                    // case.
                    if (wDsS >= short.MaxValue)
                    {
                        wDs = short.MaxValue - 1;
                    }
                    else if (wDsS <= -short.MaxValue)
                    {
                        wDs = -short.MaxValue + 1;
                    }
                    else
                    {
                        wDs = (short)wDsS;
                    }
                }
                else
                {
                    //要么范围外， 要么有大数。
                    wDs = -32768;
                }

                res.Add(wDs);

                dataOffset += 4;
            }


            return res;
        }

        
        #endregion

        /// <summary>
        /// Always reports OSCI_WT5000, whatever link is open.
        /// </summary>
        public OsciDeviceType GetDevType()
        {
            return OsciDeviceType.OSCI_WT5000;
        }
    }
}

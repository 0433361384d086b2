/*
 * Drives a ZLGPA5000 device through a ZLGPA5000Comm and buffers its waveforms in an in-memory data
 * provider for readers. Open creates the comm. StartAcq reads the device settings, merges in any
 * offline device, starts acquisition on the device and launches a background task. That task polls
 * the device, drains data blocks while none are reported lost, and appends each block to the
 * provider, which it builds when the first block arrives. Readers such as GetData, GetDataRange
 * and GetMetaData use the provider under a data lock, while the status, command, read and
 * lost-count calls to the comm are serialized under a comm lock; StopAcq and Close raise the stop
 * flag and wait for the task to finish.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;

namespace MelviRix.Osci
{
    public class ZLGPA5000Controller : IOsciController
    {
        /// <summary>
        /// Open link to the device; null until Open succeeds and again after Close. ReadData and
        /// GetLostDataCount use it without a null check, so it must not be cleared while the
        /// acquisition task runs.
        /// </summary>
        private ZLGPA5000Comm comm = null;
        /// <summary>
        /// Device description supplied by SetupOfflineDevice; when set, UpdateCommDevice makes it
        /// the comm's device after copying the live scale and offset values into it.
        /// </summary>
        private OsciDevice offlineDev = null;

        /// <summary>
        /// Background task running StartAcqMemData; a non-null value also makes StartAcq refuse to
        /// start a second acquisition.
        /// </summary>
        private Task acqTask = null;
        /// <summary>
        /// Loop condition for the acquisition task; true means stop. It is cleared only just before
        /// the task is started.
        /// </summary>
        private bool stopFlag = true;

        /// <summary>
        /// Buffered samples; null until the first block arrives after StartAcq, which resets it so
        /// each acquisition gets a new provider with its own StartTime.
        /// </summary>
        MemDataProvider memDataProvider = null;
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Set to ExceptionErrorComm by the acquisition task when the device reports lost data; in
        /// that state GetDataRange and GetData return false even though the provider still exists.
        /// </summary>
        CommStatus commStatus = CommStatus.CloseComm;
        /// <summary>
        /// Serializes the comm calls made from the caller's thread and from the acquisition task.
        /// </summary>
        private object commLockObject;
        /// <summary>
        /// Guards memDataProvider between the acquisition task, which creates and appends to it,
        /// and the reader methods.
        /// </summary>
        private object dataLockObject;

        /// <summary>
        /// Leaves the controller closed and idle; StartTime stays at MinValue until the first data
        /// block arrives.
        /// </summary>
        public ZLGPA5000Controller()
        {
            StartTime = DateTime.MinValue;
            comm = null;
            offlineDev = null;
            acqTask = null;
            stopFlag = true;
            memDataProvider = null;
            commStatus = CommStatus.CloseComm;
            commLockObject = new object();
            dataLockObject = new object();

        }

        //통신열기
        public bool Open(string host, OsciDeviceType devType = OsciDeviceType.ZLGPA5000)
        {
            // Reopening first runs Close, which also stops a running acquisition task.
            if (comm != null)
            {
                Close();
            }

            // Only the ZLGPA5000 type gets a comm; any other type leaves comm null, so Open
            // returns false.
            if (devType == OsciDeviceType.ZLGPA5000)
                comm = new ZLGPA5000Comm();
            else
                comm = null;

            bool result = false;
            if (comm != null)
            {
                result = comm.Open(host);
                if (result)
                {
                    commStatus = CommStatus.OpenComm;
                }
            }
            return result;
        }

        //통신닫기
        public void Close()
        {
            // The task must end before comm is cleared, because its reads go through comm without
            // a null check.
            if (acqTask != null)
            {
                stopFlag = true;
                acqTask.Wait(); 
                acqTask = null;
            }

            lock (commLockObject)
            {
                if (comm != null)
                {
                    commStatus = CommStatus.CloseComm;
                    comm.Close();
                    comm = null;
                }
            }
        }

        //가상장치기지 설정
        public void SetupOfflineDevice(OsciDevice dev)
        {
            offlineDev = dev;
        }

        //통신상태 얻기
        public CommStatus GetCommStatus()
        {
            return commStatus;
        }

        //장치상태 얻기
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            // With no open comm, both flags stay false and the method returns false.
            isAcq = false;
            isRec = false;

            bool result = false;
            lock (commLockObject)
            {
                if (comm != null)
                {
                    result = comm.GetDevStatus(out isAcq, out isRec);
                }
            }

            return result;
        }

        //자료획득시작
        public bool StartAcq(bool startDevRec)
        {
            // Order: reject if a task already runs, pull the device settings, merge the offline
            // device, query the status, stop any acquisition already running on the device, then
            // start it again with a fresh task.
            bool result = false;
            if (comm != null)
            {
                if (acqTask != null)
                    return result;

                //파라메터 받기
                result = comm.ReceiveSetting();
                if (result)
                {
                    // Runs only when the settings were received, so the offline device takes the
                    // freshly read scales.
                    UpdateCommDevice();
                }

                bool isAcq = false, isRec = false;
                // The short-circuit skips the status query when reading the settings failed.
                result = result && GetDevStatus(out isAcq, out isRec);
                if (result)
                {
                    if (isAcq)
                    {
                        // Here acqTask is null, so this only stops acquisition on the device
                        // itself.
                        StopAcq();
                    }

                    //자료획득, 파형저장 시작
                    result = comm.StartAcq(true);
                    if (result)
                    {
                        stopFlag = false;
                        commStatus = CommStatus.OpenComm;
                        // Dropping the old provider makes the first block of this run rebuild it
                        // with a new StartTime and numbering from zero.
                        memDataProvider = null;

                        acqTask = new Task(StartAcqMemData);
                        acqTask.Start();
                    }
                    else
                    {
                        // On a failed start the device is told to stop, so it is not left
                        // half-started.
                        comm.StopAcq();
                    }
                }
            }
            return result;
        }

        //자료획득, 파형저장 중지
        public void StopAcq()
        {
            // The device is stopped before waiting on the task, so the task's final read after its
            // loop sees whatever data remains.
            lock (commLockObject)
            {
                if (comm != null)
                {
                    comm.StopAcq();
                }
            }

            if (acqTask != null)
            {
                stopFlag = true;
                acqTask.Wait();
                acqTask = null;
            }
        }

        //중단없는 파형 다운로드 시작
        public bool StartDevRec()
        {
            return true;
        }

        //중단없는 파형 다운로드 중지
        public void StopDevRec()
        {

        }

        //Osci 자료획득 시작
        public bool StartDevAcq()
        {
            return true;
        }

        //Osci 자료획득 중지
        public void StopDevAcq()
        {
        }

        //장치 LCD 켜기
        public bool TurnDevLcdOn(OsciDeviceType devType, string host)
        {
            return true;
        }

        //장치 LCD 끄기
        public bool TurnDevLcdOff(OsciDeviceType devType, string host)
        {
            return true;
        }

        //획득자료기지 구성유무 검사
        public bool IsDataProviderConstructed()
        {
            return memDataProvider != null;

        }

        //획득간격(초단위정밀도)
        public bool GetAcqInterval(out double interval)
        {
            interval = 0.0;
            bool result = false;

            lock (dataLockObject)
            {
                // Before the first block has arrived there is no provider, so the method returns
                // false with interval 0.0.
                if (memDataProvider != null)
                {
                    interval = memDataProvider.Interval;
                    result = true;
                }
            }
            return result;
        }

        //획득된 자료번호범위(초단위정밀도)
        public bool GetDataRange(out long startDataNo, out long endDataNo)
        {
            startDataNo = 0;
            endDataNo = 0;

            bool result = false;
            lock (dataLockObject)
            {
                if (memDataProvider != null)
                {
                    if (commStatus != CommStatus.ExceptionErrorComm)
                    {
                        memDataProvider.GetDataRange(out startDataNo, out endDataNo);
                        result = true;
                    }
                }
            }

            return result;
        }

        //매개변수 startDataNo, endDataNo에 해당되는 제정채널 자료얻기
        public bool GetData(int chIndex, long startDataNo, long endDataNo, out bool dataMissed, out byte[] dataBytes)
        {
            dataBytes = null;
            dataMissed = false;
            bool result = false;

            // A reversed range returns false with dataMissed left false.
            if (endDataNo >= startDataNo)
            {
                lock (dataLockObject)
                {
                    if (memDataProvider != null)
                    {
                        // A start number below the provider's OriginNo is reported through
                        // dataMissed instead of a read; the result stays false.
                        if (startDataNo >= memDataProvider.OriginNo)
                        {
                            if (commStatus != CommStatus.ExceptionErrorComm)
                            {
                                memDataProvider.GetData(chIndex, startDataNo, endDataNo, out dataBytes);
                                // An empty or null buffer from the provider counts as failure.
                                result = (dataBytes != null && dataBytes.Length > 0);
                            }
                        }
                        else
                        {
                            dataMissed = true;
                        }
                    }
                }
            }
            return result;
        }

        //채널의 측정범위 설정
        public bool SetRange(List<OsciChannel> newRanges)
        {
            // Not guarded by comm lock or a null check, unlike SendCommand and TestCommand.
            return comm.SetRange(newRanges);
        }


        //명령어 일람표를 이용해 OSCI 명령을 송신한다.
        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            return comm.SendCmdList(host, cmdList);
        }

        //단일명령 송신
        public bool SendCommand(string cmd)
        {
            bool result = false;
            lock (commLockObject)
            {
                if (comm != null)
                {
                    // Sends without reading a reply, unlike TestCommand.
                    result = comm.TestSendCommand(cmd);
                }
            }
            return result;
        }

        //단일명령 송신과 수신
        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            bool result = false;
            lock(commLockObject)
            {
                if (comm != null)
                {
                    result = comm.TestCommand(cmd, out buf);
                }
            }
            return result;
        }

        //자료기지 얻기
        public IDataProvider GetDataProvider()
        {
            return memDataProvider as IDataProvider;
        }

        //파형분석에 필요한 메타자료 얻기
        public bool GetMetaData(out List<TagInfo> tags, out long originNo, out DateTime originTime,
            out double interval, out List<double> scales, out List<double> offsets)
        {
            // The outputs are filled with defaults inside the lock, so a false result still
            // returns empty lists, originNo -1 and interval 1.0.
            bool result = false;
            lock (dataLockObject)
            {
                //초기화
                tags = new List<MelviRix.Data.Core.TagInfo>();
                originNo = -1;
                originTime = DateTime.MinValue;
                interval = 1.0;
                scales = new List<double>();
                offsets = new List<double>();

                if (memDataProvider != null)
                {
                    if (DataProviderHelper.IsDataProviderReady(memDataProvider as IDataProvider))
                    {
                        tags = memDataProvider.Tags;
                        // originNo is one below NextNo, and originTime is the provider's time for
                        // that number.
                        originNo = memDataProvider.NextNo - 1;
                        memDataProvider.GetTime(originNo, out originTime);
                        interval = memDataProvider.Interval;
                        scales = FastDataProviderHelper.GetChScales(memDataProvider);
                        offsets = FastDataProviderHelper.GetChOffsets(memDataProvider);
                        result = true;
                    }
                }
                
            }
            return result;
        }


        //자료 획득 태스크
        private void StartAcqMemData()
        {
            // The loop reads only when more than 20000 ticks have passed since the last burst and
            // sleeps 1 ms otherwise. A zero lost count lets it drain every available block; a
            // nonzero count stops the task and marks the comm as failed.
            if (comm != null)
            {
                // Starting at zero makes the first pass read right away.
                long ticks = 0;
                while (!stopFlag)
                {
                    long nowTicks = 0;
                    {
                        DateTime now = DateTime.Now;
                        nowTicks = now.Ticks;
                        if ((nowTicks - ticks) > 20000) // 2ms 보다 크면 읽는다!
                        {
                            // A nonzero count seen before a burst ends the task; one seen during a
                            // burst only ends that burst after logging, and the next pass then
                            // checks it again.
                            int nLostDataCount = this.GetLostDataCount();
                            if (nLostDataCount == 0)
                            {
                                ticks = nowTicks;

                                byte[] data = null;
                                int readCount = 0;
                                while (ReadData(out data))
                                {
                                    long ticksNow = DateTime.Now.Ticks;

                                    //자료기지에 추가
                                    UpdateMemData(data);

                                    readCount++;

                                    nLostDataCount = this.GetLostDataCount();
                                    if (nLostDataCount != 0)           // Data Lost occured!
                                    {
                                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Lost Data {0}", nLostDataCount));

                                        break;
                                    }
                                }
                            }
                            else
                            {
                                commStatus = CommStatus.ExceptionErrorComm;
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("CommError happened. Lost Data {0}", nLostDataCount));

                                break;
                            }
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                    }
                }

                // After a normal stop, one last block is read so data produced before the device
                // stopped is not left behind.
                if (commStatus != CommStatus.ExceptionErrorComm)
                {
                    byte[] data = null;
                    if (ReadData(out data))
                    {
                        //자료기지에 추가
                        UpdateMemData(data);
                    }
                }
            }
        }

        //자료기지 구성
        private bool ConstructDataProvider(DateTime startTime)
        {
            bool result = false;
            List<TagInfo> tags = MakeTagInfos();
            if (tags != null)
            {
                //샘플사이의 초단위간격계산
                double interval = 1.0 / (double)comm.Device.GetChannelsSampleRate();

                // Sets the provider block count to the number of samples in 20 seconds; for
                // example a 1000 Hz sample rate gives an interval of 0.001 s and 20.0 / 0.001 =
                // 20000.
                int blockCountPerPeriod = (int)Math.Round(20.0 / interval);

                //자료기지 설정
                memDataProvider = new MemDataProvider(tags, 0, startTime, interval, blockCountPerPeriod, false, true);


                //TagInfo에서 ChangeAmp을 받을 수 없기때문에 자료기지생성후 갱신해준다.
                int tagCount = tags.Count;
                for (int tagIndex = 0; tagIndex < tagCount; tagIndex++)
                {
                    // Channels that are not FastChannelData keep the provider's default scale and
                    // offset.
                    if (this.memDataProvider.GetChannel(tagIndex) is FastChannelData channelData)
                    {
                        channelData.Scale = comm.Device.Channels[tagIndex].Scale;
                        channelData.Offset = comm.Device.Channels[tagIndex].Offset;
                    }
                }

                result = true;
            }
            return result;
        }

        //장치모듈정보 갱신
        private void UpdateCommDevice()
        {
            // Without an offline device, comm.Device stays as read from the device.
            if (offlineDev != null)
            {
                if (comm.Device != null)
                {
                    //채널별 변환계수 설정!
                    foreach (OsciChannel ch in offlineDev.Channels)
                    {
                        // Channels are matched by ChNo and SubChNo; an offline channel with no
                        // match keeps its own Scale and Offset.
                        OsciChannel _ch = comm.Device.Channels.Find(c => c.CompareTo(ch.ChNo, ch.SubChNo));
                        if (_ch != null)
                        {
                            ch.Scale = _ch.Scale;
                            ch.Offset = _ch.Offset;
                        }
                    }
                    // From here on, the tag list, channel count and sample rate come from the
                    // offline device.
                    comm.Device = offlineDev;
                }
            }
        }

        //메타꼬리표
        private List<TagInfo> MakeTagInfos()
        {
            List<TagInfo> tags = null;
            if (comm != null)
            {
                // One tag per device channel, in channel order, so tag index equals channel index
                // in AppendData and GetShortList.
                int tagCount = comm.Device.Channels.Count;
                tags = new List<TagInfo>(tagCount);
                for (int tagIndex = 0; tagIndex < tagCount; tagIndex++)
                {
                    tags.Add(Convert(tagIndex, comm.Device.Channels[tagIndex]));
                }

            }
            return tags;
        }

        private TagInfo Convert(int tagIndex, OsciChannel ch)
        {
            // Every tag takes its tag number, comment and unit from the channel label and unit,
            // with channel limits fixed at -30000 to 30000 and no alarms.
            TagInfo tagInfo = new TagInfo()
            {
                index = (short)tagIndex,
                devIndex = 0,
                devChNo = tagIndex,
                dataType = 1028,
                decimalPoint = 6,
                tagNo = ch.ChLabel,
                tagComment = ch.ChLabel,
                channelInfo = new ChannelInfo()
                {
                    no = tagIndex,
                    type = 260,
                    decimalPoint = 6,
                    min = -30000.0,
                    max = 30000.0,
                    origMin = 0.0,
                    origMax = 0.0,
                    rangeMin = 0.0,
                    rangeMax = 0.0,
                    tagNo = ch.ChLabel,
                    tagComment = ch.ChLabel,
                    unit = ch.Unit,
                    alarmTypes = new short[4],
                    alarmValues = new double[4]
                }
            };

            for (int i = 0; i < 4; i++)
            {
                tagInfo.channelInfo.alarmTypes[i] = 0;
                tagInfo.channelInfo.alarmValues[i] = 0.0;
            }
            return tagInfo;
        }

        //지연된 자료블로크갯수 얻기
        private int GetLostDataCount()
        {
            // Holding the comm lock keeps this query from overlapping a command sent from another
            // thread.
            int nLostDataCount = -1;
            lock (commLockObject)
            {
                nLostDataCount = comm.GetLostDataCount();
            }
            return nLostDataCount;
        }

        //자료 받기
        private bool ReadData(out byte[] data)
        {
            bool bResult = false;
            lock (commLockObject)
            {
                bResult = comm.ReadData(out data);
            }
            return bResult;
        }

        //메모리 자료기지 갱신
        private void UpdateMemData(byte[] data)
        {
            // Creating the provider inside the same lock as the append keeps readers from seeing
            // it before its first data.
            lock (dataLockObject)
            {
                //자료기지가 구성되지 않은 경우 첫번째 받은 자료의 시간를 기준으로하여 자료기지를 구성한다.
                if (memDataProvider == null)
                {
                    this.StartTime = DateTime.Now;
                    this.ConstructDataProvider(this.StartTime);
                }

                //수신된 자료들을 자료기지에 추가합니다.
                AppendData(memDataProvider.NextNo, data);
            }
        }

        /// <summary>
        /// ZLG 자료 갱신
        /// </summary>
        private void AppendData(long dataNo, byte[] dataBytes)
        {
            // Each block holds 8000 bytes per channel, one channel after another, and each
            // channel's slice is 2000 four-byte floats (2000 * 4 = 8000).
            int tagCount = memDataProvider.TagNum;
            int offsetDataSize = 8000;

            // Channels are converted in parallel, but they are appended in order only after all
            // conversions finish, so every channel gets the same dataNo.
            Task<List<short>>[] tasks = new Task<List<short>>[tagCount];
            for (int chIndex = 0; chIndex < tagCount; chIndex++)
            {
                int tcindex = chIndex;
                tasks[tcindex] = Task<List<short>>.Factory.StartNew(() => { return GetShortList(dataBytes, tcindex, offsetDataSize, 2000); });
            }
            Task.WaitAll(tasks);

            for (int chIndex = 0; chIndex < tagCount; chIndex++)
            {
                FastChannelData ch = memDataProvider.GetChannel(chIndex) as FastChannelData;
                // After appending, each channel is compressed and then trimmed with LimitDataNum.
                ch.AppendData(dataNo, tasks[chIndex].Result, null);
                ch.CompressData();
                ch.LimitDataNum();

            }
        }

        /// <summary>
        /// Turns a channel's floats into shorts by dividing by the channel scale and truncating
        /// toward zero. For example 1.5 with scale 0.001 gives 1500; 40.0 gives 40000, which is
        /// clamped to 32766; -40.0 clamps to -32766. A scale of zero or less writes -32768 for
        /// every sample.
        /// </summary>
        private List<short> GetShortList(byte[] dataBytes, int chIndex, int offsetDataSize, int waveDataNum)
        {
            List<short> waveDataList = new List<short>();
            FastChannelData ch = memDataProvider.GetChannel(chIndex) as FastChannelData;
            // The channel's slice starts at chIndex * 8000 bytes; channel 2, for example, starts
            // at byte 16000.
            int index = (offsetDataSize * chIndex);
            for (int j = 0; j < waveDataNum; j++)
            {
                float fWaveData = System.BitConverter.ToSingle(dataBytes, index);
                short sWaveData = (short)0;
                if (ch.Scale > 0)
                {
                    int iTemp = (int)(fWaveData / ch.Scale);
                    if (iTemp >= 32767)
                    {
                        sWaveData = (short)(32766);
                    }
                    else if (iTemp <= -32767)
                    {
                        sWaveData = (short)(-32766);
                    }
                    else
                    {
                        sWaveData = (short)iTemp;
                    }
                }
                else
                {
                    sWaveData = (short)(-32768);
                }
                waveDataList.Add(sWaveData);
                index += 4;
            }

            return waveDataList;
        }


        public OsciDeviceType GetDevType()
        {
            return OsciDeviceType.ZLGPA5000;
        }
    }
}

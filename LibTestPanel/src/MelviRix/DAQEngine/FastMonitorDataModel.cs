/*
 * Streams live samples from an acquisition controller into an in-memory data provider and, while
 * recording, into a series of numbered WVF files. Setup stores the host, device type and rates and
 * hooks OnScan onto a ScanThread. StartMonitor opens the controller and starts that thread, whose
 * 50 ms ticks run UpdateDataOnScan. Each tick pulls the new sample range for every channel,
 * appends it to memory and, when recording, writes a copy reduced to the file rate into
 * fileDataProvider. When a file reaches splitDataNum samples, SplitDataFile opens the next name
 * and closes the old file on a background task. lockObject guards status changes, the PC-time
 * handoff and the append steps shared by the scan thread and callers.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Osci;

using MelviRix.Log;
using MelviRix.Data.WVFFile;
using System.Threading.Tasks;

namespace MelviRix.DAQEngine
{
    /// <summary>
    /// Holds both providers, the controller and the run status; nearly every operation needs Setup
    /// and UpdateDevice to have run first, because the controller and the device's channel list are
    /// only set there.
    /// </summary>
    public class FastMonitorDataModel : MelviRix.DAQEngine.IMonitorDataModel
    {
        /// <summary>
        /// Fires OnScan every 50 ms once Start is called; OnScan is attached by Setup, not by the
        /// constructor.
        /// </summary>
        private ScanThread updateDataThread = new ScanThread();
        private object lockObject = new object();

        protected string osciHost = "";
        /// <summary>
        /// The name the next file will be written to; NewDataFile advances it after each open,
        /// while RecordingFileFullPath keeps the name of the file now being written.
        /// </summary>
        public string DataFileFullPath { get; set; } = "";
        public string RecordingFileFullPath { get; private set; } = "";
        protected string workFolder = "";

        protected OsciDevice device = null;
        protected OsciDeviceType deviceType;

        protected int updateRate;
        /// <summary>
        /// Samples per file at the file rate, fileSampleRate * 1000 * splitDataSeconds; the
        /// defaults 100 and 60 give 6,000,000.
        /// </summary>
        protected int splitDataNum;
        protected int fileSampleRate;
        protected int splitDataSeconds;

        private string recordDataFolder = "";
        private string recordDataFile = "";

        protected long timerCount;

        /// <summary>
        /// DateTime.MinValue means no sync is pending; any other value is consumed once by the next
        /// scan.
        /// </summary>
        protected DateTime syncPCTime = DateTime.MinValue;
        protected bool usePCTime;
        /// <summary>
        /// Offset between controller sample numbers and memDataProvider numbers: a controller
        /// number minus diffDataNum gives the buffer number. It stays 0 unless a PC-time rebuild
        /// sets it.
        /// </summary>
        protected long diffDataNum = 0;

        protected MemDataProvider memDataProvider = null;
        protected WVFFileDataProvider fileDataProvider = null;

        protected DisplaySetting displaySetting = null;
        /// <summary>
        /// Buffer sample number (already shifted by diffDataNum) at which the current file begins.
        /// </summary>
        protected long recordStartNo;
        /// <summary>
        /// File position where the next decimated batch goes; refreshed from
        /// fileDataProvider.NextNo after every batch.
        /// </summary>
        protected long recordDataNo;

        private MelviRix.Osci.IOsciController controller = null;
        protected RunStatus status;
        protected CommStatus osciCommStatus;

        /// <summary>
        /// Cleared when data is lost while the device is online; OnScan then does nothing until
        /// StartMonitor sets it again.
        /// </summary>
        private bool noError = true;

        public EventHandler DataMissedEvent;
        /// <summary>
        /// When false, scans fill only the memory buffer and nothing goes to a file, even in
        /// Recording status.
        /// </summary>
        public bool RecordData = true;

        public FastMonitorDataModel()
        {
            // Tick period is fixed at 50 ms; the catch-up scans of ScanThread run if a scan
            // overruns it.
            updateDataThread.Interval = new TimeSpan(0, 0, 0, 0, 50);
            timerCount = 0;
            displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            displaySetting.dimensionAutoConvert = true;

            osciHost = "";
            workFolder = "";
            device = null;
            this.OnDataProviderReadyEvent = null;
            this.OnDataUpdatedEvent = null;
            this.OnDataSplitEvent = null;
            this.OnDeviceStatusChangedEvent = null;

            recordDataFolder = "";
            recordDataFile = "";
        }

        public void SetUpdateRate(int rate)
        {
            this.updateRate = rate;
        }

        public EventJobHandler OnDataProviderReadyEvent { get; set; }
        public EventJobHandler OnDataUpdatedEvent { get; set; }
        public EventHandler OnDataSplitEvent { get; set; }

        public EventHandler OnDeviceStatusChangedEvent { get; set; }

        /// <summary>
        /// Every call subscribes OnScan to the scan thread once more and builds a new controller
        /// for the device type.
        /// </summary>
        public void Setup(string hostName, OsciDeviceType deviceType, string workFolder, int interval, int fileSampleRate = 100, int splitDataSeconds = 60, bool usePCTime = false)
        {
            this.device = null;

            this.osciHost = hostName;
            this.deviceType = deviceType;
            this.workFolder = workFolder;

            this.updateRate = interval;

            // An interval of 0 falls back to 200.
            if (updateRate == 0)
            {
                updateRate = 200;
            }

            updateDataThread.OnScan += new ScanThread.ScanHandler(this.OnScan);

            controller = Test.Panel.OsciDeviceHelper.MakeOsciController(deviceType);

            this.splitDataSeconds = splitDataSeconds;
            this.fileSampleRate = fileSampleRate;
            // Recomputed the same way in StartRecord, so the value passed there replaces this one;
            // e.g. fileSampleRate 50 and 30 s give 50 * 1000 * 30 = 1,500,000.
            this.splitDataNum = fileSampleRate * 1000 * splitDataSeconds;
            this.usePCTime = usePCTime;
        }

        /// <summary>
        /// The skip flag from ScanThread is ignored; a late tick still pulls the full pending
        /// range.
        /// </summary>
        private void OnScan(DateTime time, bool skip)
        {
            if (this.noError)
            {
                UpdateDataOnScan();
            }
        }

        public void SetFileSampleRate(int fileSampleRate)
        {
            this.fileSampleRate = fileSampleRate;
        }

        /// <summary>
        /// Opens a short connection only to read the configuration and closes it again. Returns
        /// false with dev null when the controller has no IOsciConfig or Open fails.
        /// </summary>
        public bool RecvDeviceSetting(out OsciDevice dev)
        {
            dev = null;

            bool ret = false;
            IOsciConfig cfg = controller as IOsciConfig;
            if (cfg != null)
            {
                ret = controller.Open(osciHost, deviceType);
                if (ret)
                {
                    ret = cfg.RecvConfig(null, out dev);
                    controller.Close();
                }
            }

            return ret;
        }

        /// <summary>
        /// Must be set before StartMonitor: both providers and the display layout are built from
        /// this device's channel list.
        /// </summary>
        public void UpdateDevice(OsciDevice dev)
        {
            this.device = dev;
        }

        public string GetOsciHost()
        {
            return this.osciHost;
        }

        public string GetWorkFolder()
        {
            return this.workFolder;
        }

        public OsciDevice GetDevice()
        {
            return this.device;
        }

        public OsciDeviceType GetDeviceType()
        {
            return this.deviceType;
        }


        public int GetSplitDataNum()
        {
            return this.splitDataNum;
        }

        // Start monitor
        public bool StartMonitor()
        {
            // Clears per-run state so the first scan builds a fresh buffer and a new PC-time sync
            // can apply.
            this.noError = true;

            this.memDataProvider = null;

            this.syncPCTime = DateTime.MinValue;
            this.diffDataNum = 0;

            this.osciCommStatus = CommStatus.Unknown;

            // The device is handed to the controller before Open, so it opens with the channel
            // settings from UpdateDevice.
            this.controller.SetupOfflineDevice(this.device);
            bool ret = this.controller.Open(this.osciHost, this.deviceType);

            if (ret)
            {
                ret = this.controller.StartAcq(false);
            }

            // Status turns Monitoring before the thread starts, so the first tick already passes
            // the status check in UpdateDataOnScan; on failure the status and thread stay as they
            // were.
            if (ret)
            {
                lock(this.lockObject)
                {
                    this.SetStatus(RunStatus.Monitoring);
                }
                this.updateDataThread.Start();
            }

            return ret;
        }

        // Stop monitor
        public void StopMonitor()
        {
            // Order matters: acquisition stops and the connection closes first, the comm status is
            // refreshed (firing OnDeviceStatusChangedEvent if it changed), then Stop waits for the
            // running scan to finish before the status turns Stopped.
            timerCount = 0;

            if (this.controller != null)
            {
                this.controller.StopAcq();
                this.controller.Close();
                this.UpdateDeviceStatusList();
            }
            updateDataThread.Stop();

            lock (this.lockObject)
            {
                this.SetStatus(RunStatus.Stopped);
            }

            this.SaveDisplaySetting();
        }


        /// <summary>
        /// Beside creating the file, this sets the split length for the session and the name the
        /// file will take.
        /// </summary>
        public bool StartRecord(string fullFilePath, long startDataNo, int splitDataSeconds)
        {
            this.splitDataSeconds = splitDataSeconds;
            this.splitDataNum = fileSampleRate * 1000 * splitDataSeconds;
            this.DataFileFullPath = fullFilePath;

            bool ret = true;
            // Right after StartMonitor, memDataProvider is still null, so the block below is
            // skipped and true is returned; the first scan builds the buffer and calls back here
            // with startDataNo 0.
            if (this.IsStatus(RunStatus.Stopped))
            {
                ret = this.StartMonitor();
            }

            if (ret && this.memDataProvider != null)
            {
                lock (this.lockObject)
                {
                    // On failure NewDataFile has left fileDataProvider null and the status is not
                    // set to Recording, so UpdateFileOnScan below writes nothing.
                    ret = this.CreateRecordFile(startDataNo);
                    if (ret)
                    {
                        this.SetStatus(RunStatus.Recording);
                    }

                    // memDataProvider exists here. Before it is built, the scan that builds it
                    // starts the recording on DataFileFullPath.
                    long endDataNo = this.memDataProvider.NextNo;
                    // Copies what the buffer already holds into the new file. For example,
                    // startDataNo 0 with NextNo 5,000 copies numbers 0 to 4,999 of each channel
                    // before the next scan appends from 5,000.
                    if (endDataNo > startDataNo)
                    {
                        byte[] data;
                        byte[][] chData = new byte[this.memDataProvider.TagNum][];
                        for (int i = 0; ret && i < this.memDataProvider.TagNum; i++)
                        {
                            this.memDataProvider.GetData(i, startDataNo, endDataNo - 1, out data);
                            chData[i] = data;
                        }

                        if (ret)
                        {
                            lock (this.lockObject)
                            {
                                // Taking lockObject again is allowed because C# monitors are
                                // reentrant on the same thread.
                                this.UpdateFileOnScan(startDataNo, endDataNo-1, chData);
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Runs under lockObject so no scan append interleaves with the status change. The file
        /// closes on a background task and postAction runs after that close, so the call returns
        /// before the file is closed.
        /// </summary>
        public bool StopRecordAsync(Action postAction)
        {
            lock (lockObject)
            {
                this.SaveDisplaySetting();
                this.StopRecordAsyncImpl(postAction);
            }
            return true;
        }

        public bool TurnDevLcdOn(OsciDeviceType devType, string host)
        {
            return controller.TurnDevLcdOn(devType, host);
        }
        public bool TurnDevLcdOff(OsciDeviceType devType, string host)
        {
            return controller.TurnDevLcdOff(devType, host);
        }



        public IDataProvider GetDataProvider()
        {
            return this.memDataProvider;
        }

        public DisplaySetting GetDisplaySetting()
        {
            return this.displaySetting;
        }

        public long GetOffsetDataNo()
        {
            return 0;
        }


        public void SetDisplaySetting(DisplaySetting setting)
        {
            displaySetting = setting;
        }



        public CommStatus GetCommStatus()
        {
            return controller.GetCommStatus();
        }

        #region status
        public bool IsMonitoring()
        {
            return IsStatus(RunStatus.Monitoring);
        }

        public bool IsRecording()
        {
            return IsStatus(RunStatus.Recording);
        }

        public bool IsStopped()
        {
            return IsStatus(RunStatus.Stopped);
        }
        #endregion

        /// <summary>
        /// Seconds covered by the file so far at the file interval; e.g. NextNo 1,001 at 1e-5 s
        /// gives 0.01 s. Returns 0 unless recording.
        /// </summary>
        public double GetRecordTime()
        {
            double time = 0;
            if (this.IsRecording() && this.fileDataProvider != null)
            {
                time = (this.fileDataProvider.NextNo - 1) * this.fileDataProvider.Interval;
            }
            return time;
        }

        public long GetRecordDataNum()
        {
            long num = 0;
            if (IsRecording() && this.fileDataProvider != null)
            {
                num = this.fileDataProvider.FileDataNum;
            }
            return num;
        }

        /// <summary>
        /// Uses its own connection and calls Close even when Open returned false.
        /// </summary>
        public bool SetRange(List<OsciChannel> newRanges)
        {
            bool ret = this.controller.Open(this.osciHost, this.deviceType);
            if (ret)
            {
                ret = this.controller.SetRange(newRanges);
            }

            this.controller.Close();

            return ret;
        }

        // PC Time sync
        public void SyncDataProvider(DateTime syncTime)
        {
            // Only takes effect when Setup was given usePCTime; the next scan reads and clears the
            // value, so each call triggers at most one rebuild.
            lock (lockObject)
            {
                syncPCTime = syncTime;
            }
        }

        /// <summary>
        /// Reuses the open connection while monitoring; otherwise opens one for this command and
        /// closes it. Returns false without a controller or when Open fails.
        /// </summary>
        public bool ExecuteOnDevice(string command)
        {
            bool ret = false;
            if (this.controller != null)
            {
                if (this.controller.GetCommStatus() == CommStatus.Online)
                {
                    ret = this.controller.SendCommand(command);
                }
                else
                {
                    if (this.controller.Open(this.osciHost, this.deviceType))
                    {
                        ret = this.controller.SendCommand(command);
                        this.controller.Close();
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Same connection handling as ExecuteOnDevice; recvMessage stays empty when nothing was
        /// sent.
        /// </summary>
        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            recvMessage = "";
            bool ret = false;
            if (this.controller != null)
            {
                if (this.controller.GetCommStatus() == CommStatus.Online)
                {
                    ret = this.controller.TestCommand(command, out recvMessage);
                }
                else
                {
                    if (this.controller.Open(this.osciHost, this.deviceType))
                    {
                        ret = this.controller.TestCommand(command, out recvMessage);
                        this.controller.Close();
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Rebuilds the buffer so that its sample 0 falls at the PC time. It counts how many
        /// samples fit between startTime and now and treats the newest controller sample as that
        /// count; e.g. interval 1e-5 s and 2 s elapsed give 200,000, and endNo 1,000,000 gives
        /// diffDataNum 800,000. It reads memDataProvider.Interval before replacing it, so a buffer
        /// must already exist.
        /// </summary>
        private void ReconstructMemDataProvider(DateTime startTime, long startNo, long endNo)
        {

            TimeSpan span = DateTime.Now - startTime;
            int dataNum = (int)(span.TotalSeconds / this.memDataProvider.Interval);
            this.diffDataNum = endNo - dataNum;
            // A PC time older than the data would give a negative offset; it is clamped to 0.
            if (this.diffDataNum < 0)
            {
                this.diffDataNum = 0;
            }

            // Buffer capacity is 20,000,000 samples per channel for up to 8 channels and 2,000,000
            // above that.
            int maxDataNum = this.device.Channels.Count <= 8 ? 20000000 : 2000000;
            this.memDataProvider = this.CreateMemDataProvider(this.device, startTime, 0, maxDataNum);
            this.ConstructDisplaySetting();

            if (this.OnDataProviderReadyEvent != null)
            {
                this.OnDataProviderReadyEvent(this, out var useTime);
            }

            // Recording, if a file name is set, restarts at buffer number 0 of the new provider.
            if (!string.IsNullOrEmpty(this.DataFileFullPath))
            {
                this.StartRecord(this.DataFileFullPath, 0, this.splitDataSeconds);
            }
        }

        protected void SetStatus(RunStatus status)
        {
            this.status = status;
        }

        protected bool IsStatus(RunStatus status)
        {
            return (this.status == status);
        }

        /// <summary>
        /// Fires OnDeviceStatusChangedEvent only on a change, with the CommStatus as sender; after
        /// StartMonitor sets Unknown, the first check fires for any other reported status.
        /// </summary>
        private void UpdateDeviceStatusList()
        {
            CommStatus status = controller.GetCommStatus();
            if (status != this.osciCommStatus)
            {
                this.osciCommStatus = status;
                if (this.OnDeviceStatusChangedEvent != null)
                {
                    this.OnDeviceStatusChangedEvent(status, null);
                }
            }
        }

        /// <summary>
        /// One tag per channel in channel order, at the device's own rate; a channel rate of
        /// 100,000 gives an interval of 1e-5 s.
        /// </summary>
        private WVFFileDataProvider CreateMemDataProvider(OsciDevice dev, DateTime time, long originNo = 0, int maxDataNum = 2000000)
        {
            List<TagInfo> tags = new List<TagInfo>();
            for (int i = 0; i < dev.Channels.Count; i++)
            {
                tags.Add(FastMonitorDataModel.Convert(i, dev.Channels[i]));
            }

            List<double> scales = GetChScales(dev);
            List<double> offsets = GetChOffsets(dev);
            double interval = 1.0 / dev.GetChannelsSampleRate();

            WVFFileDataProvider provider = new WVFFileDataProvider(tags, originNo, time, interval, maxDataNum, scales, offsets, "");
            return provider;
        }

        /// <summary>
        /// Same tags as the memory buffer but at the file rate; fileSampleRate 100 gives 1 /
        /// 100,000 = 1e-5 s.
        /// </summary>
        private WVFFileDataProvider CreateFileDataProvider(OsciDevice dev, DateTime time)
        {
            List<TagInfo> tags = new List<TagInfo>();
            for (int i = 0; i < dev.Channels.Count; i++)
            {
                tags.Add(FastMonitorDataModel.Convert(i, dev.Channels[i]));
            }

            List<double> scales = GetChScales(dev);
            List<double> offsets = GetChOffsets(dev);
            double interval = 1.0 / (this.fileSampleRate * 1000);

            WVFFileDataProvider provider = new WVFFileDataProvider(tags, 0, time, interval, 2000000, scales, offsets, "");
            return provider;
        }


        /// <summary>
        /// Maps a channel to a float tag whose min, max and range all come from CalcOsciChSpan; the
        /// channel label serves as both tag number and comment, and the four alarm slots are
        /// cleared.
        /// </summary>
        private static TagInfo Convert(int index, OsciChannel ch)
        {
			CalcOsciChSpan(ch, out double min, out double max);

			TagInfo tag = new TagInfo()
            {
                index = (short)index,
                devIndex = 0,
                devChNo = index,
                dataType = (short)DataType.CHANNEL_FLOAT,
                decimalPoint = 6,
                tagNo = ch.ChLabel,
                tagComment = ch.ChLabel,
                channelInfo = new ChannelInfo()
                {
                    no = index,
                    type = (short)ChannelType.CHANNEL_OSCI,
                    decimalPoint = 6,
                    min = min,
                    max = max,
                    origMin = min,
                    origMax = max,
                    rangeMin = min,
                    rangeMax = max,
                    tagNo = ch.ChLabel,
                    tagComment = ch.ChLabel,
                    unit = ch.Unit,
                    alarmTypes = new short[4],
                    alarmValues = new double[4]
                }
            };

            for (int i = 0; i < 4; i++)
            {
                tag.channelInfo.alarmTypes[i] = 0;
                tag.channelInfo.alarmValues[i] = 0;
            }

            return tag;
        }

		private static void CalcOsciChSpan(OsciChannel ch, out double min, out double max)
		{
			min = 0;
			max = 100;
			// For these two ranges the enum value is used as volts directly. Every other range
			// value is divided by 1000 before the A/B scaling.
			if (ch.Range == ChannelRange.TEST_2V || ch.Range == ChannelRange.TEST_5V)
			{
				int maxRange = (int)ch.Range;
				min = -maxRange;
				max = maxRange;
			}
			else
			{
				int maxRange = (int)ch.Range;
				// The value is divided as a double, so 1500 gives 1.5.
				min = -maxRange / 1000.0;
				max = maxRange / 1000.0;
			}
			// The linear A/B scaling is applied to both ends: range value 1500 with A 2 and B 1
			// gives -1.5 * 2 + 1 = -2 and 1.5 * 2 + 1 = 4. A negative A leaves min above max.
			min = min * ch.A + ch.B;
			max = max * ch.A + ch.B;
		}

		/// <summary>
		/// Scales and offsets are listed in channel order so they line up with the tags built from
		/// the same list.
		/// </summary>
		private List<double> GetChScales(OsciDevice dev)
        {
            List<double> scales = new List<double>();
            for (int i = 0; i < dev.Channels.Count; i++)
            {
                scales.Add(dev.Channels[i].Scale);
            }

            return scales;
        }

        private List<double> GetChOffsets(OsciDevice dev)
        {
            List<double> offsets = new List<double>();
            for (int i = 0; i < dev.Channels.Count; i++)
            {
                offsets.Add(dev.Channels[i].Offset);
            }

            return offsets;
        }

        /// <summary>
        /// Rebuilds the layout from scratch: every group is switched off, then group 0 gets one
        /// wave per tag in order. If memDataProvider is null, all groups stay off.
        /// </summary>
        protected void ConstructDisplaySetting()
        {
            for (int i = 0; i < this.displaySetting.groups.Length; i++)
            {
                this.displaySetting.groups[i].use = false;
            }
            this.displaySetting.dimensionAutoConvert = true;

            this.displaySetting.labelMode = LabelMode.LABEL_TAG;
            this.displaySetting.timeMode = (short)1;
            this.displaySetting.showAlarm = false;

            int logicalChNo = 0;
            if (this.memDataProvider != null)
            {
                List<TagInfo> tags = this.memDataProvider.Tags;

                GroupSetting gs = displaySetting.groups[0];
                gs.use = true;
                gs.groupName = "Group01";
                gs.zoneMode = (short)1;
                gs.dataPerLine = (short)1;
                gs.cursorA = -1;
                gs.cursorB = -1;
                gs.viewStartDataNo = 0;

                int j = 0;
                for (int i = 0; i < tags.Count; i++)
                {
                    TagInfo tag = tags[i];
                    WaveSetting ws = gs.waves[j++];
                    ws.logicalChNo = logicalChNo++;
                    ws.use = true;
                    ws.scaleMin = tag.channelInfo.min;
                    ws.scaleMax = tag.channelInfo.max;
                    ws.zoneMin = 0;
                    ws.zoneMax = 100;
                    ws.format = DigitFormat.DIGIT_NUMERIC;
                    ws.meterType = MeterType.NUMERIC_FLOAT;
                    ws.color = GroupSetting.GetColor(i);
                    ws.yAxis.no = (short)i;
                    ws.yAxis.type = AxisType.AXIS_LEFT;
                    ws.yAxis.titleMode = TitleMode.TITLE_MANUAL;
                    ws.yAxis.title = "";

                    ws.yAxis.tripUse[0] = true;
                    ws.yAxis.tripValue[0] = tag.channelInfo.max;
                    ws.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                    ws.yAxis.tripUse[1] = true;
                    ws.yAxis.tripValue[1] = tag.channelInfo.min;
                    ws.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                    ws.yAxis.tripUse[2] = false;
                    ws.yAxis.tripValue[2] = tag.channelInfo.max;
                    ws.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                    ws.yAxis.tripUse[3] = false;
                    ws.yAxis.tripValue[3] = tag.channelInfo.min;
                    ws.yAxis.tripColor[3] = GroupSetting.GetColor(3);

                    ws.yAxis.frontChNo = -1;
                    ws.yAxis.gridUse = false;
                    ws.yAxis.gridValue = 1;
                }

                // Wave slots after the last tag, up to NUM_WavePerGroup, are switched off so waves
                // from an earlier layout don't remain.
                for (int i = tags.Count; i < DataHelper.NUM_WavePerGroup; i++)
                {
                    WaveSetting ws = gs.waves[j++];
                    ws.logicalChNo = -1;
                    ws.use = false;
                }
            }

        }

        /// <summary>
        /// Reads the same display.pts file in workFolder that SaveDisplaySetting writes; returns
        /// false when it doesn't exist, and dimensionAutoConvert is forced true either way.
        /// </summary>
        protected bool LoadDisplaySetting()
        {
            string path = Path.Combine(this.workFolder, "display.pts");
            bool ret = false;

            if (File.Exists(path))
            {
                ret = this.displaySetting.Load(path);
            }

            this.displaySetting.dimensionAutoConvert = true;
            return ret;
        }

        protected bool SaveDisplaySetting()
        {
            string path = Path.Combine(this.workFolder, "display.pts");
            displaySetting.dimensionAutoConvert = true;
            return this.displaySetting.Save(path);
        }

        protected void StopRecordAsyncImpl(Action postAction)
        {
            // Status changes first, so UpdateFileOnScan stops writing before the close starts; the
            // split event then fires with true to mark a stop rather than a split.
            this.SetStatus(RunStatus.Monitoring);
            if (this.fileDataProvider != null)
            {
                CloseDataFileAsync(this.fileDataProvider, () =>
                {
                    this.OnDataSplitEvent?.Invoke(true, null);
                    postAction();
                });
            }
        }


        protected bool CreateRecordFile(long startNo)
        {
            // File start time is the buffer origin plus the elapsed samples; e.g. origin number 0,
            // startNo 200,000 and interval 1e-5 s give origin + 2 s.
            DateTime time = this.memDataProvider.OriginTime.AddSeconds((startNo - this.memDataProvider.OriginNo) * this.memDataProvider.Interval);
            this.recordStartNo = startNo;
            this.recordDataNo = 0;
            this.fileDataProvider = CreateFileDataProvider(this.device, time);

            string filePath;
            return this.NewDataFile(time, out filePath);
        }

        protected bool SplitDataFile(DateTime time)
        {
            bool ret = false;
            // With no file yet, recording begins at the buffer's next sample.
            if (this.fileDataProvider == null)
            {
                this.recordStartNo = this.memDataProvider.NextNo;
                this.recordDataNo = 0;

                this.fileDataProvider = CreateFileDataProvider(this.device, time);

                string filePath;
                ret = this.NewDataFile(time, out filePath);
            }
            else
            {
                // Below, recordStartNo grows by file samples times the rate ratio: a file interval
                // of 1e-4 s over a buffer of 1e-5 s gives 10, so a file ending at NextNo 600,000
                // moves it by 6,000,000.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("SplitDataFile, StartNo:{0}, DataNum:{1}, FileName:{2}",
                    this.recordStartNo, this.fileDataProvider.DataNum, this.RecordingFileFullPath));
                // recordStartNo moves forward by the buffer samples the old file covered. A new file
                // begins where the old one ended.
                this.recordStartNo += this.fileDataProvider.NextNo * (long)System.Math.Round(this.fileDataProvider.Interval / this.memDataProvider.Interval);
                this.recordDataNo = 0;

                WVFFileDataProvider p = this.fileDataProvider;

                // The new file's start time is taken from the old file's origin and length, not
                // from the time argument.
                time = this.fileDataProvider.OriginTime.AddSeconds(this.fileDataProvider.Interval * this.fileDataProvider.DataNum);
                this.fileDataProvider = this.CreateFileDataProvider(this.device, time);

                string filePath;
                this.NewDataFile(time, out filePath);

                // The old provider is closed on a background task while scans already write into
                // the new one; the split event fires with false afterwards.
                CloseDataFileAsync(p, () =>
                {
                    this.OnDataSplitEvent?.Invoke(false, null);
                });
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Derives a side folder from DataFileFullPath, e.g. data/run_3.wvf gives folder
        /// data/run_3, creates it, deletes any existing file of that name and opens the writer on
        /// both.
        /// </summary>
        protected bool NewDataFile(DateTime time, out string filePath)
        {
            filePath = "";
            bool ret = false;

            try
            {
                string folder = Path.GetDirectoryName(this.DataFileFullPath);
                string ext = Path.GetExtension(this.DataFileFullPath);
                this.recordDataFile = Path.GetFileNameWithoutExtension(this.DataFileFullPath);
                this.recordDataFolder = Path.Combine(folder, this.recordDataFile);
                CreateFolder(this.recordDataFolder);

                if (File.Exists(this.DataFileFullPath))
                {
                    File.Delete(this.DataFileFullPath);
                }

                this.fileDataProvider.OpenWriter(DataFileFullPath, this.recordDataFolder);

                filePath = this.DataFileFullPath;
                this.RecordingFileFullPath = this.DataFileFullPath;
                ret = true;

                MelviRix.Log.LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, string.Format("NewDataFile, fileName:{0}", this.DataFileFullPath));

                // After a successful open, DataFileFullPath moves to the next name by adding 1 to
                // the last "_" part. For example, run_3.wvf becomes run_4.wvf. If the last part is
                // not an integer, int.Parse throws, and the catch closes the already open file and
                // reports failure.
                string[] files = recordDataFile.Split(new char[] { '_' });
                int id = int.Parse(files[files.Length - 1]);
                ++id;
                files[files.Length - 1] = id.ToString();
                string nextFile = string.Join("_", files) + ext;

                this.DataFileFullPath = Path.Combine(folder, nextFile);

            }
            catch (Exception ex)
            {
                ret = false;
                // filePath is only set after OpenWriter succeeded, so the writer is closed only if
                // it was opened. fileDataProvider becomes null, which stops file writes, and
                // DataFileFullPath keeps the name that failed.
                if (!string.IsNullOrEmpty(filePath))
                {
                    this.fileDataProvider.CloseWriter();
                }
                this.fileDataProvider = null;
                MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Returns at once; the close and postAction run on a thread-pool task, in that order.
        /// Setting provider to null only clears the task's local copy.
        /// </summary>
        protected static void CloseDataFileAsync(WVFFileDataProvider provider, Action postAction)
        {
            Task.Factory.StartNew(() =>
            {
                if (provider != null)
                {
                    provider.CloseWriter();
                    provider = null;
                }
                if (postAction != null)
                {
                    postAction();
                }
            });
        }

        /// <summary>
        /// Errors are logged, not thrown, so a missing folder shows up later as a failure inside
        /// NewDataFile.
        /// </summary>
        private static void CreateFolder(string folder)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

            }
            catch (Exception ex)
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.Message);
            }
        }


        private void AppendFileData(int chIndex, int rate, long startNo, long endNo, byte[] data)
        {
            int itemSize = 2;
            // Keeps only sample numbers that are multiples of rate. For example, rate 10 with
            // startNo 23 gives first offset 7, so number 30 is taken. Samples are 2 bytes each.
            int firstNo = (int)((rate - startNo % rate) % rate);
            List<byte> newData = new List<byte>();

            // Steps by rate until the batch end or the end of the 2-byte data, whichever comes
            // first; startNo 23, endNo 52 and rate 10 take offsets 7, 17 and 27, that is samples
            // 30, 40 and 50.
            for (int i = firstNo; i <= (endNo - startNo) && i < data.Length / itemSize; i += rate)
            {
                newData.Add(data[2 * i]);
                newData.Add(data[2 * i + 1]);
            }

            // All channels write at the same recordDataNo. The caller reads back NextNo once every
            // channel has been written.
            this.fileDataProvider.AppendData(chIndex, this.recordDataNo, newData.ToArray());
        }


        private void UpdateDataOnScan()
        {
            // Nothing is pulled until the controller has built its own provider; the tick counter
            // below still runs so comm status keeps being checked.
            if (this.controller.IsDataProviderConstructed())
            {
                if (this.IsStatus(RunStatus.Monitoring) || this.IsStatus(RunStatus.Recording))
                {
                    long startNo;
                    long endNo;
                    bool ret = this.controller.GetDataRange(out startNo, out endNo);
                    // The first ready tick builds the buffer from the controller start time. With
                    // usePCTime, display setup and recording wait for the first SyncDataProvider
                    // rebuild instead.
                    if (this.memDataProvider == null)
                    {
                        int maxDataNum = this.device.Channels.Count <= 8 ? 20000000 : 2000000;
                        this.memDataProvider = this.CreateMemDataProvider(this.device, this.controller.StartTime, 0, maxDataNum);

                        if (!this.usePCTime)
                        {
                            this.ConstructDisplaySetting();

                            if (this.OnDataProviderReadyEvent != null)
                            {
                                this.OnDataProviderReadyEvent(this.controller.StartTime, out var useTime);
                            }

                            if (!string.IsNullOrEmpty(this.DataFileFullPath))
                            {
                                this.StartRecord(this.DataFileFullPath, 0, this.splitDataSeconds);
                            }
                        }
                    }

                    if (this.usePCTime && this.memDataProvider != null)
                    {
                        DateTime pcTime = DateTime.MinValue;
                        // Read and clear under lock so a sync posted during this scan is kept for
                        // the next one.
                        lock (this.lockObject)
                        {
                            pcTime = this.syncPCTime;
                            this.syncPCTime = DateTime.MinValue;
                        }

                        // Rebuild memDataProvider
                        if (pcTime != DateTime.MinValue)
                        {
                            this.ReconstructMemDataProvider(pcTime, startNo, endNo);
                        }
                    }

                    bool noMissData = false;
                    // A controller range that starts after the next expected number means samples
                    // were lost; e.g. NextNo 1,000 and startNo 1,200 skip the batch and set
                    // noMissData.
                    if (startNo > this.memDataProvider.NextNo + this.diffDataNum)
                    {
                        ret = false;
                        noMissData = true;
                    }

                    if (ret)
                    {
                        // An overlapping start is moved up so no sample is appended twice; startNo
                        // 900 with NextNo 1,000 becomes 1,000.
                        if (startNo < this.memDataProvider.NextNo + this.diffDataNum)
                        {
                            startNo = this.memDataProvider.NextNo + this.diffDataNum;
                        }
                        // While recording, the batch is capped at the end of the current file, so one
                        // file never holds more than splitDataNum samples past recordStartNo.
                        if (this.IsStatus(RunStatus.Recording) && endNo > this.recordStartNo + this.splitDataNum - 1 + this.diffDataNum)
                        {
                            // With recordStartNo 0 and splitDataNum 6,000,000, endNo is capped at
                            // 5,999,999 and the rest comes on the next tick after the split.
                            endNo = this.recordStartNo + this.splitDataNum - 1 + this.diffDataNum;
                        }
                        byte[] data;
                        byte[][] chData = new byte[this.memDataProvider.TagNum][];
                        for (int i = 0; ret && i < this.memDataProvider.TagNum; i++)
                        {
                            // Here noMissData is reset by each channel's read and only logged; ret
                            // alone decides whether the batch is kept.
                            ret = this.controller.GetData(i, startNo, endNo, out noMissData, out data);
                            if (noMissData)
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Data missed, chIndex: {0}, no range: {1}~{2}.", i, startNo, endNo));
                            }
                            chData[i] = data;
                        }

                        if (ret)
                        {
                            lock (this.lockObject)
                            {
                                for (int i = 0; ret && i < this.memDataProvider.TagNum; i++)
                                {
                                    // Controller numbers become buffer numbers by subtracting
                                    // diffDataNum; the file step uses the same shifted numbers.
                                    this.memDataProvider.AppendData(i, startNo - this.diffDataNum, chData[i]);
                                }
                                if (RecordData)
                                {
                                    this.UpdateFileOnScan(startNo - this.diffDataNum, endNo - this.diffDataNum, chData);
                                }

                            }

                            DateTime time = DateTime.Now;
                            if (OnDataUpdatedEvent != null)
                            {
                                OnDataUpdatedEvent(this, out time);
                            }

                            if (DataProviderHelper.IsDataProviderReady(this.fileDataProvider))
                            {
                                // Splits once the file reaches splitDataNum samples, starting the
                                // next file where the old one ends in time.
                                if (this.fileDataProvider.NextNo >= this.splitDataNum)
                                {
                                    this.SplitDataFile(this.fileDataProvider.OriginTime.AddSeconds(this.fileDataProvider.Interval * this.fileDataProvider.DataNum));
                                }
                            }
                        }
                    }

                    // Scanning halts only if the device is still online; when it is offline, later
                    // ticks keep retrying.
                    if (!ret && noMissData)
                    {
                        if (this.controller.GetCommStatus() == CommStatus.Online)
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Data missed in FastMonitorDataModel.UpdateDataOnScan().");
                            noError = false;
                            this.DataMissedEvent?.Invoke(this.status, null);
                        }
                    }
                }
            }
            timerCount++;
            // Every 10th tick, about every 500 ms at 50 ms, the comm status is checked.
            if (timerCount % 10 == 0)
            {
                this.UpdateDeviceStatusList();
            }
        }


        /// <summary>
        /// Writes a batch to the file only while recording into an open file. rate is the ratio of
        /// file to buffer interval, e.g. 1e-4 / 1e-5 = 10. Each channel writes on its own task;
        /// after all finish, recordDataNo is taken from the file's NextNo so the next batch follows
        /// on.
        /// </summary>
        private void UpdateFileOnScan(long startNo, long endNo, byte[][] data)
        {
            int rate = 1;
            bool needStoreData = false;

            if (this.IsStatus(RunStatus.Recording) && this.fileDataProvider != null)
            {
                rate = (int)System.Math.Round(this.fileDataProvider.Interval / this.memDataProvider.Interval);
                needStoreData = true;
            }

            if (needStoreData)
            {
                Task[] list = new Task[this.memDataProvider.TagNum];
                for (int i = 0; i < this.memDataProvider.TagNum; i++)
                {
                    int chIndex = i;
                    byte[] chData = data[chIndex];
                    list[chIndex] = Task.Factory.StartNew(() =>
                    {
                        this.AppendFile(chIndex, startNo, endNo, rate, chData);
                    });
                }
                Task.WaitAll(list);
                this.recordDataNo = this.fileDataProvider.NextNo;
                for (int i = 0; i < list.Length; i++)
                {
                    list[i].Dispose();
                }
            }
        }

        /// <summary>
        /// At rate 1 the batch goes straight to its file position, startNo - recordStartNo; e.g.
        /// 6,000,100 with recordStartNo 6,000,000 writes at 100. Other rates go through the
        /// decimating path at recordDataNo.
        /// </summary>
        private void AppendFile(int chIndex, long startNo, long endNo, int rate, byte[] data)
        {
            if (rate == 1)
            {
                this.fileDataProvider.AppendData(chIndex, startNo - this.recordStartNo, data);
                return;
            }
            this.AppendFileData(chIndex, rate, startNo, endNo, data);
        }
    }
}

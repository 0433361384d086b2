/*
 * Runs one oscilloscope acquisition at a time and exposes the downloaded or stored waveform to the
 * test panel. Setup and SetupFilePath store the device, tags and file paths. Start arms a single
 * acquisition and sets acqStartedFlag. A polled OnExecute then sees the device stopped and
 * downloads the last waveform on a BackgroundWorker into fastDataProvider, builds
 * fastDisplaySetting and raises the ready and updated events. Stop renames the wave file and its
 * .hdr, then saves display settings and marks to a .pts beside it, while history loads read a
 * stored file and its .pts instead. The nested visitor and mark operator give scripts live access
 * to data and marks, with markOperateLock guarding every mark and .pts operation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Linq;
using MelviRix.Osci;
using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Data.CSVFile;
using MelviRix.Test.Base;
using MelviRix.DriverEx.OsciDevices;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Data.WVFFile;
using MelviRix.Data.Provider;
using MelviRix.Test.Script.Parallel.Toolkits;
using MelviRix.Test.Panel.DeviceController.OsciDevices;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Viewmodel that provides trigger monitor data.
    /// </summary>
    public class TriggerWaveMonitorDataModel
    {
        /// <summary>
        /// Fixed at construction. When true, no device is contacted: Connect reports success,
        /// StartOsciAcq only sets the started flag, and OnExecute loads the demo file instead of
        /// downloading.
        /// </summary>
        private readonly bool isDemoMode = false;
        /// <summary>
        /// Set by SetupFastDataProvider from its historyDataMode argument; ClearDataProvider sets
        /// it back to false.
        /// </summary>
        private bool isHistoryDataMode = false;

        /// <summary>
        /// Guard so that one load is started per acquisition or per history request. Setup, Start
        /// and a changed wave path in SetupFilePath clear it; OnExecute and the
        /// ConstructHistoryDataProvider methods set it before their load begins.
        /// </summary>
        protected bool dataLoaded = false;
        /// <summary>
        /// With desireTagList, used after a load to show an error when the provider has fewer tags
        /// than requested; desireTagList is also handed to controller.Setup when an acquisition
        /// starts.
        /// </summary>
        protected bool requireTagAllExist = false;
        protected List<string> desireTagList = null;
        /// <summary>
        /// Null until a load completes. StartOsciAcq sets it back to null on a connected start, so
        /// readers such as IsDataReady must check for null.
        /// </summary>
        protected IDataProvider fastDataProvider = null;
        protected DisplaySetting fastDisplaySetting = null;

        // The object for interacting with test script
        private Test.Panel.DeviceController.OsciDevices.TriggerDeviceControllerWrapper triggerDeviceController = null;

        // A demo implementation of ITriggerDeviceController, used for debugging purpose
        private ITriggerDeviceController triggerDeviceDemo = null;

        public OsciDevice Device { get; protected set; }
        
        /// <summary>
        /// Host name that Connect passes to controller.Open.
        /// </summary>
        public string OsciHost { get; protected set; }

        public OsciDeviceType OsciDeviceType { get; protected set; }

        // Internal osci controller which provides the interface to DAQController
        protected WaveformOsciController controller = new WaveformOsciController();

        /// <summary>
        /// Optional. Only when it is non-null, has TriggerType above zero and a non-empty TriggerCh
        /// does StartOsciAcq program the sample rate, trigger position and edge trigger.
        /// </summary>
        protected TriggerSetting triggerSetting = null;

        /// <summary>
        /// Base path of the acquired wave file; the .hdr and .pts companions are derived from it by
        /// changing the extension, so it must be updated before the .pts is saved.
        /// </summary>
        protected string waveFilePath = "";
        protected string osciPicturePath = "";

        /// <summary>
        /// Set from the downloaded waveform when the load completes; ConstructFastDisplaySetting
        /// adds a locked "Trigger" mark at this data number when it is above zero.
        /// </summary>
        public long TriggerDataNo {get; protected set;}

        /// <summary>
        /// Called by Stop to get the final wave file name; when null, the current path is kept.
        /// </summary>
        protected Func<string> normalizeFilePathGetter = null;

        /// <summary>
        /// Holds 0 or 1 and is read and written through Interlocked, because OnExecute polls it
        /// while Start, Stop and Cancel change it.
        /// </summary>
        private long acqStartedFlag = 0;
        /// <summary>
        /// Holds 1 from the start of a waveform download until its completion handler has assigned
        /// the provider; the WaitForDataReady methods keep waiting while it is 1.
        /// </summary>
        private long waveformDownloadingFlag = 0;

        /// <summary>
        /// Both controller objects are built up front. The wrapper holds the current
        /// WaveformOsciController, so Cancel and Reset must re-point it whenever they replace that
        /// controller.
        /// </summary>
        public TriggerWaveMonitorDataModel(bool isDemoMode = false)
        {
            this.isDemoMode = isDemoMode;
            this.triggerDeviceController = new TriggerDeviceControllerWrapper(controller, this);
            this.triggerDeviceDemo = new TriggerDeviceControllerDemo(this);
        }

        /// <summary>
        /// Only stores settings and clears dataLoaded so the next poll or history request loads
        /// again. The connection and the current provider are left as they are.
        /// </summary>
        public void Setup(OsciDevice dev, string devHostName, OsciDeviceType osciDeviceType, bool requireTagAllExist, List<string> desireTagList, TriggerSetting triggerSetting = null)
        {
            this.dataLoaded = false;
            this.Device = dev;
            this.OsciHost = devHostName;
            this.OsciDeviceType = osciDeviceType;
            this.requireTagAllExist = requireTagAllExist;
            this.desireTagList = desireTagList;
            this.triggerSetting = triggerSetting;
        }

        /// <summary>
        /// dataLoaded is cleared only when a load has happened and the path differs, so setting the
        /// same path again does not cause ConstructHistoryDataProvider to reload.
        /// </summary>
        public void SetupFilePath(string filePath, string osciPicturePath, Func<string> normalizeFilePathGetter)
        {
            if (this.dataLoaded && this.waveFilePath != filePath)
            {
                this.dataLoaded = false;
            }
            this.waveFilePath = filePath;
            this.osciPicturePath = osciPicturePath;
            this.normalizeFilePathGetter = normalizeFilePathGetter;
        }
        public void GetFilePath(out string filePath, out string osciPicturePath)
        {
            filePath = this.waveFilePath;
            osciPicturePath = this.osciPicturePath;
        }

        /// <summary>
        /// Scripts get the demo controller in demo mode and the wrapper around the live controller
        /// otherwise.
        /// </summary>
        public ITriggerDeviceController GetTriggerDeviceController()
        {
            if (isDemoMode) return triggerDeviceDemo;
            else return triggerDeviceController;
        }

        /// <summary>
        /// A new visitor is made on each call, but it reads the model's state live, so it sees
        /// providers loaded after it was obtained.
        /// </summary>
        public ITriggerDataVistor GetTriggerDataVistor()
        {
            return new TriggerDataVistor(this);
        }

        public ITriggerMarkOperator GetTriggerMarkOperator()
        {
            return new TriggerMarkOperator(this);
        }

        public IDataProvider GetFastDataProvider()
        {
            return this.fastDataProvider;
        }

        public DisplaySetting GetFastDisplaySetting()
        {
            return this.fastDisplaySetting;
        }

        private class TriggerDataVistor : ITriggerDataVistor
        {
            private TriggerWaveMonitorDataModel _dataModel = null;

            public TriggerDataVistor(TriggerWaveMonitorDataModel dataModel)
            {
                this._dataModel = dataModel;
            }

            /// <summary>
            /// Returns tag numbers in the provider's tag order, or an empty list while no provider
            /// is loaded.
            /// </summary>
            public List<string> GetChannelList()
            {
                List<string> res = new List<string>();
                IDataProvider dataProvider = _dataModel.GetFastDataProvider();
                if (dataProvider != null)
                {
                    res = dataProvider.Tags.Select(t => t.tagNo).ToList();
                }
                return res;
            }

            /// <summary>
            /// Finds the channel index whose tagNo equals chName, then returns values for the
            /// inclusive range startNo..endNo. An unknown channel, startNo &gt; endNo, or a startNo
            /// past the provider's last data number all give an empty list. Example with a range of
            /// 1000..1999: startNo 1900 and endNo 2500 become 900 and 1500, the check 900 &lt;= 999
            /// passes, and j runs 1900..1999, giving 100 values.
            /// </summary>
            public List<double> GetDataList(string chName, long startNo, long endNo)
            {
                List<double> res = new List<double>();
                IDataProvider dataProvider = _dataModel.GetFastDataProvider();
                if (dataProvider != null)
                {
                    int chNo = -1;
                    for (int i = 0; i < dataProvider.Tags.Count; i++)
                    {
                        if (chName == dataProvider.Tags[i].tagNo)
                        {
                            chNo = i;
                            break;
                        }
                    }
                    if (chNo >= 0)
                    {
                        // Find channel data range and do data range constrain.
                        long min, max;
                        // Gets the provider's first and last available data numbers, used to shift
                        // and clamp the requested range.
                        dataProvider.GetDataRange(out min, out max);
                        
                        // if minDataNo is not equal to 0, it means dataProvider 
                        // maintains a data ring, need to rotate args.
                        if (min >= 0)
                        {
                            startNo = startNo - min;
                            endNo = endNo - min;
                        }

                        // Translate to actually start and end data no.
                        if (startNo <= endNo && startNo <= max - min)
                        {
                            // The shift by min is added back here, and the end is clamped to max,
                            // so values are never requested beyond the last available data number.
                            for (long j = startNo + min; j <= System.Math.Min(max, (endNo + min)); ++j)
                            {
                                double val;
                                ushort status;
                                // Only the value is kept; the per-sample status is discarded.
                                dataProvider.GetData(chNo, j, out val, out status);
                                res.Add(val);
                            }
                        }
                    }
                }
                return res;
            }

            public long GetTriggerDataNo()
            {
                return _dataModel.TriggerDataNo;
            }

            /// <summary>
            /// Reports 0 while no provider is loaded.
            /// </summary>
            public long GetDataNum()
            {
                IDataProvider dataProvider = _dataModel.GetFastDataProvider();
                return dataProvider != null ? dataProvider.DataNum : 0;
            }

            public double GetInterval()
            {
                IDataProvider dataProvider = _dataModel.GetFastDataProvider();
                if (dataProvider == null) return 0.0;
                else return dataProvider.Interval;
            }

            /// <summary>
            /// Data counts as ready only when a provider exists and holds at least one point.
            /// Because StartOsciAcq clears the provider, this stays false until the next download
            /// completes.
            /// </summary>
            public bool IsDataReady()
            {
                IDataProvider dataProvider = _dataModel.GetFastDataProvider();
                return dataProvider != null && dataProvider.DataNum > 0;
            }

            /// <summary>
            /// Polls readiness every 100 ms for up to maxWaitSeconds. If a download is running
            /// while data is not yet ready, it leaves the timed loop early. The second loop then
            /// waits with no time limit until the download ends. Example: with a 5 s limit and a
            /// download that starts at 2 s and lasts 20 s, the call returns after about 22 s. A
            /// final IsDataReady call decides the result.
            /// </summary>
            public bool WaitForDataReady(int maxWaitSeconds)
            {
                bool res = false;
                // Wait for available for $maxWaitSeconds seconds.
                Stopwatch sw = Stopwatch.StartNew();
                while(!res && sw.Elapsed.TotalSeconds < maxWaitSeconds)
                {
                    res = IsDataReady();
                    // The sleep follows the check, so every pass, including the one that finds
                    // data ready, costs 100 ms.
                    Thread.Sleep(100);
                    // Switch to waiting for the download if a waveform is being downloaded.
                    if (_dataModel.IsDownloadingWaveform() && !res)
                    {
                        break;
                    }
                }
                sw.Stop();
                // Wait for data downloading anyway if there is still data downloading operation processing
                while (!res && _dataModel.IsDownloadingWaveform())
                {
                    res = IsDataReady();
                    Thread.Sleep(100);
                }
                // Final check for res;
                res = IsDataReady();
                return res;
            }

            /// <summary>
            /// Unlike the overload above, the timed loop does not leave early for a running
            /// download; it runs until ready, timed out or cancelled, and then waits on any
            /// download. Cancellation ends both loops, but the final IsDataReady check still
            /// decides the result.
            /// </summary>
            public bool WaitForDataReady(int maxWaitSeconds, CancellationToken cancellationToken)
            {
                bool res = false;
                // Wait for available for $maxWaitSeconds seconds.
                Stopwatch sw = Stopwatch.StartNew();
                while (!res && sw.Elapsed.TotalSeconds < maxWaitSeconds && !cancellationToken.IsCancellationRequested)
                {
                    res = IsDataReady();
                    Thread.Sleep(100);
                }
                sw.Stop();
                // Wait for data downloading anyway if there is still data downloading operation processing
                while (!res && _dataModel.IsDownloadingWaveform() && !cancellationToken.IsCancellationRequested)
                {
                    res = IsDataReady();
                    Thread.Sleep(100);
                }
                // Final check for res;
                res = IsDataReady();
                return res;
            }
        }

        private class TriggerMarkOperator : ITriggerMarkOperator
        {
            private TriggerWaveMonitorDataModel _dataModel = null;

            public TriggerMarkOperator(TriggerWaveMonitorDataModel dataModel)
            {
                this._dataModel = dataModel;
            }

            /// <summary>
            /// dataNo is relative to the provider's OriginNo. For example, with OriginNo 5000,
            /// dataNo 120 marks data number 5120. With no provider it returns false and raises
            /// nothing. On success it raises MarkGeneratedEvent with the model as sender and the
            /// stored mark, including the MarkNo assigned by the display setting.
            /// </summary>
            public bool AddMark(long dataNo, string markText, bool lockMark = false)
            {
                bool res = false;
                IDataProvider dataProvider = _dataModel.GetFastDataProvider();
                if (dataProvider != null)
                {
                    dataNo += dataProvider.OriginNo;
                    DataMark dataMark;
                    // Group mask -1 is passed. AddFastLocalMark also uses fastDisplaySetting,
                    // which must be non-null here even though only the provider was checked.
                    res = _dataModel.AddFastLocalMark(dataNo, markText, out dataMark, -1, lockMark) == ErrorCode.Success;
                    if (res)
                    {
                        _dataModel.MarkGeneratedEvent?.Invoke(_dataModel, dataMark);
                    }
                }
                return res;
            }
        }

        public bool IsDataValid()
        {
            return this.fastDataProvider != null;
        }

        public bool IsDownloadingWaveform()
        {
            // Reads the flag atomically, since it is written on the download worker and the
            // completion handler while scripts poll it.
            return (Interlocked.Read(ref waveformDownloadingFlag) == 1);
        }

        /// <summary>
        /// Closes before opening so that each connect starts from a closed controller. In demo mode
        /// it returns true without a device; otherwise it returns false when there is no
        /// controller.
        /// </summary>
        public bool Connect()
        {
            bool res = false;
            if (this.controller != null && !isDemoMode)
            {
                controller.Close();
                res = controller.Open(this.OsciHost, this.OsciDeviceType);
            }
            else if (isDemoMode)
            {
                res = true;
            }
            return res;
        }

        public void Disconnect()
        {
            // Closes the live controller even in demo mode; Connect never opens it there.
            if (this.controller != null)
            {
                controller.Close();
            }
        }

        /// <summary>
        /// Clears dataLoaded so that OnExecute loads data again after this acquisition. controlRun
        /// is passed through as the permission to connect when not yet connected. It returns true
        /// only when StartOsciAcq reports Success.
        /// </summary>
        public bool Start(bool controlRun = true)
        {
            this.dataLoaded = false;
            // Only mark start state when the function call succeed.
            return this.StartOsciAcq(controlRun) == MelviRix.Message.ErrorCode.Success;
        }

        /// <summary>
        /// The order matters. Acquisition is stopped first, then the wave file and its .hdr are
        /// renamed, and waveFilePath is updated before saving, so the .pts lands beside the renamed
        /// file. The display settings are saved only when both a provider and a display setting
        /// exist.
        /// </summary>
        public void Stop(bool controlStop = true)
        {
            this.StopOsciAcq(controlStop);
            string newFileName =  this.waveFilePath;
            if (this.normalizeFilePathGetter != null)
            {
                newFileName = this.normalizeFilePathGetter();
            }
            NormalizeWaveDataFile(this.waveFilePath, newFileName);
            // Updated even when the rename failed, because NormalizeWaveDataFile only logs its
            // errors.
            this.waveFilePath = newFileName;
            // Display settings and marks are saved beside the wave file under its normalized
            // name. The .pts path is derived from waveFilePath.
            if (this.fastDataProvider != null && this.fastDisplaySetting != null)
            {
                this.SaveFastDisplaySetting();
            }
        }

        /// <summary>
        /// Stops and disconnects, then replaces the controller. The wrapper is re-pointed so that
        /// script-side calls reach the new controller rather than the closed one.
        /// </summary>
        public void Cancel()
        {
            this.StopOsciAcq(true);

            // Create new controller for next time acquisition
            controller = new WaveformOsciController();
            triggerDeviceController.SetWaveformOsciController(controller);
        }

        /// <summary>
        /// Like Cancel, but it does not stop a running acquisition first; it only closes the
        /// connection before swapping in a new controller.
        /// </summary>
        public void Reset()
        {
            this.Disconnect();

            this.controller = new WaveformOsciController();
            triggerDeviceController.SetWaveformOsciController(controller);
        }

        /// <summary>
        /// Meant to be polled. A load starts only while no data has been loaded and an acquisition
        /// has been started. On a live device it also requires a connection, a successful state
        /// query and a stopped acquisition. dataLoaded and acqStartedFlag are changed before the
        /// async load starts, so later polls do nothing while the download runs.
        /// </summary>
        public void OnExecute()
        {
            // Only raise data load operation once when acquisition stopped.
            if (!this.dataLoaded && Interlocked.Read(ref this.acqStartedFlag) == 1)
            {
                if (!isDemoMode)
                {
                    bool running = false;
                    if (controller.IsConnected() && controller.GetAcqState(out running) && !running)
                    {
                        dataLoaded = true;
                        Interlocked.Exchange(ref acqStartedFlag, 0);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Osci acq state is stopped, goint to load waveform data.");
                        this.LoadOsciDataAsync();
                    }
                }
                else if (!string.IsNullOrEmpty(this.waveFilePath))
                {
                    this.dataLoaded = true;
                    this.LoadOsciDemoDataAsync();
                }
            }
        }

        /// <summary>
        /// Reads the cursors of group 0 only. It returns false with both cursors at -1 when there
        /// is no display setting.
        /// </summary>
        public bool GetCursor(out long cursorA, out long cursorB)
        {
            bool res = false;
            cursorA = -1;
            cursorB = -1;
            if (this.fastDisplaySetting != null)
            {
                cursorA = this.fastDisplaySetting.groups[0].cursorA; // only consider first group
                cursorB = this.fastDisplaySetting.groups[0].cursorB;
                res = true;
            }
            return res;
        }

        /// <summary>
        /// A negative dataNo means the latest point, NextNo - 1; for example, NextNo 10000 gives
        /// 9999. The mark time is OriginTime + Interval × no, so Interval 0.001 and no 2500 give
        /// OriginTime + 2.5 s. The provider and the display setting must both be loaded. The result
        /// is always Success.
        /// </summary>
        public ErrorCode AddFastLocalMark(long dataNo, string mark, out DataMark dataMark, int groupMask = -1, bool lockMark = false)
        {
            long no = this.fastDataProvider.NextNo - 1;
            if (dataNo >= 0) no = dataNo;

            string label = mark;
            // A locked mark stores its text wrapped by MakeMarkParam rather than as plain text.
            if (lockMark) label = DataMarkHelper.MakeMarkParam(mark, false, true);

            DateTime time = this.fastDataProvider.OriginTime.AddSeconds(this.fastDataProvider.Interval * no);
            dataMark = new DataMark()
            {
                MarkNo = -1 
                , dataNo = no
                , dataTime = time
                , groupMask = groupMask
                , time = DateTime.Now
                , label = label
            };
            lock (this.markOperateLock)
            {
                // MarkNo starts at -1 and is replaced by the number that the display setting
                // returns when the mark is stored.
                dataMark.MarkNo = fastDisplaySetting.AddMark(dataMark);
            }
            return ErrorCode.Success;
        }

        /// <summary>
        /// Serializes every add, update and delete of a mark and every .pts save and load on
        /// fastDisplaySetting, so that a mark added on one thread does not interleave with a save
        /// or load on another.
        /// </summary>
        private object markOperateLock = new object();
        /// <summary>
        /// Passes the given mark to the display setting's AddMark under the lock and always reports
        /// Success.
        /// </summary>
        public ErrorCode UpdateFastLocalMark(DataMark mark)
        {
            lock (this.markOperateLock)
            {
                this.fastDisplaySetting.AddMark(mark);
            }
            return ErrorCode.Success;
        }

        /// <summary>
        /// Deletes, under the lock, the marks selected by groupMask within startDataNo..endDataNo.
        /// </summary>
        public void RemoveFastLocalMark(long groupMask, long startDataNo, long endDataNo)
        {
            lock (this.markOperateLock)
            {
                this.fastDisplaySetting.DeleteMark(groupMask, startDataNo, endDataNo);
            }
        }

        /// <summary>
        /// True once a provider is loaded. Before that it depends on Device having channels, so
        /// Setup must have supplied a Device.
        /// </summary>
        public bool IsFastDeviceExist()
        {
            return this.fastDataProvider != null || Device.Channels.Count > 0;
        }

        /// <summary>
        /// When not connected, it connects first only if autoConnect allows it; otherwise it fails.
        /// On a connected start it clears the provider, configures the controller with the wave
        /// path and tags, and optionally programs the trigger. It marks the acquisition as started
        /// only when StartSingleAcq succeeds. In demo mode it only marks the start and returns
        /// Success.
        /// </summary>
        private ErrorCode StartOsciAcq(bool autoConnect)
        {
            ErrorCode res = ErrorCode.Success;
            if (!isDemoMode)
            {
                bool isConnected = controller.IsConnected();
                if (!isConnected && autoConnect)
                {
                    isConnected = this.Connect();
                }

                if (isConnected)
                {
                    // Clearing the provider here makes IsDataReady false until the download of
                    // this acquisition completes.
                    this.fastDataProvider = null;
                    controller.Setup(waveFilePath, desireTagList);
                    if (triggerSetting != null && triggerSetting.TriggerType > 0 && triggerSetting.TriggerCh.Length > 0)
                    {
                        // The sample rate falls back to 100000 when no Device is set. The record
                        // length is fs × DataLength; for example, 100000 × 0.5 gives 50000
                        // samples.
                        int fs = Device != null ? (int)Device.SampleRate : 100000;
                        controller.SetSampleRate(fs, (int)(fs * triggerSetting.DataLength));
                        controller.SetTriggerPosition(triggerSetting.Position);
                        // TriggerType is shifted down by one to index EdgeTriggerType, and
                        // Hysteresis is divided by 100, so 5 becomes 0.05.
                        controller.SetEdgeTrigger(triggerSetting.TriggerCh, (Osci.EdgeTriggerType)(triggerSetting.TriggerType - 1),
                            triggerSetting.Level, triggerSetting.Hysteresis / 100.0);
                    }
                
                    if (controller.StartSingleAcq())
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, 
                            string.Format("Osci device start single acq succeed, dev: {0}.", this.OsciHost));
                        this.OnSingleAcqStarted(this, null);
                    }
                    else
                    {
                        res = ErrorCode.Failed_Generic;
                    }
                }
                else
                {
                    res = ErrorCode.Failed_Generic;
                }
            }
            else
            {
                this.OnSingleAcqStarted(this, null);
            }
            return res;
        }

        private void OnSingleAcqStarted(object sender, EventArgs args)
        {
            Interlocked.Exchange(ref this.acqStartedFlag, 1);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Osci single acq started.");
        }

        private void StopOsciAcq(bool autoDisconnect)
        {
            // The flag is cleared first so that a concurrent OnExecute poll does not start a
            // download for an acquisition being stopped.
            Interlocked.Exchange(ref this.acqStartedFlag, 0);
            if (!isDemoMode)
            {
                bool running = false;
                // StopAcq is sent only when the state query succeeds and reports running; a failed
                // query skips it silently.
                if (controller.IsConnected() && controller.GetAcqState(out running))
                {
                    if (running)
                    {
                        controller.StopAcq();
                    }
                }
                if (autoDisconnect)
                {
                    this.Disconnect();
                }
            }
        }

        /// <summary>
        /// Without cursor export, the whole loaded range is used; for example, OriginNo 0 and
        /// NextNo 20000 give 0..19999. fastDataProvider must be loaded. The work and the result
        /// callback are handed to SaveCSVDataFileAsync.
        /// </summary>
        public void ExportWaveCSVAsync(CSVExportSetting csvSetting
                , long cursorA, long cursorB
                , int skipDataNum
                , int stepDataNum
                , string tester
                , Action<bool> postAction
            )
        {
            if (!csvSetting.isCursorData)
            {
                cursorA = this.fastDataProvider.OriginNo;
                cursorB = this.fastDataProvider.NextNo - 1;
            }
            this.SaveCSVDataFileAsync(csvSetting, fastDataProvider, fastDisplaySetting,
                cursorA, cursorB, skipDataNum, stepDataNum, tester, postAction);
        }

        /// <summary>
        /// Holds the latest statistics run. A new request cancels a busy run and replaces it, so
        /// only one result is normally delivered.
        /// </summary>
        private BackgroundWorker rangeMathCalcWorker = null;
        /// <summary>
        /// Progress total is (|cursorB − cursorA| + 1) × used waves in the group. For example,
        /// cursors 100 and 599 with 4 used waves give 500 × 4 = 2000. The completion handler acts
        /// only when postAction is given: it hides the indicator and, unless the run was cancelled,
        /// passes the result.
        /// </summary>
        public void GenerateWaveStatisticAysnc(int groupNo, long cursorA, long cursorB, Action<StatisticResult> postAction)
        {
            string msg = Test.Panel.Resource.IDS_GeneratingStatistics;
            if (this.rangeMathCalcWorker != null && this.rangeMathCalcWorker.IsBusy)
            {
                this.rangeMathCalcWorker.CancelAsync();
            }
            this.rangeMathCalcWorker = new BackgroundWorker();
            this.rangeMathCalcWorker.WorkerSupportsCancellation = true;            

            // Taken on the calling thread from the main window; it is null when the window does
            // not implement IBusyIndicator, and every use checks for that.
            IBusyIndicator busyIndicator = System.Windows.Application.Current.MainWindow as IBusyIndicator;
            this.rangeMathCalcWorker.WorkerReportsProgress = true;
            this.rangeMathCalcWorker.DoWork += new DoWorkEventHandler(
                (object s, DoWorkEventArgs args) =>
                {
                    bool succeed = false;
                    StatisticResult statisticResult = null;
                    // An invalid group number gives 0 used waves, and so a total of 0.
                    long total = (System.Math.Abs(cursorB - cursorA) + 1) * GetValidUsedWaveNum(groupNo);
                    succeed = GenerateWaveStatisticSync(1, groupNo, cursorA, cursorB, 0, total, out statisticResult
                            , rangeMathCalcWorker.ReportProgress
                            , rangeMathCalcWorker);

                    // A cancelled statistics run sets Cancel, so the completion handler sees
                    // Cancelled and skips postAction.
                    args.Cancel = !succeed;
                    args.Result = statisticResult;
                }
            );
            this.rangeMathCalcWorker.ProgressChanged += new ProgressChangedEventHandler(
                (object sender, ProgressChangedEventArgs args) =>
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.UpdateProgressIndicator(args.ProgressPercentage, "");
                    }
                }
            );
            this.rangeMathCalcWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                (object sender, RunWorkerCompletedEventArgs args) =>
                {
                    if (postAction != null)
                    {
                        if (busyIndicator != null)
                        {
                            busyIndicator.HideProgressIndicator();
                        }
                        if (!args.Cancelled)
                        {
                            StatisticResult result = args.Result as StatisticResult;
                            postAction(result);
                        }
                    }
                }
            );

            if (busyIndicator != null)
            {
                busyIndicator.ShowProgressIndicator(msg);
            }

            this.rangeMathCalcWorker.RunWorkerAsync();
        }
        
        /// <summary>
        /// Builds a DataStatistics object over the current provider and display setting. The worker
        /// lets the statistics observe cancellation. The method returns false when the statistics
        /// report that they were cancelled.
        /// </summary>
        protected bool GenerateWaveStatisticSync(int monitorGroupNo,int groupNo, long cursorA, long cursorB, long processed, long total, out StatisticResult statisticResult, Action<int> reportProgress, BackgroundWorker worker)
        {
            DataStatistics simpleStatistic = new DataStatistics();
            
            IDataProvider fastDataProvider = this.GetFastDataProvider();
            DisplaySetting fastDisplaySetting = this.GetFastDisplaySetting();
            simpleStatistic.Setup(monitorGroupNo, fastDataProvider, groupNo, fastDisplaySetting,worker);
            statisticResult = simpleStatistic.GenerateStatisticResult(cursorA,cursorB,ref processed,total,reportProgress,false);
            return !simpleStatistic.IsStatisticsCanceled;
        }

        /// <summary>
        /// dataLoaded is set before the background read starts, so repeated calls do not start a
        /// second load. It stays set even when the read fails, until Setup, Start or a new path
        /// clears it.
        /// </summary>
        public void ConstructHistoryDataProviderAsync()
        {
            if (!this.dataLoaded)
            {
                this.dataLoaded = true;
                this.LoadOsciDataFileAsync();
            }
        }

        /// <summary>
        /// Returns false both when the read fails and when data was already loaded, so false does
        /// not by itself mean a failed read.
        /// </summary>
        public bool ConstructHistoryDataProviderSync()
        {
            bool res = false;
            if (!this.dataLoaded)
            {
                this.dataLoaded = true;
                res = this.LoadOsciDataFileSync();
            }
            return res;
        }

        /// <summary>
        /// Replaces the data with an empty memory provider and a fresh display setting and leaves
        /// history mode. The ready event is raised synchronously on the UI dispatcher, so it may be
        /// called from any thread.
        /// </summary>
        public void ClearDataProvider()
        {
            fastDataProvider = new MemDataProvider();
            fastDisplaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            this.isHistoryDataMode = false;

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                OnFastDataProviderReadyEvent?.Invoke(this, null);
            });
        }

        public bool IsHistoryDataMode()
        {
            return this.isHistoryDataMode;
        }

        /// <summary>
        /// Downloads the last waveform on a worker thread, and optionally the device screen image
        /// as well. Results are carried out through captured locals and applied in the completion
        /// handler. waveformDownloadingFlag is set at the start of the work and cleared only after
        /// the provider is assigned. Exceptions are logged and the result stays false, which leads
        /// to the error dialog.
        /// </summary>
        private void LoadOsciDataAsync()
        {
            BackgroundWorker worker = new BackgroundWorker();
            IBusyIndicator busyIndicator = System.Windows.Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowBusyIndicator();
            }
            MemDataProvider wvfDataProvider = null;
            long triggerDataNo = -1;
            bool waveExist = false;
            worker.DoWork += new DoWorkEventHandler(
                (object s, DoWorkEventArgs args) => 
                {
                    // step 1: load osci control waveform data
                    bool loaded = false;
                    try
                    {
                        Interlocked.Exchange(ref this.waveformDownloadingFlag, 1);
                        loaded = controller.GetLastWaveform(out waveExist, out wvfDataProvider, out triggerDataNo);
                        if (!string.IsNullOrEmpty(this.osciPicturePath))
                        {
                            // Runs inside the same try block as the download, so an exception here
                            // is logged but leaves loaded as the download already set it.
                            controller.GetDeviceImage(this.osciPicturePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "LoadOsciDataAsync execute failed.");
                        LogWriter.Instance.WriteToLog(ex);
                    }
                    args.Result = loaded; 
                }
            );
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                (object s, RunWorkerCompletedEventArgs args) => 
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideBusyIndicator();
                    }
                    // Only an explicit true result counts as success; a missing result or false
                    // shows the error dialog.
                    if (args.Result != null && args.Result is bool && (bool)args.Result == true)
                    {
                        this.TriggerDataNo = triggerDataNo;
                        this.SetupFastDataProvider(wvfDataProvider);
                    }
                    else
                    {
                        MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, 3024);
                    }
                    // Cleared after SetupFastDataProvider on both paths, so the waiting loops
                    // either see data ready or see the download finished.
                    Interlocked.Exchange(ref this.waveformDownloadingFlag, 0);
                }
            );
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Reads a fixed sample WVF file into a file provider, then copies it and its .hdr over the
        /// configured waveFilePath, creating the directory if needed. args.Result reflects only the
        /// read, so a failed copy shows its message but still installs the data. TriggerDataNo is
        /// set to -1 here, so no trigger mark is added.
        /// </summary>
        private void LoadOsciDemoDataAsync()
        {
            BackgroundWorker worker = new BackgroundWorker();
            IBusyIndicator busyIndicator = System.Windows.Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowBusyIndicator();
            }
            var wvfDataProvider = new WVFFileDataProvider();
            long triggerDataNo = -1;
            worker.DoWork += new DoWorkEventHandler(
                (object s, DoWorkEventArgs args) =>
                {
                    // step 1: load osci control waveform data
                    string srcFile = @"c:\sampledata.wvf";
                    bool loaded = wvfDataProvider.ReadInfo(srcFile);
                    if (loaded)
                    {
                        loaded = wvfDataProvider.ReadData(0, -1);
                    }
                    args.Result = loaded; 
                    try
                    {
                        string dstFile = this.waveFilePath;
                        string dstDir = Path.GetDirectoryName(dstFile);
                        if (!Directory.Exists(dstDir))
                        {
                            Directory.CreateDirectory(dstDir);
                        }
                        string srcHdrFile = Path.ChangeExtension(srcFile, "hdr");
                        string dstHdrFile = Path.ChangeExtension(dstFile, "hdr");
                        // Existing targets are deleted first because File.Copy without the
                        // overwrite flag throws when the destination exists.
                        if (File.Exists(dstFile))
                        {
                            File.Delete(dstFile);
                        }
                        if (File.Exists(dstHdrFile))
                        {
                            File.Delete(dstHdrFile);
                        }
                        File.Copy(srcFile, dstFile);
                        File.Copy(srcHdrFile, dstHdrFile);
                        Thread.Sleep(5000);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                        System.Windows.Application.Current.Dispatcher.Invoke(() => 
                        {
                            MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, 
                                "没找到演示数据文件，请把演示的WVF文件(sampledata.wvf, sampledata.hdr)放到C：根目录下面。"); 
                        });
                    }
                }
            );
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                (object s, RunWorkerCompletedEventArgs args) =>
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideBusyIndicator();
                    }
                    if (args.Result != null && args.Result is bool && (bool)args.Result == true)
                    {
                        this.TriggerDataNo = triggerDataNo;
                        this.SetupFastDataProvider(wvfDataProvider);
                    }
                    else
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() => 
                        {
                            MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, 3024);
                        });
                    }
                }
            );
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Assigns the provider, then builds a fresh display setting for live data or loads the
        /// .pts for history data. It then sets the mode and raises Ready before Updated, so
        /// handlers see the provider and the settings together. Finally, when all tags are
        /// required, it shows an error if the provider has fewer tags than requested; for example,
        /// 3 tags against 4 requested.
        /// </summary>
        protected void SetupFastDataProvider(IDataProvider provider, bool historyDataMode = false)
        {
            this.fastDataProvider = provider;
            if (!historyDataMode)
            {
                this.ConstructFastDisplaySetting();
            }
            else
            {
                this.LoadFastDisplaySetting();
            }
            this.isHistoryDataMode = historyDataMode;
            if (this.OnFastDataProviderReadyEvent != null)
            {
                this.OnFastDataProviderReadyEvent(this, null);
            }
            if (this.OnFastDataUpdatedEvent != null)
            {
                this.OnFastDataUpdatedEvent(this, null);
            }
            if (this.requireTagAllExist && this.desireTagList != null)
            {
                if (this.fastDataProvider.TagNum < this.desireTagList.Count)
                {
                    MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, 3048);
                }
            }
        }

        /// <summary>
        /// Configures group 0 only. Each tag, in provider order, gets one wave with a scale
        /// computed from that channel's min and max, and the remaining slots are disabled. The tag
        /// count must fit the wave slots of the group. A locked "Trigger" mark is added only when
        /// TriggerDataNo is above zero.
        /// </summary>
        protected void ConstructFastDisplaySetting()
        {
            this.fastDisplaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            this.fastDisplaySetting.labelMode = LabelMode.Absolute;
            this.fastDisplaySetting.timeMode = (int)TimeMode.Absolute;
            this.fastDisplaySetting.showAlarm = false;

            const int FirstDisplayGroupIndex = 0;
            int logicalChNo = 1;
            if (this.fastDataProvider != null)
            {
                List<TagInfo> dispTagList = this.fastDataProvider.Tags;
                // only consider first group
                var groupSetting = this.fastDisplaySetting.groups[FirstDisplayGroupIndex];
                groupSetting.use = true;
                groupSetting.groupName = "Group01";
                groupSetting.zoneMode = (int)ZoneModeType.Normal;
                groupSetting.dataPerLine = 1;
                groupSetting.cursorA = -1;
                groupSetting.cursorB = -1;
                groupSetting.viewStartDataNo = 0;
                int waveIndex = 0;
                for (int ch = 0; ch < dispTagList.Count; ++ch)
                {
                    WaveSetting ws = groupSetting.waves[waveIndex++];
                    double scaleMax = 0, scaleMin = 0, min, max;
		            long flag = 0;
                    min = this.fastDataProvider.GetChannel(ch).GetMin(out flag);
                    max = this.fastDataProvider.GetChannel(ch).GetMax(out flag);
                    DataUtility.CalcScaleMinMax(min, max,
						out scaleMin, out scaleMax);
                    // Logical channel numbers are 1-based in tag order, so 3 tags give 1, 2 and 3.
                    // CSV export later matches these numbers against tag channel numbers.
                    ws.logicalChNo = logicalChNo++;
                    ws.use = true;
					ws.scaleMin = scaleMin;
                    ws.scaleMax = scaleMax;
                    ws.zoneMin = 0;
                    ws.zoneMax = 100;
                    ws.format = DigitFormat.F6;
                    ws.meterType = MeterType.Green;
                    ws.color = GroupSetting.GetColor(ch);
                    
                    YAxisSetting yAxis = ws.yAxis;
                    yAxis.no = (short)ch;
                    yAxis.type = AxisType.Left;
                    yAxis.titleMode = TitleMode.Separate;
                    yAxis.title = "";
                    // The upper limit and upper alarm lines are enabled at scaleMax. The lower
                    // lines are set to scaleMax as well but left disabled.
                    yAxis.tripUse[((int)(TripLevelType.UpperLimit))] = true;
                    yAxis.tripValue[((int)(TripLevelType.UpperLimit))] = scaleMax;
                    yAxis.tripColor[((int)(TripLevelType.UpperLimit))] = GroupSetting.GetColor((int)TripLevelType.UpperLimit);
                    yAxis.tripUse[((int)(TripLevelType.UpperAlarm))] = true;
                    yAxis.tripValue[((int)(TripLevelType.UpperAlarm))] = scaleMax;
                    yAxis.tripColor[((int)(TripLevelType.UpperAlarm))] = GroupSetting.GetColor((int)TripLevelType.UpperAlarm);
                    yAxis.tripUse[((int)(TripLevelType.LowerLimit))] = false;
                    yAxis.tripValue[((int)(TripLevelType.LowerLimit))] = scaleMax;
                    yAxis.tripColor[((int)(TripLevelType.LowerLimit))] = GroupSetting.GetColor((int)TripLevelType.LowerLimit);
                    yAxis.tripUse[((int)(TripLevelType.LowerAlarm))] = false;
                    yAxis.tripValue[((int)(TripLevelType.LowerAlarm))] = scaleMax;
                    yAxis.tripColor[((int)(TripLevelType.LowerAlarm))] = GroupSetting.GetColor((int)TripLevelType.LowerAlarm);
                    yAxis.frontChNo = -1;
                    yAxis.gridUse = false;
                    yAxis.gridValue = 1;
                }

                // Disable not used channels
                for (int ch = dispTagList.Count; ch < DataHelper.NUM_WavePerGroup; ++ch)
                {
                    WaveSetting ws = groupSetting.waves[waveIndex++];
                    // Mark channel number to be invalid, do not use.
                    ws.logicalChNo = -1;
                    ws.use = false;
                }

                // Add Trigger mark
                if (this.TriggerDataNo > 0)
                {
                    DateTime triggerTime;
                    this.fastDataProvider.GetTime(this.TriggerDataNo, out triggerTime);
                    string label = DataMarkHelper.MakeMarkParam("Trigger", false, true);
                    // MarkNo 0 and groupMask 1 tie the trigger mark to the first group; it is
                    // added under the mark lock like every other mark.
                    DataMark triggerMark = new DataMark
                    {
                        dataNo = this.TriggerDataNo
                        , dataTime = triggerTime
			            , groupMask = 1
                        , MarkNo = 0
                        , time = DateTime.Now
                        , label = label
                    };
                    lock (this.markOperateLock)
                    {
                        fastDisplaySetting.AddMark(triggerMark);
                    }
                }
            }
        }

        /// <summary>
        /// The .pts path comes from waveFilePath with its extension changed, so run01.wvf gives
        /// run01.pts. It is saved under the mark lock and returns false when there is no display
        /// setting.
        /// </summary>
        public bool SaveFastDisplaySetting()
        {
            bool res = false;
            if (this.fastDisplaySetting != null)
            {
                string ptsFile = Path.ChangeExtension(waveFilePath, ".pts");
                lock (this.markOperateLock)
                {
                    res = this.fastDisplaySetting.Save(ptsFile);
                }
            }
            return res;
        }

        /// <summary>
        /// Replaces the display setting without taking the mark lock.
        /// </summary>
        public void SetFastDisplaySetting(DisplaySetting setting)
        {
            this.fastDisplaySetting = setting;
        }

        /// <summary>
        /// Returns 0 when there are no display settings or groups, or when groupNo is outside
        /// 0..groups.Length−1.
        /// </summary>
        public int GetValidUsedWaveNum(int groupNo)
        {
            int validUsedWaveNum = 0;
            // get valid used wave num
            if (null != this.fastDisplaySetting && null != this.fastDisplaySetting.groups &&
               groupNo >= 0 && groupNo < this.fastDisplaySetting.groups.Length)
            {
                validUsedWaveNum = this.fastDisplaySetting.groups[groupNo].GetValidUsedWaveNum();
            }
            return validUsedWaveNum;
        }

        protected bool LoadFastDisplaySetting()
        {
            string ptsFile = Path.ChangeExtension(waveFilePath, ".pts");
            // The display setting is replaced before loading, so a failed load leaves a new
            // default object and not the previous one.
            this.fastDisplaySetting = new DisplaySetting(50, 50);
            bool loaded = false;

            lock (this.markOperateLock)
            {
                loaded = this.fastDisplaySetting.Load(ptsFile);
            }            
            return loaded;
        }

        /// <summary>
        /// Updated and Ready are raised by SetupFastDataProvider, Normalized carries the new wave
        /// path after both renames, and MarkGenerated carries each mark added through the mark
        /// operator.
        /// </summary>
        public EventHandler OnFastDataUpdatedEvent;
        public EventHandler OnFastDataProviderReadyEvent;
        public EventHandler<string> OnWaveFileNormalizedEvent;
        public EventHandler<DataMark> MarkGeneratedEvent;
        /// <summary>
        /// Moves the wave file first, then its .hdr. Any exception is logged and swallowed, and the
        /// event is raised only after both moves succeed. If the header move fails, the wave file
        /// is already at dst while the header stays at its old name.
        /// </summary>
        protected void NormalizeWaveDataFile(string src, string dst)
        {
            try
            {
                File.Move(src, dst);
                string srcHdr = Path.ChangeExtension(src, "hdr");
                string dstHdr = Path.ChangeExtension(dst, "hdr");
                File.Move(srcHdr, dstHdr);
                OnWaveFileNormalizedEvent?.Invoke(this, dst);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
        }

        /// <summary>
        /// Reads waveFilePath when the worker runs: first the file info, then all data through
        /// ReadData(0, -1). On success it installs the provider in history mode, which loads the
        /// .pts; on failure it shows the error dialog.
        /// </summary>
        private void LoadOsciDataFileAsync()
        {
            BackgroundWorker worker = new BackgroundWorker();
            IBusyIndicator busyIndicator = System.Windows.Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowBusyIndicator();
            }
            var wvfDataProvider = new WVFFileDataProvider();
            worker.DoWork += new DoWorkEventHandler(
                (object s, DoWorkEventArgs args) => 
                {
                    // step 1: load osci control waveform data
                    string filePath = this.waveFilePath;
                    bool loaded = wvfDataProvider.ReadInfo(filePath);
                    if (loaded)
                    {
                        loaded = wvfDataProvider.ReadData(0, -1);
                    }
                    args.Result = loaded; 
                }
            );
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                (object s, RunWorkerCompletedEventArgs args) => 
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideBusyIndicator();
                    }
                    if (args.Result != null && args.Result is bool && (bool)args.Result == true)
                    {
                        this.SetupFastDataProvider(wvfDataProvider, historyDataMode: true);
                    }
                    else
                    {
                        MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, 3024);
                    }
                }
            );
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Same read as the async variant, but run on the caller's thread; a failure shows no
        /// dialog and only returns false.
        /// </summary>
        private bool LoadOsciDataFileSync()
        {
            var wvfDataProvider = new WVFFileDataProvider();
            string filePath = this.waveFilePath;
            bool loaded = wvfDataProvider.ReadInfo(filePath);
            if (loaded)
            {
                loaded = wvfDataProvider.ReadData(0, -1);
            }
            if (loaded)
            {
                this.SetupFastDataProvider(wvfDataProvider, historyDataMode: true);
            }
            return loaded;
        }

        /// <summary>
        /// Always returns true once the worker is started; the real outcome reaches postAction.
        /// That outcome is false when the work threw or SaveCSVDataFile returned false. The
        /// &amp;&amp; checks args.Error first, because reading args.Result after an error throws.
        /// </summary>
        protected bool SaveCSVDataFileAsync(CSVExportSetting csvSetting, IDataProvider provider, DisplaySetting displaySetting, 
                long startNo, long endNo,int skipDataNum, int stepDataNum, string tester, Action<bool> postAction = null)
        {
            const string msg = "正在保存CSV数据...";

            BackgroundWorker work = new BackgroundWorker();
            work.WorkerReportsProgress = true;

            IBusyIndicator busyIndicator = System.Windows.Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowProgressIndicator(msg);
            }

            work.DoWork += new DoWorkEventHandler(
                (object s, DoWorkEventArgs args) => 
                {
                    args.Result = SaveCSVDataFile(work, csvSetting, provider, displaySetting, startNo, endNo, skipDataNum, stepDataNum,tester);
                }
            );
            
            work.ProgressChanged += new ProgressChangedEventHandler(
                (object sender, ProgressChangedEventArgs e) => 
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.UpdateProgressIndicator(e.ProgressPercentage, "");
                    }                 
                }
            );

            work.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                (object s, RunWorkerCompletedEventArgs args) => 
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideProgressIndicator();
                    }
                    bool res = args.Error == null && (bool)args.Result;
                    postAction?.Invoke(res);
                }
            );
            
            work.RunWorkerAsync();
            return true;
        }

        /// <summary>
        /// Exports rows startNo+skip, startNo+skip+step, … up to endNo. exportNum is the ceiling of
        /// (range − skip) / step. For example, 0..999 with skip 10 and step 4 gives 990 points and
        /// 248 rows, i = 10, 14, …, 998. stepDataNum must be positive. The file interval is the
        /// source interval × step. Any exception is logged and gives false.
        /// </summary>
        protected static bool SaveCSVDataFile(BackgroundWorker work, CSVExportSetting csvSetting,
                IDataProvider provider, DisplaySetting displaySetting, 
                long startNo, long endNo, int skipDataNum, int stepDataNum,string tester)
        {
            bool res = false;

            try
            {                
                DateTime startTime;
                // The header start time is the first exported point, not startNo.
                provider.GetTime(startNo + skipDataNum, out startTime);
                DateTime endTime;
                provider.GetTime(endNo, out endTime);

                int dataNum = (int)((endNo - startNo + 1) - skipDataNum);
                if (dataNum < 0) dataNum = 0;
                int exportNum = dataNum / stepDataNum;
                if (dataNum > 0 && dataNum % stepDataNum != 0)
                {
                    exportNum++;
                }

                int dataRecord = 0;                            

                CSVWriter writer = new CSVWriter(new CSVFileSetting()
                {
                    StartTime = startTime
                    , EndTime = endTime                                
                    , StartUser = tester
                    , StopUser = tester
                    , dataNum = exportNum
                    , Interval = provider.Interval * stepDataNum
                });
                writer.Open(csvSetting.exportPath);
                writer.SoftwareName = "DAQTest";
                writer.SoftwareVersion = GetVersionString();
                writer.FileHeaderOutput = csvSetting.exportFileHeader;
                writer.AlarmDataOutput = csvSetting.exportAlarm;

                // 这段是为了导出mask中启用的通道
                List<ExportSetting> settings = new List<ExportSetting>();
                
                // Columns are taken only from groups that are in use and pass the channel check,
                // and only from waves that are in use and have a non-negative logical channel
                // matching a tag's channel number.
                for (int i = 0; i < displaySetting.groups.Length; i++)
                {
                    GroupSetting groupSetting = displaySetting.groups[i];
                    if (groupSetting.use && DisplaySettingHelper.CheckGroupChannels(provider, displaySetting, i))
                    {
                        WaveSetting[] waveSetttings = displaySetting.groups[i].waves;
                        for (int j = 0; j < waveSetttings.Length; j++)
                        {
                            WaveSetting item = waveSetttings[j];
                            if (item.use && item.logicalChNo >= 0)
                            {
                                if (provider.Tags.FirstOrDefault(tag => { return tag.channelInfo.no == item.logicalChNo; }) != null)
                                {
                                    settings.Add(new ExportSetting()
                                    {
                                        GroupName = groupSetting.groupName
                                        , Index = (int)item.index
                                        , Channel = (int)item.logicalChNo
                                    });
                                }
                            }
                        }
                    }
                }
                // The header is written before any row, while dataRecord is still 0.
                writer.WriteHeader(provider, dataRecord, settings);

                int lastProgress = 0;
                for (long i = startNo + skipDataNum; i <= endNo; i += stepDataNum)
                {
                    writer.AppendOneData(provider, i, settings);
                    dataRecord++;
                    // Progress is a percentage of exportNum and is reported only when its integer
                    // value rises, so at most 100 reports are made. With 248 rows, the first
                    // report, of 1%, comes at row 3.
                    int progress = (int)(dataRecord * 100.0 / exportNum);
                    if (progress > lastProgress)
                    {
                        lastProgress = progress;
                        if (work != null)
                        {
                            work.ReportProgress(lastProgress);
                        }
                    }
                }

                writer.Close();
                res = true;
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to export csv file");
            }  
            return res;

        }

        protected static string GetVersionString()
        {
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            return string.Format("{0}.{1:00}.{2:00}", version.Major, version.Minor, version.Revision);
        }
    }


}

/*
 * Runs one high-speed oscilloscope acquisition and serves its waveform data to the UI, and also
 * opens recorded waveform files for browsing and CSV export. StartAsync builds a
 * FastMonitorDataModel, hooks its events and starts the device on a worker task. The model's
 * callbacks fill a temporary provider under _waveDataLock. OnUpdateData, called from outside, then
 * builds the display provider from it on its first call and appends compressed copies on later
 * calls. For history files, ConstructWaveHistoryDataProvider installs a VirtualDataProvider that
 * pulls blocks from _waveFile on demand, and ExecWaveDataAction makes sure a range is loaded
 * before running the work that needs it.
 */
using CustomWindow;
using MelviRix.Data.CSVFile;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.DAQEngine;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Panel;
using MelviRix.Test.Panel.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MelviRix.Test.Panel.Common
{
    /// <summary>
    /// Holds one live session or one opened history file at a time; StartAsync and
    /// ConstructWaveHistoryDataProvider both replace _waveDataProvider.
    /// </summary>
    public class HighSpeedDataController
    {
        /// <summary>
        /// Lets the owner supply the origin time of live data; returning false falls back to the
        /// time sent by the model.
        /// </summary>
        public delegate bool OverwriteOriginTimeHandler(out DateTime originTime);

        private delegate bool ParseFun<DataType>(string s, out DataType value);

        /// <summary>
        /// Guards _waveDataTempProvider and the creation of, and copying into, _waveDataProvider,
        /// because model callbacks and OnUpdateData run on different threads.
        /// </summary>
        private readonly object _waveDataLock = new object();

        private readonly OverwriteOriginTimeHandler _overwriteOriginTimeHandler;

        private readonly DataProgressBarCounter _dataProgressBarCounter;

        /// <summary>
        /// Reader for recorded waveform files; it backs both the history provider's block requests
        /// and GetCurrentLoadedFilePath.
        /// </summary>
        private WaveDataFile _waveFile = new WaveDataFile();

        private FastMonitorDataModel _waveDataModel;

        private IDataProvider _waveDataProvider;

        /// <summary>
        /// Buffer cap for the live display provider, set by CalcResultMaxDataNum on each start.
        /// </summary>
        private int _maxDataNum;

        /// <summary>
        /// Raw copy of the model's data, written by OnFastDataUpdated and read by OnUpdateData;
        /// null until the model reports its provider ready.
        /// </summary>
        private IDataProvider _waveDataTempProvider;

        private OsciDevice _waveDevice;

        private int _recordSplitTimeSec;

        /// <summary>
        /// Once set, CopyWaveProviderData copies nothing more until StartAsync clears it again.
        /// </summary>
        private bool _dataMissed;

        private DeviceSetting _devSetting;

        public EventHandler WaveDataProviderReady;

        public EventHandler WaveDataUpdated;

        public EventHandler WaveDataFileSplitted;

        public EventHandler DataMissedEvent;

        public HighSpeedDataController(OverwriteOriginTimeHandler overwriteOriginTimeHandler, DataProgressBarCounter dataProgressBarCounter)
        {
            _overwriteOriginTimeHandler = overwriteOriginTimeHandler;
            _dataProgressBarCounter = dataProgressBarCounter;
        }

        public IDataProvider GetWaveDataProvider()
        {
            return _waveDataProvider;
        }

        /// <summary>
        /// Runs postAction only when the virtual provider still has unloaded data in the range;
        /// otherwise nothing is called, postAction included.
        /// </summary>
        public void LoadWaveDataBlockAsync(long rangeA, long rangeB, Action postAction, int requestSourceId = 0)
        {
            if (_waveDataProvider is VirtualDataProvider virtualDataProvider && virtualDataProvider.HasUnloadedData(rangeA, rangeB))
            {
                ExecWaveDataAction(rangeA, rangeB, postAction, requestSourceId);
            }
        }

        /// <summary>
        /// Must run before OnUpdateData or the Stop methods do anything; every start resets both
        /// providers and the missed-data flag, so results from an earlier session are dropped.
        /// </summary>
        public void StartAsync(DeviceSetting devSetting, OsciDevice osciDevice, int recordSplitTimeSec, string workFolder, string firstWaveDataFilePath, bool usingPCTime, Action<bool> postAction, bool recordData = true)
        {
            this._devSetting = devSetting;
            this._waveDevice = null;
            this._recordSplitTimeSec = recordSplitTimeSec;
            this._waveDataProvider = null;
            this._waveDataTempProvider = null;
            this._dataMissed = false;
            string waveDeviceSettingHost = GeWaveDeviceSettingHost(osciDevice.SampleRate);
            OsciDeviceType osciDeviceType = ConvertDeviceType(this._devSetting);
            this._waveDataModel = new FastMonitorDataModel();
            // Sample rate is passed to Setup in thousands, so 1,000,000 Hz becomes 1000.
            this._maxDataNum = CalcResultMaxDataNum(osciDevice, recordSplitTimeSec);
            this._waveDataModel.Setup(waveDeviceSettingHost, osciDeviceType, workFolder, 100, (int)(osciDevice.SampleRate / 1000), recordSplitTimeSec, usingPCTime);
            this._waveDataModel.RecordData = recordData;
            FastMonitorDataModel fastMonitorDataModel = this._waveDataModel;
            // Delegate.Combine adds these handlers to any already on the model; a new model is
            // built on each start, so they do not pile up across sessions.
            fastMonitorDataModel.OnDataProviderReadyEvent = (EventJobHandler)Delegate.Combine(fastMonitorDataModel.OnDataProviderReadyEvent, new EventJobHandler(OnWaveDataProviderReady));
            FastMonitorDataModel fastMonitorDataModel2 = this._waveDataModel;
            fastMonitorDataModel2.OnDataSplitEvent = (EventHandler)Delegate.Combine(fastMonitorDataModel2.OnDataSplitEvent, (EventHandler)delegate (object sender, EventArgs args)
            {
                WaveDataFileSplitted?.Invoke(sender, args);
            });
            FastMonitorDataModel fastMonitorDataModel3 = this._waveDataModel;
            fastMonitorDataModel3.OnDataUpdatedEvent = (EventJobHandler)Delegate.Combine(fastMonitorDataModel3.OnDataUpdatedEvent, new EventJobHandler(OnFastDataUpdated));
            FastMonitorDataModel fastMonitorDataModel4 = this._waveDataModel;
            fastMonitorDataModel4.OnDeviceStatusChangedEvent = (EventHandler)Delegate.Combine(fastMonitorDataModel4.OnDeviceStatusChangedEvent, new EventHandler(OnFastDeviceStatusChanged));
            // Re-raises the model's missed-data signal with this controller as sender.
            this._waveDataModel.DataMissedEvent += delegate (object sender, EventArgs args)
            {
                DataMissedEvent?.Invoke(this, args);
            };
            // Returns at once; postAction receives the start result on a worker thread.
            StartWaveDeviceMonitorAsync(osciDevice, firstWaveDataFilePath, postAction);
        }

        /// <summary>
        /// Caps the live buffer at one split period of samples, and never above 30,000,000.
        /// Example: 10 s at 1,000,000 Hz gives 10,000,000, which is kept; 60 s gives 60,000,000,
        /// which is cut to 30,000,000. The long multiply keeps the product from overflowing before
        /// the cap.
        /// </summary>
        private int CalcResultMaxDataNum(OsciDevice osciDevice, int recordSplitTimeSec)
        {
            long num = (long)recordSplitTimeSec * osciDevice.SampleRate;
            if (num > 30000000)
            {
                num = 30000000;
            }
            return (int)num;
        }

        /// <summary>
        /// On a background task it reads the device's settings from the model, sends the
        /// configuration, copies channel labels and units from the caller's device, sets the file
        /// path and starts monitoring. postAction gets false if any step fails.
        /// </summary>
        private void StartWaveDeviceMonitorAsync(OsciDevice osciDevice, string waveDataFilePath, Action<bool> postAction)
        {
            OsciDeviceType sourceType = ConvertDeviceType(this._devSetting);
            long targetSampleRate = osciDevice.SampleRate;
            Task.Factory.StartNew(delegate
            {
                bool flag = false;
                if (this._waveDataModel.RecvDeviceSetting(out var dev) && dev != null && SendWaveDevSetting(dev, targetSampleRate))
                {
                    // Stops at the shorter of the received and configured channel lists, so extra
                    // channels keep the labels the device reported.
                    for (int i = 0; i < dev.Channels.Count && i < this._devSetting.Channels.Count; i++)
                    {
                        dev.Channels[i].ChLabel = osciDevice.Channels[i].ChLabel;
                        dev.Channels[i].Unit = osciDevice.Channels[i].Unit;
                    }
                    this._waveDataModel.UpdateDevice(dev);
                    // The file path must be set before StartMonitor, which begins recording into
                    // it.
                    this._waveDataModel.DataFileFullPath = waveDataFilePath;
                    flag = _waveDataModel.StartMonitor();
                }
                postAction(flag);
            });
        }

        private OsciDeviceType ConvertDeviceType(DeviceSetting setting)
        {
            return DeviceHelper.ConvertDevType(int.Parse(setting.DeviceType));
        }

        /// <summary>
        /// PicoScope models only take the target sample rate here, since their rate travels in the
        /// host string from GeWaveDeviceSettingHost. Every other model gets a config connection
        /// that is opened, sent the init settings and channel visibility, and then closed. Returns
        /// false if opening or sending fails.
        /// </summary>
        private bool SendWaveDevSetting(OsciDevice dev, long targetSampleRate)
        {
            bool result = false;
            DeviceSetting devSetting = _devSetting;
            OsciDeviceType oscDevType = DeviceHelper.ConvertDevType(int.Parse(devSetting.DeviceType));
            switch (oscDevType)
            {
                case OsciDeviceType.OSC_DEVICE_TYPE_PICOSCOPE2408B:
                case OsciDeviceType.OSC_DEVICE_TYPE_PICOSCOPE4227:
                    dev.SampleRate = targetSampleRate;
                    result = true;
                    break;
                default:
                    {
                        string commAddress = GeWaveDeviceSettingHost(targetSampleRate);
                        IOsciConfig osciConfig = OsciDeviceHelper.MakeOsciConfig(devSetting);
                        result = osciConfig.Open(commAddress, oscDevType);
                        if (result)
                        {
                            switch (oscDevType)
                            {
                                case OsciDeviceType.OSC_DEVICE_TYPE_RIGOLDHO814:
                                    // Each Rigol model gets its own fixed record time from
                                    // CommonDevParams.
                                    dev.RecordTime = (long)CommonDevParams.RecordTime850;
                                    break;
                                case OsciDeviceType.OSC_DEVICE_TYPE_RIGOLDHO914:
                                    dev.RecordTime = (long)CommonDevParams.RecordTime350;
                                    break;
                                case OsciDeviceType.OSC_DEVICE_TYPE_DYLM100:
                                    {
                                        // Asks the device for its update period in seconds and
                                        // stores it in milliseconds, clamped to 50–1000. Example:
                                        // a reply of "0.5\n" gives 500 ms, and "2" gives 2000,
                                        // clamped to 1000. If parsing fails, the existing Interval
                                        // is only clamped.
                                        string recvMessage = "";
                                        osciConfig.TestCommand(":UPDATE:RATE?", out recvMessage);
                                        double value = 1.0;
                                        if (ParseValue<double>(recvMessage, double.TryParse, ref value))
                                        {
                                            dev.Interval = (int)(value * 1000.0);
                                        }
                                        if (dev.Interval < 50)
                                        {
                                            dev.Interval = 50;
                                        }
                                        if (dev.Interval > 1000)
                                        {
                                            dev.Interval = 1000;
                                        }
                                        _waveDataModel.SetUpdateRate(dev.Interval);
                                        break;
                                    }
                            }
                            dev.SampleRate = targetSampleRate;
                            // The sample rate is set just before SendInitSetting so the device
                            // gets the requested rate and not the one it reported.
                            result = osciConfig.SendInitSetting(dev);
                            if (result)
                            {
                                osciConfig.ChannelsShowOrHide(dev.Channels, dev.NotAllowedChannels);
                            }
                            // Close runs whether or not sending succeeded, once Open has
                            // succeeded.
                            osciConfig.Close();
                        }
                        break;
                    }
            }
            return result;
        }

        /// <summary>
        /// Returns at once. While recording, it shows the busy indicator, stops recording and then
        /// monitoring, hides the indicator and calls recordStoppedPostAction; an exception from
        /// that callback is logged, not passed on. When not recording, it stops monitoring at once
        /// and never calls recordStoppedPostAction.
        /// </summary>
        public void StopAsync(Action recordStoppedPostAction)
        {
            if (_waveDataModel != null && !_waveDataModel.IsStopped())
            {
                if (_waveDataModel.IsRecording())
                {
                    // ContextIdle priority lets the UI finish pending work before the indicator is
                    // drawn.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)delegate
                    {
                        (Application.Current.MainWindow as IBusyIndicator)?.ShowBusyIndicator();
                    });
                    _waveDataModel.StopRecordAsync(delegate
                    {
                        _waveDataModel.StopMonitor();
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)delegate
                        {
                            (Application.Current.MainWindow as IBusyIndicator)?.HideBusyIndicator();
                        });
                        try
                        {
                            recordStoppedPostAction?.Invoke();
                        }
                        catch (Exception e)
                        {
                            LogWriter.Instance.WriteToLog(e);
                        }
                    });
                }
                else
                {
                    _waveDataModel.StopMonitor();
                }
            }
        }

        /// <summary>
        /// Blocking form of StopAsync with no UI: when recording, it waits on an event until the
        /// stop callback has run StopMonitor.
        /// </summary>
        public void StopSync()
        {
            if (_waveDataModel != null && !_waveDataModel.IsStopped())
            {
                if (_waveDataModel.IsRecording())
                {
                    ManualResetEventSlim manualResetEvent = new ManualResetEventSlim();
                    _waveDataModel.StopRecordAsync(delegate
                    {
                        try
                        {
                            _waveDataModel.StopMonitor();
                        }
                        finally
                        {
                            // Setting the event in finally releases the waiting caller even if
                            // StopMonitor throws.
                            manualResetEvent.Set();
                        }
                    });
                    manualResetEvent?.Wait();
                }
                else
                {
                    _waveDataModel.StopMonitor();
                }
            }
        }

        /// <summary>
        /// Stops like StopAsync but without an indicator or a completion callback.
        /// </summary>
        public void Cancel()
        {
            if (_waveDataModel != null && !_waveDataModel.IsStopped())
            {
                if (_waveDataModel.IsRecording())
                {
                    _waveDataModel.StopRecordAsync(_waveDataModel.StopMonitor);
                }
                else
                {
                    _waveDataModel.StopMonitor();
                }
            }
        }

        /// <summary>
        /// Only affects a history (virtual) provider; cancels and ends its pending load tasks.
        /// </summary>
        public void CleanUp()
        {
            FinializeVirtualProvider();
        }

        public void SyncDataProvider(DateTime originTime)
        {
            _waveDataModel?.SyncDataProvider(originTime);
        }

        /// <summary>
        /// Publishes live data to the display provider. The first call after the temporary provider
        /// exists creates _waveDataProvider with the same origin time and raises
        /// WaveDataProviderReady. Later calls append all new samples in compressed form and raise
        /// WaveDataUpdated only when at least one sample was copied. Events are raised outside the
        /// lock so handlers cannot block the model's callbacks.
        /// </summary>
        public void OnUpdateData()
        {
            if (_waveDataModel != null && !_waveDataModel.IsStopped())
            {
                if (_waveDataProvider == null)
                {
                    lock (_waveDataLock)
                    {
                        if (_waveDataTempProvider != null)
                        {
                            _waveDataProvider = CreateWaveDataProvider(_waveDevice, _waveDataTempProvider.OriginTime, 0L, _maxDataNum);
                        }
                    }
                    if (_waveDataProvider != null)
                    {
                        if (WaveDataProviderReady != null)
                        {
                            WaveDataProviderReady(this, null);
                        }
                    }
                }
                else
                {
                    int num = 0;
                    lock (_waveDataLock)
                    {
                        if (_waveDataTempProvider != null)
                        {
                            num = CopyWaveProviderData(_waveDataTempProvider, _waveDataProvider, int.MaxValue, true);
                        }
                    }
                    if (num > 0 && WaveDataUpdated != null)
                    {
                        WaveDataUpdated(this, null);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the file header and, on Ok, replaces the current provider with a virtual one that
        /// reads blocks through OnReqBlockWaveDataFromFile. Any load tasks of the previous virtual
        /// provider are cancelled first. On failure the old provider stays in place.
        /// </summary>
        public ErrorCode ConstructWaveHistoryDataProvider(string filePath, OsciDevice osciDevice)
        {
            FinializeVirtualProvider();
            List<TagInfo> tags = null;
            List<double> chScales = null;
            List<double> chOffsets = null;
            long nextNo = -1L;
            DateTime originTime = DateTime.MinValue;
            double interval = 1.0;
            int originMsec = 0;
            ErrorCode resultCode = _waveFile.ReadWaveDataFileInfo(filePath, osciDevice, out tags, out nextNo, out originTime, out interval, out originMsec, out chScales, out chOffsets);
            if (resultCode == ErrorCode.Ok)
            {
                int maxDataNum = 200000;
                VirtualDataProvider virtualDataProvider = new VirtualDataProvider(tags, nextNo, originTime, interval, originMsec, maxDataNum, false, true, chScales, chOffsets);
                virtualDataProvider.ReqDataEvent += OnReqBlockWaveDataFromFile;
                _waveDataProvider = virtualDataProvider;
            }
            return resultCode;
        }

        public string GetCurrentLoadedFilePath()
        {
            string result = "";
            if (_waveFile != null)
            {
                result = _waveFile.CurrentFilePath;
            }
            return result;
        }

        internal bool ExecuteOnDevice(string command)
        {
            if (_waveDataModel == null)
            {
                return false;
            }
            return _waveDataModel.ExecuteOnDevice(command);
        }

        internal bool ExecuteAndRecv(string command, out string recvMessage)
        {
            recvMessage = "";
            if (_waveDataModel == null)
            {
                return false;
            }
            return _waveDataModel.ExecuteAndRecv(command, out recvMessage);
        }

        /// <summary>
        /// Succeeds only when the file returns exactly the requested range. Any narrowed range is
        /// still written back through start and end, but data stays null and false is returned.
        /// </summary>
        private bool OnReqBlockWaveDataFromFile(object sender, ref long start, ref long end, out byte[] data)
        {
            long num = start;
            long num2 = end;
            byte[] data2 = null;
            data = null;
            bool flag = OnReqBlockWaveDataFromFileImpl(sender, ref num, ref num2, out data2);
            if (flag)
            {
                if (num == start && num2 == end)
                {
                    data = data2;
                }
                else
                {
                    flag = false;
                }
            }
            start = num;
            end = num2;
            return flag;
        }

        /// <summary>
        /// Treats USR_WAVE_EXCEED_RECORD_LENGTH as success while leaving start, end and data
        /// untouched, so the caller sees the same range with null data. Any other non-Ok code gives
        /// false.
        /// </summary>
        private bool OnReqBlockWaveDataFromFileImpl(object sender, ref long start, ref long end, out byte[] data)
        {
            data = null;
            long start2 = start;
            long end2 = end;
            byte[] data2 = null;
            ErrorCode result = _waveFile.ReadWaveScanData(ref start2, ref end2, out data2);
            if (result == ErrorCode.Ok)
            {
                start = start2;
                end = end2;
                data = data2;
            }
            if (result != 0)
            {
                return result == ErrorCode.USR_WAVE_EXCEED_RECORD_LENGTH;
            }
            return true;
        }

        /// <summary>
        /// Makes sure the cursor range is loaded, then exports it using whatever _waveDataProvider
        /// is current when the load finishes.
        /// </summary>
        public void ExportWaveCSVAsync(CSVExportSetting csvSetting, long cursorA, long cursorB, int skipDataNum, int stepDataNum, string tester, DisplaySetting displaySetting, Action<bool> postAction)
        {
            ExecWaveDataAction(cursorA, cursorB, delegate
            {
                SaveCSVDataFileAsync(csvSetting, _waveDataProvider, tester, displaySetting, cursorA, cursorB, skipDataNum, stepDataNum, postAction);
            });
        }

        /// <summary>
        /// Returns true once the background export has started, not when it succeeds; the export
        /// result reaches postAction. With a null provider it returns false and postAction is never
        /// called.
        /// </summary>
        private bool SaveCSVDataFileAsync(CSVExportSetting csvSetting, IDataProvider provider, string tester, DisplaySetting displaySetting, long startNo, long endNo, int skipDataNum, int stepDataNum, Action<bool> postAction = null)
        {
            bool result = false;
            if (provider != null)
            {
                ResourceManager resourceManager = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Panel.Resource).Assembly);
                string tip = resourceManager.GetString("IDS_SaveDataBlock");
                BackgroundWorker work = new BackgroundWorker();
                work.WorkerReportsProgress = true;
                IBusyIndicator busyIndicator = null;
                // Invoke blocks until the UI thread has looked up the indicator, so the worker's
                // handlers see it set.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    busyIndicator = (Application.Current.MainWindow as IBusyIndicator);
                    if (busyIndicator != null)
                    {
                        busyIndicator.ShowProgressIndicator(tip);
                    }
                });
                work.DoWork += delegate (object s, DoWorkEventArgs args)
                {
                    // SaveCSVDataFile gets the worker so it can report progress, which
                    // BackgroundWorker sends to ProgressChanged.
                    args.Result = SaveCSVDataFile(work, csvSetting, provider, displaySetting, startNo, endNo, skipDataNum, stepDataNum, tester);
                };
                work.ProgressChanged += delegate (object sender, ProgressChangedEventArgs e)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.UpdateProgressIndicator(e.ProgressPercentage);
                    }
                };
                work.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideProgressIndicator();
                    }
                    bool flag = (bool)args.Result;
                    postAction?.Invoke(flag);
                };
                work.RunWorkerAsync();
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Writes every stepDataNum-th sample from startNo+skipDataNum through endNo. Example:
        /// startNo 0, endNo 99, skip 10, step 4 gives 90 samples, 90/4 = 22 with a remainder, so 23
        /// rows: 10, 14, …, 98. Any exception, including a zero step, is logged and gives false.
        /// </summary>
        protected static bool SaveCSVDataFile(BackgroundWorker work, CSVExportSetting csvSetting, IDataProvider provider, DisplaySetting displaySetting, long startNo, long endNo, int skipDataNum, int stepDataNum, string tester)
        {
            bool result = false;
            try
            {
                provider.GetTime(startNo + skipDataNum, out var time);
                provider.GetTime(endNo, out var time2);
                int num = (int)(endNo - startNo + 1 - skipDataNum);
                if (num < 0)
                {
                    num = 0;
                }
                int num2 = num / stepDataNum;
                if (num > 0 && num % stepDataNum != 0)
                {
                    num2++;
                }
                int num3 = 0;
                CSVWriter cSVWriter = new CSVWriter(new CSVFileSetting
                {
                    StartTime = time,
                    EndTime = time2,
                    StartUser = tester,
                    StopUser = tester,
                    dataNum = num2,
                    Interval = provider.Interval * (double)stepDataNum
                });
                cSVWriter.Open(csvSetting.exportPath);
                cSVWriter.SoftwareName = "DAQTest";
                cSVWriter.SoftwareVersion = GetVersionString();
                cSVWriter.FileHeaderOutput = csvSetting.exportFileHeader;
                cSVWriter.AlarmDataOutput = csvSetting.exportAlarm;
                // Only waves of enabled groups that pass CheckGroupChannels, are themselves
                // enabled and map to a tag in the provider are exported.
                List<ExportSetting> list = new List<ExportSetting>();
                for (int i = 0; i < displaySetting.groups.Length; i++)
                {
                    GroupSetting groupSetting = displaySetting.groups[i];
                    if (!groupSetting.use || !DisplaySettingHelper.CheckGroupChannels(provider, displaySetting, i))
                    {
                        continue;
                    }
                    WaveSetting[] waves = displaySetting.groups[i].waves;
                    foreach (WaveSetting waveSetting in waves)
                    {
                        if (waveSetting.use && waveSetting.logicalChNo >= 0 && provider.Tags.FirstOrDefault((TagInfo tag) => tag.channelInfo.no == waveSetting.logicalChNo) != null)
                        {
                            list.Add(new ExportSetting
                            {
                                GroupName = groupSetting.groupName,
                                Index = (int)waveSetting.index,
                                Channel = (int)waveSetting.logicalChNo
                            });
                        }
                    }
                }
                cSVWriter.WriteHeader(provider, num2, list);
                int num4 = 0;
                for (long num5 = startNo + skipDataNum; num5 <= endNo; num5 += stepDataNum)
                {
                    cSVWriter.AppendOneData(provider, num5, list);
                    num3++;
                    // Progress is reported only when the whole percentage rises, so a long export
                    // sends at most about a hundred updates.
                    int num6 = (int)((double)num3 * 100.0 / (double)num2);
                    if (num6 > num4)
                    {
                        num4 = num6;
                        work?.ReportProgress(num4);
                    }
                }
                cSVWriter.Close();
                result = true;
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to export csv file");
            }
            return result;
        }

        protected static string GetVersionString()
        {
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            return $"{version.Major}.{version.Minor:00}.{version.Revision:00}";
        }

        /// <summary>
        /// For a virtual provider with unloaded data in the range, it loads the data first and runs
        /// action on the UI dispatcher only if loading succeeded and was not cancelled. In every
        /// other case action runs at once on the caller's thread.
        /// </summary>
        public void ExecWaveDataAction(long rangeA, long rangeB, Action action, int requestSourceId = 0)
        {
            if (_waveDataProvider is VirtualDataProvider virtualDataProvider && virtualDataProvider.HasUnloadedData(rangeA, rangeB))
            {
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                virtualDataProvider.EnsureDataLoadedAsync(rangeA, rangeB, delegate (double progress)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.UpdateProgressIndicator((int)progress);
                    }
                }, delegate
                {
                    // _dataProgressBarCounter counts overlapping loads, so the shared progress
                    // indicator is shown by the first and hidden only when the last one ends.
                    if (_dataProgressBarCounter == null || _dataProgressBarCounter.GetShowNum() <= 0)
                    {
                        busyIndicator?.ShowProgressIndicator("正在获取数据...");
                    }
                    _dataProgressBarCounter?.IncreaseShowNum();
                }, delegate (bool started, bool cancelled, bool succeed)
                {
                    if (started)
                    {
                        _dataProgressBarCounter?.DecreaseShowNum();
                        if (_dataProgressBarCounter == null || _dataProgressBarCounter.GetShowNum() <= 0)
                        {
                            busyIndicator?.HideProgressIndicator();
                        }
                    }
                    // A cancelled load neither runs action nor reports an error.
                    if (!cancelled)
                    {
                        Application.Current.Dispatcher.BeginInvoke((Action)delegate
                        {
                            if (!succeed)
                            {
                                bool flag = false;
                                string @string = ResourceHelper.Helper.GetString("IDS_Error");
                                // Skips the error dialog if a CustomDialog with the error title is
                                // already open, so failing parallel loads show only one.
                                for (int i = 0; i < Application.Current.Windows.Count && !flag; i++)
                                {
                                    Window window = Application.Current.Windows[i];
                                    flag = (window is CustomDialog && window.Title == @string);
                                }
                                if (!flag)
                                {
                                    MessageDialog.ShowError(Application.Current.MainWindow, 3024);
                                }
                            }
                            else
                            {
                                action?.Invoke();
                            }
                        });
                    }
                }, requestSourceId);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Returns the part of the device address after the type. For USB PicoScopes, the sample
        /// rate in it is replaced. Gives "" when no device setting is present.
        /// </summary>
        private string GeWaveDeviceSettingHost(long targetSampleRate)
        {
            string convertedType;
            string extraParam = "";
            int portNo;
            string cfgHandleId = null;
            if (this._devSetting != null)
            {
                DeviceHelper.ParseAddress(this._devSetting.Address, out convertedType, out extraParam, out portNo);
                if (convertedType == "USB")
                {
                    DeviceHelper.ParseUsbAddress(this._devSetting.Address, out convertedType, out extraParam, out portNo, out cfgHandleId);
                    OsciDeviceType osciDeviceType = ConvertDeviceType(this._devSetting);
                    if (osciDeviceType == OsciDeviceType.OSC_DEVICE_TYPE_PICOSCOPE2408B || osciDeviceType == OsciDeviceType.OSC_DEVICE_TYPE_PICOSCOPE4227)
                    {
                        extraParam = ModifySampleRateForPICOHost(extraParam, targetSampleRate);
                    }
                }
            }
            return extraParam;
        }

        /// <summary>
        /// Replaces the text before the first ';' with the rate in the form "&lt;n&gt;M" or
        /// "&lt;n&gt;k", using integer division. Examples: 2,500,000 gives "2M", 500,000 gives
        /// "500k", and below 1000 it gives "100k". A host with no ';' is returned unchanged.
        /// </summary>
        private string ModifySampleRateForPICOHost(string originHost, long targetSampleRate)
        {
            string result = originHost;
            if (!string.IsNullOrEmpty(originHost))
            {
                string text = "100k";
                text = ((targetSampleRate < 1000000) ? ((targetSampleRate >= 1000) ? ((targetSampleRate / 1000).ToString() + "k") : text) : ((targetSampleRate / 1000000).ToString() + "M"));
                int num = originHost.IndexOf(';');
                if (num >= 0)
                {
                    result = text + ";" + originHost.Substring(num + 1);
                }
            }
            return result;
        }

        /// <summary>
        /// Model callback: creates the temporary provider for the current device. Its origin time
        /// comes from the owner's handler if that succeeds, otherwise from sender when it is a
        /// DateTime, otherwise DateTime.MinValue. Devices with more than 8 channels get a buffer of
        /// 2,000,000 samples instead of 20,000,000.
        /// </summary>
        private bool OnWaveDataProviderReady(object sender, out DateTime jobTime)
        {
            lock (_waveDataLock)
            {
                _waveDevice = _waveDataModel.GetDevice();
                DateTime dateTime = DateTime.MinValue;
                if (_overwriteOriginTimeHandler != null && _overwriteOriginTimeHandler(out var originTime))
                {
                    dateTime = originTime;
                }
                else if (sender is DateTime)
                {
                    dateTime = (DateTime)sender;
                }
                int maxDataNum = (_waveDevice.Channels.Count > 8) ? 2000000 : 20000000;
                _waveDataTempProvider = CreateWaveDataProvider(_waveDevice, dateTime, 0L, maxDataNum);
            }
            jobTime = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Builds one tag per device channel plus matching scale and offset lists, in channel
        /// order. The interval is seconds per sample; for example 1,000,000 Hz gives 1e-6.
        /// </summary>
        private IDataProvider CreateWaveDataProvider(OsciDevice dev, DateTime time, long originNo = 0L, int maxDataNum = 2000000)
        {
            List<TagInfo> list = new List<TagInfo>();
            for (int i = 0; i < dev.Channels.Count; i++)
            {
                list.Add(WaveDataFile.Convert(i, dev.Channels[i]));
            }
            List<double> chScales = GetChScales(dev);
            List<double> chOffsets = GetChOffsets(dev);
            double interval = 1.0 / dev.GetChannelsSampleRate();
            return new WVFFileDataProvider(list, originNo, time, interval, maxDataNum, chScales, chOffsets, "");
        }

        private List<double> GetChScales(OsciDevice dev)
        {
            List<double> list = new List<double>();
            for (int i = 0; i < dev.Channels.Count; i++)
            {
                list.Add(dev.Channels[i].Scale);
            }
            return list;
        }

        private List<double> GetChOffsets(OsciDevice dev)
        {
            List<double> list = new List<double>();
            for (int i = 0; i < dev.Channels.Count; i++)
            {
                list.Add(dev.Channels[i].Offset);
            }
            return list;
        }

        /// <summary>
        /// Appends samples from dst.NextNo to src.NextNo-1, limited to maxDataNum. Example: dst
        /// next 100 and src next 150 give samples 100–149; with a limit of 20 only 100–119 are
        /// copied. If dst.NextNo is below src.OriginNo, the source has already dropped samples dst
        /// needs, so the gap is logged, copying stops for the session and DataMissedEvent fires.
        /// Returns the count copied for channel 0.
        /// </summary>
        private int CopyWaveProviderData(IDataProvider src, IDataProvider dst, int maxDataNum = 50000, bool compressed = true)
        {
            int result = 0;
            long nextNo = dst.NextNo;
            long num = src.NextNo - 1;
            if (nextNo <= num && !_dataMissed)
            {
                if (num - nextNo + 1 > maxDataNum)
                {
                    num = nextNo + maxDataNum - 1;
                }
                if (dst.NextNo >= src.OriginNo)
                {
                    for (int i = 0; i < src.TagNum; i++)
                    {
                        FastChannelData fastChannelData = src.GetChannel(i) as FastChannelData;
                        FastChannelData fastChannelData2 = dst.GetChannel(i) as FastChannelData;
                        object list = fastChannelData.GetDataList(nextNo, num);
                        // A channel with no data in the range is skipped, and the others are still
                        // copied.
                        if (list == null)
                        {
                            continue;
                        }
                        fastChannelData2.AppendData(nextNo, list, null);
                        if (compressed)
                        {
                            fastChannelData2.CompressData();
                        }
                        // LimitDataNum runs after every append so the destination stays within its
                        // buffer cap.
                        fastChannelData2.LimitDataNum();
                        if (i == 0)
                        {
                            result = ((List<short>)list).Count;
                        }
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Data missed in HighSpeedDataController.CopyWaveProviderData(), dst nextNo: {dst.NextNo}, src originNo: {src.OriginNo}, src nextNo: {src.NextNo}.");
                    _dataMissed = true;
                    DataMissedEvent?.Invoke(this, null);
                }
            }
            return result;
        }

        /// <summary>
        /// Model callback: copies all new samples from the model into the temporary provider,
        /// uncompressed; compression is left to OnUpdateData's copy into the display provider.
        /// </summary>
        private bool OnFastDataUpdated(object sender, out DateTime jobTime)
        {
            jobTime = DateTime.Now;
            lock (_waveDataLock)
            {
                if (_waveDataTempProvider != null)
                {
                    IDataProvider dataProvider = _waveDataModel.GetDataProvider();
                    CopyWaveProviderData(dataProvider, _waveDataTempProvider, int.MaxValue, false);
                }
            }
            return true;
        }

        /// <summary>
        /// Sender carries the model's CommStatus. When it goes OFFLINE, an error naming the device
        /// is shown on the UI thread.
        /// </summary>
        private void OnFastDeviceStatusChanged(object sender, EventArgs args)
        {
            if ((CommStatus)sender == CommStatus.OFFLINE)
            {
                Application.Current.Dispatcher.BeginInvoke((Action)delegate
                {
                    Node node = _devSetting;
                    MessageDialog.ShowError(Application.Current.MainWindow, $"由于{node.Name}设备通信失败，{node.Name}的记录停止。");
                });
            }
        }

        private void FinializeVirtualProvider()
        {
            if (_waveDataProvider is VirtualDataProvider virtualDataProvider)
            {
                virtualDataProvider.CancelEnsureDataLoadedAll();
                virtualDataProvider.FinalizeEnsureDataLoadedTasks();
            }
        }

        /// <summary>
        /// Removes one trailing newline, so device replies such as "0.5\n" parse. value changes
        /// only when parseFunc succeeds.
        /// </summary>
        private bool ParseValue<DataType>(string buf, ParseFun<DataType> parseFunc, ref DataType value)
        {
            bool result = false;
            if (buf.Length > 0 && buf[buf.Length - 1] == '\n')
            {
                buf = buf.Substring(0, buf.Length - 1);
            }
            if (parseFunc(buf, out DataType value2))
            {
                value = value2;
                result = true;
            }
            return result;
        }
    }
}

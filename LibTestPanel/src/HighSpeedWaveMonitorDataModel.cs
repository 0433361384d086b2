/*
 * Drives high-speed waveform acquisition through a HighSpeedDataController and keeps the display
 * setting (groups, waves, cursors and marks) that the panel works on. Controller events are
 * re-raised to this model's own subscribers, and the work it starts reports back through callbacks
 * that are passed to the UI dispatcher for indicators and error dialogs. SetupFilePath and Setup
 * should run before StartAsync, because StartAsync records to the path built from the folder and
 * prefix and passes on the stored device setting. isRunning is shared between callback threads and
 * callers through Interlocked. waveDispSetting is the one setting that marks, cursors, exports and
 * statistics all use, and it is replaced when a file's saved setting is loaded.
 */
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using MelviRix.DriverEx.OsciDevices;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Common;
using MelviRix.Test.Panel.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 高速波形のモニター数値型
    /// </summary>
    public class HighSpeedWaveMonitorDataModel : IOsciRecorderController, IDevCommon
    {
        /// <summary>
        /// Acquisition, data providers, file loading, CSV export and device commands all go through
        /// this controller; the constructor subscribes to its events.
        /// </summary>
        private HighSpeedDataController highSpeedDataController = null;

        /// <summary>
        /// Folder and prefix read by MakeWaveDataFilePath and by the binary export; both stay empty
        /// until SetupFilePath is called.
        /// </summary>
        private string waveDataFileFolder = "";
        private string waveDataFilePrefix = string.Empty;
        /// <summary>
        /// Called each time a device configuration is needed, so the configuration is read at that
        /// moment rather than once at construction.
        /// </summary>
        private Func<OsciDevice> deviceCfgGetter = null;
        /// <summary>
        /// Only changes how MakeWaveDataFilePath resolves file number 0.
        /// </summary>
        private bool isOfflineMode = false;

        // 表示設定情報
        private DisplaySetting waveDispSetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);

        // インターフェース
        private IServerDataModel serverDataModel = null;

        /// <summary>
        /// Handed to the controller on each StartAsync.
        /// </summary>
        private string workFolder = "";

        public EventHandler WaveDataProviderReady;

        public EventHandler WaveDataUpdated;

        public EventHandler WaveDataFileSplitted;

        public EventHandler WaveDataFolderChanged;

        public EventHandler DataMissedEvent;

        public EventHandler LackDiskSpaceEvent;

        /// <summary>
        /// Kept as a long so Interlocked can read and write it across threads; 1 means running and
        /// 0 means stopped.
        /// </summary>
        private long isRunning = 0;

        private bool isHistoryDataMode = false;

        /// <summary>
        /// Stored by Setup and passed unchanged to the controller on the next StartAsync.
        /// </summary>
        private DeviceSetting deviceSetting = default;
        private int recordSplitTimeSec = 0;
        private bool usingPCTime = true;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public HighSpeedWaveMonitorDataModel(
            HighSpeedDataController highSpeedDataController,
            IServerDataModel serverDataModel,
            string workFolder,
            Func<OsciDevice> deviceCfgGetter,
            bool isOfflineMode)
        {
            this.highSpeedDataController = highSpeedDataController;
            this.serverDataModel = serverDataModel;
            this.deviceCfgGetter = deviceCfgGetter;
            this.isOfflineMode = isOfflineMode;
            this.workFolder = workFolder;
            this.isRunning = 0;
            this.isHistoryDataMode = false;

            // Add event handlers
            highSpeedDataController.WaveDataProviderReady += OnWaveDataProviderReady;
            highSpeedDataController.WaveDataUpdated += OnWaveDataUpdated;
            // The controller's sender is passed through unchanged here, while DataMissedEvent
            // below is re-raised with this model as sender.
            highSpeedDataController.WaveDataFileSplitted += (sender, args) =>
            {
                WaveDataFileSplitted?.Invoke(sender, args);
            };
            highSpeedDataController.DataMissedEvent += (sender, args) =>
            {
                DataMissedEvent?.Invoke(this, args);
            };
        }

        /// <summary>
        /// WaveDataFolderChanged fires only when the folder string differs by ordinal comparison;
        /// changing just the prefix raises nothing.
        /// </summary>
        public void SetupFilePath(string waveDataFileFolder, string waveDataFilePrefix)
        {
            bool isFolderChanged = this.waveDataFileFolder != waveDataFileFolder;
            this.waveDataFileFolder = waveDataFileFolder;
            this.waveDataFilePrefix = waveDataFilePrefix;
            if (isFolderChanged)
            {
                WaveDataFolderChanged?.Invoke(this, null);
            }
        }

        public string GetWaveDataFolder()
        {
            return waveDataFileFolder;
        }

        public IDataProvider GetWaveDataProvider()
        {
            return highSpeedDataController.GetWaveDataProvider();
        }

        /// <summary>
        /// Ready means the controller currently holds a provider, either live or built from a
        /// history file.
        /// </summary>
        public bool IsWaveDataProviderReady()
        {
            return highSpeedDataController.GetWaveDataProvider() != null;
        }

        public DisplaySetting GetWaveDisplaySetting()
        {
            return waveDispSetting;
        }

        public void SetWaveDisplaySetting(DisplaySetting setting)
        {
            waveDispSetting = setting;
        }

        /// <summary>
        /// A dataNo outside 0..NextNo-1 is clamped to the newest sample, and the mark time is
        /// OriginTime plus Interval seconds per sample; for example, with NextNo 1000 and dataNo -1
        /// the mark goes on 999, and dataNo 500 with Interval 0.001 gives OriginTime + 0.5 s.
        /// </summary>
        public ErrorCode AddWaveLocalMark(Int64 dataNo, string mark, out DataMark dataMark, int groupMask = -1)
        {
            IDataProvider dataProvider = highSpeedDataController.GetWaveDataProvider();
            Int64 adjustedDataNo = dataProvider.NextNo - 1;
            if (dataNo >= 0 && dataNo <= adjustedDataNo)
            {
                adjustedDataNo = dataNo;
            }
            DateTime markTime = dataProvider.OriginTime.AddSeconds(dataProvider.Interval * adjustedDataNo);
            dataMark = new DataMark()
            {
                MarkNo = -1,
                dataNo = adjustedDataNo,
                dataTime = markTime,
                groupMask = groupMask,
                time = DateTime.Now,
                label = mark
            };

            // MarkNo starts at -1 and is replaced by the number AddMark returns, which the caller
            // then receives through the out parameter.
            dataMark.MarkNo = waveDispSetting.AddMark(dataMark);

            return ErrorCode.SUCCESS;
        }

        public void RemoveWaveLocalMark(long groupMask, long startDataNo, long endDataNo)
        {
            waveDispSetting.DeleteMark(groupMask, startDataNo, endDataNo);
        }

        public ErrorCode UpdateWaveLocalMark(DataMark mark)
        {
            // Unlike AddWaveLocalMark, the number AddMark returns is not written back into
            // mark.MarkNo.
            waveDispSetting.AddMark(mark);

            return ErrorCode.SUCCESS;
        }

        public void ExportWaveCSVAsync(CSVExportSetting csvSetting, long cursorA, long cursorB, int skipDataNum, int stepDataNum, string tester, Action<bool> postAction)
        {
            // The current display setting goes to the controller along with the range, so the
            // export sees the marks and settings as they are at this call.
            highSpeedDataController.ExportWaveCSVAsync(
                csvSetting, cursorA, cursorB, skipDataNum, stepDataNum, tester, this.waveDispSetting, postAction);
        }

        /// <summary>
        /// The copy runs on a thread-pool task and reports per-file progress; hiding the indicator
        /// and calling postAction are posted back to the UI thread.
        /// </summary>
        public void ExportWaveBinaryAsync(string folder, string fileNamePrefix, Action<bool> postAction)
        {
            string message = "保存波形数据中...";
            // When MainWindow does not implement IBusyIndicator this is null, and every indicator
            // call below is skipped.
            IBusyIndicator busyIndicator = System.Windows.Application.Current.MainWindow as IBusyIndicator;

            busyIndicator?.ShowProgressIndicator(message);

            Task.Factory.StartNew(() =>
            {
                // Each .wvf file in the current folder leads ExportWaveBinaryFile to copy it
                // together with its .hdr and .pts siblings.
                var wvfFiles = Directory.EnumerateFiles(GetWaveDataFolder(), "*.wvf");
                bool succeed = true;
                // Count walks the enumeration once and the foreach walks it again. With no files
                // the loop never runs, so nothing is divided by zero and succeed stays true.
                int fileNum = wvfFiles.Count();
                int current = 0;
                foreach (var file in wvfFiles)
                {
                    succeed = ExportWaveBinaryFile(file, folder, fileNamePrefix);
                    if (!succeed)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Debug,
                            string.Format("Export {0} to {1} failed.", file, folder));
                        // Stops at the first failed file, and postAction then receives false.
                        break;
                    }
                    ++current;
                    // Integer percentage of files done, e.g. 3 of 4 files gives 75.
                    busyIndicator?.UpdateProgressIndicator(current * 100 / fileNum);
                }

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    busyIndicator?.HideProgressIndicator();
                    postAction?.Invoke(succeed);
                }));
            });
        }

        /// <summary>
        /// The index comes from the number after the last underscore of the source name, so "run_3"
        /// gives 3 and "run" or "run_a" give 0. Each existing sibling is copied to dstFolder as
        /// prefix_index plus its extension, and an existing target is overwritten.
        /// </summary>
        private bool ExportWaveBinaryFile(string srcFullPath, string dstFolder, string fileNamePrefix)
        {
            bool succeed = true;
            var fileName = Path.GetFileNameWithoutExtension(srcFullPath);
            int index = 0;
            if (fileName.Contains("_"))
            {
                var arr = fileName.Split('_');
                if (arr.Length > 0)
                {
                    if (int.TryParse(arr.Last(), out int tmpIndex))
                    {
                        index = tmpIndex;
                    }
                    else index = 0;
                }
            }
            var exts = new string[] { ".wvf", ".hdr", ".pts" };
            foreach (var ext in exts)
            {
                var srcPath = Path.Combine(Path.GetDirectoryName(srcFullPath), fileName + ext);
                try
                {
                    // A missing .hdr or .pts is skipped without counting as a failure.
                    if (File.Exists(srcPath))
                    {
                        // For example, prefix "exp" and index 3 give "exp_3.hdr".
                        var dstPath = Path.Combine(dstFolder, $"{fileNamePrefix}_{index}{ext}");
                        File.Copy(srcPath, dstPath, true);
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Debug,
                        string.Format("Export file {0} to {1} failed.", srcPath, dstFolder));
                    LogWriter.Instance.WriteToLog(ex);
                    succeed = false;
                }
                // The first exception ends the loop, so the remaining extensions of this file are
                // not copied.
                if (!succeed) break;
            }
            return succeed;
        }

        public void LoadWaveDataBlockAsync(Int64 rangeA, Int64 rangeB, Action postAction, int requestSourceId = 0)
        {
            highSpeedDataController.LoadWaveDataBlockAsync(rangeA, rangeB, postAction, requestSourceId);
        }

        /// <summary>
        /// Builds folder/prefix_no.wvf. In offline mode, if file 0 does not exist it falls back to
        /// the unnumbered folder/prefix.wvf; e.g. prefix "T" gives "T_0.wvf", or "T.wvf" when that
        /// file is missing.
        /// </summary>
        private string MakeWaveDataFilePath(int no = 0)
        {
            string filePath = Path.Combine(waveDataFileFolder, $"{waveDataFilePrefix}_{no}.wvf");
            if (isOfflineMode)
            {
                if (!File.Exists(filePath) && no == 0)
                {
                    filePath = Path.Combine(waveDataFileFolder, $"{waveDataFilePrefix}.wvf");
                }
            }
            return filePath;
        }

        public void SaveWaveDisplaySetting(bool realtime)
        {
            // In the non-realtime case the whole setting is saved against whatever file the
            // controller has loaded; nothing happens if no file is loaded.
            if (!realtime)
            {
                // save now
                string waveDataFilePath = highSpeedDataController.GetCurrentLoadedFilePath();
                if (!string.IsNullOrEmpty(waveDataFilePath))
                {
                    DisplaySettingHelper.SaveDisplaySetting(waveDispSetting, waveDataFilePath);
                }
            }
            else
            {
                //save in without backup mode
                int index = 0;
                // Global data numbers spanned by the current split file; tmpStartDataNo carries
                // from one file to the next.
                long tmpStartDataNo = 0;
                long tmpEndDataNo = 0;
                var tmpWaveFile = new WaveDataFile();
                // Walks the numbered split files in order until one is missing or its header
                // cannot be read, saving a per-file setting for each one.
                while (true)
                {
                    var tmpFilePath = MakeWaveDataFilePath(index++);
                    if (!File.Exists(tmpFilePath))
                    {
                        break;
                    }

                    List<TagInfo> tags = null;
                    List<double> dispMax = null;
                    List<double> dispMin = null;
                    long lastNo = -1;
                    DateTime originTime = DateTime.MinValue;
                    double interval = 1;
                    int recordedDataSize = 0;
                    if (tmpWaveFile.ReadWaveDataFileInfo(tmpFilePath, deviceCfgGetter(),
                        out tags, out lastNo, out originTime, out interval, out recordedDataSize, out dispMax, out dispMin) != ErrorCode.SUCCESS)
                    {
                        break;
                    }

                    // For example, file 0 holding 1000 samples covers 0..999, and a next file of
                    // 500 covers 1000..1499.
                    tmpEndDataNo = tmpStartDataNo + recordedDataSize - 1;

                    // The marks loop below adds to this clone only the marks that fall inside the
                    // current file's range.
                    var newDispSetting = DisplaySetting.Clone(waveDispSetting, false);
                    //marks
                    foreach (var map in waveDispSetting.dataMarks)
                    {
                        var dataMark = map.Value;
                        if (dataMark.dataNo >= tmpStartDataNo && dataMark.dataNo <= tmpEndDataNo)
                        {
                            // Each mark is converted with this file's starting data number and
                            // keeps its own group mask.
                            newDispSetting.AddMark(MarkAdjuster.ConvertDataMark(dataMark, tmpStartDataNo, dataMark.groupMask));
                        }
                    }
                    //cursors
                    if (newDispSetting.groups[0].cursorA < tmpStartDataNo || newDispSetting.groups[0].cursorA > tmpEndDataNo)
                    {
                        // Only group 0's cursors are checked against this file's global range, and
                        // a cursor outside it is stored as -1 in that file's setting.
                        newDispSetting.groups[0].cursorA = -1;
                    }
                    if (newDispSetting.groups[0].cursorB < tmpStartDataNo || newDispSetting.groups[0].cursorB > tmpEndDataNo)
                    {
                        newDispSetting.groups[0].cursorB = -1;
                    }
                    DisplaySettingHelper.SaveDisplaySetting(newDispSetting, tmpFilePath);

                    // The next file begins right after this file's last sample.
                    tmpStartDataNo = tmpEndDataNo + 1;
                }
            }
        }

        public void LoadWaveDispSetting()
        {
            // The setting is read from the path of file 0; if loading fails, defaults are built
            // from the current provider's tags.
            var filePath = MakeWaveDataFilePath(0);
            if (!DisplaySettingHelper.LoadDisplaySetting(waveDispSetting, filePath))
            {
                // use default
                ConstructWaveDisplaySetting();
            }
        }

        public void ExecWaveDataAction(Int64 rangeA, Int64 rangeB, Action action, int requestSourceId = 0)
        {
            highSpeedDataController.ExecWaveDataAction(rangeA, rangeB, action, requestSourceId);
        }

        public void SyncDataProvider(DateTime originTime)
        {
            highSpeedDataController.SyncDataProvider(originTime);
        }

        // FastDataSplit(bool add)
        private void OnFastDataSplit(object sender, EventArgs args)
        {
            // The sender carries the add flag instead of the source object, so whoever raises this
            // must pass a boxed bool.
            var add = (bool)sender;
            if (add)
            {
                // When add is true, the per-file settings are saved before subscribers learn of
                // the split.
                SaveWaveDisplaySetting(true);
            }
            WaveDataFileSplitted?.Invoke(add, args);
        }

        #region Private functions

        /// <summary>
        /// 横河データ設定用
        /// </summary>
        protected void ConstructWaveDisplaySetting()
        {
            // Every group is disabled first. If a provider exists, group 0 is then enabled with
            // one wave per tag, numbered from logical channel 1 and coloured by tag index; without
            // a provider only the reset and the mode fields below apply.
            for (int no = 0; no < waveDispSetting.groups.Length; ++no)
            {
                waveDispSetting.groups[no].use = false;
            }
            waveDispSetting.dimensionAutoConvert = false;
            waveDispSetting.labelMode = serverDataModel.AppSetting.ChLableMode;
            // An ExecTime trend mode maps to 0 and any other mode maps to 1.
            waveDispSetting.timeMode = serverDataModel.AppSetting.TrendGraphTimeMode == TrendTimeMode.ExecTime ? 0 : 1;
            waveDispSetting.showAlarm = false;

            // logicalChNo
            int logicalChNo = 1;

            var dataProvider = highSpeedDataController.GetWaveDataProvider();
            if (dataProvider != null)
            {
                var tags = dataProvider.Tags;
                var dg = waveDispSetting.groups[0];
                dg.use = true;
                dg.groupName = "Group01";
                dg.zoneMode = 1;
                dg.dataPerLine = 1000;
                dg.cursorA = -1;
                dg.cursorB = -1;
                dg.viewStartDataNo = 0;
                int wavElementIdx = 0;
                // Each wave's scale is taken from its tag's channel min and max, and axis i
                // belongs to tag i.
                for (int i = 0; i < tags.Count; ++i)
                {
                    var tag = tags[i];

                    WaveSetting w = dg.waves[wavElementIdx++];
                    w.logicalChNo = logicalChNo++;
                    w.use = true;
                    w.scaleMin = tag.channelInfo.min;
                    w.scaleMax = tag.channelInfo.max;
                    w.zoneMin = 0;
                    w.zoneMax = 100;
                    w.format = DigitFormat.DecimalPoint;
                    w.meterType = MeterType.Linear;
                    w.color = GroupSetting.GetColor(i);
                    w.yAxis.no = (short)i;
                    w.yAxis.type = AxisType.Linear;
                    w.yAxis.titleMode = TitleMode.SameAsScalingName;
                    w.yAxis.title = "";
                    // The four trip levels alternate between the channel max and min, and all four
                    // start disabled.
                    w.yAxis.tripUse[0] = false;
                    w.yAxis.tripValue[0] = tag.channelInfo.max;
                    w.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                    w.yAxis.tripUse[1] = false;
                    w.yAxis.tripValue[1] = tag.channelInfo.min;
                    w.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                    w.yAxis.tripUse[2] = false;
                    w.yAxis.tripValue[2] = tag.channelInfo.max;
                    w.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                    w.yAxis.tripUse[3] = false;
                    w.yAxis.tripValue[3] = tag.channelInfo.min;
                    w.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                    w.yAxis.frontChNo = -1;
                    w.yAxis.gridUse = false;
                    w.yAxis.gridValue = 1;
                }
                // Slots after the last tag are marked unused with logical channel -1.
                for (int i = tags.Count; i < DataHelper.NUM_WavePerGroup; ++i)
                {
                    WaveSetting w = dg.waves[wavElementIdx++];
                    w.logicalChNo = -1;
                    w.use = false;
                }
            }
        }

        /// <summary>
        /// An empty path means file 0. A missing file returns FILE_NOT_FOUND, and any failure from
        /// the controller is returned as is; in both cases no event is raised. On success the
        /// display setting is loaded from the file or built as a default, and then
        /// WaveDataProviderReady fires.
        /// </summary>
        public ErrorCode LoadWaveDataFileInfo(bool loadDispSetting = true, string filePath = "")
        {
            DisplaySetting tmpdispSetting = null;
            if (string.IsNullOrEmpty(filePath))
            {
                filePath = MakeWaveDataFilePath();
            }
            ErrorCode errcode = ErrorCode.FILE_NOT_FOUND;
            if (File.Exists(filePath))
            {
                errcode = highSpeedDataController.ConstructWaveHistoryDataProvider(filePath, deviceCfgGetter());
                if (errcode == ErrorCode.SUCCESS)
                {
                    if (loadDispSetting)
                    {
                        if (WaveDataFile.LoadWaveDisplaySetting(filePath, out tmpdispSetting) && tmpdispSetting != null)
                        {
                            // The field is replaced by a new object, so references obtained
                            // earlier from GetWaveDisplaySetting still point to the old setting.
                            waveDispSetting = tmpdispSetting;
                        }
                        else
                        {
                            ConstructWaveDisplaySetting();
                        }
                    }

                    // invoke ready event
                    WaveDataProviderReady?.Invoke(this, null);
                }
            }
            return errcode;
        }

        #endregion

        /// <summary>
        /// 初期化
        /// </summary>
        public void Initialize()
        {
            // Clears the cursors of every group and all marks, and marks the model as stopped.
            if (waveDispSetting != null)
            {
                for (int no = 0; no < waveDispSetting.groups.Length; ++no)
                {
                    waveDispSetting.groups[no].cursorA = -1L;
                    waveDispSetting.groups[no].cursorB = -1L;
                }
                waveDispSetting.ResetMarks();
            }
            Interlocked.Exchange(ref isRunning, 0);
            isHistoryDataMode = false;
        }

        public void Setup(DeviceSetting devSetting, int recordSplitTimeSec, bool usingPCTime)
        {
            // Stored only; these values take effect on the next StartAsync.
            this.deviceSetting = devSetting;
            this.recordSplitTimeSec = recordSplitTimeSec;
            this.usingPCTime = usingPCTime;
        }

        /// <summary>
        /// 計測開始
        /// </summary>
        public void StartAsync(Action<bool> postAction, bool recordData = true)
        {
            // Recording always targets the path of file 0; the controller also gets the split
            // interval.
            string waveDataFilePath = MakeWaveDataFilePath(0);
            var deviceCfg = deviceCfgGetter();

            // Invoke blocks until the busy indicator is shown, before the controller starts.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                IBusyIndicator busyIndicator = Application.Current?.MainWindow as IBusyIndicator;
                busyIndicator?.ShowBusyIndicator();
            }));

            // Execute async.
            highSpeedDataController.StartAsync(
                deviceSetting, deviceCfg, recordSplitTimeSec, workFolder, waveDataFilePath, usingPCTime,
                (bool succeed) =>
            {
                // This callback can run off the UI thread, so isRunning is published through
                // Interlocked, as 1 only on success.
                this.isHistoryDataMode = false;
                Interlocked.Exchange(ref isRunning, (succeed ? 1 : 0));

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    IBusyIndicator busyIndicator = Application.Current?.MainWindow as IBusyIndicator;
                    busyIndicator?.HideBusyIndicator();
                    if (!succeed)
                    {
                        MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, (int)ErrorCode.WAVEMONITOR_START_ERROR);
                    }
                }));

                // Called without a null check after the UI work has finished, so callers must pass
                // a delegate.
                postAction(succeed);
            },  recordData);
        }

        /// <summary>
        /// 計測停止
        /// </summary>
        public void StopAsync(bool tryOpenRecordFile, Action postAction)
        {
            // With tryOpenRecordFile, the running flag is cleared only once the controller reports
            // that stopping is done; the recorded file is then opened on the UI thread, and
            // postAction runs after any error dialog.
            if (tryOpenRecordFile)
            {
                highSpeedDataController.StopAsync(() =>
                {
                    // must wait for all data handled
                    // end of the above function is not
                    // the absolute end timing
                    Interlocked.Exchange(ref isRunning, 0);

                    // must run on UI thread
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ErrorCode errcode = LoadWaveDataFileInfo();
                        if (errcode != ErrorCode.SUCCESS)
                        {
                            MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, (int)errcode);
                        }
                        postAction?.Invoke();
                    }));

                });
            }
            else
            {
                highSpeedDataController.StopAsync(postAction);
                // Cleared as soon as the controller call returns, without waiting for postAction.
                Interlocked.Exchange(ref isRunning, 0);
            }
        }

        public void StopSync(bool tryOpenRecordFile)
        {
            // The stop is synchronous, and Dispatcher.Invoke below blocks until the recorded file
            // has been loaded.
            highSpeedDataController.StopSync();
            Interlocked.Exchange(ref isRunning, 0);
            if (tryOpenRecordFile)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ErrorCode errcode = LoadWaveDataFileInfo();
                    if (errcode != ErrorCode.SUCCESS)
                    {
                        MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, (int)errcode);
                    }
                }));
            }
        }

        public void CancelTest()
        {
            highSpeedDataController.Cancel();
        }

        public void Close()
        {
            highSpeedDataController.CleanUp();
        }

        /// <summary>
        /// Counts OnExecute calls, so the disk check runs on every 50th call (50, 100, ...).
        /// </summary>
        long timerCount = 0;
        public void OnExecute()
        {
            timerCount++;
            highSpeedDataController.OnUpdateData();
            if (IsWaveDataProviderReady() && timerCount % 50 == 0)
            {
                var freeSize = GetFreeDiskSize();
                // GetFreeDiskSize returns megabytes, so the warning fires below 1024 MB.
                if (freeSize < 1024) // MByte
                {
                    LackDiskSpaceEvent?.Invoke(this, null);
                }
            }
        }

        public bool IsRunning()
        {
            return (Interlocked.Read(ref isRunning) == 1);
        }

        public bool IsHistoryDataMode()
        {
            return isHistoryDataMode;
        }

        public int GetValidUsedWaveNum()
        {
            int wavNum = 0;
            if (waveDispSetting != null && waveDispSetting.groups != null && waveDispSetting.groups.Any())
            {
                wavNum = waveDispSetting.groups[0].GetValidUsedWaveNum();
            }
            return wavNum;
        }

        /// <summary>
        /// Holds only the latest statistics worker; a new request cancels a previous one that is
        /// still busy.
        /// </summary>
        private BackgroundWorker rangeMathCalcWorker = null;

        public void GenerateStatisticAsync(int groupNo, long cursorA, long cursorB, Action<StatisticResult> postAction)
        {
            // The statistics start from inside the action handed to the controller for the cursor
            // range.
            highSpeedDataController.ExecWaveDataAction(cursorA, cursorB, new Action(() =>
            {
                GenerateStatisticImplAysnc(groupNo, cursorA, cursorB, (result) =>
                {
                    postAction(result);
                });
            }), 0);
        }

        #region private events

        private void OnWaveDataProviderReady(object sender, EventArgs args)
        {
            ConstructWaveDisplaySetting();
            WaveDataProviderReady?.Invoke(this, null);
        }

        private void OnWaveDataUpdated(object sender, EventArgs args)
        {
            WaveDataUpdated?.Invoke(this, null);
        }

        /// <summary>
        /// Returns whole megabytes free on the drive whose root matches the wave folder's root,
        /// e.g. 5368709120 bytes gives 5120. With no matching drive it returns long.MaxValue /
        /// 1048576, so no low-space warning fires.
        /// </summary>
        private long GetFreeDiskSize()
        {
            long freeSize = long.MaxValue;
            var pathRoot = Path.GetPathRoot(this.waveDataFileFolder);
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (DriveInfo d in allDrives)
            {
                if (string.Equals(pathRoot, d.Name, StringComparison.OrdinalIgnoreCase))
                {
                    freeSize = d.TotalFreeSpace;
                    break;
                }
            }
            return freeSize / 1024 / 1024;
        }

        /// <summary>
        /// dataNummber dynamic changed.
        /// </summary>
        private void GenerateStatisticImplAysnc(int groupNo, long cursorA, long cursorB, Action<StatisticResult> postAction)
        {
            string busyMessage = Resource.IDS_GeneratingStatistics;
            if (rangeMathCalcWorker != null && rangeMathCalcWorker.IsBusy)
            {
                rangeMathCalcWorker.CancelAsync();
            }
            rangeMathCalcWorker = new BackgroundWorker();
            rangeMathCalcWorker.WorkerSupportsCancellation = true;
            IBusyIndicator busyIndicator = null;
            // Progress reporting and the indicator are used only for ranges of more than 50000
            // data points.
            if (CursorHelper.CalcCursorDataNum(cursorA, cursorB) > 50000)
            {
                busyIndicator = System.Windows.Application.Current.MainWindow as IBusyIndicator;
                rangeMathCalcWorker.WorkerReportsProgress = true;
            }
            else
            {
                rangeMathCalcWorker.WorkerReportsProgress = false;
            }
            rangeMathCalcWorker.DoWork += (object s, DoWorkEventArgs args) =>
            {
                bool succeed = false;
                StatisticResult resultCalc = null;
                if (busyIndicator != null)
                {
                    // The worker doubles as the cancellation source that is passed to the
                    // statistics object.
                    succeed = GenerateStatisticSync(groupNo, cursorA, cursorB, out resultCalc, rangeMathCalcWorker.ReportProgress, rangeMathCalcWorker);
                }
                else
                {
                    succeed = GenerateStatisticSync(groupNo, cursorA, cursorB, out resultCalc, null, rangeMathCalcWorker);
                }
                // A cancelled or failed run sets Cancelled, so RunWorkerCompleted skips
                // postAction.
                args.Cancel = !succeed;
                args.Result = resultCalc;
            };
            rangeMathCalcWorker.ProgressChanged += (object sender, ProgressChangedEventArgs args) =>
            {
                if (busyIndicator != null)
                {
                    busyIndicator.UpdateProgressIndicator(args.ProgressPercentage);
                }
            };
            rangeMathCalcWorker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs args) =>
            {
                if (postAction != null)
                {
                    if (busyIndicator != null)
                    {
                        busyIndicator.HideProgressIndicator();
                    }
                    if (!args.Cancelled)
                    {
                        var result = args.Result as StatisticResult;
                        postAction(result);
                    }
                }
            };
            if (busyIndicator != null)
            {
                busyIndicator.ShowProgressIndicator(busyMessage);
            }
            rangeMathCalcWorker.RunWorkerAsync();
        }

        private bool GenerateStatisticSync(int groupNo, long cursorA, long cursorB, out StatisticResult statisticResult, Action<int> reportProgress, BackgroundWorker worker)
        {
            long finishedNum = 0;
            // The progress total is the data count in range times the number of valid waves in the
            // group; a null reportProgress means no progress is sent.
            long totalNum = TrendMonitorDataModel.CalcCursorDataNum(cursorA, cursorB) * waveDispSetting.groups[groupNo].GetValidUsedWaveNum();
            var statisticObj = new DataStatistics();
            var dataProvider = highSpeedDataController.GetWaveDataProvider();
            statisticObj.Setup(0, dataProvider, groupNo, waveDispSetting, null, worker);

            statisticResult = statisticObj.GenerateStatisticResult(cursorA, cursorB, ref finishedNum, totalNum, reportProgress, false);
            // Returns false when the statistics were cancelled, which the worker passes on as a
            // cancelled run.
            return !statisticObj.IsStatisticsCanceled;
        }

        #endregion

        #region IOsciRecorderController

        bool IOsciRecorderController.StartAcq()
        {
            bool succeed = false;
            // need wait for measurement started.
            var resetEvent = new ManualResetEventSlim(false);
            this.StartAsync(b =>
            {
                succeed = b;
                resetEvent.Set();
            }, true);
            resetEvent.Wait();
            return succeed;
        }

        bool IOsciRecorderController.StopAcq()
        {
            // Stops synchronously and loads the recorded file; this always reports success.
            this.StopSync(true);
            return true;
        }


        bool IOsciRecorderController.GetAcqState(out bool isAcqing)
        {
            // Always returns true; the state itself is returned through isAcqing.
            isAcqing = this.IsRunning();
            return true;
        }

        bool IDevCommon.ExecuteOnDevice(string command)
        {
            // Returns false when there is no controller.
            return this.highSpeedDataController != null && this.highSpeedDataController.ExecuteOnDevice(command);
        }

        bool IDevCommon.ExecuteAndRecv(string command, out string recvMessage)
        {
            // Stays empty when there is no controller to answer.
            recvMessage = "";
            return this.highSpeedDataController != null && this.highSpeedDataController.ExecuteAndRecv(command, out recvMessage);
        }
        #endregion

    }
}

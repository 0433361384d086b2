/*
 * Coordinates a low-speed trend monitor. It owns a data controller and a mark controller built for
 * one interval index, re-raises their events with itself as sender, and holds the DisplaySetting,
 * the device status list and the alarm-hold flags. Initialize must run before use: it resets
 * cursors, marks and alarm flags and passes the test ID to both controllers. Periodic OnExecute
 * calls pull new data and, every fifth tick, refresh marks, the server alarm hold and device
 * states. Display settings come from the test service when online, or from a .pts file beside the
 * offline data file, and are otherwise built from the test's groups and channels.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Common;
using MelviRix.TestServer;
using MelviRix.Monitor;
using MelviRix.Math;
using MelviRix.Test.Panel.Utility;
using System.Windows;
using MelviRix.Test.Script.Parallel;
using System.Configuration;
using System.Linq;

namespace MelviRix.Test.Panel.LowSpeedMonitor
{
    public class LowSpeedMonitorDataModel
    {
        protected LowSpeedDataController lowSpeedDataController;
        protected LowSpeedMarkController lowSpeedMarkController;
        protected DisplaySetting displaySetting;
        /// <summary>
        /// UpdateDeviceStatusList replaces this list wholesale when the server's list differs, so
        /// GetDeviceStatus callers may hold an outdated reference.
        /// </summary>
        protected List<DeviceCommStatus> deviceStatusList = new List<DeviceCommStatus>();

        /// <summary>
        /// Last hold state read from the server, kept so UpdateTestAlarm can react only to changes.
        /// </summary>
        protected bool alarmHold = false;
        /// <summary>
        /// Gates alarm polling in OnExecute; when Initialize gets a null setting, it keeps its
        /// previous value.
        /// </summary>
        protected bool alarmSetted;

        /// <summary>
        /// Only the most recent statistics worker is kept; starting a new one cancels a busy
        /// predecessor.
        /// </summary>
        private BackgroundWorker rangeMathCalcWorker;

        private bool isOfflineMode;
        private long testId;
        private Func<AppSetting> appSettingGetter;
        private string offlineFilePath;
        private TestSetting testSetting;
        private TestRunStatus testRunStatus;
        /// <summary>
        /// Passed as-is to both controllers, while mark add/remove calls pass intervalIndex + 1.
        /// </summary>
        private int intervalIndex;

        /// <summary>
        /// Set to true together with AlarmSoundHold when the server hold switches on; cleared again
        /// only by Initialize or by the owner.
        /// </summary>
        public bool AlarmShowHold {
            get;
            set;
        }

        public bool AlarmSoundHold {
            get;
            set;
        }

        /// <summary>
        /// Public delegate fields, not events; callers may replace them outright by assignment.
        /// </summary>
        public EventHandler OnAlarmStatusChanged;
        public EventHandler OnDataProviderReady;
        public EventHandler OnDataUpdated;
        public UpdateMarkHandler OnMarkUpdated;
        public EventHandler OnDeviceStatusChanged;

        public LowSpeedMonitorDataModel(long testId, IServerDataModel serverDataModel, bool isOfflineMode,
                Func<AppSetting> appSettingGetter, DataProgressBarCounter dataProgressBarCounter, int intervalIndex = 0) {
            this.displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            this.alarmSetted = false;

            lowSpeedDataController = new LowSpeedDataController(intervalIndex, serverDataModel.DataBlockSize, dataProgressBarCounter);
            lowSpeedMarkController = new LowSpeedMarkController(intervalIndex);

            // The controllers raise these callbacks; forwarding them with this as sender lets
            // listeners see the model rather than the controller.
            lowSpeedDataController.OnDataProviderReady = (sender, args) =>
            {
                OnDataProviderReady?.Invoke(this, args);
            };

            lowSpeedDataController.OnDataUpdated = (sender, args) =>
            {
                OnDataUpdated?.Invoke(this, args);
            };

            lowSpeedMarkController.OnMarkUpdated = (sender, start, end) =>
            {
                OnMarkUpdated?.Invoke(this, start, end);
            };

            this.testId = testId;
            this.isOfflineMode = isOfflineMode;
            this.appSettingGetter = appSettingGetter;
            this.intervalIndex = intervalIndex;

            AlarmShowHold = false;
            AlarmSoundHold = false;
        }

        /// <summary>
        /// A null testSetting is accepted: the controllers then receive ID 0 and prediction
        /// disabled, and testId becomes 0.
        /// </summary>
        public void Initialize(TestSetting testSetting, string offlineFilePath) {
            AlarmShowHold = false;
            AlarmSoundHold = false;
            alarmHold = false;

            if (testSetting != null) {
                alarmSetted = testSetting.IsAlarmSetted();
            }

            for (int i = 0; displaySetting != null && i < displaySetting.groups.Length; i++) {
                // -1 is the value used for a cleared cursor throughout this class.
                displaySetting.groups[i].cursorA = -1L;
                displaySetting.groups[i].cursorB = -1L;
            }
            displaySetting.ResetMarks();
            lowSpeedDataController.Initialize(testSetting != null ? testSetting.ID : 0,
                                              testSetting != null && testSetting.IsPredictEnabled(),
                                              isOfflineMode, offlineFilePath);
            lowSpeedMarkController.Initialize(testSetting != null ? testSetting.ID : 0);
            this.offlineFilePath = offlineFilePath;
            this.testSetting = testSetting;
            // This overwrites the testId given to the constructor, so every later server call uses
            // the ID from Initialize.
            testId = testSetting != null ? testSetting.ID : 0;
        }

        public long GetLastDataNo() {
            return lowSpeedDataController.GetLastDataNo();
        }

        public void CleanUp() {
            lowSpeedDataController.CleanUp();
        }

        public IDataProvider GetDataProvider() {
            return lowSpeedDataController.GetDataProvider();
        }

        public DisplaySetting GetDisplaySetting() {
            return displaySetting;
        }

        public void SetDisplaySetting(DisplaySetting setting) {
            this.displaySetting = setting;
        }

        public List<DeviceCommStatus> GetDeviceStatus() {
            return deviceStatusList;
        }

        /// <summary>
        /// The mark controller gets the data provider so it can place the mark at dataNo; the
        /// default groupMask of -1 has every bit set.
        /// </summary>
        public ErrorCode AddMark(long dataNo, string mark, out DataMark dataMark, long groupMask = -1L) {
            return lowSpeedMarkController.AddMark(lowSpeedDataController.GetDataProvider(), dataNo, intervalIndex + 1,
                                                        mark, out dataMark, groupMask);
        }

        public ErrorCode RemoveMark(long groupMask, long startDataNo, long endDataNo) {
            return lowSpeedMarkController.RemoveMark(intervalIndex + 1, groupMask, startDataNo, endDataNo);
        }

        public ErrorCode UpdateMark(DataMark mark) {
            return lowSpeedMarkController.ModifyMark(mark, lowSpeedDataController.GetDataProvider());
        }

        public bool GetLowSpeedDataMark(int markNo, out DataMark dataMark) {
            return lowSpeedMarkController.GetMark(markNo, out dataMark);
        }

        public int GetLowSpeedMinMarkNo() {
            return lowSpeedMarkController.GetMinMarkNo();
        }

        public int GetLowSpeedMaxMarkNo() {
            return lowSpeedMarkController.GetMaxMarkNo();
        }

        public void ExportBinary(string path) {
            // The display settings and all marks go into a .pts file written synchronously, and
            // the data goes into a .ptf file with the same base name, exported asynchronously.
            string tmp = Path.ChangeExtension(path, "pts");
            // Marks are added to the result of DisplaySetting.Clone rather than to displaySetting
            // itself.
            var saveDispSetting = DisplaySetting.Clone(displaySetting, false);
            foreach (var mark in lowSpeedMarkController.GetAllMarks()) {
                saveDispSetting.AddMark(mark);
            }
            saveDispSetting.Save(tmp);

            string ptfPath = Path.ChangeExtension(path, "ptf");
            lowSpeedDataController.ExportBinaryFileAsync(ptfPath);
        }

        public void ExportRangeBinary(string path, long cursorA, long cursorB,
                Guid fileStartGuid, Action<bool> postAction) {
            // Same layout as ExportBinary, limited to the range between cursorA and cursorB.
            string tmp = Path.ChangeExtension(path, "pts");
            var saveDispSetting = DisplaySetting.Clone(displaySetting, false);
            // Like the full export, this reads marks from the mark controller.
            foreach (var mark in lowSpeedMarkController.GetAllMarks()) {
                // Each mark is converted with cursorA as reference, so positions fit a file whose
                // data starts at cursorA.
                saveDispSetting.AddMark(MarkAdjuster.ConvertDataMark(mark, cursorA, mark.groupMask));
            }
            for (int i = 0; i < saveDispSetting.groups.Length; i++) {
                // Cursors are cleared in the saved copy, so a reopened range file opens with no
                // cursors set.
                saveDispSetting.groups[i].cursorA = -1;
                saveDispSetting.groups[i].cursorB = -1;
            }
            saveDispSetting.Save(tmp);

            string ptfPath = Path.ChangeExtension(path, "ptf");
            lowSpeedDataController.ExportBinaryFileAsync(ptfPath, cursorA, cursorB, fileStartGuid, postAction);
        }

        /// <summary>
        /// Pure forwarding, but the controller takes tester before deviceList and also receives the
        /// current displaySetting.
        /// </summary>
        public void ExportCSVAsync(CSVExportSetting csvSetting, long cursorA, long cursorB,
                int skipDataNum, int stepDataNum, List<DeviceSetting> deviceList, string tester, Action<bool> postAction = null) {
            lowSpeedDataController.ExportCSVAsync(csvSetting, cursorA, cursorB, skipDataNum, stepDataNum,
                                                        tester, deviceList, displaySetting, postAction);
        }

        public void GenerateStatisticAsync(int groupNo, long cursorA, long cursorB, Action<StatisticResult> postAction) {
            // Statistics start only inside the callback ExecAllDataAction gets for the cursor
            // range, always with request source 0.
            lowSpeedDataController.ExecAllDataAction(cursorA, cursorB, () =>
            {
                GenerateStatisticImplAysnc(groupNo, cursorA, cursorB, (result) =>
                {
                    postAction(result);
                });
            }, 0);
        }

        public int GetValidUsedWaveNum(int groupNo) {
            return displaySetting.groups[groupNo].GetValidUsedWaveNum();
        }

        /// <summary>
        /// Example: while running, timerCount 10 does UpdateData, marks, alarm hold and device
        /// states in that order; timerCount 11 only does UpdateData. After the test finishes, only
        /// marks refresh on multiples of 5. Any non-NONE error code skips the remaining steps for
        /// that tick.
        /// </summary>
        public void OnExecute(TestRunStatus testStatus, long timerCount) {
            ErrorCode errorCode = ErrorCode.NONE;
            testRunStatus = testStatus;

            if (TestRunnerStatusHelper.IsTestRunning(testStatus)) {
                errorCode = lowSpeedDataController.UpdateData();
            }

            if (TestRunnerStatusHelper.IsTestRunning(testStatus) ||
                TestRunnerStatusHelper.IsTestFinished(testStatus)) {
                if ((timerCount % 5) == 0 && errorCode == ErrorCode.NONE) {
                    errorCode = lowSpeedMarkController.UpdateMarks();
                }
            }

            if ((timerCount % 5) == 0) {
                if (errorCode == ErrorCode.NONE && TestRunnerStatusHelper.IsTestRunning(testStatus) && alarmSetted) {
                    errorCode = UpdateTestAlarm();
                }

                if (errorCode == ErrorCode.NONE && TestRunnerStatusHelper.IsTestRunning(testStatus)) {
                    errorCode = UpdateDeviceStatusList();
                }
            }
        }

        public bool IsTestRunning() {
            // Offline mode always reports not running and finished, whatever the last status was.
            return isOfflineMode ? false : TestRunnerStatusHelper.IsTestRunning(testRunStatus);
        }

        public bool IsTestFinished() {
            return isOfflineMode ? true : TestRunnerStatusHelper.IsTestFinished(testRunStatus);
        }

        public bool IsDataReady() {
            // Data counts as ready once the controller exposes a provider, regardless of how much
            // data is loaded.
            return lowSpeedDataController.GetDataProvider() != null;
        }

        public void LoadDataBlockAsync(long rangeA, long rangeB, Action postAction, int requestSourceId = 0) {
            lowSpeedDataController.LoadDataBlockAsync(rangeA, rangeB, postAction, requestSourceId);
        }

        public void ExecAllDataAction(Action action, int requestSourceId = 0) {
            lowSpeedDataController.ExecAllDataAction(action, requestSourceId);
        }

        public virtual void ExecAllDataAction(long rangeA, long rangeB, Action action, int requestSourceId = 0) {
            lowSpeedDataController.ExecAllDataAction(rangeA, rangeB, action, requestSourceId);
        }

        public ErrorCode ConstructHistoryDataProvider() {
            // Offline marks come from the current displaySetting, so loading the .pts settings
            // first decides which marks appear.
            var code = lowSpeedDataController.ConstructHistoryDataProvider();
            if (isOfflineMode) {
                lowSpeedMarkController.LoadAllMarks(displaySetting);
            }
            return code;
        }

        public string GetRelativeTrendDataFilePath() {
            // Requires Initialize to have been called with a non-null setting.
            return testSetting.MakeTrendDataFilePath();
        }

        private void GenerateStatisticImplAysnc(int groupNo, long cursorA, long cursorB, Action<StatisticResult> postAction) {
            string label = Resource.IDS_GeneratingStatistics;

            // Cancelling the old worker makes its DoWork report cancellation, so its completion
            // handler skips postAction and only the newest request delivers a result.
            if (rangeMathCalcWorker != null && rangeMathCalcWorker.IsBusy) {
                rangeMathCalcWorker.CancelAsync();
            }
            rangeMathCalcWorker = new BackgroundWorker();
            rangeMathCalcWorker.WorkerSupportsCancellation = true;
            IBusyIndicator busyIndicator = null;
            // A progress indicator is used only for ranges above 50000 data points according to
            // CalcCursorDataNum, and only when the main window implements IBusyIndicator;
            // otherwise busyIndicator stays null.
            if (CursorHelper.CalcCursorDataNum(cursorA, cursorB) > 50000L) {
                busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                rangeMathCalcWorker.WorkerReportsProgress = true;
            }
            else {
                rangeMathCalcWorker.WorkerReportsProgress = false;
            }
            rangeMathCalcWorker.DoWork += (s, args) =>
            {
                bool result = false;
                StatisticResult statisticResult = null;
                // The progress callback is passed only when an indicator exists; otherwise
                // GenerateStatisticSync receives null.
                if (busyIndicator != null) {
                    result = GenerateStatisticSync(groupNo, cursorA, cursorB, out statisticResult, rangeMathCalcWorker.ReportProgress,
                                                    rangeMathCalcWorker);
                }
                else {
                    result = GenerateStatisticSync(groupNo, cursorA, cursorB, out statisticResult, null, rangeMathCalcWorker);
                }
                // Marking the run as cancelled makes RunWorkerCompleted skip postAction, so
                // callers get no result for a cancelled run.
                args.Cancel = (result == false);
                args.Result = statisticResult;
            };
            rangeMathCalcWorker.ProgressChanged += (sender, args) =>
            {
                if (busyIndicator != null) {
                    busyIndicator.UpdateProgressIndicator(args.ProgressPercentage, "");
                }
            };

            rangeMathCalcWorker.RunWorkerCompleted += (sender, args) =>
            {
                if (postAction != null) {
                    // The indicator is hidden before postAction runs, even when the result is
                    // discarded as cancelled.
                    if (busyIndicator != null) {
                        busyIndicator.HideProgressIndicator();
                    }
                    if (args.Cancelled == false) {
                        var result = args.Result as StatisticResult;
                        postAction(result);
                    }
                }
            };

            if (busyIndicator != null) {
                busyIndicator.ShowProgressIndicator(label);
            }

            rangeMathCalcWorker.RunWorkerAsync();
        }

        private bool GenerateStatisticSync(int groupNo, long cursorA, long cursorB, out StatisticResult statisticResult,
                Action<int> reportProgress, BackgroundWorker worker) {
            long loopCounter = 0;
            // The loop total is data points times used waves; for example, 1000 points across 4
            // used waves gives 4000 steps, and progress is measured against that.
            long totalLoopNum = CursorHelper.CalcCursorDataNum(cursorA, cursorB) * displaySetting.groups[groupNo].GetValidUsedWaveNum();
            DataStatistics dataStatistics = new DataStatistics();
            IDataProvider dataProvider = lowSpeedDataController.GetDataProvider();
            dataStatistics.Setup(1, dataProvider, groupNo, displaySetting, worker);
            statisticResult = dataStatistics.GenerateStatisticResult(cursorA, cursorB, ref loopCounter, totalLoopNum, reportProgress, false);

            // Returns false only when DataStatistics observed a cancellation through the worker.
            return dataStatistics.IsStatisticsCanceled == false;
        }

        /// <summary>
        /// Reacts only to transitions of the server hold. false to true sets both hold flags and
        /// raises OnAlarmStatusChanged; true to false acknowledges the local alarm through the data
        /// controller; an unchanged state does nothing. On an error code, alarmHold stays
        /// unchanged, so the same transition is checked again next time.
        /// </summary>
        private ErrorCode UpdateTestAlarm() {
            ErrorCode errorCode = ErrorCode.NONE;
            bool hold = false;
            errorCode = TestServiceExecutor.Execute(client =>
            {
                errorCode = client.GetTestAlarmHold(testId, out hold);
            });
            if (errorCode == ErrorCode.NONE) {
                if (alarmHold == false && hold == true) {
                    AlarmShowHold = true;
                    AlarmSoundHold = true;
                    OnAlarmStatusChanged?.Invoke(this, null);
                }
                if (alarmHold == true) {
                    if (hold == false) {
                        AckLocalAlarm();
                    }
                }

                alarmHold = hold;
            }
            return errorCode;
        }

        public ErrorCode UpdateDeviceStatusList() {
            List<DeviceCommStatus> statuses = null;
            ErrorCode errorCode = TestServiceExecutor.Execute(client =>
            {
                client.GetTestDevState(testId, out statuses);
            });
            if (errorCode == ErrorCode.NONE) {
                var serverStatusList = statuses;
                // The count is compared first; if counts match, entries are compared pairwise by
                // index with DeviceCommStatus's != operator until the first difference.
                bool isChanged = (deviceStatusList.Count != serverStatusList.Count);
                for (int i = 0; i < deviceStatusList.Count && i < serverStatusList.Count && isChanged == false; i++) {
                    isChanged = (deviceStatusList[i] != serverStatusList[i]);
                }
                if (isChanged) {
                    // The server list becomes the new list, and the event fires only when
                    // something differed, so repeated identical polls stay silent.
                    this.deviceStatusList = serverStatusList;
                    OnDeviceStatusChanged?.Invoke(this, null);
                }
            }

            return errorCode;
        }

        public bool LoadAllDataBlock(BackgroundWorker work) {
            bool result = lowSpeedDataController.LoadAllDataBlock(work);
            return result;
        }

        public ILowSpeedDataVistor GetLowSpeedDataVistor() {
            return lowSpeedDataController;
        }

        private void AckLocalAlarm() {
            lowSpeedDataController.AckAlarm();
        }

        /// <summary>
        /// Rebuilds the settings from testSetting. Every display group is first disabled. Each
        /// non-empty test group then fills the next display group, so empty test groups leave no
        /// gap. Logical channel numbers run on across groups, and unused wave slots get logicalChNo
        /// -1.
        /// </summary>
        protected virtual void ConstructDisplaySetting() {
            for (int i = 0; i < displaySetting.groups.Length; i++) {
                displaySetting.groups[i].use = false;
            }
            displaySetting.labelMode = LabelMode.DetailName;
            // CopyAppSettingToDisplaySetting runs after this line and overwrites the label mode
            // set just above.
            displaySetting.showAlarm = testSetting.IsAlarmSetted();

            CopyAppSettingToDisplaySetting(displaySetting);

            int groupIndex = 0;
            long chNo = 0;
            int lastChannelCount = 0;

            for (int i = 0; i < testSetting.Groups.Count; i++) {
                if (testSetting.Groups[i] != null && testSetting.Groups[i].Channels != null &&
                        testSetting.Groups[i].Channels.Count > 0) {
                    bool groupUse = false;
                    // groupIndex advances only for non-empty test groups.
                    GroupSetting grp = displaySetting.groups[groupIndex++];
                    lastChannelCount = testSetting.Groups[i].Channels.Count;
                    grp.groupName = testSetting.Groups[i].Name;
                    grp.zoneMode = 1;
                    grp.dataPerLine = 1;
                    grp.cursorA = -1L;
                    grp.cursorB = -1L;
                    grp.viewStartDataNo = 0;

                    int waveIndex = 0;
                    for (int j = 0; j < testSetting.Groups[i].Channels.Count; j++) {
                        DeviceChannelSetting chInfo = null;
                        // A channel without a direct Channel entry is reached through its
                        // Terminal.
                        if (testSetting.Groups[i].Channels[j].Channel != null) {
                            chInfo = testSetting.Groups[i].Channels[j].Channel;
                        }
                        else {
                            chInfo = testSetting.Groups[i].Channels[j].Terminal.Channel;
                        }
                        WaveSetting ws = grp.waves[waveIndex++];
                        ws.logicalChNo = chNo++;
                        ws.use = true;
                        ws.scaleMin = chInfo.Channel.min;
                        ws.scaleMax = chInfo.Channel.max;
                        ws.zoneMin = 0.0;
                        ws.zoneMax = 100.0;
                        ws.format = 0;
                        ws.meterType = 0;
                        ws.color = GroupSetting.GetColor(j);
                        ws.yAxis.no = (short)j;
                        ws.yAxis.type = AxisType.LeftY;
                        ws.yAxis.titleMode = TitleMode.Detail;
                        ws.yAxis.title = "";

                        ws.yAxis.tripUse[0] = true;
                        ws.yAxis.tripValue[0] = chInfo.Channel.max;
                        ws.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                        ws.yAxis.tripUse[1] = true;
                        ws.yAxis.tripValue[1] = chInfo.Channel.min;
                        ws.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                        ws.yAxis.tripUse[2] = false;
                        ws.yAxis.tripValue[2] = chInfo.Channel.max;
                        ws.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                        ws.yAxis.tripUse[3] = false;
                        ws.yAxis.tripValue[3] = chInfo.Channel.min;
                        ws.yAxis.tripColor[3] = GroupSetting.GetColor(3);

                        ws.yAxis.frontChNo = -1;
                        ws.yAxis.gridUse = false;
                        ws.yAxis.gridValue = 1.0;
                        groupUse = true;
                    }
                    // The remaining slots up to NUM_WavePerGroup are cleared, so stale waves from
                    // an earlier layout cannot stay in use.
                    for (int j = testSetting.Groups[i].Channels.Count; j < DataHelper.NUM_WavePerGroup; j++) {
                        WaveSetting ws = grp.waves[waveIndex++];
                        ws.logicalChNo = -1;
                        ws.use = false;
                    }
                    grp.use = groupUse;
                }
            }

            MathConfig mathConfig = testSetting.GetTestMathConfig();
            // Math tags are placed only when at least one group was filled and the math config has
            // tags.
            if (groupIndex > 0 && mathConfig != null && mathConfig.TagList != null && mathConfig.TagList.Count > 0 &&
                testSetting.Groups.Count > 0) {
                // groupIndex pointed one past the last filled group; stepping back puts the first
                // tag right after that group's channels.
                groupIndex--;
                chNo = 1073741825;

                // The channel count of the last filled group gives the first free wave slot.
                int waveIndex = lastChannelCount;
                // Example: if the last group has 3 channels, tags take waves 3, 4 and so on; when
                // waveIndex reaches NUM_WavePerGroup, placement continues at wave 0 of the next
                // display group. Tag logical numbers start from the constant above and increase by
                // one per tag.
                for (int i = 0; i < mathConfig.TagList.Count; i++) {
                    if (waveIndex >= DataHelper.NUM_WavePerGroup) {
                        waveIndex = 0;
                        groupIndex++;
                    }
                    WaveSetting ws = displaySetting.groups[groupIndex].waves[waveIndex];
                    ws.logicalChNo = chNo++;
                    ws.use = true;
                    ws.scaleMin = mathConfig.TagList[i].tagInfo.channelInfo.min;
                    ws.scaleMax = mathConfig.TagList[i].tagInfo.channelInfo.max;
                    ws.zoneMin = 0.0;
                    ws.zoneMax = 100.0;
                    ws.format = 0;
                    ws.meterType = 0;
                    ws.color = GroupSetting.GetColor(i);
                    ws.yAxis.no = (short)waveIndex;
                    ws.yAxis.type = AxisType.LeftY;
                    ws.yAxis.titleMode = TitleMode.Detail;
                    ws.yAxis.title = "";

                    ws.yAxis.tripUse[0] = true;
                    ws.yAxis.tripValue[0] = mathConfig.TagList[i].tagInfo.channelInfo.max;
                    ws.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                    ws.yAxis.tripUse[1] = true;
                    ws.yAxis.tripValue[1] = mathConfig.TagList[i].tagInfo.channelInfo.min;
                    ws.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                    ws.yAxis.tripUse[2] = false;
                    ws.yAxis.tripValue[2] = mathConfig.TagList[i].tagInfo.channelInfo.max;
                    ws.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                    ws.yAxis.tripUse[3] = false;
                    ws.yAxis.tripValue[3] = mathConfig.TagList[i].tagInfo.channelInfo.min;
                    ws.yAxis.tripColor[3] = GroupSetting.GetColor(3);

                    ws.yAxis.frontChNo = -1;
                    ws.yAxis.gridUse = false;
                    ws.yAxis.gridValue = 1.0;

                    waveIndex++;
                }
            }

            bool useAutoX = false;
            int tmpData = 0;
            // A missing or non-integer setting leaves auto X off; only the value 1 turns it on.
            if (int.TryParse(ConfigurationManager.AppSettings["RealtimeTrendAutoScaleX"], out tmpData)) {
                useAutoX = tmpData == 1;
            }
            displaySetting.autoX = useAutoX;
            if (useAutoX == true) {
                for (int i = 0; i < displaySetting.groups.Length; i++) {
                    displaySetting.groups[i].dataPerLine = -100;
                }
            }

            // Shared Y axis: in each non-empty group, every used wave is moved onto one axis, the
            // first temperature channel's or else the first other channel's, with a fixed 0 to 40
            // scale. groupIndex is recounted in the same order as above, so it maps to the same
            // display groups.
            if (ConfigurationManager.AppSettings["RealtimeTrendShareY"] == "1") {
                groupIndex = 0;
                for (int i = 0; i < testSetting.Groups.Count; i++) {
                    if (testSetting.Groups[i] != null && testSetting.Groups[i].Channels != null &&
                            testSetting.Groups[i].Channels.Count > 0) {
                        int minCh = -1;
                        int normalCh = -1;
                        for (int j = 0; j < testSetting.Groups[i].Channels.Count; j++) {
                            DeviceChannelSetting chInfo = null;
                            if (testSetting.Groups[i].Channels[j].Channel != null) {
                                chInfo = testSetting.Groups[i].Channels[j].Channel;
                            }
                            else {
                                chInfo = testSetting.Groups[i].Channels[j].Terminal.Channel;
                            }

                            if (ChannelHelper.IsTemperatureChannel(chInfo.Channel.unit) == true) {
                                if (minCh < 0) {
                                    minCh = j;
                                }
                            }
                            else {
                                if (normalCh < 0) {
                                    normalCh = j;
                                }
                            }
                        }

                        // The same group index covers math tags placed in this group, so they
                        // share the axis too.
                        var grp = displaySetting.groups[groupIndex++];
                        if (minCh < 0) {
                            minCh = normalCh;
                        }
                        for (int wave = 0; wave < grp.waves.Length; wave++) {
                            if (grp.waves[wave].use) {
                                grp.waves[wave].yAxis.no = (short)minCh;
                                grp.waves[wave].scaleMin = 0.0;
                                grp.waves[wave].scaleMax = 40.0;
                            }
                        }

                        displaySetting.autoY = true;
                        // The shared axis wave gets a single-space title.
                        grp.waves[minCh].yAxis.title = " ";
                    }
                }
            }

        }

        /// <summary>
        /// modifyFunc edits the live displaySetting in place; uploading is optional, so purely
        /// local edits are possible.
        /// </summary>
        public void ModifyDisplaySettingDirect(Action<DisplaySetting> modifyFunc, bool uploadSetting) {
            if (modifyFunc != null) {
                modifyFunc.Invoke(displaySetting);
            }
            if (uploadSetting) {
                UploadTestDisplaySetting();
            }
        }

        protected virtual ErrorCode DownloadTestDisplaySetting() {
            ErrorCode errorCode = ErrorCode.NONE;
            byte[] data = null;
            errorCode = TestServiceExecutor.Execute(client =>
            {
                errorCode = client.GetTestDisplaySetting(testId, out data);
            });
            // Server bytes replace the settings, then app-level time and label modes override what
            // the server stored.
            if (errorCode == ErrorCode.NONE && data != null) {
                displaySetting.Parse(data, false);
                CopyAppSettingToDisplaySetting(displaySetting);
            }
            return errorCode;
        }

        /// <summary>
        /// When there is no setting or no serialized data, nothing is sent and NONE is returned.
        /// </summary>
        public virtual ErrorCode UploadTestDisplaySetting() {
            ErrorCode errorCode = ErrorCode.NONE;
            if (displaySetting != null) {
                byte[] data = displaySetting.GetBytes(false);
                if (data != null) {
                    errorCode = TestServiceExecutor.Execute(client =>
                    {
                        client.UpdateTestDisplaySetting(testId, data);
                    });
                }
            }
            return errorCode;
        }

        /// <summary>
        /// Only offline mode loads anything: the .pts file beside the data file is tried first, and
        /// if it is missing or fails to load, settings are built from testSetting. The result is
        /// therefore always true offline and false online.
        /// </summary>
        protected virtual bool LoadOfflineDisplaySetting() {
            bool result = false;
            if (isOfflineMode == true) {
                string tmp = Path.ChangeExtension(offlineFilePath, ".pts");
                if (File.Exists(tmp)) {
                    result = displaySetting.Load(tmp);
                    CopyAppSettingToDisplaySetting(displaySetting);
                }

                if (result == false) {
                    ConstructDisplaySetting();
                    result = true;
                }
            }
            return result;
        }

        public void LoadDisplaySetting() {
            // The return values of both loaders are ignored here.
            if (isOfflineMode == false) {
                DownloadTestDisplaySetting();
            }
            else {
                LoadOfflineDisplaySetting();
            }
        }

        public bool IsAlarmSoundEnable() {
            // The getter is called on every query, so changes to the app settings apply
            // immediately.
            return appSettingGetter().AlarmSound;
        }

        public ErrorCode AckAlarm() {
            ErrorCode errorCode = TestServiceExecutor.Execute(client =>
            {
                client.AckTestAlarm(testId);
            });
            return errorCode;
        }

        private void CopyAppSettingToDisplaySetting(DisplaySetting setting) {
            AppSetting appSetting = appSettingGetter();

            // Index time mode maps to 0, and every other mode maps to 1.
            setting.timeMode = appSetting.TrendGraphTimeMode == TrendTimeMode.Index ? 0 : 1;
            setting.labelMode = appSetting.ChLableMode;
        }

        /// <summary>
        /// Example: interval 0.005 gives 1 to 100000, interval 0.05 gives -10 to 10000, and
        /// interval 1.0 gives -20 to 10000; the boundaries 0.01 and 0.1 fall in the lower band.
        /// </summary>
        public void CalcMinMaxScale(double interval, bool historyMode, out int minScale, out int maxScale) {
            if (interval <= 0.01) {
                minScale = 1;
                maxScale = 100000;
                return;
            }

            if (interval <= 0.1) {
                minScale = -10;
                maxScale = 10000;
                return;
            }

            minScale = -20;
            maxScale = 10000;
        }

        /// <summary>
        /// Clamps each group's dataPerLine into the range; for example, the auto-X value -100
        /// becomes -20 when minScale is -20.
        /// </summary>
        public void LimitScale(DisplaySetting setting, int minScale, int maxScale) {
            for (int j = 0; j < setting.groups.Length; j++) {
                GroupSetting groupSetting = setting.groups[j];
                if (groupSetting.dataPerLine < minScale) {
                    groupSetting.dataPerLine = minScale;
                }
                if (groupSetting.dataPerLine > maxScale) {
                    groupSetting.dataPerLine = maxScale;
                }
            }
        }

    }
}

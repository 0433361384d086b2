/*
 * Runs one test node from an operations panel. It opens, starts, pauses, resumes, stops and closes
 * the test through the test service, and on a 100 ms WinForms timer it refreshes the monitor and
 * polls the server for the run status. Every status change goes through SetStatus. On each
 * transition it may reload the test setting, load stored results, re-upload display settings or
 * reinitialize the monitor, and then it raises OnStatusChanged. Data display, export and display
 * settings are handed to one LowSpeedMonitorDataModel built in the constructor. OpenTest must
 * succeed before the calls that read Setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.FileService;
using MelviRix.Math;
using MelviRix.Message;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Common;
using MelviRix.Test.Panel.LowSpeedMonitor;
using MelviRix.Test.Panel.ParallelScript;
using MelviRix.Test.Panel.Utility;
using MelviRix.Test.Script.Parallel.Toolkits;
using MelviRix.TestServer;
using Timer = System.Windows.Forms.Timer;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 试验运行系统的操作面板数据模型基类
    /// </summary>
    public abstract class WorkPanelTestRunnerDataModel : WorkPanelDataModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Span that OnExecute allows for data to become ready after a start. It is also the 100%
        /// mark of the start progress bar.
        /// </summary>
        protected readonly TimeSpan testStartTimeout = new TimeSpan(0, 0, 30);

        public string WorkFolder;
        protected Timer updateDataTimer;
        /// <summary>
        /// Counts timer ticks. Because it counts from 0, the status is polled on ticks 0, 5, 10 and
        /// so on, which is roughly every half second plus the time OnExecute itself takes.
        /// </summary>
        protected long timerCount;
        /// <summary>
        /// DateTime.MaxValue means no start is waiting for data. Any other value is the moment the
        /// wait is measured from.
        /// </summary>
        protected DateTime testStartTime = DateTime.MaxValue;
        /// <summary>
        /// IsOfflineData compares Node.ID with this value and also requires ParentID to be 0.
        /// </summary>
        public const long offlineDataNodeID = 8;
        protected LowSpeedMonitorDataModel lowSpeedMonitorDataModel;
        protected DataProgressBarCounter dataProgressBarCounter;

        /// <summary>
        /// After construction this is changed only through SetStatus, so every change runs the
        /// transition handling there.
        /// </summary>
        protected TestRunStatus testStatus;
        private ChannelController channelController;

        /// <summary>
        /// Raised by OnExecute with null event args. Because testStartTime is reset right after, it
        /// fires once per start.
        /// </summary>
        public EventHandler OnTestStartTimeout;

        /// <summary>
        /// Receives the sender, the previous status and the new status. It is raised only when the
        /// status actually differs.
        /// </summary>
        public Action<object, TestRunStatus, TestRunStatus> OnStatusChanged;

        /// <summary>
        /// Null until OpenTest succeeds. UpdateTestSetting replaces it only when the service
        /// returns a non-null setting.
        /// </summary>
        public virtual TestSetting Setting
        {
            get;
            protected set;
        }

        public TestRunStatus TestStatus
        {
            get { return testStatus; }
            // Assigning the property is the same as calling SetStatus, so it triggers the
            // transition side effects.
            set { SetStatus(value); }
        }

        public TestSummaryInfo TestInfo
        {
            get;
            set;
        }

        public bool AlarmShowHold => lowSpeedMonitorDataModel.AlarmShowHold;

        public bool AlarmSoundHold => lowSpeedMonitorDataModel.AlarmSoundHold;

        /// <summary>
        /// Hidden keeps the element's layout space, unlike Collapsed.
        /// </summary>
        public Visibility AlarmSoundVisible
        {
            get
            {
                if (!ServerDataModel.AppSetting.AlarmSound)
                {
                    return Visibility.Hidden;
                }
                return Visibility.Visible;
            }
        }


        /// <summary>
        /// The timer is created here but not started; OpenTest starts it for online tests only.
        /// </summary>
        public WorkPanelTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            WorkFolder = serverDataModel.WorkFolder;
            testStatus = TestRunStatus.None;
            timerCount = 0;

            updateDataTimer = new Timer();
            updateDataTimer.Interval = 100;
            updateDataTimer.Tick += new EventHandler(timerUpdateData_Tick);

            Setting = null;
            TestInfo = new TestSummaryInfo(null);
            // Created before the monitor so the OnDataProviderReady handler below can hand it the
            // provider.
            channelController = new ChannelController(Node.ID);

            // AppSetting is passed as a delegate, so the monitor reads the server model's current
            // AppSetting each time it calls it.
            lowSpeedMonitorDataModel = new LowSpeedMonitorDataModel(Node.ID, serverDataModel, IsOfflineData(), () => { return ServerDataModel.AppSetting; }, dataProgressBarCounter);
            lowSpeedMonitorDataModel.OnDataProviderReady +=
                (sender, args) =>
                {
                    // Runs when the monitor reports its provider ready. Initialize detaches the
                    // controller again with Setup(null).
                    channelController.Setup(lowSpeedMonitorDataModel.GetDataProvider());
                };
        }


        public abstract void ExecStatistic();

        public abstract void GenerateReport(SystemData sysData, JToken obj);

        /// <summary>
        /// Resets the tick count so the next tick polls the status at once. It detaches the channel
        /// controller from any old provider and reinitializes the monitor with the current Setting.
        /// Online nodes get an empty offline path. OpenTest, StartTest, ResumeTest, ResetTest and
        /// SetStatus call this.
        /// </summary>
        public virtual void Initialize()
        {
            timerCount = 0;
            channelController.Setup(null);

            lowSpeedMonitorDataModel.Initialize(Setting, GetOfflineDataFilePath());
        }

        /// <summary>
        /// Online, the setting comes from the service. Offline, it is the stored setting, and
        /// WorkFolder moves to the offline data's directory. If the call succeeds but yields no
        /// setting, nothing is loaded and 0 is still returned.
        /// </summary>
        public virtual ErrorCode OpenTest()
        {
            TestSetting setting = null;

            ErrorCode errorCode = 0;
            if (!IsOfflineData())
            {
                errorCode = TestServiceExecutor.Execute(client => client.OpenTest(Node.ID, Node.Type, out setting));
            }
            else
            {
                setting = ServerDataModel.OfflineTestSetting;
                // Must be set before Initialize, because GetOfflineDataFilePath builds the offline
                // file path from WorkFolder.
                WorkFolder = Path.GetDirectoryName(ServerDataModel.OfflineTestDataPath);
            }

            if (errorCode == 0 && setting != null)
            {
                // Assigned before Initialize, because Initialize passes Setting to the monitor.
                Setting = setting;
                Initialize();

                lowSpeedMonitorDataModel.LoadDisplaySetting();

                if (!IsOfflineData())
                {
                    updateDataTimer.Start();
                }
                else
                {
                    // Offline data has no server status to poll; it is stored data, so the finished
                    // state is set directly (None -> finished loads it), deferred to ContextIdle so
                    // it runs after the current UI work has finished.
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => { SetStatus(TestRunStatus.Finished); }), DispatcherPriority.ContextIdle, null);
                }
            }
            // Reset whether or not the open succeeded, so no stale start wait carries into the new
            // session.
            testStartTime = DateTime.MaxValue; // 创建试验后，页面打开的情况

            return errorCode;
        }

        /// <summary>
        /// The monitor is cleaned up first in both modes. Online, polling stops and display
        /// settings are uploaded. The server close is sent only if that upload returned 0;
        /// otherwise the upload's error is returned and the test stays open on the server. Offline
        /// returns 0.
        /// </summary>
        public virtual ErrorCode CloseTest()
        {
            ErrorCode errorCode = 0;

            lowSpeedMonitorDataModel.CleanUp();

            if (!IsOfflineData())
            {
                updateDataTimer.Stop();

                errorCode = UploadTestDisplaySetting();

                if (errorCode == 0)
                {
                    errorCode = TestServiceExecutor.Execute(client => client.CloseTest(Node.ID));
                }
            }

            return errorCode;
        }

        /// <summary>
        /// The monitor is reinitialized before the start request, so it is empty before new data
        /// arrives. On success the start time arms the progress bar, which OnExecute advances and
        /// later hides.
        /// </summary>
        public virtual ErrorCode StartTest()
        {
            Initialize();

            ErrorCode errorCode = TestServiceExecutor.Execute(client => { errorCode = client.StartTest(Node.ID); });
            if (errorCode == ErrorCode.Success)
            {
                testStartTime = DateTime.Now;
                (Application.Current.MainWindow as IBusyIndicator)?.ShowProgressIndicator(Resource.IDS_TestReadyToStart);
            }
            return errorCode;
        }

        public virtual ErrorCode StopTest()
        {
            ErrorCode errorCode = TestServiceExecutor.Execute(client => { errorCode = client.StopTest(Node.ID); });
            return errorCode;
        }

        /// <summary>
        /// Reinitializes, then asks the service to resume. On success, OnExecute measures its
        /// 30-second data wait from the test's original StartTime rather than from now.
        /// </summary>
        public virtual ErrorCode ResumeTest()
        {
            Initialize();

            ErrorCode errorCode = TestServiceExecutor.Execute(client => { errorCode = client.ResumeTest(Node.ID); });
            if (errorCode == ErrorCode.Success)
            {
                testStartTime = Setting.StartTime; // 恢复用此开始时间作为初始化时间
                Setting.EndTime = DateTime.MinValue; // 清除结束时间(其实可以不设置)
                OnPropertyChanged("TestInfo");

                (Application.Current.MainWindow as IBusyIndicator)?.ShowProgressIndicator(Resource.IDS_TestReadyToStart);
            }
            return errorCode;
        }

        public virtual ErrorCode PauseTest()
        {
            ErrorCode errorCode = TestServiceExecutor.Execute(client => { errorCode = client.PauseTest(Node.ID); });
            return errorCode;
        }

        public virtual ErrorCode TriggerTest()
        {
            ErrorCode errorCode = TestServiceExecutor.Execute(client => { errorCode = client.TriggerTest(Node.ID, 0, null); });
            return errorCode;
        }

        public virtual ErrorCode CancelTest()
        {
            ErrorCode errorCode = TestServiceExecutor.Execute(client => { errorCode = client.CancelTest(Node.ID); });
            return errorCode;
        }

        /// <summary>
        /// Initialize runs after the reset request whatever error code it returned.
        /// </summary>
        public virtual ErrorCode ResetTest()
        {
            ErrorCode errorCode = TestServiceExecutor.Execute(client => { errorCode = client.ResetTest(Setting); });
            Initialize();
            return errorCode;
        }

        public virtual LowSpeedMonitorDataModel GetLowSpeedMonitorDataModel()
        {
            return lowSpeedMonitorDataModel;
        }

        public IDataProvider GetDataProvider() => lowSpeedMonitorDataModel.GetDataProvider();

        public virtual DisplaySetting GetDisplaySetting() => lowSpeedMonitorDataModel.GetDisplaySetting();

        public virtual void SetDisplaySetting(DisplaySetting setting) => lowSpeedMonitorDataModel.SetDisplaySetting(setting);

        public List<DeviceCommStatus> GetDeviceStatus() => lowSpeedMonitorDataModel.GetDeviceStatus();

        public List<DeviceSetting> GetDeviceInfo() => MakeTestDeviceList();

        public bool IsTestFinished() => TestRunnerStatusHelper.IsTestFinished(TestStatus);

        public bool IsTestRunning() => TestRunnerStatusHelper.IsTestRunning(TestStatus);

        /// <summary>
        /// The setting is written to the path first, then the monitor adds its data to the same
        /// path.
        /// </summary>
        public virtual void ExportBinary(string path)
        {
            Setting.SaveToBinaryFile(path);
            lowSpeedMonitorDataModel.ExportBinary(path);
        }

        /// <summary>
        /// The target folder is the export file's directory with the test's relative path appended
        /// by plain string concatenation, so no separator is inserted between them. Only files
        /// directly inside the server data folder are copied, not subfolders. Any exception returns
        /// false, possibly after some files were already copied.
        /// </summary>
        public virtual bool ExportBinaryFiles(string path)
        {
            bool isExported = false;
            string targeFilePath = Path.GetDirectoryName(path) + Setting.MakeRelativeFilePath();
            string dataFolderPath = ServerDataModel.SystemSetting.DataFolder + Setting.MakeRelativeFilePath();
            try
            {
                Setting.SaveToBinaryFile(path);

                if (!Directory.Exists(targeFilePath))
                {
                    Directory.CreateDirectory(targeFilePath);
                }

                var targetFiles = Directory.GetFiles(dataFolderPath);
                foreach (var file in targetFiles)
                {
                    string fileName = Path.GetFileName(file);
                    string toPath = Path.Combine(targeFilePath, fileName);
                    // A target file that already exists is overwritten, so exporting again to the
                    // same place replaces the earlier copy.
                    File.Copy(file, toPath, true);
                }

                isExported = true;
            }
            catch
            {
                isExported = false;
            }
            return isExported;
        }

        /// <summary>
        /// The device list is built from the current Setting and passed along with the tester. The
        /// export itself is started asynchronously, so this can return before it finishes.
        /// </summary>
        public virtual void ExportCSV(CSVExportSetting csvSetting, long cursorA, long cursorB, int skipDataNum, int stepDataNum)
        {
            List<DeviceSetting> devSettingList = MakeTestDeviceList();

            lowSpeedMonitorDataModel.ExportCSVAsync(csvSetting, cursorA, cursorB, skipDataNum, stepDataNum, devSettingList, Setting.Tester);
        }

        /// <summary>
        /// Reads the ProcessDataNumCapacity app setting and falls back to 1000000000 when it is
        /// missing, empty or not an int. For example, "5000" gives 5000 and "abc" gives 1000000000.
        /// </summary>
        public static int GetProcessDataNumCapacity()
        {
            var value = ConfigurationManager.AppSettings["ProcessDataNumCapacity"];
            int processDataNumCapacity = 1000000000;
            int dataNumCapacity = 1000000000;

            if (!string.IsNullOrEmpty(value) && int.TryParse(value, out dataNumCapacity))
                processDataNumCapacity = dataNumCapacity;

            return processDataNumCapacity;
        }

        /// <summary>
        /// Has effect only while the test is running. Stopping the timer also stops the status
        /// polling, because both run in OnExecute.
        /// </summary>
        public void PauseUpdateData(bool pause)
        {
            if (TestRunnerStatusHelper.IsTestRunning(testStatus))
            {
                if (pause)
                {
                    updateDataTimer.Stop();
                }
                else
                {
                    updateDataTimer.Start();
                }
            }
        }

        protected DataMark ConvertDataMark(DataMark mark, long offsetNo, long groupMask)
        {
            return MarkAdjuster.ConvertDataMark(mark, offsetNo, groupMask);
        }

        /// <summary>
        /// Base version stores nothing and reports false.
        /// </summary>
        public virtual bool StoreTestSetting()
        {
            return false;
        }


        //--- サーバファイル操作 ---
        public bool DownloadFileHandler(object sender, string virtualPath, out string localFilePath)
        {
            // The local path is the work data folder with the file name appended. If a file of
            // that name already exists locally it is reused without downloading. A download
            // failure is shown as an error dialog and returns false.
            ErrorCode errorCode = ErrorCode.Success;
            var fileName = Path.GetFileName(virtualPath);
            localFilePath = ServerDataModel.GetWorkDataFolder() + fileName;

            if (!File.Exists(localFilePath))
            {
                errorCode = FileErrorCodeConvertor.ConvertErrorCode(ServerFileTransfer.DownloadFile(virtualPath, localFilePath));
                if (errorCode != ErrorCode.Success)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, (int) errorCode);
                }
            }

            return errorCode == ErrorCode.Success;
        }

        /// <summary>
        /// Returns true at once in every case. The outcome reaches the caller only through
        /// postAction, and only on success. A cached local file calls postAction synchronously;
        /// otherwise the download runs on a BackgroundWorker while the busy indicator is shown.
        /// </summary>
        public bool DownloadAsyncFileHandler(object sender, string virtualPath, out string localFilePath, Action<string> postAction)
        {
            var fileName = Path.GetFileName(virtualPath);
            var localPath = ServerDataModel.GetWorkDataFolder() + fileName;
            localFilePath = localPath;

            if (!File.Exists(localPath))
            {
                BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = false };
                var busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                busyIndicator?.ShowBusyIndicator();
                worker.DoWork += (s, args) =>
                {
                    args.Result = ServerFileTransfer.DownloadFile(virtualPath, localPath);
                };
                // Runs after DoWork ends. It hides the indicator first so the indicator is gone on
                // both success and failure.
                worker.RunWorkerCompleted += (s, args) =>
                {
                    busyIndicator?.HideBusyIndicator();

                    if (FileErrorCodeConvertor.ConvertErrorCode((FileErrorCode) args.Result) == ErrorCode.Success)
                    {
                        postAction?.Invoke(localPath);
                    }
                    else
                    {
                        var errorCode = FileErrorCodeConvertor.ConvertErrorCode((FileErrorCode) args.Result);
                        MessageDialog.ShowError(Application.Current.MainWindow, (int) errorCode);
                    }
                };
                worker.RunWorkerAsync();
            }
            else
            {
                postAction?.Invoke(localPath);
            }

            return true;
        }

        #region Delete
        /// <summary>
        /// 上传文件
        /// </summary>
        [Obsolete("UploadFileHandler() is obsolete(2024.4.28). Use ServerFileTransfer.UploadFileHandler() instead.", false)]
        public bool UploadFileHandler(object sender, string virtualPath, string localFilePath)
        {
            return ServerFileTransfer.UploadFileHandler(sender, virtualPath, localFilePath);
        }
        #endregion

        [Obsolete("LoadChildrenTestSettings() is obsolete(2024.4.23). Use TestNodeHelper.LoadChildrenTestSettings() instead.", false)]
        protected bool LoadChildrenTestSettings(long parentId, Func<TestNode, bool> testFilter, out List<TestSetting> testSettings)
        {
            return TestNodeHelper.LoadChildrenTestSettings(parentId, testFilter, out testSettings);
        }

        /// <summary>
        /// Returns a default MathConfig when no test is open.
        /// </summary>
        protected MathConfig GetTestMathConfig()
        {
            if (Setting == null)
                return new MathConfig();

            return Setting.GetTestMathConfig();
        }

        [Obsolete("GetTestMathConfig(TestSetting setting) is obsolete(2024.4.25). Use TestSetting.GetTestMathConfig() instead.", false)]
        protected static MathConfig GetTestMathConfig(TestSetting setting)
        {
            MathConfig mathConfig = new MathConfig();
            if (setting != null)
            {
                mathConfig = setting.GetTestMathConfig();
            }

            return mathConfig;
        }

        //--- Protected ---
        protected IChannelController GetChannelController()
        {
            // Exposes the controller only through its interface.
            return channelController;
        }

        /// <summary>
        /// Stopping the timer during OnExecute keeps ticks from stacking up while synchronous
        /// service calls run. The next 100 ms is counted from the end of the work.
        /// </summary>
        private void timerUpdateData_Tick(object sender, EventArgs e)
        {
            updateDataTimer.Stop();
            OnExecute();
            updateDataTimer.Start();
        }

        /// <summary>
        /// The monitor is updated on every tick. While running and no data is ready, progress is
        /// elapsed/30 s × 100; for example, 12 s gives 40. Past 30 s the indicator is hidden,
        /// OnTestStartTimeout fires and the wait is disarmed. While testStartTime is MaxValue the
        /// elapsed span is negative, so the timeout branch is not taken.
        /// </summary>
        protected virtual void OnExecute()
        {
            ErrorCode errorCode = ErrorCode.Success;

            lowSpeedMonitorDataModel.OnExecute(testStatus, timerCount);

            if (TestRunnerStatusHelper.IsTestRunning(testStatus))
            {
                if (!lowSpeedMonitorDataModel.IsDataReady())
                {
                    var busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                    if ((DateTime.Now - testStartTime) > testStartTimeout)
                    {
                        busyIndicator?.HideProgressIndicator();
                        OnTestStartTimeout?.Invoke(this, null);
                        testStartTime = DateTime.MaxValue;
                    }
                    else
                    {
                        int percent = (int)((DateTime.Now - testStartTime).TotalSeconds * 100 / testStartTimeout.TotalSeconds);
                        if (percent >= 0)
                            busyIndicator?.UpdateProgressIndicator(percent);
                    }
                }
                else if (testStartTime != DateTime.MaxValue)
                {
                    testStartTime = DateTime.MaxValue;
                    (Application.Current.MainWindow as IBusyIndicator)?.HideProgressIndicator();
                }
            }

            // Status is polled only on every fifth tick to limit service calls.
            if ((timerCount % 5) == 0)
            {
                if (errorCode == ErrorCode.Success)
                {
                    errorCode = UpdateTestStatus();
                }
            }

            ++timerCount;
        }

        /// <summary>
        /// The new status is stored before any handler runs, so handlers already see it through
        /// TestStatus. Setting the same status again does nothing.
        /// </summary>
        protected virtual void SetStatus(TestRunStatus status)
        {
            TestRunStatus prevStatus = testStatus;
            testStatus = status;
            if (prevStatus != status)
            {
                // Opening a test that is already finished, or offline data, goes from None
                // straight to finished, so the stored results are loaded here.
                if (prevStatus == TestRunStatus.None && TestRunnerStatusHelper.IsTestFinished(status))
                {
                    ErrorCode errorCode = LoadTestResult();
                    if (errorCode != ErrorCode.Success)
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, (int) errorCode);
                    }
                }

                // Entering the running state from created or from pausing refetches the setting,
                // which the server may have updated on start or resume.
                if (TestRunnerStatusHelper.IsTestCreated(prevStatus) && TestRunnerStatusHelper.IsTestRunning(status))
                {
                    UpdateTestSetting();
                }
                
                if (TestRunnerStatusHelper.IsTestPausing(prevStatus) && TestRunnerStatusHelper.IsTestRunning(status))
                {
                    UpdateTestSetting();
                }

                // When a run ends, the setting is refreshed, and display settings are uploaded
                // only if the monitor has data.
                if (TestRunnerStatusHelper.IsTestRunning(prevStatus) && TestRunnerStatusHelper.IsTestFinished(status))
                {
                    UpdateTestSetting();

                    // 试验结束时重新上传试验量程设置
                    if (lowSpeedMonitorDataModel.IsDataReady())
                    {
                        UploadTestDisplaySetting();
                    }
                }

                // A run that fell back to created closes any start progress bar still showing.
                if (TestRunnerStatusHelper.IsTestRunning(prevStatus) && TestRunnerStatusHelper.IsTestCreated(status))
                {
                    var busyIndicator = Application.Current.MainWindow as IBusyIndicator;

                    if (testStartTime != DateTime.MaxValue)
                    {
                        busyIndicator?.HideProgressIndicator();
                        testStartTime = DateTime.MaxValue;
                    }
                }

                // Returning to created after a run or a finished test clears the monitor for the
                // next run.
                if (TestRunnerStatusHelper.IsTestRunning(prevStatus) || TestRunnerStatusHelper.IsTestFinished(prevStatus))
                {
                    if (TestRunnerStatusHelper.IsTestCreated(status))
                        Initialize();
                }

                if (prevStatus != status)
                {
                    OnStatusChanged?.Invoke(this, prevStatus, status);
                }
            }
        }

        /// <summary>
        /// Uses Setting.ID, so it needs an opened test. On failure the current status is kept.
        /// </summary>
        public ErrorCode UpdateTestStatus()
        {
            TestRunStatus status = TestRunStatus.None;
            ErrorCode errorCode = TestServiceExecutor.Execute(client => { errorCode = client.GetTestStatus(Setting.ID, out status); });
            if (errorCode == ErrorCode.Success)
            {
                TestStatus = status;
            }

            return errorCode;
        }

        /// <summary>
        /// Keeps the old setting if the call fails or returns null. TestInfo is announced in either
        /// case.
        /// </summary>
        private void UpdateTestSetting()
        {
            TestSetting setting = null;
            if (TestServiceExecutor.Execute(client => { client.GetOpenedTestSetting(Setting.ID, out setting); }) == ErrorCode.Success)
            {
                if (setting != null)
                {
                    Setting = setting;
                }
            }

            OnPropertyChanged("TestInfo");
        }

        /// <summary>
        /// Decided by the node's IDs alone.
        /// </summary>
        protected bool IsOfflineData()
        {
            return ((Node.ID == offlineDataNodeID) && (Node.ParentID == 0));
        }

        [Obsolete("SaveDisplaySetting() is obsolete(2024.5.7). No need anymore.", false)]
        protected virtual bool SaveDisplaySetting()
        {
            return true;
        }

        /// <summary>
        /// Any trend time mode other than absolute maps to relative.
        /// </summary>
        protected void CopyAppSettingToDisplaySetting(DisplaySetting setting)
        {
            // 时间模式
            setting.timeMode = (ServerDataModel.AppSetting.TrendGraphTimeMode == TrendTimeMode.AbsoluteTime)
                ? (int)TrendTimeMode.AbsoluteTime : (int)TrendTimeMode.RelativeTime;

            // 趋势图横坐标显示模式
            setting.labelMode = ServerDataModel.AppSetting.ChLableMode;
        }

        /// <summary>
        /// Returns an empty list when no test is open or no device list is loaded.
        /// </summary>
        public List<DeviceSetting> MakeTestDeviceList()
        {
            List<DeviceSetting> devSetList = new List<DeviceSetting>();
            if (Setting != null && ServerDataModel.DeviceList != null)
            {
                devSetList = Setting.MakeRelatedDeviceList(ServerDataModel.DeviceList);
            }

            return devSetList;
        }

        protected virtual ErrorCode LoadTestResult()
        {
            return lowSpeedMonitorDataModel.ConstructHistoryDataProvider();
        }

        /// <summary>
        /// Reports FileServiceError when there is no monitor.
        /// </summary>
        protected virtual ErrorCode UploadTestDisplaySetting()
        {
            ErrorCode errorCode = ErrorCode.FileServiceError;

            if (lowSpeedMonitorDataModel != null)
            {
                errorCode = lowSpeedMonitorDataModel.UploadTestDisplaySetting();
            }

            return errorCode;
        }

        /// <summary>
        /// Example: OfflineTestDataPath "C:\data\run.bin" with WorkFolder "C:\data" gives
        /// "C:\data\run.ptf". Online nodes get "".
        /// </summary>
        protected string GetOfflineDataFilePath()
        {
            var offlineDataFilePath = "";
            if (IsOfflineData())
            {
                offlineDataFilePath = WorkFolder + "\\" + Path.GetFileName(Path.ChangeExtension(ServerDataModel.OfflineTestDataPath, "ptf"));
            }

            return offlineDataFilePath;
        }

        /// <summary>
        /// Every 3 s it asks the server whether the file exists. The first check happens 3 s after
        /// the call, and the timer is restarted only while the file is still missing. With timeout
        /// 10, the checks run near 3, 6, 9 and 12 s; still missing at 12 s yields FileTimeout. A
        /// failed existence check is reported at once.
        /// </summary>
        public void DownloadFileAsync(string relativePath, string fileName, int timeout, Action<ErrorCode, string> postAction)
        {
            Timer t = new Timer();
            t.Interval = 3000;
            DateTime startTime = DateTime.Now;
            t.Tick += (sender, args) =>
            {
                t.Stop();

                ErrorCode err = ServerFileTransfer.IsFileExistOnServer(relativePath, fileName, out var exist);

                // The timeout applies only while the file is missing; a file found late is still
                // downloaded.
                if (!exist && (DateTime.Now - startTime).TotalSeconds > timeout)
                {
                    err = ErrorCode.FileTimeout;
                }

                if (err == ErrorCode.Success)
                {
                    if (exist)
                    {
                        ErrorCode errorCode = ErrorCode.Success;


                        // DownloadFileHandler reuses a local file of the same name if present, and
                        // shows its own error dialog on failure.
                        if (DownloadFileHandler(this, Path.Combine(relativePath, fileName), out string path))
                        {
                            postAction?.Invoke(errorCode, path);
                        }
                        else
                        {
                            postAction?.Invoke(ErrorCode.FileDownloadException, "");
                        }
                    }
                    else
                    {
                        t.Start();
                    }
                }
                else
                {
                    postAction?.Invoke(err, "");
                }

            };
            t.Start();
        }

        /// <summary>
        /// 判断量程设置是否无效
        /// </summary>
        public static bool IsDisplaySettingEmpty(DisplaySetting setting)
        {
            // True when no wave in any group is valid, including when there are no groups. The
            // loops stop at the first valid wave.
            bool empty = true;

            for (var gi = 0; gi < setting.groups.Length && empty; gi++)
            {
                GroupSetting group = setting.groups[gi];

                for (var wi = 0; wi < group.waves.Length && empty; wi++)
                {
                    empty = !group.waves[wi].IsValid();
                }
            }

            return empty;
        }

        public bool IsLowSpeedDataEnabled()
        {
            bool enabled = false;

            if (Setting != null)
            {
                // Either valid low-speed channels or valid math channels are enough; with no
                // setting this is false.
                enabled = Setting.IsValidLowSpeedChannelExist() || Setting.IsValidMathChannelExist();
            }

            return enabled;
        }

        /// <summary>
        /// Returns "" when no trigger oscilloscope is assigned. USB addresses are parsed a second
        /// time with the USB parser, and the host comes from that result.
        /// </summary>
        protected string GetTriggerOsciloscopeDeviceHost()
        {
            string devType;
            string host = "";
            int port;
            var ds = GetTriggerOsciloscopeDeviceSetting();
            if (ds != null)
            {
                DeviceHelper.ParseAddress(ds.Address, out devType, out host, out port);
                if (devType == DeviceAddressType.DEV_ADRS_TYPE_USB)
                {
                    DeviceHelper.ParseUsbAddress(ds.Address, out devType, out host, out port, out string deviceSerial);
                }
            }

            return host;
        }

        /// <summary>
        /// Returns the enum default when no trigger oscilloscope is assigned. DeviceType must parse
        /// as an int, since int.Parse throws otherwise.
        /// </summary>
        protected OsciDeviceType GetTriggerOsciloscopeDeviceType()
        {
            DeviceSetting devSettingTrigger = GetTriggerOsciloscopeDeviceSetting();
            var devTypeTrigger = default(OsciDeviceType);
            if (devSettingTrigger != null)
            {
                devTypeTrigger = DeviceHelper.ConvertDevType(int.Parse(devSettingTrigger.DeviceType));
            }

            return devTypeTrigger;
        }

        /// <summary>
        /// Returns the first oscilloscope whose ID is in the test's device list and whose type
        /// counts as a trigger oscilloscope, or null if none matches. Needs a non-null Setting.
        /// </summary>
        protected DeviceSetting GetTriggerOsciloscopeDeviceSetting()
        {
            List<long> devIds = Setting.GetDeviceIdList();
            return ServerDataModel.OsciloscopeDeviceList.Where(d => devIds.Contains(d.ID) && DeviceHelper.IsTriggerOscilloscopeDevice(DeviceHelper.ParseDeviceType(d.DeviceType))).FirstOrDefault();
        }

        /// <summary>
        /// Same search as the trigger lookup above, but matches recorder oscilloscopes.
        /// </summary>
        protected DeviceSetting GetRecorderOsciloscopeDeviceSetting()
        {
            List<long> devIds = Setting.GetDeviceIdList();
            return ServerDataModel.OsciloscopeDeviceList.Where(d => devIds.Contains(d.ID) && DeviceHelper.IsRecorderOscilloscopeDevice(DeviceHelper.ParseDeviceType(d.DeviceType))).FirstOrDefault();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

/*
 * Builds the option lists for selection boxes (system numbers, addresses and two interval scales)
 * and runs a simple test inside a WPF panel with a live monitor and a result picture. Setup must
 * come first: it creates the data model, subscribes to its low-speed monitor events and status
 * changes, and binds the picture panel's file events. Open, Start, Stop and Cancel then act
 * through that model. Each status change switches which sub-panels are visible. Stopping exports
 * the monitor's trend chart as a picture, and uploads it when the server is not accessed locally.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Common;
using MelviRix.WPF.Controls.Monitor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelviRix.Test.Panel
{
    public class ComboBoxDataItem
    {
        /// <summary>
        /// Starts with a "None" entry valued -1, then adds 0 through 60 inclusive, so the list
        /// holds 62 entries.
        /// </summary>
        public static List<NameValueItem> MakeSystemNos()
        {
            List<NameValueItem> items = new List<NameValueItem>();
            items.Add(new NameValueItem("None", -1));
            for (int i = 0; i <= 60; i++)
            {
                items.Add(new NameValueItem(i.ToString(), i));
            }
            return items;
        }

        /// <summary>
        /// Holds values 1 through 30. Labels are padded to two digits, so 7 shows as "07" while its
        /// value stays 7.
        /// </summary>
        public static List<NameValueItem> MakeGPIBAddress()
        {
            List<NameValueItem> items = new List<NameValueItem>();
            for (int i = 1; i <= 30; i++)
            {
                items.Add(new NameValueItem(string.Format("{0:D02}", i), i));
            }
            return items;
        }

        /// <summary>
        /// Values are in milliseconds, as the labels show: "1" with the second unit is 1000 and "2"
        /// with the minute unit is 120000. The list runs in ascending order over 17 entries.
        /// </summary>
        public static List<NameValueItem> MakeIntervals()
        {
            string unit1 = Resource.IDS_MSecond;
            string unit3 = Resource.IDS_Second;
            string unit4 = Resource.IDS_Minute;
            var items = new List<NameValueItem>
            {
                new NameValueItem("1 " + unit1, 1),
                new NameValueItem("5 " + unit1, 5),
                new NameValueItem("10 " + unit1, 10),
                new NameValueItem("50 " + unit1, 50),
                new NameValueItem("100 " + unit1, 100),
                new NameValueItem("200 " + unit1, 200),
                new NameValueItem("500 " + unit1, 500),
                new NameValueItem("1 " + unit3, 1000),
                new NameValueItem("2 " + unit3, 2000),
                new NameValueItem("5 " + unit3, 5000),
                new NameValueItem("10 " + unit3, 10000),
                new NameValueItem("20 " + unit3, 20000),
                new NameValueItem("30 " + unit3, 30000),
                new NameValueItem("1 " + unit4, 60000),
                new NameValueItem("2 " + unit4, 120000),
                new NameValueItem("5 " + unit4, 300000),
                new NameValueItem("10 "+ unit4, 600000),
            };
            return items;
        }

        /// <summary>
        /// Values are one unit finer than in MakeIntervals: "1" with the millisecond unit is 1000
        /// and "1" with the second unit is 1000000. Ten minutes is therefore 600000000, which still
        /// fits in an int.
        /// </summary>
        public static List<NameValueItem> MakeFastIntervals()
        {
            string unit1 = Resource.IDS_USecond;
            string unit2 = Resource.IDS_MSecond;
            string unit3 = Resource.IDS_Second;
            string unit4 = Resource.IDS_Minute;
            var items = new List<NameValueItem>
            {
                new NameValueItem("100 " + unit1, 100),
                new NameValueItem("500 " + unit1, 500),
                new NameValueItem("1 " + unit2, 1000),
                new NameValueItem("5 " + unit2, 5000),
                new NameValueItem("10 " + unit2, 10000),
                new NameValueItem("50 " + unit2, 50000),
                new NameValueItem("100 " + unit2, 100000),
                new NameValueItem("200 " + unit2, 200000),
                new NameValueItem("500 " + unit2, 500000),
                new NameValueItem("1 " + unit3, 1000000),
                new NameValueItem("2 " + unit3, 2000000),
                new NameValueItem("5 " + unit3, 5000000),
                new NameValueItem("10 " + unit3, 10000000),
                new NameValueItem("20 " + unit3, 20000000),
                new NameValueItem("30 " + unit3, 30000000),
                new NameValueItem("1 " + unit4, 60000000),
                new NameValueItem("2 " + unit4, 120000000),
                new NameValueItem("5 " + unit4, 300000000),
                new NameValueItem("10 "+ unit4, 600000000),
            };
            return items;
        }
    }

    /// <summary>
    /// WorkPanelSimpleTestRunner.xaml 的互動邏輯
    /// </summary>
    public partial class WorkPanelSimpleTestRunner : CommonTestRunnerPanelBase, ITestRunner
    {
        /// <summary>
        /// Stays null until Setup runs, and almost every member below dereferences it, so Setup
        /// must be called before Open, Start or any other call.
        /// </summary>
        private WorkPanelSimpleTestRunnerDataModel dataModel = null;
        private PanelEventHandler panelEvent = null;
        /// <summary>
        /// Read only inside the auto-stop callback set in Start, where it decides whether
        /// AutoStartNext is raised after the automatic stop.
        /// </summary>
        private bool autoStartNextTest = false;

        /// <summary>
        /// The picture panel's error event is bound here at construction, but its configuration
        /// waits for UserControl_Loaded.
        /// </summary>
        public WorkPanelSimpleTestRunner() : base(false)
        {
            InitializeComponent();
            this.panelEvent = null;
            this.StatusChanged = null;
            this.AutoStartNext = null;
            BindPicturePanelErrorEvent(this.picPanel);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            InitPicturePanelConfig(this.picPanel);
        }

        /// <summary>
        /// Raised by the low-speed monitor model. The busy indicator is hidden only when the main
        /// window implements IBusyIndicator. SetMode gets true while the test is not yet finished,
        /// so a finished test opens the monitor in the other mode.
        /// </summary>
        private void OnDataProviderReady(object sender, EventArgs e)
        {
            var busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.HideBusyIndicator();
            }

            //分布图的对象有可能和低速寄录仪的对象不一样,此处只取低速记录仪的对象
            DisplaySetting monitorSetting = this.dataModel.GetDisplaySetting();
            IDataProvider dataProvider = this.dataModel.GetDataProvider();
            this.monitorPanel.SetMode(!TestRunnerStatusHelper.IsTestFinished(this.dataModel.TestStatus));
            this.monitorPanel.Setup(dataProvider, monitorSetting, null, 1, -10);
        }

        private void OnDataUpdated(object sender, EventArgs e)
        {
            this.monitorPanel.UpdateData();
        }

        /// <summary>
        /// Each DeviceCommStatus is cast to the monitor's DeviceStatus in the same order, so the
        /// monitor receives one entry per device reported by the model.
        /// </summary>
        private void OnDeviceStatusChanged(object sender, EventArgs e)
        {
            List<DeviceCommStatus> items = this.dataModel.GetDeviceStatus();
            List<WPF.Controls.Monitor.DeviceStatus> status = new List<WPF.Controls.Monitor.DeviceStatus>();
            foreach (var item in items)
            {
                status.Add((WPF.Controls.Monitor.DeviceStatus)item);
            }
            this.monitorPanel.UpdateDeviceStatus(status);
        }

        /// <summary>
        /// The alarm acknowledge control is enabled exactly while the model's AlarmShowHold is set.
        /// </summary>
        private void OnAlarmStatusChanged(object sender, EventArgs e)
        {
            this.monitorPanel.SetAlarmAckEnable(this.dataModel.AlarmShowHold);
        }

        /// <summary>
        /// Three cases. A created test shows only the start panel, and the work panel is collapsed
        /// so it takes no layout space. A finished test first reloads the result pictures, then
        /// shows the work and result panels. Any other status shows the work and run panels. Hidden
        /// panels keep their layout space, unlike collapsed ones.
        /// </summary>
        private void UpdateTestStatus(TestRunStatus status)
        {
            if (TestRunnerStatusHelper.IsTestCreated(status))
            {
                this.startPanel.Visibility = Visibility.Visible;
                this.workPanel.Visibility = Visibility.Collapsed;
                this.runPanel.Visibility = Visibility.Hidden;
                this.resultPanel.Visibility = Visibility.Hidden;
            }
            else if (TestRunnerStatusHelper.IsTestFinished(status))
            {
                UpdateResultPictures();

                this.startPanel.Visibility = Visibility.Hidden;
                this.workPanel.Visibility = Visibility.Visible;
                this.runPanel.Visibility = Visibility.Hidden;
                this.resultPanel.Visibility = Visibility.Visible;
            }
            else
            {
                this.startPanel.Visibility = Visibility.Hidden;
                this.workPanel.Visibility = Visibility.Visible;
                this.runPanel.Visibility = Visibility.Visible;
                this.resultPanel.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// When DeviceType is not a number, TryParse leaves devType at 0, so type 0 is passed to
        /// GetDeviceTypeName. Every device starts as DeviceStatus_None until OnDeviceStatusChanged
        /// reports real states.
        /// </summary>
        private void SetupDeviceStatusList()
        {
            List<DeviceSetting> items = this.dataModel.GetDeviceInfo();
            List<DeviceInfo> devices = new List<DeviceInfo>();
            foreach (var item in items)
            {
                int devType = 0;
                int.TryParse(item.DeviceType, out devType);
                string devTypeName = DeviceHelper.GetDeviceTypeName(devType, item.Address);
                devices.Add(new DeviceInfo
                {
                    Name = item.Name,
                    DevType = devTypeName,
                    Address = item.Address,
                    Status = WPF.Controls.Monitor.DeviceStatus.DeviceStatus_None
                });
            }
            this.monitorPanel.SetupDeviceStatus(devices);
        }

        /// <summary>
        /// Opens one entry that pairs the trend data file with its picture. The last argument is
        /// true when the server is not accessed locally.
        /// </summary>
        private void UpdateResultPictures()
        {
            List<PictureInfo> pictures = new List<PictureInfo>();
            var item = new PictureInfo
            {
                dataPath = this.dataModel.Setting.MakeTrendDataFilePath(),
                picPath = this.dataModel.Setting.MakeTrendPicFilePath(),
            };
            pictures.Add(item);
            this.picPanel.Open(pictures, this.dataModel.ServerDataModel.SystemSetting.DataFolder, !this.dataModel.ServerDataModel.IsLocalAccess);
        }
        /// <summary>
        /// For local access the picture is written straight to DataFolder plus the relative picture
        /// path. Otherwise only the file name is kept and the picture is written into the work data
        /// folder, then uploaded to the relative path. Returns false if either the export or the
        /// upload fails.
        /// </summary>
        private bool AcquireResultPictures()
        {
            string picFullName = "";
            if (this.dataModel.ServerDataModel.IsLocalAccess) // 本地模式
            {
                picFullName = this.dataModel.ServerDataModel.SystemSetting.DataFolder + this.dataModel.Setting.MakeTrendPicFilePath();
            }
            else // 服務器上
            {
                // 因爲是獲取並保存, 所以先存到本地
                picFullName = this.dataModel.ServerDataModel.GetWorkDataFolder() + Path.GetFileName(this.dataModel.Setting.MakeTrendPicFilePath());
            }
            bool exported = this.monitorPanel.ExportBmp(picFullName);
            if (exported && (!this.dataModel.ServerDataModel.IsLocalAccess))
            {
                // 上傳到服務器
                var remoteFile = this.dataModel.Setting.MakeTrendPicFilePath();
                exported = ServerFileTransfer.UploadFileHandler(this, remoteFile, picFullName);
            }
            return exported;
        }

        /// <summary>
        /// The search starts at obj's parent, so obj itself is never returned. It climbs until it
        /// finds the first ancestor of type T, and returns null once it reaches the root.
        /// </summary>
        public T GetParentObject<T>(DependencyObject obj) where T : FrameworkElement
        {
            DependencyObject parent = VisualTreeHelper.GetParent(obj);

            while (parent != null)
            {
                if (parent is T)
                {
                    return (T)parent;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// The device list is built after OpenTest, and DataContext is assigned last, so bindings
        /// see the opened model.
        /// </summary>
        public override void Open()
        {
            dataModel.OpenTest();
            SetupDeviceStatusList();
            this.DataContext = this.dataModel;
        }

        /// <summary>
        /// The picture panel is closed before the model closes the test.
        /// </summary>
        public override void Close()
        {
            this.picPanel.Close();
            dataModel.CloseTest();
        }

        public override void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            dataModel = new WorkPanelSimpleTestRunnerDataModel(serverDataModel, node, mode);
            SetupDataModel(dataModel);
            LowSpeedMonitor.LowSpeedMonitorDataModel model = this.dataModel.GetLowSpeedMonitorDataModel();
            model.OnDataProviderReady += OnDataProviderReady;
            model.OnDataUpdated += OnDataUpdated;
            model.OnDeviceStatusChanged += OnDeviceStatusChanged;
            model.OnAlarmStatusChanged += OnAlarmStatusChanged;

            // Every status change lays the panels out again, then raises StatusChanged with null
            // event arguments, if anyone subscribed.
            this.dataModel.OnStatusChanged += (p, o, n) =>
            {
                this.UpdateTestStatus(this.dataModel.TestStatus);
                if (StatusChanged != null)
                {
                    StatusChanged.Invoke(this, null);
                }
            };

            BindPicturePanelFileOperateEvents(this.picPanel);

            this.panelEvent = panelEvent;
        }

        /// <summary>
        /// An exact, case-sensitive comparison: only "SimpleTestSetting" is accepted.
        /// </summary>
        public override bool IsSupportedSubType(string subType)
        {
            return (subType == "SimpleTestSetting");
        }

        public override bool CanClose()
        {
            return true;
        }

        /// <summary>
        /// ret starts as SUCCESS, so the inner block always runs. The auto-stop callback is set
        /// only if AutoStartNext has subscribers at the time Start is called. When fired, the
        /// callback runs Stop, which captures the picture, and may then raise AutoStartNext.
        /// </summary>
        public ErrorCode Start()
        {
            ErrorCode ret = ErrorCode.SUCCESS;
            if (ret == ErrorCode.SUCCESS)
            {
                if (AutoStartNext != null)
                {
                    dataModel.OnTestAutoStopEvent = (s, e) => {
                        this.Stop();
                        if (autoStartNextTest)
                        {
                            AutoStartNext.Invoke(this, null);
                        }
                    };
                }
                else
                {
                    dataModel.OnTestAutoStopEvent = null;
                }
                // With an empty group channel the test is not started and
                // CONFIGURATION_INPUT_NOT_CHECKED is returned. The auto-stop callback has already
                // been assigned by then.
                if (!this.IsEmptyGroupChannel())
                {
                    ret = dataModel.StartTest();
                }
                else
                {
                    ret = ErrorCode.CONFIGURATION_INPUT_NOT_CHECKED;
                }
            }
            return ret;
        }

        /// <summary>
        /// The picture is exported whatever StopTest returns. The returned code comes only from
        /// StopTest, and the export result is discarded.
        /// </summary>
        public ErrorCode Stop()
        {
            ErrorCode ret = this.dataModel.StopTest();
            this.AcquireResultPictures();
            return ret;
        }

        /// <summary>
        /// A running test is cancelled. Any other test is reset, and the model's ResetTest
        /// refreshes the status when it succeeds.
        /// </summary>
        public ErrorCode Cancel()
        {
            ErrorCode ret = ErrorCode.SUCCESS;
            if (this.dataModel.IsTestRunning())
            {
                ret = dataModel.CancelTest();
            }
            else
            {
                ret = dataModel.ResetTest();
            }
            return ret;
        }

        public void ExportBinary(string path)
        {
            if (!this.dataModel.ExportBinaryFiles(path))
            {
                // The error dialog is owned by the main window and shows the numeric
                // EXPORT_DATA_FILE_FAILED code.
                MessageDialog.ShowError(Application.Current.MainWindow, (int)ErrorCode.EXPORT_DATA_FILE_FAILED);
            }
        }

        public void ExportCSV(CSVExportSetting csvSetting)
        {
            
        }

        public void MakeStatistic()
        {
           
        }

        public void ExportImage(string path = "")
        {
           
        }

        public void MakeReportData(JToken obj, SystemData sysData)
        {
            
        }

        /// <summary>
        /// Builds the path from the global SystemSetting.Setting.DataFolder and the setting's
        /// relative path, not from the server model's folder.
        /// </summary>
        public override string GetDataFolder()
        {
            return SystemSetting.Setting.DataFolder + this.dataModel.Setting.MakeRelativeFilePath();
        }

        /// <summary>
        /// Along with the other Can methods, only binary export and report generation are offered;
        /// statistics, CSV export and range math report false.
        /// </summary>
        public bool CanMakeStatistic()
        {
            return false;
        }

        public bool CanExportCSV()
        {
            return false;
        }

        public bool CanExportBinary()
        {
            return true;
        }

        public bool CanMakeRangeMath()
        {
            return false;
        }

        public bool CanMakeReport()
        {
            return true;
        }
    }

    public class WorkPanelSimpleTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        /// <summary>
        /// Assigned by WorkPanelSimpleTestRunner.Start; null when the runner had no AutoStartNext
        /// subscribers at that time.
        /// </summary>
        public EventHandler OnTestAutoStopEvent = null;
        public TestSetting TSSetting { get; set; }
        /// <summary>
        /// The getter prefers TSSetting and otherwise casts Node, which yields null if Node is not
        /// a TestSetting. The setter ignores null, so once TSSetting is set it cannot be cleared
        /// through this property. Each accepted value raises a change notice for "TestInfo".
        /// </summary>
        public override TestSetting Setting
        {
            get
            {
                if (TSSetting != null)
                {
                    return TSSetting;
                }
                return this.Node as TestSetting;
            }
            protected set
            {
                if (value != null)
                {
                    TSSetting = value;
                    OnPropertyChanged("TestInfo");
                }
            }
        }

        public WorkPanelSimpleTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode) : base(serverDataModel, node, mode)
        {
            // Starting with null makes Setting resolve from Node until a value is set.
            TSSetting = null;
        }

        public override ErrorCode StartTest()
        {
            return base.StartTest();
        }

        public override ErrorCode StopTest()
        {
            return base.StopTest();
        }

        public override ErrorCode CancelTest()
        {
            return base.CancelTest();
        }

        /// <summary>
        /// Reports success without loading anything, so opening a finished test has no result data
        /// to read in.
        /// </summary>
        protected override ErrorCode LoadTestResult()
        {
            return ErrorCode.SUCCESS;
        }

        public override void ExecStatistic()
        {
            
        }

        public override void GenerateReport(SystemData sysData, JToken obj)
        {
            
        }

        /// <summary>
        /// Reports success without storing anything.
        /// </summary>
        public override bool StoreTestSetting()
        {
            return true;
        }

        public override ErrorCode ResetTest()
        {
            // The status is refreshed only when the base reset succeeds; on failure the error code
            // is returned and the status stays as it was.
            ErrorCode ret = base.ResetTest();
            if (ret == ErrorCode.SUCCESS)
            {
                UpdateTestStatus();
            }
            return ret;
        }
    }
}

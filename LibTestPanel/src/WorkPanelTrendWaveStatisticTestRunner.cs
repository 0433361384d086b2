/*
 * Runs a trend-and-wave statistic test inside a WPF work panel. Setup builds the data model and
 * subscribes to its monitor, status, script and message events, and Open then loads the test, the
 * device list, the compiled script and the two grids' sources. Start copies parameter values into
 * each metric's formula, saves silently and starts the test. Stop writes grid results back, saves,
 * stops the test and exports the trend and wave pictures. A measure request waits on a timer whose
 * interval comes from the test configuration, then computes metrics for the selected rows, and the
 * formula handlers edit, copy and re-evaluate each row's pass/fail check.
 */
namespace MelviRix.Test.Panel
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.CodeDom.Compiler;
    using System.Configuration;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Controls;
    using System.Threading;
    using System.Windows.Markup;
    using System.Windows.Input;
    using Newtonsoft.Json.Linq;
    using Timer = System.Windows.Forms.Timer;
    using MelviRix.Message;
    using MelviRix.Test.Base;
    using MelviRix.Monitor;
    using MelviRix.Data.Core;
    using MelviRix.Test.Logic;
    using MelviRix.WPF.Controls.Monitor;
    using MelviRix.TestServer;
    using MelviRix.Test.Script;
    using MelviRix.Log;
    using MelviRix.Test.Panel.Common;

    public partial class WorkPanelTrendWaveStatisticTestRunner : CommonTestRunnerPanelBase, ITestRunner
    {
        /// <summary>
        /// Created in Setup; nearly every other member dereferences it, so Setup must run before
        /// Open, Start, Stop or any event handler.
        /// </summary>
        WorkPanelTrendWaveStatisticTestRunnerDataModel dataModel;
        /// <summary>
        /// Wraps wavePanel from construction on, but has no data until Setup attaches the
        /// trigger-wave data model to it.
        /// </summary>
        TriggerWaveMonitorControllerOutOfDate triggerWaveMonitorController;
        
        PanelEventHandler panelEvent;

        /// <summary>
        /// Delay before metrics are calculated, read from the test configuration in SetupScript and
        /// used directly as the timer interval, so it is in milliseconds; it stays 0 if no
        /// configuration entry was found, and the WinForms Timer rejects an interval below 1.
        /// </summary>
        int triggerWaitTime;
        /// <summary>
        /// A WinForms timer raises Tick on the thread that created it, here the UI thread, so the
        /// tick handler can touch WPF controls directly.
        /// </summary>
        Timer triggerWaitTimer;

        /// <summary>
        /// Read from the test configuration; consulted only in the auto-stop callback that Start
        /// installs when an AutoStartNext handler exists.
        /// </summary>
        bool autoStartNextTest;
        /// <summary>
        /// Holds the most recent script message dialog so Stop and Cancel can hide it; stays null
        /// until a script message asks to be shown.
        /// </summary>
        ScriptMessageDialog messageDialog;

        public WorkPanelTrendWaveStatisticTestRunner()
            : base(false)
        {
            InitializeComponent();
            panelEvent = null;

            this.StatusChanged = null;
            this.AutoStartNext = null;
            // One timer is reused for every measure request; btnMeasure_Click sets its interval
            // and starts it, and the tick handler stops it.
            triggerWaitTimer = new Timer();
            triggerWaitTimer.Tick += new EventHandler(this.triggerWaitTimer_Tick);

            // Both picture panels (trend and wave) share the same error handling.
            BindPicturePanelErrorEvent(new List<WPicturePanel> { picPanel, picWavePanel });

            triggerWaveMonitorController = new TriggerWaveMonitorControllerOutOfDate(wavePanel);
        }

        /// <summary>
        /// Picture panel configuration is applied on Loaded, once the control is part of the visual
        /// tree, rather than in the constructor.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            InitPicturePanelConfig(new List<WPicturePanel> { picPanel, picWavePanel });
        }

        /// <summary>
        /// Raised by the low-speed monitor model when its data provider is available: hides the
        /// main window's busy indicator if it has one, then configures the trend monitor and the
        /// output-channel view from the model's settings.
        /// </summary>
        void OnDataProviderReady(object sender, EventArgs e)
        {
            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.HideProgressIndicator();
            }

            DisplaySetting displaySetting = this.dataModel.GetDisplaySetting();

            IDataProvider dataProvider = this.dataModel.GetDataProvider();
            // Live mode is requested while the test is not finished; a finished test shows its
            // recorded data.
            this.monitorPanel.SetMode(!TestRunnerStatusHelper.IsTestFinished(this.dataModel.TestStatus));

            GroupMonitorViewSetting viewSetting = WTrendPanelEx.TrendMonitorViewSetting;
            // The shared trend view setting is forced to a digital real-time display before being
            // passed to the monitor panel.
            viewSetting.realtimeMonitorType = GroupMonitorType.Digit;
            this.monitorPanel.Setup(dataProvider, displaySetting, viewSetting, 1, -10);

            DisplaySetting displayOutput;
            // The return value decides whether the output-channel section is shown; displayOutput
            // carries its layout either way.
            bool showOutput = this.dataModel.ConstructCtrlChannelDisplaySetting(out displayOutput);

            List<string> nameList;
            List<string> addressList;
            List<NameValueTable> nameValueTables;

            // Name, address and name-value tables from the test configuration are passed unchanged
            // to the output setup.
            TestConfigFile.GetDataTransTables(out nameList, out addressList, out nameValueTables);
            this.monitorPanel.SetupOutput(dataProvider, displayOutput, dataModel.VirtualDev, nameList, addressList, nameValueTables, showOutput, this.dataModel.IsTestRunning());
        }

        void OnDataUpdated(object sender, EventArgs e)
        {
            this.monitorPanel.UpdateData();
        }

        /// <summary>
        /// Converts each device status from the data model into the monitor control's status type
        /// by explicit cast, keeping the list order, and replaces the panel's status display.
        /// </summary>
        void OnDeviceStatusChanged(object sender, EventArgs e)
        {
            var statusList = dataModel.GetDeviceStatus();
            List<WPF.Controls.Monitor.DeviceStatus> list = new List<WPF.Controls.Monitor.DeviceStatus>();
            foreach (var item in statusList)
            {
                list.Add((WPF.Controls.Monitor.DeviceStatus)item);
            }

            this.monitorPanel.UpdateDeviceStatus(list);
        }

        void OnAlarmStatusChanged(object sender, EventArgs e)
        {
            // The alarm acknowledge control is enabled exactly while the data model reports an
            // alarm being held.
            this.monitorPanel.SetAlarmAckEnable(dataModel.AlarmShowHold);
        }

        /// <summary>
        /// Saves edited settings on request; any non-OK code is shown with this panel's name.
        /// </summary>
        void OnSave(object sender, RoutedEventArgs e)
        {
            ErrorCode err = TryUpdateSetting();
            if (err != ErrorCode.OK)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, (int)err, this.Name);
            }
        }

        /// <summary>
        /// Hidden developer shortcut: double-clicking while both left Ctrl and left Shift are held
        /// opens the script debug solution together with this test's script in the bundled
        /// SharpDevelop, all resolved relative to the executable's folder.
        /// </summary>
        private void msgPanel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))
            {
                string majorType;
                string minorType;
                dataModel.Setting.GetTestTypeInfo(out majorType, out minorType);

                var testObj = TestConfigFile.GetTest(majorType, minorType);

                if (testObj != null)
                {
                    string currPath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    string scriptPath = testObj["初始数据"]["脚本路径"].Value<string>();

                    string sharpDevelopPath = "SharpDevelop\\bin\\SharpDevelop.exe";
                    string codeSolutionPath = "Script\\ScriptDebug\\ScriptDebug.sln";

                    string scriptFile = System.IO.Path.Combine(currPath, scriptPath);
                    string sharpFile = System.IO.Path.Combine(currPath, sharpDevelopPath);
                    string solutionFile = System.IO.Path.Combine(currPath, codeSolutionPath);

                    try
                    {
                        // Nothing is launched, and nothing is reported, unless the editor, the
                        // script and the solution files all exist.
                        if (File.Exists(sharpFile) && File.Exists(scriptFile) && File.Exists(solutionFile))
                        {
                            Process.Start(sharpFile, string.Format("/nologo \"{0}\" \"{1}\"", solutionFile, scriptFile));
                        }
                    }
                    catch (Exception exp)
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, string.Format("启动代码编辑器失败，错误：{0}",exp.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Switches visible panels, buttons and grid columns for three states: created shows only
        /// the start panel, finished shows results with a read-only grid, and anything else is
        /// treated as running; column indices refer to positions in dataGrid's column collection,
        /// so reordering the columns in markup changes which ones these lines affect.
        /// </summary>
        private void UpdateTestStatus(TestRunStatus status)
        {
            if (TestRunnerStatusHelper.IsTestCreated(status))
            {
                this.startPanel.Visibility = Visibility.Visible;
                this.workPanel.Visibility = Visibility.Collapsed;
                this.runPanel.Visibility = Visibility.Hidden;
                this.resultPanel.Visibility = Visibility.Hidden;
                this.dataGrid.Visibility = Visibility.Hidden;
                this.btnSave.Visibility = Visibility.Collapsed;

                this.btnGetValue.Visibility = Visibility.Collapsed;
                this.btnTriggerDevice.Visibility = Visibility.Collapsed;
                this.tbWarning.Visibility = Visibility.Collapsed;
                this.dataGrid.IsReadOnly = false;
            }
            else if (TestRunnerStatusHelper.IsTestFinished(status))
            {
                // Result pictures are reloaded before the finished layout is shown so the panels
                // display the saved trend and wave images.
                UpdateResultPictures();
                this.startPanel.Visibility = Visibility.Hidden;
                this.workPanel.Visibility = Visibility.Visible;
                this.runPanel.Visibility = Visibility.Hidden;
                this.resultPanel.Visibility = Visibility.Visible;
                this.dataGrid.Visibility = Visibility.Visible;
                this.btnSave.Visibility = Visibility.Visible;

                this.btnGetValue.Visibility = Visibility.Collapsed;
                this.btnTriggerDevice.Visibility = Visibility.Collapsed;
                this.tbWarning.Visibility = Visibility.Collapsed;
                this.dataGrid.Columns[2].Visibility = Visibility.Collapsed;
                // Assumes TWSetting is a TrendStatisticTestSetting; column 5 appears in the
                // finished view only when the setting has formulas.
                this.dataGrid.Columns[5].Visibility = (this.dataModel.TWSetting as TrendStatisticTestSetting).HasFormula ? Visibility.Visible : Visibility.Collapsed;
                this.dataGrid.Columns[6].Visibility = Visibility.Visible;
                this.dataGrid.IsReadOnly = true;
            }
            else
            {
                this.startPanel.Visibility = Visibility.Hidden;
                this.workPanel.Visibility = Visibility.Visible;
                this.runPanel.Visibility = Visibility.Visible;
                this.resultPanel.Visibility = Visibility.Hidden;
                this.dataGrid.Visibility = Visibility.Visible;

                this.btnSave.Visibility = Visibility.Collapsed;
                this.btnGetValue.Visibility = Visibility.Visible;
                // The manual trigger button is hidden when a chaining handler (AutoStartNext) is
                // attached.
                this.btnTriggerDevice.Visibility = (this.AutoStartNext != null) ? Visibility.Collapsed : Visibility.Visible;
                tbWarning.Visibility = Visibility.Collapsed;

                this.dataGrid.Columns[2].Visibility = Visibility.Collapsed;
                this.dataGrid.Columns[5].Visibility = Visibility.Collapsed;
                // While running, column 6 is shown only when there are no formulas, the opposite
                // of the finished view's column 5 rule.
                this.dataGrid.Columns[6].Visibility = (this.dataModel.TWSetting as TrendStatisticTestSetting).HasFormula ? Visibility.Collapsed : Visibility.Visible;
                this.dataGrid.IsReadOnly = false;
            }
            this.dataGrid.IsEnabled = true;
        }

        /// <summary>
        /// Builds the monitor's device list from the test's device settings; every device starts as
        /// Uncontacted until OnDeviceStatusChanged reports real states.
        /// </summary>
        private void SetupDeviceStatusList()
        {
            List<DeviceSetting> devList = dataModel.GetDeviceInfo();

            List<DeviceInfo> deviceInfoList = new List<DeviceInfo>();
            foreach (var dev in devList)
            {
                int name = 0;
                // A DeviceType that is not an integer leaves name at 0, because TryParse writes 0
                // on failure.
                int.TryParse(dev.DeviceType, out name);
                string sDevName = DeviceHelper.GetDeviceTypeName(name, dev.Address);

                deviceInfoList.Add(new DeviceInfo { Name = dev.Name, DevType = sDevName, Address = dev.Address, Status = WPF.Controls.Monitor.DeviceStatus.Uncontacted });
            }

            monitorPanel.SetupDeviceStatus(deviceInfoList);
        }

        /// <summary>
        /// Pushes the setting to the server silently, but only after the data model stores it
        /// locally; if storing returns false, no server call is made and the result is still OK.
        /// </summary>
        private ErrorCode TryUpdateSetting()
        {
            ErrorCode result = ErrorCode.OK;
            if (dataModel.StoreTestSetting())
            {
                result = TestServiceExecutor.Execute(
                    client =>
                    {
                        client.UpdateTestSilently(dataModel.TWSetting.GetCompleteSetting());
                    });
            }

            return result;
        }

        /// <summary>
        /// Opens the saved trend picture and the first trigger-wave picture (index 0) from the data
        /// folder; the last argument is true when the server is not accessed locally.
        /// </summary>
        private void UpdateResultPictures()
        {
            string dataFileRelativePath = dataModel.Setting.MakeTrendDataFilePath();
            string picFileRelativePath = dataModel.Setting.MakeTrendPicFilePath();

            List<PictureInfo> pictureInfo = new List<PictureInfo>();
            pictureInfo.Add(new PictureInfo() { dataPath = dataFileRelativePath, picPath = picFileRelativePath });

            picPanel.Open(pictureInfo, dataModel.ServerDataModel.SystemSetting.DataFolder, !this.dataModel.ServerDataModel.IsLocalAccess);


            List<PictureInfo> pictureInfoWave = new List<PictureInfo>();
            int triggerWaveIdx = 0;
            dataFileRelativePath = dataModel.Setting.MakeWaveDataFilePath(triggerWaveIdx);
            picFileRelativePath = dataModel.Setting.MakeWavePicFilePath(triggerWaveIdx);
            pictureInfoWave.Add(new PictureInfo() { dataPath = dataFileRelativePath, picPath = picFileRelativePath });
            picWavePanel.Open(pictureInfoWave, dataModel.ServerDataModel.SystemSetting.DataFolder, !this.dataModel.ServerDataModel.IsLocalAccess);
        }

        /// <summary>
        /// Exports the trend monitor and trigger-wave images for the result; the local branch
        /// writes straight into the data folder, while the remote branch exports each image into
        /// the work folder and uploads it, stopping at the first step that fails.
        /// </summary>
        private bool AcquireResultPictures()
        {
            bool result = false;
            if (this.dataModel.ServerDataModel.IsLocalAccess)
            {
                // The full path is built by plain string concatenation of the data folder and the
                // relative path, with no Path.Combine.
                string picFullPath = this.dataModel.ServerDataModel.SystemSetting.DataFolder + this.dataModel.Setting.MakeTrendPicFilePath();

                result = monitorPanel.ExportBmp(picFullPath);
                if (result)
                {
                    // Locally, the wave export runs only after the trend export succeeds, and its
                    // outcome does not change the returned result.
                    picFullPath = this.dataModel.ServerDataModel.SystemSetting.DataFolder + this.dataModel.Setting.MakeWavePicFilePath(0);
                    triggerWaveMonitorController.ExportBmp(picFullPath);
                }
            }
            else
            {
                string picFileRelativePath = this.dataModel.Setting.MakeTrendPicFilePath();
                string tempPicPath = this.dataModel.ServerDataModel.GetWorkDataFolder() + System.IO.Path.GetFileName(picFileRelativePath);

                result = monitorPanel.ExportBmp(tempPicPath);
                if (result)
                {
                    // The upload target is the relative path on the server, and the source is the
                    // temporary copy just exported.
                    result = ServerFileTransfer.UploadFileHandler(this, picFileRelativePath, tempPicPath);
                }


                if (result)
                {
                    picFileRelativePath = this.dataModel.Setting.MakeWavePicFilePath(0);
                    tempPicPath = this.dataModel.ServerDataModel.GetWorkDataFolder() + System.IO.Path.GetFileName(picFileRelativePath);
                    result = triggerWaveMonitorController.ExportBmp(tempPicPath);
                }

                if (result)
                {

                    result = ServerFileTransfer.UploadFileHandler(this, picFileRelativePath, tempPicPath);
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the complete setting to the test service; silient selects UpdateTestSilently
        /// instead of UpdateTest, and the service call's error code is returned.
        /// </summary>
        private ErrorCode SaveContent(bool silient = false)
        {
            return TestServiceExecutor.Execute(
                                client =>
                                {
                                    if (!silient)
                                    {
                                        client.UpdateTest(this.dataModel.TWSetting.GetCompleteSetting());
                                    }
                                    else
                                    {
                                        client.UpdateTestSilently(this.dataModel.TWSetting.GetCompleteSetting());
                                    }
                                });
        }

        /// <summary>
        /// Walks up the visual tree starting at obj's parent, not obj itself, and returns the
        /// nearest ancestor of type T, or null at the root; the formula handlers use it to find the
        /// DataGridRow that holds a clicked control.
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
        /// Looks up this test type's configuration entry and loads from it the description text,
        /// the compiled script, the trigger wait time and the auto-next flag; if no entry is found,
        /// none of these change.
        /// </summary>
        private void SetupScript()
        {
            string major, minor;
            dataModel.Setting.GetTestTypeInfo(out major, out minor);
            JToken testToken = TestConfigFile.GetTest(major, minor);

            if (testToken != null)
            {
                string desc = testToken["初始数据"]["提示信息"].Value<string>();
                this.msgPanel.TestDescription = desc;

                string path = testToken["初始数据"]["脚本路径"].Value<string>();
                dataModel.TestScript = LoadTestScript(path, testToken);

                triggerWaitTime = testToken["初始数据"]["触发等待时间"].Value<int>();
                autoStartNextTest = testToken["初始数据"]["继续下个试验"].Value<bool>();
            }
        }

        /// <summary>
        /// Compiles the test script at relativePath, resolved against the executable's folder,
        /// together with a TestSystem.cs in the same folder, and builds an ITestScript from the
        /// assembly and the configuration token.
        /// </summary>
        private ITestScript LoadTestScript(string relativePath, JToken test)
        {
            ITestScript script = null;

            string code = "";
            string userCode = "";

            string currPath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string filePath = System.IO.Path.Combine(currPath, relativePath);

            string userPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), "TestSystem.cs");

            try
            {
                if (File.Exists(filePath))
                {
                    code = File.ReadAllText(filePath);
                }

                // A missing TestSystem.cs leaves userCode empty and compilation still proceeds
                // with the main script alone.
                if (File.Exists(userPath))
                {
                    userCode = File.ReadAllText(userPath);
                }

                // A missing or empty main script file yields a null script without attempting
                // compilation.
                if (code.Length > 0)
                {
                    Assembly asm = RunScriptTool.CompileCode(new string[] { code, userCode });
                    if (asm != null)
                    {
                        script = TestScriptRunner.MakeScript(asm, test);
                    }
                }
            }
            catch (Exception e)
            {
                script = null;
                LogWriter.Instance.WriteToLog(e);
            }

            return script;
        }

#region IWorkPanelContent 成员

        /// <summary>
        /// Order matters: the test is opened and the data model set up with its devices before the
        /// device list and script are built, and the grids and DataContext are bound last so they
        /// see the loaded setting.
        /// </summary>
        public override void Open()
        {
            dataModel.OpenTest();
            dataModel.Setup(dataModel.Setting, dataModel.TWSetting.Device);
            SetupDeviceStatusList();
            SetupScript();

            paramGrid.ItemsSource = (dataModel.TWSetting as TrendStatisticTestSetting).paramSource;
            dataGrid.ItemsSource = (dataModel.TWSetting as TrendStatisticTestSetting).dataSource;

            this.DataContext = dataModel;
        }

        /// <summary>
        /// Picture panels are closed before the data model closes the test.
        /// </summary>
        public override void Close()
        {
            this.picPanel.Close();
            this.picWavePanel.Close();

            dataModel.CloseTest();
        }

        /// <summary>
        /// Creates a fresh data model for the node and wires its events to this panel; the grid
        /// stays unbound until Open assigns its source.
        /// </summary>
        public override void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            dataModel = new WorkPanelTrendWaveStatisticTestRunnerDataModel(serverDataModel, node, mode);
            SetupDataModel(dataModel);

            LowSpeedMonitor.LowSpeedMonitorDataModel dmLow = dataModel.GetLowSpeedMonitorDataModel();
            dmLow.OnDataProviderReady += new EventHandler(OnDataProviderReady);
            dmLow.OnDataUpdated += new EventHandler(OnDataUpdated);

            this.triggerWaveMonitorController.SetupDataModel(dataModel.GetTriggerWaveMonitorDataModel());

            dmLow.OnDeviceStatusChanged += new EventHandler(OnDeviceStatusChanged);
            dmLow.OnAlarmStatusChanged += new EventHandler(OnAlarmStatusChanged);

            // On a status change, the layout is refreshed first, and then the host's
            // StatusChanged, if any, is notified.
            dataModel.OnStatusChanged += (a, b, c) =>
                                         {
                                             UpdateTestStatus(dataModel.TestStatus);
                                             if (this.StatusChanged != null)
                                             {
                                                 this.StatusChanged(this, null);
                                             }
                                         };
            // When the data model replaces its setting, the grids are rebound because the
            // setting's collections are new objects.
            dataModel.SettingChangeEvent = (sender, e) =>
                                           {
                                               this.dataGrid.ItemsSource = (dataModel.TWSetting as TrendStatisticTestSetting).dataSource;
                                               this.paramGrid.ItemsSource = (dataModel.TWSetting as TrendStatisticTestSetting).paramSource;
                                           };

            dataModel.RunScriptErrorEvent += (sender, msg) =>
                                              {
                                                  MessageDialog.ShowError(Application.Current.MainWindow, msg);
                                              };

            // A dialog is shown only when the script message requests it; it is kept in
            // messageDialog so Stop and Cancel can close it.
            dataModel.OnScriptMessagEvent += (sender, e) =>
                                             {
                                                 MelviRix.Test.Script.Message msg = dataModel.ScriptMessage;
                                                 if (msg.showMessage)
                                                 {
                                                     messageDialog = new ScriptMessageDialog();
                                                     messageDialog.ShowDialog(Application.Current.MainWindow, msg);
                                                 }
                                             };

            BindPicturePanelFileOperateEvents(new List<WPicturePanel> { picPanel, picWavePanel });


            this.panelEvent = panelEvent;

            this.dataGrid.ItemsSource = null;
        }

        /// <summary>
        /// Starts a measurement: a warning text replaces the measure button and the grid is locked
        /// until the timer's tick computes the metrics.
        /// </summary>
        private void btnMeasure_Click(object sender, RoutedEventArgs e)
        {
            tbWarning.Text = Resource.IDS_DownloadDataBlock;
            tbWarning.Visibility = Visibility.Visible;
            btnGetValue.Visibility = Visibility.Hidden;
            this.dataGrid.IsReadOnly = true;

            triggerWaitTimer.Interval = triggerWaitTime;
            triggerWaitTimer.Start();
        }

        private void btnTriggerDevice_Click(object sender, RoutedEventArgs e)
        {
            // Starts a trigger-wave capture by hand; the button is visible only while running
            // without an AutoStartNext handler.
            dataModel.GetTriggerWaveMonitorDataModel().Start(true);
        }

        /// <summary>
        /// Stopping first makes the timer fire once per measure request.
        /// </summary>
        private void triggerWaitTimer_Tick(object sender, EventArgs e)
        {
            triggerWaitTimer.Stop();
            List<int> selectedIdx = new List<int>();
            // Collects the grid positions of selected rows in display order, e.g. with five rows
            // and rows 1 and 3 selected, CalcMetrics gets [1, 3]; with nothing selected it gets an
            // empty list.
            for (int i = 0; i < this.dataGrid.Items.Count; i++)
            {
                if (this.dataGrid.SelectedItems.Contains(this.dataGrid.Items[i]))
                {
                    selectedIdx.Add(i);
                }
            }
            dataModel.CalcMetrics(selectedIdx);

            // Restores the editable grid and the measure button that btnMeasure_Click hid.
            this.dataGrid.IsReadOnly = false;
            tbWarning.Visibility = Visibility.Collapsed;
            tbWarning.Text = "";
            btnGetValue.Visibility = Visibility.Visible;
        }

        #region Formula Event

        /// <summary>
        /// Opens the formula editor for the clicked row's check condition; on OK the condition and
        /// its expression text are replaced, and in either case the row is re-evaluated and
        /// reselected.
        /// </summary>
        private void btFormula_Click(object sender, RoutedEventArgs e)
        {
            DataGridRow row = GetParentObject<DataGridRow>((Button)sender);

            TestMetricItem item = ((TestMetricItem)row.Item);
            WFormulaPanel formulaPanel = new WFormulaPanel();
            formulaPanel.SetupFormulaPanel(item.TestCheckCondition);

            string title = Resource.IDS_EditFormula;

            CustomWindow.CustomDialog dialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, title, true, formulaPanel) { Width = 670, Height = 380 };
            bool? val = dialog.ShowDialog();

            if (val == true)
            {
                item.TestCheckCondition = formulaPanel.GetCurrentFormula();
                // TestFormula mirrors the condition's expression, or empty when the editor
                // returned no formula.
                item.TestFormula = item.TestCheckCondition is null ? string.Empty : item.TestCheckCondition.FormulaExpression;
            }

            TestMetricItem selected = (TestMetricItem)row.Item;
            this.UpdateResult(selected);
            this.dataGrid.SelectedItem = selected;
        }

        /// <summary>
        /// With no selection, copies row 0's condition to every other row; with a selection, copies
        /// the first entry of SelectedItems to the other selected rows; each target gets its own
        /// Copy, and a null source clears conditions and formula text.
        /// </summary>
        private void btBatchCopy_Click(object sender, RoutedEventArgs e)
        {
            IFormula formula = null;
            if (this.dataGrid.SelectedItem == null)
            {
                if ((this.dataModel.TWSetting as TrendStatisticTestSetting).dataSource.Count > 0)
                {
                    formula = (this.dataModel.TWSetting as TrendStatisticTestSetting).dataSource[0].TestCheckCondition;
                    for (int i = 1; i < (this.dataModel.TWSetting as TrendStatisticTestSetting).dataSource.Count; i++)
                    {
                        (this.dataModel.TWSetting as TrendStatisticTestSetting).dataSource[i].TestFormula = formula is null ? string.Empty : formula.FormulaExpression;
                        (this.dataModel.TWSetting as TrendStatisticTestSetting).dataSource[i].TestCheckCondition = formula is null ? null : formula.Copy();
                        this.UpdateResult((this.dataModel.TWSetting as TrendStatisticTestSetting).dataSource[i]);
                    }
                }
            }
            else
            {
                TestMetricItem[] selected = new TestMetricItem[this.dataGrid.SelectedItems.Count];
                this.dataGrid.SelectedItems.CopyTo(selected, 0);
                formula = selected[0].TestCheckCondition;
                for (int i = 1; i < selected.Count(); i++)
                {
                    selected[i].TestCheckCondition = formula is null ? null : formula.Copy();
                    selected[i].TestFormula = formula is null ? string.Empty : formula.FormulaExpression;
                    this.UpdateResult(selected[i]);
                }
            }
        }

        /// <summary>
        /// Re-evaluates a row's pass/fail when its formula text box loses focus.
        /// </summary>
        private void tbFormula_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            DataGridRow row = GetParentObject<DataGridRow>((TextBox)sender);

            TestMetricItem item = ((TestMetricItem)row.Item);

            this.UpdateResult(item);
        }


        /// <summary>
        /// A result is computed only when MeasureValue parses as a number, a check condition
        /// exists, its parameters are valid and the value is not NaN; e.g. "12.5" with a valid
        /// condition gives CheckResult(12.5), while an empty or non-numeric value leaves the result
        /// null.
        /// </summary>
        private void UpdateResult(TestMetricItem item)
        {
            bool? result = null;
            if (!string.IsNullOrWhiteSpace(item.MeasureValue) && item.TestCheckCondition != null)
            {
                double val;
                if (Double.TryParse(item.MeasureValue, out val))
                {                    
                    if (item.TestCheckCondition.CheckParamValid())
                    {
                        if (double.IsNaN(val))
                        {
                            result = null;
                        }
                        else
                        {
                            result = item.TestCheckCondition.CheckResult(val);
                        }                  
                    }
                }
            }

            // TestResult is written only when the setting has formulas: null clears it, true gives
            // the match text and false gives the no-match text; otherwise it is left as it was.
            if ((dataModel.TWSetting as TrendStatisticTestSetting).HasFormula)
            {
                string passStr = Resource.IDS_MatchStandard;
                string failStr = Resource.IDS_NoMatchStandard;
                if (!result.HasValue)
                {
                    item.TestResult = String.Empty;
                }
                else if (result == true)
                {
                    item.TestResult = passStr;
                }
                else
                {
                    item.TestResult = failStr;
                }
            }

            item.TestCheckCondition = item.TestCheckCondition;
            item.TestFormula = item.TestCheckCondition is null ? string.Empty : item.TestCheckCondition.FormulaExpression;
        }

        /// <summary>
        /// Re-evaluates every row currently in the grid.
        /// </summary>
        private void UpdateResult()
        {
            foreach (object item in this.dataGrid.Items)
            {
                this.UpdateResult((TestMetricItem)item);
            }
        }

        #endregion

        public override bool IsSupportedSubType(string subType)
        {
            return subType == "TrendWaveStatisticTestSetting";
        }

        /// <summary>
        /// The panel cannot be closed while a test is running.
        /// </summary>
        public override bool CanClose()
        {
            return !dataModel.IsTestRunning();
        }

        #endregion

        #region IWorkPanelTestPlay 成员

        /// <summary>
        /// Prepares and starts the test; any failure from saving or from the group-channel check is
        /// returned without starting.
        /// </summary>
        public ErrorCode Start()
        {
            ErrorCode result = ErrorCode.OK;
            // Moving keyboard focus to the dummy control raises LostKeyboardFocus on a formula
            // text box that is being edited, so its row is re-evaluated first.
            this.tbDummy.Focus();
            triggerWaveMonitorController.ClearTrendMonitor();

            (dataModel.TWSetting as TrendStatisticTestSetting).paramSource = this.paramGrid.ItemsSource as ObservableCollection<TestParamItem>;

            foreach (var item in (dataModel.TWSetting as TrendStatisticTestSetting).dataSource)
            {
                // Position i in FormulaParamNames corresponds to paramList[i]; each value is
                // looked up by name in paramSource and a non-numeric value becomes 0, e.g. "2.5"
                // gives 2.5 and "abc" gives 0.
                for (int i = 0; i < item.FormulaParamNames.Count; i++)
                {
                    string name = item.FormulaParamNames[i];
                    var data = (dataModel.TWSetting as TrendStatisticTestSetting).paramSource.Where(p => p.ParamName == name).FirstOrDefault();
                    double temp = 0;
                    item.TestCheckCondition.paramList[i] = double.TryParse(data.ParamValue, out temp) ? temp : 0;
                }
            }

            // The setting is saved silently only when there are parameters to carry.
            if ((dataModel.TWSetting as TrendStatisticTestSetting).paramSource.Count > 0)
            {
                result = SaveContent(silient: true);
            }

            if (result == ErrorCode.OK)
            {
                if (this.AutoStartNext != null)
                {
                    // When chained runs are possible, an automatic stop runs Stop and then asks
                    // the host to start the next test if the configuration allows it; otherwise
                    // any previous auto-stop handler is cleared.
                    dataModel.OnTestAutoStopEvent = (a, b) =>
                    {
                        Stop();
                        if (autoStartNextTest)
                        {
                            this.AutoStartNext(this, null);
                        }
                    };
                }
                else
                {
                    dataModel.OnTestAutoStopEvent = null;
                }

                // An empty group channel yields GROUP_CHANNEL_EMPTY and the test is never started.
                if (!this.IsEmptyGroupChannel())
                {
                    result = dataModel.StartTest();
                }
                else
                {
                    result = ErrorCode.GROUP_CHANNEL_EMPTY;
                }
            }

            return result;
        }

        /// <summary>
        /// Finishes the test: the grid's collection is written back and re-evaluated, any script
        /// dialog is hidden, the setting is saved non-silently, and only after a successful save is
        /// the test stopped and the result pictures exported.
        /// </summary>
        public ErrorCode Stop()
        {
            this.tbDummy.Focus();
            (dataModel.TWSetting as TrendStatisticTestSetting).dataSource = this.dataGrid.ItemsSource as ObservableCollection<TestMetricItem>;
            UpdateResult();

            if (messageDialog != null)
            {
                messageDialog.HideDialog();
            }

            ErrorCode result = SaveContent(silient: false);
            if (result == ErrorCode.OK)
            {
                result = dataModel.StopTest();
                // Pictures are exported after StopTest; the returned code comes from StopTest, not
                // from the export.
                AcquireResultPictures();
            }

            return result;
        }

        /// <summary>
        /// A running test is cancelled, while a test that is not running is reset instead.
        /// </summary>
        public ErrorCode Cancel()
        {
            if (messageDialog != null)
            {
                messageDialog.HideDialog();
            }

            ErrorCode result = ErrorCode.OK;
            if (dataModel.IsTestRunning())
            {
                result = dataModel.CancelTest();
            }
            else
            {
                result = dataModel.ResetTest();
            }

            return result;
        }
        #endregion

        #region IWorkPanelExport 成员

        public void ExportBinary(string path)
        {
            // A failed binary export is reported as FILE_EXPORT_ERR.
            bool exportResult = dataModel.ExportBinaryFiles(path);
            if (!exportResult)
            {
                MelviRix.Message.MessageDialog.ShowError(Application.Current.MainWindow, (int)MelviRix.Message.ErrorCode.FILE_EXPORT_ERR);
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
       
#endregion


#region IReportPanel 成员

        /// <summary>
        /// Concatenates the global data folder with this test's relative path.
        /// </summary>
        public override string GetDataFolder()
        {
            return SystemSetting.Setting.DataFolder + dataModel.Setting.MakeRelativeFilePath();
        }

        public void MakeReportData(JToken obj, SystemData sysData)
        {
        }

        public bool CanMakeReport()
        {
            return true;
        }

#endregion

        /// <summary>
        /// Capability flags tell the host which actions to offer; of these flags, only report
        /// making and binary export return true.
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
    }
}

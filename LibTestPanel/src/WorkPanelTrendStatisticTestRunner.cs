/*
 * A WPF panel that runs a trend-statistic test. It ties one data model to a low-speed monitor, a
 * parameter grid, a metric grid and a result picture panel, and changes which of them are shown as
 * the test status changes. Setup must run before Open or any handler, because Setup is where the
 * data model is created. Open loads the test's script and settings from its node in the test
 * configuration JSON. Start writes parameter values into each metric's formula, saves and starts
 * the test. Stop re-evaluates every metric, saves, stops, exports the trend bitmap and can pass
 * the metrics on through the panel event.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using MelviRix.WPF.Controls.Monitor;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Timer = System.Windows.Forms.Timer;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelTrendStatisticTestRunner.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelTrendStatisticTestRunner : CommonTestRunnerPanelBase, ITestRunner
    {
        #region Member Variables
        /// <summary>
        /// Created only in Setup through CreateDataModel and null before that, so every handler and
        /// ITestRunner method below depends on Setup having run first.
        /// </summary>
        private WorkPanelTrendStatisticTestRunnerDataModel dataModel;
        /// <summary>
        /// Callback handed in by Setup; OnSave and Stop call it to send the metric list when
        /// testForProjectParam is true.
        /// </summary>
        private PanelEventHandler panelEvent;
        /// <summary>
        /// Interval in milliseconds for triggerWaitTimer, read from the test configuration in
        /// SetupScript; it applies only from the next measure click.
        /// </summary>
        private int triggerWaitTime;
        /// <summary>
        /// Windows Forms timer used as a one-shot delay: btnMeasure_Click starts it, and the tick
        /// handler stops it before doing its work.
        /// </summary>
        private Timer triggerWaitTimer;
        /// <summary>
        /// Read from the test configuration; decides whether an automatic stop also raises
        /// AutoStartNext.
        /// </summary>
        private bool autoStartNextTest;
        /// <summary>
        /// When true, a successful Save or Stop passes the metric collection out through
        /// panelEvent. SetupScript sets it to false when the configuration node lacks the key.
        /// </summary>
        private bool testForProjectParam;
        /// <summary>
        /// Keeps the most recent script message dialog so Stop and Cancel can hide it; each new
        /// script message replaces it with a new dialog.
        /// </summary>
        private ScriptMessageDialog messageDialog;
        #endregion

        #region Constructor
        /// <summary>
        /// The constructor builds only the UI-side pieces: the timer and the low-speed monitor
        /// controller. The controller receives its data model later, in Setup.
        /// </summary>
        public WorkPanelTrendStatisticTestRunner() : base(false)
        {
            InitializeComponent();

            // StatusChanged and AutoStartNext are checked for null before they are raised, so they
            // start out cleared.
            panelEvent = null;
            StatusChanged = null;
            AutoStartNext = null;

            triggerWaitTimer = new Timer();
            // The tick handler is attached once here; later code changes only Interval and calls
            // Start or Stop.
            triggerWaitTimer.Tick += this.triggerWaitTimer_Tick;

            BindPicturePanelErrorEvent(picPanel);
            
            GroupMonitorType groupMonitorType;
            MonitorType monitorType;
            // The monitor type from configuration decides how the low-speed monitor controller is
            // built around monitorPanel.
            GetConfiguredMonitorType(out groupMonitorType, out monitorType);
            _lowSpeedMonitorController = new LowSpeedMonitor.LowSpeedMonitorController(this.monitorPanel, monitorType, 0);
        }
        #endregion

        #region Event Callback
        /// <summary>
        /// Picture panel configuration is applied once the control has loaded, not in the
        /// constructor.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            InitPicturePanelConfig(picPanel);
        }

        /// <summary>
        /// Runs when the low-speed monitor data model reports its provider is ready. It puts
        /// monitorPanel in live mode unless the test is finished, then feeds it the provider, the
        /// control-channel display setting, the label and format tables from configuration, and the
        /// running flag. The boolean returned by ConstructCtrlChannelDisplaySetting decides whether
        /// markers are enabled.
        /// </summary>
        private void OnDataProviderReady(object sender, EventArgs e)
        {
            monitorPanel.SetMode(!TestRunnerStatusHelper.IsTestFinished(dataModel.TestStatus));
            var virtualDataProvider = dataModel.GetDataProvider();
            Data.Core.DisplaySetting disSetting;
            bool enableMaker = dataModel.ConstructCtrlChannelDisplaySetting(out disSetting);
            List<string> labelNames;
            List<string> labelFormats;
            List<NameValueTable> formats;
            TestConfigFile.GetDataTransTables(out labelNames, out labelFormats, out formats);
            monitorPanel.SetupOutput(virtualDataProvider, disSetting, (IVirtualDevice)dataModel.VirtualDev, labelNames, labelFormats, formats, enableMaker, dataModel.IsTestRunning());
        }

        /// <summary>
        /// Stores the edited settings and sends them to the server without notification. On failure
        /// it shows the error with the panel Name as its argument. Only on success, and only for
        /// parameter tests, does it send the metric collection through panelEvent.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            ErrorCode errorCode = TryUpdateSetting();
            if (errorCode != ErrorCode.NONE)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, (int)errorCode, new object[] { Name });
            }
            if (errorCode == ErrorCode.NONE)
            {
                if (testForProjectParam)
                {
                    panelEvent(this, WorkPanelEventType.SendProjectParam, dataModel.TSSetting.dataSource);
                }
            }
        }

        /// <summary>
        /// Left Ctrl plus left Shift and a double click on the message panel opens this test's
        /// script with the bundled editor and the script-debug solution. All three paths are
        /// resolved against the executable's folder, and nothing starts unless all three files
        /// exist.
        /// </summary>
        private void msgPanel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))
            {
                string groupType, virtualChannelType;
                dataModel.Setting.GetTestTypeInfo(out groupType, out virtualChannelType);
                var testJSNode = TestConfigFile.GetTest(groupType, virtualChannelType);
                if (testJSNode != null)
                {
                    var execDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

                    // Uses the same script path key that SetupScript uses to load and compile the
                    // script.
                    var scriptPath = testJSNode["初始数据"]["脚本路径"].Value<string>();
                    var projectExe = Path.Combine("SharpDevelop", @"bin\SharpDevelop.exe");
                    var projectPath = Path.Combine("Script", @"ScriptDebug\ScriptDebug.sln");
                    var scriptTargetPath = Path.Combine(execDir, scriptPath);
                    var exeTargetPath = Path.Combine(execDir, projectExe);
                    var projectTargetPath = Path.Combine(execDir, projectPath);
                    try
                    {
                        if (File.Exists(exeTargetPath) && File.Exists(scriptTargetPath) && File.Exists(projectTargetPath))
                        {
                            // The two paths are quoted so that folders with spaces reach the
                            // editor as single arguments.
                            Process.Start(exeTargetPath, string.Format("/nologo \"{0}\" \"{1}\"", projectTargetPath, scriptTargetPath));
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, string.Format("启动代码编辑器失败，错误：{0}", ex.Message));
                    }
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Shows one of three layouts. In the created state only the start panel is visible. In the
        /// finished state the result pictures, a read-only grid and Save are shown. Every other
        /// status shows the run panel, the get-value button and an editable grid. Columns 2, 5 and
        /// 6 are fixed positions in the grid's XAML column list. Column 5 follows HasFormula after
        /// the test finishes, while column 6 is shown during a run only when there is no formula.
        /// </summary>
        private void UpdateTestStatus(TestRunStatus status)
        {
            if (TestRunnerStatusHelper.IsTestCreated(status))
            {
                startPanel.Visibility = System.Windows.Visibility.Visible;
                workPanel.Visibility = System.Windows.Visibility.Collapsed;
                runPanel.Visibility = System.Windows.Visibility.Hidden;
                resultPanel.Visibility = System.Windows.Visibility.Hidden;
                dataGrid.Visibility = System.Windows.Visibility.Hidden;
                btnSave.Visibility = System.Windows.Visibility.Collapsed;
                btnGetValue.Visibility = System.Windows.Visibility.Collapsed;
                tbWarning.Visibility = System.Windows.Visibility.Collapsed;
                
                dataGrid.IsReadOnly = false;
            }
            else if (TestRunnerStatusHelper.IsTestFinished(status))
            {
                // The result pictures are reopened before the finished layout is shown, so the
                // picture panel shows the files for the current setting.
                UpdateResultPictures();

                startPanel.Visibility = System.Windows.Visibility.Hidden;
                workPanel.Visibility = System.Windows.Visibility.Visible;
                runPanel.Visibility = System.Windows.Visibility.Hidden;
                resultPanel.Visibility = System.Windows.Visibility.Visible;
                dataGrid.Visibility = System.Windows.Visibility.Visible;
                btnSave.Visibility = System.Windows.Visibility.Visible;
                btnGetValue.Visibility = System.Windows.Visibility.Collapsed;
                tbWarning.Visibility = System.Windows.Visibility.Collapsed;
                dataGrid.Columns[2].Visibility = System.Windows.Visibility.Collapsed;
                dataGrid.Columns[5].Visibility = dataModel.TSSetting.HasFormula ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                dataGrid.Columns[6].Visibility = System.Windows.Visibility.Visible;

                dataGrid.IsReadOnly = true;
                // The trend panel's alarm acknowledgement is cleared in both the finished and the
                // running layouts, but not in the created one.
                _lowSpeedMonitorController.ClearLowSpeedTrendPanelAlarmAck();
            }
            else
            {
                startPanel.Visibility = System.Windows.Visibility.Hidden;
                workPanel.Visibility = System.Windows.Visibility.Visible;
                runPanel.Visibility = System.Windows.Visibility.Visible;
                resultPanel.Visibility = System.Windows.Visibility.Hidden;
                dataGrid.Visibility = System.Windows.Visibility.Visible;
                btnSave.Visibility = System.Windows.Visibility.Collapsed;
                btnGetValue.Visibility = System.Windows.Visibility.Visible;
                tbWarning.Visibility = System.Windows.Visibility.Collapsed;
                dataGrid.Columns[2].Visibility = System.Windows.Visibility.Collapsed;
                dataGrid.Columns[5].Visibility = System.Windows.Visibility.Collapsed;
                dataGrid.Columns[6].Visibility = dataModel.TSSetting.HasFormula ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

                dataGrid.IsReadOnly = false;
                _lowSpeedMonitorController.ClearLowSpeedTrendPanelAlarmAck();
            }
            dataGrid.IsEnabled = true;
            // With no metrics, the result and action rows shrink to zero pixels. Otherwise the
            // result row takes the remaining height and the action row sizes to its content.
            if (dataModel.TSSetting.dataSource != null && dataModel.TSSetting.dataSource.Count > 0)
            {
                rdResult.Height = new GridLength(1, GridUnitType.Star);
                rdAction.Height = new GridLength(1, GridUnitType.Auto);
            }
            else
            {
                rdResult.Height = new GridLength(0, GridUnitType.Pixel);
                rdAction.Height = new GridLength(0, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// The server update runs only when StoreTestSetting returns true. If it returns false, no
        /// call is made and NONE comes back.
        /// </summary>
        private ErrorCode TryUpdateSetting()
        {
            var result = ErrorCode.NONE;
            if (dataModel.StoreTestSetting())
            {
                result = TestServiceExecutor.Execute(client =>
                    {
                        client.UpdateTestSilently(dataModel.TSSetting.GetCompleteSetting());
                    });
            }
            return result;
        }

        /// <summary>
        /// Opens a single entry that pairs the trend data file with its picture, relative to the
        /// server data folder. The last argument is true when the server is accessed remotely.
        /// </summary>
        private void UpdateResultPictures()
        {
            var picNames = new List<PictureInfo>();
            picNames.Add(new PictureInfo()
            {
                dataPath = dataModel.Setting.MakeTrendDataFilePath(),
                picPath = dataModel.Setting.MakeTrendPicFilePath()
            });
            picPanel.Open(picNames, dataModel.ServerDataModel.SystemSetting.DataFolder, !dataModel.ServerDataModel.IsLocalAccess);
        }

        /// <summary>
        /// Exports the monitor's bitmap as the trend picture and returns whether that worked. With
        /// local access it writes straight to the data folder plus the relative picture path. With
        /// remote access it writes only the file name into the local work folder and then uploads
        /// it under the relative path, so an upload failure also returns false.
        /// </summary>
        private bool AcquireResultPictures()
        {
            string fileName = "";
            if (dataModel.ServerDataModel.IsLocalAccess)
            {
                fileName = dataModel.ServerDataModel.SystemSetting.DataFolder + dataModel.Setting.MakeTrendPicFilePath();
            }
            else
            {
                fileName = dataModel.ServerDataModel.GetWorkDataFolder() + Path.GetFileName(dataModel.Setting.MakeTrendPicFilePath());
            }
            
            bool imageExportResult = monitorPanel.ExportBmp(fileName);
            if (imageExportResult && !dataModel.ServerDataModel.IsLocalAccess)
            {
                //Upload
                var name = dataModel.Setting.MakeTrendPicFilePath();
                imageExportResult = MelviRix.Test.Panel.Common.ServerFileTransfer.UploadFileHandler(this, name, fileName);
            }
            return imageExportResult;
        }

        /// <summary>
        /// When silient is false the server is told through UpdateTest; when true it uses
        /// UpdateTestSilently. Start saves silently and Stop does not.
        /// </summary>
        private ErrorCode SaveContent(bool silient = false)
        {
            return TestServiceExecutor.Execute(client =>
            {
                    if (!silient)
                    {
                        client.UpdateTest(dataModel.TSSetting.GetCompleteSetting());
                    }
                    else
                    {
                        client.UpdateTestSilently(dataModel.TSSetting.GetCompleteSetting());
                    }
                });
        }
        /// <summary>
        /// Walks up the visual tree starting at obj's parent and returns the nearest ancestor of
        /// type T, never obj itself. It returns null when the root is reached first. The row
        /// buttons and text boxes use it to find their DataGridRow.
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
        /// Looks up this test's configuration node from the setting's group and virtual channel
        /// types. If no node is found, the description, script and the three config fields keep
        /// their earlier values.
        /// </summary>
        private void SetupScript()
        {
            string groupType, virtualChannelType;
            dataModel.Setting.GetTestTypeInfo(out groupType, out virtualChannelType);
            var testJSNode = TestConfigFile.GetTest(groupType, virtualChannelType);
            if (testJSNode != null)
            {
                string testDescription = testJSNode["初始数据"]["提示信息"].Value<string>();
                msgPanel.TestDescription = testDescription;

                string scriptPath = testJSNode["初始数据"]["脚本路径"].Value<string>();
                dataModel.TestScript = LoadTestScript(scriptPath, testJSNode);

                // These two values are read without a null check, unlike the parameter-test key
                // below, which may be missing and then defaults to false.
                triggerWaitTime = testJSNode["初始数据"]["触发等待时间"].Value<int>();
                autoStartNextTest = testJSNode["初始数据"]["继续下个试验"].Value<bool>();
                var token = testJSNode["初始数据"]["参数试验"];
                if (token != null)
                {
                    testForProjectParam = token.Value<bool>();
                }
                else
                {
                    testForProjectParam = false;
                }
            }
        }

        /// <summary>
        /// Compiles the test script together with TestSystem.cs from the same folder and builds an
        /// ITestScript from the assembly and the test's JSON node. A missing script file returns
        /// null without compiling. A missing system file compiles with an empty second source. Any
        /// exception is logged, and null is returned.
        /// </summary>
        private ITestScript LoadTestScript(string relativePath, JToken test)
        {
            ITestScript testScript = null;
            string csScript = "";
            string csSystemScript = "";
            var execDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            var fullScriptPath = Path.Combine(execDir, relativePath);
            // The system script is expected next to the test script, not next to the executable.
            var systemScriptPath = Path.Combine(Path.GetDirectoryName(fullScriptPath),  @"TestSystem.cs");
            try
            {
                if (File.Exists(fullScriptPath))
                {
                    csScript = File.ReadAllText(fullScriptPath);
                }
                if (File.Exists(systemScriptPath))
                {
                    csSystemScript = File.ReadAllText(systemScriptPath);
                }
                if (csScript.Length > 0)
                {
                    Assembly assembly = RunScriptTool.CompileCode(new string[] { csScript, csSystemScript });
                    if (assembly != null)
                    {
                        testScript = TestScriptRunner.MakeScript(assembly, test);
                    }
                }
            }
            catch (Exception exc)
            {
                testScript = null;
                Log.LogWriter.Instance.WriteToLog(exc);
            }
            return testScript;
        }

        #endregion

        #region Protected Methods
        /// <summary>
        /// The order matters: the test is opened, the device status list and the script are set up,
        /// and only then are the grids bound to the setting's collections and the DataContext set.
        /// This way the bindings see the collections the opened test loaded.
        /// </summary>
        public override void Open()
        {
            dataModel.OpenTest();
            SetupDeviceStatusList(monitorPanel, false);
            SetupScript();

            paramGrid.ItemsSource = dataModel.TSSetting.paramSource;
            dataGrid.ItemsSource = dataModel.TSSetting.dataSource;
            DataContext = dataModel;
        }

        /// <summary>
        /// The picture panel is closed before the test itself.
        /// </summary>
        public override void Close()
        {
            picPanel.Close();
            dataModel.CloseTest();
        }
        #endregion

        #region ITestRunner Methods
        /// <summary>
        /// Creates the data model first, because every subscription below targets it. It then
        /// connects the monitor controller, status, setting, script and timeout events back to this
        /// panel.
        /// </summary>
        public override void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            dataModel = CreateDataModel(serverDataModel, node, mode);
            
            SetupDataModel(dataModel);
            _lowSpeedMonitorController.SetupDataModel(dataModel.GetLowSpeedMonitorDataModel(), CanAppendMark(), CanAckAlarm());

            dataModel.GetLowSpeedMonitorDataModel().OnDataProviderReady += OnDataProviderReady;
            // Any status change redraws the layout from the model's status and then raises
            // StatusChanged with null arguments.
            dataModel.OnStatusChanged += (a, b, c) =>
            {
                UpdateTestStatus(dataModel.TestStatus);
                if (StatusChanged != null)
                {
                    StatusChanged(this, null);
                }
            };
            // This is assigned, not added, so it replaces any earlier handler. It rebinds both
            // grids when the setting's collections are replaced.
            dataModel.SettingChangeEvent = new EventHandler((object sender,EventArgs e)=>{
                    dataGrid.ItemsSource = dataModel.TSSetting.dataSource;
                    paramGrid.ItemsSource = dataModel.TSSetting.paramSource;
            });
            dataModel.RunScriptErrorEvent += (sender, msg) =>
                {                    
                    MessageDialog.ShowError(Application.Current.MainWindow, msg);
                };
            // A dialog is shown only when the message asks for it, and it is kept in messageDialog
            // so Stop and Cancel can close it.
            dataModel.OnScriptMessagEvent += (sender, e) =>
                {
                    var message = dataModel.ScriptMessage;
                    if (message.showMessage)
                    {
                        messageDialog = new ScriptMessageDialog();
                        messageDialog.ShowDialog(Application.Current.MainWindow, message);
                    }
                };
            BindPicturePanelFileOperateEvents(picPanel);

            // If the user declines the start-timeout warning, the test is cancelled.
            dataModel.OnTestStartTimeout += (a, b) =>
            {
                if (!MessageDialog.ShowWarning(Application.Current.MainWindow, (int)ErrorCode.errId_TestStartTimeout))
                {
                    Cancel();                    
                }                
            };
            
            this.panelEvent = panelEvent;

            // The metric grid stays unbound until Open binds it to the opened setting.
            dataGrid.ItemsSource = null;
        }

        /// <summary>
        /// The data model this runner drives; a runner of a derived test type gives its own.
        /// </summary>
        protected virtual WorkPanelTrendStatisticTestRunnerDataModel CreateDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
        {
            return new WorkPanelTrendStatisticTestRunnerDataModel(serverDataModel, node, mode);
        }
        #endregion

        #region Button Click Implementation
        /// <summary>
        /// Shows the download warning, hides the get-value button and locks the grid, then starts
        /// the delay. For example, with triggerWaitTime 2000, CalcMetrics runs about two seconds
        /// later. The configured value must be at least 1, because the Windows Forms timer rejects
        /// smaller intervals.
        /// </summary>
        private void btnMeasure_Click(object sender, RoutedEventArgs e)
        {
            tbWarning.Text = Resource.IDS_DownloadDataBlock;
            tbWarning.Visibility = System.Windows.Visibility.Visible;
            btnGetValue.Visibility = System.Windows.Visibility.Hidden;
            dataGrid.IsReadOnly = true;
            triggerWaitTimer.Interval = triggerWaitTime;
            triggerWaitTimer.Start();
        }

        /// <summary>
        /// Stops the timer first so the work runs once per click. It then collects the row indexes
        /// of the selected items in grid order: with five rows and rows 1 and 3 selected,
        /// CalcMetrics gets [1, 3]. An empty selection passes an empty list. Afterwards it unlocks
        /// the grid and restores the button.
        /// </summary>
        private void triggerWaitTimer_Tick(object sender, EventArgs e)
        {
            triggerWaitTimer.Stop();
            var list = new List<int>();
            for (int i = 0; i < dataGrid.Items.Count; i ++)
            {
                if (dataGrid.SelectedItems.Contains(dataGrid.Items[i]))
                {
                    list.Add(i);
                }
            }
            
            dataModel.CalcMetrics(list);

            dataGrid.IsReadOnly = false;
            tbWarning.Visibility = System.Windows.Visibility.Collapsed;
            tbWarning.Text = "";            
            btnGetValue.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Finds the row that owns the clicked button and edits its check condition in a formula
        /// dialog. On OK it stores the new formula and its expression text, or empty text for a
        /// null formula. Whether OK or cancel, the row's result is re-evaluated and the row is
        /// selected again.
        /// </summary>
        private void btFormula_Click(object sender, RoutedEventArgs e)
        {
            var item = GetParentObject<DataGridRow>((Button)sender);
            var cell = (TestMetricItem)item.Item;
            var formulaPanel = new WFormulaPanel();
            formulaPanel.SetupFormulaPanel(cell.TestCheckCondition);
            string title = Resource.IDS_EditFormula;
            
            var win = new CustomWindow.CustomDialog(Application.Current.MainWindow, title, true, formulaPanel, null);
            win.Width = 670;
            win.Height = 380;
            var result = win.ShowDialog();
            if (result == true)
            {
                cell.TestCheckCondition = formulaPanel.GetCurrentFormula();
                cell.TestFormula = cell.TestCheckCondition == null ?  string.Empty : cell.TestCheckCondition.FormulaExpression;
            }
            var cur =  (TestMetricItem)item.Item;
            UpdateResult(cur);
            dataGrid.SelectedItem = cur;
        }

        /// <summary>
        /// With no selection, the first row's condition is copied to every other row. With a
        /// selection, the first selected item's condition is copied to the other selected items.
        /// Each target gets the Copy() result, or null and empty text when the source has no
        /// formula, and is then re-evaluated. An empty grid with no selection changes nothing.
        /// </summary>
        private void btBatchCopy_Click(object sender, RoutedEventArgs e)
        {
            IFormula copyFormula = null;
            if (dataGrid.SelectedItem == null)
            {
                if (dataModel.TSSetting.dataSource.Count > 0)
                {
                    copyFormula = dataModel.TSSetting.dataSource[0].TestCheckCondition;
                    for(int i = 1; i < dataModel.TSSetting.dataSource.Count; i ++)
                    {
                        dataModel.TSSetting.dataSource[i].TestFormula = copyFormula == null ? string.Empty : copyFormula.FormulaExpression;
                        dataModel.TSSetting.dataSource[i].TestCheckCondition = copyFormula == null ? null : copyFormula.Copy();
                        UpdateResult(dataModel.TSSetting.dataSource[i]);
                    }
                }
            }
            else
            {
                var items = new TestMetricItem[dataGrid.SelectedItems.Count];
                dataGrid.SelectedItems.CopyTo(items, 0);
                copyFormula = items[0].TestCheckCondition;
                for (int i = 1; i < items.Count(); i++)
                {
                    items[i].TestCheckCondition = copyFormula == null ? null : copyFormula.Copy();
                    items[i].TestFormula = copyFormula == null ? string.Empty : copyFormula.FormulaExpression;
                    UpdateResult(items[i]);
                }
            }
        }

        /// <summary>
        /// Editing a formula text box re-evaluates its row once focus leaves it.
        /// </summary>
        private void tbFormula_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var item = GetParentObject<DataGridRow>((TextBox)sender);
            var cell = (TestMetricItem)item.Item;
            UpdateResult(cell);
        }

        /// <summary>
        /// Works out a pass, fail or unknown result. It is unknown when the measured value is
        /// blank, there is no condition, the text is not numeric, CheckParamValid fails, or the
        /// value is NaN. For example, "12.5" with valid parameters gives CheckResult(12.5), while
        /// "abc" leaves the result unknown and the text empty.
        /// </summary>
        private void UpdateResult(TestMetricItem item)
        {
            bool? testResult = null;
            if (string.IsNullOrWhiteSpace (item.MeasureValue) || item.TestCheckCondition == null)
            {
                testResult = null;
            }
            else
            {
                double val = 0;
                if (double.TryParse(item.MeasureValue, out val) && item.TestCheckCondition.CheckParamValid())
                {
                    if (double.IsNaN(val))
                    {
                        testResult = null;
                    }
                    else
                    {
                        testResult = item.TestCheckCondition.CheckResult(val);
                    }
                }
            }
            // The result text is written only when the setting has a formula; otherwise TestResult
            // keeps whatever it held.
            if (dataModel.TSSetting.HasFormula)
            {
                string passText = Resource.IDS_MatchStandard;
                string failText = Resource.IDS_NoMatchStandard;
                if(testResult == null)
                {
                    item.TestResult = string.Empty;
                }
                else
                {
                    if(testResult == true)
                    {
                        item.TestResult = passText;
                    }
                    else
                    {
                        item.TestResult = failText;
                    }
                }                
            }
            item.TestCheckCondition = item.TestCheckCondition;
            // The formula text is rebuilt from the condition, so it always ends up matching the
            // condition's expression, or empty text when there is no condition.
            item.TestFormula = item.TestCheckCondition == null ? string.Empty : item.TestCheckCondition.FormulaExpression;
        }

        /// <summary>
        /// Re-evaluates every row currently in the grid.
        /// </summary>
        private void UpdateResult()
        {
            foreach( var item in dataGrid.Items)
            {
                UpdateResult(((TestMetricItem)item));
            }
        }
        #endregion

        #region ITestRunnerExport

        public override bool IsSupportedSubType(string subType)
        {
            // Must match the subtype name stored in the test setting. A type made in the type
            // editor (041) is a CustomizedTestSetting, a trend-statistic test.
            return subType == "TrendStatisticTestSetting" || subType == "CustomizedTestSetting";
        }

        /// <summary>
        /// A panel whose test is running cannot be closed.
        /// </summary>
        public override bool CanClose()
        {
            return !dataModel.IsTestRunning();
        }

        /// <summary>
        /// Focus moves to tbDummy first, so a text box still being edited loses focus and its
        /// lost-focus handling runs before values are read. The parameter collection is taken from
        /// paramGrid; the as cast yields null if its source is another type.
        /// </summary>
        public ErrorCode Start()
        {
            var result = ErrorCode.NONE;
            tbDummy.Focus();
            dataModel.TSSetting.paramSource = paramGrid.ItemsSource as ObservableCollection<TestParamItem>;
            foreach(var metric in dataModel.TSSetting.dataSource)
            {
                // Position i in FormulaParamNames matches paramList[i], and each value is looked
                // up by name in the parameter grid. Non-numeric text becomes 0: names ["k", "b"]
                // with k "2" and b "x" give paramList [2, 0].
                for(int i = 0; i < metric.FormulaParamNames.Count; i ++)
                {
                    var paramName = metric.FormulaParamNames[i];
                    var param = dataModel.TSSetting.paramSource.Where(p => p.ParamName == paramName).FirstOrDefault();
                    double paramValue = 0;
                    metric.TestCheckCondition.paramList[i] = double.TryParse(param.ParamValue, out paramValue) ? paramValue : 0;
                }
            }
            // The setting is saved silently only when there are parameters; otherwise the result
            // stays NONE.
            if (dataModel.TSSetting.paramSource.Count > 0)
            {
                result = SaveContent(true);
            }
            // The auto-stop handler is set only when someone listens to AutoStartNext. It runs the
            // full Stop and then raises AutoStartNext if configured. Otherwise it is cleared, so
            // no handler from an earlier run stays attached.
            if (result == ErrorCode.NONE)
            {
                if (AutoStartNext != null)
                {
                    dataModel.OnTestAutoStopEvent = new EventHandler((object a, EventArgs b) =>
                    {                    
                        Stop();
                        if (autoStartNextTest)
                        {
                            AutoStartNext(this, null);
                        }
                    });
                }
                else
                {
                    dataModel.OnTestAutoStopEvent = null;
                }

                // A test with an empty group channel is refused with its own error code instead of
                // being started.
                if (!IsEmptyGroupChannel())
                {
                    result = dataModel.StartTest();
                }
                else
                {
                    result = ErrorCode.errId_EmptyGroupChannel;
                }
            }
            
            return result;
        }

        /// <summary>
        /// Commits pending edits, takes the grid's collection back into the setting, re-evaluates
        /// every row and hides any script dialog. It then saves with notification, and a failed
        /// save returns that error without stopping. After StopTest the result picture is exported
        /// whatever StopTest returned, and the export outcome does not change the returned code.
        /// Metrics are sent on only when the stop succeeded.
        /// </summary>
        public ErrorCode Stop()
        {
            tbDummy.Focus();
            dataModel.TSSetting.dataSource = dataGrid.ItemsSource as ObservableCollection<TestMetricItem>;
            UpdateResult();
            if (messageDialog != null)
            {
                messageDialog.HideDialog();
            }
            var result = SaveContent(false);
            if (result == ErrorCode.NONE)
            {
                result = dataModel.StopTest();
                AcquireResultPictures();
                if (result == ErrorCode.NONE)
                {
                    if (testForProjectParam)
                    {
                        panelEvent(this, WorkPanelEventType.SendProjectParam, dataModel.TSSetting.dataSource);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A running test is cancelled; any other test is reset. In both cases an open script
        /// dialog is hidden first.
        /// </summary>
        public ErrorCode Cancel()
        {
            if (messageDialog != null)
            {
                messageDialog.HideDialog();
            }
            var result = ErrorCode.NONE;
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

        /// <summary>
        /// Shows an error dialog when the data model reports that the binary export failed; nothing
        /// is returned to the caller.
        /// </summary>
        public void ExportBinary(string path)
        {
            if (!dataModel.ExportBinaryFiles(path))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, (int)ErrorCode.errId_BinaryExportFail);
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

        public void MakeReportData(Newtonsoft.Json.Linq.JToken obj, SystemData sysData)
        {

        }
        #endregion

        /// <summary>
        /// Uses the global SystemSetting.Setting data folder plus the test's relative path, not the
        /// server data model's setting used for pictures.
        /// </summary>
        public override string GetDataFolder()
        {
            return SystemSetting.Setting.DataFolder + dataModel.Setting.MakeRelativeFilePath();
        }

        /// <summary>
        /// Of the capability flags, statistics, CSV export and range math report false, while
        /// binary export and reports report true.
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
}

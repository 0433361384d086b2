/*
 * Runs a multi-interval test and shows it in two linked views: a low-speed trend monitor and a
 * high-speed wave monitor, whose A/B cursors are kept in step by converting between sample numbers
 * and timestamps. Setup must run first, because it builds the data model that almost every other
 * member reads and subscribes to its status, script, data-loss and disk-space events. Open then
 * loads the test, its script and the result grid, and shows one or both monitor rows according to
 * the test mode. Start, Stop and Cancel drive the test through the data model, and Stop saves the
 * setting to the test service before stopping. Result rows are checked against their formulas
 * whenever a formula or a value changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelviRix.Monitor;
using MelviRix.Data;
using CustomWindow;
using MelviRix.Message;
using MelviRix.WPF.Controls.Monitor;
using MelviRix.Test.Logic;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Common;
using MelviRix.Test.Script;
using System.Windows.Media;
using Newtonsoft.Json.Linq;

using System.Diagnostics;
using MelviRix.Data.Core;
using System.Configuration;
using System.Collections.ObjectModel;
using System.Reflection;
using MelviRix.Log;
using MelviRix.Test.Panel.LowSpeedMonitor;

namespace MelviRix.Test.Panel
{
    public partial class WorkPanelMultiIntervalTestRunner : CommonTestRunnerPanelBase, ITestRunner
    {
        /// <summary>
        /// Created in Setup; it stays null until then, so any member that reads it needs Setup to
        /// have run.
        /// </summary>
        private WorkPanelMultiIntervalTestRunnerDataModel dataModel;
        private PanelEventHandler panelEvent;
        /// <summary>
        /// Set in Setup to the inverse of the application's HideDataLoadProcess setting.
        /// </summary>
        private bool showDataBlockView = false;
        /// <summary>
        /// Written at the end of Start, even when the start fails. In HighSpeed mode, Stop uses it
        /// as the test's recorded StartTime.
        /// </summary>
        private DateTime testStartTime = DateTime.MinValue;
        /// <summary>
        /// Holds the most recent script message dialog, so that Stop and Cancel can hide it.
        /// </summary>
        private ScriptMessageDialog messageDialog = null;

        /// <summary>
        /// Drives the wave monitor and is also one of the exporters and range-math calculators when
        /// the mode includes high speed.
        /// </summary>
        private HighSpeedWaveMonitorController highSpeedWaveMonitorController = null;

        public WorkPanelMultiIntervalTestRunner()
            : base(false)
        {

            // The controls must exist before the monitor controllers below are bound to
            // trendMonitor and waveMonitor.
            InitializeComponent();
            this.panelEvent = null;
            StatusChanged = null;

            // init
            _lowSpeedMonitorController = new LowSpeedMonitorController(this.trendMonitor,
                MelviRix.WPF.Controls.Monitor.MonitorType.NORMAL, 0);

            // init
            highSpeedWaveMonitorController = new HighSpeedWaveMonitorController(this.waveMonitor);


            // Trend cursors are sample numbers in the trend's data provider. Each one is turned
            // into a time with provider.GetTime and pushed to the wave monitor. A negative cursor
            // means it is unset, so nothing is sent.
            this.trendMonitor.CursorChangedEvent = delegate (object s, long cursorA, long cursorB)
            {
                IDataProvider smallProvider = trendMonitor.GetDataProvider();
                if (smallProvider != null)
                {
                    if (smallProvider.Tags != null)
                    {
                        if (cursorA >= 0 && cursorB >= 0)
                        {
                            DateTime cursorATime = ConvertDataNoToTime(smallProvider, cursorA);
                            DateTime cursorBTime = ConvertDataNoToTime(smallProvider, cursorB);
                            highSpeedWaveMonitorController.UpdateCursor(cursorATime, cursorBTime);
                        }
                    }
                }
            };
            // This is the reverse sync: wave cursor times come back as trend sample numbers.
            // DateTime.MinValue marks an unset cursor and is ignored.
            this.highSpeedWaveMonitorController.CursorTimeChangedEvent = delegate (object s, Tuple<DateTime, DateTime> cursorTimes)
            {
                IDataProvider smallProvider = trendMonitor.GetDataProvider();
                if (smallProvider != null)
                {
                    if (smallProvider.Tags != null)
                    {
                        if (cursorTimes.Item1 != DateTime.MinValue && cursorTimes.Item2 != DateTime.MinValue)
                        {
                            DateTime cursorATime = cursorTimes.Item1;
                            DateTime cursorBTime = cursorTimes.Item2;
                            // ConvertDataTimeToNo returns -1 when the provider has no positive
                            // interval or no tags, and the range check below then clears the
                            // cursors.
                            long cursorANo = ConvertDataTimeToNo(smallProvider, cursorATime);
                            long cursorBNo = ConvertDataTimeToNo(smallProvider, cursorBTime);
                            long curAX;
                            long curBX;
                            // The current trend cursors are read so that UpdateCursor is called
                            // only when a value actually differs.
                            this.trendMonitor.GetCursor(out curAX, out curBX);

                            // Valid sample numbers lie in [0, NextNo). For example, with NextNo
                            // 500 a time that maps to 520 falls outside that range.
                            if (cursorANo >= 0 &&
                                cursorANo < smallProvider.NextNo &&
                                cursorBNo >= 0 &&
                                cursorBNo < smallProvider.NextNo)
                            {
                                if (cursorANo != curAX || cursorBNo != curBX)
                                {
                                    this.trendMonitor.UpdateCursor(cursorANo, cursorBNo);
                                }
                            }
                            else
                            {
                                // A wave time outside the trend's recorded data clears both trend
                                // cursors instead of pinning them to a bound.
                                this.trendMonitor.UpdateCursor(-1, -1);
                            }
                        }
                    }
                }
            };

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The trend monitor is laid out again on every resize of the page.
        /// </summary>
        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            LayoutMonitorPanel();
        }

        /// <summary>
        /// Edits the formula of the row holding the clicked button. On OK, both the condition
        /// object and its expression text are replaced. The row is re-evaluated and reselected even
        /// when the dialog is cancelled.
        /// </summary>
        private void btFormula_Click(object sender, RoutedEventArgs e)
        {
            // Climbs the visual tree from the button to its DataGridRow; the row's Item is the
            // bound TestMetricItem.
            var row = GetParentObject<DataGridRow>((Button)sender);
            var metricItem = (TestMetricItem)row.Item;
            // 编辑公式
            WFormulaPanel formulaPanel = new WFormulaPanel();
            formulaPanel.SetupFormulaPanel(metricItem.TestCheckCondition);
            var dlg = new CustomDialog(Application.Current.MainWindow, Resource.IDS_EditFormula, true, formulaPanel) { Width = 670, Height = 380 };
            if (dlg.ShowDialog() == true)
            {
                metricItem.TestCheckCondition = formulaPanel.GetCurrentFormula();
                metricItem.TestFormula = metricItem.TestCheckCondition != null ? metricItem.TestCheckCondition.FormulaExpression : string.Empty;
            }

            // update
            TestMetricItem selectedItem = (TestMetricItem)row.Item;
            UpdateResult(selectedItem);
            this.dataGridResult.SelectedItem = selectedItem;
        }

        /// <summary>
        /// Copies one formula to many rows. With no selection, the first data-source row is copied
        /// to every other row. With a selection, the first selected item is copied to the rest of
        /// the selection. Each target gets its own Copy() of the condition, and a null source
        /// formula clears the targets' conditions and text.
        /// </summary>
        private void btBatchCopy_Click(object sender, RoutedEventArgs e)
        {
            IFormula formula = null;

            if (dataGridResult.SelectedItem == null)
            {
                if (((TrendStatisticTestSetting)dataModel.MISetting).dataSource.Count > 0)
                {
                    formula = ((TrendStatisticTestSetting)dataModel.MISetting).dataSource[0].TestCheckCondition;
                    for (int i = 1; i < ((TrendStatisticTestSetting)dataModel.MISetting).dataSource.Count; ++i)
                    {
                        ((TrendStatisticTestSetting)dataModel.MISetting).dataSource[i].TestFormula = formula != null ? formula.FormulaExpression : string.Empty;
                        ((TrendStatisticTestSetting)dataModel.MISetting).dataSource[i].TestCheckCondition = formula != null ? formula.Copy() : null;

                        // Each changed row is re-evaluated at once so that its result text matches
                        // the new formula.
                        UpdateResult(((TrendStatisticTestSetting)dataModel.MISetting).dataSource[i]);
                    }
                }

            }
            else
            {
                // With the selection branch, at least one item is selected, so metricItems[0]
                // exists; a single selected item changes nothing.
                var metricItems = new TestMetricItem[dataGridResult.SelectedItems.Count];
                dataGridResult.SelectedItems.CopyTo(metricItems, 0);
                formula = metricItems[0].TestCheckCondition;
                for (int i = 1; i < metricItems.Count(); ++i)
                {
                    metricItems[i].TestCheckCondition = formula != null ? formula.Copy() : null;
                    metricItems[i].TestFormula = formula != null ? formula.FormulaExpression : string.Empty;

                    UpdateResult(metricItems[i]);
                }
            }

        }

        /// <summary>
        /// Re-evaluates the row when its formula text box loses focus, so typed edits update the
        /// result text.
        /// </summary>
        private void tbFormula_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var row = GetParentObject<DataGridRow>((TextBox)sender);
            var metricItem = (TestMetricItem)row.Item;
            UpdateResult(metricItem);
        }

        /// <summary>
        /// The setting is sent to the server only when it has changed (see TryUpdateSetting), and
        /// any failure code is shown against this panel's name.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            ErrorCode ec = TryUpdateSetting();
            if (ec != ErrorCode.SUCCESS)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, (int)ec, this.Name);
            }
        }

        /// <summary>
        /// Returns the nearest visual ancestor of type T, or null when the root is reached without
        /// a match. The search starts at the parent, so obj itself is never returned.
        /// </summary>
        private T GetParentObject<T>(DependencyObject obj) where T : FrameworkElement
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
        /// Finds this test's config entry by name and type. When one is found, the script at the
        /// relative path it names is loaded into the data model. With no entry, TestScript is left
        /// as it was.
        /// </summary>
        private void SetupScript()
        {
            string testName, testType;
            dataModel.Setting.GetTestTypeInfo(out testName, out testType);
            JToken testConfig = TestConfigFile.GetTest(testName, testType);
            if (testConfig != null)
            {
                string scriptPath = testConfig["初始数据"]["脚本路径"].Value<string>();
                dataModel.TestScript = LoadTestScript(scriptPath, testConfig);
            }
        }

        /// <summary>
        /// Returns null in each failure case: a missing file leaves the content empty, a failed
        /// compile gives no assembly, and any exception is logged and swallowed.
        /// </summary>
        private ITestScript LoadTestScript(string relativePath, JToken test)
        {
            ITestScript script = null;

            string scriptContent = "";
            string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string configPath = Path.GetDirectoryName(exePath);
            // The relative path is resolved against the folder of the running executable, not the
            // current working directory.
            string fullScriptPath = Path.Combine(configPath, relativePath);
            try
            {
                if (File.Exists(fullScriptPath))
                {
                    scriptContent = File.ReadAllText(fullScriptPath);
                }
                if (scriptContent.Length > 0)
                {
                    Assembly assebmly = RunScriptTool.CompileCode(new string[] { scriptContent });
                    if (assebmly != null)
                    {
                        script = TestScriptRunner.MakeScript(assebmly, test);
                    }
                }
            }

            catch (Exception ex)
            {
                script = null;
                LogWriter.Instance.WriteToLog(ex);
            }

            return script;
        }

        /// <summary>
        /// Works out a three-state pass flag. It is null when the measured value is blank,
        /// unparsable or NaN, when there is no condition, or when the condition's parameters are
        /// invalid. For example, measure "12.5" with a condition whose CheckResult(12.5) is true
        /// gives the match text. TestResult is written only when the setting has formulas;
        /// otherwise it is left untouched.
        /// </summary>
        private void UpdateResult(TestMetricItem item)
        {
            bool? passed = null;
            if (string.IsNullOrWhiteSpace(item.MeasureValue) || item.TestCheckCondition == null)
            {
                passed = null;
            }
            else
            {
                double measuredValue;
                // If parsing fails or the parameters are invalid, passed stays null and the result
                // is cleared, not marked as failing.
                if (Double.TryParse(item.MeasureValue, out measuredValue) && item.TestCheckCondition.CheckParamValid())
                {
                    // Double.TryParse accepts "NaN", so a parsed NaN is also treated as having no
                    // result.
                    if (Double.IsNaN(measuredValue))
                    {
                        passed = null;
                    }
                    else
                    {
                        passed = item.TestCheckCondition.CheckResult(measuredValue);
                    }
                }
            }

            if (((TrendStatisticTestSetting)dataModel.MISetting).HasFormula)
            {
                string matchResult = Resource.IDS_MatchStandard;
                string notMatchResult = Resource.IDS_NoMatchStandard;
                if (!passed.HasValue)
                {
                    item.TestResult = string.Empty;
                }
                else if (passed == true)
                {
                    item.TestResult = matchResult;
                }
                else
                {
                    item.TestResult = notMatchResult;
                }
            }

            // update formula result after modification
            item.TestCheckCondition = item.TestCheckCondition;
            // The expression text is rebuilt from the condition so that the grid shows the formula
            // actually being checked.
            item.TestFormula = item.TestCheckCondition != null ? item.TestCheckCondition.FormulaExpression : string.Empty;
        }

        /// <summary>
        /// Re-evaluates every grid row; each item is cast to TestMetricItem.
        /// </summary>
        private void UpdateResult()
        {
            foreach (var item in this.dataGridResult.Items)
            {
                UpdateResult((TestMetricItem)item);
            }
        }

        private void ClearTrendMonitor()
        {
            _lowSpeedMonitorController.ClearTrendMonitor();
            highSpeedWaveMonitorController.ClearTrendMonitor();
        }

        private void LayoutMonitorPanel()
        {
            this.trendMonitor.AutoLayout();
        }

        /// <summary>
        /// The low four bits of the status hold the run state; the high four bits carry extra flags
        /// such as the stop reason tested in CheckStopCondition. NotReady shows only the start tip.
        /// Completed and Cancelled show results with the save button and switch the monitors to
        /// history mode. Every other state is treated as running.
        /// </summary>
        private void UpdateTestStatus(TestRunStatus status)
        {
            if (((int)status & 0x0F) == (int)TestRunStatus.NotReady)
            {
                this.labelStartTestTip.Visibility = Visibility.Visible;
                this.panelTitleBar.Visibility = Visibility.Hidden;
                this.monitorPanel.Visibility = Visibility.Hidden;
                this.dataGridResult.Visibility = Visibility.Hidden;
                this.btnSave.Visibility = Visibility.Hidden;
            }
            else if (((int)status & 0x0F) == (int)TestRunStatus.Completed ||
                     ((int)status & 0x0F) == (int)TestRunStatus.Cancelled)
            {
                this.labelStartTestTip.Visibility = Visibility.Hidden;
                this.panelTitleBar.Visibility = Visibility.Visible;
                this.monitorPanel.Visibility = Visibility.Visible;
                // The grid and the save button collapse when the setting has no metric rows.
                this.dataGridResult.Visibility = ((TrendStatisticTestSetting)dataModel.MISetting).dataSource.Count > 0 ?
                    Visibility.Visible : Visibility.Collapsed;
                this.btnSave.Visibility = ((TrendStatisticTestSetting)dataModel.MISetting).dataSource.Count > 0 ?
                    Visibility.Visible : Visibility.Collapsed;

                SetMode(false);


            }//Running
            else
            {
                this.labelStartTestTip.Visibility = Visibility.Hidden;
                this.panelTitleBar.Visibility = Visibility.Visible;
                this.monitorPanel.Visibility = Visibility.Visible;
                this.dataGridResult.Visibility = ((TrendStatisticTestSetting)dataModel.MISetting).dataSource.Count > 0 ?
                    Visibility.Visible : Visibility.Collapsed;
                // Saving is hidden while running. Settings are saved by Stop instead.
                this.btnSave.Visibility = Visibility.Hidden;


                // Running switches both monitors to realtime display.
                SetMode(true);

                //这里不要清起停标志，如gui正好打开，数据已经停止，不应该清起停标志
                this._lowSpeedMonitorController.ClearLowSpeedTrendPanelAlarmAck();
            }

            // Visibility has changed above, so the trend monitor is laid out again.
            LayoutMonitorPanel();
        }

        /// <summary>
        /// Notifies the user only when the test stopped and the high four bits say the complete
        /// condition caused the stop. Other stop reasons show nothing here.
        /// </summary>
        private void CheckStopCondition(TestRunStatus status)
        {
            if (((int)status & 0x0F) == (int)TestRunStatus.Stopped &&
                ((int)status & 0xF0) == (int)TestRunStatus.StopByComplete)
            {
                MessageDialog.ShowMessage(Application.Current.MainWindow, (int)ErrorCode.TEST_RUNNER_STOPPED_BY_COMPLETE_CONDITION);
            }
        }

        /// <summary>
        /// Keeps both monitors in the same mode: true means realtime, false means browsing recorded
        /// data.
        /// </summary>
        public void SetMode(bool isRealtime)
        {
            trendMonitor.SetMode(isRealtime);
            highSpeedWaveMonitorController.SetRealTimeMode(isRealtime);
        }

        /// <summary>
        /// StoreTestSetting reports whether anything changed. Only then is a silent update sent, so
        /// an unchanged setting returns SUCCESS without a service call.
        /// </summary>
        private ErrorCode TryUpdateSetting()
        {
            ErrorCode result = ErrorCode.SUCCESS;
            bool isDirty = dataModel.StoreTestSetting();

            if (isDirty)
            {
                result = TestServer.TestServiceExecutor.Execute(
                    delegate (TestServer.TestServiceClient client)
                    {
                        client.UpdateTestSilently(dataModel.MISetting.GetCompleteSetting());
                    });
            }

            return result;
        }


        /// <summary>
        /// The silent flag chooses UpdateTestSilently over UpdateTest. Stop calls this with the
        /// default, non-silent path.
        /// </summary>
        private ErrorCode SaveContent(bool silient = false)
        {
            ErrorCode ec = TestServer.TestServiceExecutor.Execute(
                delegate (TestServer.TestServiceClient client)
                {
                    if (!silient)
                    {
                        client.UpdateTest(this.dataModel.MISetting.GetCompleteSetting());
                    }
                    else
                    {
                        client.UpdateTestSilently(dataModel.MISetting.GetCompleteSetting());
                    }
                });

            return ec;
        }

        /// <summary>
        /// The result is whatever the provider writes to the out parameter for that sample number.
        /// </summary>
        private static DateTime ConvertDataNoToTime(IDataProvider provider, Int64 no)
        {
            DateTime dt = DateTime.MinValue;
            provider.GetTime(no, out dt);
            return dt;
        }

        /// <summary>
        /// Maps a time to a sample number as seconds since OriginTime divided by Interval, plus
        /// OriginNo, truncated toward zero. Example: OriginNo 100, Interval 0.5 s, 3.2 s after
        /// origin gives 6.4 + 100 = 106.4, so 106. The result is -1 when the provider is null or
        /// has no tags, a non-positive interval or no tags counted. Times before the origin can
        /// give values the callers must range-check.
        /// </summary>
        private static Int64 ConvertDataTimeToNo(IDataProvider provider, DateTime time)
        {
            Int64 no = -1;
            if (provider != null)
            {
                if (provider.Tags != null)
                {
                    if (provider.Interval > 0 && provider.TagNum > 0)
                    {
                        no = (long)((time - provider.OriginTime).TotalSeconds / provider.Interval + provider.OriginNo);
                    }
                }
            }
            return no;
        }


        #region 接口实现

        /// <summary>
        /// Opens the test. On success it sets up the device status list, clears both monitors,
        /// loads the script, binds the result grid and sets the DataContext. It then sizes the
        /// monitor rows by mode. On failure only the error is shown.
        /// </summary>
        public override void Open()
        {
            ErrorCode ec = dataModel.OpenTest();
            if (ec == ErrorCode.SUCCESS)
            {
                //open monitor settings
                SetupDeviceStatusList(trendMonitor, true);


                //clear monitor
                ClearTrendMonitor();

                //SetupScript
                SetupScript();

                dataGridResult.ItemsSource = ((TrendStatisticTestSetting)dataModel.MISetting).dataSource;
                DataContext = dataModel;

                // The wave row is shown for HighSpeed and LowHighSpeed, and the trend row is shown
                // for every mode except HighSpeed, so LowHighSpeed splits the space equally
                // between both star rows.
                if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed ||
                    dataModel.TestMode == MultiIntervalTestMode.LowHighSpeed)
                {
                    this.rdWaveMonitor.Height = new GridLength(1, GridUnitType.Star);
                    waveMonitor.Visibility = Visibility.Visible;
                    highSpeedWaveMonitorController.RefreshDataFileFolder(false, true);
                }
                else
                {
                    this.rdWaveMonitor.Height = new GridLength(0, GridUnitType.Pixel);
                    waveMonitor.Visibility = Visibility.Collapsed;
                }
                if (dataModel.TestMode != MultiIntervalTestMode.HighSpeed)
                {
                    this.rdTrendMonitor.Height = new GridLength(1, GridUnitType.Star);
                    this.trendMonitor.Visibility = Visibility.Visible;
                }
                else
                {
                    this.rdTrendMonitor.Height = new GridLength(0, GridUnitType.Pixel);
                    this.trendMonitor.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, (int)ec);
            }
        }

        /// <summary>
        /// Stops trend acquisition before closing the test, then returns the panel to its NotReady
        /// layout and resets the monitor before the base close.
        /// </summary>
        public override void Close()
        {
            trendMonitor.Stop();

            dataModel.CloseTest();
            UpdateTestStatus(TestRunStatus.NotReady);

            trendMonitor.Reset();

            base.Close();
        }

        /// <summary>
        /// Must run before Open or Start. It builds the data model, hands the wave monitor its own
        /// sub-model and wires every data-model and monitor event this panel reacts to.
        /// </summary>
        public override void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            this.dataModel = new WorkPanelMultiIntervalTestRunnerDataModel(serverDataModel, node, mode);

            SetupDataModel(this.dataModel);

            highSpeedWaveMonitorController.SetupDataModel(this.dataModel.GetHighSpeedWaveMonitorDataModel());

            // change current model
            dataModel.OnStatusChanged = delegate (object sender, TestRunStatus oldStatus, TestRunStatus newStatus)
            {
                // The layout, stop notice and StatusChanged are refreshed unless the test is
                // finished with neither trend nor wave data ready. In that case the screen keeps
                // its current state.
                if (!dataModel.IsTestFinished() ||
                    dataModel.GetDataProvider() != null ||
                    dataModel.IsWaveDataProviderReady())
                {
                    UpdateTestStatus(dataModel.TestStatus);
                    CheckStopCondition(dataModel.TestStatus);
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, null);
                    }
                }

                // On the specific change from Running to a finished state with a valid wave
                // device, the status is refreshed again. Unless the mode is LowSpeed, the wave
                // data file info is also loaded so the finished waves can be browsed.
                if (oldStatus == TestRunStatus.Running &&
                    TestRunnerStatusHelper.IsTestFinished(newStatus) &&
                    dataModel.IsWaveDeviceValid())
                {

                    UpdateTestStatus(dataModel.TestStatus);
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, null);
                    }
                    if (dataModel.TestMode != MultiIntervalTestMode.LowSpeed)
                    {
                        ErrorCode ec = highSpeedWaveMonitorController.LoadWaveDataFileInfo(true, "");
                        if (ec != ErrorCode.SUCCESS)
                        {
                            MessageDialog.ShowError(Application.Current.MainWindow, (int)ec);
                        }
                    }
                }
            };

            dataModel.SettingChangeEvent = delegate (object sender, EventArgs e)
            {
                // A changed setting may hold a new metric collection, so the grid is rebound to
                // it.
                dataGridResult.ItemsSource = ((TrendStatisticTestSetting)dataModel.MISetting).dataSource;
            };

            // Raised when instruments report communication errors at start. Declining to continue
            // cancels the test.
            this.dataModel.OnTestStartTimeout += (a, b) =>
            {
                if (!MessageDialog.ShowWarning(Application.Current.MainWindow, "试验连接的仪表中有通信错误，是否继续测试？"))
                {
                    Cancel();
                    return;
                }
            };

            dataModel.RunScriptErrorEvent += delegate (object sender, string msg)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, msg);
            };

            dataModel.OnScriptMessagEvent += delegate (object sender, EventArgs e)
            {
                // A dialog is created only when the script asks for the message to be shown; the
                // reference is kept so Stop and Cancel can hide it.
                Script.Message msg = this.dataModel.ScriptMessage;
                if (msg.showMessage)
                {
                    messageDialog = new ScriptMessageDialog();
                    messageDialog.ShowDialog(Application.Current.MainWindow, msg);
                }
            };

            // The handler is queued on the application dispatcher so Stop and the error dialog run
            // on the UI thread. It acts only while the test is still running, so a late event
            // after stopping does nothing.
            highSpeedWaveMonitorController.DataMissedEvent = delegate (object sender, EventArgs e)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (dataModel.IsTestRunning())
                    {
                        this.Stop();
                        MessageDialog.ShowError(Application.Current.MainWindow, (int)ErrorCode.HISPEED_DATAMISSED);
                    }
                }));
            };

            // Unlike data loss, low disk space stops the test without checking whether it is
            // running.
            dataModel.LackDiskSpaceEvent = delegate (object sender, EventArgs e)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Stop();
                    MessageDialog.ShowError(Application.Current.MainWindow, "由于剩余磁盘空间不足，测试自动停止。");
                }));
            };

            this.panelEvent = panelEvent;
            this.showDataBlockView = !serverDataModel.AppSetting.HideDataLoadProcess;

            // for auto layout if monitor is first shown
            labelStartTestTip.Visibility = Visibility.Hidden;
            // The grid stays unbound until Open binds the metric collection.
            dataGridResult.ItemsSource = null;

            // important, update DIP value
            DataContext = this.dataModel;
        }

        /// <summary>
        /// Only these two setting subtypes are handled by this panel.
        /// </summary>
        public override bool IsSupportedSubType(string subType)
        {
            return subType == "MultiIntervalTestSetting" ||
                   subType == "MultiIntervalManualTestSetting";
        }

        /// <summary>
        /// A test with no device can always be closed; one with a device cannot be closed while it
        /// is running.
        /// </summary>
        public override bool CanClose()
        {
            bool result = true;
            if (((TrendWaveStatisticTestSetting)dataModel.MISetting).Device != null)
            // test has devices
            {
                result = !dataModel.IsTestRunning();
            }
            return result;
        }

        /// <summary>
        /// start test
        /// </summary>
        /// <returns></returns>
        public ErrorCode Start()
        {
            // Both monitors are cleared first. The test starts only if there are usable group
            // channels or a valid wave device.
            ErrorCode ec = ErrorCode.SUCCESS;
            ClearTrendMonitor();
            // Assignment, not +=, so starting again replaces the auto-stop handler instead of
            // adding another one.
            dataModel.OnTestAutoStopEvent = (s, e) => Stop();

            if (!dataModel.IsEmptyGroupChannel() || dataModel.IsWaveDeviceValid())
            {
                ec = dataModel.StartTest();
            }
            else
            {
                ec = ErrorCode.MULTIINTERVAL_NO_VALID_CHANNEL;
            }
            // When the app setting RealtimeTrendShareY is exactly "1", the display min/max is
            // reset after a successful start.
            string shareYString = ConfigurationManager.AppSettings["RealtimeTrendShareY"];
            if (ec == ErrorCode.SUCCESS && shareYString == "1")
            {
                dataModel.ResetDisplayMinMax();
            }
            if (ec == ErrorCode.SUCCESS)
            {
                // Any mode with high-speed data clears the test folder and re-reads it for the new
                // run.
                if (dataModel.TestMode != MultiIntervalTestMode.LowSpeed)
                {
                    dataModel.ClearTestFolder();
                    highSpeedWaveMonitorController.RefreshDataFileFolder(true, false);
                }
            }
            this.testStartTime = DateTime.Now;
            return ec;
        }

        public ErrorCode Stop()
        {
            this.trendMonitor.StopAlarmSound();
            // Moving keyboard focus to a dummy box ends any formula edit in progress, so its
            // lost-focus handler runs before the results are read.
            tbDummy.Focus();
            ((TrendStatisticTestSetting)dataModel.MISetting).dataSource = dataGridResult.ItemsSource as ObservableCollection<TestMetricItem>;
            // The grid's collection is written back to the setting and every row is re-evaluated
            // before saving. The as-cast gives null if the grid holds any other collection type.
            UpdateResult();


            //stop manually for high speed mode
            if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed)
            {
                // In HighSpeed mode the status and start/end times are filled in here, so the
                // saved setting records a completed run.
                this.dataModel.MISetting.Setting.Status = TestRunStatus.Completed;
                this.dataModel.MISetting.Setting.StartTime = this.testStartTime;
                this.dataModel.MISetting.Setting.EndTime = DateTime.Now;
                dataModel.TestStatus = TestRunStatus.Completed;
            }

            // 隐藏消息框
            if (messageDialog != null)
            {
                messageDialog.HideDialog();
            }

            // 更新试验设置
            ErrorCode ec = SaveContent();


            // 停止试验
            if (ec == ErrorCode.SUCCESS)
            {
                // The test is stopped only if the save succeeded; otherwise the save's error code
                // is returned and the test keeps running.
                ec = dataModel.StopTest();
            }

            return ec;
        }

        /// <summary>
        /// A running test is cancelled; any other state is reset. The alarm sound and any script
        /// message are cleared either way.
        /// </summary>
        public ErrorCode Cancel()
        {
            this.trendMonitor.StopAlarmSound();
            ErrorCode ec = ErrorCode.SUCCESS;
            if (dataModel.IsTestRunning())
            {
                ec = dataModel.CancelTest();
            }
            else
            {
                ec = dataModel.ResetTest();
            }
            if (messageDialog != null)
            {
                messageDialog.HideDialog();
            }
            return ec;
        }

        /// <summary>
        /// Exports the settings, then adds one exporter for each monitor the mode uses, all with
        /// the same path and Guid.Empty as the tag. LowHighSpeed therefore queues both the trend
        /// and wave exporters.
        /// </summary>
        public void ExportBinary(string path)
        {
            dataModel.ExportSettingBinary(path);
            int capacity = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();

            List<string> pathes = new List<string>();
            List<IBinaryExporter> exporters = new List<IBinaryExporter>();
            List<Guid> specifiedTags = new List<Guid>();

            if (dataModel.TestMode == MultiIntervalTestMode.LowSpeed ||
               dataModel.TestMode == MultiIntervalTestMode.LowHighSpeed)
            {
                pathes.Add(path);
                exporters.Add(this._lowSpeedMonitorController);
                specifiedTags.Add(Guid.Empty);
            }

            if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed ||
                dataModel.TestMode == MultiIntervalTestMode.LowHighSpeed)
            {
                pathes.Add(path);
                exporters.Add(this.highSpeedWaveMonitorController);
                specifiedTags.Add(Guid.Empty);
            }

            ExportBinaryAsync(pathes, exporters, specifiedTags, capacity);
        }

        /// <summary>
        /// A single-monitor mode exports with no file suffix. Any other mode exports the trend with
        /// suffix "-1" and the wave with "-2", so the two CSV files have different names.
        /// </summary>
        public void ExportCSV(CSVExportSetting csvSetting)
        {
            int capacity = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();

            List<ICSVExporter> monitors = new List<ICSVExporter>();
            List<string> suffixes = new List<string>();//csv suffixes

            if (dataModel.TestMode == MultiIntervalTestMode.LowSpeed)
            {
                monitors.Add(this._lowSpeedMonitorController);
                suffixes.Add("");
            }
            else if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed)
            {
                monitors.Add(this.highSpeedWaveMonitorController);
                suffixes.Add("");
            }
            else
            {
                monitors.Add(this._lowSpeedMonitorController);
                suffixes.Add("-1");
                monitors.Add(this.highSpeedWaveMonitorController);
                suffixes.Add("-2");
            }


            ExportCSVAsync(csvSetting, monitors, suffixes, capacity, dataModel.MakeTestDeviceList(), dataModel.Setting.Tester);
        }

        public void MakeStatistic()
        {
        }

        /// <summary>
        /// With no path given, the image goes into the work folder under the setting's trend
        /// picture name. Only the low-speed trend monitor is drawn.
        /// </summary>
        public void ExportImage(string path = "")
        {
            if (path == "")
            {
                path = Path.Combine(dataModel.WorkFolder, dataModel.Setting.MakeTrendPicFileName());
            }

            _lowSpeedMonitorController.ExportImage(path, dataModel.GetDeviceInfo());
        }

        public void MakeReportData(JToken obj, SystemData sysData)
        {
            dataModel.GenerateReport(sysData, obj);
        }

        #endregion

        #region 属性
        /// <summary>
        /// Capability flags read by the host; statistics and reports are not offered by this panel.
        /// </summary>
        public bool CanMakeStatistic()
        {
            return false;
        }

        public bool CanExportCSV()
        {
            return true;
        }

        public bool CanExportBinary()
        {
            return true;
        }

        public bool CanMakeRangeMath()
        {
            return true;
        }

        public bool CanMakeReport()
        {
            return false;
        }

        #endregion

        /// <summary>
        /// Mirrors the mode rules used for binary export: the trend monitor for modes with
        /// low-speed data, the wave monitor for modes with high-speed data, and both for
        /// LowHighSpeed.
        /// </summary>
        protected override List<IRangeMathCalculator> GetRangeMathCalculators()
        {
            List<IRangeMathCalculator> rangeCalculators = new List<IRangeMathCalculator>();
            if (dataModel.TestMode == MultiIntervalTestMode.LowSpeed || dataModel.TestMode == MultiIntervalTestMode.LowHighSpeed)
            {
                rangeCalculators.Add(this._lowSpeedMonitorController);
            }
            if (dataModel.TestMode == MultiIntervalTestMode.HighSpeed || dataModel.TestMode == MultiIntervalTestMode.LowHighSpeed)
            {
                rangeCalculators.Add(this.highSpeedWaveMonitorController);
            }
            return rangeCalculators;
        }
    }
}

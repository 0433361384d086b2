/*
 * Runs a test panel that shows one test's data on two trend charts, a main one and a dual one,
 * beside a grid of metric rows that are checked against formulas. Setup builds the data model and
 * connects its status, setting, script and timeout events to the UI. Open then loads the test, the
 * device list, the script and the grid rows, and Start, Stop and Cancel drive the run through the
 * data model. The constructor links the two charts so that moving the cursor on one moves the
 * other to the same time, and maximizing one chart hides the other's grid row. Exports and range
 * math take the two chart controllers in main-then-dual order.
 */
using CustomWindow;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel.Common;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelviRix.Test.Panel
{
    // 双中速曲线测试
    public partial class WorkPanelDualIntervalTestRunner : CommonTestRunnerPanelBase, ITestRunner
    {
        // 数据类
        private WorkPanelDualIntervalTestRunnerDataModel dataModel;

        // 试验启动时间
        private DateTime testStartTime = DateTime.MinValue;

        // 启动和暂停事件
        private PanelEventHandler panelEvent = null;

        // 消息对话框
        private ScriptMessageDialog messageDialog;

        // 双曲线显示控件管理类
        private LowSpeedMonitor.LowSpeedMonitorController _dualLowSpeedMonitorController;

        // 试验面板
        public WorkPanelDualIntervalTestRunner():base(false)
        {
            InitializeComponent();
            // Both callbacks start empty. Setup later stores the panel event, and callers attach
            // StatusChanged, which the status handler checks for null before invoking.
            panelEvent = null;
            StatusChanged = null;

            // Each chart gets its own controller. The main controller uses kNone with index 0 and
            // the dual controller uses kDual with index 1. The export, CSV and range-math lists
            // later in this class keep the same main-then-dual order.
            _lowSpeedMonitorController = new LowSpeedMonitor.LowSpeedMonitorController(trendMonitor,
                WPF.Controls.Monitor.MonitorType.kNone, 0);
            _dualLowSpeedMonitorController = new LowSpeedMonitor.LowSpeedMonitorController(dualTrendMonitor,
                WPF.Controls.Monitor.MonitorType.kDual, 1);

            // Both charts open the same display-setting dialog, because the setting is edited as
            // one full setting that covers both charts.
            trendMonitor.DetailSettingEvent = new EventHandler((s, args) =>
            {
                OnEditDisplaySetting(s, args);
            });
            // Cursor numbers are sample indexes in each chart's own provider, so they are mapped
            // through time. For example, main cursor 40 becomes a time on the main provider, and
            // that time becomes an index on the dual provider.
            trendMonitor.CursorChangedEvent = new WPF.Controls.Monitor.TrendCursorChangedEvent((s, cursorA, cursorB) => {
                IDataProvider dataProviderOfTrend = trendMonitor.GetDataProvider();
                IDataProvider dataProviderOfDualTrend = dualTrendMonitor.GetDataProvider();
                // 主监控显示光标改变时，同步另一监控显示光标
                if (dataProviderOfTrend != null && dataProviderOfDualTrend != null
                    && dataProviderOfTrend.Tags != null
                    && dataProviderOfDualTrend.Tags != null
                    && cursorA >= 0 && cursorB >= 0) {
                    DateTime timeA = ConvertDataNoToTime(dataProviderOfTrend, cursorA);
                    DateTime timeB = ConvertDataNoToTime(dataProviderOfTrend, cursorB);
                    long newCursorA = ConvertDataTimeToNo(dataProviderOfDualTrend, timeA);
                    long newCursorB = ConvertDataTimeToNo(dataProviderOfDualTrend, timeB);
                    long oldCursorA;
                    long oldCursorB;
                    dualTrendMonitor.GetCursor(out oldCursorA, out oldCursorB);
                    // Mapped cursors are applied only when both fall inside the dual provider's
                    // range of 0 to NextNo minus 1. When neither cursor moved, no update call is
                    // made.
                    if (newCursorA >= 0 && newCursorA < dataProviderOfDualTrend.NextNo
                        && newCursorB >= 0 && newCursorB < dataProviderOfDualTrend.NextNo) {
                        if (newCursorA != oldCursorA || newCursorB != oldCursorB) {
                            dualTrendMonitor.UpdateCursor(newCursorA, newCursorB);
                        }
                    }
                }
            });
            // Maximizing the main chart gives the dual chart's row zero pixels, so the main chart
            // fills the grid. Restoring gives that row back its one-star share.
            trendMonitor.MaxWindowEvent = new EventHandler((s, e) => {
                rdDualTrendMonitor.Height = new GridLength(0, GridUnitType.Pixel);
            });
            trendMonitor.RestoreWindowEvent = new EventHandler((s, e) => {
                rdDualTrendMonitor.Height = new GridLength(1, GridUnitType.Star);
            });
            dualTrendMonitor.DetailSettingEvent = new EventHandler((s, args) =>
            {
                OnEditDisplaySetting(s, args);
            });
            // This handler mirrors the main chart's handler in the other direction. Dual-chart
            // indexes become times, and those times become main-chart indexes.
            dualTrendMonitor.CursorChangedEvent = new WPF.Controls.Monitor.TrendCursorChangedEvent((s, cursorA, cursorB) => {
                IDataProvider dataProviderOfTrend = trendMonitor.GetDataProvider();
                IDataProvider dataProviderOfDualTrend = dualTrendMonitor.GetDataProvider();
                // 另一监控显示光标改变时，同步主监控显示光标
                if (dataProviderOfTrend != null && dataProviderOfDualTrend != null
                    && dataProviderOfTrend.Tags != null
                    && dataProviderOfDualTrend.Tags != null
                    && cursorA >= 0 && cursorB >= 0) {
                    DateTime timeA = ConvertDataNoToTime(dataProviderOfDualTrend, cursorA);
                    DateTime timeB = ConvertDataNoToTime(dataProviderOfDualTrend, cursorB);
                    long newCursorA = ConvertDataTimeToNo(dataProviderOfTrend, timeA);
                    long newCursorB = ConvertDataTimeToNo(dataProviderOfTrend, timeB);
                    long oldCursorA;
                    long oldCursorB;
                    trendMonitor.GetCursor(out oldCursorA, out oldCursorB);
                    // The mapped cursors are bounded by the main provider's NextNo here, not by
                    // the dual provider's.
                    if (newCursorA >= 0 && newCursorA < dataProviderOfTrend.NextNo
                        && newCursorB >= 0 && newCursorB < dataProviderOfTrend.NextNo) {
                        if (newCursorA != oldCursorA || newCursorB != oldCursorB) {
                            trendMonitor.UpdateCursor(newCursorA, newCursorB);
                        }
                    }
                }
            });
            // Maximizing the dual chart collapses the main chart's row to zero pixels. Restoring
            // gives that row back its one-star share.
            dualTrendMonitor.MaxWindowEvent = new EventHandler((s, e) => {
                rdTrendMonitor.Height = new GridLength(0, GridUnitType.Pixel);
            });

            dualTrendMonitor.RestoreWindowEvent = new EventHandler((s, e) => {
                rdTrendMonitor.Height = new GridLength(1, GridUnitType.Star);
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Both charts re-run their layout whenever the panel is resized.
            LayoutMonitorPanel();
        }

        /// <summary>
        /// Edits go to a clone of the full display setting, so cancelling the dialog leaves the
        /// stored setting unchanged. On OK, the clone becomes the full setting and is split into
        /// one setting for each chart. Both charts are then set up again with the current running
        /// and finished state, and their marks are reloaded.
        /// </summary>
        private void OnEditDisplaySetting(object sender, EventArgs e) {
            var provider = dataModel.GetDataProvider();
            var dualProvider = dataModel.GetDualDataProvider();
            DisplaySetting originSetting = dataModel.GetFullDisplaySetting();
            // The dialog opens only when both providers and a full setting exist. Otherwise the
            // event does nothing.
            if (provider != null && originSetting != null && dualProvider != null) {
                int activeGroupNo = 0;
                DisplaySetting newSetting = DisplaySettingHelper.Clone(originSetting);
                DisplaySettingPanel setupPanel = new DisplaySettingPanel(2, 1000, 1);
                // The provider order is main then dual, and SelectTagInMonitorGroup depends on it:
                // group 0 maps to the first provider.
                List<IDataProvider> providers = new List<IDataProvider>(){ provider, dualProvider };
                setupPanel.Setup(providers, newSetting, originSetting.labelMode, 
                    activeGroupNo, true, SelectTagInMonitorGroup);
                bool? dialogResult = new CustomDialog(Application.Current.MainWindow,
                    Resource.IDS_DisplaySetting, true, setupPanel, (result) => {
                        return true;
                    }) {
                    Width = 1000,
                    Height = 530
                }.ShowDialog();
                if (dialogResult.HasValue && dialogResult.Value) {
                    activeGroupNo = setupPanel.ActiveGroupNo;
                    originSetting = newSetting;
                    dataModel.SetFullDisplaySetting(originSetting);
                    DisplaySetting trendDisplaySetting;
                    DisplaySetting dualTrendDisplaySetting;
                    dataModel.MakeDualDisplaySetting(originSetting, out trendDisplaySetting, out dualTrendDisplaySetting);
                    trendMonitor.Setup(provider, trendDisplaySetting, dataModel.IsTestRunning(), 
                        dataModel.IsTestFinished());
                    dualTrendMonitor.Setup(dualProvider, dualTrendDisplaySetting, dataModel.IsTestRunning(), 
                        dataModel.IsTestFinished());
                    _lowSpeedMonitorController.ReloadMarks();
                    _dualLowSpeedMonitorController.ReloadMarks();
                }
            }
        }

        /// <summary>
        /// Tag picker used by the display-setting panel. Group 0 lists tags from the first provider
        /// and any other group number lists tags from the second, so the providers list needs two
        /// entries whenever groupNo is not 0. On OK, the result holds the newly picked tag, or
        /// nothing if none was picked. On cancel, it holds the tag passed in, or is empty when that
        /// tag is null.
        /// </summary>
        public static List<TagInfo> SelectTagInMonitorGroup(List<IDataProvider> providers,
            TagInfo selectedTag, LabelMode mode, int groupNo,
            GetTagGroupNameHandler groupTypeFunc = null, bool reused = false) {
            List<IDataProvider> temp = new List<IDataProvider>();
            if (groupNo == 0) {
                temp.Add(providers[0]);
            }
            else {
                temp.Add(providers[1]);
            }
            TagSelectPanel tagSelect = new TagSelectPanel(temp, selectedTag, mode);
            CustomDialog tagSelectDialog = new CustomDialog(Application.Current.MainWindow,
                Resource.IDS_Channel, false, tagSelect, null) {
                Width = 520,
                Height = 400
            };
            // The picker panel is given its dialog as owner before the dialog is shown.
            tagSelect.SetOwner(tagSelectDialog);
            List<TagInfo> selectedTags = new List<TagInfo>();
            bool? dialogResult = tagSelectDialog.ShowDialog();
            if (dialogResult.HasValue && dialogResult.Value) {
                if (tagSelect.selectedTag != null) {
                    selectedTags.Add(tagSelect.selectedTag);
                }
            }
            else {
                if (selectedTag != null) {
                    selectedTags.Add(selectedTag);
                }
            }
            return selectedTags;
        }

        /// <summary>
        /// The clicked button is mapped to the metric row that holds it, and the formula editor
        /// opens with that row's condition. The comparison with true treats a closed dialog, which
        /// gives null, like cancel. The row is re-evaluated and reselected whatever the dialog
        /// returned.
        /// </summary>
        private void btFormula_Click(object sender, RoutedEventArgs e) {
            DataGridRow parentRow = GetParentObject<DataGridRow>((Button)sender);
            TestMetricItem metricItem = (TestMetricItem)parentRow.Item;
            WFormulaPanel formulaPanel = new WFormulaPanel();
            formulaPanel.SetupFormulaPanel(metricItem.TestCheckCondition);
            string title = Resource.IDS_EditFormula;
            bool? dialogResult = new CustomWindow.CustomDialog(Application.Current.MainWindow,
                title, true, formulaPanel, null) {
                Width = 670,
                Height = 380
            }.ShowDialog();
            if (dialogResult == true) {
                metricItem.TestCheckCondition = formulaPanel.GetCurrentFormula();
                // TestFormula mirrors the condition's expression text. It becomes empty when the
                // editor returns no condition.
                metricItem.TestFormula = metricItem.TestCheckCondition != null ? metricItem.TestCheckCondition.FormulaExpression : string.Empty;
            }
            TestMetricItem item = (TestMetricItem)parentRow.Item;
            UpdateResult(item);
            this.dataGridResult.SelectedItem = item;
        }

        /// <summary>
        /// Copies one row's check condition to other rows. With nothing selected, the first row of
        /// the whole setting is the source and every later row is a target. With a selection, the
        /// first selected item is the source and the other selected items are the targets. Each
        /// target gets its own Copy() of the condition. A null source clears the targets'
        /// conditions and sets their formula text to empty. Each target is re-evaluated afterwards.
        /// </summary>
        private void btBatchCopy_Click(object sender, RoutedEventArgs e) {
            IFormula copyCondition = null;
            if (this.dataGridResult.SelectedItem == null) {
                if (((TrendStatisticTestSetting)dataModel.DISetting).dataSource.Count > 0) {
                    copyCondition = ((TrendStatisticTestSetting)dataModel.DISetting).dataSource[0].TestCheckCondition;
                    for (int i = 1; i < ((TrendStatisticTestSetting)dataModel.DISetting).dataSource.Count; i++) {
                        ((TrendStatisticTestSetting)dataModel.DISetting).dataSource[i].TestFormula = copyCondition != null ? copyCondition.FormulaExpression : string.Empty;
                        ((TrendStatisticTestSetting)dataModel.DISetting).dataSource[i].TestCheckCondition = copyCondition != null ? copyCondition.Copy() : null;
                        UpdateResult(((TrendStatisticTestSetting)dataModel.DISetting).dataSource[i]);
                    }
                }
            }
            else {
                // Selection order decides the source: whichever item comes first in SelectedItems
                // is copied to the rest.
                TestMetricItem[] selectedItems = new TestMetricItem[dataGridResult.SelectedItems.Count];
                dataGridResult.SelectedItems.CopyTo(selectedItems, 0);
                copyCondition = selectedItems[0].TestCheckCondition;
                for(int i = 1; i < selectedItems.Count(); i++) {
                    selectedItems[i].TestCheckCondition = copyCondition != null ? copyCondition.Copy() : null;
                    selectedItems[i].TestFormula = copyCondition != null ? copyCondition.FormulaExpression : string.Empty;
                    UpdateResult(selectedItems[i]);
                }
            }
        }

        /// <summary>
        /// Leaving a formula text box re-evaluates its row. Stop relies on this when it moves focus
        /// away before saving.
        /// </summary>
        private void tbFormula_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            DataGridRow parentRow = GetParentObject<DataGridRow>((TextBox)sender);
            TestMetricItem item = (TestMetricItem)parentRow.Item;
            UpdateResult(item);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Saves to the local store and then pushes the setting to the server silently. Only a
            // non-zero code shows an error dialog, which is tagged with this panel's name.
            ErrorCode code = TryUpdateSetting();
            if (code != (ErrorCode)MessageDefine.MsgNoError)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, (int)code, this.Name);
            }
        }

        /// <summary>
        /// Walks up the visual tree, starting from the element's parent. It returns the nearest
        /// ancestor of type T, or null when the root is reached without a match.
        /// </summary>
        private T GetParentObject<T>(DependencyObject obj) where T : FrameworkElement {
            DependencyObject current = VisualTreeHelper.GetParent(obj);
            while (current != null) {
                if (current is T)
                    return (T)current;

                current = VisualTreeHelper.GetParent(current);
            }

            return default(T);
        }

        /// <summary>
        /// 配置试验脚本
        /// </summary>
        private void SetupScript() {
            string reportMask;
            string peroid;
            // The report mask and period together select this test's entry in the test
            // configuration file. When no entry exists, the current script is left unchanged.
            dataModel.Setting.GetTestTypeInfo(out reportMask, out peroid);
            JToken config = TestConfigFile.GetTest(reportMask, peroid);
            if (config != null) {
                // The script path is read from a nested entry under the config's initial-data
                // section. The whole config entry is then passed along for the script to use.
                string path = (string)config["初始数据"]["脚本路径"];
                dataModel.TestScript = LoadTestScript(path, config);
            }
        }

        /// <summary>
        /// 载入试验脚本
        /// </summary>
        /// <param name="relativePath">相对路径</param>
        /// <returns>试验脚本接口</returns>
        private ITestScript LoadTestScript(string relativePath, JToken test) {
            ITestScript testScript = null;
            string code = "";

            // 载入脚本代码
            string absolutePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), relativePath);
            try {
                // A missing file leaves the code empty, so compiling is skipped and null is
                // returned.
                if (System.IO.File.Exists(absolutePath)) {
                    code = System.IO.File.ReadAllText(absolutePath);
                }

                // 编译代码
                if (code.Length > 0) {
                    // The script source is compiled at run time. A script instance is built only
                    // when compilation gives back an assembly.
                    var asm = RunScriptTool.CompileCode(new string[] { code });
                    if (asm != null) {
                        testScript = TestScriptRunner.MakeScript(asm, test);
                    }
                }
            }
            catch (Exception ex) {
                testScript = null;
                LogWriter.Instance.WriteToLog(ex);
            }

            return testScript;
        }

        /// <summary>
        /// The check result has three states. It is null when the measured value is blank, has no
        /// condition, cannot be parsed, is NaN, or the condition's parameters are invalid.
        /// Otherwise it is the condition's verdict. For example, "12.5" with a valid condition
        /// gives CheckResult(12.5), while "abc" gives an empty result.
        /// </summary>
        private void UpdateResult(TestMetricItem item) {
            bool? testResult = null;
            if (string.IsNullOrWhiteSpace(item.MeasureValue) || item.TestCheckCondition == null) {
                testResult = null;
            }
            else {
                double result;
                if (double.TryParse(item.MeasureValue, out result) &&
                    item.TestCheckCondition.CheckParamValid()) {
                    if (double.IsNaN(result)) {
                        testResult = null;
                    }
                    else {
                        testResult = item.TestCheckCondition.CheckResult(result);
                    }
                }
            }
            // The result text is written only when the setting has a formula. Otherwise TestResult
            // keeps whatever value it had.
            if (((TrendStatisticTestSetting)dataModel.DISetting).HasFormula) {
                var strMeetStandard = Resource.IDS_MatchStandard;
                var strNotMeetStandard = Resource.IDS_NoMatchStandard;
                if (!testResult.HasValue) {
                    item.TestResult = string.Empty;
                }
                else {
                    if (testResult == true) {
                        item.TestResult = strMeetStandard;
                    }
                    else {
                        item.TestResult = strNotMeetStandard;
                    }
                }
            }
            // The condition is assigned back to itself through its property setter, and then the
            // formula text is refreshed from it.
            item.TestCheckCondition = item.TestCheckCondition;
            item.TestFormula = item.TestCheckCondition != null ? item.TestCheckCondition.FormulaExpression : string.Empty;
        }

        /// <summary>
        /// Re-evaluates every row currently shown in the grid.
        /// </summary>
        private void UpdateResult() {
            foreach (object item in dataGridResult.Items) {
                UpdateResult((TestMetricItem)item);
            }
        }

        /// <summary>
        /// Scale grows as the interval shrinks, clamped between 100 and 1000. For example, interval
        /// 0.05 gives 0.1/0.05 = 2, and 2 × 100 = 200. Interval 0.2 gives 0.5, which truncates to 0
        /// and is raised to 100. Interval 0.0001 gives about 100000, which is capped at 1000.
        /// </summary>
        private static int CalcMaxScale(double interval) {
            const int kDefaultScale = 100;
            const int kMaxScale = 1000;
            int result = kDefaultScale * (int)(0.1 / interval);
            if (result < kDefaultScale) {
                result = kDefaultScale;
            }
            if (result > kMaxScale) {
                result = kMaxScale;
            }
            return result;
        }

        private void ClearTrendMonitor() {
            _lowSpeedMonitorController.ClearTrendMonitor();
            _dualLowSpeedMonitorController.ClearTrendMonitor();
        }

        private void LayoutMonitorPanel() {
            trendMonitor.AutoLayout();
            dualTrendMonitor.AutoLayout();
        }

        private void UpdateTestStatus(TestRunStatus status)
        {
            // Only the run-state bits are compared. Abort-reason bits in the same value are masked
            // off here and are read in CheckStopCondition.
            if ((status & TestRunStatus.kMask) == TestRunStatus.kIdle)
            {
                // In the idle state only the start hint is shown, and the charts, grid and save
                // button are hidden.
                labelStartTestTip.Visibility = Visibility.Visible;
                panelTitleBar.Visibility = Visibility.Hidden;
                monitorPanel.Visibility = Visibility.Hidden;
                dataGridResult.Visibility = Visibility.Hidden;
                btnSave.Visibility = Visibility.Hidden;
            }
            else if ((status & TestRunStatus.kMask) == TestRunStatus.kRunning || (status & TestRunStatus.kMask) == TestRunStatus.kPaused)
            {
                labelStartTestTip.Visibility = Visibility.Hidden;
                panelTitleBar.Visibility = Visibility.Visible;
                monitorPanel.Visibility = Visibility.Visible;
                // While running or paused, the grid and save button are collapsed when there are
                // no metric rows, so they take no layout space. The charts go to non-realtime mode
                // and alarm acknowledgement is turned off on both.
                dataGridResult.Visibility = ((TrendStatisticTestSetting)dataModel.DISetting).dataSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                btnSave.Visibility = ((TrendStatisticTestSetting)dataModel.DISetting).dataSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                SetMode(false);
                trendMonitor.SetAlarmAckEnable(false);
                dualTrendMonitor.SetAlarmAckEnable(false);
            }
            else
            {
                // Any other state, such as stopped, shows the results but hides save and puts both
                // charts in realtime mode.
                labelStartTestTip.Visibility = Visibility.Hidden;
                panelTitleBar.Visibility = Visibility.Visible;
                monitorPanel.Visibility = Visibility.Visible;
                dataGridResult.Visibility = ((TrendStatisticTestSetting)dataModel.DISetting).dataSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                btnSave.Visibility = Visibility.Hidden;
                SetMode(true);
                trendMonitor.SetAlarmAckEnable(false);
                dualTrendMonitor.SetAlarmAckEnable(false);
            }
            // Visibility changes alter the space available to the charts, so both are laid out
            // again.
            LayoutMonitorPanel();
        }

        private void SetupDeviceStatusList() {
            var deviceList = dataModel.GetDeviceInfo();
            var deviceInfoList = new List<WPF.Controls.Monitor.DeviceInfo>();
            foreach (var item in deviceList) {
                int intType = 0;
                // A device type that cannot be parsed falls back to 0 before its display name and
                // short address are built.
                int.TryParse(item.DeviceType, out intType);
                string strType = DeviceHelper.GetDeviceTypeName(intType, item.Address);
                string address = DeviceHelper.MakeShortAdress(intType, item.Address);
                deviceInfoList.Add(new WPF.Controls.Monitor.DeviceInfo() {
                    Name = item.Name,
                    DevType = strType,
                    Address = address,
                    Status = WPF.Controls.Monitor.DeviceStatus.kUnknown
                });
            }
            // Both charts get the same device list, and every entry starts in the unknown status.
            trendMonitor.SetupDeviceStatus(deviceInfoList);
            dualTrendMonitor.SetupDeviceStatus(deviceInfoList);
        }

        private void CheckStopCondition(TestRunStatus status)
        {
            // 判断是否因为数据存储满停止
            if ((status & TestRunStatus.kMask) == TestRunStatus.kStopped &&
                (status & TestRunStatus.kAbortMask) == TestRunStatus.kAbortByProcessDataFull)
            {
                // This message appears only when the test is stopped and the abort reason is that
                // process-data storage is full.
                MessageDialog.ShowMessage(Application.Current.MainWindow, 1005);
            }
        }

        public void SetMode(bool isRealtime)
        {
            trendMonitor.SetMode(isRealtime);
            dualTrendMonitor.SetMode(isRealtime);
        }

        /// <summary>
        /// The setting is first stored through the data model. Only when that succeeds is it sent
        /// to the test server with the silent update. If storing fails, the server is not
        /// contacted.
        /// </summary>
        private ErrorCode TryUpdateSetting()
        {
            ErrorCode code = (ErrorCode)MessageDefine.MsgNoError;
            bool result = dataModel.StoreTestSetting();
            if (result)
            {
                code = TestServiceExecutor.Execute((client) =>
                {
                    client.UpdateTestSilently(dataModel.DISetting.GetCompleteSetting());
                });
            }
            return code;
        }

        /// <summary>
        /// Sends the complete setting to the server. The silient flag chooses the silent update
        /// over the normal one, and the code comes from the executor.
        /// </summary>
        private ErrorCode SaveContent(bool silient = false)
        {
            return TestServiceExecutor.Execute((client) =>
            {
                if (!silient)
                {
                    client.UpdateTest(dataModel.DISetting.GetCompleteSetting());
                }
                else
                {
                    client.UpdateTestSilently(dataModel.DISetting.GetCompleteSetting());
                }
            });
        }

        /// <summary>
        /// The result is whatever time the provider reports for the index, through its out
        /// parameter.
        /// </summary>
        private static DateTime ConvertDataNoToTime(IDataProvider provider, long no) {
            DateTime result = DateTime.MinValue;
            provider.GetTime(no, out result);
            return result;
        }

        /// <summary>
        /// Maps a time to a sample index linearly: (time − OriginTime) / Interval + OriginNo,
        /// truncated toward zero. For example, with Interval 0.5 s and OriginNo 100, a time 3 s
        /// after the origin gives 3 / 0.5 + 100 = 106. The result is −1 when the provider is null,
        /// has no tags, or has a non-positive interval or tag count.
        /// </summary>
        private static long ConvertDataTimeToNo(IDataProvider provider, DateTime time) {
            long result = -1;
            if (provider != null && provider.Tags != null
                && provider.Interval > 0
                && provider.TagNum > 0) {
                result = (long)((time - provider.OriginTime).TotalSeconds / provider.Interval + provider.OriginNo);
            }
            return result;
        }

        #region ITestPanel
        public override void Open()
        {
            // Everything else in Open depends on the test being opened first. On failure the panel
            // shows the error code and nothing is bound.
            ErrorCode code = dataModel.OpenTest();
            if (code == (ErrorCode)MessageDefine.MsgNoError)
            {
                SetupDeviceStatusList();
                ClearTrendMonitor();
                SetupScript();
                // The grid is bound only after opening, because the metric rows come from the
                // opened test's setting. DataContext is set again to the same data model.
                dataGridResult.ItemsSource = ((TrendStatisticTestSetting)dataModel.DISetting).dataSource;
                this.DataContext = this.dataModel;
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, (int)code);
            }
        }

        public override void Close()
        {
            // The main chart is stopped before the test is closed, and the UI is returned to the
            // idle layout before the main chart is reset and the base class closes.
            trendMonitor.Stop();
            dataModel.CloseTest();

            UpdateTestStatus(TestRunStatus.kIdle);
            trendMonitor.Reset();
            base.Close();
        }

        public override void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Each Setup builds a fresh data model, and both chart controllers are bound to their
            // own monitor data models from it.
            dataModel = new WorkPanelDualIntervalTestRunnerDataModel(serverDataModel, node, mode);
            base.SetupDataModel(this.dataModel);
            _lowSpeedMonitorController.SetupDataModel(dataModel.GetLowSpeedMonitorDataModel(), CanAppendMark(), CanAckAlarm());
            _dualLowSpeedMonitorController.SetupDataModel(dataModel.GetDualLowSpeedMonitorDataModel(), CanAppendMark(), CanAckAlarm());
            dataModel.OnStatusChanged += (sender, oldStatus, newStatus) => {
                // Handles status changes. The first branch refreshes the layout and stop message
                // and notifies listeners, unless the test has finished with no data provider.
                if (dataModel.IsTestFinished() && dataModel.GetDataProvider() == null) {
                    // 没数据直接停止，等待用户手动退出界面
                }
                else {
                    UpdateTestStatus(dataModel.TestStatus);
                    CheckStopCondition(dataModel.TestStatus);
                    if (StatusChanged != null) {
                        StatusChanged.Invoke(this, null);
                    }
                }
                // A change from the default status straight to a finished status is handled again
                // here, so a test that is already finished is refreshed even when it has no data.
                // When the test does have data, the refresh and notification run twice.
                if (oldStatus == default(TestRunStatus) && TestRunnerStatusHelper.IsTestFinished(newStatus)) {
                    UpdateTestStatus(dataModel.TestStatus);
                    if (StatusChanged != null) {
                        StatusChanged.Invoke(this, null);
                    }
                }
            };

            dataModel.SettingChangeEvent = (sender, e) => {
                // A replaced setting brings a new row collection, so the grid is rebound to it.
                dataGridResult.ItemsSource = ((TrendStatisticTestSetting)dataModel.DISetting).dataSource;
            };

            dataModel.OnTestStartTimeout += (a, b) => {
                // The user is asked whether to continue despite communication errors with the
                // test's devices. Declining cancels the test.
                if (!MessageDialog.ShowWarning(Application.Current.MainWindow, "试验连接的仪表中有通信错误，是否继续测试？")) {
                    Cancel();
                }
            };

            dataModel.RunScriptErrorEvent += (sender, msg) => {
                MessageDialog.ShowError(Application.Current.MainWindow, msg);
            };

            // Each script message with showMessage set opens a new dialog. The last one is kept so
            // that Stop and Cancel can hide it.
            dataModel.OnScriptMessagEvent += (sender, e) => {
                Script.Message msg = dataModel.ScriptMessage;
                if (msg.showMessage) {
                    messageDialog = new ScriptMessageDialog();
                    messageDialog.ShowDialog(Application.Current.MainWindow, msg);
                }
            };
            
            this.panelEvent = panelEvent;
            // Until Open runs, the start hint is hidden and the grid has no rows.
            labelStartTestTip.Visibility = Visibility.Hidden;
            dataGridResult.ItemsSource = null;
            this.DataContext = this.dataModel;
        }

        public override bool IsSupportedSubType(string subType)
        {
            // Only this exact subtype string is accepted.
            return subType == "DualIntervalTestSetting";
        }

        public override bool CanClose()
        {
            return true;
        }
        #endregion

        #region ITestRunner
        public ErrorCode Start()
        {
            ErrorCode result = (ErrorCode)MessageDefine.MsgNoError;
            ClearTrendMonitor();
            // An automatic stop from the data model goes through Stop, so results are saved the
            // same way as a manual stop.
            dataModel.OnTestAutoStopEvent = (s, e) => Stop();
            // A test whose group channels are empty is not started, and code 3057 is returned
            // instead. The start time is recorded whether or not the start succeeded.
            if (!dataModel.IsEmptyGroupChannel())
            {
                result = dataModel.StartTest();                
            }
            else
            {
                result = (ErrorCode)3057;
            }
            testStartTime = DateTime.Now;
            return result;
        }

        public ErrorCode Stop()
        {
            trendMonitor.StopAlarmSound();
            // Moving focus to the dummy box makes any focused formula text box lose focus first,
            // so its row is evaluated before saving.
            tbDummy.Focus();
            ((TrendStatisticTestSetting)dataModel.DISetting).dataSource = dataGridResult.ItemsSource as System.Collections.ObjectModel.ObservableCollection<TestMetricItem>;
            // The grid's collection is written back into the setting, and every row is
            // re-evaluated, before the setting is saved.
            UpdateResult();
            if (this.messageDialog != null) {
                this.messageDialog.HideDialog();
            }
            // The setting is sent to the server with the normal update, and the test is stopped
            // only when that save returns 0. A failed save leaves the test running and returns the
            // save's code.
            ErrorCode result = SaveContent();
            if (result == 0)
            {
                result = dataModel.StopTest();
            }
            return result;
        }

        public ErrorCode Cancel()
        {
            trendMonitor.StopAlarmSound();
            ErrorCode result = (ErrorCode)MessageDefine.MsgNoError;
            // A running test is cancelled, while one that is not running is reset instead. In both
            // cases any open script message dialog is hidden.
            if (dataModel.IsTestRunning())
            {
                result = dataModel.CancelTest();
            }
            else
            {
                result = dataModel.ResetTest();
            }
            if (this.messageDialog != null) {
                this.messageDialog.HideDialog();
            }
            return result;
        }

        public void ExportBinary(string path) {
            // The setting is exported to the given path first, and then both charts' data is
            // exported in blocks sized by the process-data capacity.
            dataModel.ExportSettingBinary(path);
            int blockSize = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
            Guid targetExtendId = Guid.NewGuid();
            string targetName = Path.GetFileNameWithoutExtension(path);
            // The two charts export to sibling files, the second named with the suffix -2, as the
            // offline data model reads them back. Both share one new extend id so the pair can be matched.
            string lowSpeedMonitorFile = Path.Combine(Path.GetDirectoryName(path), targetName + ".ptf");
            string dualLowSpeedMonitorFile = Path.Combine(Path.GetDirectoryName(path), targetName + "-2.ptf");
            List<string> targetPathList = new List<string>() { lowSpeedMonitorFile, dualLowSpeedMonitorFile };
            List<IBinaryExporter> exporterList = new List<IBinaryExporter>() { _lowSpeedMonitorController, _dualLowSpeedMonitorController };
            List<Guid> extendIdList = new List<Guid>() { targetExtendId, targetExtendId };
            ExportBinaryAsync(targetPathList, exporterList, extendIdList,
                blockSize);
        }

        public void ExportCSV(CSVExportSetting csvSetting) {
            int blockSize = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
            // The suffixes pair with the controllers by position: -1 for the main chart and -2 for
            // the dual chart.
            ExportCSVAsync(csvSetting, new List<ICSVExporter>() { _lowSpeedMonitorController, _dualLowSpeedMonitorController },
                new List<string>() {"-1", "-2"},
                blockSize, dataModel.MakeTestDeviceList(), dataModel.Setting.Tester);
        }

        /// <summary>
        /// MakeStatistic does nothing, and CanMakeStatistic returns false.
        /// </summary>
        public void MakeStatistic()
        {
        }

        public void ExportImage(string path = "")
        {
            // With no path given, the image goes into the test's work folder under a name built
            // from the setting. Only the main chart's controller writes the image.
            if (path == "") {
                var filename = dataModel.Setting.MakeTrendPicFileName();
                path = Path.Combine(dataModel.WorkFolder, filename);
            }
            _lowSpeedMonitorController.ExportImage(path, dataModel.GetDeviceInfo());
        }

        public void MakeReportData(JToken obj, SystemData sysData)
        {
            dataModel.GenerateReport(sysData, obj);
        }
        #endregion

        public override TestSetting GetTestSetting()
        {
            // Extension data is stored into the setting before the setting is returned.
            dataModel.DISetting.StoreExtData();
            return dataModel.Setting;
        }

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

        protected override List<IRangeMathCalculator> GetRangeMathCalculators() {
            // Range math runs over both charts in main-then-dual order.
            return new List<IRangeMathCalculator>() { _lowSpeedMonitorController, _dualLowSpeedMonitorController };
        }


        protected override void GetDisplayModeSetting(out LabelMode labelMode,
            out int timeMode) {
            // These defaults apply when the main chart has no display setting. Otherwise that
            // setting's label and time modes are used.
            labelMode = LabelMode.LabelCompare;
            timeMode = 0;
            var setting = dataModel.GetLowSpeedMonitorDataModel().GetDisplaySetting();
            if (setting != null) {
                labelMode = setting.labelMode;
                timeMode = setting.timeMode;
            }
        }

    }
}

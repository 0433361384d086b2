/*
 * Implements the work panel that runs a temperature-rise test. Start, stop, pause, resume and
 * cancel are passed to a data model, and results are shown in a trend monitor through a low-speed
 * monitor controller. Setup must run before the other members, because it creates the data model,
 * hands its low-speed model to the controller and subscribes to the status and start-timeout
 * events that drive visibility and dialogs. The data model keeps the current TempUpTestSetting,
 * resets data-per-line on cancel and reset, and builds statistics and reports from group 0's
 * cursors A and B.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelviRix.Test.Panel
{
  class WorkPanelTempUpTestDataModel : WorkPanelDataModel
  {
    public string OwnerName { get; private set; }

    public WorkPanelTempUpTestDataModel(IServerDataModel serverDataModel,
        Node node, List<Node> subNodes, WorkPanelMode mode, string ownerName)
        : base(serverDataModel, node, mode)
    {
      OwnerName = ownerName;
    }

    public TestSetting Setting
    {
      get
      {
        // The as cast gives null when the node is not a TestSetting.
        return Node as TestSetting;
      }
    }
  }

  /// <summary>
  /// WorkPanelTempUpTestRunner.xaml 的交互逻辑
  /// </summary>
  public partial class WorkPanelTempUpTestRunner : CommonTestRunnerPanelBase, ITestRunner, ITestRecoverable,
    IExportTrendImage
  {
    /// <summary>
    /// Created in Setup and null before it, so Open, Start, Close and the export methods depend on
    /// Setup having run.
    /// </summary>
    private WorkPanelTempUpTestRunnerDataModel dataModel = null;
    private PanelEventHandler panelEvent;

    /// <summary>
    /// Set in Setup as the inverse of the HideDataLoadProcess app setting.
    /// </summary>
    private bool showDataBlockView;

    public WorkPanelTempUpTestRunner()
        : base(true)
    {
      InitializeComponent();

      panelEvent = null;
      StatusChanged = null;

      // The controller is built here around trendMonitor so that Setup can later give it its data
      // model.
      _lowSpeedMonitorController = new LowSpeedMonitor.LowSpeedMonitorController(
        trendMonitor, MelviRix.WPF.Controls.Monitor.MonitorType.TempUp);
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {

    }

    private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      LayoutMonitorPanel();
    }

    private void ClearTrendMonitor()
    {
      _lowSpeedMonitorController.ClearTrendMonitor();
    }

    private void LayoutMonitorPanel()
    {
      trendMonitor.AutoLayout();
    }

    private void UpdateTestStatus(TestRunStatus status)
    {
      // Only the bits under Status_MASK pick the branch. Waiting shows the start tip alone.
      // Completed or Canceled shows the monitor in non-realtime mode, and any other state shows it
      // in realtime mode. Both non-waiting branches clear alarm acknowledgements.
      if ((status & TestRunStatus.Status_MASK) == TestRunStatus.Waiting)
      {
        labelStartTestTip.Visibility = Visibility.Visible;
        panelTitleBar.Visibility = Visibility.Hidden;
        monitorPanel.Visibility = Visibility.Hidden;
      }
      else if ((status & TestRunStatus.Status_MASK) == TestRunStatus.Completed ||
        (status & TestRunStatus.Status_MASK) == TestRunStatus.Canceled)
      {
        labelStartTestTip.Visibility = Visibility.Hidden;
        panelTitleBar.Visibility = Visibility.Visible;
        monitorPanel.Visibility = Visibility.Visible;
        SetMode(false);
        _lowSpeedMonitorController.ClearLowSpeedTrendPanelAlarmAck();
      }
      else
      {
        labelStartTestTip.Visibility = Visibility.Hidden;
        panelTitleBar.Visibility = Visibility.Visible;
        monitorPanel.Visibility = Visibility.Visible;
        SetMode(true);
        _lowSpeedMonitorController.ClearLowSpeedTrendPanelAlarmAck();
      }
      // Relayout follows every visibility change.
      LayoutMonitorPanel();
    }

    private void CheckStopCondition(TestRunStatus status)
    {
      // The dialog appears only when the detail bits are Completed and the result bits are
      // Fail_StopConditionHit. This check masks with StatusDetail_MASK, not Status_MASK.
      if ((status & TestRunStatus.StatusDetail_MASK) == TestRunStatus.Completed &&
          (status & TestRunStatus.TestResult_MASK) == TestRunStatus.Fail_StopConditionHit)
      {
        MessageDialog.ShowMessage(Application.Current.MainWindow, (int)ErrorCode.TestComplete_StopConditionHit);
      }
    }

    public void SetMode(bool isRealtime)
    {
      trendMonitor.SetMode(isRealtime);
    }

    public override void Open()
    {
      ErrorCode err = dataModel.OpenTest();
      if (err == ErrorCode.Success)
      {
        // The device status list and trend are set up only when opening succeeds; otherwise an
        // error dialog is shown.
        SetupDeviceStatusList(trendMonitor, true);
        ClearTrendMonitor();
      }
      else
      {
        MessageDialog.ShowError(Application.Current.MainWindow, (int)err);
      }
    }

    public override void Close()
    {
      // The monitor stops before the test is closed, then the view takes its unloaded layout and
      // is reset before the base close.
      trendMonitor.Stop();
      dataModel.CloseTest();

      UpdateTestStatus(TestRunStatus.Unloaded);

      trendMonitor.Reset();

      base.Close();
    }

    public override void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode,
      PanelEventHandler panelEvent = null)
    {
      dataModel = new WorkPanelTempUpTestRunnerDataModel(serverDataModel, node, mode);
      SetupDataModel(dataModel);

      _lowSpeedMonitorController.SetupDataModel(dataModel.GetLowSpeedMonitorDataModel(), CanAppendMark(), CanAckAlarm());

      // A status change is ignored only when the test has finished and no data provider exists.
      // Otherwise the view, the stop-condition dialog and the StatusChanged listeners update in
      // that order.
      dataModel.OnStatusChanged += (a, b, c) =>
      {
        if (!dataModel.IsTestFinished() || dataModel.GetDataProvider() != null)
        {
          UpdateTestStatus(dataModel.TestStatus);
          CheckStopCondition(dataModel.TestStatus);
          if (StatusChanged != null)
          {
            StatusChanged(this, null);
          }
        }
      };

      dataModel.OnTestStartTimeout += (a, b) =>
        {
          // When the vacuum-wait timeout warning returns false, the test is cancelled.
          if (!MessageDialog.ShowWarning(Application.Current.MainWindow, (int)ErrorCode.WaitVacuumFinish_Timeout))
          {
            Cancel();
          }
        };

      this.panelEvent = panelEvent;

      showDataBlockView = !serverDataModel.AppSetting.HideDataLoadProcess;

      labelStartTestTip.Visibility = Visibility.Hidden;
      DataContext = dataModel;
    }

    public override bool IsSupportedSubType(string subType)
    {
      return subType == "TempUpTestSetting";
    }

    public override bool CanClose()
    {
      return true;
    }

    public ErrorCode Start()
    {
      ErrorCode err = ErrorCode.Success;
      // The trend is cleared even when start is refused. An empty group returns the
      // no-valid-channel code without calling the data model.
      ClearTrendMonitor();
      if (!IsEmptyGroupChannel())
      {
        err = dataModel.StartTest();
      }
      else
      {
        err = ErrorCode.Measure_Start_NoValidChannelFoundInGroup;
      }

      return err;
    }

    public ErrorCode Stop()
    {
      trendMonitor.StopAlarmSound();
      // Alarms are silenced and the monitor scale is reset before the test stops.
      trendMonitor.SetMaxScale(10000);
      return dataModel.StopTest();
    }

    public ErrorCode Pause()
    {
      trendMonitor.StopAlarmSound();
      return dataModel.PauseTest();
    }

    public ErrorCode Resume()
    {
      ErrorCode err = ErrorCode.Success;
      // Uses the same empty-group check as Start, but keeps the trend.
      if (!IsEmptyGroupChannel())
      {
        err = dataModel.ResumeTest();
      }
      else
      {
        err = ErrorCode.Measure_Start_NoValidChannelFoundInGroup;
      }

      return err;
    }

    public bool CanPause()
    {
      return true;
    }

    public ErrorCode Cancel()
    {
      trendMonitor.StopAlarmSound();
      ErrorCode err = ErrorCode.Success;

      // A running test is cancelled. Otherwise it is reset, which also clears the setting's status
      // and the display setting, as ResetTest below shows.
      if (dataModel.IsTestRunning())
      {
        err = dataModel.CancelTest();
      }
      else
      {
        err = dataModel.ResetTest();
      }

      return err;
    }

    public void ExportBinary(string path)
    {
      dataModel.ExportBinary(path);
    }

    public void ExportCSV(CSVExportSetting csvSetting)
    {
      long start, end;

      int maxDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
      // The selected range is capped at the process data capacity. Nothing is exported when no
      // range is returned.
      if (trendMonitor.GetSelectedDataRange(out start, out end, maxDataNum, true))
      {
        dataModel.ExportCSV(csvSetting, start, end, csvSetting.skipDataNum, csvSetting.stepDataNum);
      }
    }

    public void MakeStatistic()
    {
      dataModel.ExecStatistic();
    }

    public void ExportImage(string path = "")
    {
      if (path == "")
      {
        // An empty path saves into the work folder under a name built from the setting.
        path = Path.Combine(dataModel.WorkFolder, dataModel.Setting.MakeTrendPicFileName());
      }
      _lowSpeedMonitorController.ExportImage(path, dataModel.GetDeviceInfo());
    }

    //生成JSON报告
    public void MakeReportData(JToken obj, SystemData sysData)
    {
      // With system data, the data model writes the report into obj. Without it, obj["kind"] is
      // read as an int and a remote TestReport.docx is made.
      if (sysData != null)
      {
        dataModel.GenerateReport(sysData, obj);
      }
      else
      {
        TemplateKind kind = (TemplateKind)obj["kind"].Value<int>();
        MakeRemoteTestReport("TestReport.docx", kind, 60);
      }
    }

    public bool CanMakeStatistic()
    {
      return true;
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
      return true;
    }

    public void ExportTrendImage(string path, bool cursorRange)
    {
      int maxDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();

      long startIndex, endIndex;
      if (trendMonitor.GetSelectedDataRange(out startIndex, out endIndex, maxDataNum, true))
      {
        // Cursor indexes go through CheckCursor first. The image is drawn and saved inside the
        // callback ExecAllDataAction runs for that range, and a null image saves nothing.
        MelviRix.Monitor.CursorHelper.CheckCursor(ref startIndex, ref endIndex);
        dataModel.GetLowSpeedMonitorDataModel().ExecAllDataAction(startIndex, endIndex, () =>
        {
          System.Drawing.Image img = trendMonitor.MakeTrendBmp(cursorRange);
          if (img != null)
          {
            img.Save(path);
          }
        });
      }
    }

    protected override List<MelviRix.Test.Panel.Common.IRangeMathCalculator> GetRangeMathCalculators()
    {
      // The low-speed controller is the only range-math calculator.
      return new List<MelviRix.Test.Panel.Common.IRangeMathCalculator>()
      {
        _lowSpeedMonitorController
      };
    }
  }

  /// <summary>
  /// Holds the temperature-rise test's setting and group selection, and builds its reports and
  /// statistics.
  /// </summary>
  internal class WorkPanelTempUpTestRunnerDataModel : WorkPanelTestRunnerDataModel
  {
    // 当前测试设置
    private TempUpTestSetting setting = null;

    // 分组区视图的当前组
    private int activeGroupNo = (int)ActiveGroup.GroupA;
    public int ActiveGroupNo
    {
      get
      {
        return activeGroupNo;
      }
      set
      {
        activeGroupNo = value;
        // Raises the change so bound views follow the active group.
        OnPropertyChanged("ActiveGroupNo");
      }
    }

    public override TestSetting Setting
    {
      get
      {
        // The getter unwraps the inner setting. The setter wraps a non-null value in a new
        // TempUpTestSetting, points TestInfo at it and announces the change; assigning null keeps
        // the previous setting.
        return setting != null ? setting.Setting : null;
      }

      protected set
      {
        if (value != null)
        {
          setting = new TempUpTestSetting(value);
          TestInfo.SetSetting(this.setting.Setting);
          OnPropertyChanged("TestInfo");
        }
      }
    }

    public WorkPanelTempUpTestRunnerDataModel(IServerDataModel serverDataModel,
      Node node, WorkPanelMode mode)
      : base(serverDataModel, node, mode)
    {
      // Runs after the base constructor, so a setting stored through Setting during it is dropped
      // here.
      setting = null;
      activeGroupNo = (int)ActiveGroup.GroupA;
    }

    public override void ExecStatistic()
    {
      // Statistics run inside ExecAllDataAction so the dialog is built in that call's scope.
      lowSpeedMonitorDataModel.ExecAllDataAction(() => ExecStatisticImpl());
    }

    //生成报告
    public override void GenerateReport(SystemData sysData, JToken obj)
    {
      DisplaySetting displaySetting = lowSpeedMonitorDataModel.GetDisplaySetting();

      // Reports use only group 0's cursors.
      long cursorAx = displaySetting.groups[0].cursorA;
      long cursorBx = displaySetting.groups[0].cursorB;

      string template = "";
      // A missing template key leaves an empty string, which matches neither branch below. Only
      // the general report is made in that case.
      if (obj["template"] != null)
      {
        template = obj["template"].Value<string>().ToLower();
      }

      IDataProvider dataProvider = lowSpeedMonitorDataModel.GetDataProvider();
      // The general report is always generated before any template-specific one.
      TempUpTestReportGenerator.GenerateReport(setting, displaySetting, dataProvider, sysData, WorkFolder, obj, cursorAx, cursorBx);

      // The reset-test template matches as a substring, while single-action needs the exact
      // lowercased name. Both read obj["cursor"] as a bool.
      if (template.IndexOf("motor_reset_test_template") >= 0)//搅拌器复位
      {
        bool isTestMode = obj["cursor"].Value<bool>();
        TempUpTestReportGenerator.GenResetTestReport(setting, displaySetting, dataProvider, obj, cursorAx, cursorBx, isTestMode);
      }
      else if (template == "motor_single_action_template")
      {
        bool isTestMode = obj["cursor"].Value<bool>();
        TempUpTestReportGenerator.GenSingleActionReport(setting, displaySetting, dataProvider, obj, cursorAx, cursorBx, isTestMode);
      }
    }

    public override ErrorCode ResetTest()
    {
      // Status info is cleared and extended data stored before the display and base resets. The
      // status is refreshed only when the base reset succeeds.
      setting.ResetStatusInfo();
      setting.StoreExtData();

      ResetDisplaySetting();

      ErrorCode err = base.ResetTest();
      if (err == ErrorCode.Success)
      {
        UpdateTestStatus();
      }
      return err;
    }

    public override ErrorCode CancelTest()
    {
      // Cancel restores the display setting the same way as reset, then cancels.
      ResetDisplaySetting();
      return base.CancelTest();
    }

    protected void ResetDisplaySetting()
    {
      lowSpeedMonitorDataModel.ModifyDisplaySettingDirect((displaySetting) =>
      {
        for (int i = 0; i < displaySetting.groups.Length; ++i)
        {
          // Every group goes back to one data point per line.
          displaySetting.groups[i].dataPerLine = 1;
        }
      }, true);
    }

    private void ExecStatisticImpl()
    {
      // 数据统计
      ResourceManager resManager = new ResourceManager("MelviRix.Test.Panel.Resource",
        typeof(Resource).Assembly);
      // The title comes from the panel assembly's Resource table, looked up by name.
      string dialogTitle = resManager.GetString("IDS_StatisticDialogTitle");

      DisplaySetting displaySetting = lowSpeedMonitorDataModel.GetDisplaySetting();

      long cursorA = displaySetting.groups[0].cursorA;
      long cursorB = displaySetting.groups[0].cursorB;

      TempUpTestStatisticPanel statisticPanel = new TempUpTestStatisticPanel(
                  lowSpeedMonitorDataModel.GetDataProvider(),
                  setting,
                  lowSpeedMonitorDataModel.GetDisplaySetting(),
                  ServerDataModel, cursorA, cursorB);

      CustomWindow.CustomResizableDialog resizableDialog = new CustomWindow.CustomResizableDialog(Application.Current.MainWindow, dialogTitle, false,
        statisticPanel);
      // Fixed initial size; ShowDialog is modal and returns only when the user closes the dialog.
      resizableDialog.Width = 1100;
      resizableDialog.Height = 430;

      resizableDialog.ShowDialog();
    }
  }
}

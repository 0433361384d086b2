/*
 * Test runner panel that views recorded trend data instead of running a test. Setup must come
 * first: it creates the viewer data model, hands it to the base panel and to the low-speed monitor
 * controller, and forwards status changes. Open clears the trend monitor and opens the test
 * through the data model; Close stops the monitor, closes the test and resets the monitor. The run
 * control methods do nothing and report success, while CSV, image and trend image export and range
 * math go through the trend monitor and the low-speed monitor controller.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Newtonsoft.Json.Linq;

using WD = System.Drawing;
using WPF = MelviRix.WPF.Controls;
using WPFMonitor = MelviRix.WPF.Controls.Monitor;
using MelviRix.Log;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using MelviRix.Message;
using MelviRix.Test.Panel.Common;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelDataViewer.xaml の相互作用ロジック
    /// </summary>
    public partial class WorkPanelDataViewer : CommonTestRunnerPanelBase, ITestRunner, ITestRecoverable, IExportTrendImage
    {
        #region MEMBER VARIABLE
        /// <summary>
        /// Assigned only in Setup; Open, Close, ExportCSV, ExportImage and GetDataFolder
        /// dereference it, so they need Setup first.
        /// </summary>
        private WorkPanelTestRunnerDataModel dataModel;

        private PanelEventHandler panelEvent;

        /// <summary>表示工程処理データブロック管理フォームを表示する</summary>
        bool showDataBlockView;
        #endregion

        #region CONSTRUCTOR

        public WorkPanelDataViewer() : base(false/*繼承的class有overriden Open(), 這裏不要再先呼叫一次*/)
        {
            InitializeComponent();

            trendMonitor.ShowDetailSettingTool = true;  // 平滑化表示タブを表示する

            panelEvent = null;

            StatusChanged = null;

            // The controller is bound to trendMonitor here but receives its data model only in
            // Setup.
            _lowSpeedMonitorController = new DataViewerMonitorController(trendMonitor);

        }

        #endregion

        #region PAGE EVENT HANDLER

        /// <summary>画面読み込み時に呼ばれる</summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Re-runs the monitor's automatic layout on every size change.
        /// </summary>
        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // モニタパネルレイアウトを再作成する
            LayoutMonitorPanel();
        }

        #endregion

        #region USER METHOD

        public override void Open()
        {
            // 開く前にモニタだけでもクリアしておく
            ClearTrendMonitor();

            // テストを開く
            ErrorCode errCode = dataModel.OpenTest();
            // On success the label shows the server data model's offline data path; on failure the
            // monitor stays cleared and an error dialog is shown.
            if (errCode == ErrorCode.CommonSuccess)
            {
                this.lbFileName.Content = dataModel.ServerDataModel.OfflineTestDataPath;
            }
            else
            {
                // エラーメッセージを表示する
                MelviRix.Message.MessageDialog.ShowError(Application.Current.MainWindow, (int)errCode);
            }
        }

        /// <summary>
        /// The monitor stops before the test is closed and is reset after it, and the base Close
        /// runs last.
        /// </summary>
        public override void Close()
        {
            // 実行進捗を停止する
            this.trendMonitor.Stop();

            // 試験を閉じる
            dataModel.CloseTest();

            // モニタをクリアする
            this.trendMonitor.Reset();

            base.Close();
        }

        /// <summary>実行パネルを設定する。</summary>
        /// <param name="serverDataModel"></param>
        /// <param name="node">試験ノード</param>
        /// <param name="subNodes">子供</param>
        public override void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // データモデルを初期化して、ルートパネルのデータモデルに代入する
            dataModel = new WrokPanelDataViewerDataModel(serverDataModel, node, mode);
            // The same model goes to the base panel and, through its low-speed monitor data model,
            // to the controller together with the base's mark and alarm acknowledge permissions.
            base.SetupDataModel(dataModel);

            base._lowSpeedMonitorController.SetupDataModel(dataModel.GetLowSpeedMonitorDataModel(), CanAppendMark(), CanAckAlarm());

            // 状態変更イベントを初期化する
            dataModel.OnStatusChanged += delegate (object sender, TestRunStatus oldStatus, TestRunStatus newStatus)
            {
                // 状態変更通知を送信する
                if (!dataModel.IsTestFinished() || dataModel.GetDataProvider() != null)
                {
                    // StatusChanged fires with null arguments on each change unless the test is
                    // finished and no data provider exists.
                    if (StatusChanged != null) StatusChanged(this, null);
                }
            };

            // The callback given here replaces the null set in the constructor.
            this.panelEvent = panelEvent;
                
            // The data block view flag is the inverse of the app setting that hides the data load
            // process.
            this.showDataBlockView = !serverDataModel.AppSetting.HideDataLoadProcess;

            // バインドデータを設定する
            this.DataContext = dataModel;
        }

        public override bool IsSupportedSubType(string subType)
        {
            // Only the exact string matches; the comparison is case sensitive.
            return subType == "DataViewerSetting";
        }

        public override bool CanClose()
        {
            return true;
        }

        /// <summary>試験を開始する</summary>
        /// <returns>成功なら0</returns>
        public ErrorCode Start()
        {
            // Nothing runs here: start, stop, pause, resume and cancel all report success without
            // acting, and CanPause returns false.
            return ErrorCode.CommonSuccess;
        }

        /// <summary>試験を停止する</summary>
        public ErrorCode Stop()
        {
            return ErrorCode.CommonSuccess;
        }

        /// <summary>試験を一時停止する</summary>
        public ErrorCode Pause()
        {
            return ErrorCode.CommonSuccess;
        }

        /// <summary>試験を再開する</summary>
        public ErrorCode Resume()
        {
            return ErrorCode.CommonSuccess;
        }

        /// <summary>停止、再開状態にできるか</summary>
        public bool CanPause()
        {
            return false;
        }

        /// <summary>試験を終了する</summary>
        public ErrorCode Cancel()
        {
            return ErrorCode.CommonSuccess;
        }

        /// <summary>バイナリに試験データをエクスポートする</summary>
        public void ExportBinary(string path)
        {
        }

        /// <summary>CSVに試験データをエクスポートする</summary>
        public void ExportCSV(CSVExportSetting csvSetting)
        {
            // 処理カウントを取得する
            int processDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();

            // 選択範囲のデータをエクスポートする
            long startDataIndex, dataIndexCount;
            // The data model's process count capacity goes to the monitor's range selection;
            // export happens only when a selected range is returned, using the setting's skip and
            // step counts.
            if(this.trendMonitor.GetSelectedDataRange(out startDataIndex, out dataIndexCount, processDataNum, true, true))
            {
                dataModel.ExportCSV(csvSetting, startDataIndex, dataIndexCount, csvSetting.skipDataNum, csvSetting.stepDataNum);
            }
        }

        public void MakeStatistic()
        {
        }

        public void ExportImage(string path = "")
        {
            // An empty path falls back to the work folder joined with the file name the setting
            // makes for trend pictures.
            if (path == "")
            {
                path = System.IO.Path.Combine(dataModel.WorkFolder, dataModel.Setting.MakeTrendPicFileName());
            }

            // Exports through the low-speed controller, passing the data model's device
            // information.
            base._lowSpeedMonitorController.ExportImage(path, dataModel.GetDeviceInfo());
        }

        public void MakeReportData(JToken obj, SystemData sysData)
        {
        }

        /// <summary>
        /// Statistics, binary export and reports report false, matching the empty MakeStatistic,
        /// ExportBinary and MakeReportData; CSV export and range math report true.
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
            return false;
        }

        public bool CanMakeRangeMath()
        {
            return true;
        }

        public bool CanMakeReport()
        {
            return false;
        }

        /// <summary>
        /// トレンド画像をエクスポートする
        /// </summary>
        /// <param name="path"></param>
        /// <param name="cursorRange"></param>
        public void ExportTrendImage(string path, bool cursorRange)
        {
            // Images are saved at a fixed 1280 by 600 size.
            trendMonitor.SaveTrendImages(path, 1280, 600);
        }

        #endregion

        public override string GetDataFolder()
        {
            return dataModel.WorkFolder;
        }

        /// <summary>
        /// Stopping and cancelling while running are always allowed.
        /// </summary>
        public override bool CanStop()
        {
            return true;
        }

        public override bool CanCancelWhileRunning()
        {
            return true;
        }

        /// <summary>
        /// The low-speed monitor controller is the only range math calculator.
        /// </summary>
        protected override List<IRangeMathCalculator> GetRangeMathCalculators()
        {
            return new List<IRangeMathCalculator>{
                _lowSpeedMonitorController};
        }

        protected void ClearTrendMonitor()
        {
            _lowSpeedMonitorController.ClearTrendMonitor();
        }

        void LayoutMonitorPanel()
        {
            // パネルレイアウトを再作成する
            trendMonitor.AutoLayout();
        }
    }
}

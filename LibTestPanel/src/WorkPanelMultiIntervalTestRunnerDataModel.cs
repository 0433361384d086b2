/*
 * Runs a test that pairs low-speed trend recording with high-speed wave capture, and drives a test
 * script against both data streams. Assigning Setting wraps it in a MultiIntervalTestSetting, and
 * OpenTest then chooses TestMode from whether the wave device has channels and whether valid
 * low-speed channels exist. That mode decides whether the base timer work, result loading and wave
 * file setup run. When the low-speed data provider becomes ready, the main virtual device is set
 * up and the script starts. Each data update then runs the script, recalculates the requested
 * metrics and may raise the auto-stop event. Starting, stopping and executing the script all
 * happen only while OnTestAutoStopEvent has a subscriber.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Script;
using MelviRix.Test.Panel.Common;
using MelviRix.Osci;
using MelviRix.Data.Provider;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Workpanelデータモデル
    /// </summary>
    class WorkPanelMultiIntervalTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        /// <summary>
        /// Stays null until the Setting setter receives a non-null value; several methods cast it
        /// to TrendWaveStatisticTestSetting or TrendStatisticTestSetting.
        /// </summary>
        private MultiIntervalTestSetting setting;
        private int activeGroupNo ;

        /// <summary>
        /// Created in the constructor; it owns wave capture, wave files and the wave display
        /// setting, and reports readiness and disk shortage back through events.
        /// </summary>
        private HighSpeedWaveMonitorDataModel highSpeedWaveMonitorDataModel;

        /// <summary>
        /// スクリプト処理をする奴
        /// </summary>
        protected TestScriptRunner scriptRunner;

        /// <summary>
        /// スクリプトメッセージ通知イベント
        /// </summary>
        public EventHandler OnScriptMessagEvent;

        /// <summary>
        /// テスト自動終了イベント
        /// </summary>
        public EventHandler OnTestAutoStopEvent;

        /// <summary>
        /// 設定変更イベント
        /// </summary>
        public EventHandler SettingChangeEvent;

        /// <summary>
        /// スクリプトErrorメッセージ通知イベント
        /// </summary>
        public RunScriptMessageEventHandler RunScriptErrorEvent;

        /// <summary>
        /// スクリプト処理をする奴
        /// </summary>
        public ITestScript TestScript { get; set; }

        /// <summary>
        /// 仮想デバイス
        /// </summary>
        public TestVirtualDevice VirtualDev { get; private set; }

        /// <summary>
        /// 仮想デバイス(サブ)
        /// </summary>
        public TestVirtualDevice SubVirtualDev { get; private set; }

        /// <summary>
        /// スクリプトメッセージ格納
        /// </summary>
        protected MelviRix.Test.Script.Message scriptMessage = new MelviRix.Test.Script.Message("", false, MelviRix.Test.Script.MessageType.OK);

        /// <summary>
        /// スクリプトメッセージ取得
        /// </summary>
        public MelviRix.Test.Script.Message ScriptMessage
        {
            get { return scriptMessage; }
        }

        /// <summary>
        /// 状態
        /// </summary>
        public MultiIntervalTestMode TestMode { get; private set; }

        /// <summary>
        /// Set to false in StartTest and to true in StopTest; once true, OnExecute stops forwarding
        /// timer ticks to the wave model even if testStatus still reports running.
        /// </summary>
        private bool readyToStop;

        /// <summary>
        /// ディスクフル変更イベント
        /// </summary>
        public EventHandler LackDiskSpaceEvent;

        /// <summary>
        /// テスト設定
        /// </summary>
        public override TestSetting Setting
        {
            // Returns null before any setting has been assigned, so callers such as
            // IsEmptyGroupChannel must check for null.
            get
            {
                TestSetting ret = null;
                if (setting != null)
                {
                    ret = setting.Setting;
                }
                return ret;
            }
            // A null value is ignored, so the previous setting stays in place and no events are
            // raised.
            protected set
            {
                if (value != null)
                {
                    setting = new MultiIntervalTestSetting(value);

                    // TestInfo is updated before the property-changed notification and
                    // SettingChangeEvent, so listeners read the new values.
                    TestInfo.SetSetting(setting.Setting);

                    OnPropertyChanged("TestInfo");

                    if (SettingChangeEvent != null)
                    {
                        SettingChangeEvent(this, null);
                    }
                }
            }
        }

        /// <summary>
        /// 設定
        /// </summary>
        public MultiIntervalTestSetting MISetting
        {
            get { return setting; }
        }

        /// <summary>
        /// データ格納時のアクティブグループ番号
        /// </summary>
        public int ActiveGroupNo
        {
            get { return activeGroupNo; }
            set
            {
                activeGroupNo = value;
                OnPropertyChanged("ActiveGroupNo");
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="serverDataModel">サーバのデータモデル</param>
        /// <param name="node">親ノード</param>
        /// <param name="mode">動作モード</param>
        public WorkPanelMultiIntervalTestRunnerDataModel(
            IServerDataModel serverDataModel,
            Node node,
            WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            setting = null;
            // The group number starts at 1, not 0.
            activeGroupNo = 1;

            TestScript = null;

            // Only the node ID is bound here; the device receives its data provider later, in
            // OnDataProviderReadyEvent.
            VirtualDev = new TestVirtualDevice(node.ID);

            // The script runner reads low-speed data through the visitor from the low-speed
            // monitor model.
            scriptRunner = new TestScriptRunner(node.ID, lowSpeedMonitorDataModel.GetLowSpeedDataVistor());

            // Eventの登録
            lowSpeedMonitorDataModel.OnDataProviderReady += new EventHandler(OnDataProviderReadyEvent);
            lowSpeedMonitorDataModel.OnDataUpdated += new EventHandler(OnDataUpdatedEvent);

            // スクリプト実行エラーイベント
            scriptRunner.RunScriptErrorEvent += delegate (object sender, string args)
             {
                 if (RunScriptErrorEvent != null)
                 {
                     RunScriptErrorEvent(sender, args);
                 }
             };

            //波形データの原点位置を上書きするためのハンドルを作成
            HighSpeedDataController controller = new HighSpeedDataController(GetWaveOverwriteOriginTime, dataProgressBarCounter);
            // The device lambda is evaluated each time it is called and yields null until a
            // setting exists, while IsOfflineData is evaluated once, here.
            highSpeedWaveMonitorDataModel = new HighSpeedWaveMonitorDataModel(controller, serverDataModel, WorkFolder, () =>
            {
                if (setting == null)
                {
                    return null;
                }
                return ((TrendWaveStatisticTestSetting)setting).Device;
            }, IsOfflineData());

            // Wave provider readiness creates SubVirtualDev for the script runner.
            highSpeedWaveMonitorDataModel.WaveDataProviderReady += OnWaveDataProviderReady;
            highSpeedWaveMonitorDataModel.LackDiskSpaceEvent += delegate(object s, EventArgs e)
            {
                // Re-raises the disk shortage with this model as sender.
                LackDiskSpaceEvent?.Invoke(this, null);
            };
        }

        /// <summary>
        /// 波形観測設定が有効かどうか
        /// </summary>
        /// <returns></returns>
        public bool IsWaveDeviceValid()
        {
            // Short-circuit evaluation prevents null access; the result is true only when a
            // setting, a device and at least one wave channel all exist.
            return MISetting != null &&
                ((TrendWaveStatisticTestSetting)MISetting).Device != null &&
                ((TrendWaveStatisticTestSetting)MISetting).Device.Channels.Count > 0;
        }

        /// <summary>
        /// 低速チャンネルが空かどうか
        /// </summary>
        /// <returns></returns>
        public bool IsEmptyGroupChannel()
        {
            // Defaults to true, so having no setting counts as an empty group.
            bool isGroupEmpty = true;
            if (Setting != null)
            {
                isGroupEmpty = !Setting.IsValidLowSpeedChannelExist();
            }

            return isGroupEmpty;
        }

        /// <summary>
        /// 波形データ受信準備完了か
        /// </summary>
        /// <returns></returns>
        public bool IsWaveDataProviderReady()
        {
            return highSpeedWaveMonitorDataModel.IsWaveDataProviderReady();
        }

        /// <summary>
        /// HighSpeedWaveMonitorDataModelを取得する
        /// </summary>
        /// <returns></returns>
        public HighSpeedWaveMonitorDataModel GetHighSpeedWaveMonitorDataModel()
        {
            return highSpeedWaveMonitorDataModel;
        }

        /// <summary>
        /// バイナリ形式で設定をエクスポートする
        /// </summary>
        /// <param name="path"></param>
        public void ExportSettingBinary(string path)
        {
            Setting.SaveToBinaryFile(path);
        }

        /// <summary>
        /// 表示設定を初期状態に
        /// </summary>
        public void ResetDisplayMinMax()
        {
            // The lambda edits the low-speed display setting in place.
            lowSpeedMonitorDataModel.ModifyDisplaySettingDirect(displaySetting =>
            {
                // Counts only groups that have channels, so display groups are packed: if source
                // group 0 is empty and groups 1 and 2 have channels, they map to display groups 0
                // and 1.
                int actualGroupDestNo = 0;

                for (int groupNo = 0; groupNo < Setting.Groups.Count; groupNo++)
                {
                    if (Setting.Groups[groupNo] != null &&
                       Setting.Groups[groupNo].Channels != null && Setting.Groups[groupNo].Channels.Count > 0)
                    {
                        int temperatureIndex = -1;
                        int otherIndex = -1;

                        for (int chNo = 0; chNo < Setting.Groups[groupNo].Channels.Count; chNo++)
                        {
                            DeviceChannelSetting chSetting = null;
                            // A channel entry without its own channel setting falls back to its
                            // terminal's channel.
                            if (Setting.Groups[groupNo].Channels[chNo].Channel != null)
                            {
                                chSetting = Setting.Groups[groupNo].Channels[chNo].Channel;
                            }
                            else
                            {
                                chSetting = Setting.Groups[groupNo].Channels[chNo].Terminal.Channel;
                            }

                            //単位を元に、温度か電圧か判定
                            if (ChannelHelper.IsTemperatureChannel(chSetting.Channel.unit))
                            {
                                if (temperatureIndex < 0)
                                {
                                    temperatureIndex = chNo;
                                }
                            }
                            else if (otherIndex < 0)
                            {
                                otherIndex = chNo;
                            }
                        }

                        GroupSetting dstGSetting = displaySetting.groups[actualGroupDestNo++];

                        // Without a temperature channel, the first other channel is used; for
                        // channels [V, V], temperatureIndex stays -1 and otherIndex is 0, so index
                        // 0 is chosen.
                        if (temperatureIndex < 0)
                        {
                            temperatureIndex = otherIndex;
                        }

                        //Y軸の設定です。表示している場合には、初期化します
                        for (int k = 0; k < dstGSetting.waves.Length; k++)
                        {
                            if (dstGSetting.waves[k].use)
                            {
                                dstGSetting.waves[k].yAxis.no = (short)temperatureIndex;
                                dstGSetting.waves[k].scaleMin = 0;
                                dstGSetting.waves[k].scaleMax = 40;
                            }
                        }
                        displaySetting.autoY = true;
                        // The chosen wave's Y axis title is set to a single space.
                        dstGSetting.waves[temperatureIndex].yAxis.title = " ";
                    }
                }
            }, true);
        }
        /// <summary>
        /// 演算フォルダ内の全てのファイルを削除する
        /// </summary>
        public void ClearTestFolder()
        {
            // The path joins the data folder and the setting's relative path. Only top-level files
            // are deleted, and an exception stops the loop and is logged, so later files can
            // remain.
            string path = ServerDataModel.SystemSetting.DataFolder + Setting.MakeRelativeFilePath();
            try
            {
                if (System.IO.Directory.Exists(path))
                {
                    foreach (var fname in System.IO.Directory.GetFiles(path))
                    {
                        System.IO.File.Delete(fname);
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
            }
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public override void Initialize()
        {
            // The base is initialized before the wave model.
            base.Initialize();

            highSpeedWaveMonitorDataModel.Initialize();
        }

        /// <summary>
        /// レスポンス取得
        /// </summary>
        public override void ExecStatistic()
        {
            // 未実装
        }

        /// <summary>
        /// レポート生成
        /// </summary>
        /// <param name="sysData">システムデータ</param>
        /// <param name="obj">レポートテンプレート内容</param>
        public override void GenerateReport(SystemData sysData, JToken obj)
        {
            // 未実装
        }

        /// <summary>
        /// テスト開く
        /// </summary>
        /// <returns></returns>
        public override ErrorCode OpenTest()
        {
            // The base result is returned unchanged. Mode selection: wave channels plus low-speed
            // channels gives LowHighSpeed, wave channels alone give HighSpeed, and everything
            // else, including having neither, gives LowSpeed.
            ErrorCode ret = base.OpenTest();

            if (IsWaveDeviceValid() && !IsEmptyGroupChannel())
            {
                TestMode = MultiIntervalTestMode.LowHighSpeed;
            }
            else if (IsWaveDeviceValid())
            {
                TestMode = MultiIntervalTestMode.HighSpeed;
            }
            else
            {
                TestMode = MultiIntervalTestMode.LowSpeed;
            }

            // The wave file location and wave display setting are loaded only in the two modes
            // that use wave capture.
            if (TestMode != MultiIntervalTestMode.LowSpeed)
            {
                highSpeedWaveMonitorDataModel.SetupFilePath(MakeWaveDataFolder(), MakeWaveDataFilePrefix());
                highSpeedWaveMonitorDataModel.LoadWaveDispSetting();
            }

            return ret;
        }

        /// <summary>
        /// テストリセット
        /// </summary>
        /// <returns></returns>
        public override ErrorCode ResetTest()
        {
            // Status info is reset and stored before the base reset; the status is refreshed only
            // when the base returns 0.
            setting.ResetStatusInfo();
            setting.StoreExtData();

            ErrorCode ret = base.ResetTest();
            if (ret == 0)
            {
                UpdateTestStatus();
            }
            return ret;
        }

        /// <summary>
        /// テストキャンセル
        /// </summary>
        /// <returns></returns>
        public override ErrorCode CancelTest()
        {
            // The wave model is cancelled first, then the script is stopped, then the base is
            // cancelled.
            highSpeedWaveMonitorDataModel.CancelTest();
            StopScript();
            return base.CancelTest();
        }

        /// <summary>
        /// テスト閉じる
        /// </summary>
        /// <returns></returns>
        public override ErrorCode CloseTest()
        {
            // The wave model is closed in every mode, but its display setting is saved only in
            // wave modes, mirroring OpenTest.
            ErrorCode ret = base.CloseTest();

            highSpeedWaveMonitorDataModel.Close();

            if (TestMode != MultiIntervalTestMode.LowSpeed)
            {
                highSpeedWaveMonitorDataModel.SaveWaveDisplaySetting(false);
            }

            return ret;
        }

        /// <summary>
        /// テスト実動作開始
        /// </summary>
        /// <returns></returns>
        public override ErrorCode StartTest()
        {
            readyToStop = false;

            ErrorCode ret = ErrorCode.SUCCEED;

            // Wave capture is started only for a valid wave device and live data; otherwise the
            // base start runs directly.
            if (IsWaveDeviceValid() && !IsOfflineData())
            {
                DeviceSetting rdSetting = GetRecorderOsciloscopeDeviceSetting();

                // The third argument tells the wave model whether low-speed recording runs
                // alongside it.
                highSpeedWaveMonitorDataModel.Setup(rdSetting, ((TrendWaveStatisticTestSetting)MISetting).RecordSplitTime, TestMode == MultiIntervalTestMode.LowHighSpeed);
                highSpeedWaveMonitorDataModel.StartAsync((succeed) =>
                {
                    // The completion callback is marshalled to the UI dispatcher. base.StartTest
                    // runs only when wave capture started, and nothing else happens here on
                    // failure.
                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        if (succeed)
                        {
                            ret = base.StartTest();

                            // Only in HighSpeed mode is the busy indicator hidden here, and only
                            // if the main window implements IBusyIndicator.
                            if (TestMode == MultiIntervalTestMode.HighSpeed)
                            {
                                (Application.Current.MainWindow as IBusyIndicator)?.HideProgressIndicator();
                            }

                            if (ret != ErrorCode.SUCCEED)
                            {
                                // If the base start fails after wave capture began, the capture is
                                // stopped with false and the error code is shown in a dialog.
                                highSpeedWaveMonitorDataModel.StopSync(false);
                                MessageDialog.ShowError(Application.Current.MainWindow, (int)ret);
                            }
                        }
                    });
                }, true);
            }
            else
            {
                ret = base.StartTest();
            }

            // ret is captured by the callback, so in the wave path the value returned is whatever
            // ret holds when StartAsync returns.
            return ret;
        }

        /// <summary>
        /// テスト動作停止
        /// </summary>
        /// <returns></returns>
        public override ErrorCode StopTest()
        {
            // Set first so that timer ticks during shutdown no longer drive the wave model.
            readyToStop = true;

            if (IsWaveDeviceValid())
            {
                highSpeedWaveMonitorDataModel.StopSync(true);
            }

            StopScript();
            return base.StopTest();
        }

        /// <summary>
        /// タイマー処理時のイベントデータ取得用処理
        /// </summary>
        protected override void OnExecute()
        {
            // HighSpeed mode skips the base low-speed timer work; with timerCount at 0 the status
            // updates, at 1 to 4 it skips, and at 5 it updates again.
            if (TestMode != MultiIntervalTestMode.HighSpeed)
            {
                base.OnExecute();
            }
            else
            {
                //10Hzなので500msに一度呼ばれれば十分
                if (timerCount % 5 == 0)
                {
                    UpdateTestStatus();
                }
                timerCount++;
            }

            // The wave model is ticked only while the test runs, the wave device is valid and no
            // stop has been requested.
            if (TestRunnerStatusHelper.IsTestRunning(testStatus) && IsWaveDeviceValid() && !readyToStop)
            {
                highSpeedWaveMonitorDataModel.OnExecute();
            }
        }

        protected override ErrorCode LoadTestResult()
        {
            ErrorCode ret = ErrorCode.SUCCEED;

            // HighSpeed mode has no low-speed result to load, so it returns SUCCEED without
            // calling the base.
            if (TestMode != MultiIntervalTestMode.HighSpeed)
            {
                ret = base.LoadTestResult();
            }

            return ret;
        }

        /// <summary>
        /// テスト設定書込み
        /// </summary>
        public override bool StoreTestSetting()
        {
            bool ret = true;

            // Only the extension data is written; the result is true in every case.
            MISetting.StoreExtData();
            
            return ret;
        }

        #region 結果計算
        /// <summary>
        /// 結果計算
        /// </summary>
        public virtual void CalcMetrics(List<int> metricIndexes)
        {
            // Cursors are synced first so the script computes over the user's cursor range. The
            // metric lists built from the setting are written back only when the runner returns
            // true.
            UpdateVirutalDeviceCursor();

            List<double> metrics;
            List<string> levels;
            MakeMetrics(out metrics, out levels);
            if (scriptRunner.CalcMetrics(metricIndexes, metrics, levels))
            {
                UpdateMetrics(metrics, levels);
            }
        }
        #endregion

        /// <summary>
        /// データプロバイダ準備完了イベント発生
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDataProviderReadyEvent(object sender, EventArgs e)
        {
            IDataProvider dataProvider = GetDataProvider();
            // With no data points, the device, script and wave sync are left untouched, so the
            // script does not start.
            if (dataProvider.DataNum > 0)
            {
                VirtualDev.Setup(GetDataProvider(), -1);
                SetupScript();
                StartScript();

                if (IsWaveDeviceValid())
                {
                    // Aligns the wave provider to the low-speed provider's origin time.
                    highSpeedWaveMonitorDataModel.SyncDataProvider(dataProvider.OriginTime);
                }
            }
        }

        /// <summary>
        /// データプロバイダデータ更新イベント発生
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDataUpdatedEvent(object sender, EventArgs e)
        {
            // The whole handler, including the device update and script run, is skipped while no
            // auto-stop subscriber exists.
            if (OnTestAutoStopEvent != null)
            {
                if (IsTestRunning())
                {
                    VirtualDev.UpdateChData();

                    if (OnTestAutoStopEvent != null)
                    {
                        //Scriptの実行
                        bool ret = false;
                        List<int> idxes = new List<int>();
                        // showMessage is cleared before the run so that only a message set by this
                        // run is shown. The button flags are cleared afterwards so the next run
                        // starts without stale clicks.
                        scriptMessage.showMessage = false;
                        scriptRunner.ExecuteScript(ref ret, ref idxes, ref scriptMessage);
                        scriptMessage.cancelButtonClicked = false;
                        scriptMessage.closeButtonClicked = false;
                        scriptMessage.okButtonClicked = false;
                        scriptMessage.dialogClosed = false;

                        //結果計算
                        if (idxes.Count > 0)
                        {
                            CalcMetrics(idxes);
                        }

                        if (OnScriptMessagEvent != null)
                        {
                            //スクリプト実行結果通知
                            OnScriptMessagEvent(this, null);
                        }

                        // A true result from the script requests automatic test stop.
                        if (ret)
                        {
                            //スクリプト実行結果により自動終了
                            OnTestAutoStopEvent(this, null);
                        }
                    }
                }
            }
        }
        private long GetFreeDiskSize()
        {
            // Stays at long.MaxValue if no drive name matches the data folder root, compared
            // without case. For example, 10,737,418,240 free bytes become 10240 MB.
            long ret = long.MaxValue;
            String pathRoot = Path.GetPathRoot(ServerDataModel.SystemSetting.DataFolder);
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                if (string.Equals(pathRoot, drive.Name, StringComparison.OrdinalIgnoreCase))
                {
                    ret = drive.TotalFreeSpace;
                    break;
                }
            }
            return ret / 1024 / 1024;;  //BtoMB
        }
        /// <summary>
        /// スクリプト実行開始
        /// </summary>
        protected virtual void StartScript()
        {
            // Starting, like stopping, depends on an auto-stop subscriber, matching the gate in
            // OnDataUpdatedEvent.
            if (OnTestAutoStopEvent != null)
            {
                scriptRunner.StartScript();
            }
        }

        /// <summary>
        /// スクリプト実行停止
        /// </summary>
        protected virtual void StopScript()
        {
            if (OnTestAutoStopEvent != null)
            {
                scriptRunner.StopScript();
            }
        }

        /// <summary>
        /// スクリプト準備
        /// </summary>
        protected virtual void SetupScript()
        {
            // Script parameters come from the setting as a name-to-double dictionary and are bound
            // with VirtualDev.
            Dictionary<string, double> paramDict = ((TrendStatisticTestSetting)setting).GetDoubleParamDict();
            scriptRunner.Setup(TestScript, VirtualDev, paramDict);
        }

        /// <summary>
        /// 結果計算
        /// </summary>
        protected virtual void MakeMetrics(out List<double> metrics, out List<string> levels)
        {
            ((TrendStatisticTestSetting)setting).MakeMetricValueList(out metrics, out levels);
        }

        /// <summary>
        /// 結果計算
        /// </summary>
        protected virtual void UpdateMetrics(List<double> metrics, List<string> levels)
        {
            ((TrendStatisticTestSetting)setting).UpdateMetricValueList(metrics, levels);
        }

        /// <summary>
        /// 仮想デバイスのカーソルをユーザの操作したカーソルに同期する
        /// </summary>
        protected virtual void UpdateVirutalDeviceCursor()
        {
            // Cursors come from display group 0 and are ordered so that A is not greater than B;
            // A=500 and B=200 become A=200 and B=500.
            long tmpCursorA = lowSpeedMonitorDataModel.GetDisplaySetting().groups[0].cursorA;
            long tmpCursorB = lowSpeedMonitorDataModel.GetDisplaySetting().groups[0].cursorB;

            //ユーザが操作したカーソルの位置が有効であれば仮想デバイスのカーソルを更新する
            if(lowSpeedMonitorDataModel.IsDataReady())
            {
                VirtualDev.SetCursorA(System.Math.Min(tmpCursorA, tmpCursorB));
                VirtualDev.SetCursorB(System.Math.Max(tmpCursorA, tmpCursorB));
            }

            // The same ordering is applied from the wave display to SubVirtualDev, but only once
            // the wave provider is ready.
            tmpCursorA = highSpeedWaveMonitorDataModel.GetWaveDisplaySetting().groups[0].cursorA ;
            tmpCursorB = highSpeedWaveMonitorDataModel.GetWaveDisplaySetting().groups[0].cursorB;

            if (highSpeedWaveMonitorDataModel.IsWaveDataProviderReady())
            {
                SubVirtualDev.SetCursorA(System.Math.Min(tmpCursorA, tmpCursorB));
                SubVirtualDev.SetCursorB(System.Math.Max(tmpCursorA, tmpCursorB));
            }
        }

        /// <summary>
        /// 波形データの原点を上書きするためのコールバック
        /// </summary>
        /// <param name="originTime"></param>
        /// <returns></returns>
        private bool GetWaveOverwriteOriginTime(out DateTime originTime)
        {
            bool ret = false;
            originTime = DateTime.MinValue;

            // Returns false with DateTime.MinValue in HighSpeed mode or before low-speed data is
            // ready.
            if (TestMode != MultiIntervalTestMode.HighSpeed && lowSpeedMonitorDataModel.IsDataReady())
            {
                //HighSpeedモードの時は、lowSpeedMonitorDataModelの原点とは別の原点を尊重する。HighSpeedモードで動作中に、低速モードへの切り替わりは未対応のため、HighSpeedモードの時は、lowSpeedMonitorDataModelのデータプロバイダのOriginTimeを使用しない
                originTime = lowSpeedMonitorDataModel.GetDataProvider().OriginTime;
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// NET波形データ受信準備が整ったイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnWaveDataProviderReady(object sender, EventArgs args)
        {
            // Each time the event fires, a new sub device replaces the previous one and is handed
            // to the script runner.
            SubVirtualDev = new TestVirtualDevice(Setting.ID);
            SubVirtualDev.Setup(highSpeedWaveMonitorDataModel.GetWaveDataProvider(), -1);

            scriptRunner.SubVirtualDev = SubVirtualDev;
        }

        /// <summary>
        /// 保存フォルダの名称(ファイル済み)を取得
        /// </summary>
        /// <returns></returns>
        private string MakeWaveDataFolder()
        {
            string data_folder = "";
            // Offline data uses the directory of the offline file. Live data uses the system data
            // folder for local access and the work data folder otherwise, each joined with the
            // relative path.
            if (!IsOfflineData())
            {
                if (ServerDataModel.IsLocalAccess)
                {
                    data_folder = ServerDataModel.SystemSetting.DataFolder + Setting.MakeRelativeFilePath();
                }
                else
                {
                    data_folder = ServerDataModel.GetWorkDataFolder() + Setting.MakeRelativeFilePath();
                }
            }
            else
            {
                data_folder = System.IO.Path.GetDirectoryName(ServerDataModel.OfflineTestDataPath);
            }
            return data_folder;
        }

        /// <summary>
        /// 保存ファイル名の接頭辞を取得
        /// </summary>
        /// <returns></returns>
        private string MakeWaveDataFilePrefix()
        {
            string file_prefix = "";
            if (!IsOfflineData())
            {
                // A RefID of 12 gives "WaveDataFile_12"; an offline file "run.dat" gives
                // "run-wave".
                file_prefix = string.Format("{0}_{1}", "WaveDataFile", Setting.RefID);
            }
            else
            {
                file_prefix = System.IO.Path.GetFileNameWithoutExtension(ServerDataModel.OfflineTestDataPath) + "-wave";
            }
            return file_prefix;
        }
    }
}

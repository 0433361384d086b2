/*
 * Runs a script-driven trend statistic test over low-speed monitor data. The constructor
 * subscribes to the monitor's ready and update events and creates a script runner. When the
 * provider is ready and holds data, the virtual device is set up, the script is configured from
 * the setting's double parameters and then started. On each data update the channel data is
 * refreshed and the script runs once. That pass may ask for metrics, which are built from
 * TSSetting and written back. It may also show a message or ask for the test to stop. Script
 * start, stop and execution only happen while OnTestAutoStopEvent has a handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Script;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Trend Statisticテスト画面のデータモデル 
    /// </summary>
    public class WorkPanelTrendStatisticTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        // 子クラスのNNCheck用判定メソッドを記述しているためテストグラフは親クラスのWorkPanelTestRunnerDataModelから継承しています。

        protected TestScriptRunner scriptRunner = null;

        /// <summary>
        /// The data update handler passes this field by ref to the script runner, and StartTest
        /// replaces it, so the instance changes over the life of the test.
        /// </summary>
        protected Script.Message scriptMessage = new Script.Message("", false, Script.MessageType.INFO, false, false, 0, false, false, false, false);

        /// <summary>
        /// スクリプト停止メッセージイベント 
        /// </summary>
        public EventHandler OnTestAutoStopEvent = null;

        /// <summary>
        /// スクリプトメッセージ
        /// </summary>
        public Script.Message ScriptMessage
        {
            // Returns whichever instance is current at the time of the call, so callers should
            // read it again after each script pass rather than keep the reference.
            get { return scriptMessage; }
        }

        /// <summary>
        /// スクリプトメッセージ
        /// </summary>
        public EventHandler OnScriptMessagEvent = null;

        /// <summary>
        /// スクリプトエラーメッセージイベント
        /// </summary>
        public RunScriptMessageEventHandler RunScriptErrorEvent = null;

        /// <summary>
        /// Test setting content.
        /// </summary>
        public TrendStatisticTestSetting TSSetting { get; set; }

        /// <summary>
        /// 設定内容変更通知用
        /// </summary>
        public EventHandler SettingChangeEvent = null;

        /// <summary>
        /// Test setting content.
        /// </summary>
        public override TestSetting Setting
        {
            get
            {
                // If TSSetting is null, the getter falls back to the node; the `as` cast yields
                // null when the node is not a TestSetting.
                if (TSSetting != null) return TSSetting.Setting;       // Data node.
                return Node as TestSetting;     // Root test setting.
            }
            protected set
            {
                // Assigning null is ignored and keeps the previous TSSetting, so the Setting
                // getter cannot be sent back to the node fallback through this setter.
                if (value != null)
                {
                    TSSetting = new TrendStatisticTestSetting(value);

                    // TestInfo is updated before the property change and SettingChangeEvent fire,
                    // so listeners already read the new setting.
                    TestInfo.SetSetting(TSSetting.Setting);
                    OnPropertyChanged("TestInfo");

                    if (SettingChangeEvent != null) SettingChangeEvent(this, null);
                }
            }
        }

        /// <summary>
        /// Test script.
        /// </summary>
        public ITestScript TestScript { get; set; }
        public TestVirtualDevice VirtualDev { get; private set; } // Virtual device.

        public WorkPanelTrendStatisticTestRunnerDataModel(IServerDataModel serverDataModel, MelviRix.Test.Base.Node node, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            // With TSSetting null, Setting reads from the node until a value is assigned.
            TSSetting = null;
            SettingChangeEvent = null;

            // Initialize script.
            TestScript = null;
            // The virtual device stays without data until OnDataProviderReadyEvent calls Setup on
            // it.
            VirtualDev = new TestVirtualDevice(node.ID);

            // These two subscriptions drive the whole script lifecycle: readiness sets up and
            // starts the script, and each update executes it.
            lowSpeedMonitorDataModel.OnDataProviderReady += OnDataProviderReadyEvent;
            lowSpeedMonitorDataModel.OnDataUpdated += OnDataUpdatedEvent;


            scriptRunner = new TestScriptRunner(node.ID, lowSpeedMonitorDataModel.GetLowSpeedDataVistor());
            // The lambda reads RunScriptErrorEvent each time an error is raised, so handlers
            // assigned after construction still receive the errors.
            scriptRunner.RunScriptErrorEvent += (sender, args) =>
            {
                if (RunScriptErrorEvent != null)
                {
                    RunScriptErrorEvent(sender, args);
                }
            };

        }

        /// <summary>
        ///
        /// Calculation test metrics period.
        ///
        /// 1. スクリプトの計算要求に対して指定したメトリクス結果を取得し、テスト結果を計算し相応のアクションを実行する。
        ///     やり取り用データ
        ///      metricIndexes : スクリプトが計算を要求しているメトリクス項目のインデックス
        ///     スクリプトに渡すデータ: VirtualDev / metrics / levels
        ///       metrics : スクリプトが計算するために、この関数が取得して渡すメトリクス項目の結果
        ///       levels : スクリプトが判定するために、この関数が取得して渡すメトリクスに対応した規格上下限値
        ///     スクリプトから受取るデータ : metrics / levels
        ///       metrics : この関数がmetricIndexesに対し計算して更新する結果
        ///       levels : スクリプトが依頼した
        ///
        /// 2. 上記メトリクス結果と規格値から判定結果を判断して結果ラベルを求めオーバーライド時のカスタムアクションなどを実行する。
        ///     やり取り用データ
        ///       metricCondtionResultLabels : カスタムアクション用の結果ラベル
        ///       metricCondtionResultLampObjects : カスタムアクション用の結果確認表示ランプ
        ///       metricIndexes : 判定結果を計算する際のメトリクスリストを作るのに使用
        /// </summary>
        /// <param name="metricIndexes">Requested metric indexes to calculate.</param>
        public virtual void CalcMetrics(List<int> metricIndexes)
        {
            // Update virtual device.
            UpdateVirutalDeviceCursor();

            // Request calculation of metrics.
            List<double> metrics;
            List<string> levels;
            // MakeMetrics reads TSSetting, so TSSetting must be non-null when metrics are
            // requested.
            MakeMetrics(out metrics, out levels);

            // Values are written back only when the runner returns true; on false, TSSetting keeps
            // its previous metric values.
            if (scriptRunner.CalcMetrics(metricIndexes, metrics, levels))
            {
                // Update retrieved metrics.
                UpdateMetrics(metrics, levels);
            }
        }
        public override ErrorCode StartTest()
        {
            // トレンドテストのみのため、他テストのテストの完了後にもスクリプトが動き続ける事が有るためメッセージ情報をクリアしている
            scriptMessage = new Script.Message("", false, Script.MessageType.INFO, false, false, 0, false, false, false, false);


            return base.StartTest();
        }

        /// <summary>
        /// The script is stopped before the base stop, so it does not execute against a test that
        /// is already stopping.
        /// </summary>
        public override ErrorCode StopTest()
        {
            // Stop script first.
            StopScript();

            return base.StopTest();
        }

		public override ErrorCode CancelTest()
        {
            // Status info is reset and the extra data is stored before the script and the base
            // test are cancelled; without a TSSetting, only the cancel runs.
            if (TSSetting != null)
            {
                TSSetting.ResetStatusInfo();
                TSSetting.StoreExtData();
            }

            // Stop script first.
            StopScript();

            return base.CancelTest();
        }

        /// <summary>
        /// Returns success without loading anything, so base code that calls this always proceeds.
        /// </summary>
        protected override ErrorCode LoadTestResult()
        {
            return ErrorCode.NO_ERROR;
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
        public override Boolean StoreTestSetting()
        {
            return true;
        }

        public override MelviRix.Message.ErrorCode ResetTest()
        {
            if (TSSetting != null)
            {
                TSSetting.ResetStatusInfo();
                TSSetting.StoreExtData();
            }

            var ret = base.ResetTest();

            // The test status is refreshed only when the base reset succeeds; the base error code
            // is returned unchanged either way.
            if (ret == ErrorCode.NO_ERROR)
            {
                UpdateTestStatus();
            }
            return ret;
        }

		/// <summary>
        /// Trend Statisticテスト・スクリプトでのＣ／Ｈ名の表記にしたがってＣ／Ｈ名を変更する。
        /// これは、TestVirtualDevice.csの内容にあわせてあり、Trend Statisticテスト以外で作成すると
        /// 正しくＣ／Ｈ名が表記されない。
        /// </summary>
		public virtual Boolean ConstructCtrlChannelDisplaySetting(out DisplaySetting setting)
        {
            bool isUsed;
            int i, j, k, chNum;

            isUsed = false;
            setting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            setting.labelMode = LabelMode.REGULAR;
            setting.showAlarm = true;
            i = 0;
            chNum = 0;

            // Counter i advances only for groups that have channels, so display groups are filled
            // without gaps. If source group 0 is empty and group 1 has channels, display group 0
            // takes group 1's name.
            for (j = 0; j < Setting.Groups.Count; j++)
            {
                if (Setting.Groups[j] != null && Setting.Groups[j].Channels != null && Setting.Groups[j].Channels.Count > 0)
                {
                    int waveNum;
                    var usedGroup = false;

                    waveNum = 0;
                    var grp = setting.groups[i++];
                    grp.groupName = Setting.Groups[j].Name;
                    for (k = 0; k < Setting.Groups[j].Channels.Count; k++)
                    {
                        DeviceChannelSetting setting_ch;

                        // Get channel display setting.
                        if (Setting.Groups[j].Channels[k].Channel != null)
                        {
                            setting_ch = Setting.Groups[j].Channels[k].Channel;
                        }
                        else
                        {
                            setting_ch = Setting.Groups[j].Channels[k].Terminal.Channel;
                        }

                        // chNum counts every channel across all used groups, control or not, so
                        // logicalChNo is the channel's overall position. For channels [meas, ctrl,
                        // ctrl], the two waves get logicalChNo 1 and 2 in wave slots 0 and 1.
                        if (TestVirtualDevice.IsCtrlCh(setting_ch.Channel.type, Setting.Groups[j].Channels[k].Name))
                        {
                            var wave = grp.waves[waveNum++];
                            wave.logicalChNo = chNum++;
                            wave.use = true;
                            wave.scaleMin = setting_ch.Channel.min;
                            wave.scaleMax = setting_ch.Channel.max;
                            wave.zoneMin = 0;
                            wave.zoneMax = 100;
                            wave.format = DigitFormat.DEFAULT;
                            wave.meterType = MeterType.TYPE_F;
                            // Color and y-axis use k, the source channel index, not the wave slot.
                            // In the example above, the two waves get color and axis 1 and 2.
                            wave.color = GroupSetting.GetColor(k);
                            wave.yAxis.no = (Int16)k;
                            wave.yAxis.type = AxisType.LEFT;
                            wave.yAxis.titleMode = TitleMode.OPERATOR;
                            usedGroup = true;
                            isUsed = true;
                        }
                        else
                        {
                            chNum++;
                        }
                    }
                    // This loop starts at the wave count, so every slot after the last control
                    // wave is marked unused.
                    for (k = waveNum; k < DataHelper.NUM_WavePerGroup; k++)
                    {
                        var wave = grp.waves[waveNum++];
                        wave.logicalChNo = -1;
                        wave.use = false;
                    }

                    // A group is shown only when at least one of its channels is a control
                    // channel.
                    grp.use = usedGroup;
                }
            }
            // True when any group has a control channel.
            return isUsed;
        }

        protected virtual void StartScript()
        {
            // Without an OnTestAutoStopEvent handler, the script is never started. StopScript
            // below follows the same rule.
            if (OnTestAutoStopEvent != null)
            {
                scriptRunner.StartScript();
            }
        }

        protected virtual void StopScript()
        {
            if (OnTestAutoStopEvent != null)
            {
                scriptRunner.StopScript();
            }
        }

        protected virtual void SetupScript()
        {
            // Requires TSSetting to be set; the script receives its double parameters together
            // with the virtual device.
            var doubleParam = TSSetting.GetDoubleParamDict();
            scriptRunner.Setup(TestScript, VirtualDev, doubleParam);
        }

        protected virtual void MakeMetrics(out List<double> metrics, out List<string> levels)
        {
            TSSetting.MakeMetricValueList(out metrics, out levels);
        }

        protected virtual void UpdateMetrics(List<double> metrics, List<string> levels)
        {
            TSSetting.UpdateMetricValueList(metrics, levels);
        }

        /// <summary>
        /// Update virtual device cursor position.
        /// Setup線から停止時点のカーソルの出力を残す為、
        /// Stop時に設定したCursorの位置を残すようにしている
        /// </summary>
        protected virtual void UpdateVirutalDeviceCursor()
        {
            // Both cursors come from the first display group and are cast to long.
            var cursorA = (long)lowSpeedMonitorDataModel.GetDisplaySetting().groups[0].cursorA;
            var cursorB = (long)lowSpeedMonitorDataModel.GetDisplaySetting().groups[0].cursorB;

            // Without a data provider, the virtual device keeps its previous cursors. Min and Max
            // keep A at or below B: cursors 500 and 120 become A=120, B=500.
            if (lowSpeedMonitorDataModel.GetDataProvider() != null)
            {
                VirtualDev.SetCursorA((long)System.Math.Min(cursorA, cursorB));
                VirtualDev.SetCursorB((long)System.Math.Max(cursorA, cursorB));
            }
        }

        /// <summary>
        /// テストの設定項目の、計測項目を記録データの全計測項目で置き換える 
        /// </summary>
        protected void MakeDefaultMetrics()
        {
            var dataProvider = lowSpeedMonitorDataModel.GetDataProvider();
            // Only tags whose comment appears in the virtual device's measurement channel list are
            // added. Items are appended to the existing dataSource, which is not cleared first.
            if (dataProvider != null && dataProvider.TagNum > 0)
            {
                for (int i = 0; i < dataProvider.TagNum; i++)
                {
                    var tag = dataProvider.Tags[i];
                    if (!VirtualDev.MeasChList.Contains(tag.tagComment))
                    {
                        continue;
                    }

                    TestMetricItem item = new TestMetricItem();
                    item.Name = tag.tagComment; // The name used to show on Max/Min sheet.
                    item.Comment = tag.tagComment; // The name.
                    item.DeciPos = tag.decimalPoint; // Decimal point.
                    item.Unit = tag.channelInfo.unit; // Unit.
                    item.MeasureValue = ""; // Measured value.
                    item.TestLevel = ""; // Test level.
                    item.TestResult = ""; // Pass(P)/Fail(F) result (English version).
                    // By default, the check is the greater-or-equal formula with a single
                    // parameter of 0.
                    item.TestCheckCondition = new FormulaGeq(); // Formula defining what condition to check the pass/fail criteria by using the measured value and the test level.
                    item.TestCheckCondition.paramList = new List<double>{0};
                    item.TestFormula = ""; // Text of formula for pass/fail check.
                    item.FormulaParamNames = new List<string>(); // Parameter names attached to Math.paramList .
                    item.IsEnabled = true;

                    TSSetting.dataSource.Add(item);
                }

            }
        }

#region "event handlers"

        // RecordDataActivity (DataReplayActivity)でのEventは、OnDataProviderReadyEventの中の以下の処理になる
        //  - VirtualDev.Setup(lowSpeedMonitorDataModel.GetDataProvider());
        //  - StartScript();
        private void OnDataProviderReadyEvent(object sender, EventArgs e)
        {
            // With no data the handler does nothing. Otherwise the order matters: the virtual
            // device must be set up before the script is configured with it and then started.
            if (GetDataProvider().DataNum > 0)
            {
                VirtualDev.Setup(GetDataProvider());
                SetupScript();

                StartScript();
            }
        }

        //  - VirtualDev.UpdateChData();
        //  - if (IsScriptRunning) OnScriptExecuteEvent(this, null);
        // ここで　VirtualDev.UpdateChData();をする必要があるかは具体的な仕様やスクリプトの内容によるので必要が無いなら上書きして消す。
        private void OnDataUpdatedEvent(object sender, EventArgs e)
        {
            // Channel data is refreshed on every update, even when no auto-stop handler is
            // attached and the script does not run.
            VirtualDev.UpdateChData();

            if (OnTestAutoStopEvent != null)
            {
                // The stop flag and the metric request list start empty on each pass. showMessage
                // is cleared, so a message is shown only if this pass of the script sets it.
                var dotestresult = false;
                List<int> metricIndexes = new List<int>();
                scriptMessage.showMessage = false;
                scriptRunner.ExecuteScript(ref dotestresult, ref metricIndexes, ref scriptMessage);
                // スクリプトメッセージからのボタン押下情報はScriptRunMessageDialogActivityが使うため、要求した直後に消すと判定に以下の停止処理につながらない状態になるので使った後に消す。
                scriptMessage.cancelButtonClicked = false;
                scriptMessage.closeButtonClicked = false;
                scriptMessage.okButtonClicked = false;
                scriptMessage.dialogClosed = false;

                // Metrics are calculated only when the script asked for at least one index.
                if (metricIndexes.Count > 0)
                {
                    CalcMetrics(metricIndexes);
                }

                // The message event fires on every pass of the script, whether or not a message
                // was set; listeners check showMessage.
                if (OnScriptMessagEvent != null)
                {
                    OnScriptMessagEvent(this, null);
                }


                // The auto-stop request is raised last, after metrics are written back and the
                // message is published.
                if (dotestresult)
                {
                    OnTestAutoStopEvent(this, null);
                }
            }
        }

        #endregion
    }
}

/*
 * Data model for a test panel that monitors two groups. It keeps the base model's low-speed
 * monitor for the first group and creates a second LowSpeedMonitorDataModel for the second group.
 * Calls such as Initialize, CloseTest, LoadTestResult, OnExecute and the display-setting calls are
 * forwarded to both monitors. A combined DisplaySetting is split into two settings with one group
 * each and merged back by taking group 0 of each. When the first monitor's data provider is ready,
 * a virtual device is fed from it and a test script is set up and started. Each later data update
 * runs that script, and script start, stop and execution happen only while OnTestAutoStopEvent has
 * a handler.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

using Newtonsoft.Json.Linq;

using MelviRix.Message;
using MelviRix.Data.Core;

using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel.LowSpeedMonitor;

using MelviRix.Monitor;
using MelviRix.TestServer;
using MelviRix.Test.Script;
namespace MelviRix.Test.Panel
{
    public class WorkPanelDualIntervalTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        /// <summary>
        /// When set, the Setting getter returns its inner Setting. Otherwise the getter falls back
        /// to Node as TestSetting, which is null if Node is not one.
        /// </summary>
        public DualIntervalTestSetting DISetting { get; set; }
        /// <summary>
        /// Passed to the script runner by ref on each data update. StartTest replaces it with a new
        /// instance built from the same arguments, so message state from an earlier run does not
        /// carry into the next.
        /// </summary>
        protected MelviRix.Test.Script.Message scriptMessage = new MelviRix.Test.Script.Message("", false, MelviRix.Test.Script.MessageType.Information, false, false, 0, false, false, false, false);
        public override TestSetting Setting
        {
            get
            {
                if (DISetting != null)
                {
                    return DISetting.Setting;
                }
                return Node as TestSetting;
            }

            // A null value is ignored. Otherwise the value is wrapped in a new
            // DualIntervalTestSetting, TestInfo takes the wrapped Setting, and listeners are told
            // first through PropertyChanged("TestInfo") and then through SettingChangeEvent.
            protected set
            {
                if (value != null)
                {
                    DISetting = new DualIntervalTestSetting(value);
                    TestInfo.SetSetting(DISetting.Setting);
                    OnPropertyChanged("TestInfo");

                    if (SettingChangeEvent != null)
                    {
                        SettingChangeEvent(this, null);
                    }
                }
            }
        }

        //script
        public ITestScript TestScript { get; set; }

        //Virtual Device
        public TestVirtualDevice VirtualDev { get; private set; }
        public TestVirtualDevice SubVirtualDev { get; private set; }
        public MelviRix.Test.Script.Message ScriptMessage
        {
            get
            {
                return scriptMessage;
            }
        }

        //callback function
        public EventHandler OnTestAutoStopEvent;
        public EventHandler OnScriptMessagEvent;
        public RunScriptMessageEventHandler RunScriptErrorEvent;
        public EventHandler SettingChangeEvent;
        protected TestScriptRunner scriptRunner;
        private MelviRix.Test.Panel.LowSpeedMonitor.LowSpeedMonitorDataModel dualLowSpeedMonitorDataModel;
        /// <summary>
        /// Handlers are attached to the base lowSpeedMonitorDataModel, so it must already exist
        /// when the base constructor returns. The script runner reads low-speed data through the
        /// first monitor's visitor. Its error event is relayed only if RunScriptErrorEvent has a
        /// handler when the error fires. The second monitor gets the same node, server model,
        /// offline flag and progress counter, and it reads AppSetting through a delegate.
        /// </summary>
        public WorkPanelDualIntervalTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode) :
        base(serverDataModel, node, mode)
        {
            DISetting = null;
            SettingChangeEvent = null;
            TestScript = null;
            VirtualDev = new TestVirtualDevice(node.ID);
            SubVirtualDev = new TestVirtualDevice(node.ID);
            lowSpeedMonitorDataModel.OnDataProviderReady += OnDataProviderReadyEvent;
            lowSpeedMonitorDataModel.OnDataUpdated += OnDataUpdatedEvent;

            scriptRunner = new TestScriptRunner(node.ID, lowSpeedMonitorDataModel.GetLowSpeedDataVistor());
            scriptRunner.RunScriptErrorEvent += delegate (object sender, string args)
            {
                if (RunScriptErrorEvent != null)
                {
                    RunScriptErrorEvent(sender, args);
                }
            };

            dualLowSpeedMonitorDataModel = new LowSpeedMonitorDataModel(Node.ID, serverDataModel, IsOfflineData(), delegate () { return serverDataModel.AppSetting; }, dataProgressBarCounter, 1);
            dualLowSpeedMonitorDataModel.OnDataProviderReady += OnDualDataProviderReadyEvent;
        }

        /// <summary>
        /// Cursors are refreshed first so the metrics use the current cursor span. The metric and
        /// level lists are built from the setting and passed with the requested indexes to the
        /// script runner. They are written back only when the runner returns true.
        /// </summary>
        public void CalcMetrics(List<int> metricIndexes)
        {
            UpdateVirutalDeviceCursor();

            List<double> metrics;
            List<string> levels;
            MakeMetrics(out metrics, out levels);

            if (scriptRunner.CalcMetrics(metricIndexes, metrics, levels))
            {
                UpdateMetrics(metrics, levels);
            }
        }

        public IDataProvider GetDualDataProvider()
        {
            return dualLowSpeedMonitorDataModel.GetDataProvider();
        }

        public LowSpeedMonitorDataModel GetDualLowSpeedMonitorDataModel()
        {
            return dualLowSpeedMonitorDataModel;
        }


        /// <summary>
        /// Returns true as soon as any group has no channels. Returns false when Setting is null or
        /// every group has at least one channel.
        /// </summary>
        public bool IsEmptyGroupChannel()
        {
            bool ret = false;

            if (Setting != null)
            {
                foreach (TestGroupSetting groupSetting in Setting.Groups)
                {
                    if (groupSetting.Channels.Count <= 0)
                    {
                        ret = true;
                        break;
                    }
                }
            }

            return ret;
        }

        public void ExportSettingBinary(string path)
        {
            Setting.SaveToBinaryFile(path);
        }

        public void SetFullDisplaySetting(DisplaySetting setting)
        {
            DisplaySetting mg01setting, mg02setting;
            MakeDualDisplaySetting(setting, out mg01setting, out mg02setting);

            lowSpeedMonitorDataModel.SetDisplaySetting(mg01setting);
            dualLowSpeedMonitorDataModel.SetDisplaySetting(mg02setting);
        }

        public DisplaySetting GetFullDisplaySetting()
        {
            DisplaySetting setting1 = lowSpeedMonitorDataModel.GetDisplaySetting();
            DisplaySetting setting2 = dualLowSpeedMonitorDataModel.GetDisplaySetting();
            DisplaySetting setting = null;

            if (setting1 != null && setting2 != null)
            {
                setting = MergeDualDisplaySetting(setting1, setting2);
            }

            return setting;
        }

        /// <summary>
        /// Example: with groups [A, B], the first output gets [A, new GroupSetting(50)] and the
        /// second gets [B, new GroupSetting(50)]. Each output's showAlarm tells whether any channel
        /// in its group has an alarm set. Group slots past index 1 stay as cloned.
        /// </summary>
        public void MakeDualDisplaySetting(DisplaySetting setting, out DisplaySetting mg01Setting,out DisplaySetting mg02Setting)
        {
            mg01Setting = DisplaySettingHelper.Clone(setting);
            mg01Setting.showAlarm = IsAlarmSetted(Setting, 0);
            mg01Setting.groups[0] = setting.groups[0];
            mg01Setting.groups[1] = new GroupSetting(50);
            
            mg02Setting = DisplaySettingHelper.Clone(setting);
            mg02Setting.showAlarm = IsAlarmSetted(Setting, 1);
            mg02Setting.groups[0] = setting.groups[1];
            mg02Setting.groups[1] = new GroupSetting(50);
        }
        /// <summary>
        /// Reverses MakeDualDisplaySetting: it clones the first setting and places the second
        /// setting's group 0 in slot 1. All fields outside the groups therefore come from the first
        /// monitor.
        /// </summary>
        private DisplaySetting MergeDualDisplaySetting(DisplaySetting mg01Setting,DisplaySetting mg02Setting)
        {
            DisplaySetting setting = DisplaySettingHelper.Clone(mg01Setting);          
            setting.groups[1] = mg02Setting.groups[0];
            return setting;
        }
        /// <summary>
        /// Returns an empty string for live data. For offline data it returns the dual file name
        /// placed directly in WorkFolder.
        /// </summary>
        private string GetOfflineDualDataFilePath()
        {
            string filePath = "";
            if (IsOfflineData())
            {
                string relativePath = MakeDualDataFileRelativePath();
                filePath = WorkFolder + "\\" + Path.GetFileName(relativePath);
            }

            return filePath;
        }
        protected string MakeDualDataFileRelativePath()
        {
            string relativePath = "";
            // For live data the path comes from DISetting, or stays empty if DISetting is not set.
            if (IsOfflineData() == false)
            {
                if (DISetting != null)
                {
                    relativePath = DISetting.Setting.MakeDualTrendDataFilePath();
                }
            }
            else
            {
                // Example: an offline data path ending in "run.ptf" gives "run-2.ptf".
                relativePath = Path.GetFileNameWithoutExtension(ServerDataModel.OfflineTestDataPath) + "-2.ptf";
            }

            return relativePath;
        }
        /// <summary>
        /// Sets dataPerLine to 1 in every group of both monitors' display settings and writes each
        /// one back. A monitor with no display setting is skipped.
        /// </summary>
        protected void ResetDisplaySetting()
        {
            DisplaySetting setting = lowSpeedMonitorDataModel.GetDisplaySetting();
            if (setting != null)
            {
                for (int i = 0; i < setting.groups.Length; i++)
                {
                    setting.groups[i].dataPerLine = 1;
                }
                lowSpeedMonitorDataModel.SetDisplaySetting(setting);
            }
            DisplaySetting setting2 = dualLowSpeedMonitorDataModel.GetDisplaySetting();
            if (setting2 != null)
            {
                for (int i = 0; i < setting2.groups.Length; i++)
                {
                    setting2.groups[i].dataPerLine = 1;
                }
                dualLowSpeedMonitorDataModel.SetDisplaySetting(setting2);
            }

        }



        /// <summary>
        /// Returns true once any channel in the group has an alarmTypes entry other than
        /// AlarmType.None among its first four. A channel entry uses its own Channel when present,
        /// otherwise the Channel of its Terminal. Arrays shorter than four are checked only up to
        /// their length. groupNo must be a valid index into setting.Groups.
        /// </summary>
        protected static bool IsAlarmSetted(TestSetting setting, int groupNo)
        {
            bool ret = false;

            TestGroupSetting grSetting = setting.Groups[groupNo];
            for ( int i = 0; i < grSetting.Channels.Count && ret == false; i++ )
            {
                DeviceChannelSetting chSetting = null;
                if(grSetting.Channels[i].Channel !=null )
                {
                    chSetting = grSetting.Channels[i].Channel;
                }
                else
                {
                    chSetting = grSetting.Channels[i].Terminal.Channel;
                }

                for ( int j=0; j<4 && ret == false;j++)
                {
                    if(j<chSetting.Channel.alarmTypes.Length)
                    {
                        ret = ((AlarmType)chSetting.Channel.alarmTypes[j] !=AlarmType.None);
                    }
                }
            }
             

            return ret;
        }
       

        /// <summary>
        /// The base initializes first. The second monitor then gets the same Setting and the dual
        /// file path, which is empty for live data.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            dualLowSpeedMonitorDataModel.Initialize(Setting, GetOfflineDualDataFilePath());
        }

        /// <summary>
        /// For live data, after a successful base open, the stored display setting is fetched from
        /// the test server, parsed, filled with application settings and split across both
        /// monitors. A null payload leaves the display unchanged and still returns None. A failed
        /// service call returns its error code.
        /// </summary>
        public override ErrorCode OpenTest()
        {
            ErrorCode ret = base.OpenTest();

            if (IsOfflineData() == false && ret == ErrorCode.None)
            {
                byte[] data = null;
                ret = TestServiceExecutor.Execute(delegate (TestServiceClient client)
                {
                    client.GetTestDisplaySetting(Node.ID, out data);
                });

                if (ret == ErrorCode.None && data != null)
                {
                    DisplaySetting setting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
                    setting.Parse(data,false);
                    CopyAppSettingToDisplaySetting(setting);
                    SetFullDisplaySetting(setting);
                }
            }

            return ret;
        }


        /// <summary>
        /// The second monitor is cleaned up before the base closes the test.
        /// </summary>
        public override ErrorCode CloseTest()
        {
            dualLowSpeedMonitorDataModel.CleanUp();
            return base.CloseTest();
        }

        public override ErrorCode StartTest()
        {
            scriptMessage = new MelviRix.Test.Script.Message("", false, MelviRix.Test.Script.MessageType.Information, false, false, 0, false, false, false, false);
            return base.StartTest();
        }

        public override ErrorCode StopTest()
        {
            StopScript();

            return base.StopTest();
        }

        /// <summary>
        /// Status info is reset and stored before the display reset and the base reset. The test
        /// status is refreshed only if the base reset succeeds.
        /// </summary>
        public override ErrorCode ResetTest()
        {
            if (DISetting != null)
            {
                DISetting.ResetStatusInfo();
                DISetting.StoreExtData();
            }

            ResetDisplaySetting();

            ErrorCode ret = base.ResetTest();
           
            if (ret == ErrorCode.None)
            {
                UpdateTestStatus();
            }
            
            return ret;
        }

        /// <summary>
        /// Unlike ResetTest, this also stops the script and does not refresh the test status
        /// afterwards.
        /// </summary>
        public override ErrorCode CancelTest()
        {
            if (DISetting != null)
            {
                DISetting.ResetStatusInfo();
                DISetting.StoreExtData();
            }

            StopScript();
            ResetDisplaySetting();

            return base.CancelTest();
        }
        /// <summary>
        /// The second monitor builds its history data provider only if the base result loaded
        /// without error.
        /// </summary>
        protected override ErrorCode LoadTestResult()
        {
            ErrorCode ret = base.LoadTestResult();
            if (ret == ErrorCode.None)
            {
                ret = dualLowSpeedMonitorDataModel.ConstructHistoryDataProvider();
            }
 
            return ret;
        }
        /// <summary>
        /// Drives the second monitor with the same test status and timer count the base uses.
        /// </summary>
        protected override void OnExecute()
        {
            base.OnExecute();
            
            dualLowSpeedMonitorDataModel.OnExecute(testStatus, timerCount);
        }
        public override void ExecStatistic()
        {
        }

        public override void GenerateReport(SystemData sysData, JToken obj)
        {
        }
        /// <summary>
        /// DISetting must be set here. The method returns true whenever StoreExtData returns
        /// normally.
        /// </summary>
        public override bool StoreTestSetting()
        {
            DISetting.StoreExtData();
            return true;
        }

        public override DisplaySetting GetDisplaySetting()
        {
            return GetFullDisplaySetting();
        }

        public override void SetDisplaySetting(DisplaySetting setting)
        {
            SetFullDisplaySetting(setting);
        }

        /// <summary>
        /// The same OnTestAutoStopEvent check guards StopScript and each data update, so without
        /// that handler the script never runs.
        /// </summary>
        protected virtual void StartScript()
        {
            if(OnTestAutoStopEvent !=null )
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
        /// <summary>
        /// Relies on casting DISetting to TrendStatisticTestSetting. Its double parameters are
        /// handed to the script together with the main virtual device.
        /// </summary>
        protected virtual void SetupScript()
        {
            Dictionary<string, double> settingParam = ((TrendStatisticTestSetting)DISetting).GetDoubleParamDict();

            scriptRunner.Setup(TestScript, VirtualDev, settingParam);
        }

        protected virtual void MakeMetrics(out List<double> metrics, out List<string> levels)
        {
            ((TrendStatisticTestSetting)DISetting).MakeMetricValueList(out metrics, out levels);
        }

        protected virtual void UpdateMetrics(List<double> metrics, List<string> levels)
        {
            ((TrendStatisticTestSetting)DISetting).UpdateMetricValueList(metrics, levels);
        }

        /// <summary>
        /// Both cursors are read from group 0 of the first monitor's display and ordered so that A
        /// is the smaller. Example: A=900 and B=300 become A=300 and B=900. Nothing changes when
        /// there is no display setting or the data is not ready.
        /// </summary>
        protected virtual void UpdateVirutalDeviceCursor()
        {
            DisplaySetting setting = lowSpeedMonitorDataModel.GetDisplaySetting();

            if (setting != null && lowSpeedMonitorDataModel.IsDataReady())
            {
                long cursorA = setting.groups[0].cursorA;
                long cursorB = setting.groups[0].cursorB;
                VirtualDev.SetCursorA(System.Math.Min(cursorA, cursorB));
                VirtualDev.SetCursorB(System.Math.Max(cursorA, cursorB));
            }
        }
        /// <summary>
        /// Returns MSG_STATUS_FILE_ID_NOT_EXISTED when either monitor has no display setting or
        /// serialization yields null. Otherwise it returns the result of uploading the merged
        /// setting under Setting.ID.
        /// </summary>
        protected override ErrorCode UploadTestDisplaySetting()
        {
            ErrorCode ret = ErrorCode.MSG_STATUS_FILE_ID_NOT_EXISTED;

            DisplaySetting setting = GetFullDisplaySetting();
            if (setting != null)
            {
                byte[] data = setting.GetBytes();
                if (data != null)
                {
                    ret = TestServiceExecutor.Execute(delegate (TestServiceClient client)
                    {
                        client.UpdateTestDisplaySetting(Setting.ID, data);
                    });
                }
            }

            return ret;
        }
        /// <summary>
        /// Runs only when the provider has at least one data point. The device is set up before the
        /// script is set up and started, so the script gets a device that already holds data.
        /// </summary>
        private void OnDataProviderReadyEvent(object sender, EventArgs e)
        {
            if (GetDataProvider().DataNum > 0)
            {
                VirtualDev.Setup(GetDataProvider());

                SetupScript();

                StartScript();
            }
        }

        /// <summary>
        /// Sets up the sub device from the second monitor and gives it to the script runner. Unlike
        /// the first provider, no data count is checked here.
        /// </summary>
        private void OnDualDataProviderReadyEvent(object sender, EventArgs e)
        {
            IDataProvider dataProvider = dualLowSpeedMonitorDataModel.GetDataProvider();
            SubVirtualDev.Setup(dataProvider);
            scriptRunner.SubVirtualDev = SubVirtualDev;
        }

        /// <summary>
        /// Runs while the test is running and a stop handler is attached. It refreshes channel
        /// data, executes the script, and clears the button and dialog flags after the script has
        /// read them. It then recalculates any requested metrics, notifies message listeners, and
        /// raises auto stop if the script asked for it.
        /// </summary>
        private void OnDataUpdatedEvent(object sender, EventArgs e)
        {
            if (OnTestAutoStopEvent != null && IsTestRunning())
            {
                VirtualDev.UpdateChData();

                if (OnTestAutoStopEvent != null)
                {
                    bool runStop = false;
                    List<int> metricIndexes = new List<int>();
                    // Cleared before each run so the message is shown only if this run sets it
                    // again.
                    scriptMessage.showMessage = false;
                    scriptRunner.ExecuteScript(ref runStop, ref metricIndexes, ref scriptMessage);
                    scriptMessage.cancelButtonClicked = false;
                    scriptMessage.closeButtonClicked = false;
                    scriptMessage.okButtonClicked = false;
                    scriptMessage.dialogClosed = false;

                    if (metricIndexes.Count > 0)
                    {
                        CalcMetrics(metricIndexes);
                    }

                    if (OnScriptMessagEvent != null)
                    {
                        OnScriptMessagEvent(this, null);
                    }

                    if (runStop)
                    {
                        OnTestAutoStopEvent(this, null);
                    }
                  
                }
            }
        }
    }
}

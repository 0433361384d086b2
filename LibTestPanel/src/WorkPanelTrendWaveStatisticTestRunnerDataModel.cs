/*
 * Extends the trend statistic test runner with triggered waveform capture handled by a
 * TriggerWaveMonitorDataModel. Triggers from the inherited virtual device start or cancel the
 * capture. The monitor's ready event wraps its fast data provider in WaveVirtualDev and hands it
 * to the script runner as a second device, and each normalized wave file is uploaded when the
 * server is not accessed locally. The constructor leaves TWSetting null, so a setting must be
 * assigned, for example through Setup, before test control, script or metric calls that read it.
 */
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace MelviRix.Test.Panel
{
    public class WorkPanelTrendWaveStatisticTestRunnerDataModel : WorkPanelTrendStatisticTestRunnerDataModel
    {
         protected TriggerWaveMonitorDataModel triggerWaveMonitorDataModel;

        public TrendWaveStatisticTestSetting TWSetting { get; set; }

        public override MelviRix.Test.Base.TestSetting Setting
        {
            get
            {
                // Until a setting is assigned, the node itself is returned if it is a TestSetting,
                // otherwise null.
                if (TWSetting != null)
                {
                    return TWSetting.Setting;
                }
                else
                {
                    return Node as TestSetting;
                }
            }
            protected set
            {
                // Null is ignored; otherwise the value is wrapped, TestInfo is pointed at the
                // wrapped setting and listeners are told of the change.
                if (value != null)
                {
                    TWSetting = new TrendWaveStatisticTestSetting(value);
                    TestInfo.SetSetting(TWSetting.Setting);
                    OnPropertyChanged("TestInfo");
                    if (SettingChangeEvent != null)
                    {
                        SettingChangeEvent(this, null);
                    }
                }
            }
        }


        public TestVirtualDevice WaveVirtualDev { get; private set; }

        public WorkPanelTrendWaveStatisticTestRunnerDataModel(IServerDataModel ServerDataModel, Node node, WorkPanelMode mode)
            :base(ServerDataModel, node, mode)
        {
            TWSetting = null;

            this.WaveVirtualDev = new TestVirtualDevice(node.ID);
            this.triggerWaveMonitorDataModel = new TriggerWaveMonitorDataModel(ServerDataModel.IsDemoMode);
            this.triggerWaveMonitorDataModel.OnFastDataProviderReadyEvent += OnFastDataProviderReady;
            this.triggerWaveMonitorDataModel.OnWaveFileNormalizedEvent += OnWaveFileNormalized;

            // Routes the inherited device's triggers to OnTrigger, which drives the wave capture.
            this.VirtualDev.TriggerEvent = new TriggerEventHandler(OnTrigger);
        }

        public virtual void Setup(TestSetting setting, OsciDevice dev)
        {
            // Must come first: the tag names are read from TWSetting's device channels and the
            // wave file path from Setting.
            this.Setting = setting;
            string host = GetTriggerOsciloscopeDeviceHost();
            OsciDeviceType type = GetTriggerOsciloscopeDeviceType();
            this.triggerWaveMonitorDataModel.Setup(dev, host, type, true, MakeTagNameList());
            // The lambda works out the path from the current Setting each time it is called,
            // rather than reusing the first result.
            triggerWaveMonitorDataModel.SetupFilePath(MakeWaveDataFile(), null, () =>
            {
                return MakeWaveDataFile();
            });
        }

        public string MakeWaveDataFile()
        {
            string folder = "";
            // Local access uses the configured data folder plus the setting's relative path;
            // remote access keeps only the file name under the work data folder, and
            // OnWaveFileNormalized later uploads that file to the setting's path.
            if (ServerDataModel.IsLocalAccess)
            {
                folder = ServerDataModel.SystemSetting.DataFolder + this.Setting.MakeWaveDataFilePath(0);
            }
            else
            {
                folder = ServerDataModel.GetWorkDataFolder() + System.IO.Path.GetFileName(this.Setting.MakeWaveDataFilePath(0));
            }
            return folder;
        }

        public TriggerWaveMonitorDataModel GetTriggerWaveMonitorDataModel()
        {
            return this.triggerWaveMonitorDataModel;
        }

        protected override void OnExecute()
        {
            // The monitor is driven only while the test is running, and before the base step.
            if (TestRunnerStatusHelper.IsTestRunning(testStatus))
            {
                this.triggerWaveMonitorDataModel.OnExecute();
            }
            base.OnExecute();
        }
        public override ErrorCode StartTest()
        {
            // Cleared so scripts of the new run see no wave device until the monitor raises its
            // fast data provider ready event again.
            this.scriptRunner.SubVirtualDev = null;
            return base.StartTest();
        }

        public override ErrorCode StopTest()
        {
            triggerWaveMonitorDataModel.Stop(true);
            return base.StopTest();
        }

        public override ErrorCode CancelTest()
        {
            // Status info is reset and stored before the monitor and the base runner cancel.
            TWSetting.ResetStatusInfo();
            TWSetting.StoreExtData();
            triggerWaveMonitorDataModel.Cancel();
            return base.CancelTest();
        }


        public override bool StoreTestSetting()
        {
            // Only the extension data is stored, without calling the base, and the result is
            // always true.
            TWSetting.StoreExtData();
            return true;
        }

        public override ErrorCode ResetTest()
        {
            TWSetting.ResetStatusInfo();
            TWSetting.StoreExtData();
            triggerWaveMonitorDataModel.Reset();
            return base.ResetTest();
        }

        protected override void SetupScript()
        {
            var dict = TWSetting.GetDoubleParamDict();
            this.scriptRunner.Setup(this.TestScript, this.VirtualDev, dict);
        }

        protected override void MakeMetrics(out List<double> metrics, out List<string> levels)
        {
            TWSetting.MakeMetricValueList(out metrics, out levels);
        }

        protected override void UpdateMetrics(List<double> metrics, List<string> levels)
        {
            TWSetting.UpdateMetricValueList(metrics, levels);
        }

        protected override void UpdateVirutalDeviceCursor()
        {
            base.UpdateVirutalDeviceCursor();
            long tmA = 0;
            long tmB = 0;
            // The two cursor times can come in either order; for tmA 500 and tmB 200 the wave
            // device gets A 200 and B 500, and nothing changes while the monitor's data is
            // invalid.
            triggerWaveMonitorDataModel.GetCursor(out tmA, out tmB);
            if (triggerWaveMonitorDataModel.IsDataValid())
            {
                WaveVirtualDev.SetCursorA(System.Math.Min(tmA, tmB));
                WaveVirtualDev.SetCursorB(System.Math.Max(tmA, tmB));
            }           
        }

        private void OnFastDataProviderReady(object sender, EventArgs e)
        {
            IDataProvider fastDataProvider = triggerWaveMonitorDataModel.GetFastDataProvider();
            this.WaveVirtualDev.Setup(fastDataProvider, -1);
            this.scriptRunner.SubVirtualDev = this.WaveVirtualDev;
        }

        private bool OnTrigger(object sender, int triggerNo)
        {
            bool ok = true;
            // Trigger 0 starts capture and returns whether that succeeded; any other number
            // cancels and returns true.
            if (triggerNo == 0)
            {
                ok = triggerWaveMonitorDataModel.Start(true);
            }
            else
            {
                triggerWaveMonitorDataModel.Cancel();
            }
            return ok;
        }

        protected bool UploadWaveData(string localFilePath)
        {
            string path = Setting.MakeWaveDataFilePath(0);
            return ServerFileTransfer.UploadFileHandler(this, path, localFilePath);
        }

        /// <summary>
        /// One tag per channel, in the device's channel order.
        /// </summary>
        private List<string> MakeTagNameList()
        {
            List<string> list = new List<string>();
            foreach (OsciChannel ch in TWSetting.Device.Channels)
            {
                list.Add(ch.ChLabel);
            }
            return list;
        }

        private void OnWaveFileNormalized(object sender, string e)
        {
            // With local access the file is already written under the data folder, so only remote
            // access uploads it.
            if (!ServerDataModel.IsLocalAccess)
            {
                UploadWaveData(e);
            }
        }
    }
}

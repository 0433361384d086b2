/*
 * Backs a work panel for a manual test by wrapping the node's TestSetting in a ManualTestSetting
 * and exposing it through the Setting override, while the base runner's statistic, report and
 * result-loading hooks do nothing. Assigning Setting rebuilds MTSetting, pushes it into TestInfo
 * and raises SettingChangeEvent. ResetTest clears MTSetting's status and writes it back into the
 * setting's ext data before the base reset runs.
 */
using System;
using System.Collections.Generic;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Panel.ManualTest
{
    class WorkPanelManualTestDataModel : WorkPanelTestRunnerDataModel
    {
        public EventHandler SettingChangeEvent;

        public ManualTestSetting MTSetting { get; set; }

        public override TestSetting Setting
        {
            get
            {
                // Until a setting has been assigned, the node itself is returned if it is a
                // TestSetting, otherwise null.
                if (MTSetting != null)
                {
                    return MTSetting.Setting;
                }
                else
                {
                    return Node as TestSetting;
                }
            }

            protected set
            {
                // A null assignment is ignored, so MTSetting, TestInfo and subscribers keep the
                // previous setting and no event fires.
                if (value != null)
                {
                    MTSetting = new ManualTestSetting(value);
                    TestInfo.SetSetting(MTSetting.Setting);
                    OnPropertyChanged("TestInfo");
                    if (SettingChangeEvent != null)
                    {
                        SettingChangeEvent(this, null);
                    }
                }
            }
        }

        public string OwnerName { get; private set; }

        private bool isResultReadOnly;
        public bool IsResultReadOnly
        {
            set { isResultReadOnly = value; OnPropertyChanged("IsResultReadOnly"); }
            get { return isResultReadOnly; }
        }

        public WorkPanelManualTestDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            this.OwnerName = ownerName;
            SettingChangeEvent = null;
        }

        /// <summary>
        /// OwnerName is left null by this overload.
        /// </summary>
        public WorkPanelManualTestDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            SettingChangeEvent = null;
        }

        public override void ExecStatistic()
        {
            // Do nothing
        }

        public override void GenerateReport(SystemData sysData, JToken obj)
        {
            // Do nothing
        }

        /// <summary>
        /// 向服务器读取测试数据
        /// </summary>
        /// <returns>读取到的测试数据</returns>
        protected override ErrorCode LoadTestResult()
        {
            // Do nothing
            return ErrorCode.E_NONE;
        }

        public override ErrorCode ResetTest()
        {
            // 重置结果值
            MTSetting.ResetStatusInfo();
            // 将结果存储到TestSetting中
            MTSetting.StoreExtData();
            // Runs after StoreExtData so the base reset works on a setting whose ext data already
            // holds the cleared results; the status refresh below is skipped on any error code
            // other than E_NONE.
            var ret = base.ResetTest();
            if (ret == ErrorCode.E_NONE)
            {
                // 更新测试的状态
                UpdateTestStatus();
            }
            return ret;
        }
    }
}

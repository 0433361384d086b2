using System.Threading;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

using DataProvider = MelviRix.DataCore.DataProvider;
using WPFGraph = MelviRix.WPF.GraphControls;
using WPFMonitor = MelviRix.WPF.Controls.Monitor;
using Message = MelviRix.Message;
using MelviRix.DataCore;
using MelviRix.Monitor;
using MelviRix.Config;
using MelviRix.Configure;
using MelviRix.FileUtil;
using MelviRix.Log;
using MelviRix.Logic;
using MelviRix.MeasureDevice;
using MelviRix.Str;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Common;
using MelviRix.Test.Panel.Common.TypeEditor;
using MelviRix.Test.Panel.LowSpeedMonitor;
using MelviRix.TestScript;
using MelviRix.TestScript.Register;
using MelviRix.TestScript.Calc;
using MelviRix.TestScript.Logic;
using MelviRix.TestScript.Parse;
using MelviRix.TestScript.Support;
using MelviRix.VirtualDataProvider;
using MelviRix.WPF;
using MelviRix.WPF.Controls.Monitor;
using ILogRangeDataStorage = MelviRix.DataCore.ILogarithmRangeDataStorage<MelviRix.DataCore.LowSpeedMonitorDataInfo>;
using MelviRix.Test.Panel.Report;
using MelviRix.Report.Json;
using MelviRix.Report;
using MelviRix.Test.Panel.TestCondition;
using MelviRix.Test.Setting.Indicator;
using MelviRix.Math;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelviRix.Test.Panel.Setting;
using MelviRix.Test.Panel;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 試験実行画面のデータモデル
    /// </summary>
    class WrokPanelDataViewerDataModel : WorkPanelTestRunnerDataModel
    {
        #region CONSTRUCTOR

        /// <summary>
        /// Adds no state of its own; everything comes from the runner data model.
        /// </summary>
        public WrokPanelDataViewerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode) : base(serverDataModel, node, mode)
        {
        }

        #endregion

        #region DATA METHOD

        /// <summary>
        /// Left empty, so statistic and report steps do nothing for viewed data. The panel reports
        /// both as unavailable.
        /// </summary>
        public override void ExecStatistic()
        {
        }

        public override void GenerateReport(SystemData sysData, JToken obj)
        {
        }

        #endregion
    }
}

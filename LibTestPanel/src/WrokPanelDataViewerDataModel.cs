/*
 * Data model for the data viewer panel that takes all its behavior from the test runner data
 * model, except statistics and report generation, which it overrides with empty bodies so both do
 * nothing.
 */
using System.Threading;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

using WPFMonitor = MelviRix.WPF.Controls.Monitor;
using Message = MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Log;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Common;
using MelviRix.Test.Panel.LowSpeedMonitor;
using MelviRix.WPF;
using MelviRix.WPF.Controls.Monitor;
using MelviRix.Test.Panel.Report;
using MelviRix.Math;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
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
        /// Passes all arguments to the base unchanged.
        /// </summary>
        public WrokPanelDataViewerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode) : base(serverDataModel, node, mode)
        {
        }

        #endregion

        #region DATA METHOD

        public override void ExecStatistic()
        {
        }

        public override void GenerateReport(SystemData sysData, JToken obj)
        {
        }

        #endregion
    }
}

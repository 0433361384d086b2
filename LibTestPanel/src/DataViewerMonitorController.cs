/*
 * Monitor controller for the data viewer: it builds the low-speed controller with the DataViewer
 * monitor type and 0, and caps display settings at 50 groups and 2000 tags while letting channels
 * change.
 */
using MelviRix.Monitor;
using MelviRix.Test.Panel.LowSpeedMonitor;
using MelviRix.WPF.Controls.Monitor;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// データビュアー用モニタコントローラ
    /// </summary>
    internal class DataViewerMonitorController : LowSpeedMonitorController
    {
        public DataViewerMonitorController(ITrendMonitorPanel trendMonitor) : base(trendMonitor, MonitorType.DataViewer, 0)
        {
        }

        /// <summary>表示設定の制限を取得する</summary>
        protected override void GetLowSpeedDisplaySettingRestrict(out int maxGroupNum, out int maxTagNum, out bool channelChangeable)
        {
            maxGroupNum = 50;
            maxTagNum = 2000;
            channelChangeable = true;
        }
    }
}

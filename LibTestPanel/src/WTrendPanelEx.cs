using MelviRix.Data.Core;
using MelviRix.Monitor;
using MelviRix.WPF.Controls.Monitor;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// The runners' trend panel: 050's WTrendPanel set up with a view setting and a minimum scale.
    /// </summary>
    public class WTrendPanelEx : WTrendPanel
    {
        /// <summary>
        /// A new view setting with the defaults, for the caller to adjust.
        /// </summary>
        public static GroupMonitorViewSetting TrendMonitorViewSetting
        {
            get { return new GroupMonitorViewSetting(); }
        }

        public void Setup(IDataProvider provider, DisplaySetting setting, GroupMonitorViewSetting viewSetting, int monitorType, int minScale)
        {
            SetMinScale(minScale);
            bool showDigital = viewSetting != null && viewSetting.realtimeMonitorType == GroupMonitorType.Digital;
            Setup(provider, setting, showDigital, false, monitorType);
        }
    }
}

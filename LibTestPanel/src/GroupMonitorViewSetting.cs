using MelviRix.WPF.Controls.Monitor;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// View options of a group monitor: which view a real-time monitor opens with.
    /// </summary>
    public class GroupMonitorViewSetting
    {
        public GroupMonitorType realtimeMonitorType = GroupMonitorType.Trend;
    }
}

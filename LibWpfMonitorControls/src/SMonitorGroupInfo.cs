/*
 * Bundles a monitor group number with its data provider and display setting as public fields.
 */
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls.Monitor {
    public class SMonitorGroupInfo {
        public int MonitorGroupNo;
        public IDataProvider DataProvider;
        public DisplaySetting DisplaySetting;
    }
}

using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Monitor;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Runner of an offline high-speed test (HighSpeedOfflineManualTestSetting): the trend-statistic
    /// runner over WorkPanelHighSpeedOfflineTestRunnerDataModel, which loads the wave file the test
    /// names when it runs, and shows that wave.
    /// </summary>
    public class WorkPanelHighSpeedOfflineTestRunner : WorkPanelTrendStatisticTestRunner
    {
        private WMonitorPanel wavePanel;

        public WorkPanelHighSpeedOfflineTestRunner()
        {
            // The wave is this test's data: it takes the place of the trend and of its pictures, while
            // the test runs and after it stops.
            wavePanel = new WMonitorPanel();
            workPanel.Children.Remove(runPanel);
            workPanel.Children.Remove(resultPanel);
            workPanel.Children.Add(wavePanel);
        }

        protected override WorkPanelTrendStatisticTestRunnerDataModel CreateDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
        {
            var model = new WorkPanelHighSpeedOfflineTestRunnerDataModel(serverDataModel, node, mode);
            model.OnFastDataProviderReadyEvent += (sender, e) =>
            {
                wavePanel.Setup(model.GetFastDataProvider(), model.GetFastDisplaySetting(), false, true, 1);
                wavePanel.Start();
                wavePanel.AutoLayout();
            };
            model.OnFastDataUpdatedEvent += (sender, e) => wavePanel.UpdateData();
            return model;
        }

        public override void Open()
        {
            // The panel is shared by all tests of this type, so the wave of the test shown before
            // is cleared. The model, new for each test, has not loaded its file yet, so a finished
            // test loads and shows its wave on the first tick.
            wavePanel.Setup(new MemDataProvider(), new DisplaySetting(50, DataHelper.NUM_WavePerGroup), false, true, 1);
            base.Open();
        }

        public override bool IsSupportedSubType(string subType)
        {
            return subType == "HighSpeedOfflineManualTestSetting";
        }

        protected override bool IsEmptyGroupChannel()
        {
            // The test's data is the wave file it names; it has no low-speed channels.
            return false;
        }
    }
}

using System;
using System.Windows;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Monitor;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Shows a TriggerWaveMonitorDataModel's trigger wave on a monitor panel: the panel is set up
    /// when the wave provider is ready, redrawn on new data and given the marks the model makes.
    /// </summary>
    public class TriggerWaveMonitorControllerOutOfDate
    {
        private readonly WMonitorPanel _waveMonitor;
        private TriggerWaveMonitorDataModel _waveDataModel;

        public TriggerWaveMonitorControllerOutOfDate(WMonitorPanel waveMonitor)
        {
            _waveMonitor = waveMonitor;
        }

        public void SetupDataModel(TriggerWaveMonitorDataModel waveDataModel)
        {
            _waveDataModel = waveDataModel;
            // Model events can come from worker threads, so the panel is updated on the dispatcher.
            _waveDataModel.OnFastDataProviderReadyEvent += (s, e) => Dispatch(() =>
            {
                _waveMonitor.Setup(_waveDataModel.GetFastDataProvider(), _waveDataModel.GetFastDisplaySetting(), false, _waveDataModel.IsHistoryDataMode(), 1);
                _waveMonitor.Start();
                _waveMonitor.AutoLayout();
            });
            _waveDataModel.OnFastDataUpdatedEvent += (s, e) => Dispatch(() => _waveMonitor.UpdateData());
            _waveDataModel.MarkGeneratedEvent += (s, mark) => Dispatch(() => _waveMonitor.AppendMark(mark));
        }

        public bool ExportBmp(string fullPath)
        {
            return _waveMonitor.ExportBmp(fullPath, 1280, 600);
        }

        public void ClearTrendMonitor()
        {
            _waveMonitor.Setup(new MemDataProvider(), new DisplaySetting(50, DataHelper.NUM_WavePerGroup), false, true, 1);
        }

        private static void Dispatch(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(action);
        }
    }
}

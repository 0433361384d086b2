using System;
using System.Collections.Generic;
using System.Drawing;
using MelviRix.Graph.Core;
using MelviRix.Graph.Control;
using MelviRix.Data.Core;
using MelviRix.Platform;

namespace MelviRix.Windows.Controls
{
    /// <summary>
    /// Analog meter monitor: one dial (026's AnalogMeterSetEx: title, dial on the wave's scale, readout and alarm
    /// lamps, shown in the alarm colour while the channel is in alarm) per used wave of the display group, laid out
    /// in a grid. The dials show the channels' latest values.
    /// </summary>
    public class AnalogMonitor : GraphControl, IMonitor
    {
        readonly List<AnalogMeterSetEx> meters = new List<AnalogMeterSetEx>();
        IDataProvider dataProvider;

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            this.dataProvider = dataProvider;
            UpdateSetting(displaySetting, groupNo);
        }

        /// <summary>
        /// Drawing follows UpdateData; there is no timer of its own.
        /// </summary>
        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void UpdateData(bool flush = true)
        {
            pane.flashCounter++;
            if (flush)
                pane.Display();
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
            foreach (AnalogMeterSetEx meter in meters)
                pane.RemoveGraph(meter);
            meters.Clear();
            if (dataProvider != null && setting != null && groupNo >= 0 && groupNo < setting.groups.Length)
            {
                foreach (WaveSetting wave in setting.groups[groupNo].waves)
                {
                    if (!wave.use || !wave.IsValid())
                        continue;
                    IChannel channel = DataHelper.GetProviderChannel(dataProvider, wave.logicalChNo, wave.tagID);
                    AnalogMeterSetEx meter = new AnalogMeterSetEx(pane, 0, 0, 0, 0, channel);
                    meter.SetTitelWaveColor(new PColor(wave.color.A, wave.color.R, wave.color.G, wave.color.B));
                    meter.SetMinMax(wave.scaleMin, wave.scaleMax);
                    meter.SetDigitalFormat(wave.format);
                    meter.SetDeciPos(channel != null ? channel.GetDeciPos() : 0);
                    meter.SetLabelMode(setting.labelMode);
                    meter.SetAlarmVisible(setting.showAlarm);
                    meters.Add(meter);
                }
            }
            Arrange();
            if (flush)
                pane.Display();
        }

        /// <summary>
        /// The dials show the latest values; a cursor does not move them.
        /// </summary>
        public void UpdateCursor(long cursorA, long cursorB)
        {
        }

        /// <summary>
        /// Lays the dials out in a grid of nearly square cells.
        /// </summary>
        void Arrange()
        {
            int n = meters.Count;
            if (n == 0)
                return;
            int cols = (int)Math.Ceiling(Math.Sqrt(n));
            int rows = (n + cols - 1) / cols;
            int w = Math.Max(1, pane.Width / cols);
            int h = Math.Max(1, pane.Height / rows);
            for (int i = 0; i < n; i++)
                meters[i].Rect = new Rectangle(i % cols * w, i / cols * h, w, h);
            pane.Arrange();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Arrange();
        }
    }
}

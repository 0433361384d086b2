using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MelviRix.Data.Core;

namespace MelviRix.Monitor
{
    /// <summary>
    /// Range statistics of a display group: for each used wave, the minimum, maximum, average,
    /// peak to peak, RMS and 95th percentile of its samples between the two cursors (both
    /// included). Invalid samples (status not 0) are left out unless asked for; a channel with no
    /// sample left gets NaN. A cancelled worker stops the calculation (IsStatisticsCanceled).
    /// </summary>
    public class DataStatistics
    {
        private int monitorGroupNo;
        private IDataProvider provider;
        private GroupSetting group;
        private List<int> waveNos;
        private BackgroundWorker worker;

        public bool IsStatisticsCanceled { get; private set; }

        public void Setup(int monitorGroupNo, IDataProvider provider, int groupNo, DisplaySetting setting, BackgroundWorker worker)
        {
            Setup(monitorGroupNo, provider, groupNo, setting, null, worker);
        }

        /// <param name="waveNos">The waves of the group to compute; null for every used wave.</param>
        public void Setup(int monitorGroupNo, IDataProvider provider, int groupNo, DisplaySetting setting, List<int> waveNos, BackgroundWorker worker)
        {
            this.monitorGroupNo = monitorGroupNo;
            this.provider = provider;
            this.group = setting.groups[groupNo];
            this.waveNos = waveNos;
            this.worker = worker;
        }

        /// <param name="processed">Samples read so far, carried across calls; progress is processed * 100 / total.</param>
        public StatisticResult GenerateStatisticResult(long cursorA, long cursorB, ref long processed, long total, Action<int> reportProgress, bool includeInvalid)
        {
            IsStatisticsCanceled = false;
            CursorHelper.CheckCursor(ref cursorA, ref cursorB);
            var result = new StatisticResult { MonitorGroupNo = monitorGroupNo, Interval = provider.Interval, CursorA = cursorA, CursorB = cursorB };
            provider.GetTime(cursorA, out result.StartTime);
            provider.GetTime(cursorB, out result.EndTime);

            for (int w = 0; w < group.waves.Length; w++)
            {
                WaveSetting wave = group.waves[w];
                if (!wave.use || !wave.IsValid() || (waveNos != null && !waveNos.Contains(w))) continue;
                IChannel channel = DataHelper.GetProviderChannel(provider, wave.logicalChNo, wave.tagID);
                if (channel == null) continue;

                var values = new List<double>();
                for (long no = cursorA; no <= cursorB; no++)
                {
                    if (worker != null && worker.CancellationPending)
                    {
                        IsStatisticsCanceled = true;
                        return result;
                    }
                    double value;
                    DataStatus status;
                    byte alarm;
                    channel.GetData(no, out value, out status, out alarm);
                    if (status == 0 || includeInvalid) values.Add(value);
                    processed++;
                    if (reportProgress != null && total > 0 && processed % 10000 == 0)
                    {
                        reportProgress((int)(processed * 100 / total));
                    }
                }
                result.StatisticList.Add(Calc(channel.GetTagInfo(), values));
            }
            return result;
        }

        private static SChannelStatisticResult Calc(TagInfo tag, List<double> values)
        {
            var r = new SChannelStatisticResult { Tag = tag, Min = double.NaN, Max = double.NaN, Average = double.NaN, PeakToPeak = double.NaN, RMS = double.NaN, Percent95 = double.NaN };
            if (values.Count > 0)
            {
                r.Min = values.Min();
                r.Max = values.Max();
                r.Average = values.Average();
                r.PeakToPeak = r.Max - r.Min;
                r.RMS = System.Math.Sqrt(values.Sum(v => v * v) / values.Count);
                var sorted = values.OrderBy(v => v).ToList();
                r.Percent95 = sorted[(int)System.Math.Ceiling(0.95 * sorted.Count) - 1];
            }
            return r;
        }
    }
}

using System;

namespace MelviRix.Data.WVFFile
{
    /// <summary>
    /// Makes simulated wave samples for a fast (Int16) data provider: one period every 1000 samples,
    /// 80 % of the given scale, each channel shifted by 30 degrees.
    /// </summary>
    public class WVFDataProviderGenerator
    {
        public enum WaveType
        {
            Sine,
        }

        private const int SamplesPerPeriod = 1000;

        /// <summary>
        /// dataNum samples of a channel from data number startNo, as Int16 little-endian bytes.
        /// </summary>
        public byte[] GenerateData(WaveType type, int channelIndex, long startNo, DateTime startTime, int dataNum, double scaleMin, double scaleMax, double interval)
        {
            double center = (scaleMax + scaleMin) / 2;
            double amplitude = (scaleMax - scaleMin) / 2 * 0.8;
            double phase = channelIndex * System.Math.PI / 6;
            var data = new byte[dataNum * 2];
            for (int i = 0; i < dataNum; i++)
            {
                double angle = 2 * System.Math.PI * ((startNo + i) % SamplesPerPeriod) / SamplesPerPeriod + phase;
                double value = center + amplitude * System.Math.Sin(angle);
                short sample = (short)System.Math.Max(short.MinValue, System.Math.Min(short.MaxValue, System.Math.Round(value)));
                BitConverter.GetBytes(sample).CopyTo(data, i * 2);
            }
            return data;
        }
    }
}

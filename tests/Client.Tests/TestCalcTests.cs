using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Test.Script;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The signal maths scripts call (LibTestCalc): sampled lists and a sample rate in, values out.
    /// </summary>
    public class TestCalcTests
    {
        static List<double> Signal(int rate, double seconds, Func<double, double> f)
        {
            return Enumerable.Range(0, (int)(rate * seconds)).Select(i => f((double)i / rate)).ToList();
        }

        [Fact]
        public void FrequencyHarmonicsAndRippleOfSampledSignals()
        {
            const int rate = 10000;
            List<double> u = Signal(rate, 0.4, t => 100 * Math.Sin(2 * Math.PI * 49.5 * t) + 10 * Math.Sin(3 * 2 * Math.PI * 49.5 * t));

            double freq;
            Assert.True(PQAnalyzer.CalcFrequency(u, 1.0 / rate, out freq));
            Assert.Equal(49.5, freq, 1);

            double[] harm, phase;
            MathFunctions.CalcHarm(u.ToArray(), rate, 5, freq, out harm, out phase);
            // Harmonic amplitudes are RMS values.
            Assert.Equal(100 / Math.Sqrt(2), harm[0], 1);
            Assert.True(harm[1] < 0.5);
            Assert.Equal(10 / Math.Sqrt(2), harm[2], 1);

            // 24 V DC with a 1 V, 20 Hz ripple and 0.5 V of 3 kHz noise that the 100 Hz low pass removes.
            List<double> dc = Signal(20000, 0.5, t => 24 + Math.Sin(2 * Math.PI * 20 * t) + 0.5 * Math.Sin(2 * Math.PI * 3000 * t));
            Assert.Equal(1.0, MathFunctions.CalcRippleAmplitude(dc, 20000), 1);
        }

        [Fact]
        public void VoltageDistortionOfAMainsSignal()
        {
            // 311 V peak at 50 Hz with a 24 V 5th harmonic: THD 24 / 311 = 0.0772.
            List<double> u = Signal(10000, 0.2, t => 311 * Math.Sin(2 * Math.PI * 50 * t + 0.3) + 24 * Math.Sin(5 * (2 * Math.PI * 50 * t + 0.3)));
            double thd, freqWidth;
            double[] fft;
            MathFunctions.CalcSinglePhaseACVoltDistortion(u, 10000, out thd, out freqWidth, out fft);
            Assert.Equal(0.0772, thd, 3);
        }

        [Fact]
        public void MultiTransientEndingNearTheRecordEndIsMeasured()
        {
            // 10 V with a 10 ms rise to 20 V at 0.3 s and a 10 ms dip to 5 V at 0.35 s; the record ends
            // 6 ms after the dip, before the level can be seen steady again. The 1 kHz low pass
            // overshoots the edges a little.
            List<double> u = Signal(10000, 0.366, t => t >= 0.30 && t < 0.31 ? 20 : t >= 0.35 && t < 0.36 ? 5 : 10);
            List<MultiTransientChange> changes;
            double u1, time1, u2, time2;
            MathFunctions.CalcDCVoltageMultiTrannsientFilter(u, 10000, 10, 20, 5, out changes, out u1, out time1, out u2, out time2);

            Assert.Single(changes);
            Assert.True(u1 > 19, "peak of the rise");
            Assert.True(u2 < 6, "bottom of the dip");
            // Each value is one filtered sample, 0.1 ms at 10 kHz.
            Assert.Equal(0.1, time1, 6);
            Assert.Equal(0.1, time2, 6);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace MelviRix.LibPQAnalyzerProxy
{
    /// <summary>
    /// The power-quality analysis calls of LibTestCalc (038). The native analyser library these
    /// calls once reached is not in the tree, so they are computed here in managed code: zero
    /// crossings, DFT harmonics, an FFT (MathNet.Numerics), biquad IIR filters and power sums.
    /// Every call returns 0 on success and -1 when the input does not allow a result.
    /// </summary>
    public static class PQAnalyzerProxy
    {
        /// <summary>
        /// The managed analyser keeps no state between calls; the seed is not needed.
        /// </summary>
        public static int harmonic_Init(long seed)
        {
            return 0;
        }

        /// <summary>
        /// Finds the zero crossings (both directions) of data and the frequency they give.
        /// isDcOff removes the mean first. A crossing counts only after the signal has moved
        /// past a hysteresis of 5 % of the smaller of range and the signal's peak.
        /// points gets the index of the first sample after each crossing; flag is 0 when at
        /// least three crossings (one period) were found, else 1 and freq is 0.
        /// The first flag is false at every call and selects nothing here.
        /// </summary>
        public static int CalcFreq(bool reserved, bool isDcOff, double range, uint sampleRate, double[] data, uint len, long[] points,
            ref double freq, ref int pointCnt, ref ushort flag)
        {
            int n = (int)System.Math.Min(len, (uint)data.Length);
            double offset = isDcOff ? Mean(data, 0, n) : 0;
            List<double> times = Crossings(data, n, offset, range, 0, points, out pointCnt);
            if (pointCnt >= 3 && sampleRate > 0)
            {
                freq = (times.Count - 1) / 2.0 / ((times[times.Count - 1] - times[0]) / sampleRate);
                flag = 0;
                return 0;
            }
            freq = 0;
            flag = 1;
            return -1;
        }

        /// <summary>
        /// Writes the start of each cycle (the rising zero crossings of the signal without its
        /// mean) into buffer; cycles shorter than the period of fd_frq_max are taken as noise.
        /// </summary>
        public static int CalcCyclePos(ref DATA_ATTR_C attr, double[] data, uint len, long[] buffer, int bufLen, ref int count)
        {
            List<double> rising = RisingCrossings(attr, data, len, buffer, bufLen);
            count = rising.Count;
            return count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Fundamental frequency from the cycles of the signal, and the longest cycle in seconds.
        /// Fails when there is no whole cycle or the frequency is above fd_frq_max.
        /// </summary>
        public static int CalcFundHarmonicFreq(ref DATA_ATTR_C attr, double[] data, uint len, ref double freq, ref double maxCyclePeriod)
        {
            List<double> rising = RisingCrossings(attr, data, len, null, 0);
            if (rising.Count < 2 || attr.samp_rate == 0)
            {
                return -1;
            }
            maxCyclePeriod = 0;
            for (int i = 1; i < rising.Count; i++)
            {
                maxCyclePeriod = System.Math.Max(maxCyclePeriod, (rising[i] - rising[i - 1]) / attr.samp_rate);
            }
            freq = (rising.Count - 1) / ((rising[rising.Count - 1] - rising[0]) / attr.samp_rate);
            return attr.fd_frq_max == 0 || freq <= attr.fd_frq_max ? 0 : -1;
        }

        /// <summary>
        /// Active power (mean of u*i), apparent power (Urms*Irms), the RMS values and the extremes
        /// with their sample index. With at least two cycle positions the sums run over the whole
        /// cycles between the first and the last; otherwise over the samples from start on.
        /// </summary>
        public static int cal_power(double[] u, double[] i, uint len, uint start, long[] cyclePos, uint cycleCnt,
            ref double activePow, ref double apparentPow, ref double urms, ref double irms,
            ref double uMin, ref double uMax, ref double uMinTime, ref double uMaxTime,
            ref double iMin, ref double iMax, ref double iMinTime, ref double iMaxTime)
        {
            int from, to;
            if (!Window(len, start, cyclePos, cycleCnt, out from, out to))
            {
                return -1;
            }
            double p = 0, uu = 0, ii = 0;
            uMin = iMin = double.MaxValue;
            uMax = iMax = double.MinValue;
            for (int k = from; k < to; k++)
            {
                p += u[k] * i[k];
                uu += u[k] * u[k];
                ii += i[k] * i[k];
                if (u[k] < uMin) { uMin = u[k]; uMinTime = k; }
                if (u[k] > uMax) { uMax = u[k]; uMaxTime = k; }
                if (i[k] < iMin) { iMin = i[k]; iMinTime = k; }
                if (i[k] > iMax) { iMax = i[k]; iMaxTime = k; }
            }
            int cnt = to - from;
            activePow = p / cnt;
            urms = System.Math.Sqrt(uu / cnt);
            irms = System.Math.Sqrt(ii / cnt);
            apparentPow = urms * irms;
            return 0;
        }

        /// <summary>
        /// Active power (mean of u*i) and the active power of the AC parts alone (u and i
        /// without their means), over the same window as cal_power.
        /// </summary>
        public static int cal_power_only(double[] u, double[] i, uint len, uint start, long[] cyclePos, uint cycleCnt,
            ref double activePow, ref double acActivePow)
        {
            int from, to;
            if (!Window(len, start, cyclePos, cycleCnt, out from, out to))
            {
                return -1;
            }
            double uAvg = Mean(u, from, to), iAvg = Mean(i, from, to), p = 0, pac = 0;
            for (int k = from; k < to; k++)
            {
                p += u[k] * i[k];
                pac += (u[k] - uAvg) * (i[k] - iAvg);
            }
            activePow = p / (to - from);
            acActivePow = pac / (to - from);
            return 0;
        }

        /// <summary>
        /// Harmonics 1..order of the signal at the fundamental freq (found from the signal when
        /// freq is not positive). calcResult gets the signal after the filter that attr names
        /// (fliterBandType -1: unchanged); the analysis runs over its whole cycles. Per order:
        /// RMS amplitude, phase angle in degrees, phase relative to the fundamental in degrees,
        /// percent of the fundamental and share of the total harmonic power in percent.
        /// </summary>
        public static int CalcHarmonic(ref DATA_ATTR_C attr, double[] data, uint len, double[] calcResult, double[] amplitude, double[] angle,
            double[] relAngle, double[] percent, double[] contribution, ushort order, double freq)
        {
            int n = (int)System.Math.Min(len, (uint)data.Length);
            if (attr.fliterBandType >= 0)
            {
                double[] w0 = new double[2], w1 = new double[2], x0 = new double[2], x1 = new double[2];
                IirFilter(data, n, (int)attr.samp_rate, (ushort)attr.fliterBandType, attr.fliterCutoff1, attr.fliterCutoff2, calcResult, w0, w1, x0, x1);
            }
            else
            {
                Array.Copy(data, calcResult, n);
            }
            double maxCycle = 0;
            if (!(freq > 0))
            {
                if (CalcFundHarmonicFreq(ref attr, calcResult, (uint)n, ref freq, ref maxCycle) != 0)
                {
                    return -1;
                }
            }
            int cycles = (int)(n * freq / attr.samp_rate);
            if (cycles < 1 || order < 1)
            {
                return -1;
            }
            int win = (int)System.Math.Round(cycles * attr.samp_rate / freq);
            win = System.Math.Min(win, n);
            double total = 0;
            for (int h = 0; h < order; h++)
            {
                double re, im;
                Dft(calcResult, 0, win, (h + 1) * freq / attr.samp_rate, out re, out im);
                amplitude[h] = System.Math.Sqrt((re * re + im * im) / 2);
                angle[h] = System.Math.Atan2(im, re) * 180 / System.Math.PI;
                total += amplitude[h] * amplitude[h];
            }
            for (int h = 0; h < order; h++)
            {
                relAngle[h] = Wrap(angle[h] - (h + 1) * angle[0]);
                percent[h] = amplitude[0] > 0 ? amplitude[h] / amplitude[0] * 100 : double.NaN;
                contribution[h] = total > 0 ? amplitude[h] * amplitude[h] / total * 100 : double.NaN;
            }
            return 0;
        }

        /// <summary>
        /// Single-sided RMS amplitude spectrum of the first len samples (bin 0: the mean). Bin k is
        /// at k*rate/len Hz; len comes back unchanged.
        /// </summary>
        public static int CalcFFTOnly(double[] data, ref uint len, double[] result)
        {
            int n = (int)System.Math.Min(len, (uint)data.Length);
            if (n < 2)
            {
                return -1;
            }
            len = (uint)n;
            Complex[] spectrum = new Complex[n];
            for (int k = 0; k < n; k++)
            {
                spectrum[k] = new Complex(data[k], 0);
            }
            Fourier.Forward(spectrum, FourierOptions.Matlab);
            for (int k = 0; k < n; k++)
            {
                result[k] = spectrum[k].Magnitude / n * (k == 0 ? 1 : System.Math.Sqrt(2));
            }
            return 0;
        }

        /// <summary>
        /// Peak amplitude and phase angle (degrees, of a cosine) of the component at
        /// targetFrequency, over the whole periods of it that the data holds.
        /// </summary>
        public static int CalcAmpAndAngle(double[] data, uint len, double interval, double targetFrequency, ref double amplitude, ref double angle)
        {
            int n = (int)System.Math.Min(len, (uint)data.Length);
            int cycles = (int)(n * interval * targetFrequency);
            if (!(interval > 0) || !(targetFrequency > 0) || cycles < 1)
            {
                return -1;
            }
            int win = System.Math.Min(n, (int)System.Math.Round(cycles / targetFrequency / interval));
            double re, im;
            Dft(data, 0, win, targetFrequency * interval, out re, out im);
            amplitude = System.Math.Sqrt(re * re + im * im);
            angle = System.Math.Atan2(im, re) * 180 / System.Math.PI;
            return 0;
        }

        /// <summary>
        /// Filters n samples of src into dst with two cascaded biquads (4th order Butterworth for
        /// low and high pass; high pass at cutOff1 then low pass at cutOff2 for band pass; two
        /// notches at the band's centre for band stop). The stage states w0/x0 and w1/x1 carry
        /// over to the next block. Cut-offs outside (0, rate/2) leave the data unfiltered and
        /// return -1.
        /// </summary>
        public static int IirFilter(double[] src, int n, int rate, ushort band, uint cutOff1, uint cutOff2, double[] dst,
            double[] w0, double[] w1, double[] x0, double[] x1)
        {
            double[] c0, c1;
            double nyq = rate / 2.0;
            bool ok = cutOff1 > 0 && cutOff1 < nyq;
            switch ((BandType)band)
            {
                case BandType.LowPass:
                    c0 = Biquad(false, cutOff1, 0.54119610, rate);
                    c1 = Biquad(false, cutOff1, 1.30656296, rate);
                    break;
                case BandType.HighPass:
                    c0 = Biquad(true, cutOff1, 0.54119610, rate);
                    c1 = Biquad(true, cutOff1, 1.30656296, rate);
                    break;
                case BandType.BandPass:
                    ok &= cutOff2 > cutOff1 && cutOff2 < nyq;
                    c0 = Biquad(true, cutOff1, System.Math.Sqrt(0.5), rate);
                    c1 = Biquad(false, cutOff2, System.Math.Sqrt(0.5), rate);
                    break;
                case BandType.BandStop:
                    ok &= cutOff2 > cutOff1 && cutOff2 < nyq;
                    c0 = c1 = Notch(cutOff1, cutOff2, rate);
                    break;
                default:
                    c0 = c1 = null;
                    ok = false;
                    break;
            }
            if (!ok)
            {
                Array.Copy(src, dst, n);
                return -1;
            }
            for (int k = 0; k < n; k++)
            {
                dst[k] = Stage(c1, Stage(c0, src[k], w0, x0), w1, x1);
            }
            return 0;
        }

        private static double Stage(double[] c, double v, double[] w, double[] x)
        {
            double y = c[0] * v + c[1] * w[0] + c[2] * w[1] - c[3] * x[0] - c[4] * x[1];
            w[1] = w[0]; w[0] = v;
            x[1] = x[0]; x[0] = y;
            return y;
        }

        // RBJ cookbook biquad, normalised: b0, b1, b2, a1, a2.
        private static double[] Biquad(bool highPass, double fc, double q, double rate)
        {
            double w = 2 * System.Math.PI * fc / rate, cos = System.Math.Cos(w), alpha = System.Math.Sin(w) / (2 * q), a0 = 1 + alpha;
            double b0 = highPass ? (1 + cos) / 2 : (1 - cos) / 2;
            double b1 = highPass ? -(1 + cos) : 1 - cos;
            return new double[] { b0 / a0, b1 / a0, b0 / a0, -2 * cos / a0, (1 - alpha) / a0 };
        }

        private static double[] Notch(double f1, double f2, double rate)
        {
            double fc = System.Math.Sqrt(f1 * f2);
            double w = 2 * System.Math.PI * fc / rate, cos = System.Math.Cos(w), alpha = System.Math.Sin(w) / (2 * fc / (f2 - f1)), a0 = 1 + alpha;
            return new double[] { 1 / a0, -2 * cos / a0, 1 / a0, -2 * cos / a0, (1 - alpha) / a0 };
        }

        // Fourier coefficient at cycles-per-sample f over [from, to): peak amplitude of a cosine.
        private static void Dft(double[] data, int from, int to, double f, out double re, out double im)
        {
            re = im = 0;
            for (int k = from; k < to; k++)
            {
                double a = 2 * System.Math.PI * f * (k - from);
                re += data[k] * System.Math.Cos(a);
                im -= data[k] * System.Math.Sin(a);
            }
            re = re * 2 / (to - from);
            im = im * 2 / (to - from);
        }

        private static double Wrap(double deg)
        {
            deg %= 360;
            return deg > 180 ? deg - 360 : deg <= -180 ? deg + 360 : deg;
        }

        private static double Mean(double[] data, int from, int to)
        {
            double sum = 0;
            for (int k = from; k < to; k++)
            {
                sum += data[k];
            }
            return to > from ? sum / (to - from) : 0;
        }

        private static bool Window(uint len, uint start, long[] cyclePos, uint cycleCnt, out int from, out int to)
        {
            if (cyclePos != null && cycleCnt >= 2)
            {
                from = (int)cyclePos[0];
                to = (int)cyclePos[cycleCnt - 1];
            }
            else
            {
                from = (int)start;
                to = (int)len;
            }
            return to > from;
        }

        // Zero crossings of data - offset with hysteresis; writes the sample index after each
        // crossing into points (as far as it holds them) and returns the crossing times in
        // samples, interpolated between the two samples around the crossing. risingOnly: 1 keeps
        // only rising crossings, 0 both directions.
        private static List<double> Crossings(double[] data, int n, double offset, double range, int risingOnly, long[] points, out int count)
        {
            double peak = 0;
            for (int k = 0; k < n; k++)
            {
                peak = System.Math.Max(peak, System.Math.Abs(data[k] - offset));
            }
            double hyst = 0.05 * (range > 0 ? System.Math.Min(range, peak) : peak);
            List<double> times = new List<double>();
            int state = 0, lastChange = -1;
            for (int k = 1; k < n; k++)
            {
                double a = data[k - 1] - offset, b = data[k] - offset;
                if ((a < 0) != (b < 0))
                {
                    lastChange = k;
                }
                int s = b > hyst ? 1 : b < -hyst ? -1 : 0;
                if (s != 0 && s != state)
                {
                    if (state != 0 && lastChange > 0 && (risingOnly == 0 || s > 0))
                    {
                        if (points != null && times.Count >= points.Length)
                        {
                            break;
                        }
                        double p = data[lastChange - 1] - offset, q = data[lastChange] - offset;
                        times.Add(lastChange - 1 + (p == q ? 0 : p / (p - q)));
                        if (points != null)
                        {
                            points[times.Count - 1] = lastChange;
                        }
                    }
                    state = s;
                }
            }
            count = times.Count;
            return times;
        }

        private static List<double> RisingCrossings(DATA_ATTR_C attr, double[] data, uint len, long[] buffer, int bufLen)
        {
            int n = (int)System.Math.Min(len, (uint)data.Length);
            int cnt;
            List<double> all = Crossings(data, n, Mean(data, 0, n), 0, 1, null, out cnt);
            double minCycle = attr.fd_frq_max > 0 ? (double)attr.samp_rate / attr.fd_frq_max : 0;
            List<double> rising = new List<double>();
            foreach (double t in all)
            {
                if (rising.Count == 0 || t - rising[rising.Count - 1] >= minCycle)
                {
                    if (buffer != null && rising.Count >= System.Math.Min(bufLen, buffer.Length))
                    {
                        break;
                    }
                    if (buffer != null)
                    {
                        buffer[rising.Count] = (long)System.Math.Ceiling(t);
                    }
                    rising.Add(t);
                }
            }
            return rising;
        }
    }
}

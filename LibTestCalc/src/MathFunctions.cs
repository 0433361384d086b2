/*
 * Computes power-quality figures from sampled three-phase voltage and current waveforms: windowed
 * active power and positive-sequence voltage, spectra and harmonic distortion, modulation depth,
 * crest factor, half-cycle RMS and frequency series, and the level and duration of voltage and
 * frequency steps. Most routines first locate zero crossings through the private CalcFreq, which
 * wraps PQAnalyzerProxy.CalcFreq over large blocks and can low-pass the signal first. The
 * crossings then cut the signal into half cycles for RMS, or into full cycles for frequency. The
 * transient routines low-pass the samples with Filter_Exec and reduce them to a filtered trace, a
 * half-cycle RMS series or a per-cycle frequency series. They walk that series with
 * FindNextNearestPoint, the steady-point searches and the max/min searches, and average the
 * results over every step they find. The class has no fields and each filter run in it starts from
 * a fresh Filter_Init object, so no call depends on an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.LibPQAnalyzerProxy;
using System.IO;
using MelviRix.Log;
using MathNet.Numerics;

namespace MelviRix.Test.Script
{
#pragma warning disable IDE1006 // 命名样式

    /// <summary>
    /// Holds only static members, so every routine works from its arguments alone and returns
    /// results through its return value and out or ref parameters.
    /// </summary>
    public class MathFunctions
    {
        #region 电压(电流)调制相关算法
        /// <summary>
        /// 计算全相总功率P以x cycle为基准值
        /// </summary>
        /// <param name="u1"></param>
        /// <param name="u2"></param>
        /// <param name="u3"></param>
        /// <param name="i1"></param>
        /// <param name="i2"></param>
        /// <param name="i3"></param>
        /// <param name="pll"></param>
        /// <param name="sampleRate"></param>
        /// <param name="isDcOff"></param>
        /// <param name="cutoff"></param>
        /// <param name="filterInfo"></param>
        /// <param name="reffreq"></param>
        /// <returns></returns>
        public static double CalcFullSigmaP(double[] u1, double[] u2, double[] u3, double[] i1, double[] i2, double[] i3, double[] pll, int sampleRate, bool isDcOff, int cutoff, FilterConnectInfo filterInfo, ref double reffreq)
        {
            // Receives the crossing indices written by the proxy call below; in this method only
            // their count is read, not the indices themselves.
            long[] rmsmpoint = new long[1000];
            double tmpfrequence = 0;
            int tmpmpoint_cnt = 0;
            ushort tmpflg = 0;

            // The frequency found in pll sets the window length only; the power itself is computed
            // from the u and i arrays.
            PQAnalyzerProxy.CalcFreq(false, isDcOff, 50, (uint)sampleRate, pll, (uint)pll.Length, rmsmpoint, ref tmpfrequence, ref tmpmpoint_cnt, ref tmpflg);

            // 整周波
            if (tmpmpoint_cnt >= 3 && !double.IsNaN(tmpfrequence) && tmpfrequence > 0)
            {
                // reffreq is replaced only when at least three crossings were found and the
                // estimate is a positive number, so a failed detection keeps the value the caller
                // passed in through the ref parameter.
                reffreq = tmpfrequence;
            }

            // When detection fails and the caller passed NaN, the method returns NaN without
            // reading any samples.
            if (!double.IsNaN(reffreq))
            {
                int tgtIndexEnd = pll.Length - 1;
                // cycle is one fundamental period in samples, truncated to an int: 10000 samples/s
                // at 50 Hz gives 200. The window is taken from the end of pll's length, so every u
                // and i array must be at least as long as pll or Array.Copy throws.
                int cycle = (int)(sampleRate / reffreq);
                // Example: pll.Length 1000 and cycle 200 give tgtIndexEnd 999 and tgtIndexStart
                // 800, so samples 800 through 999 are copied for each phase.
                int tgtIndexStart = tgtIndexEnd - cycle + 1;
                double[] U1Data = new double[cycle];
                double[] I1U1PhaseAngleData = new double[cycle];
                Array.Copy(u1, tgtIndexStart, U1Data, 0, cycle);
                Array.Copy(i1, tgtIndexStart, I1U1PhaseAngleData, 0, cycle);
                // The second array receives the copied i1 samples, so each phase's power is its
                // own voltage against its own current over the same window.
                double P1 = MathFunctions.CalcActivePower(U1Data, I1U1PhaseAngleData);

                double[] U2Data = new double[cycle];
                double[] I2U2PhaseAngleData = new double[cycle];
                Array.Copy(u2, tgtIndexStart, U2Data, 0, cycle);
                Array.Copy(i2, tgtIndexStart, I2U2PhaseAngleData, 0, cycle);
                double P2 = MathFunctions.CalcActivePower(U2Data, I2U2PhaseAngleData);

                double[] U3Data = new double[cycle];
                double[] I3U3PhaseAngleData = new double[cycle];
                Array.Copy(u3, tgtIndexStart, U3Data, 0, cycle);
                Array.Copy(i3, tgtIndexStart, I3U3PhaseAngleData, 0, cycle);
                double P3 = MathFunctions.CalcActivePower(U3Data, I3U3PhaseAngleData);

                // The three per-phase active powers are added with no weighting to give the total.
                double SigmaP = P1 + P2 + P3;
                return SigmaP;
            }
            return double.NaN;
        }

        /// <summary>
        /// 计算正序分量U1，以x cycle为基准值
        /// </summary>
        /// <param name="u1"></param>
        /// <param name="u2"></param>
        /// <param name="u3"></param>
        /// <param name="i1"></param>
        /// <param name="i2"></param>
        /// <param name="i3"></param>
        /// <param name="pll"></param>
        /// <param name="sampleRate"></param>
        /// <param name="isDcOff"></param>
        /// <param name="cutoff"></param>
        /// <param name="filterInfo"></param>
        /// <param name="reffreq"></param>
        /// <returns></returns>
        public static double CalcFullPosU(double[] u1, double[] u2, double[] u3, double[] i1, double[] i2, double[] i3, double[] pll, int sampleRate, bool isDcOff, int cutoff, FilterConnectInfo filterInfo, ref double reffreq)
        {
            long[] rmsmpoint = new long[1000];
            double tmpfrequence = 0;
            int tmpmpoint_cnt = 0;
            ushort tmpflg = 0;

            // Same frequency detection and keep-last-good rule for reffreq as in CalcFullSigmaP.
            PQAnalyzerProxy.CalcFreq(false, isDcOff, 50, (uint)sampleRate, pll, (uint)pll.Length, rmsmpoint, ref tmpfrequence, ref tmpmpoint_cnt, ref tmpflg);

            // 整周波
            if (tmpmpoint_cnt >= 3 && !double.IsNaN(tmpfrequence) && tmpfrequence > 0)
            {
                reffreq = tmpfrequence;
            }

            if (!double.IsNaN(reffreq))
            {
                int tgtIndexEnd = pll.Length - 1;
                int cycle = (int)(sampleRate / reffreq);
                // The window grows by whole periods until it holds at least 100 samples. Example:
                // 4000 samples/s at 50 Hz gives 80, then 160, which is kept; 10000 samples/s gives
                // 200 at once.
                while (cycle < 100)
                {
                    cycle += (int)(sampleRate / reffreq);
                }
                int tgtIndexStart = tgtIndexEnd - cycle + 1;
                // maxHarm sizes the harmonic arrays returned by CalcHarm; only element 0 of each
                // is read afterwards.
                int maxHarm = 5;

                double[] U1Data = new double[cycle];
                Array.Copy(u1, tgtIndexStart, U1Data, 0, cycle);

                double[] harmOrder1, harmPhaseOrder1;
                // Each phase is analysed over the same sample window and the same reference
                // frequency, so the three results are directly comparable.
                MathFunctions.CalcHarm(U1Data, sampleRate, maxHarm, reffreq, out harmOrder1, out harmPhaseOrder1);

                double[] U2Data = new double[cycle];
                Array.Copy(u2, tgtIndexStart, U2Data, 0, cycle);

                double[] harmOrder2, harmPhaseOrder2;
                MathFunctions.CalcHarm(U2Data, sampleRate, maxHarm, reffreq, out harmOrder2, out harmPhaseOrder2);

                double[] U3Data = new double[cycle];
                Array.Copy(u3, tgtIndexStart, U3Data, 0, cycle);

                double[] harmOrder3, harmPhaseOrder3;
                MathFunctions.CalcHarm(U3Data, sampleRate, maxHarm, reffreq, out harmOrder3, out harmPhaseOrder3);

                // Element 0 of each amplitude array and each phase array is handed to CalcPos as
                // that phase's magnitude and angle, and the positive-sequence magnitude is
                // returned.
                double Upos = MathFunctions.CalcPos(harmOrder1[0], harmOrder2[0], harmOrder3[0], harmPhaseOrder1[0], harmPhaseOrder2[0], harmPhaseOrder3[0]);
                return Upos;
            }
            return double.NaN;
        }

        #endregion

        #region 电能计量试验
        /// <summary>
        /// 计算频率，返回频率周围的半周波/全周波点数
        /// </summary>
        /// <param name="range"></param>
        /// <param name="pll"></param>
        /// <param name="sampleRate"></param>
        /// <param name="isDcOff"></param>
        /// <param name="harlf"></param>
        /// <param name="full"></param>
        /// <param name="freq"></param>
        public static void CalcCyclePointsCnt(double range, double[] pll, int sampleRate, bool isDcOff, out int harlf, out int full , ref double freq)
        {
            // Both outputs are set first so they are defined on every path.
            harlf = 0;
            full = 0;
            long[] rmsmpoint = new long[1000];
            int tmpmpoint_cnt = 0;
            // The caller's frequency is saved because freq is passed by ref to the proxy and may
            // be overwritten even when detection fails.
            double reffreq = freq;
            ushort tmpflg = 0;
            PQAnalyzerProxy.CalcFreq(false, isDcOff, range, (uint)sampleRate, pll, (uint)pll.Length, rmsmpoint, ref freq, ref tmpmpoint_cnt, ref tmpflg);
            if (tmpmpoint_cnt >= 3 && !double.IsNaN(freq) && freq > 0)
            {
                // With at least three crossings, the half-cycle count is the gap between the last
                // two crossings and the full-cycle count the gap between the last one and the
                // third from last. Example: crossings at 0, 100 and 200 give harlf 100 and full
                // 200.
                harlf = (int)(rmsmpoint[tmpmpoint_cnt - 1] - rmsmpoint[tmpmpoint_cnt - 2]);
                full = (int)(rmsmpoint[tmpmpoint_cnt - 1] - rmsmpoint[tmpmpoint_cnt - 3]);
            }
            else
            {
                // Fallback: the saved frequency is restored and both counts are derived from it;
                // 10000 samples/s at 50 Hz gives full 200 and harlf 100.
                freq = reffreq;
                full = (int)(sampleRate / freq);
                harlf = full / 2;
            }
        }

        /// <summary>
        /// 计算频率，返回所有过零点
        /// </summary>
        /// <param name="range"></param>
        /// <param name="pll"></param>
        /// <param name="sampleRate"></param>
        /// <param name="isDcOff"></param>
        /// <param name="freq"></param>
        public static List<long> CalcCyclePoints(double range, double[] pll, int sampleRate, bool isDcOff, out double freq)
        {
            long[] rmsmpoint = new long[20000];
            int tmpmpoint_cnt = 0;
            freq = 0;
            List<long> zeroPointList = new List<long>();
            ushort tmpflg = 0;
            // Here the range argument and the isDcOff flag come from the caller unchanged, and the
            // frequency goes straight to the out parameter.
            PQAnalyzerProxy.CalcFreq(false, isDcOff, range, (uint)sampleRate, pll, (uint)pll.Length, rmsmpoint, ref freq, ref tmpmpoint_cnt, ref tmpflg);
            // Crossings are returned only when at least three were found and the frequency is
            // positive; otherwise the list is empty while freq still holds whatever the proxy
            // wrote.
            if (tmpmpoint_cnt >= 3 && !double.IsNaN(freq) && freq > 0)
            {
                for (int i = 0; i < tmpmpoint_cnt; i++)
                {
                    zeroPointList.Add(rmsmpoint[i]);
                }
            }
            return zeroPointList;
        }

        /// <summary>
        /// 将各对象值列表与表头 数据点 写入CSV
        /// </summary>
        /// <param name="a"></param>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <param name="a3"></param>
        /// <param name="fullPath"></param>
        public static void SaveCSV(double[] a, double[] a1, double[] a2, double[] a3, string fullPath)
        {
            // The directory is created before the file is opened; FileMode.Create then replaces
            // any file already at fullPath.
            FileInfo fileInfo = new FileInfo(fullPath);
            DirectoryInfo dir = fileInfo.Directory;
            // Directory creation sits outside the try, so a failure there reaches the caller
            // instead of being logged.
            if (!dir.Exists)
            {
                dir.Create();
            }
            try
            {
                FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs, Encoding.UTF8);
                //开始写入
                string str = "数据点,半周波点数,整周波点数,频率";
                sw.WriteLine(str);
                // The row count follows a1's length, and a, a2 and a3 are read with the same
                // index, so each must hold at least as many values as a1.
                for (int j = 0; j < a1.Length; j++)
                {
                    str = a[j].ToString() + "," + a1[j].ToString() + "," + a2[j].ToString() + "," + a3[j].ToString();
                    sw.WriteLine(str);
                }
                //清空缓冲区
                sw.Close();
                //关闭流
                fs.Close();
            }
            catch (Exception ex)
            {
                // Write errors are logged and swallowed; the caller gets no signal that the file
                // may be incomplete.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.ToString());
            }
        }

        /// <summary>
        /// 将各对象值列表与表头 数据点 写入CSV
        /// </summary>
        /// <param name="valueList"></param>
        /// <param name="titleList"></param>
        /// <param name="fullPath"></param>
        public static void SaveCSV(List<double[]> valueList, List<string> titleList, string fullPath)
        {
            FileInfo fileInfo = new FileInfo(fullPath);
            DirectoryInfo dir = fileInfo.Directory;
            if (!dir.Exists)
            {
                dir.Create();
            }
            try
            {
                FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs, Encoding.UTF8);
                //开始写入
                string str = string.Join(",",titleList);
                sw.WriteLine(str);
                // The row count comes from the first array; every other array in valueList must be
                // at least that long. An empty valueList throws here, inside the try, so it is
                // only logged.
                for (int j = 0; j < valueList[0].Length; j++)
                {
                    str = "";
                    for(int i = 0; i < valueList.Count; i ++)
                    {
                        // Every value is followed by a comma, so each data row ends with one more
                        // comma than the header row has.
                        str += valueList[i][j].ToString() + ",";
                    }
                    sw.WriteLine(str);
                }
                //清空缓冲区
                sw.Close();
                //关闭流
                fs.Close();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, ex.ToString());
            }
        }

        /// <summary>
        /// 滤波器初始化
        /// </summary>
        /// <returns></returns>
        public static FilterConnectInfo Filter_Init()
        {
            // depth starts at zero and the four arrays of twelve zeros become the w and x buffers
            // that Filter_Exec hands to IirFilter, so each new object starts a filter run from
            // zeroed buffers.
            return new FilterConnectInfo()
            {
                depth = 0,
                w = new double[][] { new double[12], new double[12] },
                x = new double[][] { new double[12], new double[12] },
            };
        }

        /// <summary>
        /// 滤波器执行
        /// </summary>
        /// <param name="rate">采样率</param>
        /// <param name="bandType">滤波器类型</param>
        /// <param name="cutoff1">单带通截止频率1</param>
        /// <param name="cutoff2">单带通截止频率2</param>
        /// <param name="dataIn">输入数据</param>
        /// <param name="dataOut">输出数据</param>
        public static void Filter_Exec(int rate, BandType bandType, int cutoff1, int cutoff2, FilterConnectInfo filterInfo, double[] dataIn, out double[] dataOut)
        {
            int tn = dataIn.Length;

            dataOut = new double[tn];

            // The input is handed to IirFilter in blocks of at most 1000 samples.
            int k = 1000;

            for (int j = 0; j < tn; j += k)
            {

                // The last block shrinks to what remains: 2500 samples give blocks of 1000, 1000
                // and 500. An empty input skips the loop and returns an empty array.
                if (tn - j < k)
                {
                    k = tn - j;
                }
                else
                {
                    k = 1000;
                }
                double[] dataTemp = new double[k];
                double[] src = new double[k];
                Array.Copy(dataIn, j, src, 0, k);

                // The same w and x arrays from filterInfo are passed for every block, so whatever
                // the filter keeps in them carries over from one block to the next.
                PQAnalyzerProxy.IirFilter(src, k, rate, (ushort)bandType, (uint)cutoff1, (uint)cutoff2, dataTemp, filterInfo.w[0], filterInfo.w[1], filterInfo.x[0], filterInfo.x[1]);
                // Each filtered block is written back at the offset it was read from, so dataOut
                // lines up sample for sample with dataIn.
                Array.Copy(dataTemp, 0, dataOut, j, k);

            }
        }

        /// <summary>
        /// 计算有功功率
        /// </summary>
        /// <param name="arrU"></param>
        /// <param name="arrI"></param>
        /// <returns></returns>
        public static double CalcActivePower(double[] arrU, double[] arrI)
        {
            // Both results start as NaN, so NaN is returned if the proxy call leaves Preal
            // unchanged.
            double Preal = double.NaN;
            double Pllac = double.NaN;
            // The sample count comes from arrU, so arrI must be at least as long; the second
            // result the call writes is read into Pllac and then dropped.
            PQAnalyzerProxy.cal_power_only(arrU, arrI, (uint)arrU.Length, 0, null, 0, ref Preal, ref Pllac);
            return Preal;
        }

        /// <summary>
        /// 计算频率、基波频率、基波与各次谐波幅值
        /// </summary>
        /// <param name="dataIn">输入数据</param>
        /// <param name="sampleRate">采样率</param>
        /// <param name="maxOrder">最大次数</param>
        /// <param name="freq">基波频率</param>
        /// <param name="harmonicData">返回数据--基波及各谐波幅值</param>
        /// <param name="harmPhaseData">返回数据--谐波PHI相角</param>
        public static void CalcHarm(double[] dataIn, int sampleRate, int maxOrder, double freq, out double[] harmonicData, out double[] harmPhaseData)
        {
            uint n0 = (uint)sampleRate;
            // fd_frq_max is 1.4 times the reference frequency, truncated: 50 Hz gives 70. The
            // other settings are fixed and no filter band is requested.
            DATA_ATTR_C DATA_ATTR_INFO = new DATA_ATTR_C()
            {
                samp_rate = n0,
                fd_frq_max = (uint)(freq * 1.4),
                fd_dev_lmt = 10,
                harmonic_cal_width = 0.2,
                fliterBandType = -1,
                fliterCutoff1 = 0,
                fliterCutoff2 = 0,
            };
            // These arrays are sized for the proxy call and then dropped; only harmonicData and
            // harmPhaseData reach the caller.
            double[] lexiqi_temp = new double[dataIn.Length];
            harmonicData = new double[maxOrder];
            double[] harmPhaseData_arr = new double[maxOrder];
            harmPhaseData = new double[maxOrder];
            double[] fd_rms1 = new double[maxOrder];
            double[] fd_sin1 = new double[maxOrder];
            // maxOrder both sizes every output array and is passed as the order count, so the
            // proxy and the arrays agree on how many orders there are.
            PQAnalyzerProxy.CalcHarmonic(ref DATA_ATTR_INFO, dataIn, (uint)dataIn.Length, lexiqi_temp, harmonicData, harmPhaseData_arr,
                                harmPhaseData, fd_rms1, fd_sin1, (ushort)maxOrder, freq);
        }

        /// <summary>
        /// 相phi2至相phi1之间的相角
        /// </summary>
        /// <param name="phi1"></param>
        /// <param name="phi2"></param>
        /// <returns></returns>
        public static double CalcPhase(double phi1, double phi2)
        {
            // The difference phi1 - phi2 is wrapped into -180..180 degrees with at most one
            // correction each way. Example: 170 and -170 give 340, then -20. A difference beyond
            // ±540 stays outside the range after one step.
            double phi = 0;
            phi = phi1 - phi2;
            if (phi < -180)
            {
                phi += 360;
            }
            if (phi > 180)
            {
                phi -= 360;
            }
            return phi;
        }

        /// <summary>
        /// 计算正序分量
        /// </summary>
        /// <param name="u1"></param>
        /// <param name="u2"></param>
        /// <param name="u3"></param>
        /// <param name="phi1"></param>
        /// <param name="phi2"></param>
        /// <param name="phi3"></param>
        /// <returns></returns>
        public static double CalcPos(double u1, double u2, double u3, double phi1, double phi2, double phi3)
        {
            // Phase 1 is the reference: only the angles of phases 2 and 3 relative to phase 1, N21
            // and N31, enter the sums.
            double U1 = u1;
            double U2 = u2;
            double N21 = MathFunctions.CalcPhase(phi1, phi2);
            double U3 = u3;
            double N31 = MathFunctions.CalcPhase(phi1, phi3);

            // Rotates phase 2 by -120 and phase 3 by -240 degrees and averages the three vectors;
            // U11 and U12 are the real and imaginary parts. For a balanced set, N21 is 120 and N31
            // is -120 (240 wrapped), both cosines become 1 and the result equals the common
            // magnitude.
            double U11 = U1 + U2 * Math.Cos((N21 - 120) * Math.PI / 180) + U3 * Math.Cos((N31 - 240) * Math.PI / 180);
            U11 /= 3;
            double U12 = U2 * Math.Sin((N21 - 120) * Math.PI / 180) + U3 * Math.Sin((N31 - 240) * Math.PI / 180);
            U12 /= 3;

            // The opposite rotations give the negative-sequence sums; for the balanced example
            // above the three vectors cancel and both parts are zero.
            double U21 = U1 + U2 * Math.Cos((N21 - 240) * Math.PI / 180) + U3 * Math.Cos((N31 - 120) * Math.PI / 180);
            U21 /= 3;
            double U22 = U2 * Math.Sin((N21 - 240) * Math.PI / 180) + U3 * Math.Sin((N31 - 120) * Math.PI / 180);
            U22 /= 3;

            // Without rotation the sum gives the zero-sequence parts, which also cancel for a
            // balanced set.
            double U01 = U1 + U2 * Math.Cos(N21 * Math.PI / 180) + U3 * Math.Cos(N31 * Math.PI / 180);
            U01 /= 3;
            double U02 = U2 * Math.Sin(N21 * Math.PI / 180) + U3 * Math.Sin(N31 * Math.PI / 180);
            U02 /= 3;

            // Each magnitude is the length of its averaged vector.
            double u1_pos = Math.Sqrt(U11 * U11 + U12 * U12);
            double u2_pos = Math.Sqrt(U21 * U21 + U22 * U22);
            double u0_pos = Math.Sqrt(U01 * U01 + U02 * U02);

            // The value returned is the magnitude built from U11 and U12.
            double posValue = u1_pos;
            double posRate = u2_pos / u1_pos;

            return posValue;
        }

        /// <summary>
        /// 计算方均根值
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static double CalcRMS(List<double> list)
        {
            // Square root of the mean of squares: 3 and -3 give 3. An empty list divides 0 by 0
            // and returns NaN.
            double rms = 0;
            foreach (double ele in list)
            {
                rms += ele * ele;
            }
            rms = Math.Sqrt(rms / list.Count);
            return rms;
        }
        
        /// <summary>
        /// 计算直流分量
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static double CalcDC(List<double> list)
        {
            // Arithmetic mean of the samples; Enumerable.Average throws InvalidOperationException
            // on an empty list.
            return list.Average();
        }

        /// <summary>
        /// 计算直流偏移量（峰值系数）
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <returns></returns>
        public static double CalcDCDistortionFactor(List<double> list, int sampleRate)
        {
            // The RMS of the signal after its mean is removed, divided by that mean. Samples 9 and
            // 11 give mean 10, AC RMS 1 and a ratio of 0.1; a mean of zero gives an infinite or
            // NaN result.
            double dc = CalcDC(list);
            List<double> afterDCOff = new List<double>();
            for (int i = 0; i < list.Count; i++)
            {
                afterDCOff.Add(list[i] - dc);
            }
            double rms = CalcRMS(afterDCOff);
            return rms / dc;
        }

        /// <summary>
        /// 计算输入频谱
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="fft"></param>
        /// <param name="freqWidth"></param>
        public static void CalcFFT(List<double> list, int sampleRate, out double[] fft, out double freqWidth)
        {
            fft = null;
            freqWidth = 0;

            // tarNum is passed by ref, so the bin width and the length of the result use whatever
            // count the proxy leaves in it.
            uint tarNum = (uint)list.Count;
            // Called with the current tick count before every FFT call.
            PQAnalyzerProxy.harmonic_Init(DateTime.Now.Ticks);
            double[] tempData = new double[list.Count];
            PQAnalyzerProxy.CalcFFTOnly(list.ToArray(), ref tarNum, tempData);

            // Bin width is sample rate over point count: 10000 samples/s and 2000 points give 5 Hz
            // per bin. Only the first tarNum/2 bins are copied out.
            freqWidth = (double)sampleRate / tarNum;
            fft = new double[tarNum / 2];
            Array.Copy(tempData, fft, tarNum / 2);
        }

        /// <summary>
        /// 计算谐波
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="freq"></param>
        /// <param name="fft"></param>
        /// <param name="freqWidth"></param>
        /// <param name="freqFnd"></param>
        /// <param name="harmonics"></param>
        public static void CalcHarmonic(List<double> list, int sampleRate, double freq, out double[] fft, out double freqWidth, out double freqFnd, out double[] harmonics)
        {
            fft = new double[list.Count];
            freqWidth = 0;
            freqFnd = 0;
            harmonics = new double[8];

            // num is passed by ref, and the bin width, the half-spectrum length and the peak
            // search all use its value after the call.
            uint num = (uint)list.Count;
            PQAnalyzerProxy.harmonic_Init(DateTime.Now.Ticks);
            PQAnalyzerProxy.CalcFFTOnly(list.ToArray(), ref num, fft);

            freqWidth = (double)sampleRate / num;
            double[] tempData = new double[num / 2];
            Array.Copy(fft, 0, tempData, 0, num / 2);
            // The peak search starts at bin 1, so the DC bin is never chosen; the strongest
            // remaining bin is treated as the fundamental. Ties keep the lower bin because the
            // comparison is strict.
            double maxPoint = 0;
            int maxFreqIndex = -1;
            for (int j = 1; j < num / 2; j++)
            {
                if (tempData[j] > maxPoint)
                {
                    maxPoint = tempData[j];
                    maxFreqIndex = j;
                }
            }
            // Example: a peak at bin 10 with 5 Hz bins gives a fundamental of 50 Hz.
            freqFnd = maxFreqIndex * freqWidth;
            // The eight amplitudes are read at whole multiples of the peak bin: with peak 10, bins
            // 10, 20 up to 80. Eight times the peak bin must stay below num/2, and a spectrum with
            // no positive bin leaves the index at -1 so the first read throws.
            for (int j = 1; j <= 8; j++)
            {
                harmonics[j - 1] = tempData[j * maxFreqIndex];
            }

            // fft is replaced by the half-spectrum copy, so callers get num/2 bins rather than the
            // list-sized array allocated at the top.
            fft = tempData;
        }
        /// <summary>
        /// 计算电压及电流调制深度 以及调制频率
        /// </summary>
        /// <param name="u1List"></param>
        /// <param name="u2List"></param>
        /// <param name="u3List"></param>
        /// <param name="i1List"></param>
        /// <param name="i2List"></param>
        /// <param name="i3List"></param>
        /// <param name="sampleRate"></param>
        /// <param name="currentMod"></param>
        /// <param name="voltageMod"></param>
        /// <param name="freqMod"></param>
        public static void CalcModulation(List<double> u1List, List<double> u2List, List<double> u3List, List<double> i1List, List<double> i2List, List<double> i3List, int sampleRate, out double currentMod, out double voltageMod, out double freqMod)
        {
            currentMod = 0;
            voltageMod = 0;
            freqMod = 0;

            double I1Mod, I2Mod, I3Mod, U1Mod, U2Mod, U3Mod, F1Mod, F2Mod, F3Mod;
            // Each phase is measured on its own by CalcMod; crossings come from that phase's
            // voltage.
            CalcMod(u1List, i1List, sampleRate, out I1Mod, out U1Mod, out F1Mod);
            CalcMod(u2List, i2List, sampleRate, out I2Mod, out U2Mod, out F2Mod);
            CalcMod(u3List, i3List, sampleRate, out I3Mod, out U3Mod, out F3Mod);
            // For each of the three figures, the largest value over the three phases is reported.
            currentMod = Math.Max(I1Mod, Math.Max(I2Mod, I3Mod));
            voltageMod = Math.Max(U1Mod, Math.Max(U2Mod, U3Mod));
            freqMod = Math.Max(F1Mod, Math.Max(F2Mod, F3Mod));
        }

        /// <summary>
        /// 计算电压或电流调制深度 以及调制频率
        /// </summary>
        /// <param name="uList"></param>
        /// <param name="iList"></param>
        /// <param name="sampleRate"></param>
        /// <param name="iMod"></param>
        /// <param name="uMod"></param>
        /// <param name="fMod"></param>
        public static void CalcMod(List<double> uList, List<double> iList, int sampleRate, out double iMod, out double uMod, out double fMod)
        {
            iMod = 0;
            uMod = 0;
            fMod = 0;
            double freq;
            long[] zeroPoints;
            int zeroPointsCnt;
            // Crossings come from the voltage alone and the current is cut at the same indices, so
            // both lists must be index-aligned and at least as long as the voltage.
            CalcFreq(uList, sampleRate, out freq, out zeroPoints, out zeroPointsCnt);

            double uMax = double.MinValue;
            double uMin = double.MaxValue;
            double iMax = double.MinValue;
            double iMin = double.MaxValue;

            // Each pair of neighbouring crossings bounds one half cycle; its voltage RMS and
            // current RMS feed running maxima and minima.
            for (int i = 0; i < zeroPointsCnt - 1; i++)
            {
                List<double> halfUList = new List<double>();
                List<double> halfIList = new List<double>();
                for (int j = (int)zeroPoints[i]; j < zeroPoints[i + 1]; j++)
                {
                    halfUList.Add(uList[j]);
                    halfIList.Add(iList[j]);
                }
                double halfURms = CalcRMS(halfUList);
                double halfIRms = CalcRMS(halfIList);
                uMax = Math.Max(uMax, halfURms);
                uMin = Math.Min(uMin, halfURms);
                iMax = Math.Max(iMax, halfIRms);
                iMin = Math.Min(iMin, halfIRms);
            }

            // Modulation depth here is the spread of half-cycle RMS values in signal units. With
            // fewer than two crossings the loop never runs and MinValue minus MaxValue overflows
            // to negative infinity.
            uMod = uMax - uMin;
            iMod = iMax - iMin;

            double fMax = double.MinValue;
            double fMin = double.MaxValue;
            // Crossings two apart span one full period, so each step gives a frequency with a
            // half-cycle stride: at 10000 samples/s, crossings at 0 and 200 give 50 Hz. The spread
            // of these estimates becomes fMod.
            for (int i = 0; i < zeroPointsCnt - 2; i++)
            {
                double halfFreq = ((double)sampleRate / (zeroPoints[i + 2] - zeroPoints[i]));
                fMax = Math.Max(fMax, halfFreq);
                fMin = Math.Min(fMin, halfFreq);
            }
            fMod = fMax - fMin;
        }

        /// <summary>
        /// 计算电流调制深度 和电流调制频率
        /// </summary>
        /// <param name="u1List"></param>
        /// <param name="u2List"></param>
        /// <param name="u3List"></param>
        /// <param name="i1List"></param>
        /// <param name="i2List"></param>
        /// <param name="i3List"></param>
        /// <param name="sampleRate"></param>
        /// <param name="currentMod"></param>
        public static void CalcCurrentModulation(List<double> u1List, List<double> u2List, List<double> u3List, List<double> i1List, List<double> i2List, List<double> i3List, int sampleRate, out double currentMod)
        {
            currentMod = 0;

            double I1Mod, I2Mod, I3Mod;
            // Each phase is cut at its own voltage crossings, and the largest current spread of
            // the three phases is reported.
            CalcCurrentMod(u1List, i1List, sampleRate, out I1Mod);
            CalcCurrentMod(u2List, i2List, sampleRate, out I2Mod);
            CalcCurrentMod(u3List, i3List, sampleRate, out I3Mod);
            currentMod = Math.Max(I1Mod, Math.Max(I2Mod, I3Mod));
        }

        /// <summary>
        /// 计算电流调制深度 电流调制频率
        /// </summary>
        /// <param name="uList"></param>
        /// <param name="iList"></param>
        /// <param name="sampleRate"></param>
        /// <param name="iMod"></param>
        public static void CalcCurrentMod(List<double> uList, List<double> iList, int sampleRate, out double iMod)
        {
            iMod = 0;
            double freq;
            long[] zeroPoints;
            int zeroPointsCnt;
            // Same half-cycle cutting as CalcMod, but only the current's RMS spread is kept.
            CalcFreq(uList, sampleRate, out freq, out zeroPoints, out zeroPointsCnt);

            double iMax = double.MinValue;
            double iMin = double.MaxValue;

            for (int i = 0; i < zeroPointsCnt - 1; i++)
            {
                List<double> halfIList = new List<double>();
                for (int j = (int)zeroPoints[i]; j < zeroPoints[i + 1]; j++)
                {
                    halfIList.Add(iList[j]);
                }
                double halfIRms = CalcRMS(halfIList);
                iMax = Math.Max(iMax, halfIRms);
                iMin = Math.Min(iMin, halfIRms);
            }

            // With fewer than two crossings the loop never runs and the result overflows to
            // negative infinity, as in CalcMod.
            iMod = iMax - iMin;
        }

        /// <summary>
        /// 计算电压调制深度 电压调制频率均为各相乘积 cycle个周波值列表一定范围值
        /// </summary>
        /// <param name="u1List"></param>
        /// <param name="u2List"></param>
        /// <param name="u3List"></param>
        /// <param name="sampleRate"></param>
        /// <param name="u1ModVal"></param>
        /// <param name="u2ModVal"></param>
        /// <param name="u3ModVal"></param>
        /// <param name="u1ModFreq"></param>
        /// <param name="u2ModFreq"></param>
        /// <param name="u3ModFreq"></param>
        public static void CalcVoltageModulation(List<double> u1List, List<double> u2List, List<double> u3List, int sampleRate, out double u1ModVal, out double u2ModVal, out double u3ModVal, out double u1ModFreq, out double u2ModFreq, out double u3ModFreq, int freqCutoff = 0, int avgCnt = 100)
        {
            u1ModVal = 0;
            u2ModVal = 0;
            u3ModVal = 0;
            u1ModFreq = 0;
            u2ModFreq = 0;
            u3ModFreq = 0;
            // Each phase keeps its own depth and frequency; nothing is combined across phases, and
            // freqCutoff and avgCnt pass through unchanged.
            CalcVoltageMod(u1List, sampleRate, out u1ModVal, out u1ModFreq, freqCutoff, avgCnt);
            CalcVoltageMod(u2List, sampleRate, out u2ModVal, out u2ModFreq, freqCutoff, avgCnt);
            CalcVoltageMod(u3List, sampleRate, out u3ModVal, out u3ModFreq, freqCutoff, avgCnt);
        }

        /// <summary>
        /// 计算电压调制深度 电压调制频率 cycle个周波值列表一定范围值
        /// </summary>
        /// <param name="uList"></param>
        /// <param name="sampleRate"></param>
        /// <param name="uMod"></param>
        /// <param name="uModFreq"></param>
        public static void CalcVoltageMod_bak(List<double> uList, int sampleRate, out double uMod, out double uModFreq, int freqCutoff = 0, int avgCnt = 100)
        {
            uMod = 0;
            uModFreq = 0;
            double freq;
            List<double> halfRmsList;
            // Half-cycle RMS values, smoothed by a moving average over avgCnt half cycles, with
            // crossings from an optionally filtered copy of the signal.
            CalcHalfRmsList(uList, sampleRate, out freq, out halfRmsList, freqCutoff, avgCnt);

            double uMax = double.MinValue;
            double uMin = double.MaxValue;

            for (int i = 0; i < halfRmsList.Count; i++)
            {
                uMax = Math.Max(uMax, halfRmsList[i]);
                uMin = Math.Min(uMin, halfRmsList[i]);
            }
            // Depth is the spread of the smoothed RMS series, max minus min.
            uMod = uMax - uMin;

            ushort tmpflg = 0;
            // The tolerance for the second detection is the larger distance of the series'
            // extremes from its mean. An empty series makes Min throw here.
            var tol = Math.Max(Math.Abs(halfRmsList.Min() - halfRmsList.Average()), Math.Abs(halfRmsList.Max() - halfRmsList.Average()));
            long[] tmprmsmpoint = new long[20000];
            int tmpmpoint_cnt = 0;
            // The smoothed RMS series is itself run through the proxy's frequency detection, with
            // twice the line frequency as its sample rate since there is one value per half cycle.
            // (uint)freq truncates before doubling: 49.9 Hz gives 98. The detected frequency of
            // the series is written to uModFreq.
            PQAnalyzerProxy.CalcFreq(false, true, tol, (uint)freq * 2, halfRmsList.ToArray(), (uint)halfRmsList.Count, tmprmsmpoint, ref uModFreq, ref tmpmpoint_cnt, ref tmpflg);
        }

        /// <summary>
        /// Works like CalcVoltageMod_bak, but first raises the sample density by linear
        /// interpolation and scales the sample rate to match, so half-cycle boundaries fall on a
        /// finer grid.
        /// </summary>
        public static void CalcVoltageMod(List<double> uList, int sampleRate, out double uMod, out double uModFreq, int freqCutoff = 0, int avgCnt = 100, int addCnt = 4)
        {
            uMod = 0;
            uModFreq = 0;

            // With addCnt 4, four points go between each pair of samples, making the effective
            // rate five times the original: 10000 samples/s becomes 50000.
            List<double> newList = InsertList(uList, addCnt);

            double freq;
            List<double> halfRmsList;
            // The scaled rate must match the interpolated list, otherwise every frequency derived
            // from crossing gaps would be off by the factor addCnt + 1.
            CalcHalfRmsList(newList, sampleRate * (addCnt + 1), out freq, out halfRmsList, freqCutoff, avgCnt);

            double uMax = double.MinValue;
            double uMin = double.MaxValue;

            for (int i = 0; i < halfRmsList.Count; i++)
            {
                uMax = Math.Max(uMax, halfRmsList[i]);
                uMin = Math.Min(uMin, halfRmsList[i]);
            }
            uMod = uMax - uMin;

            ushort tmpflg = 0;
            // Same tolerance rule as CalcVoltageMod_bak; an empty RMS series makes Min throw.
            var tol = Math.Max(Math.Abs(halfRmsList.Min() - halfRmsList.Average()), Math.Abs(halfRmsList.Max() - halfRmsList.Average()));
            long[] tmprmsmpoint = new long[20000];
            int tmpmpoint_cnt = 0;
            // The RMS series is treated as a signal with one value per half cycle, so twice the
            // truncated line frequency is passed as its rate; the detected frequency is the
            // modulation frequency.
            PQAnalyzerProxy.CalcFreq(false, true, tol, (uint)freq * 2, halfRmsList.ToArray(), (uint)halfRmsList.Count, tmprmsmpoint, ref uModFreq, ref tmpmpoint_cnt, ref tmpflg);
        }

        /// <summary>
        /// 在相邻两个数据点之间线性插入addCnt个点
        /// </summary>
        /// <param name="list"></param>
        /// <param name="addCnt"></param>
        /// <returns></returns>
        private static List<double> InsertList(List<double> list, int addCnt = 4)
        {
            List<double> newList = new List<double>();
            for (int i = 0; i < list.Count - 1; i++)
            {
                newList.Add(list[i]);
                // step splits each gap into addCnt + 1 equal parts: from 0 to 5 with addCnt 4 the
                // inserted points are 1, 2, 3 and 4.
                double step = (list[i + 1] - list[i]) / (addCnt + 1);
                for (int j = 0; j < addCnt; j++)
                {
                    // Each inserted point is built from the one before it, so rounding error
                    // accumulates across a gap but resets at every original sample.
                    newList.Add(newList.Last() + step);
                }
            }
            // The final original sample is added once: n inputs give (n - 1) * (addCnt + 1) + 1
            // outputs. An empty list makes Last throw.
            newList.Add(list.Last());
            return newList;
        }

        /// <summary>
        /// 计算每一段半周期的有效值列表，并按avgCnt个值求滑动平均
        /// </summary>
        /// <param name="uList"></param>
        /// <param name="sampleRate"></param>
        /// <param name="freq"></param>
        /// <param name="rmsList"></param>
        public static void CalcHalfRmsList(List<double> uList, int sampleRate, out double freq, out List<double> rmsList, int cutOff = 0, int avgCnt = 100)
        {
            rmsList = new List<double>();

            long[] zeroPoints = null;
            freq = 0;
            int zeroPointsCnt = 0;
            // Crossings are found on a low-passed copy when cutOff is non-zero, but RMS is always
            // taken from uList itself.
            CalcFreq(uList, sampleRate, out freq, out zeroPoints, out zeroPointsCnt, cutOff);
            List<double> halfRmsList = new List<double>();

            // Each pair of neighbouring crossings bounds one half cycle whose RMS is appended in
            // order.
            for (int i = 0; i < zeroPointsCnt - 1; i++)
            {
                List<double> halfULlist = new List<double>();
                for (int j = (int)zeroPoints[i]; j < zeroPoints[i + 1]; j++)
                {
                    halfULlist.Add(uList[j]);
                }
                double halfRms = CalcRMS(halfULlist);
                halfRmsList.Add(halfRms);
            }

            // The first avgCnt half cycles only fill the window: output starts at index avgCnt, so
            // n half cycles give n - avgCnt averages, none when n <= avgCnt. Each output is the
            // mean of halfRmsList[i - avgCnt + 1] through halfRmsList[i].
            for (int i = 0; i < halfRmsList.Count; i++)
            {
                double halfN = 0;

                if (i >= avgCnt)
                {
                    for (int j = i; j >= 0 && i - j < avgCnt; j--)
                    {
                        halfN += halfRmsList[j];
                    }
                    halfN /= avgCnt;
                    rmsList.Add(halfN);
                }
            }
        }

        public static void CalcFreqModulation(List<double> u1List, List<double> u2List, List<double> u3List, int sampleRate, out double fMod1, out double fMod2, out double fMod3, out double fModRate1, out double fModRate2, out double fModRate3, int freqCutoff = 0, int avgCnt = 100)
        {
            fMod1 = 0;
            fMod2 = 0;
            fMod3 = 0;
            fModRate1 = 0;
            fModRate2 = 0;
            fModRate3 = 0;
            // Each phase is handled on its own by CalcFreqMod; the three results are kept
            // separate.
            CalcFreqMod(u1List, sampleRate, out fMod1, out fModRate1, freqCutoff, avgCnt);
            CalcFreqMod(u2List, sampleRate, out fMod2, out fModRate2, freqCutoff, avgCnt);
            CalcFreqMod(u3List, sampleRate, out fMod3, out fModRate3, freqCutoff, avgCnt);
        }

        public static void CalcRealFreqList(List<double> uList, int sampleRate, out List<double> realZeroPoints, out List<double> freqList)
        {
            realZeroPoints = new List<double>();
            freqList = new List<double>();

            double freq;
            long[] zeroPoints = null;
            int zeroPointsCnt = 0;
            // Crossings are found on the raw signal with no filter, so their indices refer
            // directly to uList.
            CalcFreq(uList, sampleRate, out freq, out zeroPoints, out zeroPointsCnt);
            for (int i = 0; i < zeroPointsCnt; i++)
            {
                // A crossing at index 0 has no earlier sample to interpolate with, so it is kept
                // as it is.
                if (zeroPoints[i] == 0)
                {
                    realZeroPoints.Add(zeroPoints[i]);
                }
                else
                {
                    // Otherwise the crossing is placed between samples k-1 and k by linear
                    // interpolation of the absolute values: |u[k]| 0.2 and |u[k-1]| 0.8 give 0.2 /
                    // 1.0, so the crossing sits at k - 0.2. Two zero samples give 0/0 and a NaN
                    // position.
                    double val1 = Math.Abs(uList[(int)zeroPoints[i]]);
                    double val2 = Math.Abs(uList[(int)zeroPoints[i] -1]);
                    double sum = val1 + val2;
                    double real = val1 / sum;
                    double zero = zeroPoints[i] - real;
                    realZeroPoints.Add(zero);
                }
            }
            // Periods span two crossings and the index steps by two, so cycles do not overlap; the
            // loop stops at zeroPointsCnt / 2 - 2, so 11 crossings give 3 frequencies from
            // crossing pairs (0,2), (2,4) and (4,6).
            for (int i = 0; i < zeroPointsCnt / 2 - 2; i++)
            {
                double cycle = realZeroPoints[2 * i + 2] - realZeroPoints[2 * i];
                double fre = ((double)sampleRate / cycle);
                freqList.Add(fre);
            }
        }

        /// <summary>
        /// 计算每个cycle基波信号周期个数的列表 以及该列表数值均值的列表，即cycle频率列表
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="zPoints"></param>
        /// <param name="cycleCnt"></param>
        /// <param name="freqList"></param>
        public static void CalcFreqList(List<double> list, int sampleRate, out long[] zPoints, out int cycleCnt, out List<double> freqList, int freqCutoff = 0, int avgCnt = 100)
        {
            freqList = new List<double>();
            zPoints = null;
            cycleCnt = 0;
            // A null or empty list leaves freqList empty, zPoints null and cycleCnt 0.
            if (list != null && list.Count > 0)
            {
                double freq;
                int zeroPointsCnt;
                long[] zPointstmp;
                // Crossings come from an optionally low-passed copy; when a cutoff is set CalcFreq
                // also drops the first ten crossings.
                CalcFreq(list, sampleRate, out freq, out zPointstmp, out zeroPointsCnt, freqCutoff);
                List<double> cycleList = new List<double>();

                // Periods are taken two crossings apart with a stride of two, so each value is one
                // non-overlapping cycle; 10000 samples/s and crossings at 0 and 200 give 50 Hz.
                for (int i = 0; i < zeroPointsCnt / 2 - 2; i++)
                {
                    double cycle = zPointstmp[2 * i + 2] - zPointstmp[2 * i];
                    double fre = ((double)sampleRate / cycle);
                    cycleList.Add(fre);
                }
                List<long> tmpzPoints = new List<long>();
                // Moving average over avgCnt cycle frequencies; the first output belongs to cycle
                // avgCnt - 1, so avgCnt 1 passes every cycle frequency through unchanged.
                for (int i = avgCnt - 1; i < cycleList.Count; i++)
                {
                    double halfFreq = 0;
                    for (int j = i; j >= 0 && i - j < avgCnt; j--)
                    {
                        halfFreq += cycleList[j];
                    }
                    halfFreq /= avgCnt;
                    freqList.Add(halfFreq);
                    // Each averaged value is tagged with the sample just before crossing 2i + 2,
                    // the crossing that ends the newest cycle in its window.
                    tmpzPoints.Add(zPointstmp[2 * i + 2] - 1);
                }
                zPoints = tmpzPoints.ToArray();
                // cycleCnt counts averaged values, which equals the length of zPoints, so the two
                // outputs pair index for index.
                cycleCnt = freqList.Count();
            }
        }

        public static void CalcFreqMod(List<double> uList, int sampleRate, out double freqMod, out double freqModRate, int freqCutoff = 0, int avgCnt = 100)
        {
            freqMod = 0;
            freqModRate = 0;
            if (uList != null && uList.Count > 0)
            {
                List<double> freqList = new List<double>();
                long[] zPoints;
                int zeroPointsCnt = 0;
                CalcFreqList(uList, sampleRate, out zPoints, out zeroPointsCnt, out freqList, freqCutoff, avgCnt);

                // No averaged frequency, for example with fewer cycles than avgCnt, leaves both
                // outputs at zero.
                if (freqList.Count > 0)
                {
                    double fMax = double.MinValue;
                    double fMin = double.MaxValue;
                    for (int i = 0; i < freqList.Count; i++)
                    {
                        double tmp = freqList[i];
                        fMax = Math.Max(fMax, tmp);
                        fMin = Math.Min(fMin, tmp);
                    }
                    // freqMod is the peak-to-peak spread of the averaged frequencies.
                    freqMod = fMax - fMin;

                    ushort tmpflg = 0;
                    // The tolerance for the next detection is the larger distance of the extremes
                    // from the mean frequency.
                    var tol = Math.Max(Math.Abs(freqList.Min() - freqList.Average()), Math.Abs(freqList.Max() - freqList.Average()));
                    long[] tmprmsmpoint = new long[20000];
                    int tmpmpoint_cnt = 0;
                    double reffreq = 0;
                    // The frequency series is treated as a signal and run through the proxy's
                    // detection to find how fast the frequency itself swings; the mean frequency,
                    // truncated to an integer, is passed as its sample rate, one value per cycle.
                    PQAnalyzerProxy.CalcFreq(false, true, tol, (uint)freqList.Average(), freqList.ToArray(), (uint)freqList.Count, tmprmsmpoint, ref reffreq, ref tmpmpoint_cnt, ref tmpflg);
                    // halfCycle is half the period of that swing in seconds: a 2 Hz swing gives
                    // 0.25 s. The rate is the spread over that time, so 0.5 Hz over 0.25 s gives 2
                    // Hz/s; a detected rate of zero makes halfCycle infinite and the rate zero.
                    double halfCycle = 1 / reffreq / 2;
                    double piece = freqList.Max() - freqList.Min();
                    freqModRate = piece / halfCycle;
                }
            }
        }
        #endregion

        #region 交流谐波免疫
        /// <summary>
        /// 交流-谐波-免疫
        /// </summary>
        /// <param name="u1List"></param>
        /// <param name="u2List"></param>
        /// <param name="u3List"></param>
        /// <param name="i1List"></param>
        /// <param name="i2List"></param>
        /// <param name="i3List"></param>
        /// <param name="sampleRate"></param>
        /// <param name="u1Distortion"></param>
        /// <param name="u2Distortion"></param>
        /// <param name="u3Distortion"></param>
        /// <param name="i1Distortion"></param>
        /// <param name="i2Distortion"></param>
        /// <param name="i3Distortion"></param>
        /// <param name="freqWidth"></param>
        /// <param name="u1fft"></param>
        /// <param name="u2fft"></param>
        /// <param name="u3fft"></param>
        /// <param name="i1fft"></param>
        /// <param name="i2fft"></param>
        /// <param name="i3fft"></param>
        public static void CalcACDistortion(List<double> u1List, List<double> u2List, List<double> u3List, List<double> i1List, List<double> i2List, List<double> i3List, int sampleRate, out double u1Distortion, out double u2Distortion, out double u3Distortion, out double i1Distortion, out double i2Distortion, out double i3Distortion, out double freqWidth, out double[] u1fft, out double[] u2fft, out double[] u3fft, out double[] i1fft, out double[] i2fft, out double[] i3fft)
        {
            u1Distortion = 0;
            u2Distortion = 0;
            u3Distortion = 0;
            i1Distortion = 0;
            i2Distortion = 0;
            i3Distortion = 0;
            freqWidth = 0;
            u1fft = null;
            u2fft = null;
            u3fft = null;
            i1fft = null;
            i2fft = null;
            i3fft = null;

            // Each phase call overwrites freqWidth, so the value returned is phase 3's bin width;
            // the spectra and distortions stay separate per phase.
            CalcSinglePhaseACDistortion(u1List, i1List, sampleRate, out u1Distortion, out i1Distortion, out freqWidth, out u1fft, out i1fft);
            CalcSinglePhaseACDistortion(u2List, i2List, sampleRate, out u2Distortion, out i2Distortion, out freqWidth, out u2fft, out i2fft);
            CalcSinglePhaseACDistortion(u3List, i3List, sampleRate, out u3Distortion, out i3Distortion, out freqWidth, out u3fft, out i3fft);
        }

        /// <summary>
        /// 单相交流-谐波-免疫
        /// </summary>
        /// <param name="uList"></param>
        /// <param name="iList"></param>
        /// <param name="sampleRate"></param>
        /// <param name="uDistortion"></param>
        /// <param name="iDistortion"></param>
        /// <param name="freqWidth"></param>
        /// <param name="uFFT"></param>
        /// <param name="iFFT"></param>
        public static void CalcSinglePhaseACDistortion(List<double> uList, List<double> iList, int sampleRate, out double uDistortion, out double iDistortion, out double freqWidth, out double[] uFFT, out double[] iFFT)
        {
            uDistortion = 0;
            iDistortion = 0;
            freqWidth = 0;
            uFFT = null;
            iFFT = null;
            long start, end;
            // The window is trimmed to whole cycles between crossings of the voltage. With fewer
            // than three crossings start and end stay -1 and no sample is copied.
            GetFullCycle(uList, sampleRate, out start, out end);
            List<double> uList1 = new List<double>();
            List<double> iList1 = new List<double>();
            // Samples run from start up to but not including end, and the current is cut at the
            // voltage's crossings, so both lists must be index-aligned.
            for (int i = (int)start; i < end; i++)
            {
                uList1.Add(uList[i]);
                iList1.Add(iList[i]);
            }
            double freqFndU;
            double[] harmoncisU;
            double freqFndI;
            double[] harmonciI;
            CalcHarmonic(uList1, sampleRate, 0, out uFFT, out freqWidth, out freqFndU, out harmoncisU);
            CalcHarmonic(iList1, sampleRate, 0, out iFFT, out freqWidth, out freqFndI, out harmonciI);
            double urms = CalcRMS(uList1);
            double irms = CalcRMS(iList1);
            // Distortion is the RMS of everything except the fundamental, divided by the
            // fundamental: total RMS 10.05 with fundamental 10 gives sqrt(101.0025 - 100) / 10,
            // about 0.1. If the fundamental exceeds the RMS, the square root returns NaN.
            uDistortion = Math.Sqrt(urms * urms - harmoncisU[0] * harmoncisU[0]) / harmoncisU[0];
            iDistortion = Math.Sqrt(irms * irms - harmonciI[0] * harmonciI[0]) / harmonciI[0];
        }

        /// <summary>
        /// 交流电压-谐波-免疫
        /// </summary>
        /// <param name="u1List"></param>
        /// <param name="u2List"></param>
        /// <param name="u3List"></param>
        /// <param name="sampleRate"></param>
        /// <param name="u1Distortion"></param>
        /// <param name="u2Distortion"></param>
        /// <param name="u3Distortion"></param>
        /// <param name="freqWidth"></param>
        /// <param name="u1fft"></param>
        /// <param name="u2fft"></param>
        /// <param name="u3fft"></param>
        public static void CalcACVoltDistortion(List<double> u1List, List<double> u2List, List<double> u3List, int sampleRate, out double u1Distortion, out double u2Distortion, out double u3Distortion, out double freqWidth, out double[] u1fft, out double[] u2fft, out double[] u3fft)
        {
            u1Distortion = 0;
            u2Distortion = 0;
            u3Distortion = 0;
            freqWidth = 0;
            u1fft = null;
            u2fft = null;
            u3fft = null;

            // Each phase call overwrites freqWidth, so the returned width is phase 3's.
            CalcSinglePhaseACVoltDistortion(u1List, sampleRate, out u1Distortion, out freqWidth, out u1fft);
            CalcSinglePhaseACVoltDistortion(u2List, sampleRate, out u2Distortion, out freqWidth, out u2fft);
            CalcSinglePhaseACVoltDistortion(u3List, sampleRate, out u3Distortion, out freqWidth, out u3fft);
        }

        /// <summary>
        /// 单相交流电压-谐波-免疫
        /// </summary>
        /// <param name="uList"></param>
        /// <param name="sampleRate"></param>
        /// <param name="uDistortion"></param>
        /// <param name="freqWidth"></param>
        /// <param name="uFFT"></param>
        public static void CalcSinglePhaseACVoltDistortion(List<double> uList, int sampleRate, out double uDistortion, out double freqWidth, out double[] uFFT)
        {
            uDistortion = 0;
            freqWidth = 0;
            uFFT = null;
            long start, end;
            GetFullCycle(uList, sampleRate, out start, out end);
            List<double> uList1 = new List<double>();

            for (int i = (int)start; i < end; i++)
            {
                uList1.Add(uList[i]);
            }
            double freqFndU;
            double[] harmoncisU;
            CalcHarmonic(uList1, sampleRate, 0, out uFFT, out freqWidth, out freqFndU, out harmoncisU);
            double urms = CalcRMS(uList1);
            // Same ratio as the voltage part of CalcSinglePhaseACDistortion: the non-fundamental
            // RMS over the amplitude read at the spectral peak.
            uDistortion = Math.Sqrt(urms * urms - harmoncisU[0] * harmoncisU[0]) / harmoncisU[0];
        }
        #endregion

        #region 波峰因数 电压暂降\暂升 电流冲击 电流谐波比
        /// <summary>
        /// 计算波峰因数
        /// </summary>
        /// <param name="u1List"></param>
        /// <param name="u2List"></param>
        /// <param name="u3List"></param>
        /// <param name="sampleRate"></param>
        /// <param name="cfMax"></param>
        /// <param name="cfMin"></param>
        public static void CalcCrestFactor(List<double> u1List, List<double> u2List, List<double> u3List, int sampleRate, out double cfMax, out double cfMin)
        {
            // Starting from the extreme sentinels, any phase result replaces them. Math.Max and
            // Math.Min return NaN when either argument is NaN, so a phase with no half cycle makes
            // both results NaN.
            cfMax = double.MinValue;
            cfMin = double.MaxValue;
            double max, min;
            CalcCrestFactor(u1List, sampleRate, out max, out min);
            cfMax = Math.Max(cfMax, max);
            cfMin = Math.Min(cfMin, min);
            CalcCrestFactor(u2List, sampleRate, out max, out min);
            cfMax = Math.Max(cfMax, max);
            cfMin = Math.Min(cfMin, min);
            CalcCrestFactor(u3List, sampleRate, out max, out min);
            cfMax = Math.Max(cfMax, max);
            cfMin = Math.Min(cfMin, min);
        }

        /// <summary>
        /// 计算单相波峰因数
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="cfMax"></param>
        /// <param name="cfMin"></param>
        public static void CalcCrestFactor(List<double> list, int sampleRate, out double cfMax, out double cfMin)
        {
            cfMax = double.NaN;
            cfMin = double.NaN;
            double freq;
            long[] zeroPoints;
            int zeroPointsCnt;
            // Crossings come from the raw signal with no filter.
            CalcFreq(list, sampleRate, out freq, out zeroPoints, out zeroPointsCnt);
            double cfMax2 = double.MinValue;
            double cfMin2 = double.MaxValue;
            bool isNotValid = false;
            // Each half cycle between neighbouring crossings yields one crest factor; the running
            // max and min over them are kept.
            for (int i = 0; i < zeroPointsCnt - 1; i++)
            {
                List<double> halfList = new List<double>();
                for (int j = (int)zeroPoints[i]; j < zeroPoints[i + 1]; j++)
                {
                    halfList.Add(list[j]);
                }
                double rms = CalcRMS(halfList);
                // The x values are the sample positions 0 to n-1 within the half cycle, so the fit
                // is independent of where the half cycle sits in the list.
                double[] xList = new double[halfList.Count];
                for (int j = 0; j < xList.Length; j++)
                {
                    xList[j] = j;
                }
                // A second-order least-squares fit through the half cycle is evaluated at the same
                // positions, so the peak comes from the fitted curve and not from one sample.
                double[] yList = MathFunctions.Interpolation(xList, halfList.ToArray(), 2);
                double max = Math.Abs(yList.Max());
                double min = Math.Abs(yList.Min());
                // Crest factor is the largest absolute fitted excursion divided by the half-cycle
                // RMS; for a sine, peak over RMS is √2, about 1.414, and the fitted peak
                // approximates that.
                double cf = Math.Max(max, min) / rms;
                cfMax2 = Math.Max(cfMax2, cf);
                cfMin2 = Math.Min(cfMin2, cf);
                // Set once any half cycle has been measured; only then are the NaN defaults
                // replaced.
                isNotValid = true;
            }
            if (isNotValid)
            {
                cfMax = cfMax2;
                cfMin = cfMin2;
            }
        }

        /// <summary>
        /// 计算全部半周波的有效值列表
        /// </summary>
        /// <param name="list"></param>
        /// <param name="SynList"></param>
        /// <param name="sampleRate"></param>
        /// <param name="rmsMax"></param>
        /// <param name="rmsMin"></param>
        /// <returns></returns>
        public static List<double> CalcHalfRMS(List<double> list, int sampleRate, out double rmsMax, out double rmsMin, out List<long> zeroPointList, List<double> SynList = null, int freqCutoff = 0, int avgCnt = 1)
        {
            rmsMax = double.NaN;
            rmsMin = double.NaN;
            zeroPointList = new List<long>();
            List<double> halfRMSTemp = new List<double>();
            List<double> halfRms = new List<double>();
            // When SynList is given it only supplies the crossings; RMS is taken from list at
            // those indices, so the two must share sample positions.
            if (SynList == null)
            {
                SynList = list;
            }
            double freq;
            long[] zPoints;
            int zeroPointsCnt;
            // With a cutoff the crossings come from a low-passed copy and CalcFreq drops its first
            // ten crossings.
            CalcFreq(SynList, sampleRate, out freq, out zPoints, out zeroPointsCnt, freqCutoff);
            // At least two crossings are needed to form one half cycle; otherwise an empty list is
            // returned and both extremes stay NaN.
            if (zeroPointsCnt > 1)
            {
                double tmpRmsMax = double.MinValue;
                double tmpRmsMin = double.MaxValue;
                for (int i = 0; i < zeroPointsCnt - 1; i++)
                {
                    List<double> halfList = new List<double>();
                    for (int j = (int)zPoints[i]; j < zPoints[i + 1]; j++)
                    {
                        halfList.Add(list[j]);
                    }
                    double rms = CalcRMS(halfList);
                    halfRMSTemp.Add(rms);
                    tmpRmsMax = Math.Max(tmpRmsMax, rms);
                    tmpRmsMin = Math.Min(tmpRmsMin, rms);
                }
                if (tmpRmsMax != double.MinValue)
                {
                    rmsMax = tmpRmsMax;
                }
                if (tmpRmsMin != double.MaxValue)
                {
                    rmsMin = tmpRmsMin;
                }

                // Without averaging, each RMS value is paired with the crossing that ends its half
                // cycle, so zeroPointList has exactly one entry per value.
                if(avgCnt <= 1)
                {
                    halfRms = halfRMSTemp;
                    zeroPointList = zPoints.Skip(1).Take(zeroPointsCnt - 1).ToList();
                }
                else
                {
                    // Moving average over avgCnt half cycles: outputs start at index avgCnt - 1,
                    // giving Count - avgCnt + 1 values, each divided by avgCnt.
                    for (int i = avgCnt - 1; i < halfRMSTemp.Count; i++)
                    {
                        double halfN = 0;
                        for (int j = i; j > 0 && i - j < avgCnt; j--)
                        {
                            halfN += halfRMSTemp[j];
                        }
                        halfN /= avgCnt;
                        halfRms.Add(halfN);
                    }
                    // Skipping avgCnt crossings lines each averaged value up with the crossing
                    // that ends the newest half cycle in its window, so the list again has one
                    // entry per value.
                    zeroPointList = zPoints.Skip(avgCnt).Take(zeroPointsCnt - avgCnt).ToList();
                }
            }
            return halfRms;
        }

        /// <summary>
        /// 计算频率及全部半周波的有效值
        /// </summary>
        /// <param name="list"></param>
        /// <param name="SynList"></param>
        /// <param name="sampleRate"></param>
        /// <param name="rmsMax"></param>
        /// <param name="rmsMin"></param>
        /// <returns></returns>
        public static List<double> CalcFreqAndHalfRMS(List<double> list, int sampleRate, out double rmsMax, out double rmsMin, out List<long> zeroPointList,out double freq, List<double> SynList = null, int freqCutoff = 0, int avgCnt = 1)
        {
            rmsMax = double.NaN;
            rmsMin = double.NaN;
            zeroPointList = new List<long>();
            List<double> halfRMSTemp = new List<double>();
            List<double> halfRms = new List<double>();
            if (SynList == null)
            {
                SynList = list;
            }
            freq = 0;
            long[] zPoints;
            int zeroPointsCnt;
            // Same crossing, RMS and averaging steps as CalcHalfRMS; the only addition is that the
            // frequency found with the crossings is returned too.
            CalcFreq(SynList, sampleRate, out freq, out zPoints, out zeroPointsCnt, freqCutoff);
            if (zeroPointsCnt > 1)
            {
                double tmpRmsMax = double.MinValue;
                double tmpRmsMin = double.MaxValue;
                for (int i = 0; i < zeroPointsCnt - 1; i++)
                {
                    List<double> halfList = new List<double>();
                    for (int j = (int)zPoints[i]; j < zPoints[i + 1]; j++)
                    {
                        halfList.Add(list[j]);
                    }
                    double rms = CalcRMS(halfList);
                    halfRMSTemp.Add(rms);
                    tmpRmsMax = Math.Max(tmpRmsMax, rms);
                    tmpRmsMin = Math.Min(tmpRmsMin, rms);
                }
                if (tmpRmsMax != double.MinValue)
                {
                    rmsMax = tmpRmsMax;
                }
                if (tmpRmsMin != double.MaxValue)
                {
                    rmsMin = tmpRmsMin;
                }

                if (avgCnt <= 1)
                {
                    halfRms = halfRMSTemp;
                    zeroPointList = zPoints.Skip(1).Take(zeroPointsCnt - 1).ToList();
                }
                else
                {
                    for (int i = avgCnt - 1; i < halfRMSTemp.Count; i++)
                    {
                        double halfN = 0;
                        for (int j = i; j > 0 && i - j < avgCnt; j--)
                        {
                            halfN += halfRMSTemp[j];
                        }
                        halfN /= avgCnt;
                        halfRms.Add(halfN);
                    }
                    zeroPointList = zPoints.Skip(avgCnt).Take(zeroPointsCnt - avgCnt).ToList();
                }
            }
            return halfRms;
        }

        /// <summary>
        /// 计算全部半周波的频率列表
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="freqMax"></param>
        /// <param name="freqMin"></param>
        /// <returns></returns>
        public static List<double> CalcHalfFreq(List<double> list, int sampleRate, out double freqMax, out double freqMin, out List<long> zeroPointList)
        {
            freqMax = double.NaN;
            freqMin = double.NaN;
            zeroPointList = new List<long>();
            List<double> halfFreq = new List<double>();
            // A null or empty list returns an empty list with NaN extremes.
            if (list != null && list.Count > 0)
            {
                double freq;
                long[] zeroPoints;
                int zeroPointsCnt;
                CalcFreq(list, sampleRate, out freq, out zeroPoints, out zeroPointsCnt);
                double fmax = double.MinValue;
                double fmix = double.MaxValue;
                for (int i = 0; i < zeroPointsCnt - 1; i++)
                {
                    double f;
                    // Each estimate spans two crossings, one full period; the last half cycle has
                    // no second crossing after it, so its own length doubled is used: a 100-sample
                    // half cycle at 10000 samples/s gives 50 Hz.
                    if (i < zeroPointsCnt - 2)
                    {
                        f = ((double)sampleRate / (zeroPoints[i + 2] - zeroPoints[i]));
                    }
                    else
                    {
                        f = ((double)sampleRate / (zeroPoints[i + 1] - zeroPoints[i]) / 2);
                    }
                    halfFreq.Add(f);
                    fmax = Math.Max(fmax, f);
                    fmix = Math.Min(fmix, f);
                }
                freqMax = fmax;
                freqMin = fmix;
                // All crossings are returned, one more than the frequency values, which is the
                // count MergeHalfPeriodDatas expects.
                zeroPointList = zeroPoints.Take(zeroPointsCnt).ToList();
            }
            return halfFreq;
        }

        /// <summary>
        /// 合并半周波数据及其过零点
        /// </summary>
        /// <param name="zeroPointList"></param>
        /// <param name="halfPeriodDatas"></param>
        public static List<Tuple<long, double>> MergeHalfPeriodDatas(List<long> zeroPointList, List<double> halfPeriodDatas)
        {
            List<Tuple<long, double>> originPeponseTupleData = new List<Tuple<long, double>>();

            // Expects one more crossing than values, as CalcHalfFreq returns; each value is paired
            // with the crossing that ends its half cycle. Any other count returns an empty list.
            if (zeroPointList != null && halfPeriodDatas != null && zeroPointList.Count == halfPeriodDatas.Count + 1)
            {
                for (int i = 0; i < halfPeriodDatas.Count; i++)
                {
                    originPeponseTupleData.Add(Tuple.Create(zeroPointList[i + 1], halfPeriodDatas[i]));
                }
            }
            return originPeponseTupleData;
        }

        /// <summary>
        /// 合并半周波数据及其过零时间，单位ms
        /// </summary>
        /// <param name="interval"></param>
        /// <param name="zeroPointList"></param>
        /// <param name="halfPeriodDatas"></param>
        /// <returns></returns>
        public static List<Tuple<double, double>> MergeHalfPeriodTimeDatas(double interval, List<long> zeroPointList, List<double> halfPeriodDatas)
        {
            List<Tuple<double, double>> originPeponseTupleData = new List<Tuple<double, double>>();
            // interval multiplies the sample index: with 0.1 ms per sample, index 500 becomes 50
            // ms.
            if (zeroPointList != null && halfPeriodDatas != null)
            {
                if (zeroPointList.Count == halfPeriodDatas.Count + 1)
                {
                    for (int i = 0; i < halfPeriodDatas.Count; i++)
                    {
                        // One more crossing than values: each value takes the crossing that ends
                        // its half cycle.
                        originPeponseTupleData.Add(Tuple.Create(zeroPointList[i + 1] * interval, halfPeriodDatas[i]));
                    }
                }
                else if(zeroPointList.Count == halfPeriodDatas.Count)
                {
                    // Equal counts, as CalcHalfRMS returns: values and crossings pair index for
                    // index. Any other mismatch returns an empty list.
                    for (int i = 0; i < halfPeriodDatas.Count; i++)
                    {
                        originPeponseTupleData.Add(Tuple.Create(zeroPointList[i] * interval, halfPeriodDatas[i]));
                    }
                }
            }
            return originPeponseTupleData;
        }

        public static List<Tuple<double, double>> MergeFullPeriodTimeDatas(double interval, List<long> zeroPointList, List<double> periodDatas)
        {
            List<Tuple<double, double>> originPeponseTupleData = new List<Tuple<double, double>>();

            // Only equal counts are accepted, such as the zPoints and freqList returned by
            // CalcFreqList.
            if (zeroPointList != null && periodDatas != null && zeroPointList.Count == periodDatas.Count)
            {
                for (int i = 0; i < periodDatas.Count; i++)
                {
                    originPeponseTupleData.Add(Tuple.Create(zeroPointList[i] * interval, periodDatas[i]));
                }
            }
            return originPeponseTupleData;
        }
        #endregion

        #region 电压(电流)瞬变波形触发测量
        /// <summary>
        /// 寻找负载切换数据点
        /// </summary>
        /// <param name="u1List"></param>
        /// <param name="u2List"></param>
        /// <param name="u3List"></param>
        /// <param name="i1List"></param>
        /// <param name="i2List"></param>
        /// <param name="i3List"></param>
        /// <param name="sampleRate"></param>
        /// <param name="changePhase"></param>
        /// <param name="refValueBeforeChange"></param>
        /// <param name="refValueAfterChange"></param>
        /// <param name="triggerDataIndex"></param>
        /// <returns></returns>
        public static int FindLoadInterruptChangeDataIndex(List<double> u1List, List<double> u2List, List<double> u3List, List<double> i1List, List<double> i2List, List<double> i3List, int sampleRate, int changePhase, double refValueBeforeChange, double refValueAfterChange, int triggerDataIndex)
        {
            List<double> list = new List<double>();
            // changePhase 0 and 1 pick the first and second current; any other value, including a
            // negative one, picks the third.
            if (changePhase == 0)
            {
                list = i1List;
            }
            else if (changePhase == 1)
            {
                list = i2List;
            }
            else
            {
                list = i3List;
            }

            double rcmax, rcmin;
            List<long> zeroPoints;
            // Half-cycle RMS of the chosen current with no averaging, so RMS value k pairs with
            // zeroPoints[k].
            List<double> rms =CalcHalfRMS(list, sampleRate, out rcmax, out rcmin, out zeroPoints);

            int changeActualDataIndex = -1;
            // The result is an index into the smoothed half-cycle RMS series, or the trigger index
            // when no change is found there.
            int changeIndex = FindRapidChangePoint(rms, refValueBeforeChange, refValueAfterChange, triggerDataIndex);
            // A half-cycle index is turned into a sample index through the crossing list. Zero,
            // negative or out-of-range indices fall back to triggerDataIndex.
            if (changeIndex > 0 && changeIndex < zeroPoints.Count)
            {
                changeActualDataIndex = (int)zeroPoints[changeIndex];
            }
            else
            {
                changeActualDataIndex = triggerDataIndex;
            }
            return changeActualDataIndex;
        }

        /// <summary>
        ///  计算负载切换时 u1Urms u2Urms u3Urms值 输入数据列表 最终数据shorten列表
        /// </summary>
        /// <param name="u1List"></param>
        /// <param name="u2List"></param>
        /// <param name="u3List"></param>
        /// <param name="i1List"></param>
        /// <param name="i2List"></param>
        /// <param name="i3List"></param>
        /// <param name="sampleRate"></param>
        /// <param name="changePhase"></param>
        /// <param name="refValueBeforeChange"></param>
        /// <param name="refValueAfterChange"></param>
        /// <param name="triggerDataIndex"></param>
        /// <param name="interrupChangeDataIndex"></param>
        /// <param name="u1RMS"></param>
        /// <param name="u2RMS"></param>
        /// <param name="u3RMS"></param>
        public static void CalcLoadInterruptChangeUrms(List<double> u1List, List<double> u2List, List<double> u3List, List<double> i1List, List<double> i2List, List<double> i3List, int sampleRate, int changePhase, double refValueBeforeChange, double refValueAfterChange, int triggerDataIndex, out int interrupChangeDataIndex, out List<double> u1RMS, out List<double> u2RMS, out List<double> u3RMS)
        {
            interrupChangeDataIndex = FindLoadInterruptChangeDataIndex(u1List, u2List, u3List, i1List, i2List, i3List, sampleRate, changePhase, refValueBeforeChange, refValueAfterChange, triggerDataIndex);
            // A non-positive change index gives three empty lists.
            if (interrupChangeDataIndex > 0)
            {
                double max, min;
                List<long> zeroPointList;
                // Each voltage is cut from the change sample onward, so its RMS series starts at
                // the first half cycle bounded by crossings after the change.
                u1RMS = CalcHalfRMS(u1List.Skip(interrupChangeDataIndex).ToList(), sampleRate, out max, out min, out zeroPointList);
                u2RMS = CalcHalfRMS(u2List.Skip(interrupChangeDataIndex).ToList(), sampleRate, out max, out min, out zeroPointList);
                u3RMS = CalcHalfRMS(u3List.Skip(interrupChangeDataIndex).ToList(), sampleRate, out max, out min, out zeroPointList);
            }
            else
            {
                u1RMS = new List<double>();
                u2RMS = new List<double>();
                u3RMS = new List<double>();
            }
        }

        /// <summary>
        /// 计算负载切换时 u1frequency u2frequency u3frequency值 输入数据列表最终数据shorten列表
        /// </summary>
        /// <param name="u1List"></param>
        /// <param name="u2List"></param>
        /// <param name="u3List"></param>
        /// <param name="i1List"></param>
        /// <param name="i2List"></param>
        /// <param name="i3List"></param>
        /// <param name="sampleRate"></param>
        /// <param name="changePhase"></param>
        /// <param name="refValueBeforeChange"></param>
        /// <param name="refValueAfterChange"></param>
        /// <param name="triggerDataIndex"></param>
        /// <param name="interrupChangeDataIndex"></param>
        /// <param name="u1Freq"></param>
        /// <param name="u2Freq"></param>
        /// <param name="u3Freq"></param>
        public static void CalcLoadInterruptChangeFreq(List<double> u1List, List<double> u2List, List<double> u3List, List<double> i1List, List<double> i2List, List<double> i3List, int sampleRate, int changePhase, double refValueBeforeChange, double refValueAfterChange, int triggerDataIndex, out int interrupChangeDataIndex, out List<double> u1Freq, out List<double> u2Freq, out List<double> u3Freq)
        {
            interrupChangeDataIndex = FindLoadInterruptChangeDataIndex(u1List, u2List, u3List, i1List, i2List, i3List, sampleRate, changePhase, refValueBeforeChange, refValueAfterChange, triggerDataIndex);
            // A non-positive change index gives three empty lists.
            if (interrupChangeDataIndex > 0)
            {
                double max, min;
                List<long> zeroPointList;
                // Each voltage is cut from the change sample onward before the half-cycle
                // frequencies are computed.
                u1Freq = CalcHalfFreq(u1List.Skip(interrupChangeDataIndex).ToList(), sampleRate, out max, out min, out zeroPointList);
                u2Freq = CalcHalfFreq(u2List.Skip(interrupChangeDataIndex).ToList(), sampleRate, out max, out min, out zeroPointList);
                u3Freq = CalcHalfFreq(u3List.Skip(interrupChangeDataIndex).ToList(), sampleRate, out max, out min, out zeroPointList);
            }
            else
            {
                u1Freq = new List<double>();
                u2Freq = new List<double>();
                u3Freq = new List<double>();
            }

        }

        /// <summary>
        /// 计算数据表单相幅值调制
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="filterCutOff"></param>
        /// <returns></returns>
        public static double CalcRippleAmplitude(List<double> list, int sampleRate, int filterCutOff = 100)
        {
            // The mean is removed before filtering and added back after, so the low-pass acts on
            // the ripple around the DC level.
            double Uz = CalcDC(list);
            List<double> translatedList = list.Select(x => x - Uz).ToList();
            FilterConnectInfo filterInfo = Filter_Init();
            double[] filterdata = null;
            // filterCutOff is the low-pass corner, with ten times that value passed as the second
            // cutoff.
            Filter_Exec(sampleRate, BandType.LowPass, filterCutOff, filterCutOff * 10, filterInfo, translatedList.ToArray(), out filterdata);
            List<double> normalList = filterdata.ToList().Select(x => (x + Uz)).ToList();
            double max = normalList.Max();
            double min = normalList.Min();
            // Ripple amplitude is the larger excursion above or below the mean: filtered values
            // from 9.8 to 10.3 around mean 10 give 0.3.
            return Math.Max(max - Uz, Uz - min);
        }

        /// <summary>
        /// 计算单次直流电压瞬变过滤列表
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="uPre"></param>
        /// <param name="uSet"></param>
        /// <param name="resetTime"></param>
        /// <param name="uPost"></param>
        /// <param name="transientChangeList"></param>
        /// <param name="u"></param>
        /// <param name="time"></param>
        public static void CalcDCVoltageTransientFilter(List<double> list, int sampleRate, double uPre,double uSet, double resetTime, double uPost, out List<TransientChange> transientChangeList, out double u, out double time)
        {
            u = 0;
            time = 0;
            transientChangeList = new List<TransientChange>();
            List<double> listfilter = new List<double>();

            double[] tmpFilter = null;

            FilterConnectInfo filterInfo = Filter_Init();
            // A fresh filter state low-passes the whole record at 1000 before any search.
            MathFunctions.Filter_Exec(sampleRate, BandType.LowPass, 1000, 0, filterInfo, list.ToArray(), out tmpFilter);
            listfilter = tmpFilter.ToList();

            // Edge tolerance is twice the step height over 500: a step from 0 to 100 gives 0.4.
            double transTor = Math.Abs(uSet - uPre) / 500 * 2;
            // Recovery tolerance is twice the recovery height divided by resetTime in samples,
            // resetTime being treated as milliseconds. 20 over 100 ms at 10000 samples/s gives 20
            // / 1000 * 2 = 0.04.
            double transTorSteady = Math.Abs(uSet - uPost) / (resetTime * sampleRate / 1000) * 2;
            // A recovery tolerance below 0.005 is widened fivefold.
            if (transTorSteady < 0.005)
            {
                transTorSteady *= 5;
            }
            // The midpoints of the step and of the recovery are the levels whose crossings anchor
            // each search.
            double mid1 = (uSet + uPre) / 2;
            double mid2 = (uSet + uPost) / 2;

            // The search begins after the first 0.2 s of samples, 2000 at 10000 samples/s.
            int startIndex = (int)(sampleRate * 0.2);
            double uAvg = 0;
            while (true)
            {
                TransientChange transientChange = new TransientChange();
                // The next point where the trace has crossed mid1 and stays past it for five
                // samples; -1 ends the loop.
                startIndex = FindNextNearestPoint(listfilter, mid1, startIndex, 5);
                if (startIndex <= 0)
                {
                    break;
                }
                transientChange.Mid1 = startIndex;
                // T1 is the last steady point before the edge and T2 the first one after it, each
                // judged on 200-sample means compared over 50 positions.
                transientChange.T1 = FindLastSteadyPoint(listfilter, transientChange.Mid1, transTor, 50, 200);
                transientChange.T2 = FindNextSteadyPoint(listfilter, transientChange.Mid1, transTor, 50, 200);

                // The recovery crossing is searched from T2, the start of the set level.
                startIndex = FindNextNearestPoint(listfilter, mid2, transientChange.T2, 5);
                if (startIndex <= 0)
                {
                    break;
                }
                transientChange.Mid2 = startIndex;
                // The recovery edges use wider windows, 1000-sample means over 100 positions, and
                // the recovery tolerance.
                transientChange.T3 = FindLastSteadyPoint(listfilter, transientChange.Mid2, transTorSteady, 100, 1000);
                transientChange.T4 = FindNextSteadyPoint(listfilter, transientChange.Mid2, transTorSteady, 100, 1000);

                // T1 < T2 < T3 with T1 positive must hold; a -1 from any steady search fails this
                // and ends the loop.
                if (!(transientChange.T3 > transientChange.T2 && transientChange.T2 > transientChange.T1 && transientChange.T1 > 0))
                {
                    break;
                }
                // Duration counts T2 through T3 inclusive, in milliseconds: 5001 samples at 10000
                // samples/s give 500.1 ms.
                transientChange.Time = (1.0 * (transientChange.T3 - transientChange.T2 + 1) / sampleRate) * 1000;
                double sumTemp = 0;
                for (int j = transientChange.T2; j <= transientChange.T3; j++)
                {
                    sumTemp += listfilter[j];
                }
                // The set level is the mean of the filtered samples over the same span.
                transientChange.Value = sumTemp / (transientChange.T3 - transientChange.T2 + 1);

                // The pre-step level is the mean of the samples before the first T1; it is
                // computed once and reused for later steps.
                if (uAvg == 0)
                {
                    uAvg = listfilter.Take(transientChange.T1).Average();
                }
                // T4 becomes the first point after T3 that returns to the pre-step level for ten
                // samples; the next step is searched from there, and a T4 not past T3, including
                // -1, ends the loop.
                transientChange.T4 = FindNextNearestPoint(listfilter, uAvg, transientChange.T3, 10);
                transientChangeList.Add(transientChange);
                if (transientChange.T4 <= transientChange.T3)
                {
                    break;
                }
                startIndex = transientChange.T4;
            }

            // The reported level and duration are the means over all steps found; with none, both
            // stay zero.
            if (transientChangeList.Count > 0)
            {
                for (int i = 0; i < transientChangeList.Count; i++)
                {
                    u += transientChangeList[i].Value;
                    time += transientChangeList[i].Time;
                }
                u /= transientChangeList.Count;
                time /= transientChangeList.Count;
            }
        }

        /// <summary>
        /// 计算复合直流电压瞬变过滤列表
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="uPre"></param>
        /// <param name="uSet1"></param>
        /// <param name="uSet2"></param>
        /// <param name="transientChangeList"></param>
        /// <param name="u1"></param>
        /// <param name="time1"></param>
        /// <param name="u2"></param>
        /// <param name="time2"></param>
        public static void CalcDCVoltageMultiTrannsientFilter(List<double> list, int sampleRate, double uPre, double uSet1, double uSet2, out List<MultiTransientChange> transientChangeList, 
            out double u1, out double time1, out double u2, out double time2)
        {
            u1 = 0;
            time1 = 0;
            u2 = 0;
            time2 = 0;
            transientChangeList = new List<MultiTransientChange>();

            // Both steps start from uPre, so each tolerance and midpoint is measured from the
            // pre-step level: a step from 0 to 100 gives tolerance 0.4 and midpoint 50.
            double transTor1 = Math.Abs(uSet1 - uPre) / 500 * 2;
            double mid1 = (uSet1 + uPre) / 2;
            double transTor2 = Math.Abs(uSet2 - uPre) / 500 * 2;
            double mid2 = (uSet2 + uPre) / 2;

            List<double> listfilter = new List<double>();
            double[] tmpFilter = null;
            FilterConnectInfo filterInfo = Filter_Init();
            MathFunctions.Filter_Exec(sampleRate, BandType.LowPass, 1000, 0, filterInfo, list.ToArray(), out tmpFilter);
            listfilter = tmpFilter.ToList();
           
            // The search begins after the first 0.2 s of samples.
            int startingPoint = (int)(sampleRate * 0.2);
            while (true)
            {
                MultiTransientChange transientChange = new MultiTransientChange();
                // Four midpoint crossings in turn: Mid1 and Mid2 where the trace crosses mid1
                // going out and back, Mid3 and Mid4 the same for mid2, each search starting one
                // past the previous hit.
                startingPoint = FindNextNearestPoint(listfilter, mid1, startingPoint, 10);
                if (startingPoint > 0)
                {
                    transientChange.Mid1 = startingPoint;
                }
                startingPoint = FindNextNearestPoint(listfilter, mid1, startingPoint + 1, 10);
                if (startingPoint > 0)
                {
                    transientChange.Mid2 = startingPoint;
                }

                startingPoint = FindNextNearestPoint(listfilter, mid2, startingPoint + 1, 10);
                if (startingPoint > 0)
                {
                    transientChange.Mid3 = startingPoint;
                }
                startingPoint = FindNextNearestPoint(listfilter, mid2, startingPoint + 1, 10);
                if (startingPoint > 0)
                {
                    transientChange.Mid4 = startingPoint;
                }
                // Mid1 < Mid2 < Mid3 < Mid4 with Mid1 positive must hold, otherwise the loop ends.
                if (!(transientChange.Mid4 > transientChange.Mid3 && transientChange.Mid3 > transientChange.Mid2 && transientChange.Mid2 > transientChange.Mid1 && transientChange.Mid1 > 0))
                {
                    break;
                }
                // T1 is the steady point before the first excursion and T4 the steady point after
                // the second, using 100-sample means compared over 50 positions.
                transientChange.T1 = FindLastSteadyPoint(listfilter, transientChange.Mid1, transTor1, 50, 100);
                transientChange.T4 = FindNextSteadyPoint(listfilter, transientChange.Mid4, transTor2, 50, 100);
                // For a rise the level is the maximum between the two mid1 crossings, for a fall
                // the minimum; the value is that single filtered sample.
                if (uSet1 > uPre)
                {
                    transientChange.T2 = FindMaxPoint(listfilter, transientChange.Mid1, transientChange.Mid2);
                }
                else
                {
                    transientChange.T2 = FindMinPoint(listfilter, transientChange.Mid1, transientChange.Mid2);
                }
                transientChange.Value1 = listfilter[transientChange.T2];
                // Each reported duration is one sample, since the value is a single extreme point.
                transientChange.Time1 = 1000.0 / sampleRate;

                // The second excursion takes its direction from uSet2 against uPre and is searched
                // between the two mid2 crossings.
                if (uSet2 > uPre)
                {
                    transientChange.T3 = FindMaxPoint(listfilter, transientChange.Mid3, transientChange.Mid4);
                }
                else
                {
                    transientChange.T3 = FindMinPoint(listfilter, transientChange.Mid3, transientChange.Mid4);
                }
                transientChange.Value2 = listfilter[transientChange.T3];
                transientChange.Time2 = 1000.0 / sampleRate;
                transientChangeList.Add(transientChange);
                // The next search starts at T4. The loop ends when no steady point follows.
                if (transientChange.T4 <= 0)
                {
                    break;
                }
                startingPoint = transientChange.T4;
            }
            // Levels and durations are averaged over all excursion pairs found; with none, all
            // four outputs stay zero.
            if (transientChangeList.Count > 0)
            {
                for (int i = 0; i < transientChangeList.Count; i++)
                {
                    u1 += transientChangeList[i].Value1;
                    time1 += transientChangeList[i].Time1;
                    u2 += transientChangeList[i].Value2;
                    time2 += transientChangeList[i].Time2;
                }
                u1 /= transientChangeList.Count;
                time1 /= transientChangeList.Count;
                u2 /= transientChangeList.Count;
                time2 /= transientChangeList.Count;
            }
        }

        /// <summary>
        /// 计算复合直流电压瞬变过滤列表
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="uPre"></param>
        /// <param name="uSet1"></param>
        /// <param name="uSet2"></param>
        /// <param name="transientChangeList"></param>
        /// <param name="u1"></param>
        /// <param name="time1"></param>
        /// <param name="u2"></param>
        /// <param name="time2"></param>
        public static void CalcDCVoltageMixTrannsientFilter(List<double> list, int sampleRate, double uPre, double uSet1, double uSet2, double resetTime, double uPost, out List<MixTransientChange> transientChangeList,
            out double u1, out double time1, out double u2, out double time2)
        {
            u1 = 0;
            time1 = 0;
            u2 = 0;
            time2 = 0;
            transientChangeList = new List<MixTransientChange>();

            // The first step is measured from uPre to uSet1, the second from uSet1 to uSet2, and
            // the recovery from uSet2 to uPost.
            double transTor1 = Math.Abs(uSet1 - uPre) / 500 * 2;
            double mid1 = (uSet1 + uPre) / 2;
            double transTor2 = Math.Abs(uSet2 - uSet1) / 500 * 2;
            double mid2 = (uSet2 + uPost) / 2;
            // Recovery tolerance is twice the recovery height over resetTime in samples, resetTime
            // being treated as milliseconds.
            double transTor3 = Math.Abs(uSet2 - uPost) / (resetTime * sampleRate / 1000) * 2;
            // Small recovery tolerances are widened: below 1e-5 tenfold, otherwise below 0.005
            // fivefold.
            if (transTor3 < 0.00001)
            {
                transTor3 *= 10;
            }
            else if (transTor3 < 0.0001)
            {
                transTor3 *= 5;
            }
            else if (transTor3 < 0.005)
            {
                transTor3 *= 5;
            }

            List<double> listfilter = new List<double>();
            double[] tmpFilter = null;
            FilterConnectInfo filterInfo = Filter_Init();
            MathFunctions.Filter_Exec(sampleRate, BandType.LowPass, 1000, 0, filterInfo, list.ToArray(), out tmpFilter);
            listfilter = tmpFilter.ToList();

            int startingIndex = (int)(sampleRate * 0.2);
            while (true)
            {
                MixTransientChange transientChange = new MixTransientChange();
                // Mid1 and Mid2 are the out and back crossings of mid1, Mid3 and Mid4 those of
                // mid2, each search starting one past the previous hit.
                startingIndex = FindNextNearestPoint(listfilter, mid1, startingIndex, 5);
                if (startingIndex > 0)
                {
                    transientChange.Mid1 = startingIndex;
                }
                startingIndex = FindNextNearestPoint(listfilter, mid1, startingIndex + 1, 5);
                if (startingIndex > 0)
                {
                    transientChange.Mid2 = startingIndex;
                }
                startingIndex = FindNextNearestPoint(listfilter, mid2, startingIndex + 1, 5);
                if (startingIndex > 0)
                {
                    transientChange.Mid3 = startingIndex;
                }
                startingIndex = FindNextNearestPoint(listfilter, mid2, startingIndex + 1, 5);
                if (startingIndex > 0)
                {
                    transientChange.Mid4 = startingIndex;
                }
                if (!(transientChange.Mid4 > transientChange.Mid3 && transientChange.Mid3 > transientChange.Mid2 && transientChange.Mid2 > transientChange.Mid1 && transientChange.Mid1 > 0))
                {
                    break;
                }
                // T1 and T2 bracket the first edge at Mid1, T3 ends the first level before Mid2,
                // T4 starts the second level after Mid3, and T5 and T6 bracket the recovery at
                // Mid4 with wider 1000-sample windows.
                transientChange.T1 = FindLastSteadyPoint(listfilter, transientChange.Mid1, transTor1, 50, 100);
                transientChange.T2 = FindNextSteadyPoint(listfilter, transientChange.Mid1, transTor1, 50, 100);
                transientChange.T3 = FindLastSteadyPoint(listfilter, transientChange.Mid2, transTor2, 50, 100);
                transientChange.T4 = FindNextSteadyPoint(listfilter, transientChange.Mid3, transTor2, 50, 100);
                transientChange.T5 = FindLastSteadyPoint(listfilter, transientChange.Mid4, transTor3, 100, 1000);
                transientChange.T6 = FindNextSteadyPoint(listfilter, transientChange.Mid4, transTor3, 100, 1000);

                // T1 < T2 < T3 < T4 < T5 with T1 positive must hold, otherwise the loop ends.
                if (!(transientChange.T5 > transientChange.T4 && transientChange.T4 > transientChange.T3 && transientChange.T3 > transientChange.T2 && transientChange.T2 > transientChange.T1 && transientChange.T1 > 0))
                {
                    break;
                }
                // Level one spans T2 through T3 inclusive; its duration is in milliseconds and its
                // value the mean over the span.
                transientChange.Time1 = 1.0 * (transientChange.T3 - transientChange.T2 + 1) / sampleRate * 1000;
                double sumTemp = 0;
                for (int j = transientChange.T2; j <= transientChange.T3; j++)
                {
                    sumTemp += listfilter[j];
                }
                transientChange.Value1 = sumTemp / (transientChange.T3 - transientChange.T2 + 1);

                // Level two spans T4 through T5 inclusive, measured the same way.
                transientChange.Time2 = 1.0 * (transientChange.T5 - transientChange.T4 + 1) / sampleRate * 1000;
                double sumTemp1 = 0;
                for (int j = transientChange.T4; j <= transientChange.T5; j++)
                {
                    sumTemp1 += listfilter[j];
                }
                transientChange.Value2 = sumTemp1 / (transientChange.T5 - transientChange.T4 + 1);
                transientChangeList.Add(transientChange);

                // The next search starts at T6; a T6 not past T5, including -1, ends the loop.
                if (transientChange.T6 <= transientChange.T5)
                {
                    break;
                }
                startingIndex = transientChange.T6;
            }
            if (transientChangeList.Count > 0)
            {
                for (int i = 0; i < transientChangeList.Count; i++)
                {
                    u1 += transientChangeList[i].Value1;
                    time1 += transientChangeList[i].Time1;
                    u2 += transientChangeList[i].Value2;
                    time2 += transientChangeList[i].Time2;
                }
                u1 /= transientChangeList.Count;
                time1 /= transientChangeList.Count;
                u2 /= transientChangeList.Count;
                time2 /= transientChangeList.Count;
            }
        }

        /// <summary>
        /// 交流电压瞬变瞬变复位，假设前后都稳定
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="uPre"></param>
        /// <param name="uSet"></param>
        /// <param name="resetTime"></param>
        /// <param name="uPost"></param>
        /// <param name="rmsList"></param>
        /// <param name="transientChangeList"></param>
        /// <param name="u"></param>
        /// <param name="time"></param>
        public static void CalcACVoltageTransient(List<double> list, int sampleRate, double uPre, double uSet, double resetTime, double uPost,out List<double> rmsList, out List<TransientChange> transientChangeList, 
            out double u, out double time)
        {
            u = 0;
            time = 0;
            transientChangeList = new List<TransientChange>();
            List<double> listfilter = new List<double>();
            rmsList = new List<double>();

            double[] tmpFilter = null;
            FilterConnectInfo filterInfo = Filter_Init();
            // A fresh filter state low-passes the record at 1000 before the RMS series is built.
            MathFunctions.Filter_Exec(sampleRate, BandType.LowPass, 1000, 0, filterInfo, list.ToArray(), out tmpFilter);
            listfilter = tmpFilter.ToList();

            double freq;
            List<long> zPoint;
            double rmax, rmin;
            // Half-cycle RMS of the filtered trace, with crossings from a further 1000 low-pass
            // inside CalcFreq, which drops the first ten crossings; no averaging. From here on
            // every index counts half cycles, not samples.
            rmsList = CalcFreqAndHalfRMS(listfilter, sampleRate, out rmax, out rmin, out zPoint, out freq, null, 1000);

            // The edge tolerance is a fifth of the step height in RMS units.
            double transTor = Math.Abs(uSet - uPre) / 5;
            // 1000 / (2 * freq) is one half cycle in ms, 10 ms at 50 Hz, so 200 ms of recovery is
            // 20 half cycles and a 20 V recovery gives 20 / (20 * 5) = 0.2.
            double transTorSteady = Math.Abs(uSet - uPost) / (resetTime / (1000 / (2 * freq)) * 5);
            if (transTorSteady < 0.005)
            {
                transTorSteady *= 5;
            }
            double mid1 = (uSet + uPre) / 2;
            double mid2 = (uSet + uPost) / 2;

            // The search starts at half cycle 2.
            int startIndex = 2;
            double uAvg = 0;
            while (true)
            {
                TransientChange transientChange = new TransientChange();
                // The next half cycle where the RMS has crossed mid1 and stays past it for five
                // values.
                startIndex = FindNextNearestPoint(rmsList, mid1, startIndex, 5);
                if (startIndex <= 0)
                {
                    break;
                }
                transientChange.Mid1 = startIndex;
                // With avgCnt 1 each mean is a single half cycle, so two consecutive RMS values
                // within tolerance of their mean count as steady.
                transientChange.T1 = FindLastSteadyPoint(rmsList, transientChange.Mid1, transTor, 2, 1);
                transientChange.T2 = FindNextSteadyPoint(rmsList, transientChange.Mid1, transTor, 2, 1);

                // The recovery crossing is searched from T2 and needs three values past mid2.
                startIndex = FindNextNearestPoint(rmsList, mid2, transientChange.T2, 3);
                if (startIndex <= 0)
                {
                    break;
                }
                transientChange.Mid2 = startIndex;
                transientChange.T3 = FindLastSteadyPoint(rmsList, transientChange.Mid2, transTorSteady, 2, 1);
                transientChange.T4 = FindNextSteadyPoint(rmsList, transientChange.Mid2, transTorSteady, 2, 1);

                // T1 < T2 < T3 with T1 positive must hold, otherwise the loop ends.
                if (transientChange.T3 <= transientChange.T2 || transientChange.T2 <= transientChange.T1 || transientChange.T1 <= 0)
                {
                    break;
                }
                // Duration is the half-cycle count T2 through T3 inclusive times the half-cycle
                // length: 30 half cycles at 50 Hz give 300 ms.
                transientChange.Time = 1000 / (2 * freq) * (transientChange.T3 - transientChange.T2 + 1);
                double sumTemp = 0;
                for (int j = transientChange.T2; j <= transientChange.T3; j++)
                {
                    sumTemp += rmsList[j];
                }
                transientChange.Value = sumTemp / (transientChange.T3 - transientChange.T2 + 1);

                // The pre-step level is the mean of T1 - 1 values from half cycle 2 onward,
                // computed once; a T1 of 1 gives an empty range and Average throws.
                if (uAvg == 0)
                {
                    uAvg = rmsList.Skip(2).Take(transientChange.T1 - 1).Average();
                }

                // When no steady point follows the recovery, T4 falls back to the first return to
                // the pre-step level, held for two values.
                if (transientChange.T4 < 0)
                {
                    transientChange.T4 = FindNextNearestPoint(rmsList, uAvg, transientChange.T3, 2);
                }
                transientChangeList.Add(transientChange);
                if (transientChange.T4 <= transientChange.T3)
                {
                    break;
                }
                startIndex = transientChange.T4;
            }
            if (transientChangeList.Count > 0)
            {
                for (int i = 0; i < transientChangeList.Count; i++)
                {
                    u += transientChangeList[i].Value;
                    time += transientChangeList[i].Time;
                }
                u /= transientChangeList.Count;
                time /= transientChangeList.Count;
            }
        }

        /// <summary>
        /// 复合交流电压瞬变
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="uPre"></param>
        /// <param name="uSet1"></param>
        /// <param name="uSet2"></param>
        /// <param name="rmsList"></param>
        /// <param name="transientChangeList"></param>
        /// <param name="u1"></param>
        /// <param name="time1"></param>
        /// <param name="u2"></param>
        /// <param name="time2"></param>
        public static void CalcACVoltageMultiTransient(List<double> list, int sampleRate, double uPre, double uSet1, double uSet2, out List<double> rmsList, out List<MultiTransientChange> transientChangeList,
             out double u1, out double time1, out double u2, out double time2)
        {
            u1 = 0;
            time1 = 0;
            u2 = 0;
            time2 = 0;
            transientChangeList = new List<MultiTransientChange>();
            rmsList = new List<double>();
            List<double> listfilter = new List<double>();

            double[] tmpFilter = null;
            FilterConnectInfo filterInfo = Filter_Init();
            MathFunctions.Filter_Exec(sampleRate, BandType.LowPass, 1000, 0, filterInfo, list.ToArray(), out tmpFilter);
            listfilter = tmpFilter.ToList();

            double freq;
            List<long> zPoint;
            double rmax, rmin;
            // Same filtered half-cycle RMS series as CalcACVoltageTransient; indices below count
            // half cycles.
            rmsList = CalcFreqAndHalfRMS(listfilter, sampleRate, out rmax, out rmin, out zPoint, out freq, null, 1000);

            // Both excursions start from uPre, so each tolerance is a fifth of its own step
            // height.
            double transTor1 = Math.Abs(uSet1 - uPre) / 5;
            double mid1 = (uSet1 + uPre) / 2;
            double transTor2 = Math.Abs(uSet2 - uPre) / 5;
            double mid2 = (uSet2 + uPre) / 2;

            int startIndex = 2;
            while (true)
            {
                MultiTransientChange transientChange = new MultiTransientChange();
                // Four midpoint crossings in turn, each needing three values past the level and
                // each search starting one past the previous hit.
                startIndex = FindNextNearestPoint(rmsList, mid1, startIndex, 3);
                if (startIndex > 0)
                {
                    transientChange.Mid1 = startIndex;
                }
                startIndex = FindNextNearestPoint(rmsList, mid1, startIndex + 1, 3);
                if (startIndex > 0)
                {
                    transientChange.Mid2 = startIndex;
                }

                startIndex = FindNextNearestPoint(rmsList, mid2, startIndex + 1, 3);
                if (startIndex > 0)
                {
                    transientChange.Mid3 = startIndex;
                }
                startIndex = FindNextNearestPoint(rmsList, mid2, startIndex + 1, 3);
                if (startIndex > 0)
                {
                    transientChange.Mid4 = startIndex;
                }
                if (!(transientChange.Mid4 > transientChange.Mid3 && transientChange.Mid3 > transientChange.Mid2 && transientChange.Mid2 > transientChange.Mid1 && transientChange.Mid1 > 0))
                {
                    break;
                }
                // T1 is the steady point before the first excursion and T4 the one after the
                // second, judged on two single values.
                transientChange.T1 = FindLastSteadyPoint(rmsList, transientChange.Mid1, transTor1, 2, 1);
                transientChange.T4 = FindNextSteadyPoint(rmsList, transientChange.Mid4, transTor2, 2, 1);
                // For a rise the level is the highest RMS value between the two mid1 crossings,
                // for a fall the lowest.
                if (uSet1 > uPre)
                {
                    transientChange.T2 = FindMaxPoint(rmsList, transientChange.Mid1, transientChange.Mid2);
                }
                else
                {
                    transientChange.T2 = FindMinPoint(rmsList, transientChange.Mid1, transientChange.Mid2);
                }
                transientChange.Value1 = rmsList[transientChange.T2];
                // The level is one RMS value, so its duration is one half cycle: 10 ms at 50 Hz.
                transientChange.Time1 = 1000 / (2 * freq);

                if (uSet2 > uPre)
                {
                    transientChange.T3 = FindMaxPoint(rmsList, transientChange.Mid3, transientChange.Mid4);
                }
                else
                {
                    transientChange.T3 = FindMinPoint(rmsList, transientChange.Mid3, transientChange.Mid4);
                }
                transientChange.Value2 = rmsList[transientChange.T3];
                transientChange.Time2 = 1000 / (2 * freq);
                transientChangeList.Add(transientChange);
                if (transientChange.T4 <= 0)
                {
                    break;
                }
                startIndex = transientChange.T4;
            }
            if (transientChangeList.Count > 0)
            {
                for (int i = 0; i < transientChangeList.Count; i++)
                {
                    u1 += transientChangeList[i].Value1;
                    time1 += transientChangeList[i].Time1;
                    u2 += transientChangeList[i].Value2;
                    time2 += transientChangeList[i].Time2;
                }
                u1 /= transientChangeList.Count;
                time1 /= transientChangeList.Count;
                u2 /= transientChangeList.Count;
                time2 /= transientChangeList.Count;
            }
        }

        /// <summary>
        /// 复合交流电压瞬变
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="uPre"></param>
        /// <param name="uSet1"></param>
        /// <param name="uSet2"></param>
        /// <param name="resetTime"></param>
        /// <param name="uPost"></param>
        /// <param name="rmsList"></param>
        /// <param name="transientChangeList"></param>
        /// <param name="u1"></param>
        /// <param name="time1"></param>
        /// <param name="u2"></param>
        /// <param name="time2"></param>
        public static void CalcACVoltageMixTrannsient(List<double> list, int sampleRate, double uPre, double uSet1, double uSet2, double resetTime, double uPost, out List<double> rmsList, out List<MixTransientChange> transientChangeList,
            out double u1, out double time1, out double u2, out double time2)
        {
            u1 = 0;
            time1 = 0;
            u2 = 0;
            time2 = 0;
            rmsList = new List<double>();
            transientChangeList = new List<MixTransientChange>();
            List<double> listfilter = new List<double>();

            double mid1 = (uSet1 + uPre) / 2;
            double mid2 = (uSet2 + uPost) / 2;

            double[] tmpFilter = null;
            FilterConnectInfo filterInfo = Filter_Init();
            MathFunctions.Filter_Exec(sampleRate, BandType.LowPass, 1000, 0, filterInfo, list.ToArray(), out tmpFilter);
            listfilter = tmpFilter.ToList();

            double freq;
            List<long> zPoint;
            double rmax, rmin;
            // Same filtered half-cycle RMS series as the other AC voltage routines; indices count
            // half cycles.
            rmsList = CalcFreqAndHalfRMS(listfilter, sampleRate, out rmax, out rmin, out zPoint, out freq, null, 1000);

            double transTor1 = Math.Abs(uSet1 - uPre) / 5;
            double transTor2 = Math.Abs(uSet2 - uSet1) / 5;
            // Recovery tolerance is twice the recovery height over the number of half cycles in
            // resetTime: 20 V over 200 ms at 50 Hz gives 2 * 20 / 20 = 2.
            double transTorSteady = 2* Math.Abs(uSet2 - uPost) / (resetTime / (1000 / (2 * freq)));

            int startingIndex = 2;
            while (true)
            {
                MixTransientChange transientChange = new MixTransientChange();
                // Edges are found by jumps instead of midpoint crossings: T1 is the point before
                // the first value that differs from the mean of up to nine values before it by
                // more than transTor1, and T2 the start of the first run of five values that stay
                // within that tolerance.
                transientChange.T1 = FindNextInflectionPoint(rmsList, startingIndex, transTor1, 10);
                transientChange.T2 = FindNextSteadyPoint(rmsList, transientChange.T1 + 1, transTor1, 5, 1);

                // The second edge and its settling point are searched after T2 with the tolerance
                // of the second step.
                transientChange.T3 = FindNextInflectionPoint(rmsList, transientChange.T2 + 1, transTor2, 10);
                transientChange.T4 = FindNextSteadyPoint(rmsList, transientChange.T3 + 1, transTor2, 5, 1);

                transientChange.T5 = FindNextInflectionPoint(rmsList, transientChange.T4 + 1, transTorSteady, 10);
                transientChange.T6 = FindNextSteadyPoint(rmsList, transientChange.T5 + 1, transTorSteady, 5, 1);

                // T1 < T2 < T3 < T4 < T5 with T1 positive must hold; a -1 from any search fails
                // this and ends the loop.
                if (!(transientChange.T5 > transientChange.T4 && transientChange.T4 > transientChange.T3 && transientChange.T3 > transientChange.T2 && transientChange.T2 > transientChange.T1 && transientChange.T1 > 0))
                {
                    break;
                }
                double sumTemp = 0;
                for (int j = transientChange.T2; j <= transientChange.T3; j++)
                {
                    sumTemp += rmsList[j];
                }
                transientChange.Value1 = sumTemp / (transientChange.T3 - transientChange.T2 + 1);
                // Each duration is the half-cycle count of its level times the half-cycle length
                // in ms.
                transientChange.Time1 = 1000 / (2 * freq) * (transientChange.T3 - transientChange.T2 + 1);

                double sumTemp1 = 0;
                for (int j = transientChange.T4; j <= transientChange.T5; j++)
                {
                    sumTemp1 += rmsList[j];
                }
                transientChange.Value2 = sumTemp1 / (transientChange.T5 - transientChange.T4 + 1);
                transientChange.Time2 = 1000 / (2 * freq) * (transientChange.T5 - transientChange.T4 + 1);
                transientChangeList.Add(transientChange);
                if (transientChange.T6 <= transientChange.T5)
                {
                    break;
                }
                startingIndex = transientChange.T6;
            }
            if (transientChangeList.Count > 0)
            {
                for (int i = 0; i < transientChangeList.Count; i++)
                {
                    u1 += transientChangeList[i].Value1;
                    time1 += transientChangeList[i].Time1;
                    u2 += transientChangeList[i].Value2;
                    time2 += transientChangeList[i].Time2;
                }
                u1 /= transientChangeList.Count;
                time1 /= transientChangeList.Count;
                u2 /= transientChangeList.Count;
                time2 /= transientChangeList.Count;
            }
        }

        /// <summary>
        /// 计算交流频率瞬变瞬变复位，假设前后都稳定
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="fPre"></param>
        /// <param name="fSet"></param>
        /// <param name="fPost"></param>
        /// <param name="transTime"></param>
        /// <param name="duration"></param>
        /// <param name="resetTime"></param>
        /// <param name="freqList"></param>
        /// <param name="transientChangeList"></param>
        /// <param name="u"></param>
        /// <param name="time"></param>
        public static void CalcACFreqTransient(List<double> list, int sampleRate, double fPre, double fSet, double fPost, double transTime, double duration, double resetTime, out List<double> freqList, 
            out List<TransientChange> transientChangeList, out double u, out double time)
        {
            u = 0;
            time = 0;
            transientChangeList = new List<TransientChange>();
            List<double> listfilter = new List<double>();
            freqList = new List<double>();

            long[] zPoints;
            int cnt;
            // Per-cycle frequencies with crossings from a copy low-passed at 1000 and no
            // averaging, so each value is one cycle.
            CalcFreqList(list, sampleRate, out zPoints, out cnt,out freqList, 1000, 1);

            // The reference frequency is the mean of the first ten cycle values; an empty series
            // makes Average throw.
            double meanFreq = freqList.Take(10).Average();

            // 1000 / meanFreq is one period in ms, so the tolerance is the step height per cycle
            // of transTime: 1 Hz over 200 ms at 50 Hz gives 10 cycles and 0.1 Hz.
            double transTor = Math.Abs(fSet - fPre) / (transTime / (1000 / meanFreq));
            // Recovery tolerance is the recovery height per cycle of resetTime, found the same
            // way.
            double transTorSteady = Math.Abs(fSet - fPost) / (resetTime / (1000 / meanFreq));
            double mid1 = (fSet + fPre) / 2;
            double mid2 = (fSet + fPost) / 2;

            // Steps lasting at least two periods (40 ms at 50 Hz) go to SquareFreq, which averages
            // a plateau; shorter ones go to TriangleFreq, which takes the peak.
            bool isSquareTrans = true;
            if (duration < 2000 / meanFreq)
            {
                isSquareTrans = false;
            }
            
            if (isSquareTrans)
            {
                SquareFreq(freqList, mid1, mid2, transTor, transTorSteady, ref transientChangeList );
            }
            else
            {
                TriangleFreq(freqList, fPre, fSet, mid1, mid2, transTor, transTorSteady, ref transientChangeList);
            }

            // Level and duration are averaged over all steps the chosen routine appended; with
            // none, both stay zero.
            if (transientChangeList.Count > 0)
            {
                for (int i = 0; i < transientChangeList.Count; i++)
                {
                    u += transientChangeList[i].Value;
                    time += transientChangeList[i].Time;
                }
                u /= transientChangeList.Count;
                time /= transientChangeList.Count;
            }
        }

        /// <summary>
        /// 复合交流频率瞬变
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="fPre"></param>
        /// <param name="fSet1"></param>
        /// <param name="fSet2"></param>
        /// <param name="fPost"></param>
        /// <param name="tranTime1"></param>
        /// <param name="tranTime2"></param>
        /// <param name="resetTime"></param>
        /// <param name="freqList"></param>
        /// <param name="transientChangeList"></param>
        /// <param name="u1"></param>
        /// <param name="time1"></param>
        /// <param name="u2"></param>
        /// <param name="time2"></param>
        public static void CalcACFreqMixTrannsient(List<double> list, int sampleRate, double fPre, double fSet1, double fSet2, double fPost, double tranTime1, double tranTime2, double resetTime, out List<double> freqList,
            out List<MixTransientChange> transientChangeList, out double u1, out double time1, out double u2, out double time2)
        {
            u1 = 0;
            time1 = 0;
            u2 = 0;
            time2 = 0;
            freqList = new List<double>();
            transientChangeList = new List<MixTransientChange>();
            List<double> listfilter = new List<double>();
            double mid1 = (fSet1 + fPre) / 2;
            double mid2 = (fSet2 + fPost) / 2;

            long[] zPoints;
            int cnt;
            CalcFreqList(list, sampleRate, out zPoints, out cnt, out freqList, 1000, 1);
            // The reference frequency is the mean of the whole series; an empty series makes
            // Average throw.
            double meanFreq = freqList.Average();

            // Each tolerance is its step height per cycle of its transition time, using the mean
            // period 1000 / meanFreq in ms.
            double transTor1 = Math.Abs(fSet1 - fPre) / (tranTime1 / (1000 / meanFreq));
            double transTor2 = Math.Abs(fSet2 - fSet1) / (tranTime2 / (1000 / meanFreq));
            double transTorSteady = Math.Abs(fSet2 - fPost) / (resetTime / (1000 / meanFreq));
            int startingIndex = 2;
            while (true)
            {
                MixTransientChange transientChange = new MixTransientChange();
                // Four midpoint crossings in turn, each needing three values past the level and
                // each search starting one past the previous hit.
                startingIndex = FindNextNearestPoint(freqList, mid1, startingIndex, 3);
                if (startingIndex > 0)
                {
                    transientChange.Mid1 = startingIndex;
                }
                startingIndex = FindNextNearestPoint(freqList, mid1, startingIndex + 1, 3);
                if (startingIndex > 0)
                {
                    transientChange.Mid2 = startingIndex;
                }
                startingIndex = FindNextNearestPoint(freqList, mid2, startingIndex + 1, 3);
                if (startingIndex > 0)
                {
                    transientChange.Mid3 = startingIndex;
                }
                startingIndex = FindNextNearestPoint(freqList, mid2, startingIndex + 1, 3);
                if (startingIndex > 0)
                {
                    transientChange.Mid4 = startingIndex;
                }
                if (!(transientChange.Mid4 > transientChange.Mid3 && transientChange.Mid3 > transientChange.Mid2 && transientChange.Mid2 > transientChange.Mid1 && transientChange.Mid1 > 0))
                {
                    break;
                }
                // Each steady test compares five consecutive single-cycle values; T1 through T6
                // follow the same roles as in CalcDCVoltageMixTrannsientFilter.
                transientChange.T1 = FindLastSteadyPoint(freqList, transientChange.Mid1, transTor1, 5, 1);
                transientChange.T2 = FindNextSteadyPoint(freqList, transientChange.Mid1, transTor1, 5, 1);
                transientChange.T3 = FindLastSteadyPoint(freqList, transientChange.Mid2, transTor2, 5, 1);
                transientChange.T4 = FindNextSteadyPoint(freqList, transientChange.Mid3, transTor2, 5, 1);
                transientChange.T5 = FindLastSteadyPoint(freqList, transientChange.Mid4, transTorSteady, 5, 1);
                transientChange.T6 = FindNextSteadyPoint(freqList, transientChange.Mid4, transTorSteady, 5, 1);

                if (!(transientChange.T5 > transientChange.T4 && transientChange.T4 > transientChange.T3 && transientChange.T3 > transientChange.T2 && transientChange.T2 > transientChange.T1 && transientChange.T1 > 0))
                {
                    break;
                }
                double sumTemp = 0;
                for (int j = transientChange.T2; j <= transientChange.T3; j++)
                {
                    sumTemp += freqList[j];
                }
                transientChange.Value1 = sumTemp / (transientChange.T3 - transientChange.T2 + 1);
                // Duration is the cycle count times the period at the level's mean frequency: 25
                // cycles at 50 Hz give 500 ms.
                transientChange.Time1 = 1000 / transientChange.Value1 * (transientChange.T3 - transientChange.T2 + 1);

                double sumTemp1 = 0;
                for (int j = transientChange.T4; j <= transientChange.T5; j++)
                {
                    sumTemp1 += freqList[j];
                }
                transientChange.Value2 = sumTemp1 / (transientChange.T5 - transientChange.T4 + 1);
                transientChange.Time2 = 1000 / transientChange.Value2 * (transientChange.T5 - transientChange.T4 + 1);
                transientChangeList.Add(transientChange);
                if (transientChange.T6 <= transientChange.T5)
                {
                    break;
                }
                startingIndex = transientChange.T6;
            }
            if (transientChangeList.Count > 0)
            {
                for (int i = 0; i < transientChangeList.Count; i++)
                {
                    u1 += transientChangeList[i].Value1;
                    time1 += transientChangeList[i].Time1;
                    u2 += transientChangeList[i].Value2;
                    time2 += transientChangeList[i].Time2;
                }
                u1 /= transientChangeList.Count;
                time1 /= transientChangeList.Count;
                u2 /= transientChangeList.Count;
                time2 /= transientChangeList.Count;
            }
        }

        /// <summary>
        /// 复合交流频率瞬变
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="fPre"></param>
        /// <param name="fSet1"></param>
        /// <param name="fSet2"></param>
        /// <param name="fPost"></param>
        /// <param name="tranTime1"></param>
        /// <param name="tranTime2"></param>
        /// <param name="resetTime"></param>
        /// <param name="freqList"></param>
        /// <param name="transientChangeList"></param>
        /// <param name="u1"></param>
        /// <param name="time1"></param>
        /// <param name="u2"></param>
        /// <param name="time2"></param>
        public static void CalcACFreqMixUnNormalTrannsient(List<double> list, int sampleRate, double fPre, double fSet1, double fSet2, double fPost, double tranTime1, double tranTime2, double resetTime, out List<double> freqList,
            out List<MixTransientChange> transientChangeList, out double u1, out double time1, out double u2, out double time2)
        {
            u1 = 0;
            time1 = 0;
            u2 = 0;
            time2 = 0;
            freqList = new List<double>();
            transientChangeList = new List<MixTransientChange>();
            List<double> listfilter = new List<double>();
            double mid1 = (fSet1 + fPre) / 2;
            double mid2 = (fSet2 + fPost) / 2;

            long[] zPoints;
            int cnt;
            CalcFreqList(list, sampleRate, out zPoints, out cnt, out freqList, 1000, 1);
            double meanFreq = freqList.Average();

            // Only the first step and the recovery get tolerances here, since the levels
            // themselves are single extreme points.
            double transTor1 = Math.Abs(fSet1 - fPre) / (tranTime1 / (1000 / meanFreq));
            double transTorSteady = Math.Abs(fSet2 - fPost) / (resetTime / (1000 / meanFreq));
            int startingIndex = 2;
            while (true)
            {
                MixTransientChange transientChange = new MixTransientChange();
                startingIndex = FindNextNearestPoint(freqList, mid1, startingIndex, 3);
                if (startingIndex > 0)
                {
                    transientChange.Mid1 = startingIndex;
                }
                startingIndex = FindNextNearestPoint(freqList, mid1, startingIndex + 1, 3);
                if (startingIndex > 0)
                {
                    transientChange.Mid2 = startingIndex;
                }
                startingIndex = FindNextNearestPoint(freqList, mid2, startingIndex + 1, 3);
                if (startingIndex > 0)
                {
                    transientChange.Mid3 = startingIndex;
                }
                startingIndex = FindNextNearestPoint(freqList, mid2, startingIndex + 1, 3);
                if (startingIndex > 0)
                {
                    transientChange.Mid4 = startingIndex;
                }
                if (!(transientChange.Mid4 > transientChange.Mid3 && transientChange.Mid3 > transientChange.Mid2 && transientChange.Mid2 > transientChange.Mid1 && transientChange.Mid1 > 0))
                {
                    break;
                }
                // T1 is the steady point before the first excursion and T6 the steady point after
                // the second.
                transientChange.T1 = FindLastSteadyPoint(freqList, transientChange.Mid1, transTor1, 5, 1);
                transientChange.T6 = FindNextSteadyPoint(freqList, transientChange.Mid4, transTorSteady, 5, 1);

                // Each level is one extreme: T2 = T3 is the max or min between Mid1 and Mid2,
                // chosen by fSet1 against fPre, and T4 = T5 the one between Mid3 and Mid4, chosen
                // by fSet2 against fPost.
                if (fSet1 > fPre)
                {
                    transientChange.T2 = FindMaxPoint(freqList, transientChange.Mid1, transientChange.Mid2);
                }
                else
                {
                    transientChange.T2 = FindMinPoint(freqList, transientChange.Mid1, transientChange.Mid2);
                }
                transientChange.T3 = transientChange.T2;
                if (fSet2 > fPost)
                {
                    transientChange.T4 = FindMaxPoint(freqList, transientChange.Mid3, transientChange.Mid4);
                }
                else
                {
                    transientChange.T4 = FindMinPoint(freqList, transientChange.Mid3, transientChange.Mid4);
                }
                transientChange.T5 = transientChange.T4;

                // T1 < T2 and T3 < T4 with T1 positive must hold, otherwise the loop ends.
                if (!(transientChange.T4 > transientChange.T3 && transientChange.T2 > transientChange.T1 && transientChange.T1 > 0))
                {
                    break;
                }
                double sumTemp = 0;
                for (int j = transientChange.T2; j <= transientChange.T3; j++)
                {
                    sumTemp += freqList[j];
                }
                transientChange.Value1 = sumTemp / (transientChange.T3 - transientChange.T2 + 1);
                // With T2 = T3 the sum holds one value, so Value1 is that frequency and Time1 one
                // period at it: 51 Hz gives about 19.6 ms.
                transientChange.Time1 = 1000 / freqList[transientChange.T3] * (transientChange.T3 - transientChange.T2 + 1);

                double sumTemp1 = 0;
                for (int j = transientChange.T4; j <= transientChange.T5; j++)
                {
                    sumTemp1 += freqList[j];
                }
                transientChange.Value2 = sumTemp1 / (transientChange.T5 - transientChange.T4 + 1);
                transientChange.Time2 = 1000 / freqList[transientChange.T5] * (transientChange.T5 - transientChange.T4 + 1);
                transientChangeList.Add(transientChange);
                if (transientChange.T6 <= transientChange.T5)
                {
                    break;
                }
                startingIndex = transientChange.T6;
            }
            if (transientChangeList.Count > 0)
            {
                for (int i = 0; i < transientChangeList.Count; i++)
                {
                    u1 += transientChangeList[i].Value1;
                    time1 += transientChangeList[i].Time1;
                    u2 += transientChangeList[i].Value2;
                    time2 += transientChangeList[i].Time2;
                }
                u1 /= transientChangeList.Count;
                time1 /= transientChangeList.Count;
                u2 /= transientChangeList.Count;
                time2 /= transientChangeList.Count;
            }
        }
        #endregion

        #region 单位内方法
        /// <summary>
        /// Handles steps too short to settle: for each step it finds the mid1 crossing, the steady
        /// point before it, the mid2 crossing, and takes the frequency extreme between the two
        /// crossings as the level. Results are appended to the caller's list.
        /// </summary>
        private static void TriangleFreq(List<double> freqList, double fPre, double fSet, double mid1, double mid2, double tor, double torSteady, ref List<TransientChange> transientChangeList)
        {
            int startingIndex = 2;
            double freqAvg = 0;
            while (true)
            {
                TransientChange transientChange = new TransientChange();
                startingIndex = FindNextNearestPoint(freqList, mid1, startingIndex, 5);
                if (startingIndex <= 0)
                {
                    break;
                }
                transientChange.Mid1 = startingIndex;
                transientChange.T1 = FindLastSteadyPoint(freqList, transientChange.Mid1, tor, 5, 1);

                // The return crossing is searched from just after Mid1 and needs three values past
                // mid2.
                startingIndex = FindNextNearestPoint(freqList, mid2, transientChange.Mid1 + 1, 3);
                if (startingIndex <= 0)
                {
                    break;
                }
                transientChange.Mid2 = startingIndex;
                // T4 is the steady point after the return, judged on five single-cycle values.
                transientChange.T4 = FindNextSteadyPoint(freqList, transientChange.Mid2, torSteady, 5, 1);

                if (fSet > fPre)
                {
                    transientChange.T2 = FindMaxPoint(freqList, transientChange.Mid1, transientChange.Mid2);
                }
                else
                {
                    transientChange.T2 = FindMinPoint(freqList, transientChange.Mid1, transientChange.Mid2);
                }
                // The level is a single extreme point, so T3 equals T2.
                transientChange.T3 = transientChange.T2;

                if (!(transientChange.T2 > transientChange.T1 && transientChange.T1 > 0))
                {
                    break;
                }
                // With T3 = T2 the count is 1, so the duration is one period at the peak
                // frequency.
                transientChange.Time = 1000.0 / freqList[transientChange.T2] * (transientChange.T3 - transientChange.T2 + 1);
                double sumTemp = 0;
                for (int j = transientChange.T2; j <= transientChange.T3; j++)
                {
                    sumTemp += freqList[j];
                }
                transientChange.Value = sumTemp / (transientChange.T3 - transientChange.T2 + 1);

                if (freqAvg == 0)
                {
                    // The pre-step frequency is the mean of T1 - 1 values from index 2, computed
                    // once; a T1 of 1 gives an empty range and Average throws.
                    freqAvg = freqList.Skip(2).Take(transientChange.T1 - 1).Average();
                }

                // When no steady point follows, T4 falls back to the first return to the pre-step
                // frequency held for two values.
                if (transientChange.T4 < 0)
                {
                    transientChange.T4 = FindNextNearestPoint(freqList, freqAvg, transientChange.T3, 2);
                }
                transientChangeList.Add(transientChange);
                if (transientChange.T4 <= transientChange.T3)
                {
                    break;
                }
                startingIndex = transientChange.T4;
            }
        }

        private static void SquareFreq(List<double> freqList, double mid1, double mid2, double tor, double torSteady, ref List<TransientChange> transientChangeList)
        {
            int startingIndex = 2;
            double freqAvg = 0;
            while (true)
            {
                TransientChange transientChange = new TransientChange();
                startingIndex = FindNextNearestPoint(freqList, mid1, startingIndex, 5);
                if (startingIndex <= 0)
                {
                    break;
                }
                transientChange.Mid1 = startingIndex;
                transientChange.T1 = FindLastSteadyPoint(freqList, transientChange.Mid1, tor, 5, 1);
                // T1 and T2 bracket the first edge, each judged on five single-cycle values.
                transientChange.T2 = FindNextSteadyPoint(freqList, transientChange.Mid1, tor, 5, 1);

                startingIndex = FindNextNearestPoint(freqList, mid2, transientChange.T2, 3);
                if (startingIndex <= 0)
                {
                    break;
                }
                transientChange.Mid2 = startingIndex;
                // The recovery edges use means of ten cycles compared over eight positions.
                transientChange.T3 = FindLastSteadyPoint(freqList, transientChange.Mid2, torSteady, 8, 10);
                transientChange.T4 = FindNextSteadyPoint(freqList, transientChange.Mid2, torSteady, 8, 10);

                if (!(transientChange.T3 > transientChange.T2 && transientChange.T2 > transientChange.T1 && transientChange.T1 > 0))
                {
                    break;
                }
                double sumTemp = 0;
                for (int j = transientChange.T2; j <= transientChange.T3; j++)
                {
                    sumTemp += freqList[j];
                }
                transientChange.Value = sumTemp / (transientChange.T3 - transientChange.T2 + 1);
                // Duration is the cycle count T2 through T3 inclusive times the period at the
                // plateau frequency.
                transientChange.Time = 1000 / transientChange.Value * (transientChange.T3 - transientChange.T2 + 1);

                if (freqAvg == 0)
                {
                    freqAvg = freqList.Skip(2).Take(transientChange.T1 - 1).Average();
                }

                // When no steady point follows the recovery, T4 falls back to the first return to
                // the pre-step frequency held for two values.
                if (transientChange.T4 < 0)
                {
                    transientChange.T4 = FindNextNearestPoint(freqList, freqAvg, transientChange.T3, 2);
                }
                transientChangeList.Add(transientChange);
                if (transientChange.T4 <= transientChange.T3)
                {
                    break;
                }
                startingIndex = transientChange.T4;
            }
        }

        /// <summary>
        /// 插值
        /// </summary>
        /// <param name="xList"></param>
        /// <param name="yList"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        private static double[] Interpolation(double[] xList, double[] yList, int order)
        {
            // MathNet's Fit.Polynomial gives a least-squares fit of the given order, and each
            // coefficient i multiplies x to the power i when the curve is evaluated at every x.
            double[] coeffs = Fit.Polynomial(xList, yList, order);
            return Generate.Map(xList, xi => { double temp = 0; for (int i = 0; i < coeffs.Length; i++) { temp += coeffs[i] * Math.Pow(xi, i); } return temp; });
        }

        /// <summary>
        /// 查询一张表内距离指定值最近点的索引
        /// </summary>
        /// <param name="list"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static int FindNearestDataIndex(List<double> list, double value)
        {
            // Each value is mapped to its distance from the target, and the position of the
            // smallest distance is returned.
            return Generate.Map(list.ToArray(), x => Math.Abs(x - value)).ToList().MinIndex();
        }

        /// <summary>
        /// Each value passes through one MACalculator in order and its output is collected, so the
        /// result has the same length as the input.
        /// </summary>
        private static List<double> MovingAverage(List<double> list, int windowSize)
        {
            MACalculator macal = new MACalculator(windowSize);
            List<double> output = new List<double>();
            for (int i = 0; i < list.Count; i++)
            {
                output.Add(macal.Calc(list[i]));
            }
            return output;
        }

        private static int FindRapidChangePoint(List<double> list, double refValueBeforeChange = double.NaN, double refValueAfterChange = double.NaN, int triggerPointIndex = -1)
        {
            int index = -1;
            // The series is smoothed over five values before any level is read.
            list = MovingAverage(list, 5);
            // More than 40 values are needed so that 20 at each end can supply default reference
            // levels; shorter series go straight to the trigger fallback.
            if (list.Count > 40)
            {
                if (double.IsNaN(refValueBeforeChange))
                {
                    refValueBeforeChange = list.Take(20).Average();
                }
                if (double.IsNaN(refValueAfterChange))
                {
                    refValueAfterChange = list.Skip(list.Count - 20).Average();
                }
                // The midpoint between the two levels is located first; the change is then
                // searched backward from there.
                double valueMid = (refValueAfterChange + refValueBeforeChange) / 2;
                int valueIndex1 = FindNearestDataIndex(list, valueMid);
                if (valueIndex1 > 0)
                {
                    // True when the series ends higher than it starts.
                    bool isToSmaller = list.First() < list.Last();
                    // Walking back from the midpoint toward index 21, the first value still on the
                    // pre-change side of refValueBeforeChange is taken: below it for a rising
                    // series, above it for a falling one. Example: levels 1 then 3 with the
                    // midpoint at 50, the first value under 1 met walking back marks the change.
                    for (int i = valueIndex1; i > 20 && index < 0; i--)
                    {
                        if (isToSmaller)
                        {
                            if (list[i] < refValueBeforeChange)
                            {
                                index = i;
                            }
                        }
                        else
                        {
                            if (list[i] > refValueBeforeChange)
                            {
                                index = i;
                            }
                        }
                    }
                }
            }
            // When no change point is found, a positive trigger index is returned instead;
            // otherwise -1.
            if (index < 0 && triggerPointIndex > 0)
            {
                index = triggerPointIndex;
            }
            return index;
        }

        /// <summary>
        /// 基波定长窗口内，计算整周波的起点和终点
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sampleRate"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        private static void GetFullCycle(List<double> list, int sampleRate, out long start, out long end)
        {
            start = -1;
            end = -1;
            double freq;
            long[] zeroPoints;
            int zeroPointsCnt;
            CalcFreq(list, sampleRate, out freq, out zeroPoints, out zeroPointsCnt);
            // At least three crossings are needed; otherwise start and end stay -1.
            if (zeroPointsCnt > 2)
            {
                start = zeroPoints[0];
                // The window starts at the first crossing and ends an even number of crossings
                // (half cycles) later: at the last crossing when the count is odd, otherwise at
                // the one before it.
                if (zeroPointsCnt % 2 == 1)
                {
                    end = zeroPoints[zeroPointsCnt - 1];
                }
                else
                {
                    end = zeroPoints[zeroPointsCnt - 2];
                }
            }
        }

        /// <summary>
        /// Finds crossings and an average frequency over a list of any length by running the proxy
        /// over large blocks and stitching the block-relative crossings into one increasing list of
        /// sample indices.
        /// </summary>
        private static void CalcFreq(List<double> list, int sampleRate, out double freq, out long[] zPoints, out int zPointsCnt, int freqCutoff = 0)
        {
            zPoints = null;
            zPointsCnt = 0;
            List<long> tmpzPoints = new List<long>();
            freq = 0;
            // The tolerance passed to the proxy is the largest absolute sample of the unfiltered
            // list; an empty list makes Min throw.
            double tol = Math.Max(Math.Abs(list.Min()), Math.Abs(list.Max()));
            List<double> freqs = new List<double>();
            List<double> filterData = new List<double>();

            // A cutoff of zero uses the samples as given; any other value low-passes a copy with a
            // fresh filter state.
            if (freqCutoff == 0)
            {
                filterData = list;
            }
            else
            {
                double[] tmpFilter = null;
                FilterConnectInfo filterInfo = Filter_Init();
                Filter_Exec(sampleRate, BandType.LowPass, freqCutoff, 0, filterInfo, list.ToArray(), out tmpFilter);
                filterData = tmpFilter.ToList();
            }

            // Blocks hold up to 1,000,000 samples; each block after the first starts five samples
            // before the previous block ended, so neighbouring blocks overlap by five.
            int index = 0;
            int step = 1000000;
            int size = 0;
            while (index < filterData.Count)
            {
                if (index >= 5)
                {
                    index -= 5;
                }
                // Example: 1,500,000 samples give blocks 0 to 999,999 and 999,995 to 1,499,999.
                if (filterData.Count - index >= step)
                {
                    size = step;
                }
                else
                {
                    size = filterData.Count - index;
                }
                ushort tmpflg = 0;
                long[] rmsmpoint = new long[20000];
                int tmpmpoint_cnt = 0;
                double ret = 0;
                List<double> arr = new List<double>();
                for (int i = index; i < index + size; i++)
                {
                    arr.Add(filterData[i]);
                }
                // Each block is analysed separately with the same tolerance and the real sample
                // rate.
                PQAnalyzerProxy.CalcFreq(false, false, tol, (uint)sampleRate, arr.ToArray(), (uint)arr.Count, rmsmpoint, ref ret, ref tmpmpoint_cnt, ref tmpflg);
                // A block's frequency counts toward the mean only when the block produced more
                // than two crossings.
                if (tmpmpoint_cnt > 2)
                {
                    freqs.Add(ret);
                }
                for (int i = 0; i < tmpmpoint_cnt; i++)
                {
                    // Block-relative indices are shifted by the block start, and a crossing is
                    // kept only if it lies after the last one kept, which drops repeats from the
                    // overlap and keeps the list strictly increasing.
                    if (tmpzPoints.Count == 0 || tmpzPoints.Last() < rmsmpoint[i] + index)
                    {
                        tmpzPoints.Add(rmsmpoint[i] + index);
                        
                    }
                }
                index += size;
            }
            if (freqs.Count > 0)
            {
                // freq is the plain mean of the block frequencies, not weighted by block length;
                // it stays 0 when no block qualified.
                freq = freqs.Average();
            }
            if (tmpzPoints.Count > 0)
            {
                // After filtering the first ten crossings are dropped; ten or fewer leave an empty
                // array and a count of 0. With no crossings at all zPoints stays null, which
                // callers that loop only up to zPointsCnt never touch.
                int skipPoints = 0;
                if(freqCutoff > 0)
                {
                    skipPoints = 10;
                }
                zPoints = tmpzPoints.Skip(skipPoints).ToArray();
                zPointsCnt = zPoints.Length;
            }
        }

        /// <summary>
        /// Returns the first index from startIndex at which the series has reached value and stays
        /// there for dataCnt points, or -1; a startIndex outside the list makes the first read
        /// throw.
        /// </summary>
        private static int FindNextNearestPoint(List<double> valueList, double value, int startIndex, int dataCnt = 1)
        {
            int index = -1;
            // The side of value that the start point lies on, after rounding to two decimals,
            // fixes the direction of the whole search.
            double first = Math.Round(valueList[startIndex], 2);
            // The loop stops dataCnt short of the end so that i + j stays inside the list.
            for (int i = startIndex; i < valueList.Count - dataCnt && index < 0; i++)
            {
                bool flag = true;
                // Starting at or above value, index i wins when values i through i + dataCnt - 1,
                // rounded, are all at or below value. Example: value 7, dataCnt 3 and series 10,
                // 9, 7, 6, 5, 4 give index 2.
                if (first >= value)
                {
                    for (int j = 0; j < dataCnt; j++)
                    {
                        if (Math.Round(valueList[i + j], 2) > value)
                        {
                            flag = false;
                            break;
                        }
                    }
                }
                else
                {
                    // Starting below value, index i wins when values i + 1 through i + dataCnt,
                    // rounded, are all at or above value.
                    for (int j = 1; j <= dataCnt; j++)
                    {
                        if (Math.Round(valueList[i + j], 2) < value)
                        {
                            flag = false;
                            break;
                        }
                    }
                }

                if (flag)
                {
                    index = i;
                }
            }
            return index;
        }
        /// <summary>
        /// Returns the point before the first value that jumps away from the mean of the values
        /// just before it, or -1 when no jump is found or startIndex is negative.
        /// </summary>
        protected static int FindNextInflectionPoint(List<double> valueList, int startIndex, double tolerance, int dataCnt = 1)
        {
            int index = -1;
            if (startIndex >= 0)
            {
                for (int i = startIndex; i < valueList.Count && index < 0; i++)
                {
                    List<double> list = new List<double>();
                    // Collects valueList[i], then the values before it back to startIndex, at most
                    // dataCnt values in all; at i = startIndex the list holds one value, so that
                    // position never matches.
                    for (int j = 0; list.Count < dataCnt && i - j >= startIndex; j++)
                    {
                        list.Add(valueList[i - j]);
                    }
                    double inflect = 0;
                    if (list.Count > 1)
                    {
                        // Example: dataCnt 3, values 5, 5, 8 from startIndex and tolerance 1: at
                        // the 8 the mean of the two before is 5, |8 - 5| exceeds 1, and the index
                        // of the second 5 is returned.
                        inflect = list.Skip(1).Average();
                        if (Math.Abs(list.First() - inflect) > tolerance)
                        {
                            index = i - 1;
                        }
                    }
                }
            }
            return index;
        }

        protected static int FindLastInflectionPoint(List<double> valueList, int startIndex, double tolerance, int dataCnt = 1)
        {
            int index = -1;
            if (startIndex >= 0)
            {
                for (int i = startIndex; i < valueList.Count && index < 0; i--)
                {
                    List<double> list = new List<double>();
                    for (int j = 0; list.Count < dataCnt && i + j >= startIndex; j--)
                    {
                        list.Add(valueList[i + j]);
                    }
                    double inflect = 0;
                    if (list.Count > 1)
                    {
                        inflect = list.Skip(1).Average();
                        if (Math.Abs(list.First() - inflect) > tolerance)
                        {
                            index = i + 1;
                        }
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Returns the start of the first run of dataCnt consecutive window means that stay within
        /// tolerance of their average, searching forward from startIndex, or -1.
        /// </summary>
        protected static int FindNextSteadyPoint(List<double> valueList, int startIndex, double tolerance, int dataCnt = 10, int avgCnt = 100)
        {
            int index = -1;
            if (startIndex >= 0)
            {
                List<double> avg = new List<double>();
                // Each position adds the mean of avgCnt values starting there; the loop stops
                // avgCnt before the end, so every mean uses a full window.
                for (int i = startIndex; i < valueList.Count - avgCnt && index < 0; i++)
                {
                    List<double> temp = new List<double>();
                    for (int k = 0; k < avgCnt && i + k < valueList.Count; k++)
                    {
                        temp.Add(valueList[i + k]);
                    }
                    avg.Add(temp.Average());

                    // Once dataCnt means exist, the newest dataCnt are tested; if both the highest
                    // and the lowest lie within tolerance of their average, i - dataCnt + 1 is
                    // returned. Example: avgCnt 1, dataCnt 5, values 10, 10.1, 9.9, 10, 10 and
                    // tolerance 0.2 return the index of the first 10. The oldest mean is then
                    // dropped so the buffer slides.
                    if (avg.Count >= dataCnt)
                    {
                        List<double> temp1 = new List<double>();
                        int j;
                        for (j = 0; j < dataCnt; j++)
                        {
                            temp1.Add(avg[avg.Count - 1 - j]);
                        }
                        double aver = temp1.Average();
                        double last = temp1.Last();
                        double max = temp1.Max();
                        double min = temp1.Min();
                        if (Math.Max(max - aver, aver - min) < tolerance)
                        {
                            index = i - j + 1;
                        }
                        avg.RemoveAt(0);
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Mirror of FindNextSteadyPoint, walking backward from endIndex; returns the highest index
        /// of the first steady run found, the end nearest endIndex, or -1 when endIndex is not
        /// positive or nothing qualifies.
        /// </summary>
        protected static int FindLastSteadyPoint(List<double> valueList, int endIndex, double tolerance, int dataCnt = 10, int avgCnt = 100)
        {
            int index = -1;
            if (endIndex > 0)
            {
                List<double> avg = new List<double>();
                // Each mean covers up to avgCnt values ending at i and going down, never including
                // index 0, and the loop stops once i reaches avgCnt.
                for (int i = endIndex; i > avgCnt && index < 0; i--)
                {
                    List<double> temp = new List<double>();
                    for (int k = 0; k < avgCnt && i - k > 0; k++)
                    {
                        temp.Add(valueList[i - k]);
                    }
                    avg.Add(temp.Average());

                    // On a steady run the returned index is i + dataCnt - 1, the first position
                    // tested in that run.
                    if (avg.Count >= dataCnt)
                    {
                        List<double> temp1 = new List<double>();
                        int j;
                        for (j = 0; j < dataCnt; j++)
                        {
                            temp1.Add(avg[avg.Count - 1 - j]);
                        }
                        double aver = temp1.Average();
                        double last = temp1.Last();
                        double max = temp1.Max();
                        double min = temp1.Min();
                        if (Math.Max(max - aver, aver - min) < tolerance)
                        {
                            index = i + j - 1;
                        }
                        avg.RemoveAt(0);
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Index of the largest value in startIndex through endIndex - 1; ties keep the first one
        /// because the comparison is strict, and an empty range returns -1.
        /// </summary>
        protected static int FindMaxPoint(List<double> valueList, int startIndex, int endIndex)
        {
            int index = -1;
            double maxVal = double.MinValue;
            for (int i = startIndex; i < endIndex; i++)
            {
                if (maxVal < valueList[i])
                {
                    maxVal = valueList[i];
                    index = i;
                }
            }
            return index;
        }

        /// <summary>
        /// Index of the smallest value in startIndex through endIndex - 1; ties keep the first one,
        /// and an empty range returns -1.
        /// </summary>
        protected static int FindMinPoint(List<double> valueList, int startIndex, int endIndex)
        {
            int index = -1;
            double minVal = double.MaxValue;
            for (int i = startIndex; i < endIndex; i++)
            {
                if (minVal > valueList[i])
                {
                    minVal = valueList[i];
                    index = i;
                }
            }
            return index;
        }
        #endregion

    }

#pragma warning restore IDE1006 // 命名样式

}

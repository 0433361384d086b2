/*
 * Static helpers that hand sample lists to native power-quality routines in PQAnalyzerProxy and
 * report success as a bool wherever the native call returns 0. The zero-list, frequency and
 * harmonic methods build the same DATA_ATTR_C, whose sample rate is 1/interval rounded: an
 * interval of 0.0001 s gives 10000. No state is shared between calls, so they can be made in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.LibPQAnalyzerProxy;


namespace MelviRix.Test.Script
{
    public class PQAnalyzer
    {
        public static void CalcZeroList(List<double> dataList, double interval, out List<long> zeroList, int maxBaseFreq = 70, int devLimitBaseFreq = 10, double calFreqWidth = 0.1)
        {
            zeroList = new List<long>();

            // With 100 samples or fewer, the native routine is not called and zeroList stays
            // empty.
            if (dataList.Count > 100)
            {
                DATA_ATTR_C attr = new DATA_ATTR_C
                {
                    samp_rate = (uint)Math.Round(1.0 / interval),
                    fd_frq_max = (uint)maxBaseFreq,
                    fd_dev_lmt = devLimitBaseFreq,
                    harmonic_cal_width = calFreqWidth,
                };
                // The native call is told the buffer holds 10000 entries and writes the number of
                // positions found into index. Only that many leading entries are copied out.
                long[] buffer = new long[10000];
                int index = 0;
                PQAnalyzerProxy.CalcCyclePos(ref attr, dataList.ToArray(), (uint)dataList.Count, buffer, 10000, ref index);
                for (int i = 0; i < index; i++)
                {
                    zeroList.Add(buffer[i]);
                }
            }
        }

        public static bool CalcFrequency(List<double> dataList, double interval, out double frequency, int maxBaseFreq = 70, int devLimitBaseFreq = 10, double calFreqWidth = 0.1)
        {
            DATA_ATTR_C attr = new DATA_ATTR_C
            {
                samp_rate = (uint)Math.Round(1.0 / interval),
                fd_frq_max = (uint)maxBaseFreq,
                fd_dev_lmt = devLimitBaseFreq,
                harmonic_cal_width = calFreqWidth,
            };
            frequency = 0;
            // The native routine also reports a maximum cycle period, which this method discards.
            double maxCyclePeriod = 0;
            // The result is true only for a native status of 0. Callers should check it before
            // using frequency.
            return PQAnalyzerProxy.CalcFundHarmonicFreq(ref attr, dataList.ToArray(), (uint)dataList.Count, ref frequency, ref maxCyclePeriod)==0;
        }


        public static bool CalcPower(List<double> UList,List<double> IList, 
            out double apparentPow, out double activePow, out double reactivePow, out double urms, out double irms)
        {
            bool r = false;
            apparentPow = 0;
            activePow = 0;
            reactivePow = 0;
            urms = 0;
            irms = 0;
            // The native call also writes minimum and maximum voltage and current and their times.
            // These start as NaN and are discarded.
            double UminV = double.NaN, UmaxV=double.NaN;
            double UminV_Time = double.NaN, UmaxV_Time = double.NaN;
            double IminA = double.NaN, ImaxA = double.NaN;
            double IminA_Time = double.NaN, ImaxA_Time = double.NaN;

            // The native call runs only when both lists have the same non-zero length. Otherwise r
            // stays false and every output keeps its zero value.
            if (
           UList.Count == IList.Count &&
            UList.Count > 0)
            {
                r = PQAnalyzerProxy.cal_power(UList.ToArray(), IList.ToArray(), (uint)UList.Count, 0,null,0, ref activePow,ref apparentPow, ref urms, ref irms, 
                    ref UminV, ref UmaxV, ref UminV_Time, ref UmaxV_Time, ref IminA, ref ImaxA, ref IminA_Time, ref ImaxA_Time) ==0;
            }

            if (r)
            {
                // Reactive power is taken as sqrt(S² − P²). For example, S = 100 and P = 80 give Q
                // = 60. If rounding makes P exceed S, Q is taken as 0. The sign of Q
                // is never recovered, so the result is always zero or positive.
                reactivePow =Math.Sqrt(Math.Max(0.0, apparentPow*apparentPow - activePow*activePow ));
            }

            return r;
        }


        public static bool CalcHarmonic(List<double> dataList, double interval, int reqestOrder, out List<double> harmonicList, double freq, int maxBaseFreq = 70, int devLimitBaseFreq = 10, double calFreqWidth = 0.1)
        {
            DATA_ATTR_C attr = new DATA_ATTR_C
            {
                samp_rate = (uint)Math.Round(1.0 / interval),
                fd_frq_max = (uint)maxBaseFreq,
                fd_dev_lmt = devLimitBaseFreq,
                harmonic_cal_width = calFreqWidth,
            };

            // Each output array holds reqestOrder entries, matching the order count passed to the
            // native call. Of these arrays, only the amplitudes are returned.
            double[] amplitudeHarmList = new double[reqestOrder];
            double[] angleHarmList = new double[reqestOrder];
            double[] aperatureList = new double[reqestOrder];
            double[] harmonicVoltagePercent = new double[reqestOrder];
            double[] contributionRateList = new double[reqestOrder];
            // The native routine gets a result buffer the same length as the input. Its contents
            // are not returned.
            double[] calcdataResult = new double[dataList.Count];

            bool r = PQAnalyzerProxy.CalcHarmonic(ref attr, dataList.ToArray(), (uint)dataList.Count, calcdataResult, amplitudeHarmList, angleHarmList, aperatureList, harmonicVoltagePercent,contributionRateList, (ushort)reqestOrder, freq) == 0;
            if (r)
            {
                harmonicList = amplitudeHarmList.ToList();
                return r;
            }
            else
            {
                // On failure the caller gets an empty list rather than null, so it can be
                // enumerated without a check.
                harmonicList = new List<double>();
                return r;
            }

        }

        public static int TestIir(double[] pData, int nDataSize, int nSampleRate, ushort band, uint cutOff1, uint cutOff2, double[] pOutData)
        {
            // The filter state arrays are fresh, zero-filled 12-element arrays on every call, so
            // each call starts from the same initial state. The depth field is not passed to the
            // native filter.
            FilterConnectInfo _filterInfo = new FilterConnectInfo
            {
                depth = 0,
                w = new double[][] { new double[12], new double[12] },
                x = new double[][] { new double[12], new double[12] }
            };
            // The native return value is passed through unchanged as an int, not turned into a
            // bool.
            return PQAnalyzerProxy.IirFilter(pData, nDataSize, nSampleRate, band, cutOff1, cutOff2, pOutData, _filterInfo.w[0], _filterInfo.w[1], _filterInfo.x[0], _filterInfo.x[1]);
        }

        public static bool CalcAmpAndAngle(double[] datas, double interval, double targetFrequency,out double amplitude,out double angle)
        {
            // Amplitude and angle start as NaN before the native call. The result is true only for
            // a native status of 0.
            amplitude = double.NaN;
            angle = double.NaN;
            return PQAnalyzerProxy.CalcAmpAndAngle(datas, (uint)datas.Length, interval,targetFrequency,ref amplitude,ref angle) ==0;
        }
    }
}

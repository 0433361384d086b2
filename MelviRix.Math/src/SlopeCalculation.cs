/*
 * Computes the slope of each series by fitting a least-squares line to its most recent samples.
 * Callers name a series by tag index or by tag number. Each overload builds a SlopeKey, and the
 * private CalcSlope keeps one SlopeCalculator per distinct key in a dictionary, creating it on
 * first use. Each SlopeCalculator holds a ring buffer of the last WindowSize values and counts
 * distinct sample times. It refits the line only every CalcInterval samples and returns the cached
 * result in between. Reset discards every calculator, so all history restarts from the next
 * sample.
 */
using MathNet.Numerics;
using System;
using System.Collections.Generic;

namespace MelviRix.Math
{
    /// <summary>
    /// 曲線の傾きを計算します。
    /// </summary>
    internal class SlopeCalculation
    {
        /// <summary>
        /// One calculator per key, so the same tag with a different window size or interval gets
        /// its own buffer and history.
        /// </summary>
        private Dictionary<SlopeKey, SlopeCalculator> calculatorDict = new Dictionary<SlopeKey, SlopeCalculator>();

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public SlopeCalculation()
        {
        }

        /// <summary>
        /// 曲線の傾きを計算します。
        /// </summary>
        /// <param name="tagIndex">タグインデックス</param>
        /// <param name="windowSize">傾きの計算に使用するデータの数</param>
        /// <param name="calcInterval">計算周期</param>
        /// <param name="value">データ</param>
        /// <param name="dataTime">データ時刻</param>
        /// <returns>計算された傾き</returns>
        public double CalcSlope(double tagIndex, double windowSize, double calcInterval, double value, DateTime dataTime)
        {
            // Window size and interval are truncated to int, so 2.9 becomes 2. The empty tag
            // number marks the key as index-based.
            var key = new SlopeKey((int)tagIndex, "", (int)windowSize, (int)calcInterval);
            return CalcSlope(key, value, dataTime);
        }
        /// <summary>
        /// 曲線の傾きを計算します。
        /// </summary>
        /// <param name="tagNo">データベースのタグNo (Channel.TagNo)</param>
        /// <param name="windowSize">傾きの計算に使用するデータの数</param>
        /// <param name="calcInterval">計算周期</param>
        /// <param name="value">データ</param>
        /// <param name="dataTime">データ時刻</param>
        /// <returns>計算された傾き</returns>
        public double CalcSlope(string tagNo, double windowSize, double calcInterval, double value, DateTime dataTime)
        {
            // Index -1 plus the given tag number marks the key as number-based, which keeps it
            // apart from index-based keys of real tags.
            var key = new SlopeKey(-1, tagNo, (int)windowSize, (int)calcInterval);
            return CalcSlope(key, value, dataTime);
        }
        /// <summary>
        /// データの傾き計算を削除します。
        /// </summary>
        public void Reset()
        {
            calculatorDict.Clear();
        }

        /// <summary>
        /// When window size or interval is zero or negative, no calculator is created and NaN is
        /// returned on every call, so such calls keep no state. Otherwise the calculator for the
        /// key is created on the first call and reused on later calls.
        /// </summary>
        private double CalcSlope(SlopeKey key, double value, DateTime dataTime)
        {
            var slope = double.NaN;
            if (!calculatorDict.ContainsKey(key) && key.WindowSize > 0 && key.CalcInterval > 0)
            {
                if (!calculatorDict.ContainsKey(key))
                {
                    var item = new SlopeCalculator(key.WindowSize, key.CalcInterval);
                    calculatorDict.Add(key, item);
                }
            }

            if (calculatorDict.ContainsKey(key))
                slope = calculatorDict[key].Calc(value, dataTime);

            return slope;
        }

        /// <summary>
        /// 傾き計算に使用するパラメータのクラスです。
        /// </summary>
        private class SlopeKey : IEquatable<SlopeKey>
        {
            private int tagIndex;
            private string tagNo;
            /// <summary>
            /// 傾きの計算に使用するデータの数
            /// </summary>
            public int WindowSize { get; private set; }
            /// <summary>
            /// 計算周期
            /// </summary>
            public int CalcInterval { get; private set; }
            /// <summary>
            /// コンストラクタです。
            /// </summary>
            /// <param name="tagIndex">タグインデックス (tagNo が空文字("")の場合は、tagIndex で計算対象のタグを検索する)</param>
            /// <param name="tagNo">データベースのタグNo (Channel.TagNo)</param>
            /// <param name="windowSize">傾きの計算に使用するデータの数</param>
            /// <param name="calcInterval">計算周期</param>
            public SlopeKey(int tagIndex, string tagNo, int windowSize, int calcInterval)
            {
                this.tagIndex = tagIndex;
                this.tagNo = tagNo;
                this.WindowSize = windowSize;
                this.CalcInterval = calcInterval;
            }
            /// <summary>
            /// 内容を比較します。
            /// </summary>
            /// <param name="other">比較対象</param>
            /// <returns>true:一致する, false:一致しない</returns>
            public bool Equals(SlopeKey other)
            {
                // Two keys match only when index, tag number, window size and interval all match.
                // The dictionary relies on this together with GetHashCode.
                var result = false;
                if (this != null && other != null)
                {
                    result = (this.tagIndex == other.tagIndex) &&
                             (this.tagNo.CompareTo(other.tagNo) == 0) &&
                             (this.WindowSize == other.WindowSize) &&
                             (this.CalcInterval == other.CalcInterval);
                }
                else if (this == null && other == null)
                {
                    result = true;
                }
                return result;
            }
            /// <summary>
            /// 内容を比較します。
            /// </summary>
            /// <param name="obj">比較対象</param>
            /// <returns>true:一致する, false:一致しない</returns>
            public override bool Equals(object obj)
            {
                if (obj == null || !(this.GetType().Equals(obj.GetType())))
                    return false;

                return this.Equals((SlopeKey)obj);
            }
            /// <summary>
            /// ハッシュコードを生成します。
            /// </summary>
            /// <returns>ハッシュコード</returns>
            public override int GetHashCode()
            {
                // XORs the same four fields that Equals compares, so equal keys always get the
                // same hash.
                var hashCode = tagIndex.GetHashCode();
                hashCode = tagNo.GetHashCode() ^ hashCode;
                hashCode = WindowSize.GetHashCode() ^ hashCode;
                hashCode = CalcInterval.GetHashCode() ^ hashCode;
                return hashCode;
            }
        }

        /// <summary>
        /// 曲線の傾きを算出するクラスです。
        /// </summary>
        private class SlopeCalculator
        {
            private readonly int WindowSize;
            private readonly int CalcInterval;
            /// <summary>
            /// Ring buffer of the last WindowSize values. Once the buffer is full, nextDataIndex
            /// points both at the next write position and at the oldest stored value.
            /// </summary>
            private double[] dataBuffer;
            /// <summary>
            /// Zero-based count of accepted samples. It is -1 until the first sample arrives.
            /// </summary>
            private long dataNo;
            /// <summary>
            /// Spacing between samples, taken only from the first two sample times and used for
            /// every later fit.
            /// </summary>
            private TimeSpan timeInterval;
            private int nextDataIndex;
            /// <summary>
            /// Last computed slope, returned unchanged between refits. It is NaN until the first
            /// fit.
            /// </summary>
            private double preResult;
            private DateTime preProcessDataTime;
            /// <summary>
            /// コンストラクタです。
            /// </summary>
            /// <param name="windowSize">傾きの計算に使用するデータの数</param>
            /// <param name="calcInterval">計算周期</param>
            public SlopeCalculator(int windowSize, int calcInterval)
            {
                dataBuffer = new double[windowSize];
                WindowSize = windowSize;
                CalcInterval = calcInterval;
                dataNo = -1;
                nextDataIndex = 0;
                preResult = double.NaN;
                preProcessDataTime = DateTime.MinValue;
            }
            /// <summary>
            /// 傾きを計算し、結果を返却します。
            /// </summary>
            /// <param name="value">計算に使用するデータ</param>
            /// <param name="dataTime">dataに対応するデータの時刻</param>
            /// <returns>傾き</returns>
            public double Calc(double value, DateTime dataTime)
            {
                // A call with the same time as the previous accepted sample is ignored and returns
                // the cached result, so repeated reads of one time step do not enter the buffer
                // twice.
                if (dataTime != preProcessDataTime)
                {
                    dataBuffer[nextDataIndex] = value;
                    nextDataIndex++;
                    if (nextDataIndex >= WindowSize)
                        nextDataIndex = 0;

                    dataNo++;
                    if (dataNo == 1)
                    {
                        // At the second sample, preProcessDataTime still holds the first sample's
                        // time, so this difference is the sample spacing.
                        timeInterval = dataTime - preProcessDataTime;
                    }

                    // Refits when the sample count (dataNo + 1) is a multiple of CalcInterval, and
                    // never at the first sample. Example: CalcInterval 3 fits at samples 3, 6 and
                    // 9. CalcInterval 1 fits at every sample from the second on.
                    if (((dataNo + 1) % CalcInterval) == 0 && dataNo >= 1)
                    {
                        preResult = CalcSlope(dataBuffer, GetDataStartIndex(), GetDataCount(), timeInterval.TotalSeconds);
                    }
                    preProcessDataTime = dataTime;
                }
                return preResult;
            }
            /// <summary>
            /// バッファのデータが満たされているかを判定します。
            /// </summary>
            /// <returns>true:満たされている, false:満たされていない</returns>
            private bool IsBufferFull()
            {
                return (dataNo + 1) >= WindowSize;
            }
            /// <summary>
            /// バッファ内のデータ数を返却します。
            /// </summary>
            /// <returns>バッファ内のデータ数</returns>
            private int GetDataCount()
            {
                if (IsBufferFull())
                {
                    return WindowSize;
                }
                else
                {
                    return (int)(dataNo + 1);
                }
            }
            /// <summary>
            /// バッファ内のデータの開始位置を返却します。
            /// </summary>
            /// <returns>バッファ内のデータの開始位置</returns>
            private int GetDataStartIndex()
            {
                if (IsBufferFull())
                {
                    // Example: with WindowSize 5, after 7 samples nextDataIndex is 7 mod 5 = 2,
                    // and that slot holds the oldest of the five stored values.
                    return nextDataIndex;
                }
                else
                {
                    return 0;
                }
            }
            /// <summary>
            /// 傾きを計算します。
            /// </summary>
            /// <param name="values">データバッファ</param>
            /// <param name="startIndex">要求データの開始位置</param>
            /// <param name="dataCount">要求データ件数</param>
            /// <param name="intervalSec">要求データの周期</param>
            /// <returns>傾き</returns>
            private double CalcSlope(double[] values, int startIndex, int dataCount, double intervalSec)
            {
                var slope = double.NaN;
                var xValue = new List<double>();
                var yValue = new List<double>();
                for (var dataNoInBuff = 0; dataNoInBuff < dataCount; dataNoInBuff++)
                {
                    // Reads from oldest to newest, wrapping around the ring. x is the position in
                    // the window, so a skipped NaN or infinite value leaves a gap instead of
                    // shifting the later points.
                    var value = values[(startIndex + dataNoInBuff) % values.Length];
                    if (!double.IsNaN(value) && !double.IsInfinity(value))
                    {
                        xValue.Add(dataNoInBuff);
                        yValue.Add(value);
                    }
                }
                // A line needs at least two finite points. With fewer, the result stays NaN.
                if (1 < xValue.Count)
                {
                    var xx = xValue.ToArray();
                    var yy = yValue.ToArray();
                    // Fit.Line returns intercept and slope, and this slope is per sample. Dividing
                    // by the sample spacing turns it into a rate per second. Example: values 1, 3,
                    // 5 taken two seconds apart give 2 per sample, which is 1 per second.
                    var param = Fit.Line(xx, yy);
                    slope = param.Item2 / intervalSec;
                }
                return slope;
            }
        }
    }
}

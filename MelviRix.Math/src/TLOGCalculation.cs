/*
 * Keeps running MAX, MIN, SUM, peak-to-peak and average figures for math tags. Each math tag's
 * figures come from one source tag over a time window. A registration maps a math tag index to a
 * TLOGValue that holds its source tag index and window length. Calculate feeds a source sample to
 * every registration watching that tag, and the getters read the current totals by math tag index.
 * GetNeedCalculateTagIndexs tells the caller which source tags must be fed.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Math
{
    /// <summary>
    /// TLOG 計算クラスです。
    /// </summary>
    public class TLOGCalculation
    {
        /// <summary>
        /// Keyed by math tag index. Several entries may share one source tag.
        /// </summary>
        private Dictionary<int, TLOGValue> calcDict;
        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public TLOGCalculation()
        {
            calcDict = new Dictionary<int, TLOGValue>();
        }
        /// <summary>
        /// TLOG 計算の登録を行います。
        /// </summary>
        /// <param name="mathTagIndex">演算タグインデックス</param>
        /// <param name="tagIndex">タグインデックス</param>
        /// <param name="timeout">集計期間</param>
        public void RegisteTLOG(int mathTagIndex, int tagIndex, int timeout)
        {
            // A second registration for the same math tag index is ignored, so its source tag and
            // window stay as first registered until ClearTLOG.
            if (!calcDict.ContainsKey(mathTagIndex))
            {
                var tlogValue = new TLOGValue(tagIndex, mathTagIndex, timeout);
                calcDict.Add(mathTagIndex, tlogValue);
            }
        }
        /// <summary>
        /// TLOG 計算の登録をすべて削除します。
        /// </summary>
        public void ClearTLOG()
        {
            calcDict.Clear();
        }
        /// <summary>
        /// TLOG 計算をすべてリセットします。
        /// </summary>
        public void ResetTLOG()
        {
            // Only the totals are reset; the registrations stay, unlike with ClearTLOG.
            foreach (var key in calcDict.Keys)
            {
                calcDict[key].Reset();
            }
        }
        /// <summary>
        /// データを入力します。
        /// </summary>
        /// <param name="tagIndex">タグインデックス</param>
        /// <param name="value">タグインデックスのバリュー</param>
        /// <param name="time">データ時刻</param>
        public void Calculate(int tagIndex, double value, DateTime time)
        {
            // Scans every registration, because one sample may feed several math tags.
            foreach (var key in calcDict.Keys)
            {
                if (calcDict[key].TagIndex == tagIndex)
                {
                    calcDict[key].Calculate(value, time);
                }
            }
        }
        /// <summary>
        /// 計算を必要とするタグインデックスを返却します。
        /// </summary>
        /// <returns>タグインデックス</returns>
        public HashSet<int> GetNeedCalculateTagIndexs()
        {
            // A set, so a source tag watched by several math tags appears once.
            var result = new HashSet<int>();
            foreach (var item in calcDict.Values)
            {
                result.Add(item.TagIndex);
            }

            return result;
        }
        /// <summary>
        /// 演算タグインデックスで指定した計算結果の MAX を返却します。
        /// </summary>
        /// <param name="mathTagIndex">演算タグインデックス</param>
        /// <returns>演算タグインデックスで指定した計算結果の MAX</returns>
        public double GetMax(int mathTagIndex)
        {
            // Each getter returns NaN for an unregistered math tag index. It also returns NaN
            // before any non-NaN sample arrives, because the totals start as NaN.
            var result = double.NaN;
            if (calcDict.ContainsKey(mathTagIndex))
            {
                result = calcDict[mathTagIndex].Max;
            }
            return result;
        }
        /// <summary>
        /// 演算タグインデックスで指定した計算結果の MIN を返却します。
        /// </summary>
        /// <param name="mathTagIndex">演算タグインデックス</param>
        /// <returns>演算タグインデックスで指定した計算結果の MIN</returns>
        public double GetMin(int mathTagIndex)
        {
            var result = double.NaN;
            if (calcDict.ContainsKey(mathTagIndex))
            {
                result = calcDict[mathTagIndex].Min;
            }
            return result;
        }
        /// <summary>
        /// 演算タグインデックスで指定した計算結果の SUM を返却します。
        /// </summary>
        /// <param name="mathTagIndex">演算タグインデックス</param>
        /// <returns>演算タグインデックスで指定した計算結果の SUM</returns>
        public double GetSum(int mathTagIndex)
        {
            var result = double.NaN;
            if (calcDict.ContainsKey(mathTagIndex))
            {
                result = calcDict[mathTagIndex].Sum;
            }
            return result;
        }
        /// <summary>
        /// 演算タグインデックスで指定した計算結果の P-P を返却します。
        /// </summary>
        /// <param name="mathTagIndex">演算タグインデックス</param>
        /// <returns>演算タグインデックスで指定した計算結果の P-P</returns>
        public double GetPP(int mathTagIndex)
        {
            var result = double.NaN;
            if (calcDict.ContainsKey(mathTagIndex))
            {
                // Example: samples 2, 4, 9 give MAX 9, MIN 2 and P-P 7. The result is NaN while
                // either one is still NaN.
                result = calcDict[mathTagIndex].Max - calcDict[mathTagIndex].Min;
            }
            return result;
        }
        /// <summary>
        /// 演算タグインデックスで指定した計算結果の AVE を返却します。
        /// </summary>
        /// <param name="mathTagIndex">演算タグインデックス</param>
        /// <returns>演算タグインデックスで指定した計算結果の AVE</returns>
        public double GetAve(int mathTagIndex)
        {
            var result = double.NaN;
            // Checking DataNum makes an empty window return NaN instead of dividing by zero.
            // Example: samples 2, 4, 9 give 15 / 3 = 5.
            if (calcDict.ContainsKey(mathTagIndex) && 0 < calcDict[mathTagIndex].DataNum)
            {
                result = calcDict[mathTagIndex].Sum / calcDict[mathTagIndex].DataNum;
            }
            return result;
        }
    }
}

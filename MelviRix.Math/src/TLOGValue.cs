/*
 * Accumulates MAX, MIN, SUM and the count of one tag's non-NaN samples. The totals restart once
 * Timeout seconds have passed since the window's first sample. Reset leaves the totals NaN with
 * count zero. Calculate checks the window first and then folds in the sample.
 */
using System;

namespace MelviRix.Math
{
    /// <summary>
    /// TLOG 計算結果のクラスです。
    /// </summary>
    public class TLOGValue
    {
        /// <summary>
        /// Start of the current window. It is MinValue after Reset, so with a positive Timeout the
        /// first sample opens a new window at its own time.
        /// </summary>
        private DateTime startCalcTime;
        /// <summary>
        /// タグインデックスを取得します。
        /// </summary>
        public int TagIndex { get; private set; }
        /// <summary>
        /// 演算タグインデックスを取得します。
        /// </summary>
        public int MathTagIndex { get; private set; }
        /// <summary>
        /// タイムアウト時間を取得します。
        /// </summary>
        public int Timeout { get; private set; }
        /// <summary>
        /// データ個数を取得します。
        /// </summary>
        public int DataNum { get; private set; }
        /// <summary>
        /// MAX を取得します。
        /// </summary>
        public double Max { get; private set; }
        /// <summary>
        /// MIN を取得します。
        /// </summary>
        public double Min { get; private set; }
        /// <summary>
        /// SUM を取得します。
        /// </summary>
        public double Sum { get; private set; }
        /// <summary>
        /// コンストラクタです。
        /// </summary>
        /// <param name="tagIndex">タグインデックス</param>
        /// <param name="mathTagIndex">演算タグインデックス</param>
        /// <param name="timeout">タイムアウト時間</param>
        public TLOGValue(int tagIndex, int mathTagIndex, int timeout)
        {
            this.TagIndex = tagIndex;
            this.MathTagIndex = mathTagIndex;
            this.Timeout = timeout;
            this.Reset();
        }
        /// <summary>
        /// データを入力し、計算を行います。
        /// </summary>
        /// <param name="value">データ</param>
        /// <param name="time">データ時刻</param>
        public void Calculate(double value, DateTime time)
        {
            // The window check runs before NaN values are filtered out, so a NaN sample can still
            // end a window. Example: with Timeout 3600 and a window opened at 10:00:00, a sample
            // at 11:00:00 is 3600 s later, so the totals restart with that sample as the first.
            if (IsTimeout(time))
            {
                Reset();
                startCalcTime = time;
            }

            if (!double.IsNaN(value))
            {
                // Any comparison with NaN is false, so the NaN start value has to be replaced
                // explicitly.
                if (double.IsNaN(Max) || (Max < value))
                    Max = value;

                if (double.IsNaN(Min) || (Min > value))
                    Min = value;

                // Sum starts as NaN, and NaN plus a value stays NaN, so the first value sets Sum
                // directly.
                if (0 < DataNum)
                {
                    DataNum = DataNum + 1;
                    Sum = Sum + value;
                }
                else
                {
                    DataNum = 1;
                    Sum = value;
                }
            }
        }
        /// <summary>
        /// 計算結果をリセットします。
        /// </summary>
        public void Reset()
        {
            DataNum = 0;
            Max = double.NaN;
            Min = double.NaN;
            Sum = double.NaN;
            startCalcTime = DateTime.MinValue;
        }
        /// <summary>
        /// タイムアウトしたかを判定します。
        /// </summary>
        /// <param name="time">時間</param>
        /// <returns>true:タイムアウトした, false:タイムアウトしていない</returns>
        private bool IsTimeout(DateTime time)
        {
            // With a Timeout of zero or less, the window never ends and the totals grow until
            // Reset.
            if (0 < Timeout)
            {
                return (time - this.startCalcTime).TotalSeconds >= Timeout;
            }
            else
            {
                return false;
            }
        }
    }
}

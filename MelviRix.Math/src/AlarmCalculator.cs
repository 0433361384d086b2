using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Math
{
    /// <summary>
    /// 演算タグの警報を計算するクラスです。
    /// Each registered tag has up to four alarm levels; level n sets bit n of the status word's low
    /// byte while its alarm is on. Types are the TagConfig codes: High (H), Low (L), RateHigh (R),
    /// RateLow (r), DelayHigh (T), DelayLow (t).
    /// </summary>
    public class AlarmCalculator
    {
        private Dictionary<int, AlarmLevel[]> alarmDict;

        public AlarmCalculator()
        {
            alarmDict = new Dictionary<int, AlarmLevel[]>();
        }

        /// <summary>
        /// 警報の登録を行います。A second registration of the same tag replaces the first.
        /// </summary>
        /// <param name="tagIndex">タグインデックス</param>
        /// <param name="types">警報種類 (AlarmType の値、0 = なし)</param>
        /// <param name="values">警報値</param>
        /// <param name="hysteresis">ヒステリシス (H/L/T/t)</param>
        /// <param name="delays">遅延[s] (T/t: 継続時間, R/r: 変化率の比較期間)</param>
        public void RegisteAlarm(int tagIndex, short[] types, double[] values, double[] hysteresis, int[] delays)
        {
            var levels = new AlarmLevel[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                levels[i] = new AlarmLevel((AlarmType)types[i],
                    i < values.Length ? values[i] : 0,
                    i < hysteresis.Length ? hysteresis[i] : 0,
                    i < delays.Length ? delays[i] : 0);
            }
            alarmDict[tagIndex] = levels;
        }

        /// <summary>
        /// 警報を計算し、警報ビットを付加した状態を返却します。
        /// An unregistered tag returns the status unchanged. A NaN or infinite value leaves every
        /// alarm as it was.
        /// </summary>
        public ushort Calculate(int tagIndex, double value, ushort status, DateTime time)
        {
            AlarmLevel[] levels;
            if (!alarmDict.TryGetValue(tagIndex, out levels))
            {
                return status;
            }
            bool valid = !double.IsNaN(value) && !double.IsInfinity(value);
            int bits = 0;
            for (int i = 0; i < levels.Length && i < AlarmHelper.NUM_Alarm; i++)
            {
                if (valid)
                {
                    levels[i].Update(value, time);
                }
                if (levels[i].IsOn)
                {
                    bits |= 1 << i;
                }
            }
            return (ushort)(status | bits);
        }

        /// <summary>
        /// One alarm level with its on/off state and the history the delay and rate types need.
        /// </summary>
        private class AlarmLevel
        {
            private readonly AlarmType type;
            private readonly double value;
            private readonly double hysteresis;
            private readonly int delay;
            /// <summary>Start of the current run of samples beyond the limit (T/t).</summary>
            private DateTime? beyondSince;
            /// <summary>Samples of the last delay seconds (R/r).</summary>
            private readonly Queue<Tuple<DateTime, double>> history = new Queue<Tuple<DateTime, double>>();

            public AlarmLevel(AlarmType type, double value, double hysteresis, int delay)
            {
                this.type = type;
                this.value = value;
                this.hysteresis = System.Math.Abs(hysteresis);
                this.delay = delay;
            }

            public bool IsOn { get; private set; }

            public void Update(double v, DateTime time)
            {
                switch (type)
                {
                    case AlarmType.High:
                        // On above the value, off again only below value - hysteresis.
                        IsOn = IsOn ? v >= value - hysteresis : v > value;
                        break;
                    case AlarmType.Low:
                        IsOn = IsOn ? v <= value + hysteresis : v < value;
                        break;
                    case AlarmType.DelayHigh:
                        UpdateDelay(v > value, v < value - hysteresis, time);
                        break;
                    case AlarmType.DelayLow:
                        UpdateDelay(v < value, v > value + hysteresis, time);
                        break;
                    case AlarmType.RateHigh:
                    case AlarmType.RateLow:
                        UpdateRate(v, time);
                        break;
                    default:
                        IsOn = false;
                        break;
                }
            }

            /// <summary>
            /// On once the value has stayed beyond the limit for the delay; off when it is back by
            /// the hysteresis.
            /// </summary>
            private void UpdateDelay(bool beyond, bool back, DateTime time)
            {
                if (IsOn)
                {
                    if (back)
                    {
                        IsOn = false;
                        beyondSince = null;
                    }
                    return;
                }
                if (!beyond)
                {
                    beyondSince = null;
                    return;
                }
                if (beyondSince == null)
                {
                    beyondSince = time;
                }
                IsOn = (time - beyondSince.Value).TotalSeconds >= delay;
            }

            /// <summary>
            /// Compares the change against the oldest sample within the last delay seconds: R is
            /// on while the rise reaches the value, r while the fall does.
            /// </summary>
            private void UpdateRate(double v, DateTime time)
            {
                while (history.Count > 0 && (time - history.Peek().Item1).TotalSeconds > delay)
                {
                    history.Dequeue();
                }
                double change = history.Count > 0 ? v - history.Peek().Item2 : 0;
                history.Enqueue(Tuple.Create(time, v));
                IsOn = (type == AlarmType.RateHigh) ? (history.Count > 1 && change >= value)
                    : (history.Count > 1 && -change >= value);
            }
        }
    }
}

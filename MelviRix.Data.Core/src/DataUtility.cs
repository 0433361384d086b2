/*
 * Static helpers that turn numbers and times into display strings, plus an axis-range calculator.
 * GetDateTimeStr picks the absolute or relative form from timeMode, and the relative path builds a
 * TimeSpan from sample number times interval before handing it to GetTimeSpanStr. GetTimeDiffStr
 * formats signed differences, switching units by magnitude. The format strings are public static
 * fields, so changing them affects every caller. CalcScaleMinMax picks a rounded scale range that
 * covers a given min and max.
 */
using System;

namespace MelviRix.Data.Core
{
    public class DataUtility
    {
        /// <summary>
        /// TimeModeが設定時刻の表示形式
        /// </summary>
        public static string DateTimeFormatString = "{0:yyyy/MM/dd HH:mm:ss.fff}";
        public static string DateFormatString = "yyyy/MM/dd";
        public static string TimeFormatString = "HH:mm:ss.fff";
        /// <summary>
        /// TimeModeが相対時刻の[設定]表示形式
        /// </summary>
        public static string RelativeTimeFormatString = "{1:00}:{2:00}:{3:00}.{4:000}";

        /// <summary>
        /// 表示間隔を文字列に変換（単位記号付き）
        /// </summary>
        public static string GetIntervalStr(double interval)
        {
            // Picks the largest unit in which the value is at least 1, and truncates instead of
            // rounding. For example, 0.0025 gives 2ms, 90 gives 1min and 7200 gives 2h. Negative
            // values fall into the first branch.
            string str = "";

            if (interval < 1e-6)
            {
                //s > ns
                str = ((int)(interval * 1000000000.0)).ToString() + "ns";
            }
            else if (interval < 0.001)
            {
                //s > μs
                str = ((int)(interval * 1000000.0)).ToString() + "μs";
            }
            else if (interval < 1.0)
            {
                //s > ms
                str = ((int)(interval * 1000.0)).ToString() + "ms";
            }
            else if (interval < 60.0)
            {
                str = ((int)interval).ToString() + "s";
            }
            else if (interval < 3600)
            {
                //s > min
                str = ((int)(interval / 60)).ToString() + "min";
            }
            else
            {
                //s > h
                str = ((int)(interval / 3600)).ToString() + "h";
            }
            return str;
        }

        public static string GetDateTimeStr(DateTime dt, long dataNo, double interval, int timeMode)
        {
            string dtStr = "";
            // Mode 0 prints the absolute timestamp. Any other mode prints the time elapsed since
            // sample 0.
            if (timeMode == 0)
            {
                dtStr = String.Format(DateTimeFormatString, dt);
            }
            else
            {
                TimeSpan ts;
                // Above 1 ms the interval in milliseconds is truncated to an integer before
                // multiplying. For example, 0.0105 s becomes 10 ms, and sample 100 shows
                // 00:00:01.000. Shorter intervals keep their fraction so sub-millisecond steps do
                // not collapse to zero.
                if (interval > 1.0 / 1000.0)
                {
                    ts = TimeSpan.FromMilliseconds((int)(interval * 1000) * (dataNo));
                }
                else
                {
                    ts = TimeSpan.FromMilliseconds((interval * 1000.0) * (dataNo));
                }
                dtStr = GetTimeSpanStr(ts);
            }

            return dtStr;
        }

        /// <summary>
        /// DateTimeModeの場合のDateTimeを文字列に変換
        /// </summary>
        public static string GetDateTimeStr(DateTime dt)
        {
            return String.Format(DateTimeFormatString, dt);
        }

        /// <summary>
        /// DateTimeModeの場合のDateTimeの日付を文字列に変換
        /// </summary>
        public static string GetDateStr(DateTime dt)
        {
            return dt.ToString(DateFormatString);
        }

        /// <summary>
        /// DateTimeModeの場合のDateTimeの時刻を文字列に変換
        /// </summary>
        public static string GetTimeStr(DateTime dt)
        {
            return dt.ToString(TimeFormatString);
        }

        public static string GetTimeSpanStr(TimeSpan ts)
        {
            string tsStr = "";
            // The day count is prefixed only when it is positive, for example "1 02:03:04.005". A
            // negative span has Days of zero or less and never gets the prefix.
            if (ts.Days > 0)
            {
                tsStr = String.Format("{0} " + RelativeTimeFormatString, ts.Days, ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
            }
            else
            {
                tsStr = String.Format(RelativeTimeFormatString, ts.Days, ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
            }
            return tsStr;
        }

        public static string GetTimeDiffStr(TimeSpan ts)
        {
            string tsStr = "";
            // Formats the magnitude and adds a leading minus at the end, so every branch below
            // works on a non-negative span.
            TimeSpan absTs = new TimeSpan(ts.Ticks);
            if (ts.TotalMilliseconds < 0)
            {
                absTs = ts.Negate();
            }
            if (absTs.Days > 0)
            {
                // Adds the fraction of a millisecond, rounded to 0 or 1, to the whole
                // milliseconds. For example, 1002.7 ms shows as 00:00:01.003. TimeSpan's
                // constructor carries a resulting 1000 ms into the next second.
                int roundedMs = (int)Math.Round(absTs.TotalMilliseconds - Math.Floor(absTs.TotalMilliseconds));
                TimeSpan rounded = new TimeSpan(absTs.Days, absTs.Hours, absTs.Minutes, absTs.Seconds, absTs.Milliseconds + roundedMs);
                tsStr = String.Format("{0} " + RelativeTimeFormatString, rounded.Days, rounded.Hours, rounded.Minutes, rounded.Seconds, rounded.Milliseconds);
            }
            else if (absTs.Hours > 0 || absTs.Minutes > 0 || absTs.Seconds > 0)
            {
                int roundedMs = (int)Math.Round(absTs.TotalMilliseconds - Math.Floor(absTs.TotalMilliseconds));
                TimeSpan rounded = new TimeSpan(absTs.Days, absTs.Hours, absTs.Minutes, absTs.Seconds, absTs.Milliseconds + roundedMs);
                tsStr = String.Format(RelativeTimeFormatString, rounded.Days, rounded.Hours, rounded.Minutes, rounded.Seconds, rounded.Milliseconds);
            }
            else if (absTs.Days == 0 && absTs.Hours == 0 && absTs.Minutes == 0 && absTs.Seconds == 0 && absTs.TotalMilliseconds < 1 && absTs.TotalMilliseconds >= 0)
            {
                if (absTs.TotalMilliseconds >= 0.001)
                {
                    tsStr = (Math.Round(absTs.TotalMilliseconds * 1000)).ToString() + "μs";
                }
                else
                {
                    tsStr = (Math.Round(absTs.TotalMilliseconds * 1000000)).ToString() + "ns";
                }
            }
            else
            {
                // This is reached for spans of at least 1 ms but under 1 s. They are shown in ms
                // to three decimals, for example 12.3456 ms gives 12.346ms, with the current
                // culture's decimal separator.
                tsStr = Math.Round(absTs.TotalMilliseconds, 3).ToString() + "ms";
            }
            if (ts.TotalMilliseconds < 0)
            {
                tsStr = "-" + tsStr;
            }
            return tsStr;
        }

        public static string GetDataNoStr(long dataNo, int width = 0)
        {
            // A width of 0 prints the plain number. Otherwise the number is zero-padded to at
            // least that many digits, for example 42 with width 5 gives 00042.
            if (width == 0)
            {
                return dataNo.ToString();
            }
            else
            {
                return dataNo.ToString(string.Format("D{0}", width));
            }
        }


        // 下端目盛値と目盛間隔計算
        public static void CalcScaleMinMax(double min, double max, out double scaleMin, out double scaleMax)
        {
            // Aims for a range of 10 divisions. The division step is width / 9, rounded up to 1, 2
            // or 5 times a power of ten.
            int division = 10;
            double center = (max + min) / 2;
            double scaleWidth = max - min;
            double division_value = 0;
            double zero = 0;
            double scaleCenter = 0;
            const double Round = 0.5;
            // Ranges narrower than 1e-30, including min greater than max, skip the step search and
            // use the fixed fallback in the else branch.
            if (scaleWidth >= 1e-30)
            {
                //目盛幅を求める
                int digit = 0;
                division_value = scaleWidth / (division - 1);
                // Normalizes the step into [1, 10) while counting the power of ten in digit. For
                // example, 4.11 stays as it is with digit 0, and 0.037 becomes 3.7 with digit -2.
                while (division_value < 1)
                {
                    division_value *= 10;
                    digit--;
                }
                while (division_value >= 10)
                {
                    division_value /= 10;
                    digit++;
                }
                if (division_value <= 1)
                {
                    division_value = 1 * Math.Pow(10, digit);
                }
                else if (division_value <= 2)
                {
                    division_value = 2 * Math.Pow(10, digit);
                }
                else if (division_value <= 5)
                {
                    division_value = 5 * Math.Pow(10, digit);
                }
                else
                {
                    division_value = 1 * Math.Pow(10, digit + 1);
                }
                //中心値計算
                if (center != 0)
                {
                    // The result is kept in zero only for the fallback below, where a nonzero
                    // center replaces it.
                    zero = Math.Abs(division_value * (division) / center);
                    scaleCenter = zero;
                    // Rounds the center to a whole multiple of the step. Adding -0.5 or +0.5
                    // before truncating toward zero rounds halves away from zero. Very large
                    // center-to-step ratios keep the raw center, so the int cast cannot overflow.
                    if (Math.Abs(center / division_value) < 100000)
                    {
                        if (center < 0)
                        {
                            scaleCenter = -Round;
                        }
                        else
                        {
                            scaleCenter = Round;
                        }
                        scaleCenter = (int)(center / division_value + scaleCenter) * division_value;
                    }
                    else
                    {
                        scaleCenter = center;
                    }
                }
                else
                {
                    scaleCenter = 0;
                }
                //中心値を考慮した目盛幅計算
                if (max - scaleCenter > scaleCenter - min)
                {
                    scaleWidth = max - scaleCenter;
                }
                else
                {
                    scaleWidth = scaleCenter - min;
                }
                // The range is center ± 5 steps. Example: min 0, max 37 gives center 18.5 and step
                // 37/9 ≈ 4.1, which rounds up to 5. The center becomes (int)(3.7 + 0.5) * 5 = 20,
                // and the range is -5 to 45.
                digit = division / 2;
                division_value *= digit;
                scaleMax = scaleCenter + division_value;
                scaleMin = scaleCenter - division_value;
                // If the rounded center shifted the window off the data, the half-range is doubled
                // and the center recomputed. If the data is still not covered, the half-range is
                // doubled once more around that center.
                if (scaleMax < max || scaleMin > min)
                {
                    scaleCenter = zero * 2;
                    division_value *= 2;
                    if (center != 0)
                    {
                        if (Math.Abs(center / division_value * 4) < 100000)
                        {
                            if (center < 0)
                            {
                                scaleCenter = -Round;
                            }
                            else
                            {
                                scaleCenter = Round;
                            }
                            scaleCenter = (int)(center / division_value * 4 + scaleCenter) * division_value;
                        }
                        else
                        {
                            scaleCenter = center;
                        }
                    }
                    else
                    {
                        scaleCenter = 0;
                    }
                    scaleMax = scaleCenter + division_value;
                    scaleMin = scaleCenter - division_value;
                    if (scaleMax < max || scaleMin > min)
                    {
                        division_value *= 2;
                        scaleMax = scaleCenter + division_value;
                        scaleMin = scaleCenter - division_value;
                    }
                }
            }
            else
            {
                // With a zero center the range is fixed at -5 to 5. Integer division makes 10 / 2
                // exactly 5.
                if (center == 0)
                {
                    scaleMax = (division) / 2;
                    scaleMin = -(division) / 2;
                }
                else
                {
                    scaleCenter = center;
                    // The step is about 1/10000 of the center's magnitude. For example, center
                    // 1234 gives (int)3.09 - 4 = -1, so the step is 0.1 and the range is 1233.5 to
                    // 1234.5. The step is clamped between 1e-30 and 1e+30.
                    int digit = (int)Math.Log10(Math.Abs(center)) - 4;
                    if (digit > 30)
                    {
                        division_value = 1e+30;
                    }
                    else if (digit < -30)
                    {
                        division_value = 1e-30;
                    }
                    else
                    {
                        division_value = 1 * Math.Pow(10, digit);
                    }
                    scaleMax = scaleCenter + division_value * (division) / 2.0;
                    scaleMin = scaleCenter - division_value * (division) / 2.0;
                }
            }
        }
    }
}

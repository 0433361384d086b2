/*
 * Writes and reads the text parameters of marks, with one prefix per kind. Each Make method joins
 * a fixed list of fields with '|' after its prefix. The matching TryParse splits the text into
 * exactly that many parts with Fields, so the last field, usually the free text, keeps any '|' it
 * holds. A parse returns false on a missing prefix, too few fields or a bad number; doubles go
 * through Num and TryNum in invariant culture, and a flag reads true only for "1". The class also
 * works out a default vertical mark range and names and places mark image files.
 */
using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// Builds and reads the structured parameter of a mark: "#MARK|showTime|lock|text" (0/1 flags).
    /// A mark whose parameter is not in this form is plain text, unlocked.
    /// </summary>
    public static class DataMarkHelper
    {
        private const string MarkPrefix = "#MARK|";

        public static string MakeMarkParam(string text, bool showTime, bool lockMark)
        {
            return MarkPrefix + (showTime ? "1" : "0") + "|" + (lockMark ? "1" : "0") + "|" + text;
        }

        public static bool TryParseMarkParam(string param, out string text, out bool showTime, out bool lockMark)
        {
            text = param;
            showTime = false;
            lockMark = false;
            if (param == null || !param.StartsWith(MarkPrefix, StringComparison.Ordinal))
                return false;
            // The split stops at three parts so the text keeps its own '|': "#MARK|1|0|a|b" gives
            // showTime true, lock false and text "a|b".
            string[] parts = param.Substring(MarkPrefix.Length).Split(new[] { '|' }, 3);
            // Fewer than two '|' after the prefix doesn't count as a mark parameter, and text
            // stays the whole string.
            if (parts.Length != 3)
                return false;
            showTime = parts[0] == "1";
            lockMark = parts[1] == "1";
            text = parts[2];
            return true;
        }

        public static bool IsMarkLocked(this string param)
        {
            // Plain-text marks and malformed parameters count as unlocked.
            return TryParseMarkParam(param, out _, out _, out bool lockMark) && lockMark;
        }
            // Parameters of the trend marks (LibGraphTrend): "#KIND|field|...|text", numbers in
        // invariant culture, flags 0/1, the free text last so it may hold '|'.
        private const string CursorPrefix = "#CURSOR|";
        private const string VerticalPrefix = "#VERTICAL|";
        private const string ChannelPrefix = "#CHANNEL|";
        private const string ImagePrefix = "#IMAGE|";

        private static string Num(double v)
        {
            // The "R" format round-trips, so TryNum reads back exactly the double that was
            // written.
            return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string[] Fields(string param, string prefix, int count)
        {
            // Returns null for a missing prefix or too few fields. The split stops at count parts,
            // so the last part holds the rest: "#VERTICAL|2|1.5|3|0|x|y" with count 5 gives "2",
            // "1.5", "3", "0" and "x|y".
            if (param == null || !param.StartsWith(prefix, StringComparison.Ordinal))
                return null;
            string[] parts = param.Substring(prefix.Length).Split(new[] { '|' }, count);
            return parts.Length == count ? parts : null;
        }

        private static bool TryNum(string s, out double v)
        {
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        public static string MakeMarkCursorParam(long cursorB, string text, double offsetY, bool showDiffInfo, bool showDiffTime)
        {
            // Five fields: cursorB, offsetY, the diff-info flag, the diff-time flag, then the
            // text.
            return CursorPrefix + cursorB + "|" + Num(offsetY) + "|" + (showDiffInfo ? "1" : "0") + "|" + (showDiffTime ? "1" : "0") + "|" + text;
        }

        public static bool TryParseMarkCursorParam(string param, out long cursorB, out string text, out double offsetY, out bool showDiffInfo, out bool showDiffTime)
        {
            cursorB = -1;
            text = param;
            offsetY = 0;
            showDiffInfo = false;
            showDiffTime = false;
            string[] f = Fields(param, CursorPrefix, 5);
            // A number that fails to parse sets its output to 0, so cursorB keeps its -1 default
            // only when the prefix or the field count is wrong.
            if (f == null || !long.TryParse(f[0], out cursorB) || !TryNum(f[1], out offsetY))
                return false;
            showDiffInfo = f[2] == "1";
            showDiffTime = f[3] == "1";
            text = f[4];
            return true;
        }

        private const string NotePrefix = "#NOTE|";

        public static string MakeMarkNoteParam(int waveNo, int x, int y, string text, bool showChNo, bool showChName, bool showValue, bool showTime)
        {
            // Eight fields in all, matching the parse: waveNo, x, y, four display flags, then the
            // text.
            return NotePrefix + waveNo + "|" + x + "|" + y + "|" + (showChNo ? "1" : "0") + "|" + (showChName ? "1" : "0") + "|"
                + (showValue ? "1" : "0") + "|" + (showTime ? "1" : "0") + "|" + text;
        }

        public static bool TryParseMarkNoteParam(string param, out int waveNo, out int x, out int y, out string text, out bool showChNo, out bool showChName, out bool showValue, out bool showTime)
        {
            waveNo = -1;
            x = 0;
            y = 0;
            text = param;
            showChNo = showChName = showValue = showTime = false;
            string[] f = Fields(param, NotePrefix, 8);
            // As with the cursor, a failed number sets its own output to 0, and the numbers before
            // it keep their parsed values.
            if (f == null || !int.TryParse(f[0], out waveNo) || !int.TryParse(f[1], out x) || !int.TryParse(f[2], out y))
                return false;
            showChNo = f[3] == "1";
            showChName = f[4] == "1";
            showValue = f[5] == "1";
            showTime = f[6] == "1";
            text = f[7];
            return true;
        }

        /// <summary>A new vertical mark spans the middle half of the displayed Y range.</summary>
        public static void CalcMarkVerticalValueRange(double dispMin, double dispMax, out double yMin, out double yMax)
        {
            // A display range of 0 to 100 gives 25 to 75; a reversed range gives a reversed pair.
            double quarter = (dispMax - dispMin) / 4;
            yMin = dispMin + quarter;
            yMax = dispMax - quarter;
        }

        public static string MakeMarkVerticalParam(int waveNo, double yMin, double yMax, string text, bool showDiff)
        {
            return VerticalPrefix + waveNo + "|" + Num(yMin) + "|" + Num(yMax) + "|" + (showDiff ? "1" : "0") + "|" + text;
        }

        public static bool TryParseMarkVerticalParam(string param, out int waveNo, out double yMin, out double yMax, out string text, out bool showDiff)
        {
            waveNo = -1;
            yMin = 0;
            yMax = 0;
            text = param;
            showDiff = false;
            string[] f = Fields(param, VerticalPrefix, 5);
            if (f == null || !int.TryParse(f[0], out waveNo) || !TryNum(f[1], out yMin) || !TryNum(f[2], out yMax))
                return false;
            showDiff = f[3] == "1";
            text = f[4];
            return true;
        }

        public static string MakeMarkChannelParam(System.Collections.Generic.List<int> xPads, System.Collections.Generic.List<int> yPads, bool showChNo, bool showChName, bool showValue)
        {
            // There's no free text here. The pad lists come last, each joined with commas, so an
            // empty list writes an empty field.
            return ChannelPrefix + (showChNo ? "1" : "0") + "|" + (showChName ? "1" : "0") + "|" + (showValue ? "1" : "0") + "|"
                + string.Join(",", xPads) + "|" + string.Join(",", yPads);
        }

        /// <summary>The reference arguments are changed only when the parameter parses.</summary>
        public static bool TryParseMarkChannelParam(string param, ref System.Collections.Generic.List<int> xPads, ref System.Collections.Generic.List<int> yPads, ref bool showChNo, ref bool showChName, ref bool showValue)
        {
            // Five fields: the three flags, the x pads, then the y pads.
            string[] f = Fields(param, ChannelPrefix, 5);
            if (f == null)
                return false;
            // Pads are parsed into new lists, so the caller's lists stay untouched when any entry
            // fails. Empty entries are skipped, so "1,,2" gives 1 and 2, and an empty field gives
            // an empty list.
            System.Collections.Generic.List<int> xs = new System.Collections.Generic.List<int>();
            System.Collections.Generic.List<int> ys = new System.Collections.Generic.List<int>();
            foreach (string v in f[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n;
                if (!int.TryParse(v, out n))
                    return false;
                xs.Add(n);
            }
            foreach (string v in f[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n;
                if (!int.TryParse(v, out n))
                    return false;
                ys.Add(n);
            }
            showChNo = f[0] == "1";
            showChName = f[1] == "1";
            showValue = f[2] == "1";
            xPads = xs;
            yPads = ys;
            return true;
        }

        public static string MakeMarkImageParam(string text, int showBmpMode, int x, int y, int width, int height, bool lockRatio, bool lockMark = false)
        {
            // lockMark defaults to false, so callers that omit it write "0".
            return ImagePrefix + showBmpMode + "|" + x + "|" + y + "|" + width + "|" + height + "|" + (lockRatio ? "1" : "0") + "|" + (lockMark ? "1" : "0") + "|" + text;
        }

        public static bool TryParseMarkImageParam(string param, out string text, out int showBmpMode, out int x, out int y, out int width, out int height, out bool keepRatio, out bool lockMark)
        {
            text = param;
            showBmpMode = x = y = width = height = 0;
            // keepRatio stays true unless the parameter parses, so a failed parse reports the
            // ratio as kept.
            keepRatio = true;
            lockMark = false;
            string[] f = Fields(param, ImagePrefix, 8);
            if (f == null || !int.TryParse(f[0], out showBmpMode) || !int.TryParse(f[1], out x) || !int.TryParse(f[2], out y)
                || !int.TryParse(f[3], out width) || !int.TryParse(f[4], out height))
                return false;
            keepRatio = f[5] == "1";
            lockMark = f[6] == "1";
            text = f[7];
            return true;
        }

        private const string LVRTPrefix = "#LVRT|";

        /// <summary>
        /// "#LVRT|waveNo|ratedValue|" then the envelope's percentages and durations, fill flag and region colour (A,R,G,B).
        /// </summary>
        public static string MakeMarkLVRTParam(int waveNo, double ratedValue, MarkLVRTParam p)
        {
            ColorValue c = p.regionColor;
            // Twelve numbers follow waveNo in this order; with the flag and the colour the
            // parameter has fifteen fields, which the parse reads back by the same positions.
            return LVRTPrefix + waveNo + "|" + string.Join("|", Array.ConvertAll(new[] { ratedValue,
                p.ceilingPercentageBeforeDrop, p.floorPercentageBeforeDrop, p.ceilingPercentageWhenDropped, p.floorPercentageWhenDropped,
                p.ceilingPercentageAfterRecover, p.floorPercentageAfterRecover, p.beforeDropDurationMS, p.droppingDurationMS,
                p.droppedDurationMS, p.risingDurationMS, p.afterRecoverDurationMS }, Num))
                + "|" + (p.fillRegion ? "1" : "0") + "|" + c.A + "," + c.R + "," + c.G + "," + c.B;
        }

        public static bool TryParseMarkLVRTParam(string param, out int waveNo, out double ratedValue, out MarkLVRTParam p)
        {
            waveNo = -1;
            ratedValue = 0;
            p = null;
            string[] f = Fields(param, LVRTPrefix, 15);
            // v[0] is ratedValue, and v[1] to v[11] are the envelope values, in the order
            // MakeMarkLVRTParam writes them.
            double[] v = new double[12];
            if (f == null || !int.TryParse(f[0], out waveNo))
                return false;
            for (int i = 0; i < v.Length; i++)
                if (!TryNum(f[i + 1], out v[i]))
                    return false;
            // A colour part that doesn't parse becomes -1 and fails the check below, so a part
            // written as -1 is rejected too.
            int[] argb = Array.ConvertAll(f[14].Split(','), s => int.TryParse(s, out int n) ? n : -1);
            if (argb.Length != 4 || Array.IndexOf(argb, -1) >= 0)
                return false;
            // ratedValue and p are set only after every field has parsed; on failure, waveNo may
            // already hold a parsed number.
            ratedValue = v[0];
            p = new MarkLVRTParam
            {
                ceilingPercentageBeforeDrop = v[1], floorPercentageBeforeDrop = v[2],
                ceilingPercentageWhenDropped = v[3], floorPercentageWhenDropped = v[4],
                ceilingPercentageAfterRecover = v[5], floorPercentageAfterRecover = v[6],
                beforeDropDurationMS = v[7], droppingDurationMS = v[8], droppedDurationMS = v[9],
                risingDurationMS = v[10], afterRecoverDurationMS = v[11],
                fillRegion = f[13] == "1",
                regionColor = new ColorValue(argb[0], argb[1], argb[2], argb[3])
            };
            return true;
        }

        /// <summary>
        /// File name part that ties a mark image to its data: measurement start, monitor group,
        /// mark group and data number, e.g. "20240102_030405_G1_M2_100".
        /// </summary>
        public static string MakeMarkImageFileSuffixName(long dataNo, int monitorGroupNo, int markNo, IDataProvider provider)
        {
            // Without a provider, the time part is DateTime.MinValue, "00010101_000000".
            DateTime start = provider != null ? provider.OriginTime : DateTime.MinValue;
            return string.Format("{0:yyyyMMdd_HHmmss}_G{1}_M{2}_{3}", start, monitorGroupNo, markNo, dataNo);
        }

        /// <summary>
        /// Path of a mark image stored beside the trend data file: the file's folder (with its
        /// separator, '\\' or '/') followed by the image file name.
        /// </summary>
        public static string MakeMarkImageFilePath(string trendDataFilePath, string fileName)
        {
            int sep = (trendDataFilePath ?? "").LastIndexOfAny(new[] { '\\', '/' });
            // "C:\data\trend.dat" with "img.png" gives "C:\data\img.png"; a null path, or one
            // without a separator, gives the file name alone.
            return sep < 0 ? fileName : trendDataFilePath.Substring(0, sep + 1) + fileName;
        }
    }
}

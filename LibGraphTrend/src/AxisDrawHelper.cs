/*
 * Draws time labels under a trend axis. Each public Draw method supplies a formatter that turns an
 * axis value in seconds into text. DrawLabels steps through the grid values inside min..max,
 * places each one across the axis width and draws its text. Absolute formatters add the seconds to
 * originDate, rounded to 100 ns ticks; the relative one formats the seconds as a signed span.
 */
using System;
using System.Drawing;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Time labels of the trend axis. Axis values are seconds: since midnight of originDate
    /// (absolute time) or since the first sample (relative time). Each label is centred on its
    /// grid position, just below y.
    /// </summary>
    public static class AxisDrawHelper
    {
        public static void GetTimeSpan(double seconds, out TimeSpan ts)
        {
            // Rounds to the nearest tick rather than truncating; for example, 1.5 s gives
            // 15,000,000 ticks.
            ts = TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
        }

        public static void DrawMillTimes(object dc, int x, int y, int width, DateTime originDate, double min, double max, double grid, PColor color, int fontSize)
        {
            // Ticks / 10 is microseconds, and % 1000000 keeps those within the second. The six
            // digits get a point after the third, so 1,234,567 ticks into a second read 123.456.
            DrawLabels(dc, x, y, width, min, max, grid, color, fontSize,
                v => { DateTime t = originDate.AddTicks((long)Math.Round(v * TimeSpan.TicksPerSecond)); return (t.Ticks / 10 % 1000000).ToString("000000").Insert(3, "."); });
        }

        public static void DrawSecondMillTimes(object dc, int x, int y, int width, DateTime originDate, double min, double max, double grid, PColor color, int fontSize)
        {
            DrawLabels(dc, x, y, width, min, max, grid, color, fontSize, v => At(originDate, v).ToString("ss.fff"));
        }

        public static void DrawDetailTimes(object dc, int x, int y, int width, DateTime originDate, double min, double max, double grid, PColor color, int fontSize)
        {
            DrawLabels(dc, x, y, width, min, max, grid, color, fontSize, v => At(originDate, v).ToString("HH:mm:ss.ff"));
        }

        public static void DrawTimes(object dc, int x, int y, int width, DateTime originDate, double min, double max, double grid, PColor color, int fontSize)
        {
            DrawLabels(dc, x, y, width, min, max, grid, color, fontSize, v => At(originDate, v).ToString("HH:mm:ss"));
        }

        public static void DrawDateTimes(object dc, int x, int y, int width, DateTime originDate, double min, double max, double grid, PColor color, int fontSize)
        {
            // In custom formats, '/' becomes the current culture's date separator and ':' its time
            // separator.
            DrawLabels(dc, x, y, width, min, max, grid, color, fontSize, v => At(originDate, v).ToString("MM/dd HH:mm"));
        }

        public static void DrawDates(object dc, int x, int y, int width, DateTime originDate, double min, double max, double grid, PColor color, int fontSize)
        {
            DrawLabels(dc, x, y, width, min, max, grid, color, fontSize, v => At(originDate, v).ToString("yyyy/MM/dd"));
        }

        /// <summary>Relative times as days, hours, minutes, seconds and milliseconds.</summary>
        public static void DrawRelativeTimes(object dc, int x, int y, int width, double min, double max, double grid, PColor color, int fontSize)
        {
            DrawLabels(dc, x, y, width, min, max, grid, color, fontSize, v =>
            {
                TimeSpan ts;
                GetTimeSpan(v, out ts);
                // Every component of a negative TimeSpan is negative, so the sign is written once
                // and each part as its absolute value: -90.5 s gives -0 00:01:30.500.
                return string.Format("{0}{1} {2:00}:{3:00}:{4:00}.{5:000}", ts.Ticks < 0 ? "-" : "", Math.Abs(ts.Days),
                    Math.Abs(ts.Hours), Math.Abs(ts.Minutes), Math.Abs(ts.Seconds), Math.Abs(ts.Milliseconds));
            });
        }

        /// <summary>The date, left-aligned at x with its top at y, over a box of the background colour.</summary>
        public static void DrawDate(object dc, int x, int y, PColor color, PColor background, int fontSize, DateTime date)
        {
            string s = date.ToString("yyyy/MM/dd");
            // Measured first so the background box covers exactly the text.
            Size size = DrawIF.MeasureString(dc, s, fontSize);
            DrawIF.FillRectangle(dc, background, new Rectangle(x, y, size.Width, size.Height));
            DrawIF.DrawText(dc, x, y, fontSize, s, color, Alignment.LEFT);
        }

        private static DateTime At(DateTime originDate, double seconds)
        {
            return originDate.AddTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
        }

        public static void DrawLabels(object dc, int x, int y, int width, double min, double max, double grid, PColor color, int fontSize, Func<double, string> text)
        {
            // Nothing is drawn for a non-positive grid, an empty or reversed range, or more than
            // 1000 steps; this also keeps the loop finite.
            if (grid <= 0 || max <= min || (max - min) / grid > 1000)
                return;
            // Starts at the first grid multiple not below min. The 1e-9 tolerances keep a min or
            // max that is a multiple up to rounding error. Example: min 2.5 with grid 1 gives 3,
            // 4, and so on.
            for (double v = Math.Ceiling(min / grid - 1e-9) * grid; v <= max + grid * 1e-9; v += grid)
            {
                // Maps min..max onto x..x+width-1: with x 0, width 101, min 0 and max 10, the
                // value 5 lands at 50.
                int px = x + (int)Math.Round((v - min) / (max - min) * (width - 1));
                DrawIF.DrawText(dc, px, y + 2, fontSize, text(v), color, Alignment.CENTER);
            }
        }
    }
}

using System;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Time base of the time-based (TB) trends: a TB data number is a whole second of the clock
    /// (seconds since 0001-01-01), so the numbers of providers with different origins and
    /// intervals meet on one axis. -1 stands for no time (DateTime.MinValue), as for a cursor
    /// that is not placed. A TB group's dataPerLine is an index into timeGrids, the time one grid
    /// division (PixelsPerGrid pixels) spans.
    /// </summary>
    public static class TBTime
    {
        public const int PixelsPerGrid = 100;

        public static readonly double[] timeGrids =
        {
            1, 2, 5, 10, 20, 30, 60, 120, 300, 600, 1200, 1800, 3600, 2 * 3600, 3 * 3600, 4 * 3600, 6 * 3600,
            8 * 3600, 12 * 3600, 24 * 3600, 48 * 3600, 72 * 3600, 5 * 86400, 10 * 86400, 20 * 86400, 30 * 86400
        };

        public static long ToDataNo(DateTime time)
        {
            return time == DateTime.MinValue ? -1 : time.Ticks / TimeSpan.TicksPerSecond;
        }

        public static DateTime ToDateTime(long dataNo)
        {
            return dataNo < 0 ? DateTime.MinValue : new DateTime(dataNo * TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// The trend's data per pixel for a grid index or grid time: seconds per pixel, or, below one, minus the
        /// pixels per second (grid 10 s gives -10).
        /// </summary>
        public static int ToDataPerLine(int gridNo)
        {
            return ToDataPerLine(timeGrids[Math.Max(0, Math.Min(timeGrids.Length - 1, gridNo))]);
        }

        public static int ToDataPerLine(double grid)
        {
            int dataPerLine = grid >= PixelsPerGrid ? (int)Math.Round(grid / PixelsPerGrid) : -(int)Math.Round(PixelsPerGrid / grid);
            return dataPerLine == -1 ? 1 : dataPerLine;
        }
    }
}

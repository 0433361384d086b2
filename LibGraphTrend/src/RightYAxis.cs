/*
 * DrawYAxis splits the axis rectangle into three columns: tick marks at the left edge, numbers
 * beside them, and a vertical label strip at the right. It draws the numbers from the lower to the
 * upper value whatever the axis direction.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using FontStyle = MelviRix.Platform.FontStyle;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Y axis drawn with its line and ticks on the left edge and the numbers and label to the right.
    /// </summary>
    public class RightYAxis : YAxis
    {
        public RightYAxis(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0)
            : base(parent, x, y, width, height)
        {
        }

        protected override void DrawYAxis(object dc, Rectangle rect, PColor color)
        {
            // The grid takes the sign of the axis direction for the tick drawing, so an inverted
            // axis (axisMin above axisMax) gets a negative step.
            double grid = axisMin < axisMax ? grids[0] : -grids[0];
            Rectangle ticks = new Rectangle(rect.Left, rect.Top, majorGridLength, rect.Height);
            DrawIF.DrawHorizontalLines(dc, ticks, axisMin, axisMax, grid, DashStyle.Solid, color);
            DrawIF.DrawLine(dc, new Point(rect.Left, rect.Top), new Point(rect.Left, rect.Bottom - 1), color);

            // The label strip width grows with the font: FontSize 10 gives 17 before XS scaling.
            int labelWidth = XS((int)(FontSize * 1.5 + 2));
            Rectangle numbers = new Rectangle(rect.Left + majorGridLength + XS(1), rect.Top, rect.Width - majorGridLength - labelWidth, rect.Height);
            // A zero grid would never advance the loop, and more than 1000 steps are skipped, so
            // numbers are drawn only when neither case holds.
            if (ShowNo && grid != 0 && Math.Abs((axisMax - axisMin) / grid) < 1000)
            {
                // Height minus one, so axisMax lands on rect.Top and axisMin on the last pixel
                // row.
                int h = rect.Height - 1;
                double start = Math.Ceiling(Math.Min(axisMin, axisMax) / Math.Abs(grid)) * Math.Abs(grid);
                for (double v = start; v <= Math.Max(axisMin, axisMax) + Math.Abs(grid) * 1e-9; v += Math.Abs(grid))
                {
                    int y = rect.Top + (int)DrawHelper.GetPositionFromMax(h, axisMin, axisMax, v);
                    string s = ValueText != null ? ValueText(v) : String.Format(format, v).Trim();
                    DrawHelper.ChangeDecimalPoint(ref s);
                    Rectangle br = new Rectangle(numbers.Left, y - YS(FontSize / 2 + 1), numbers.Width, YS(FontSize + 2));
                    DrawIF.DrawText(dc, br, FontSize, s, color, Alignment.LEFT);
                }
            }
            Rectangle labelRect = new Rectangle(rect.Right - labelWidth, rect.Top, labelWidth, rect.Height);
            DrawIF.DrawMinSuitableVText(dc, labelRect, FontSize, GetDisplayLabel(), color, Alignment.CENTER, FontStyle.Regular);
        }
    }
}

/*
 * Draws a y axis whose ticks and axis line sit on the right edge of its rectangle, with value
 * numbers to their left and a vertical label at the far left, and handles the mouse press that can
 * make it the active axis. Draw decides whether to paint at all, DrawYAxis lays out the tick
 * strip, axis line, number band and label band, and DrawNumbers passes work to DrawFNumbers only
 * for the FORMAT digit format. When the enclosing YAxisScreen reports ZoneType.ONLY_ONE, the
 * regular grid step is replaced so that min and max get their own ticks and labels instead. Draw
 * and MouseDown both expect an XYWaveForm ancestor to exist.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.XY
{
    public class LeftYAxis : RightYAxis
    {
        public LeftYAxis(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0) : base(parent, x, y, width, height)
        {
        }

        public override void Draw(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            int activePos = (GetParent(typeof(XYWaveForm)) as XYWaveForm).GetActiveYAxisPosition();
            // Same as !isPrint || position == activePos: on screen every axis draws, while a print
            // only draws the axis at the active position.
            if (!isPrint || (isPrint && position == activePos))
            {
                DrawYAxis(dc, rect, ForeColor);
            }
        }

        public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
        {
            // The null test is already covered by the is check; a pinch sets pinchScaleIndex to 3
            // before activation is handled.
            if (gesture != null && gesture is PinchGesture)
            {
                pinchScaleIndex = 3;
            }

            int n = (GetParent(typeof(XYWaveForm)) as XYWaveForm).GetActiveYAxisNo();
            // The axis index among YAxis children is compared with the active axis number: a press
            // on an inactive axis raises Activated (when subscribed) and sets isAxisActivated,
            // while a press on the active one clears it.
            if (GetChildNo(typeof(YAxis)) != n)
            {
                if (Activated != null)
                    Activated(this, null);
                isAxisActivated = true;
            }
            else
            {
                isAxisActivated = false;
            }
            // preMousePos is static, so the press point is shared by all YAxis instances.
            YAxis.preMousePos = point;
        }

        protected override void DrawYAxis(object dc, Rectangle rect, PColor color)
        {
            double grid = grids[0];
            YAxisScreen graph = GetParent(typeof(YAxisScreen)) as YAxisScreen;
            if (graph.GetZoneType() == ZoneType.ONLY_ONE)
            {
                // With a step of Double.MaxValue, DrawFNumbers walks from floor(min/grid)*grid in
                // steps of that size, so for an ordinary range only zero can land inside it; min
                // and max are labelled by its ONLY_ONE branch instead.
                grid = Double.MaxValue;
            }
            // Tick strip of width majorGridLength along the right edge, where the axis meets the
            // plot.
            Rectangle main = new Rectangle(rect.Right - majorGridLength, rect.Top, majorGridLength, rect.Height);

            if (axisMin < axisMax)
            {
                DrawIF.DrawHorizontalLines(dc, main, axisMin, axisMax, grid, DashStyle.Solid, color);
            }
            else
            {
                // Taken when min >= max: the step is negated so the walk still runs from min
                // toward max on a reversed axis.
                DrawIF.DrawHorizontalLines(dc, main, axisMin, axisMax, -grid, DashStyle.Solid, color);

            }
            // Rectangle.Bottom is exclusive, so the line stops at Bottom - 1 to stay inside the
            // axis area.
            DrawIF.DrawLine(dc, new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom - 1), color);

            // Call DrawNumbers
            int marginWidth = XS(1);
            int labelWidth = XS(FontSize * 2 + 2);
            // The number band starts half a label width in and ends at the tick strip; e.g. width
            // 100, majorGridLength 5, labelWidth 26 gives x = Left + 13 and width 100 - 5 - 13 =
            // 82.
            Rectangle numbers = new Rectangle(rect.Left + labelWidth/2, rect.Top, rect.Width - majorGridLength - labelWidth/2, rect.Height);
            if (axisMin < axisMax)
            {
                DrawNumbers(dc, numbers, axisMin, axisMax, grid, Alignment.RIGHT, color, FontSize, format);
            }
            else
            {
                DrawNumbers(dc, numbers, axisMin, axisMax, -grid, Alignment.RIGHT, color, FontSize, format);
            }

            // Draw Label
            Rectangle label = new Rectangle(rect.Left + marginWidth, rect.Top, labelWidth, rect.Height);
            // The label band starts XS(1) from the left edge and is labelWidth wide.
            DrawLabel(dc, label, color);
        }

        protected void DrawNumbers(object dc, Rectangle rect, double min, double max, double grid, Alignment align, PColor color, int font, string format)
        {
            // Only the FORMAT digit format draws numbers here; for any other format this draws
            // nothing.
            if (formatType == DigitFormat.FORMAT)
            {
                DrawFNumbers(dc, rect, min, max, grid, align, color, font, format);
            }
        }

        protected void DrawFNumbers(object dc, Rectangle rect, double min, double max, double grid, Alignment align, PColor color, int fontSize, string format)
        {
            int x = rect.Left;
            int y = rect.Top;
            int h = rect.Height;

            // Decrementing makes y + h the last pixel row inside rect, so both ends count as in
            // range.
            h--;

            int num1 = y;
            int num2 = y + h;

            // Two extra steps cover the rounding of start below min; e.g. min 0.3, max 9.7, grid 2
            // gives n = ceil(4.7) + 2 = 7 and start 0, so values 0, 2 … 12 are tried and those off
            // the axis are skipped.
            int n = (int)System.Math.Ceiling((max - min) / grid) + 2;
            double start = System.Math.Floor(min / grid) * grid;

            for (int ix = 0; ix < n; ix++)
            {
                double value = grid * ix + start;
                // The offset is measured down from the top, where max is, so larger values sit
                // higher.
                int num = num1 + (int)DrawHelper.GetPositionFromMax(h, min, max, value);
                if (value == min)
                {
                    // A value exactly at min is raised by YS(4) before the range check, keeping
                    // its text clear of the bottom edge.
                    num -= YS(4);
                }
                if (num < num1 || num > num2)
                {
                    continue;
                }
                string text = String.Format(format, value);
                DrawHelper.ChangeDecimalPoint(ref text);
                // Moving up by XS(fontSize/2 + 1) with a box XS(fontSize + 2) tall centres the
                // text on the tick row.
                num -= XS(fontSize/2 + 1);
                Rectangle pos = new Rectangle(x, num, rect.Width, XS(fontSize + 2));
                DrawIF.DrawText(dc, pos, fontSize, text, color, align);
            }

            // Special Case
            Rectangle rect1;
            YAxisScreen graph = GetParent(typeof(YAxisScreen)) as YAxisScreen;
            // In ONLY_ONE mode the two bounds are drawn explicitly, each with its own tick.
            if (graph.GetZoneType() == ZoneType.ONLY_ONE)
            {

                // The axis's own location is read here, not the rect parameter, so the tick strip
                // is rebuilt at the axis's right edge as in DrawYAxis.
                GetLocation(out rect1);
                Rectangle main = new Rectangle(rect1.Right - majorGridLength, rect1.Top, majorGridLength, rect1.Height);

                int num = num1 + (int)DrawHelper.GetPositionFromMax(h, min, max, min);
                if (num >= num1 && num <= num2)
                {
                    // A bound of exactly zero gets no tick, only its text.
                    if (min != 0)
                    {
                        if (align == Alignment.RIGHT)
                        {
                            DrawIF.DrawLine(dc, new Point(main.Right, num), new Point(main.Right - majorGridLength, num), color);
                        }
                        else
                        {
                            DrawIF.DrawLine(dc, new Point(x, num), new Point(x - majorGridLength, num), color);
                        }
                    }

                    string text = String.Format(format, min);
                    DrawHelper.ChangeDecimalPoint(ref text);
                    // The min text is moved up a full XS(fontSize) so its box sits above the tick,
                    // inside the axis.
                    num -= XS(fontSize);
                    Rectangle pos = new Rectangle(x, num, rect.Width, XS(fontSize + 2));
                    DrawIF.DrawText(dc, pos, fontSize, text, color, align);
                }

                num = num1 + (int)DrawHelper.GetPositionFromMax(h, min, max, max);
                if (num >= num1 && num <= num2)
                {
                    if (max != 0)
                    {
                        if (align == Alignment.RIGHT)
                        {
                            DrawIF.DrawLine(dc, new Point(main.Right, num), new Point(main.Right - majorGridLength, num), color);
                        }
                        else
                        {
                            DrawIF.DrawLine(dc, new Point(x, num), new Point(x - majorGridLength, num), color);
                        }
                    }

                    string text = String.Format(format, max);
                    DrawHelper.ChangeDecimalPoint(ref text);
                    // The max text is not moved, so its box hangs below the tick at the top edge
                    // and stays inside the axis.
                    Rectangle pos = new Rectangle(x, num, rect.Width, XS(fontSize + 2));
                    DrawIF.DrawText(dc, pos, fontSize, text, color, align);
                }
            }
        }

        private void DrawLabel(object dc, Rectangle rect, PColor color)
        {
            string text = GetDisplayLabel();
            // The label text comes from GetDisplayLabel and is drawn vertically, centred in the
            // band.
            DrawIF.DrawMinSuitableVText(dc, rect, FontSize, text, color, Alignment.CENTER, MelviRix.Platform.FontStyle.Pen);
        }
    }
}

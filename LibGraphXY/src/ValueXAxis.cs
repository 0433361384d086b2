/*
 * Maps channel samples to horizontal pixel positions and draws a value axis with ticks, numbers
 * and a label. Pixel x values are cached in drawPointList, one per sample, and nextDataNo records
 * the first sample not yet converted; UpdateDrawPoints appends new ones and GetX(int) triggers it
 * on demand. SetMinMax derives grid steps from the range, refreshes the number format and clears
 * the cache, and ZoomIn and ZoomOut rescale the range around its centre by ratios from yScales.
 * Changing the range, channel or layout clears the cache so that old pixel positions are not
 * reused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using AxisType = MelviRix.Graph.Trend.AxisType;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.XY
{
    public class ValueXAxis : XAxis
    {
        /// <summary>
        /// Pixel x for each converted sample in order; after ClearDrawPoints, index 0 is the sample
        /// at the channel's origin number.
        /// </summary>
        protected List<int> drawPointList = new List<int>();
        protected IChannel channel;

        public string Title { get; set; } = "";

        /// <summary>
        /// grids[0] is the step used to draw ticks, grids and numbers; SetMinMax also stores two
        /// finer steps in grids[1] and grids[2].
        /// </summary>
        protected double[] grids;
        protected int dataPerLine  = 1;
        protected bool userGridOn;
        protected int columnNum;

        protected GridDensity gridDensity;
        protected AxisType type;
        
        public bool ShowNo { get; set; }

        /// <summary>
        /// Number of the next sample to convert, so each UpdateDrawPoints only handles new data.
        /// </summary>
        protected long nextDataNo;

        /// <summary>
        /// Index into yScales; 4 selects the neutral entry 1.
        /// </summary>
        protected int axisScale;
        protected static double[] yScales = new double[9]{0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20};

        public ValueXAxis(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0) : base(parent, x, y, width, height)
        {
            grids = new double[3];

            grids[0] = 100;
            grids[1] = 50;
            grids[2] = 20;

            columnNum = 6;
            axisScale = 4;
        }

        public void SetDataPerLine(int dataPerLine)
        {
            this.dataPerLine = dataPerLine;
        }

        public void SetChannel(IChannel channel)
        {
            this.channel = channel;
            ClearDrawPoints();
        }

        public void SetUserGridOn(bool used)
        {
            userGridOn = used;
        }

        public void SetupFormat()
        {
            if (formatType == DigitFormat.FORMAT)
            {
                // The larger absolute bound sets the integer digits and the major step sets the
                // decimals.
                double min = Math.Abs(axisMin);
                double max = Math.Abs(axisMax);

                max = min < max ? max : min;

                double log = Math.Log10(max);
                // E.g. axisMin -250 and axisMax 40 give max 250 and log 2.39, so columnNum 3.
                columnNum = log > 0 ? (int)Math.Floor(log) + 1 : 1;
                
                log = Math.Log10(Math.Abs(grids[0]));
                // A step of 0.5 gives log -0.30 and one decimal, so columnNum grows by 1 + 1
                // (digit and point) to 5.
                int decimalPoint = (log < 0) ? (int) -Math.Floor(log) : 0;

                if (decimalPoint > 0)
                    columnNum += decimalPoint + 1;

                if (min < 0 || max < 0)
                    columnNum += 1;

                // Doubled braces give literal braces, so this produces a composite format such as
                // "{0,5:F1}": width 5, one decimal.
                format = string.Format("{{0,{0}:F{1}}}", columnNum, decimalPoint);
            }
            else
            {
                int df;

                if (type == AxisType.SCIENTIFIC)
                {
                    // mflog is the exponent of a quarter of the range; e.g. 100 to 900 gives 200,
                    // so 2.
                    double mflog = Math.Floor(Math.Log10(Math.Abs(axisMax - axisMin)/4));

                    double minlog = Math.Floor(Math.Log10(Math.Abs(axisMin)));
                    double maxlog = Math.Floor(Math.Log10(Math.Abs(axisMax)));
                    maxlog = minlog < maxlog ? maxlog : minlog;

                    // Decimals follow the gap between the larger bound's exponent and mflog; for
                    // 100 to 900 it is 2 - 2 = 0, giving "{0,7:F0}".
                    df = (int) Math.Abs(maxlog - mflog);

                    columnNum = df + 7;   
                }
                else
                {
                    df = 0;
                    columnNum = 5;
                }

                format = string.Format("{{0,{0}:F{1}}}", columnNum, df);
            }
        }

        public int GetX(int index)
        {
            int x = 0;

            // An index past the cache triggers conversion of new samples; if it is still out of
            // range the result is 0.
            if (index >= drawPointList.Count)
            {
                UpdateDrawPoints();
            }
            if (index < drawPointList.Count)
            {
                x = drawPointList[index];
            }

            return x;
        }

        /// <summary>
        /// Converts samples nextDataNo through GetNextNo() - 1 and appends their pixel x; returns
        /// true only when something was added, and needs a channel to be set.
        /// </summary>
        public bool UpdateDrawPoints()
        {
            bool isUpdated = false;

            long lastDataNo = channel.GetNextNo();
            // 이전에 그리지 않았던 넥스트부터 라스트까지...

            if (nextDataNo < lastDataNo)
            {
                for (long i = nextDataNo; i < lastDataNo; i++)
                {
                    DataStatus status = DataStatus.OK;

                    double data;
                    byte overIndex;

                    channel.GetData(i, out data, out status, out overIndex);

                    // GetX may rewrite status for infinities or invalid data, but only the pixel
                    // value is kept.
                    int value = GetX(data, ref status);

                    drawPointList.Add(value);
                }

                nextDataNo = lastDataNo;
                isUpdated = true;
            }

            return isUpdated;
        }

        public void ClearDrawPoints()
        {
            drawPointList.Clear();
            // Restarting at the channel's origin makes the next UpdateDrawPoints rebuild the whole
            // list; with no channel it restarts at 0.
            if (channel != null)
                nextDataNo = channel.GetOriginNo();
            else
                nextDataNo = 0;
        }

        public void ZoomIn()
        {
            double prevScale = yScales[axisScale];
            axisScale--;
            if (axisScale < 0) axisScale = 0;
            // Moving one step down yScales shrinks the span by the ratio of neighbouring entries;
            // e.g. index 4 to 3 is 0.5 / 1, so 0..100 becomes 25..75.
            double scale = yScales[axisScale] / prevScale;

            int tempAxisScale = axisScale;
            double m = (axisMin + axisMax) / 2;
            double d = (axisMax - axisMin) * scale;

            // Let not update axisScale here
            SetMinMax(m - d / 2, m + d / 2);

            // SetMinMax resets axisScale to 4, so the new zoom index is put back after it.
            axisScale = tempAxisScale;
        }

        public void ZoomOut()
        {
            double prevScale = yScales[axisScale];
            axisScale++;
            if (axisScale > yScales.Length - 1) axisScale = yScales.Length - 1;
            // One step up enlarges the span; e.g. index 4 to 5 gives ratio 2, so 0..100 becomes
            // -50..150, and at the last entry the ratio is 1.
            double scale = yScales[axisScale] / prevScale;

            int tempAxisScale = axisScale;
            double m = (axisMin + axisMax) / 2;
            double d = (axisMax - axisMin) * scale;
            
            // Let not update axisScale here
            SetMinMax(m - d / 2, m + d / 2);

            axisScale = tempAxisScale;
        }

        public override void ArrangePrivate()
        {
            base.ArrangePrivate();
            // Layout changes move every pixel, so the cache is dropped after the base arrange.
            ClearDrawPoints();
        }

        public override void DrawPrivate(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);

            DrawXAxis(dc, rect, ForeColor);
        }

        public override void DrawGrid(object dc, int pos00, int pos01, PColor color)
        {
            Rectangle rect;

            // Nothing is drawn for a zero-height axis; CalcParameter runs before the location is
            // read.
            if (Height != 0)
            {
                CalcParameter();
                GetLocation(out rect);

                double grid = grids[0];
                
                if (axisMin < axisMax)
                {
                    // Vertical lines run from pos00 to pos01 across the axis width, with the step
                    // negated for a reversed axis as in DrawXAxis.
                    DrawIF.DrawVerticalLines(dc, rect.Left, pos00, rect.Right - 1, pos01, axisMin, axisMax, grid, DashStyle.Solid, color);
                }
                else
                {
                    DrawIF.DrawVerticalLines(dc, rect.Left, pos00, rect.Right - 1, pos01, axisMin, axisMax, -grid, DashStyle.Solid, color);
                }
            }
        }

        public override void SetMinMax(double min, double max)
        {
            // The bounds are stored as given, so a reversed axis keeps min above max; only the
            // local copies are swapped for the grid math.
            axisMin = min;
            axisMax = max;

            axisScale = 4;

            if (min > max) // revert
            {
                double tmin = min;
                min = max;
                max = tmin;
            }

            // find middle grid
            double log = Math.Floor(Math.Log10((max - min) / 4));
            // power is 10 raised to the exponent of a quarter of the span; e.g. 0..730 gives
            // 182.5, so power 100.
            double power = Math.Pow(10, log);

            double mGrid, lGrid;

            // For 0..730 the span is 7.3 powers, so the middle case gives steps 200, 100 and 50;
            // 0..2000 is 20 powers, giving 500, 250 and 100.
            if ((max - min) / power >= 15)
            {
                mGrid = power;
                lGrid = power * 2.5;
                power *= 5;
            }
            else if ((max - min) / power >= 5)
            {
                mGrid = power / 2;
                lGrid = power;
                power *= 2;
            }
            else
            {
                mGrid = power / 5;
                lGrid = power / 2;
            }

            if (min >= max)
            {
                power = -power;
                lGrid = -lGrid;
                mGrid = -mGrid;
            }

            // A user-set grid keeps its steps; the format and cache are still refreshed below.
            if (!userGridOn)
            {
                SetGrid(power, lGrid, mGrid);
            }
            SetupFormat();

            ClearDrawPoints();
        }

        public override void SetGrid(double grid)
        {
            // Only the major step changes here; the format and cached points are left as they are.
            grids[0] = grid;
        }

        public override string GetDisplayLabel()
        {
            string text = "";
            string no = "";

            if (Title.Length > 0)
            {
                text = Title;
            }
            else
            {
                if (ShowNo)
                {
                    int n = GetChildNo(typeof(YAxis));
                    // The number is the axis index among YAxis children plus one, so index 0 gives
                    // "W01:".
                    no = string.Format(@"W{0:00}:", n + 1);
                }

                if (unit.Length > 0)
                {
                    // E.g. label "Temp" and unit "C" with ShowNo give "W01:Temp [C]"; unit is read
                    // directly and must not be null.
                    text = no + label + " [" + unit + "]";
                }
                else
                {
                    text = no + label;
                }
            }

            return text;
        }

        public override void DrawLabel(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);

            // The label box starts below the tick strip and the row of numbers, inset XS(1) on
            // each side.
            Rectangle label = new Rectangle(rect.Left + XS(1), rect.Top + majorGridLength + FontSize + YS(4), rect.Width - XS(2),
                rect.Height - majorGridLength - FontSize - YS(5));

            string text = GetDisplayLabel();
            DrawIF.DrawText(dc, label, FontSize, text, ForeColor);

        }

        protected int GetX(double data, ref DataStatus status)
        {
            DataStatus tstatus = status;

            if (status == DataStatus.NAN)
            {
                // A NAN status whose data is at or beyond the float limits is treated as an
                // infinity and pinned to an edge instead of being dropped.
                if (data >= Single.MaxValue)
                {
                    tstatus = DataStatus.PosInf;
                }
                else if (data <= Single.MinValue)
                {
                    tstatus = DataStatus.NegInf;
                }
            }

            int num;
            switch (tstatus)
            {
                case DataStatus.OK:
                    {
                        // The offset spans Width - 1 pixels so max maps to the last pixel, then is
                        // clamped to the Int16 range to keep extreme values drawable.
                        double pos = this.X + DrawHelper.GetPositionFromMin(this.Width - 1, axisMin, axisMax, data);

                        if (pos < Int16.MinValue) pos = Int16.MinValue;
                        if (pos > Int16.MaxValue) pos = Int16.MaxValue;

                        num = (int)pos;
                    }
                    break;

                case DataStatus.PosInf:
                    // Positive infinity goes to the side where axisMax lies, so a reversed axis
                    // swaps the Int16 ends.
                    num = (axisMin < axisMax) ? Int16.MaxValue : Int16.MinValue;
                    status = DataStatus.OK;
                    break;

                case DataStatus.NegInf:
                    num = (axisMin < axisMax) ? Int16.MinValue : Int16.MaxValue;
                    status = DataStatus.OK;
                    break;

                default:
                    // Any other status yields position 0 and is reported as NAN.
                    num = 0;
                    status = DataStatus.NAN;
                    break;
            }
            return num;
        }
    
        protected void SetGrid(double grid, double middle, double high)
        {
            grids[0] = grid;
            grids[1] = middle;
            grids[2] = high;
        }

        protected void DrawXAxis(object dc, Rectangle rect, PColor color)
        {
            double grid = grids[0];

            YAxisScreen graph = GetParent(typeof(YAxisScreen)) as YAxisScreen;

            // Ticks of length majorGridLength hang below the axis line at the top of the axis.
            Rectangle main = new Rectangle(rect.Left, rect.Top, rect.Width, majorGridLength);
            if (axisMin < axisMax)
            {
                DrawIF.DrawVerticalLines(dc, main, axisMin, axisMax, grid, DashStyle.Solid, color);
            }
            else
            {
                DrawIF.DrawVerticalLines(dc, main, axisMin, axisMax, -grid, DashStyle.Solid, color);
            }

            // The axis line uses ForeColor rather than the color argument.
            DrawIF.DrawLine(dc, new Point(rect.Left, rect.Top), new Point(rect.Right, rect.Top), ForeColor);

            Rectangle numbers = new Rectangle(rect.Left, rect.Top + majorGridLength, rect.Width, rect.Height - majorGridLength);
            if (axisMin < axisMax)
            {
                DrawNumbers(dc, numbers.Left, numbers.Top, numbers.Width, axisMin, axisMax, grid, Alignment.LEFT, color, FontSize, format);
            }
            else
            {
                DrawNumbers(dc, numbers.Left, numbers.Top, numbers.Width, axisMin, axisMax, -grid, Alignment.LEFT, color, FontSize, format);
            }

            // Draw Label
            DrawLabel(dc);
        }

        protected void DrawNumbers(object dc, int x, int y, int width, double min, double max, double grid, Alignment align, PColor color, int font, string format)
        {
            if (formatType == DigitFormat.FORMAT)
            {
                DrawFNumbers(dc, x, y, width, min, max, grid, align, color, font, format);
            }
        }

        protected void DrawFNumbers(object dc, int x, int y, int width, double min, double max, double grid, Alignment align, PColor color, int fontSize, string format)
        {
            // Decrementing makes x + width the last pixel, so the right end counts as in range.
            width -= 1;

            int a = x;
            int c = x + width;

            int n = (int) Math.Ceiling((max - min) / grid) + 2;
            double start = Math.Floor(min / grid) * grid;

            for (int ix = 0; ix < n; ix++)
            {
                double value = grid * ix + start;

                int a1 = a + (int) DrawHelper.GetPositionFromMin(width, min, max, value);
                if (a1 < a || a1 > c)
                {
                    continue;
                }

                Alignment textAlign = Alignment.CENTER;
                // The min label is left-aligned and moved XS(4) left, and the max label
                // right-aligned, so the end labels stay within the axis; the others are centred on
                // their ticks.
                if (value == min)
                {
                    textAlign = Alignment.LEFT;
                    a1 -= XS(4);
                }
                if (value == max)
                {
                    textAlign = Alignment.RIGHT;
                }

                string text = String.Format(format, value);
                DrawHelper.ChangeDecimalPoint(ref text);
                DrawIF.DrawText(dc, a1, y, fontSize, text, color, textAlign);
            }
        }
    }
}

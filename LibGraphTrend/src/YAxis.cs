/*
 * Holds one axis's value range, its derived grid steps and its number format, maps values to pixel
 * rows and back, and turns drags and double clicks into AxisMoved and AxisReseted callbacks.
 * SetMinMax, SetGrid and SetUserGridOn each recompute the grid through CalcGrid. SetupFormat reads
 * grids[0], so the format matches the grid only when it runs after them. ZoomAxis, MoveAxis and
 * ResetZone change the zone fractions, writing the user zone and the zone in use together.
 * PaneAxis, ZoomIn and ZoomOut change the value range instead.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Vertical value axis of one wave. Its zone (ZoneTop..ZoneBottom, fractions of the wave
    /// height from the top) is laid out by the YAxisScreen; GetY maps a value into the same
    /// coordinates as the axis's Y and Height.
    /// </summary>
    public class YAxis : GraphObj
    {
        /// <summary>
        /// Last pointer position of a drag. Being static, it is shared by every axis, and MouseDown
        /// resets it so that each drag measures from its own press.
        /// </summary>
        public static new Point preMousePos;

        /// <summary>
        /// Zoom table walked by Rescale. Index 4 holds 1, and the ratio between neighbouring
        /// entries sets how much one step widens or narrows the range.
        /// </summary>
        protected static double[] yScales = new double[] { 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20 };

        public double axisMin;
        public double axisMax = 100;
        public int majorGridLength = 5;
        /// <summary>Grid steps: major, middle and minor.</summary>
        protected double[] grids = new double[] { 20, 10, 5 };
        protected DigitFormat formatType = DigitFormat.FIXED_DIGIT;
        protected string format = "{0,5:F0}";
        protected string label = "";
        protected string unit = "";
        protected bool userGridOn;
        protected double userGrid;
        protected bool limit;
        /// <summary>
        /// Index into yScales of the current zoom step; SetMinMax puts it back to 4.
        /// </summary>
        protected int axisScale = 4;
        protected int pinchScaleIndex = 4;
        protected bool isAxisActivated;

        public int position;
        public int ColumnNum = 5;
        /// <summary>Text of a grid value when set (a value drawn on another scale); else the number format.</summary>
        public Func<double, string> ValueText;
        /// <summary>
        /// ZoneTop/ZoneBottom are the fractions layout actually uses. ZoneUserTop/ZoneUserBottom
        /// keep the zone the user set, which free arrangement copies into the pair in use.
        /// </summary>
        public double ZoneTop;
        public double ZoneBottom = 1.0;
        public double ZoneUserTop;
        public double ZoneUserBottom = 1.0;
        public bool Editable = true;
        public bool ShowNo = true;
        public string Title = "";

        public ZoomAxisHandler AxisZoomed;
        public MoveAxisHandler AxisMoved;
        public PaneAxisHandler AxisPaned;
        public ResetAxisHandler AxisReseted;
        public EventHandler AxisZoomIn;
        public EventHandler AxisZoomOut;
        public EventHandler AxisChanged;
        public EventHandler AxisWheeling;

        public YAxis(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0)
            : base(parent, x, y, width, height)
        {
        }

        #region Range and grid
        public virtual void SetMinMax(double min, double max)
        {
            axisMin = min;
            axisMax = max;
            // Resetting the zoom step here makes any range set from outside the new base of the
            // zoom table.
            axisScale = 4;
            CalcGrid();
        }

        public void GetMinMax(out double min, out double max)
        {
            min = axisMin;
            max = axisMax;
        }

        public virtual void SetGrid(double grid)
        {
            userGrid = grid;
            CalcGrid();
        }

        public void SetUserGridOn(bool used)
        {
            userGridOn = used;
            CalcGrid();
        }

        /// <summary>Limit mode: values beyond the range are drawn at the edge of the zone.</summary>
        public void SetLimit(bool limit)
        {
            this.limit = limit;
        }

        /// <summary>
        /// Major grid: the user's step when set, else about a fifth of the range rounded to 1, 2 or 5
        /// times a power of ten.
        /// </summary>
        protected void CalcGrid()
        {
            double span = System.Math.Abs(axisMax - axisMin);
            double grid;
            if (userGridOn && userGrid > 0)
            {
                grid = userGrid;
            }
            else if (span > 0 && !double.IsInfinity(span) && !double.IsNaN(span))
            {
                // Aims for about five major steps over the span. For 0..100, raw is 20, p is 10
                // and m is 2, giving grid 20 with middle 10 and minor 4. For 0..37, m is 7.4,
                // which picks 5.
                double raw = span / 5;
                double p = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(raw)));
                double m = raw / p;
                grid = (m < 1.5 ? 1 : m < 3.5 ? 2 : m < 7.5 ? 5 : 10) * p;
            }
            else
            {
                // A zero, infinite or NaN span falls back to a step of 1, so the grid steps are
                // never zero.
                grid = 1;
            }
            grids[0] = grid;
            grids[1] = grid / 2;
            grids[2] = grid / 5;
        }

        /// <summary>Number format from the range and the grid: integer digits plus the decimals the grid needs.</summary>
        public void SetupFormat()
        {
            // Example: range 0..1 gives grid 0.2. Max 1 has log 0, so there is one integer column.
            // log10(0.2) floors to -1, giving one decimal and two more columns for the digit and
            // the point, so ColumnNum is 3 and the format is {0,3:F1}. A negative end adds one
            // column for the sign.
            double max = System.Math.Max(System.Math.Abs(axisMin), System.Math.Abs(axisMax));
            double log = max > 0 ? System.Math.Log10(max) : 0;
            int columnNum = log > 0 ? (int)System.Math.Floor(log) + 1 : 1;
            log = grids[0] > 0 ? System.Math.Log10(grids[0]) : 0;
            int decimalPoint = (log < 0) ? (int)-System.Math.Floor(log) : 0;
            if (decimalPoint > 0)
                columnNum += decimalPoint + 1;
            if (axisMin < 0 || axisMax < 0)
                columnNum += 1;
            ColumnNum = columnNum;
            format = string.Format("{{0,{0}:F{1}}}", columnNum, decimalPoint);
        }
        #endregion

        #region Label
        public void SetLabel(string label)
        {
            this.label = label ?? "";
        }

        public void SetUnit(string unit)
        {
            this.unit = unit ?? "";
        }

        public string GetUnit()
        {
            return unit;
        }

        public virtual string GetDisplayLabel()
        {
            string s = string.IsNullOrEmpty(Title) ? label : Title;
            return string.IsNullOrEmpty(unit) ? s : s + " [" + unit + "]";
        }
        #endregion

        #region Mapping
        /// <summary>Y (in the coordinates of the axis's own Y) of a value.</summary>
        public int GetY(double data, ref DataStatus status)
        {
            // NaN sets the status and returns the top row. Otherwise status changes only when
            // limit clamps a value.
            if (double.IsNaN(data))
            {
                status = DataStatus.NAN;
                return Y;
            }
            double span = axisMax - axisMin;
            // A zero span has no scale, so every value goes to the middle row.
            if (span == 0)
                return Y + Height / 2;
            // Rows run from max at the top to min at Height-1. For 0..100 and Height 101, value 25
            // lands 75 rows below Y.
            double pos = (axisMax - data) / span * (Height - 1);
            if (limit)
            {
                if (pos < 0) { pos = 0; status = DataStatus.PEGGED; }
                if (pos > Height - 1) { pos = Height - 1; status = DataStatus.PEGGED; }
            }
            // Without limit, far-out values are bounded to the 16-bit range, so the cast to int
            // stays bounded.
            if (pos > short.MaxValue) pos = short.MaxValue;
            if (pos < short.MinValue) pos = short.MinValue;
            return Y + (int)System.Math.Round(pos);
        }

        /// <summary>Value at a Y given in the same coordinates as GetY returns.</summary>
        public void GetValue(int y, out double value)
        {
            // Inverse of GetY, using the same Height-1 divisor and guarding it to 1 for tiny
            // heights. Y+75 on Height 101 over 0..100 gives 25.
            int h = Height > 1 ? Height - 1 : 1;
            value = axisMax - (double)(y - Y) / h * (axisMax - axisMin);
        }
        #endregion

        #region Zoom and move
        public void ZoomAxis(double scale)
        {
            if (scale <= 0)
                return;
            // Scales the user zone about its centre, so 0..1 with scale 0.5 becomes 0.25..0.75.
            // The result is not held inside 0..1.
            double m = (ZoneUserTop + ZoneUserBottom) / 2;
            double d = (ZoneUserBottom - ZoneUserTop) * scale / 2;
            ZoneUserTop = m - d;
            ZoneUserBottom = m + d;
            ZoneTop = ZoneUserTop;
            ZoneBottom = ZoneUserBottom;
        }

        public void MoveAxis(double moveRatio)
        {
            // moveRatio is a fraction of the wave height. Writing both pairs keeps the change when
            // free arrangement copies the user zone back.
            ZoneUserTop += moveRatio;
            ZoneUserBottom += moveRatio;
            ZoneTop = ZoneUserTop;
            ZoneBottom = ZoneUserBottom;
        }

        /// <summary>Shifts the value range by value.</summary>
        public void PaneAxis(double value)
        {
            // The span is unchanged, so the grid steps still fit and CalcGrid is not needed.
            axisMin += value;
            axisMax += value;
        }

        public void ResetZone()
        {
            ZoneUserTop = 0.0;
            ZoneUserBottom = 1.0;
            ZoneTop = ZoneUserTop;
            ZoneBottom = ZoneUserBottom;
        }

        public void ZoomIn()
        {
            Rescale(-1);
        }

        public void ZoomOut()
        {
            Rescale(1);
        }

        /// <summary>Steps through the zoom table, keeping the centre of the range.</summary>
        private void Rescale(int step)
        {
            double prev = yScales[axisScale];
            // Steps beyond the table clamp to its ends, giving scale 1 and no change. ZoomOut from
            // 0..100 at step 4 moves to the entry 2, doubling the span around 50 to -50..150.
            int next = System.Math.Max(0, System.Math.Min(yScales.Length - 1, axisScale + step));
            double scale = yScales[next] / prev;
            double m = (axisMin + axisMax) / 2;
            double d = (axisMax - axisMin) * scale;
            SetMinMax(m - d / 2, m + d / 2);
            // Set after SetMinMax, which would otherwise reset it to 4.
            axisScale = next;
        }
        #endregion

        #region Drawing
        public override void DrawPrivate(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            DrawYAxis(dc, rect, ForeColor);
        }

        /// <summary>
        /// Draws nothing here; derived axes supply the drawing.
        /// </summary>
        protected virtual void DrawYAxis(object dc, Rectangle rect, PColor color)
        {
        }

        /// <summary>Horizontal grid lines from x0 to x1 (root coordinates) across the axis's zone.</summary>
        public virtual void DrawGrid(object dc, int x0, int x1, PColor color)
        {
            if (Height <= 1)
                return;
            Rectangle rect;
            GetLocation(out rect);
            Rectangle grid = new Rectangle(x0, rect.Top, x1 - x0, Height - 1);
            // A negative step for a reversed range keeps the walk going from axisMin toward
            // axisMax. The Height-1 height matches GetY's mapping.
            double step = axisMin < axisMax ? grids[0] : -grids[0];
            DrawIF.DrawHorizontalLines(dc, grid, axisMin, axisMax, step, DashStyle.Dot, color);
        }
        #endregion

        #region Input
        public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (Activated != null)
                Activated(this, null);
            isAxisActivated = true;
            // Storing the press point makes the first move delta start at the press.
            YAxis.preMousePos = point;
            active = true;
        }

        /// <summary>Dragging an editable axis moves its zone by the pixels dragged.</summary>
        public override void MouseMove(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (!active || !Editable)
                return;
            // Pixel delta since the last event, positive downward; a zero delta raises nothing.
            int move = point.Y - YAxis.preMousePos.Y;
            YAxis.preMousePos = point;
            if (move != 0 && AxisMoved != null)
                AxisMoved(this, GetChildNo(typeof(YAxis)), move);
        }

        public override void MouseUp(MouseButtons button, Point point, Gesture gesture = null)
        {
            active = false;
        }

        public override void MouseDoubleClick(MouseButtons button, Point point)
        {
            // Only editable axes raise the reset callback, which carries the axis number from
            // GetChildNo.
            if (Editable && AxisReseted != null)
                AxisReseted(this, GetChildNo(typeof(YAxis)));
        }
        #endregion
    }
}

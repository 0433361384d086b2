using System;
using System.Drawing;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using FontStyle = MelviRix.Platform.FontStyle;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Horizontal axis: the value range axisMin..axisMax spread over the width, a grid step,
    /// a label and a unit. Subclasses map data numbers (TrendAxis) or values (ValueXAxis) to X.
    /// </summary>
    public class XAxis : GraphObj
    {
        public double axisMin;
        public double axisMax = 100;
        public double axisGrid = 10;
        public int majorGridLength = 5;
        protected string label = "";
        protected string unit = "";
        protected DigitFormat formatType = DigitFormat.FIXED_DIGIT;
        protected string format = "{0}";

        public XAxis(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0)
            : base(parent, x, y, width, height)
        {
        }

        public virtual void SetMinMax(double min, double max)
        {
            axisMin = min;
            axisMax = max;
        }

        public void GetMinMax(out double min, out double max)
        {
            min = axisMin;
            max = axisMax;
        }

        public virtual void SetGrid(double grid)
        {
            axisGrid = grid;
        }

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

        public virtual void SetFormat(DigitFormat format)
        {
            formatType = format;
        }

        /// <summary>Label with the unit in brackets, as shown under the axis.</summary>
        public virtual string GetDisplayLabel()
        {
            return string.IsNullOrEmpty(unit) ? label : label + " [" + unit + "]";
        }

        /// <summary>Label centred in the lower part of the axis area.</summary>
        public virtual void DrawLabel(object dc)
        {
            Rectangle r;
            GetLocation(out r);
            string s = GetDisplayLabel();
            if (string.IsNullOrEmpty(s))
                return;
            Size size = DrawIF.MeasureString(dc, s, FontSize, FontStyle.Regular, null);
            Rectangle lr = new Rectangle(r.Left, r.Bottom - size.Height - YS(2), r.Width, size.Height);
            DrawIF.DrawText(dc, lr, FontSize, s, ForeColor, Alignment.Center);
        }

        /// <summary>Vertical grid lines from y pos00 to pos01 (root coordinates).</summary>
        public virtual void DrawGrid(object dc, int pos00, int pos01, PColor color)
        {
            Rectangle r;
            GetLocation(out r);
            DrawIF.DrawVerticalLines(dc, r.Left, pos00, r.Right - 1, pos01, axisMin, axisMax, axisGrid, System.Drawing.Drawing2D.DashStyle.Dot, color);
        }

        /// <summary>X (parent child space) of a data number.</summary>
        public virtual int GetX(long no, ref DataStatus status)
        {
            return X;
        }

        /// <summary>X of a data number in the virtual (scrolled) area.</summary>
        public virtual int GetVX(long no, ref DataStatus status)
        {
            return 0;
        }

        /// <summary>Data range shown in the visible part.</summary>
        public virtual void GetDrawArea(out long start, out long end)
        {
            start = 0;
            end = -1;
        }

        /// <summary>Data range of the virtual columns vx0..vx1.</summary>
        public virtual void GetDrawArea(int vx0, int vx1, out long start, out long end)
        {
            start = 0;
            end = -1;
        }

        /// <summary>Data number at a virtual X.</summary>
        public virtual long GetDataNo(long vx)
        {
            return -1;
        }

        public virtual void CalcParameter()
        {
        }
    }
}

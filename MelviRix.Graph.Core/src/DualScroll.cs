/*
 * Adds a second horizontal view origin and virtual width to the scrolling view, while the vertical
 * origin viewPointY stays shared with the base view. The manager clamps the second origin through
 * SetVPosition2 and redraws through ScrollX2. The X2 coordinate conversions mirror the base ones,
 * using the second origin.
 */
using System;
using System.Drawing;
using MelviRix.Platform;
using Debug = System.Diagnostics.Debug;

namespace MelviRix.Graph.Core.UI
{
    public class DualScroll : Scroll
    {
        public long viewPointX2;
        public long vsizeX2;

        public DualScroll(GraphObj parent = null)
            : base(parent)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            this.viewPointX2 = 0;
            this.vsizeX2 = 0;
        }

        // Relative座標 ＝ Virtual座標 - Transformation
        public virtual Point Transformation2()
        {
            // Uses the second horizontal origin together with the shared vertical origin, minus
            // the view's own position.
            Point p = new Point((int)this.viewPointX2, (int)this.viewPointY);
            p.Offset(-this.X, -this.Y);
            return p;
        }

        public override void SetVSize()
        {
            base.SetVSize();
            vsizeX2 = Width;
        }

        public virtual void ScrollX2(long vx)
        {
            Object dc = this.BackDC();
            this.viewPointX2 = vx;
            this.Draw(dc);
        }

        public void SetVPosition2(long vx, long vy)
        {
            viewPointX2 = vx;

            long x = this.Width;

            // Clamps to the range 0..vsizeX2 - Width. With vsizeX2 500 and Width 200, an input of
            // 450 becomes 300. When vsizeX2 is below Width the upper limit is negative, and the
            // next check sets 0. The vy argument is not used.
            if (viewPointX2 > vsizeX2 - x)
                viewPointX2 = vsizeX2 - x;
            if (viewPointX2 < 0)
                viewPointX2 = 0;
        }

        public void SetVSize2(long vsizeX, long vsizeY)
        {
            this.vsizeX2 = vsizeX;
        }

        public void VtoR2(long vpx, long vpy, out long rpx, out long rpy)
        {
            rpx = vpx - this.viewPointX2;
            rpy = vpy - this.viewPointY;
        }

        public void RtoV2(long rpx, long rpy, out long vpx, out long vpy)
        {
            vpx = rpx + this.viewPointX2;
            vpy = rpy + this.viewPointY;
        }
    }
}

/*
 * Represents a scrollable view over a virtual area of size vsizeX by vsizeY, whose top-left
 * visible point is viewPointX, viewPointY. VtoR and RtoV convert between virtual and view-relative
 * coordinates using that origin, and SetVPosition keeps the origin inside the virtual area.
 * ScrollX and ScrollY move the origin and redraw off-screen. Pan and swipe gestures on the view
 * move the parent manager's scrollbars and call their Activate.
 */
using System;
using System.Drawing;
using MelviRix.Platform;
using Drawer = MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Core.UI
{
    public class Scroll : GraphGroup
    {
        public long viewPointX;// 表示領域原点表示位置
        public long viewPointY;// 表示領域原点表示位置
        public long vsizeX;    // 仮想領域サイズ
        public long vsizeY;    // 仮想領域サイズ

        public Scroll(GraphObj parent = null)
            :
            base(parent)
        {
            // Initialize is virtual, so a subclass override such as DualScroll's runs here, before
            // the subclass constructor body.
            Initialize();
            // Registers itself as the manager's view.
            if (parent != null && parent is ScrollManager)
                ((ScrollManager)parent).scroll = this;
        }

        public override void DrawPrivate(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            Drawer.DrawIF.FillRectangle(dc, PColor.Gray, rect);

            if (this.vsizeX > 0 && this.vsizeY > 0)
            {
                long x0 = 0;
                long y0 = 0;
                long x, y;
                // VtoR(0, 0) gives the virtual origin relative to the view, which is -viewPointX,
                // -viewPointY. With viewPointX 50, the drawn area starts 50 pixels left of the
                // view's edge once it is moved by the view's location.
                VtoR(x0, y0, out x, out y);
                Rectangle rect2 = new Rectangle((int)x, (int)y, (int)(vsizeX - x0), (int)(vsizeY - y0));
                rect2.Offset(rect.Location);

                Drawer.DrawIF.FillShadowedRect(dc, rect2, 1, PColor.DarkGray, PColor.LightGray, PColor.Black);
            }
        }

        // Relative座標 ＝ Virtual座標 - Transformation
        public override Point Transformation()
        {
            Point p = new Point((int)this.viewPointX, (int)this.viewPointY);
            p.Offset(-this.X, -this.Y);
            return p;
        }

        public virtual void SetVSize()
        {
            // Makes the virtual area exactly the size of the view, so both scroll ranges are
            // empty.
            this.vsizeX = this.Width;
            this.vsizeY = this.Height;
        }

        public virtual void ScrollX(long vx)
        {
            // Draws into the back buffer only; a caller has to flush to show the result.
            Object dc = this.BackDC();
            this.viewPointX = vx;
            this.Draw(dc);
        }

        public virtual void ScrollY(long vy)
        {
            Object dc = this.BackDC();
            this.viewPointY = vy;
            this.Draw(dc);
        }

        public override void MouseMove(MouseButtons button, Point point, Gesture gesture = null)
        {
            // Pan and swipe gestures scroll the view; plain mouse moves go to the base handler.
            if (gesture != null)
            {
                if (gesture is PanGesture)
                    PanScroll((PanGesture)gesture);
                else if (gesture is SwipeGesture)
                    SwipeScroll((SwipeGesture)gesture);
            }
            else
            {
                base.MouseMove(button, point, gesture);
            }
        }

        /// <summary>
        /// 表示位置を指定した後に、仮想領域の最大値、最小値の範囲内におさまるように
        /// 補正します。
        /// </summary>
        /// <param name="vx">表示位置X</param>
        /// <param name="vy">表示位置Y</param>
        public void SetVPosition(long vx, long vy)
        {
            this.viewPointX = vx;
            this.viewPointY = vy;

            long x = this.Width;
            long y = this.Height;

            // Applies the upper limit of vsize minus the view size first, then 0. With vsizeY 1000
            // and Height 300, a vy of 900 becomes 700. When the virtual area is smaller than the
            // view, the origin ends up at 0.
            if (viewPointX > vsizeX - x)
                viewPointX = vsizeX - x;
            if (viewPointX < 0)
                viewPointX = 0;

            if (viewPointY > vsizeY - y)
                viewPointY = vsizeY - y;
            if (viewPointY < 0)
                viewPointY = 0;
        }

        public void SetVSize(long vsizeX, long vsizeY)
        {
            this.vsizeX = vsizeX;
            this.vsizeY = vsizeY;
        }

        public void VtoR(long vpx, long vpy, out long rpx, out long rpy)
        {
            rpx = vpx - this.viewPointX;
            rpy = vpy - this.viewPointY;
        }

        public void RtoV(long rpx, long rpy, out long vpx, out long vpy)
        {
            vpx = rpx + this.viewPointX;
            vpy = rpy + this.viewPointY;
        }

        public virtual void Initialize()
        {
            viewPointX = 0;
            viewPointY = 0;
            vsizeX = 0;
            vsizeY = 0;
        }

        private void PanScroll(PanGesture pan)
        {
            if (parent != null && parent is ScrollManager)
            {
                HScrollbar hs = ((ScrollManager)parent).hScrollbar;
                VScrollbar vs = ((ScrollManager)parent).vScrollbar;

                // Scrolls only by moving the manager's bars: SetValue clamps the value and
                // Activate passes the change on.
                if (pan.Touches >= 1)
                {
                    if (pan.Translation.X != 0 ||
                        pan.Translation.Y != 0)
                    {
                        if (hs != null)
                        {
                            if (pan.Translation.X != 0)
                            {
                                // Subtracting the translation moves the content with the finger; a
                                // pan of +30 lowers the value by 30.
                                hs.SetValue(hs.value - pan.Translation.X);
                                hs.DisplayBar();
                                hs.Activate();
                            }
                        }
                        if (vs != null)
                        {
                            if (pan.Translation.Y != 0)
                            {
                                vs.SetValue(vs.value - pan.Translation.Y);
                                vs.DisplayBar();
                                vs.Activate();
                            }
                        }
                    }
                }
            }
        }

        private void SwipeScroll(SwipeGesture swipe)
        {
            if (parent != null && parent is ScrollManager)
            {
                HScrollbar hs = ((ScrollManager)parent).hScrollbar;
                VScrollbar vs = ((ScrollManager)parent).vScrollbar;

                // One swipe moves a single bar by a tenth of its page, which is 20 for a view of
                // 200. Only the first matching direction in this chain applies, and a left swipe
                // raises the horizontal value.
                if (hs != null && swipe.Direction == SwipeDirection.Left)
                {
                    hs.SetValue(hs.value + hs.view / 10);
                    hs.DisplayBar();
                    hs.Activate();
                }
                else if (hs != null && swipe.Direction == SwipeDirection.Right)
                {
                    hs.SetValue(hs.value - hs.view / 10);
                    hs.DisplayBar();
                    hs.Activate();
                }
                else if (vs != null && swipe.Direction == SwipeDirection.Up)
                {
                    vs.SetValue(vs.value + vs.view / 10);
                    vs.DisplayBar();
                    vs.Activate();
                }
                else if (vs != null && swipe.Direction == SwipeDirection.Down)
                {
                    vs.SetValue(vs.value - vs.view / 10);
                    vs.DisplayBar();
                    vs.Activate();
                }
            }
        }
    }
}

/*
 * Lays out and coordinates a scroll view with one vertical scrollbar and two stacked horizontal
 * scrollbars; the second horizontal bar drives the view's second horizontal origin. Arrange
 * alternates layout (ArrangePrivate) and range setup (SetupScroll) until the bars' visibility
 * stops changing. It has to repeat because SetMinMaxView decides visibility from the view size,
 * and the layout itself depends on visibility. SetupScroll clamps the second origin and passes its
 * range to hScrollbarSecond. ScrollX2 redraws the view off-screen and then flushes it.
 */
using System.Drawing;
using MelviRix.Platform;
using Drawer = MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Core.UI
{
    /// <summary>
    /// DualScrollManager is X方向とY方向のスクロールバーを持つスクロールマネージャー
    /// GraphGroup
    ///  +-Scroll
    ///  +-VScrollbar
    ///  +-HScrollbar
    ///  +-HScrollbarSecond
    /// </summary>
    public class DualScrollManager : ScrollManager
    {
        /// <summary>
        /// Bottom-row horizontal bar. It stays null unless assigned, and this class checks it for
        /// null at each use.
        /// </summary>
        public HScrollbar hScrollbarSecond;

        public DualScrollManager(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int borderWidth = 1, int buttonSize = 16, FillMode fillMode = FillMode.Fill)
            : base(parent, x, y, width, height, borderWidth, buttonSize, fillMode)
        {
            this.hScrollbarSecond = null;
        }

        public override void DrawPrivate(object dc)
        {
            // scrollbar
            Rectangle rect;
            GetLocation(out rect);
            PColor bg = GetBackground();
            PColor topLeft, bottomRight;
            GetShadeColor(bg, out topLeft, out bottomRight);
            // Fills the whole manager area first; the view and the bars are drawn over it.
            Drawer.DrawIF.FillShadowedRect(dc, rect, 1, bg, bottomRight, bottomRight);

            // scroll-box
            int hsc = 0;
            if (hScrollbar != null && hScrollbar.Enable)
                hsc++;
            if (hScrollbarSecond != null && hScrollbarSecond.Enable)
                hsc++;

            if (vScrollbar != null && vScrollbar.Enable && hsc > 0)
            {
                rect.X = rect.Right - vScrollbar.Width;
                // The corner box sits at the bottom-right and is as wide as the vertical bar, with
                // one pixel taken off each size.
                rect.Y = rect.Bottom - hScrollbar.Height * hsc;
                rect.Width = vScrollbar.Width - 1;
                rect.Height = hScrollbar.Height * hsc - 1;
                PColor bg2 = GetBackground();
                PColor topLeft2, bottomRight2;
                GetShadeColor(bg2, out topLeft2, out bottomRight2);
                Drawer.DrawIF.FillShadowedRect(dc, rect, 1, bg2, bottomRight2, bottomRight2);
            }
        }

        // 境界をまたぐ時にオーバーフローすることがあるため再度arrangeする
        public override void Arrange()
        {
            bool visibleBeforeH, visibleBeforeV, visibleBeforeHSecond;
            // Visibility before the layout, compared with visibility after it to detect a change.
            GetScrollbarMode(out visibleBeforeH, out visibleBeforeV, out visibleBeforeHSecond);

            base.Arrange();
            this.SetupScroll();

            bool visibleAfterH, visibleAfterV, visibleAfterHSecond;
            GetScrollbarMode(out visibleAfterH, out visibleAfterV, out visibleAfterHSecond);

            // 各パラメータを変化させながら、安定状態を探す。
            int loop = 0;
            // Each pass may show or hide a bar, which changes the view size and so the ranges of
            // the next pass. Looping stops once a pass leaves every bar's visibility as it found
            // it.
            while (visibleAfterH != visibleBeforeH ||
                   visibleAfterV != visibleBeforeV ||
                   visibleAfterHSecond != visibleBeforeHSecond)
            {
                visibleBeforeH = visibleAfterH;
                visibleBeforeV = visibleAfterV;
                visibleBeforeHSecond = visibleAfterHSecond;

                base.Arrange();
                this.SetupScroll();

                GetScrollbarMode(out visibleAfterH, out visibleAfterV, out visibleAfterHSecond);
                loop++;

                // If visibility has not settled after five passes inside the loop, all bars are
                // hidden and laid out once more, so the layout cannot oscillate forever.
                // SetupScroll does not run after this last layout.
                if (loop > 4)
                {
                    if (vScrollbar != null)
                        vScrollbar.Visible = false;
                    if (hScrollbar != null)
                        hScrollbar.Visible = false;
                    if (hScrollbarSecond != null)
                        hScrollbarSecond.Visible = false;
                    base.Arrange();
                    return;
                }
            }
        }

        public override void ArrangePrivate()
        {
            long width = Width;
            long height = Height;
            long fullWidth = width;
            long fullHeight = height;

            // スクロールバーが見えている場合は、残りスペースから短くする
            long w = width - borderWidth;
            long h = height - borderWidth;

            if (vScrollbar != null && vScrollbar.Visible)
            {
                w -= XS(buttonSize);
                fullWidth -= XS(buttonSize);
            }
            else
            {
                // Without a vertical bar, a border is taken off the right side as well, so the
                // view stays inside the frame.
                w -= borderWidth;
            }

            int hsc = 0;
            if (hScrollbar != null && hScrollbar.Visible)
            {
                h -= YS(buttonSize);
                fullHeight -= YS(buttonSize);
                hsc++;
            }
            if (hScrollbarSecond != null && hScrollbarSecond.Visible)
            {
                h -= YS(buttonSize);
                fullHeight -= YS(buttonSize);
                hsc++;
            }
            // ScrollbarがどちらもVisibleでない時に、borderWidthをスクロールから減算し、
            // 外側と内側の区別ができるようにする。

            if (hsc == 0)
            {
                h -= borderWidth;
            }

            if (scroll != null)
            {
                scroll.X = borderWidth;
                scroll.Y = borderWidth;
                scroll.Width = (int)w;
                scroll.Height = (int)h;
            }

            // Bars are placed whether they are visible or not; only the view's size depends on
            // visibility.
            if (vScrollbar != null)
            {
                vScrollbar.X = (int)(width - XS(buttonSize));
                vScrollbar.Y = 0;
                vScrollbar.Width = XS(buttonSize);
                vScrollbar.Height = (int)fullHeight;
            }
            if (hScrollbarSecond != null)
            {
                hScrollbarSecond.X = 0;
                // In the example above, the second bar gets Y 184, the bottom row, and spans
                // fullWidth 284 so it stops at the vertical bar. The first bar then sits at Y 168.
                hScrollbarSecond.Y = (int)(height - YS(buttonSize));
                hScrollbarSecond.Width = (int)fullWidth;
                hScrollbarSecond.Height = YS(buttonSize);
            }
            if (hScrollbar != null)
            {
                hScrollbar.X = 0;
                hScrollbar.Width = (int)fullWidth;
                hScrollbar.Height = YS(buttonSize);
                if (hScrollbarSecond != null && hScrollbarSecond.Visible)
                {
                    // With a second bar visible, the first sits one bar height higher and the
                    // second takes the bottom row.
                    hScrollbar.Y = (int)(height - YS(buttonSize) - YS(buttonSize));
                }
                else
                {
                    hScrollbar.Y = (int)(height - YS(buttonSize));
                }
            }
        }

        public virtual void ScrollX2(long vx)
        {
            // Requires scroll, when it is set, to be a DualScroll because of the cast. The view
            // draws to the back buffer, and Flush then shows the result.
            if (scroll != null)
                ((DualScroll)scroll).ScrollX2(vx);
            this.Flush();
        }

        public override void SetupScroll()
        {
            base.SetupScroll();

            DualScroll dualScroll = scroll as DualScroll;
            if (dualScroll != null)
            {
                // Re-clamps the current second origin, since the preceding layout may have changed
                // Width.
                dualScroll.SetVPosition2(dualScroll.viewPointX2, dualScroll.viewPointY);
                if (hScrollbarSecond != null)
                {
                    // Sets the range 0..vsizeX2 with the view width as the page size.
                    // SetMinMaxView hides the bar when the page covers the whole range, which is
                    // what Arrange's loop watches.
                    hScrollbarSecond.SetMinMaxView(0, dualScroll.vsizeX2, dualScroll.Width);
                    hScrollbarSecond.SetValue(dualScroll.viewPointX2);
                }
            }
        }

        public void SetVPosition2(long x, long y)
        {
            DualScroll dualScroll = scroll as DualScroll;
            if (dualScroll != null)
            {
                dualScroll.SetVPosition2(x, y);
            }
            // The bar receives x directly and clamps it to its own range in SetValue.
            if (hScrollbarSecond != null)
                hScrollbarSecond.SetValue(x);
        }

        public void GetVPosition2(out long x, out long y)
        {
            DualScroll dualScroll = scroll as DualScroll;
            if (dualScroll != null)
            {
                x = dualScroll.viewPointX2;
            }
            else
            {
                // Falls back to 0 when the view has no second origin; y is read from the base view
                // in either case.
                x = 0;
            }
            y = scroll.viewPointY;
        }

        public void GetVSize2(out long width, out long height)
        {
            DualScroll dualScroll = scroll as DualScroll;
            if (dualScroll != null)
            {
                width = dualScroll.vsizeX2;
                height = dualScroll.vsizeY;
            }
            else
            {
                width = 0;
                height = 0;
            }
        }

        /// <summary>
        /// A missing bar counts as hidden.
        /// </summary>
        private void GetScrollbarMode(out bool hVisible, out bool vVisible, out bool hSecondVisible)
        {
            hVisible = false;
            vVisible = false;
            hSecondVisible = false;
            if (this.hScrollbar != null)
                hVisible = hScrollbar.Visible;
            if (this.vScrollbar != null)
                vVisible = vScrollbar.Visible;
            if (this.hScrollbarSecond != null)
                hSecondVisible = hScrollbarSecond.Visible;
        }
    }
}

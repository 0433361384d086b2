/*
 * Frames a scroll area with a vertical bar on the right and a horizontal bar at the bottom. A
 * VScrollbar attaches itself to vScrollbar from its constructor, and ArrangePrivate sizes the area
 * to what the visible bars leave. Moving the vertical bar reaches ScrollY, which scrolls the area
 * and flushes. SetupScroll works the other way and pushes the area's virtual size, view size and
 * position into the bars.
 */
using System.Drawing;
using MelviRix.Graph.Core.UI;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Core
{
    /// <summary>
    /// Group of a scroll area with a horizontal and a vertical scrollbar. The bars follow the
    /// area's virtual size; moving a bar scrolls the area.
    /// </summary>
    public class ScrollManager : GraphGroup
    {
        public Scroll scroll;
        public HScrollbar hScrollbar;
        public VScrollbar vScrollbar;
        public int buttonSize;

        public ScrollManager(GraphObj parent, int x, int y, int width, int height, int borderWidth, int buttonSize, FillMode fillMode)
            : base(parent, x, y, width, height, borderWidth, fillMode)
        {
            this.buttonSize = buttonSize;
        }

        /// <summary>
        /// Passing bottomRight as the top-left color and topLeft as the bottom-right color reverses
        /// the usual shading.
        /// </summary>
        public override void DrawPrivate(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            PColor bg = GetBackground();
            PColor topLeft, bottomRight;
            GetShadeColor(bg, out topLeft, out bottomRight);
            DrawIF.FillShadowedRect(dc, rect, borderWidth, bg, bottomRight, topLeft);
        }

        public override void ArrangePrivate()
        {
            // Example: Width 200, Height 100, borderWidth 2, both bars visible, and XS and YS of
            // buttonSize returning 16. The area gets 180 x 80 at (2,2), the vertical bar 16 x 84
            // at (184,0) and the horizontal bar 184 x 16 at (0,84). Each bar is shortened by the
            // other so they do not meet in the corner.
            int w = Width - borderWidth * 2;
            int h = Height - borderWidth * 2;
            if (vScrollbar != null && vScrollbar.Visible)
                w -= XS(buttonSize);
            if (hScrollbar != null && hScrollbar.Visible)
                h -= YS(buttonSize);

            if (scroll != null)
            {
                scroll.X = borderWidth;
                scroll.Y = borderWidth;
                scroll.Width = w > 0 ? w : 0;
                // Sizes are clamped to 0 when the manager is smaller than its border plus its
                // bars.
                scroll.Height = h > 0 ? h : 0;
            }
            // A hidden bar is still placed; it only stops taking space from the area and from the
            // other bar.
            if (vScrollbar != null)
            {
                vScrollbar.X = Width - XS(buttonSize);
                vScrollbar.Y = 0;
                vScrollbar.Width = XS(buttonSize);
                vScrollbar.Height = (hScrollbar != null && hScrollbar.Visible) ? Height - YS(buttonSize) : Height;
            }
            if (hScrollbar != null)
            {
                hScrollbar.X = 0;
                hScrollbar.Y = Height - YS(buttonSize);
                hScrollbar.Width = (vScrollbar != null && vScrollbar.Visible) ? Width - XS(buttonSize) : Width;
                hScrollbar.Height = YS(buttonSize);
            }
        }

        public override void GetRSize(out long width, out long height)
        {
            if (scroll != null)
            {
                // Reports the scroll area's visible size rather than the manager's own, so the
                // bars and border are left out.
                width = scroll.Width;
                height = scroll.Height;
            }
            else
            {
                base.GetRSize(out width, out height);
            }
        }

        /// <summary>Re-clamps the view position and gives the bars the area's range.</summary>
        public virtual void SetupScroll()
        {
            if (scroll == null)
                return;
            // Runs before the bars are set, so they receive the position the area settles on.
            scroll.SetVPosition(scroll.viewPointX, scroll.viewPointY);
            if (hScrollbar != null)
            {
                hScrollbar.SetMinMaxView(0, scroll.vsizeX, scroll.Width);
                hScrollbar.SetValue(scroll.viewPointX);
            }
            if (vScrollbar != null)
            {
                vScrollbar.SetMinMaxView(0, scroll.vsizeY, scroll.Height);
                vScrollbar.SetValue(scroll.viewPointY);
            }
        }

        public virtual void ScrollX(long vx)
        {
            if (scroll != null)
                scroll.ScrollX(vx);
            // Flush runs even when there is no scroll area.
            this.Flush();
        }

        public virtual void ScrollY(long vy)
        {
            if (scroll != null)
                scroll.ScrollY(vy);
            this.Flush();
        }

        public void SetVPosition(long x, long y)
        {
            // Unlike ScrollX and ScrollY, nothing is flushed here.
            if (scroll != null)
                scroll.SetVPosition(x, y);
            if (hScrollbar != null)
                hScrollbar.SetValue(x);
            if (vScrollbar != null)
                vScrollbar.SetValue(y);
        }

        public void GetVPosition(out long x, out long y)
        {
            x = scroll != null ? scroll.viewPointX : 0;
            y = scroll != null ? scroll.viewPointY : 0;
        }

        public void SetVSize(long width, long height)
        {
            if (scroll != null)
                scroll.SetVSize(width, height);
        }

        public void GetVSize(out long width, out long height)
        {
            width = scroll != null ? scroll.vsizeX : 0;
            height = scroll != null ? scroll.vsizeY : 0;
        }

        public void SetButtonSize(int size)
        {
            // Only stores the size; the layout follows at the next ArrangePrivate.
            buttonSize = size;
        }
    }
}

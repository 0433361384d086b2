/*
 * Arrow buttons that step a scrollbar. The up button attaches itself to a VScrollbar parent, and
 * the left and right buttons to an HScrollbar parent, by storing themselves in the parent's button
 * field from their constructors. On Activate a button moves its parent scrollbar's value by Step
 * times the scrollbar's move, redraws the bar, activates the scrollbar and then raises Activated.
 * Each subclass only supplies Step and the arrow triangle; drawing is shared, and colors come from
 * the parent when there is one.
 */
using System.Drawing;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Core.UI
{
    /// <summary>
    /// Arrow buttons of the scrollbars besides ScrollDownButton: each steps its scrollbar by the
    /// scrollbar's move amount and registers itself with the scrollbar.
    /// </summary>
    public abstract class ScrollArrowButton : ScrollButton
    {
        protected ScrollArrowButton(GraphObj parent, int x, int y, int width, int height, int borderWidth, int proceedInterval)
            : base(parent, x, y, width, height, borderWidth, proceedInterval)
        {
        }

        /// <summary>+1 steps forward, -1 back.</summary>
        protected abstract int Step { get; }

        /// <summary>Arrow triangle inside the rectangle.</summary>
        protected abstract Point[] Arrow(Rectangle rect);

        /// <summary>
        /// Status A draws a bevelled button whose shade colors are derived from the foreground,
        /// with a light blue arrow outlined in black.
        /// </summary>
        public override void DrawStatusA(object dc)
        {
            Clip(dc);
            Rectangle rect;
            GetLocation(out rect);
            PColor topLeft, bottomRight;
            GetShadeColor(GetForeground(), out topLeft, out bottomRight);
            Button.DrawButton(dc, rect, this.borderWidth, GetBackground(), topLeft, bottomRight);
            Point[] tri = Arrow(rect);
            DrawIF.FillPolygon(dc, PColor.LightBlue, tri);
            DrawIF.DrawPolygon(dc, PColor.Black, tri, 1);
        }

        /// <summary>
        /// Status B uses the same dark color for both edges of a one-pixel frame, whatever
        /// borderWidth is, so there is no bevel; the arrow is filled black.
        /// </summary>
        public override void DrawStatusB(object dc)
        {
            Clip(dc);
            Rectangle rect;
            GetLocation(out rect);
            PColor background = GetBackground();
            PColor c = GetDarkColor(background);
            DrawIF.FillShadowedRect(dc, rect, 1, background, c, c);
            Point[] tri = Arrow(rect);
            DrawIF.FillPolygon(dc, PColor.Black, tri);
            DrawIF.DrawPolygon(dc, PColor.Black, tri, 1);
        }

        public override void Activate()
        {
            Scrollbar scrollbar = parent as Scrollbar;
            if (scrollbar != null)
            {
                // Example: value 100 and move 10 give SetValue(90) on an up button and
                // SetValue(110) on a right button. The bar is redrawn before the scrollbar is
                // activated; for a VScrollbar, activation passes the new value to its
                // ScrollManager.
                scrollbar.SetValue(scrollbar.value + Step * scrollbar.move);
                scrollbar.DisplayBar();
                scrollbar.Activate();
            }
            // Activated is raised even when the parent is not a Scrollbar and nothing moved.
            if (this.Activated != null)
                Activated(this, null);
        }

        public override PColor GetForeground()
        {
            return parent != null ? parent.GetForeground() : base.GetForeground();
        }

        public override PColor GetBackground()
        {
            return parent != null ? parent.GetBackground() : base.GetBackground();
        }

        /// <summary>
        /// Uses the shorter side, so the arrow stays inside a button that is not square.
        /// </summary>
        protected static int Side(Rectangle rect)
        {
            return rect.Width <= rect.Height ? rect.Width : rect.Height;
        }
    }

    public class ScrollUpButton : ScrollArrowButton
    {
        public ScrollUpButton(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int borderWidth = 2, int proceedInterval = 50)
            : base(parent, x, y, width, height, borderWidth, proceedInterval)
        {
            // Registration happens only under a VScrollbar; under any other parent no button field
            // points to this button.
            if (parent != null && parent is VScrollbar)
                ((VScrollbar)parent).buttonUp = this;
        }

        protected override int Step { get { return -1; } }

        protected override Point[] Arrow(Rectangle rect)
        {
            // Example for rect (0,0,16,16): d is 16 and the center is (8,8), so the tip is (8,4)
            // and the base corners are (4,12) and (12,12), because (int)(16 * 0.3) is 4.
            int d = Side(rect);
            int cx = (rect.Left + rect.Right) / 2, cy = (rect.Top + rect.Bottom) / 2;
            return new Point[] {
                new Point(cx, cy - (int)(d * 0.25)),
                new Point(cx - (int)(d * 0.3), cy + (int)(d * 0.25)),
                new Point(cx + (int)(d * 0.3), cy + (int)(d * 0.25)) };
        }
    }

    public class ScrollLeftButton : ScrollArrowButton
    {
        public ScrollLeftButton(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int borderWidth = 2, int proceedInterval = 50)
            : base(parent, x, y, width, height, borderWidth, proceedInterval)
        {
            if (parent != null && parent is HScrollbar)
                ((HScrollbar)parent).buttonLeft = this;
        }

        protected override int Step { get { return -1; } }

        protected override Point[] Arrow(Rectangle rect)
        {
            // Same fractions as the up arrow turned a quarter: the tip is at cx - d/4 and the base
            // at cx + d/4.
            int d = Side(rect);
            int cx = (rect.Left + rect.Right) / 2, cy = (rect.Top + rect.Bottom) / 2;
            return new Point[] {
                new Point(cx - (int)(d * 0.25), cy),
                new Point(cx + (int)(d * 0.25), cy - (int)(d * 0.3)),
                new Point(cx + (int)(d * 0.25), cy + (int)(d * 0.3)) };
        }
    }

    public class ScrollRightButton : ScrollArrowButton
    {
        public ScrollRightButton(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int borderWidth = 2, int proceedInterval = 50)
            : base(parent, x, y, width, height, borderWidth, proceedInterval)
        {
            if (parent != null && parent is HScrollbar)
                ((HScrollbar)parent).buttonRight = this;
        }

        protected override int Step { get { return 1; } }

        protected override Point[] Arrow(Rectangle rect)
        {
            // Mirror of the left arrow: the tip is at cx + d/4 and the base at cx - d/4.
            int d = Side(rect);
            int cx = (rect.Left + rect.Right) / 2, cy = (rect.Top + rect.Bottom) / 2;
            return new Point[] {
                new Point(cx + (int)(d * 0.25), cy),
                new Point(cx - (int)(d * 0.25), cy - (int)(d * 0.3)),
                new Point(cx - (int)(d * 0.25), cy + (int)(d * 0.3)) };
        }
    }
}

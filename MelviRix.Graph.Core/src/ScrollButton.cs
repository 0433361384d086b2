/*
 * Gives scrollbar arrow buttons press-and-hold repeat. A press activates once and starts a timer,
 * and each tick activates again every proceedInterval milliseconds until release stops the timer.
 * ScrollDownButton's Activate adds the parent scrollbar's move step to its value, redraws the bar
 * and notifies it. It draws a downward triangle in either a raised or a pressed state, with
 * colours taken from the parent.
 */
using System;
using System.Drawing;
using MelviRix.Platform;
using Drawer = MelviRix.Platform.Drawer;
using Debug = System.Diagnostics.Debug;

namespace MelviRix.Graph.Core.UI
{
    public class ScrollButton : Button
    {
        /// <summary>
        /// Repeat interval in milliseconds for the scrollbar timer.
        /// </summary>
        protected int proceedInterval;

        public ScrollButton(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int borderWidth = 2, int proceedInterval = 50)
            : base(parent, x, y, width, height, borderWidth)
        {
            this.proceedInterval = proceedInterval;
        }

        public override void DrawPrivate(object dc)
        {
            // The pressed look is used while the parent reports this button as its current target.
            if (Enable && this.parent != null && this.parent.GetTarget() == this)
                DrawStatusB(dc);
            else
                DrawStatusA(dc);
        }

        public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (Enable)
            {
                base.MouseDown(button, point, gesture);
                Activate();
                // Activate runs once at once, so a single click steps once; the timer supplies the
                // repeats.
                SetTimer(TimerType.Scrollbar, proceedInterval);
            }
        }

        public override void MouseUp(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (Enable)
            {
                // Redraws the released look into the back buffer and copies it to the screen. The
                // drawing states are restored in the reverse order of saving.
                Object dc0 = this.BackDC();
                Object dc1 = this.DC();
                Drawer.DrawIF.SaveState(dc1);
                Drawer.DrawIF.SaveState(dc0);
                this.Clip(dc0);
                DrawStatusA(dc0);
                this.Clip(dc1);
                this.Flush(dc1, dc0);
                Drawer.DrawIF.RestoreState(dc0);
                Drawer.DrawIF.RestoreState(dc1);
                this.buttonDown = false;
            }

            // The timer is stopped even when the button is disabled, so no repeat continues after
            // release.
            KillTimer(TimerType.Scrollbar);
        }

        public override void MouseMove(MouseButtons button, Point point, Gesture gesture = null)
        {
        }

        public override void OnTimer(TimerType type)
        {
            if (Enable && type == TimerType.Scrollbar)
                Activate();
        }
    }

    public class ScrollDownButton : ScrollButton
    {
        public ScrollDownButton(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int borderWidth = 2, int proceedInterval = 50)
            : base(parent, x, y, width, height, borderWidth, proceedInterval)
        {
            // Registers itself as the parent vertical bar's down button.
            if (parent != null && parent is VScrollbar)
                ((VScrollbar)parent).buttonDown = this;
        }

        public override void DrawStatusA(object dc)
        {
            Clip(dc);
            Rectangle rect;
            GetLocation(out rect);
            PColor topLeft, bottomRight;
            GetShadeColor(GetForeground(), out topLeft, out bottomRight);
            DrawStatusA(dc, rect, this.borderWidth, this.GetBackground(), topLeft, bottomRight);
        }

        public override void DrawStatusB(object dc)
        {
            Clip(dc);
            Rectangle rect;
            GetLocation(out rect);
            DrawStatusB(dc, rect, this.GetBackground());
        }

        public override void Activate()
        {
            if (this.parent != null &&
                this.parent is Scrollbar)
            {
                Scrollbar scrollbar = (Scrollbar)this.parent;
                // Steps down by the bar's move; SetValue clamps the result at max - view.
                long value = scrollbar.value + scrollbar.move;
                scrollbar.SetValue(value);
                scrollbar.DisplayBar();
                scrollbar.Activate();
            }
            if (this.Activated != null)
                Activated(this, null);
        }

        public override PColor GetForeground()
        {
            PColor fg = PColor.Gray;
            if (this.parent != null)
                fg = parent.GetForeground();
            else
                fg = base.GetForeground();
            return fg;
        }

        public override PColor GetBackground()
        {
            PColor bg = PColor.Gray;
            if (this.parent != null)
                bg = parent.GetBackground();
            else
                bg = base.GetBackground();
            return bg;
        }

        private void DrawStatusA(object dc, Rectangle rect, int borderWidth, PColor background, PColor topLeft, PColor bottomRight)
        {
            Button.DrawButton(dc, rect, borderWidth, background, topLeft, bottomRight);

            Point[] tri = new Point[3];
            int width = rect.Width;
            int height = rect.Height;
            // The triangle is scaled to the shorter side. For a 16 by 16 rectangle at the origin,
            // d is 16, the tip is at (8, 12) and the base corners are at (4, 4) and (12, 4), since
            // 0.3 * 16 truncates to 4.
            int d = width <= height ? width : height;

            int cx = (rect.Left + rect.Right) / 2;
            int cy = (rect.Top + rect.Bottom) / 2;
            tri[0].X = cx;
            tri[0].Y = cy + (int)(d * 0.25);
            tri[1].X = cx - (int)(d * 0.3);
            tri[1].Y = cy - (int)(d * 0.25);
            tri[2].X = cx + (int)(d * 0.3);
            tri[2].Y = tri[1].Y;
            Drawer.DrawIF.FillPolygon(dc, PColor.LightBlue, tri);
            Drawer.DrawIF.DrawPolygon(dc, PColor.Black, tri, 1);
        }

        private void DrawStatusB(object dc, Rectangle rect, PColor background)
        {
            // The pressed look uses a flat dark border and a black arrow instead of the light blue
            // one.
            PColor c = GetDarkColor(background);
            Drawer.DrawIF.FillShadowedRect(dc, rect, 1, background, c, c);

            Point[] tri = new Point[3];
            int width = rect.Width;
            int height = rect.Height;
            int d = width <= height ? width : height;

            int cx = (rect.Left + rect.Right) / 2;
            int cy = (rect.Top + rect.Bottom) / 2;
            tri[0].X = cx;
            tri[0].Y = cy + (int)(d * 0.25);
            tri[1].X = cx - (int)(d * 0.3);
            tri[1].Y = cy - (int)(d * 0.25);
            tri[2].X = cx + (int)(d * 0.3);
            tri[2].Y = tri[1].Y;
            Drawer.DrawIF.FillPolygon(dc, PColor.Black, tri);
            Drawer.DrawIF.DrawPolygon(dc, PColor.Black, tri, 1);
        }
    }
}

/*
 * Draws and handles the thumb track of a horizontal scrollbar, reading min, max, value and view
 * from its parent scrollbar. DrawPrivate turns those values into a thumb size and position in
 * pixels. The mouse handlers turn pixel positions back into values through CalcValue and Where.
 * The press state lives in Bar's type-level where, targetPos and clickPos fields: MouseDown sets
 * them, MouseMove uses them while dragging, and MouseUp clears them and stops the page-repeat
 * timer.
 */
using System.Drawing;
using MelviRix.Platform;
using Drawer = MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Core.UI
{
    /// <summary>
    /// HBar is 水平スクロールバーのバーコンポーネント
    /// </summary>
    public class HBar : Bar
    {
        public HBar(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int borderWidth = 2)
            : base(parent, x, y, width, height, borderWidth)
        {
            this.ForeColor = PColor.Gray;
        }

        public override void DrawPrivate(object dc)
        {
            // Draws only under an HScrollbar parent; under any other parent the area is left
            // untouched.
            if (this.parent != null && this.parent is HScrollbar)
            {
                HScrollbar hs = (HScrollbar)this.parent;
                long hmin = hs.min;
                long hmax = hs.max;
                long hval = hs.value;
                long hview = hs.view;

                PColor bg = GetBackground();
                PColor fg = GetForeground();
                GetShadeColor(fg, out topLeft, out bottomRight);

                Rectangle rect;
                GetLocation(out rect);
                Drawer.DrawIF.FillRectangle(dc, bg, rect);
                if (hval >= hmin)
                {
                    long length = this.Width;
                    // The thumb width is the page's share of the range, and at least 12 pixels.
                    // With min 0, max 499, view 200 and Width 300, size is 200/499*300 = 120.
                    this.size = (long)((double)hview / (double)(hmax - hmin) * length);
                    if (this.size < 12) this.size = 12;

                    // The position maps the value over the movable range onto the free track.
                    // Continuing the example with value 100 gives 100/299*180 = 60. The next line
                    // keeps the thumb from running past the right end.
                    this.position = (long)((double)(hval - hmin) / (double)(hmax - hmin - hview) * (length - this.size));
                    if (this.position + this.size > length) this.position = length - this.size;

                    if (this.position >= 0)
                    {
                        rect.X += (int)position;
                        rect.Width = (int)size;
                        Drawer.DrawIF.FillShadowedRect(dc, rect, this.borderWidth, fg, topLeft, bottomRight);
                    }
                }
                else
                {
                    // A value below min fills the whole track with the foreground colour.
                    Drawer.DrawIF.FillRectangle(dc, fg, rect);
                }
            }
        }

        public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
        {
            Point ofs = Transformation();
            point.X += ofs.X;
            point.Y += ofs.Y;
            Scrollbar scrollbar = (Scrollbar)this.parent;

            // targetPos is the value that would centre the thumb on the click, so page steps stop
            // there instead of passing it.
            Bar.targetPos = CalcValue(point.X - size / 2, Width);
            Bar.where = Where(point.X);
            switch (Bar.where)
            {
                case AreaType.ScrollBox:
                    // Remembers where inside the thumb it was grabbed, so dragging keeps that
                    // offset.
                    Bar.clickPos = point.X - position;
                    this.active = true;
                    break;
                case AreaType.NextPage:
                    {
                        // Pages forward by one view, but no further than targetPos. The timer then
                        // repeats the step while the button is held.
                        long value = scrollbar.value + scrollbar.view;
                        value = (value < Bar.targetPos) ? value : Bar.targetPos;
                        scrollbar.SetValue(value);
                        scrollbar.DisplayBar();
                        scrollbar.Activate();
                        SetTimer(TimerType.Scrollbar, 50);
                    }
                    break;
                case AreaType.PrevPage:
                    {
                        // Mirrors the forward case: one view back, but no further than targetPos.
                        long value = scrollbar.value - scrollbar.view;
                        value = (value > Bar.targetPos) ? value : Bar.targetPos;
                        scrollbar.SetValue(value);
                        scrollbar.DisplayBar();
                        scrollbar.Activate();
                        SetTimer(TimerType.Scrollbar, 50);
                    }
                    break;
                default:
                    break;
            }
        }

        public override void MouseUp(MouseButtons button, Point point, Gesture gesture = null)
        {
            Point ofs = Transformation();
            point.X += ofs.X;
            point.Y += ofs.Y;

            switch (Bar.where)
            {
                case AreaType.None:
                    break;
                case AreaType.ScrollBox:
                    break;
                case AreaType.NextPage:
                    break;
                case AreaType.PrevPage:
                    break;
                default:
                    break;
            }

            // Resets the shared press state so the next press starts clean.
            KillTimer(TimerType.Scrollbar);
            Bar.where = AreaType.None;
            Bar.targetPos = 0;
            this.active = false;
        }

        public override void MouseMove(MouseButtons button, Point point, Gesture gesture = null)
        {
            Point ofs = Transformation();
            point.X += ofs.X;
            point.Y += ofs.Y;
            Scrollbar scrollbar = (Scrollbar)this.parent;

            long value;
            switch (Bar.where)
            {
                case AreaType.None:
                    break;
                case AreaType.ScrollBox:
                    // Subtracting clickPos keeps the grab point under the cursor. The scrollbar is
                    // updated only when the value actually changes.
                    value = CalcValue(point.X - Bar.clickPos, Width);
                    if (value != scrollbar.value)
                    {
                        scrollbar.SetValue(value);
                        scrollbar.DisplayBar();
                        scrollbar.Activate();
                    }
                    break;
                case AreaType.NextPage:
                    break;
                case AreaType.PrevPage:
                    break;
                default:
                    break;
            }
        }

        public override PColor GetForeground()
        {
            // The initial gray is always replaced: by the parent's colour when there is a parent,
            // otherwise by the base colour.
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
    }
}

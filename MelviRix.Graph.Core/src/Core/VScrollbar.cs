/*
 * Vertical scrollbar and its thumb track. The bar registers with a ScrollManager parent, builds
 * its buttons and VBar in Create and lays them out in ArrangePrivate; Activate forwards the value
 * to the manager's ScrollY. VBar draws a thumb sized by the view against the range. A click either
 * starts a thumb drag or pages toward the click with a 50 ms Scrollbar timer; MouseMove drags and
 * MouseUp stops both. The drag state lives in static Bar fields shared by all bars.
 */
using System.Drawing;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Core.UI
{
    /// <summary>
    /// Vertical scrollbar: up button on top, down button at the bottom, VBar between.
    /// </summary>
    public class VScrollbar : Scrollbar
    {
        public GraphObj buttonUp;
        public GraphObj buttonDown;

        public VScrollbar(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int move = 10)
            : base(parent, x, y, width, height, move)
        {
            if (parent != null && parent is ScrollManager)
                ((ScrollManager)parent).vScrollbar = this;
        }

        public override bool Create(int borderWidth)
        {
            // Children start with zero size; ArrangePrivate gives them their places.
            GraphObj bd = new ScrollDownButton(this, 0, 0, 0, 0, borderWidth, 50);
            GraphObj bu = new ScrollUpButton(this, 0, 0, 0, 0, borderWidth, 50);
            GraphObj b = new VBar(this, 0, 0, 0, 0, borderWidth);
            return (bd != null && bu != null && b != null);
        }

        public override void ArrangePrivate()
        {
            // Example: Width 18 and Height 200 give square buttons of side 16 at (1,1) and (1,183)
            // and a track of (1,17,16,166). Without an up button the track starts at y 1.
            int bs = this.Width - 2;
            int bsy = 1;
            int y = this.Height - 2;

            if (this.buttonUp != null)
            {
                this.buttonUp.Rect = new Rectangle(1, 1, bs, bs);
                bsy += bs;
                y -= bs;
            }
            if (this.buttonDown != null)
            {
                this.buttonDown.Rect = new Rectangle(1, Height - bs - 1, bs, bs);
                y -= bs;
            }
            // A bar shorter than its buttons gets a zero-height track instead of a negative one.
            y = (y > 0) ? y : 0;
            if (this.bar != null)
                this.bar.Rect = new Rectangle(1, bsy, bs, y);
        }

        public override void Activate()
        {
            // The manager scrolls and flushes before the base handling runs.
            if (this.parent != null && this.parent is ScrollManager)
                ((ScrollManager)this.parent).ScrollY(value);
            base.Activate();
        }

        public override void DisplayBar()
        {
            base.DisplayBar();
            if (this.buttonUp != null && Visible)
                this.buttonUp.Display();
            if (this.buttonDown != null && Visible)
                this.buttonDown.Display();
        }
    }

    /// <summary>
    /// Thumb track of a VScrollbar (vertical counterpart of HBar).
    /// </summary>
    public class VBar : Bar
    {
        public VBar(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int borderWidth = 2)
            : base(parent, x, y, width, height, borderWidth)
        {
        }

        public override void DrawPrivate(object dc)
        {
            VScrollbar vs = parent as VScrollbar;
            if (vs == null)
                return;
            PColor bg = parent.GetBackground();
            PColor fg = parent.GetForeground();
            GetShadeColor(fg, out topLeft, out bottomRight);
            Rectangle rect;
            GetLocation(out rect);
            DrawIF.FillRectangle(dc, bg, rect);
            // No thumb is drawn when the value is below min or the whole range fits in the view;
            // only the empty track is drawn.
            if (vs.value < vs.min || vs.max - vs.min - vs.view <= 0)
                return;
            long length = this.Height;
            // Example: min 0, max 1000, view 100, Height 200 and value 450 give size 0.1 * 200 =
            // 20 and position 450 / 900 * 180 = 90. Both stay in the fields that MouseDown reads.
            size = (long)((double)vs.view / (vs.max - vs.min) * length);
            // The 12-pixel minimum keeps a thumb visible when the range is large.
            if (size < 12) size = 12;
            position = (long)((double)(vs.value - vs.min) / (vs.max - vs.min - vs.view) * (length - size));
            if (position + size > length) position = length - size;
            if (position >= 0)
            {
                rect.Y += (int)position;
                rect.Height = (int)size;
                DrawIF.FillShadowedRect(dc, rect, borderWidth, fg, topLeft, bottomRight);
            }
        }

        public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
        {
            Point ofs = Transformation();
            point.Offset(ofs);
            Scrollbar scrollbar = (Scrollbar)parent;
            // targetPos is the value whose thumb would be centered on the click, and paging never
            // passes it. Example: value 100, view 100 and targetPos 150 give 150 on NextPage
            // instead of 200.
            Bar.targetPos = CalcValue(point.Y - size / 2, Height);
            Bar.where = Where(point.Y);
            switch (Bar.where)
            {
                case AreaType.ScrollBox:
                    // Distance from the thumb's top to the grab point, kept so MouseMove moves the
                    // thumb without a jump.
                    Bar.clickPos = point.Y - position;
                    active = true;
                    break;
                case AreaType.NextPage:
                    scrollbar.SetValue(System.Math.Min(scrollbar.value + scrollbar.view, Bar.targetPos));
                    scrollbar.DisplayBar();
                    scrollbar.Activate();
                    SetTimer(TimerType.Scrollbar, 50);
                    break;
                case AreaType.PrevPage:
                    scrollbar.SetValue(System.Math.Max(scrollbar.value - scrollbar.view, Bar.targetPos));
                    scrollbar.DisplayBar();
                    scrollbar.Activate();
                    SetTimer(TimerType.Scrollbar, 50);
                    break;
            }
        }

        public override void MouseUp(MouseButtons button, Point point, Gesture gesture = null)
        {
            // Resets the shared state whatever area was hit, which ends both paging and dragging.
            KillTimer(TimerType.Scrollbar);
            Bar.where = AreaType.None;
            Bar.targetPos = 0;
            active = false;
        }

        public override void MouseMove(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (Bar.where != AreaType.ScrollBox)
                return;
            Point ofs = Transformation();
            point.Offset(ofs);
            Scrollbar scrollbar = (Scrollbar)parent;
            long value = CalcValue(point.Y - Bar.clickPos, Height);
            // Skips SetValue, the redraw and the scroll when the position maps to the current
            // value.
            if (value != scrollbar.value)
            {
                scrollbar.SetValue(value);
                scrollbar.DisplayBar();
                scrollbar.Activate();
            }
        }
    }
}

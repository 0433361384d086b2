/*
 * Holds a scrollbar's value model: a range min..max, a page size view, a step move and the current
 * value, which SetValue keeps within min..max - view. SetMinMaxView sets the range and shows or
 * hides the bar. Activate notifies listeners and the owning scroll manager after a change, and
 * DisplayBar redraws only the track.
 */
using System.Drawing;
using MelviRix.Platform;
using Drawer = MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Core.UI
{
    public class Scrollbar : GraphGroup
    {
        public GraphObj bar;
        public long move;
        public long min;
        public long max;
        public long value;
        public long view;

        public Scrollbar(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int move = 10)
            :
            base(parent, x, y, width, height)
        {
            this.bar = null;
            this.move = move;
            this.min = 0;
            // The default range is 0..499 with a page of 200, so value can go up to 299.
            this.max = 499;
            this.value = 0;
            this.view = 200;
        }

        public override void DrawPrivate(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);

            PColor bg = GetBackground();
            PColor topLeft, bottomRight;
            GetShadeColor(bg, out topLeft, out bottomRight);
            Drawer.DrawIF.FillShadowedRect(dc, rect, 1, bg, bottomRight, topLeft);
        }

        public override void SetSize(int width, int height)
        {
            // Resizing lays out the child buttons and track again.
            base.SetSize(width, height);
            this.Arrange();
        }

        public virtual bool Create(int borderWidth)
        {
            return false;
        }

        public override void SetValue(long value)
        {
            this.value = value;
            // With max 499 and view 200, a value of 350 becomes 299. When max - view is below min,
            // the last check sets the value to min.
            if (value < min)
                this.value = min;
            if (value > max - this.view)
                this.value = max - this.view;

            if (this.value < min)
                this.value = min;
        }

        public override void Activate()
        {
            // Raises ValueChanged first, then the manager's Scrolled with this bar as the sender.
            if (this.ValueChanged != null)
                ValueChanged(this, null);

            // notifiy scrollbar value changed to scrollmanager.
            if (this.parent != null &&
                this.parent is ScrollManager)
            {
                if (this.parent.Scrolled != null)
                    this.parent.Scrolled(this, null);
            }
        }

        public override void MouseDoubleClick(MouseButtons button, Point point)
        {
            // A double click is handled as another press, so fast clicking keeps stepping.
            MouseDown(button, point, null);
        }

        public virtual void DisplayBar()
        {
            if (this.bar != null && Visible)
            {
                this.bar.Draw();
                this.bar.Flush();
            }
        }

        public void SetMinMaxView(long min, long max, long view)
        {
            this.min = min;
            this.max = max;
            this.view = view;

            // The bar is hidden when the page covers the whole range or is not positive. The
            // current value is then clamped again to the new range.
            if (
                this.view >= (this.max - this.min) ||
                this.view <= 0)
                this.Visible = false;
            else
                this.Visible = true;

            this.SetValue(value);
        }

        public long GetValue()
        {
            return value;
        }
    }
}

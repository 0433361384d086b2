/*
 * Lays out a horizontal scrollbar as a left button, a track and a right button, and forwards value
 * changes to the owning scroll manager's horizontal scroll. Create builds the children, and
 * ArrangePrivate sizes them from the bar's height. Activate scrolls the view before raising the
 * base events.
 */
using MelviRix.Platform;

namespace MelviRix.Graph.Core.UI
{
    /// <summary>
    /// HScrollbar is 水平スクロールバー
    ///  |<buttonLeft>*<---- bar ---->*<buttonRight>|
    /// </summary>
    public class HScrollbar : Scrollbar
    {
        public GraphObj buttonLeft;
        public GraphObj buttonRight;

        public HScrollbar(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int move = 10)
            : base(parent, x, y, width, height, move)
        {
            // Registers itself as the parent manager's horizontal bar.
            if (parent != null && parent is ScrollManager)
                ((ScrollManager)parent).hScrollbar = this;

            this.buttonLeft = null;
            this.buttonRight = null;
        }

        public override bool Create(int borderWidth)
        {
            GraphObj br = new ScrollRightButton(this, 0, 0, 0, 0, borderWidth, 50);
            GraphObj bl = new ScrollLeftButton(this, 0, 0, 0, 0, borderWidth, 50);
            GraphObj b = new HBar(this, 0, 0, 0, 0, borderWidth);
            return (br != null && bl != null && b != null);
        }

        public override void ArrangePrivate()
        {
            // Buttons are squares with sides of Height - 2 and a one-pixel inset. With Width 200
            // and Height 18 they are 16 wide: the left one at X 1, the right one at X 183, and the
            // track at X 17 with a width of 166.
            int bs = this.Height - 2;
            int bsx = 1;
            int x = this.Width - 2;

            if (this.buttonLeft != null)
            {
                this.buttonLeft.X = 1;
                this.buttonLeft.Y = 1;
                this.buttonLeft.Width = bs;
                this.buttonLeft.Height = bs;
                bsx += bs;
                x -= bs;
            }

            if (this.buttonRight != null)
            {
                this.buttonRight.X = Width - bs - 1;
                this.buttonRight.Y = 1;
                this.buttonRight.Width = bs;
                this.buttonRight.Height = bs;
                x -= bs;
            }
            // Keeps the track width from going negative when the bar is narrower than its buttons.
            x = (x > 0) ? x : 0;

            if (this.bar != null)
            {
                this.bar.X = bsx;
                this.bar.Y = 1;
                this.bar.Width = x;
                this.bar.Height = bs;
            }
        }

        public override void Activate()
        {
            // Scrolls the view to the new value before the base raises ValueChanged and Scrolled.
            if (this.parent != null && this.parent is ScrollManager)
            {
                ((ScrollManager)this.parent).ScrollX(value);
            }
            base.Activate();
        }

        public override void DisplayBar()
        {
            base.DisplayBar();
            if (this.buttonLeft != null && Visible)
            {
                this.buttonLeft.Draw();
                this.buttonLeft.Flush();
            }
            if (this.buttonRight != null && Visible)
            {
                this.buttonRight.Draw();
                this.buttonRight.Flush();
            }
        }
    }
}

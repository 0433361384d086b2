/*
 * Implements a draggable divider that moves horizontally between its previous and next siblings.
 * GetMinMaxOffset bounds the drag by the siblings' widths less their margins. GetOffset clamps the
 * pointer movement to those bounds, and AdjustLocation shifts the divider and resizes both
 * siblings by the same amount.
 */
using System.Drawing;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Core.UI
{
    public class HSplitter : Splitter
    {
        public HSplitter(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, int borderWidth = 1,
                   int prevMargin = -1, int nextMargin = -1)
            : base(parent, x, y, width, height, borderWidth, prevMargin, nextMargin)
        {
            this.BackColor = PColor.LightBlue;
        }

        public override void OnEnter(Point point)
        {
            if (this.Visible && this.Enable)
                GetPane().SetCursor(CursorType.Horizontal);
            base.OnEnter();
        }

        public override void DrawSplitter(object dc, bool active)
        {
            DrawIF.SaveState(dc);
            Clip(dc);
            Rectangle rect;
            GetLocation(out rect);
            PColor bg = GetBackground();
            DrawIF.FillRectangle(dc, bg, rect);
            DrawIF.RestoreState(dc);
        }

        public override void GetMinMaxOffset(ref int min, ref int max)
        {
            GraphObj next = GetNext();
            GraphObj prev = GetPrev();
            if (next != null)
            {
                int w = next.Width;
                // A negative margin is stored back as 0. With a next width of 150 and nextMargin
                // 30, max is 120.
                this.nextMargin = (nextMargin >= 0) ? nextMargin : 0;
                max = w - this.nextMargin;
                max = max > 0 ? max : 0;
            }
            else
                max = 0;

            if (prev != null)
            {
                int w = prev.Width;
                this.prevMargin = (prevMargin >= 0) ? prevMargin : 0;
                // With a previous width of 100 and prevMargin 20, min is -80. Min is capped at 0
                // and max is floored at 0, so an offset of zero always fits.
                min = this.prevMargin - w;
                min = min < 0 ? min : 0;
            }
            else
                min = 0;
        }

        public override int GetOffset(Point current, Point first, int min, int max)
        {
            // The horizontal drag distance is clamped to min..max; a drag of 200 with max 120
            // gives 120.
            int d = current.X - first.X;
            d = d < max ? d : max;
            d = d > min ? d : min;

            return d;
        }

        public override void CalcDragLocation(Point point, ref Rectangle rect)
        {
            int min = 0;
            int max = 0;
            GetMinMaxOffset(ref min, ref max);
            // The offset is measured from GraphObj.dragPoint, where the drag started.
            int d = GetOffset(point, GraphObj.dragPoint, min, max);
            GetLocation(out rect);
            rect.Offset(d, 0);
        }

        public override void AdjustLocation(int offset)
        {
            GraphObj next = GetNext();
            GraphObj prev = GetPrev();
            if (offset != 0)
            {
                // Moving right by the offset shrinks next from the left and widens prev, so the
                // combined width of the pair stays the same.
                if (next != null)
                {
                    Rectangle nrect;
                    next.GetLocation(out nrect);
                    nrect.X += offset;
                    nrect.Width -= offset;
                    next.Rect = nrect;
                }
                if (prev != null)
                {
                    Rectangle prect;
                    prev.GetLocation(out prect);
                    prect.Width += offset;
                    prev.Rect = prect;
                }
                Rectangle rect;
                GetLocation(out rect);
                rect.Offset(offset, 0);
                this.Rect = rect;
            }
        }
    }
}

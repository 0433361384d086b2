/*
 * Drag handle driven by virtual hooks that do nothing here. MouseDown records the start in the
 * static GraphObj.dragPoint and becomes active, and MouseMove lets CalcDragLocation update the
 * drag rectangle. MouseUp asks for the allowed range and the offset, applies the offset with
 * AdjustLocation, and re-arranges and redraws the parent when the offset is not zero. With the
 * base hooks the offset is always 0, so nothing moves until a subclass overrides them.
 */
using System.Drawing;
using MelviRix.Platform;

namespace MelviRix.Graph.Core
{
    /// <summary>
    /// Bar between two sibling panes (the previous and the next child of the parent). Dragging it
    /// moves the border between them; the direction comes from the subclass.
    /// </summary>
    public class Splitter : GraphObj
    {
        public int prevMargin;
        public int nextMargin;
        private Rectangle dragRect;

        public Splitter(GraphObj parent, int x, int y, int width, int height, int borderWidth, int prevMargin, int nextMargin)
            : base(parent, x, y, width, height)
        {
            this.borderWidth = borderWidth;
            this.prevMargin = prevMargin;
            this.nextMargin = nextMargin;
        }

        public override void DrawPrivate(object dc)
        {
            DrawSplitter(dc, active);
        }

        public virtual void DrawSplitter(object dc, bool active)
        {
        }

        public virtual void GetMinMaxOffset(ref int min, ref int max)
        {
            min = 0;
            max = 0;
        }

        public virtual int GetOffset(Point current, Point first, int min, int max)
        {
            return 0;
        }

        public virtual void CalcDragLocation(Point point, ref Rectangle rect)
        {
            GetLocation(out rect);
        }

        public virtual void AdjustLocation(int offset)
        {
        }

        public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (!Visible || !Enable)
                return;
            // dragPoint is static and shared by all GraphObj instances, so only one drag start is
            // held at a time.
            GraphObj.dragPoint = point;
            active = true;
            GetLocation(out dragRect);
        }

        public override void MouseMove(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (!active)
                return;
            Rectangle rect = dragRect;
            CalcDragLocation(point, ref rect);
            dragRect = rect;
        }

        public override void MouseUp(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (!active)
                return;
            active = false;
            int min = 0, max = 0;
            // min and max come from the subclass and go to GetOffset, which keeps the offset in
            // that range.
            GetMinMaxOffset(ref min, ref max);
            int offset = GetOffset(point, GraphObj.dragPoint, min, max);
            AdjustLocation(offset);
            // A zero offset skips the parent's Arrange and Display, so a click without movement
            // causes no relayout.
            if (offset != 0 && parent != null)
            {
                parent.Arrange();
                parent.Display();
            }
        }
    }
}

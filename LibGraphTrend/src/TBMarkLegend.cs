using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Legend of the marks of a TB trend, over the top left of its trend graph: one row per mark,
    /// a box in the mark colour and the mark's label. A press on the box raises ColorActivated, on
    /// the label LabelActivated, with the mark as sender.
    /// </summary>
    public class TBMarkLegend : GraphObj
    {
        public EventHandler ColorActivated;
        public EventHandler LabelActivated;

        public TBMarkLegend(GraphObj parent)
            : base(parent)
        {
            ForeColor = PColor.White;
        }

        private List<MarkBase> GetMarks()
        {
            GraphObj graph = parent.GetChild(typeof(TrendGraph));
            GraphObj manager = graph != null ? graph.GetChild(typeof(MarkManager)) : null;
            return manager != null ? manager.children.OfType<MarkBase>().ToList() : new List<MarkBase>();
        }

        private int RowHeight { get { return YS(FontSize * 96 / 72 + 4); } }

        public override void ArrangePrivate()
        {
            GraphObj graph = parent.GetChild(typeof(TrendGraph));
            if (graph != null)
                Rect = new Rectangle(graph.X + XS(8), graph.Y + YS(8), XS(160), RowHeight * GetMarks().Count);
        }

        public override void DrawPrivate(object dc)
        {
            ArrangePrivate();
            Rectangle rect;
            GetLocation(out rect);
            int h = RowHeight;
            int y = rect.Top;
            foreach (MarkBase mark in GetMarks())
            {
                DrawIF.FillRectangle(dc, MarkBase.MarkColor, new Rectangle(rect.Left + 2, y + 2, h - 4, h - 4));
                DrawIF.DrawText(dc, new Rectangle(rect.Left + h, y, rect.Width - h, h), FontSize, mark.Param, ForeColor, Alignment.Left);
                y += h;
            }
        }

        public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
        {
            List<MarkBase> marks = GetMarks();
            int row = (point.Y - Y) / Math.Max(1, RowHeight);
            if (row < 0 || row >= marks.Count)
                return;
            EventHandler handler = point.X - X < RowHeight ? ColorActivated : LabelActivated;
            handler?.Invoke(marks[row], EventArgs.Empty);
        }
    }
}

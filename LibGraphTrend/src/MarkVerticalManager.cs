/*
 * Keeps the MarkVertical children of a graph group. It creates them with the provider set by Setup
 * and forwards their Activated, ValueChanged and ContextActivated events to this group's handlers.
 * It draws those whose DataNo is inside the X axis draw area and records which one a point hits.
 * Setup must come first, because each mark captures the provider when it is built. Children are
 * cast to MarkVertical in every enumeration, so a child of another type throws
 * InvalidCastException. GetDrawArea needs a TrendGraph as grandparent.
 */
using System;
using System.Collections.Generic;

using MelviRix.Platform;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Trend
{
    public class MarkVerticalManager : GraphGroup
    {
        /// <summary>
        /// IsSelected sets this to the first mark that contains the point; when nothing is hit, the
        /// earlier value remains.
        /// </summary>
        public MarkVertical SelectedMark { get; private set; }

        protected IDataProvider provider;

        public MarkVerticalManager(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0)
            : base(parent, x, y, width, height, 0, FillMode.Fill)
        {
            this.provider = null;
            this.SelectedMark = null;
        }

        public void Setup(IDataProvider provider)
        {
            this.provider = provider;
        }

        public virtual void AppendMark(int markNo, long group, long no, string note)
        {
            // The new mark gets this manager as parent and the current provider; the method keeps
            // no reference to it.
            MarkVertical mark = new MarkVertical(this, markNo, group, no, note, this.provider);
            // Handlers are appended, so the mark's events pass through OnActivated and
            // OnValueChanged with the mark as sender.
            mark.Activated = (EventHandler)mark.Activated + OnActivated;
            mark.ValueChanged = (EventHandler)mark.ValueChanged + OnValueChanged;
            // Assignment replaces any handler on the mark. The lambda reads this group's
            // ContextActivated when it fires, so subscribers added later still receive it.
            mark.ContextActivated = new EventHandler((sender, args) => ContextActivated?.Invoke(sender, args));
            // Copies the group's print flag and scales so the mark draws like its siblings.
            mark.SetScale(this.isPrint, this.xScale, this.yScale);
        }

        public virtual void AppendMark(MarkData mkdata)
        {
            this.AppendMark(mkdata.MarkNo, mkdata.Group, mkdata.DataNo, mkdata.Label);
        }

        /// <summary>
        /// Empties children directly, bypassing RemoveGraph, and leaves SelectedMark unchanged.
        /// </summary>
        public void DeleteAll()
        {
            if (this.children != null)
            {
                this.children.Clear();
            }
        }

        public void DeleteMark(long start, long end)
        {
            // Matches are collected before removal so children is not modified during enumeration.
            List<GraphObj> deleteList = new List<GraphObj>();
            if (this.children != null)
            {
                foreach (MarkVertical mark in this.children)
                {
                    // Both bounds are inclusive: start 100 and end 200 remove marks at 100 and
                    // 200, but not at 201.
                    if (mark.DataNo >= start && mark.DataNo <= end)
                    {
                        deleteList.Add(mark);
                    }
                }
                foreach (MarkVertical mark in deleteList)
                {
                    this.DeleteMark(mark);
                }
            }
        }

        public void DeleteMark(MarkVertical mark)
        {
            if (mark != null)
            {
                this.RemoveGraph(mark);
            }
        }

        /// <summary>
        /// Reads the visible data range from the grandparent TrendGraph's X axis; a grandparent of
        /// another type yields null and the call throws NullReferenceException.
        /// </summary>
        public void GetDrawArea(out long start, out long end)
        {
            (this.parent.parent as TrendGraph).XAxis.GetDrawArea(out start, out end);
        }

        public MarkVertical GetMark(int no)
        {
            return this.GetChild(no, typeof(MarkVertical)) as MarkVertical;
        }

        public override void Draw(object dc)
        {
            this.DrawPrivate(dc);
            if (this.children != null)
            {
                long start, end;
                this.GetDrawArea(out start, out end);

                foreach (MarkVertical mark in this.children)
                {
                    // A mark is a single data number, so it is drawn only when start ≤ DataNo ≤
                    // end: with area 100 to 200, a mark at 150 is drawn and one at 99 is not.
                    if (mark.Visible && mark.DataNo >= start && mark.DataNo <= end)
                    {
                        mark.Draw(dc);
                    }
                }
            }
        }

        public override void DrawPrivate(object dc)
        {
        }

        public override bool IsSelected(System.Drawing.Point point, bool visible, bool enable)
        {
            bool ret = false;

            if (this.children != null)
            {
                // Children are tried in list order, and the first mark that contains the point is
                // selected.
                foreach (MarkVertical mark in this.children)
                {
                    if (mark.IsSelected(point, visible, enable))
                    {
                        this.SelectedMark = mark;
                        ret = true;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Forwards to this group's Activated, read at call time, with the original mark as sender.
        /// </summary>
        protected void OnActivated(object sender, EventArgs args)
        {
            if (this.Activated != null)
            {
                this.Activated(sender, args);
            }
        }

        protected void OnValueChanged(object sender, EventArgs args)
        {
            if (this.ValueChanged != null)
            {
                this.ValueChanged(sender, args);
            }
        }
    }
}

/*
 * Keeps the MarkLVRT children of a graph group. It creates them with the provider given to Setup
 * and forwards their Activated, ValueChanged and ContextActivated events to this group's handlers.
 * It draws the marks whose data range overlaps the X axis draw area and records which one a point
 * hits. Setup must run before AppendMark so new marks capture the provider. Every child is cast to
 * MarkLVRT during enumeration, so any other child type throws InvalidCastException. GetDrawArea
 * needs a TrendGraph as grandparent.
 */
using System;
using System.Collections.Generic;

using MelviRix.Platform;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Trend
{
    public class MarkLVRTManager : GraphGroup
    {
        /// <summary>
        /// IsSelected sets this to the first mark hit; a miss keeps the earlier value.
        /// </summary>
        public MarkLVRT SelectedMark { get; private set; }

        protected IDataProvider provider;

        public MarkLVRTManager(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0)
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
            // The mark is given this manager as parent and the current provider; no reference to
            // it is kept here.
            MarkLVRT mark = new MarkLVRT(this, markNo, group, no, note, this.provider);
            // Handlers are appended, so the mark's events pass through OnActivated and
            // OnValueChanged with the mark as sender.
            mark.Activated = (EventHandler)mark.Activated + OnActivated;
            mark.ValueChanged = (EventHandler)mark.ValueChanged + OnValueChanged;
            // Assignment replaces the mark's handler. The lambda reads this group's
            // ContextActivated at raise time, so later subscribers are reached.
            mark.ContextActivated = new EventHandler((sender, args) => ContextActivated?.Invoke(sender, args));
            // Copies print flag and scales so the mark matches its siblings.
            mark.SetScale(this.isPrint, this.xScale, this.yScale);
        }

        /// <summary>
        /// This overload is not virtual, but it calls the virtual four-argument overload, so an
        /// override of that overload also covers MarkData input.
        /// </summary>
        public void AppendMark(MarkData mkdata)
        {
            this.AppendMark(mkdata.MarkNo, mkdata.Group, mkdata.DataNo, mkdata.Label);
        }

        /// <summary>
        /// Clears children without RemoveGraph and does not reset SelectedMark.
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
            // Marks are collected first and removed afterwards, so children is not modified while
            // it is being enumerated.
            List<GraphObj> deleteList = new List<GraphObj>();
            if (this.children != null)
            {
                foreach (MarkLVRT mark in this.children)
                {
                    // Bounds are inclusive: start 100 and end 200 remove marks at 100 and at 200.
                    if (mark.DataNo >= start && mark.DataNo <= end)
                    {
                        deleteList.Add(mark);
                    }
                }
                foreach (MarkLVRT mark in deleteList)
                {
                    this.DeleteMark(mark);
                }
            }
        }

        public void DeleteMark(MarkLVRT mark)
        {
            if (mark != null)
            {
                this.RemoveGraph(mark);
            }
        }

        /// <summary>
        /// Takes the visible data-number range from the grandparent TrendGraph's X axis; a
        /// grandparent of another type yields null and a NullReferenceException.
        /// </summary>
        public void GetDrawArea(out long start, out long end)
        {
            (this.parent.parent as TrendGraph).XAxis.GetDrawArea(out start, out end);
        }

        public MarkLVRT GetMark(int no)
        {
            return this.GetChild(no, typeof(MarkLVRT)) as MarkLVRT;
        }

        public override void Draw(object dc)
        {
            this.DrawPrivate(dc);
            if (this.children != null)
            {
                long start, end;
                this.GetDrawArea(out start, out end);

                foreach (MarkLVRT mark in this.children)
                {
                    // The range test is left to the mark itself through IsDataNoRangeOverlapped.
                    if (mark.Visible && mark.IsDataNoRangeOverlapped(start, end))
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
                // List order decides: the first mark that contains the point is selected.
                foreach (MarkLVRT mark in this.children)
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
        /// Forwards to this group's Activated, read at call time, keeping the mark as sender.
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

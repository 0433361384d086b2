/*
 * Keeps the Mark children placed directly under a TrendGraph. It builds them from a group number,
 * a group pattern or a MarkData record, using the provider given to Setup, and forwards their
 * events to this group's handlers. Draw shows each visible mark whose DataNo is in the X axis draw
 * area. DrawMarkLines draws a vertical line at each such mark between two caller-given Y values.
 * IsSelected only reports a hit, while GetSelectedChild returns the topmost child under the point.
 * Deleting a Mark instance or a range honours the lock on the label; deleting by number and
 * DeleteAll do not.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using MelviRix.Platform;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform.Drawer;


namespace MelviRix.Graph.Trend
{
    public class MarkManager : GraphGroup
    {
        /// <summary>
        /// Holds the last group passed to SetGroup; nothing in this class reads it back.
        /// </summary>
        protected int group;
        protected IDataProvider provider;

        public MarkManager(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0)
            : base(parent, x, y, width, height, 0, FillMode.Fill)
        {
            this.group = 0;
            this.provider = null;
        }

        public override void Draw(object dc)
        {
            this.DrawPrivate(dc);

            if (this.children != null)
            {
                long start, end;
                this.GetDrawArea(out start, out end);

                foreach (Mark mark in this.children)
                {
                    // Inclusive range: with area 100 to 200, marks at 100 and at 200 are drawn and
                    // one at 201 is not.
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

        public override void Erase(object dc)
        {
            Rectangle rect = new Rectangle();
            // Nothing is painted when the rectangle is empty.
            if (!this.Rect.IsEmpty)
            {
                // State is saved before clipping, so RestoreState also removes the clip.
                DrawIF.SaveState(dc);
                this.Clip(dc);
                this.GetLocation(out rect);
                // Fills the group's own location with its background, clearing the marks drawn
                // there.
                DrawIF.FillRectangle(dc, this.GetBackground(), rect);
                DrawIF.RestoreState(dc);
            }
        }

        public override bool IsSelected(System.Drawing.Point point, bool visible, bool enable)
        {
            bool ret = false;

            if (this.children != null)
            {
                foreach (Mark mark in this.children)
                {
                    // Only reports a hit; unlike the other mark managers, this one records no
                    // selected mark.
                    if (mark.IsSelected(point, visible, enable))
                    {
                        ret = true;
                        break;
                    }
                }
            }

            return ret;
        }

        public override GraphObj GetSelectedChild(System.Drawing.Point point, bool visible, bool enable)
        {
            GraphObj child = null;

            if (this.children != null && this.children.Count > 0)
            {
                // The point is shifted by this group's transformation before the children test it;
                // Point is a value type, so the caller's point stays unchanged.
                Point offset = this.Transformation();
                point.Offset(offset);

                // Children are tested from last to first, so the last one in the list, which Draw
                // paints last and therefore on top, wins where marks overlap.
                for (int i = this.children.Count - 1; i >= 0; i--)
                {
                    GraphObj obj = this.children[i];
                    if (obj.IsSelected(point, visible, enable))
                    {
                        child = obj;
                        break;
                    }
                }
            }

            return child;
        }

        public void Setup(IDataProvider provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Applies the same visibility and inclusive range test as Draw, then draws each line at
        /// the mark's X from startY to endY.
        /// </summary>
        public virtual void DrawMarkLines(object dc, int startY, int endY)
        {
            if (this.children != null)
            {
                long start, end;
                this.GetDrawArea(out start, out end);

                foreach (Mark mark in this.children)
                {
                    //マークが可視ならば線を描く
                    if (mark.Visible && mark.DataNo >= start && mark.DataNo <= end)
                    {
                        Point position;
                        DataStatus status;
                        mark.GetPosition(out position, out status);
                        // A mark whose position status is not Normal gets no line.
                        if (status == DataStatus.Normal)
                        {
                            //マークラインの描画
                            DrawIF.DrawLine(dc, new Point(position.X, startY), new Point(position.X, endY),
                                MarkBase.MarkColor);
                        }
                    }
                }
            }
        }

        public void AppendMark(int markNo, int group, long no, String label)
        {
            // An int group becomes a bit pattern here. Passing a long instead selects the pattern
            // overload directly.
            long pattern = MarkBase.MakeGroupPattern(group);
            this.AppendMark(markNo, pattern, no, label);
        }

        public virtual void AppendMark(int markNo, long groupPattern, long no, String label)
        {
            // The mark is given this manager as parent and the current provider; this method keeps
            // no reference to it.
            Mark mark = new Mark(this, markNo, groupPattern, no, label, this.provider);
            // Handlers are appended, so the mark's events reach this group's handlers with the
            // mark as sender.
            mark.Activated = (EventHandler)mark.Activated + OnActivated;
            mark.ValueChanged = (EventHandler)mark.ValueChanged + OnValueChanged;
            // Assignment replaces the mark's handler. The lambda reads this group's
            // ContextActivated when raised, so later subscribers are reached.
            mark.ContextActivated = new EventHandler((sender, args) => ContextActivated?.Invoke(sender, args));
            // Copies print flag and scales so the new mark matches its siblings.
            mark.SetScale(this.isPrint, this.xScale, this.yScale);
        }

        public virtual void AppendMark(MarkData mkdata)
        {
            // Group is already a pattern, so the long overload is used and no conversion is
            // applied.
            this.AppendMark(mkdata.MarkNo, mkdata.Group, mkdata.DataNo, mkdata.Label);
        }

        /// <summary>
        /// Clears every mark, locked labels included, without going through RemoveGraph.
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
            // Removal runs in a second pass so children is not changed while it is being
            // enumerated; bounds are inclusive.
            List<GraphObj> deleteList = new List<GraphObj>();
            if (this.children != null)
            {
                foreach (Mark mark in this.children)
                {
                    if (mark.DataNo >= start && mark.DataNo <= end)
                    {
                        deleteList.Add(mark);
                    }
                }
                foreach (Mark mark in deleteList)
                {
                    this.DeleteMark(mark);
                }
            }
        }

        public void DeleteMark(Mark mark)
        {
            if (mark != null)
            {
                // A locked label keeps the mark. DeleteMark(start, end) goes through here, so
                // range deletion skips locked marks as well.
                if(!DataMarkHelper.IsMarkLocked(mark.GetDataMark().label))
                {
                    this.RemoveGraph(mark);
                }
            }
        }

        public virtual void DeleteMark(int markNo)
        {
            if (this.children != null)
            {
                foreach (Mark mark in this.children)
                {
                    // Only the first mark with this number is removed, and returning right after
                    // RemoveGraph ends the enumeration over the changed list. No lock check is
                    // made on this path.
                    if (mark.MarkNo == markNo)
                    {
                        this.RemoveGraph(mark);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other mark managers, the TrendGraph here is the direct parent; a parent of
        /// any other type yields null and a NullReferenceException.
        /// </summary>
        public void GetDrawArea(out long start, out long end)
        {
            (this.parent as TrendGraph).XAxis.GetDrawArea(out start, out end);
        }

        public void SetGroup(int group)
        {
            this.group = group;

            //グループ番号を指定されたのマークを表示する
            if (this.children != null)
            {
                // Marks whose pattern shares a set bit with this group's pattern become visible.
                // Marks outside the group keep their current visibility and are not hidden.
                long pattern = MarkBase.MakeGroupPattern(group);
                foreach (Mark mark in this.children)
                {
                    if ((mark.Group & pattern) > 0)
                    {
                        mark.Visible = true;
                    }
                }
            }
        }

        public Mark GetMark(int no)
        {
            // Gives null if GetChild returns nothing or returns a non-Mark object.
            return this.GetChild(no, typeof(Mark)) as Mark;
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

/*
 * Owns the channel marks of a trend graph. It creates each mark with the data provider, passes
 * their events on, and draws only the marks near the visible data range. Its hit test records the
 * grabbed mark in SelectedMark, and each MarkChannel checks that value to decide whether it is
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MelviRix.Platform;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;

namespace MelviRix.Graph.Trend 
{
    public class MarkChannelManager : GraphGroup
    {
        protected IDataProvider provider;
        /// <summary>
        /// Set only when a hit test succeeds, so a miss leaves the previous selection in place.
        /// </summary>
        public MarkChannel SelectedMark { get; private set; }

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public MarkChannelManager(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0)
            : base(parent, x, y, width, height, 0)
        {
            provider = null;
            SelectedMark = null;
        }

        /// <summary>
        /// The provider is handed to each mark when it is created, so Setup must run before
        /// AppendMark for the marks to receive it.
        /// </summary>
        public void Setup(IDataProvider provider)
        {
            this.provider = provider;
        }

        public virtual void AppendMark(int markNo, long group, long no, string note)
        {
            MarkChannel markInfo = new MarkChannel(this, markNo, group, no, note, provider);
            markInfo.Activated += OnActivated;
            markInfo.ValueChanged += OnValueChanged;
            // A context request from a mark is passed on through this manager's own
            // ContextActivated, with the mark as sender.
            markInfo.ContextActivated = (sender, args) =>
            {
                ContextActivated?.Invoke(sender, args);
            };
            // New marks take the manager's current print mode and scale.
            markInfo.SetScale(isPrint, xScale, yScale);
            return;
        }

        public virtual void AppendMark(MarkData mkdata)
        {
            AppendMark(mkdata.MarkNo, mkdata.Group, mkdata.DataNo, mkdata.Label);
        }

        public void DeleteAll()
        {
            if (children != null)
            {
                children.Clear();
            }
        }

        public void DeleteMark(long start, long end)
        {
            // Matching marks are collected first and removed afterwards, because removing them
            // during the loop would change children while it is being enumerated. Both bounds are
            // inclusive.
            List<GraphObj> resultList = new List<GraphObj>();
            if (children != null)
            {
                foreach (GraphObj graph in children)
                {
                    MarkChannel info = graph as MarkChannel;
                    if (info.DataNo >= start && info.DataNo <= end)
                    {
                        resultList.Add(graph);
                    }
                }
                foreach (GraphObj graph in resultList)
                {
                    DeleteMark(graph as MarkChannel);
                }
            }
        }

        public void DeleteMark(MarkChannel mark)
        {
            if (mark != null)
            {
                RemoveGraph(mark);
            }
        }

        public void GetDrawArea(out long start, out long end)
        {            
            // The trend graph is found two levels up, through the parent's parent.
            TrendGraph trGraph = parent.parent as TrendGraph;
            XAxis xAxis = trGraph.XAxis;
            xAxis.GetDrawArea(out start, out end);
        }

        public MarkChannel GetMark(int no)
        {
            return GetChild(no, typeof(MarkChannel)) as MarkChannel;
        }

        public override void Draw(object dc)
        {
            DrawPrivate(dc);

            if (children != null)
            {
                long start, end;
                GetDrawArea(out start, out end);
                foreach (MarkChannel mk in children)
                {
                    if (mk.Visible)
                    {
                        // A mark whose extents are still equal has never widened them through a
                        // drawn note, so it is always drawn. Other marks are drawn when an extent
                        // end or their own data number lies within the visible range.
                        if ((mk.RightPadDataNo == mk.LeftPadDataNo) ||
                            ((mk.RightPadDataNo >= start && mk.RightPadDataNo <= end) ||
                            (mk.LeftPadDataNo >= start && mk.LeftPadDataNo <= end) ||
                            (mk.DataNo >= start && mk.DataNo <= end)))
                        {
                            mk.Draw(dc);
                        }
                    }
                }
            }
        }

        public override void DrawPrivate(object dc)
        {
            return;
        }

        public override bool IsSelected(Point point, bool visible, bool enable)
        {
            bool ret = false;
            // The point is shifted by this group's origin before it is passed to the marks' hit
            // tests.
            Point offsetPoint = new Point(0, 0);
            GetOrigin(out offsetPoint);
            point.Offset(offsetPoint);

            //MarkInfoList中の前から順に、
            //Rectコントロールの中にポイントを含有しているかどうかチェック。
            if (children != null)
            {
                foreach (MarkChannel mk in children)
                {
                    // The first mark in child order that is hit wins. Its hit test also records
                    // whether the line or a note was grabbed.
                    if (mk.IsPtInMark(point))
                    {
                        SelectedMark = mk;
                        ret = true;
                        break;
                    }
                }
            }
            
            return ret;
        }

        protected void OnActivated(object sender, EventArgs args)
        {
            if (Activated != null)
            {
                Activated(sender, args);
            }
        }

        protected void OnValueChanged(object sender, EventArgs args)
        {
            if (ValueChanged != null)
            {
                ValueChanged(sender, args);
            }
        }
    }
}

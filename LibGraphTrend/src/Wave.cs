/*
 * Drawing parts of the trend screen that read channel samples by data number. Wave turns a
 * channel's samples into polylines. AlarmScreen marks the active wave's alarmed samples along the
 * screen's bottom edge. TrendRange draws a dotted line at the newest sample, TrendPredictRegion
 * shades its own rectangle, and TripManager draws each visible wave's alarm levels as dashed
 * lines. Wave and AlarmScreen clamp the range they are asked for to the channel's
 * GetOriginNo()..GetNextNo()-1, and X positions come from the X axis plus the screen origin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Line of one channel on the trend screen: data numbers map to X through the X axis, values
    /// to Y through the wave's Y axis. Samples that are not normal break the line.
    /// </summary>
    public class Wave : GraphObj
    {
        /// <summary>
        /// May be null; GetData then reports NoData and DrawPrivate draws nothing.
        /// </summary>
        private IChannel channel;
        private XAxis xAxis;
        protected YAxis yAxis;
        /// <summary>
        /// Width of the polyline, and also the side of the square drawn for a lone sample.
        /// </summary>
        protected int lineWidth = 1;

        /// <summary>First data number of the last drawn range.</summary>
        public long DrawFirst { get; private set; }

        public Wave(GraphObj parent, XAxis xAxis, YAxis yAxis)
            : base(parent)
        {
            this.xAxis = xAxis;
            this.yAxis = yAxis;
        }

        public void SetChannel(IChannel channel)
        {
            this.channel = channel;
        }

        public IChannel GetChannel()
        {
            return channel;
        }

        public void SetYAxis(YAxis axis)
        {
            yAxis = axis;
        }

        public YAxis GetYAxis()
        {
            return yAxis;
        }

        public void SetLineWidth(int lineWidth)
        {
            this.lineWidth = lineWidth;
        }

        public void GetData(long no, out double data, out DataStatus status, out byte alarm)
        {
            if (channel != null)
            {
                channel.GetData(no, out data, out status, out alarm);
            }
            else
            {
                // Without a channel, a read gives value 0, NoData and no alarm, so callers need
                // not check for null.
                data = 0;
                status = DataStatus.NoData;
                alarm = 0;
            }
        }

        public void GetData(long no, out double data, out DataStatus status)
        {
            byte alarm;
            GetData(no, out data, out status, out alarm);
        }

        /// <summary>
        /// status is passed by reference so the Y axis can change it.
        /// </summary>
        public int GetY(double data, ref DataStatus status)
        {
            return yAxis.GetY(data, ref status);
        }

        public override void GetClipRect(out Rectangle rect)
        {
            // Clips to the parent's area, not to the wave's own rectangle.
            parent.GetClipRect(out rect);
        }

        /// <summary>Draws the samples the X axis shows.</summary>
        public override void DrawPrivate(object dc)
        {
            if (xAxis == null)
                return;
            long start, end;
            xAxis.GetDrawArea(out start, out end);
            DrawPrivate(dc, start, end);
        }

        /// <summary>Draws the samples start..end (clamped to the channel's data).</summary>
        public virtual void DrawPrivate(object dc, long start, long end)
        {
            if (channel == null || xAxis == null || yAxis == null)
                return;
            long first = channel.GetOriginNo();
            long next = channel.GetNextNo();
            // Example: a channel holding 100..199 (next 200) asked for 50..250 draws 100..199.
            if (start < first)
                start = first;
            if (end > next - 1)
                end = next - 1;
            // Set after clamping but before the empty check, so it holds the clamped start even
            // when nothing is drawn.
            DrawFirst = start;
            if (end < start)
                return;

            Point origin;
            parent.GetOrigin(out origin);
            List<Point> line = new List<Point>();
            for (long n = start; n <= end; n++)
            {
                double data;
                DataStatus status;
                byte alarm;
                channel.GetData(n, out data, out status, out alarm);
                // Any status other than Normal or PEGGED ends the current segment and leaves a
                // gap; PEGGED samples are still drawn.
                if (status != DataStatus.Normal && status != DataStatus.PEGGED)
                {
                    DrawLine(dc, line);
                    continue;
                }
                int x = xAxis.GetX(n, ref status) + origin.X;
                // The +1 matches the one TripManager adds, so trip lines line up with the waves.
                int y = yAxis.GetY(data, ref status) + origin.Y + 1;
                Point p = new Point(x, y);
                // Samples that fall on the same pixel as the last point add nothing, which keeps
                // lines short when many samples share a column.
                if (line.Count == 0 || line[line.Count - 1] != p)
                    line.Add(p);
            }
            DrawLine(dc, line);
        }

        private void DrawLine(object dc, List<Point> line)
        {
            // Two or more points make a polyline; a single point is drawn as a lineWidth square so
            // a lone sample between gaps still shows.
            if (line.Count > 1)
                DrawIF.DrawLines(dc, line.ToArray(), ForeColor, lineWidth);
            else if (line.Count == 1)
                DrawIF.FillRectangle(dc, ForeColor, new Rectangle(line[0].X, line[0].Y, lineWidth, lineWidth));
            // The list is cleared so the caller can reuse it for the next segment.
            line.Clear();
        }
    }

    /// <summary>
    /// Alarm band along the bottom of the trend screen: marked where the active wave's samples
    /// carry an alarm.
    /// </summary>
    public class AlarmScreen : GraphObj
    {
        public PColor AlarmColor = PColor.Red;

        public AlarmScreen(GraphObj parent)
            : base(parent)
        {
        }

        /// <summary>Draws the band over the samples the X axis shows.</summary>
        public override void Draw(object dc)
        {
            TrendGraph graph = GetParent(typeof(TrendGraph)) as TrendGraph;
            // Draw is overridden, so this checks Visible itself and takes the draw area from the
            // enclosing trend graph's X axis.
            if (!Visible || graph == null || graph.XAxis == null)
                return;
            long start, end;
            graph.XAxis.GetDrawArea(out start, out end);
            DrawPrivate(dc, start, end);
        }

        public virtual void DrawPrivate(object dc, long start, long end)
        {
            TrendScreen screen = parent as TrendScreen;
            TrendGraph graph = GetParent(typeof(TrendGraph)) as TrendGraph;
            if (screen == null || graph == null || graph.XAxis == null)
                return;
            Wave wave = screen.GetActiveWave();
            if (wave == null || !wave.Visible || wave.GetChannel() == null)
                return;
            IChannel channel = wave.GetChannel();
            // If the channel holds nothing in the range, start passes end and the loop does not
            // run.
            start = Math.Max(start, channel.GetOriginNo());
            end = Math.Min(end, channel.GetNextNo() - 1);
            Rectangle rect;
            screen.GetLocation(out rect);
            Point origin;
            screen.GetOrigin(out origin);
            // The band is at least 2 pixels high and otherwise a scaled 4.
            int h = Math.Max(2, YS(4));
            for (long n = start; n <= end; n++)
            {
                double data;
                DataStatus status;
                byte alarm;
                channel.GetData(n, out data, out status, out alarm);
                // Only the alarm byte is checked, so samples of any status are marked when they
                // carry an alarm.
                if (alarm == 0)
                    continue;
                int x = graph.XAxis.GetX(n, ref status) + origin.X;
                // Each alarmed sample gets a column at least one pixel wide at its X, set on the
                // bottom edge of the screen.
                DrawIF.FillRectangle(dc, AlarmColor, new Rectangle(x, rect.Bottom - h, Math.Max(1, XS(1)), h));
            }
        }
    }

    /// <summary>
    /// Marker of the newest data: a dotted vertical line at the X of the next data number.
    /// </summary>
    public class TrendRange : GraphObj
    {
        /// <summary>
        /// -1 until SetNextNo is called; DrawPrivate draws nothing while it is zero or less.
        /// </summary>
        private long nextNo = -1;

        public TrendRange(GraphObj parent)
            : base(parent)
        {
        }

        public void SetNextNo(long no)
        {
            nextNo = no;
        }

        public override void GetClipRect(out Rectangle rect)
        {
            parent.GetClipRect(out rect);
        }

        public override void DrawPrivate(object dc)
        {
            TrendGraph graph = GetParent(typeof(TrendGraph)) as TrendGraph;
            if (nextNo <= 0 || graph == null || graph.XAxis == null)
                return;
            DataStatus status = DataStatus.Normal;
            Point origin;
            parent.GetOrigin(out origin);
            // The line sits at the newest sample, one before the next data number.
            int x = graph.XAxis.GetX(nextNo - 1, ref status) + origin.X;
            Rectangle rect;
            parent.GetLocation(out rect);
            // Drawn only when that X falls inside the parent's bounds.
            if (x >= rect.Left && x < rect.Right)
                DrawIF.DrawDotLine(dc, new Point(x, rect.Top), new Point(x, rect.Bottom), ForeColor);
        }
    }

    /// <summary>
    /// Region of predicted data ahead of the newest sample, shaded in the predict colour while
    /// prediction data is valid.
    /// </summary>
    public class TrendPredictRegion : GraphObj
    {
        private bool valid;

        public TrendPredictRegion(GraphObj parent)
            : base(parent)
        {
            // Grey with 0x7f in each of its four components.
            BackColor = new PColor(0x7f, 0x7f, 0x7f, 0x7f);
        }

        public void SetValidPredictDataStatus(bool valid)
        {
            this.valid = valid;
        }

        public override void DrawPrivate(object dc)
        {
            // Drawn only after SetValidPredictDataStatus(true), and only with a positive width.
            if (!valid || Width <= 0)
                return;
            Rectangle rect;
            GetLocation(out rect);
            DrawIF.FillRectangle(dc, BackColor, rect);
        }
    }

    /// <summary>
    /// Trip levels beside the trend: the alarm levels of the visible waves' channels, drawn as
    /// dashed lines in the wave's colour.
    /// </summary>
    public class TripManager : GraphGroup
    {
        public TripManager(GraphObj parent)
            : base(parent, 0, 0, 0, 0, 0, FillMode.NONE)
        {
        }

        public void DrawTripLines(object dc, int left, int right)
        {
            TrendGraph graph = parent as TrendGraph;
            // The waves are read from the graph's scroll object, which must be a TrendScreen.
            TrendScreen screen = graph != null ? graph.scroll as TrendScreen : null;
            if (screen == null)
                return;
            Point origin;
            screen.GetOrigin(out origin);
            foreach (GraphObj child in screen.children)
            {
                Wave wave = child as Wave;
                if (wave == null || !wave.Visible || wave.GetChannel() == null || wave.GetYAxis() == null)
                    continue;
                // Four alarm levels per channel are checked; a level of type 0 has no line.
                for (int level = 0; level < 4; level++)
                {
                    AlarmSetting alarm;
                    wave.GetChannel().GetAlarmSetting(level, out alarm);
                    if (alarm.type == 0)
                        continue;
                    DataStatus status = DataStatus.Normal;
                    int y = wave.GetY(alarm.value, ref status) + origin.Y + 1;
                    // dc is cast to Graphics, so this works only with a GDI+ drawing context; the
                    // pen is disposed after each line.
                    using (Pen p = new Pen((Color)wave.ForeColor))
                    {
                        p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                        ((Graphics)dc).DrawLine(p, left, y, right, y);
                    }
                }
            }
        }
    }
}

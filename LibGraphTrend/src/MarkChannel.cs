/*
 * Draws a channel mark on a trend graph: a vertical line at one data number, and for each wave a
 * note box with an arrow back to the wave's value at that point. ParseParam loads the per-wave
 * note offsets and label flags. If no offsets exist, DrawPrivate lays the notes out automatically
 * and stores them through SetMark. Hit testing in IsPtInMark sets selectedWaveNo, which the mouse
 * handlers then use to drag either the line or one note. MouseUp saves a changed layout. Each
 * drawn note widens the data range the mark covers, which the owning manager checks before drawing
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;

namespace MelviRix.Graph.Trend 
{
    /// <summary>
    /// A mark whose note boxes are placed per wave index; most lists here are indexed by that wave
    /// number within the group.
    /// </summary>
    public class MarkChannel : MarkBase
    {
        /// <summary>
        /// Default note offset, in unscaled pixels, from the wave point to the note's top-left
        /// corner.
        /// </summary>
        protected const int defaultPad = 20;

        /// <summary>
        /// Last drawn rectangle of each note, kept for hit testing and for dragging within the
        /// graph.
        /// </summary>
        protected List<Rectangle> rcNotes;
        /// <summary>
        /// Horizontal offset of each wave's note from its anchor point; yPads holds the vertical
        /// one. An empty list means no layout exists yet.
        /// </summary>
        protected List<int> xPads;
        protected List<int> yPads;
        protected bool showChNo;
        protected bool showChName;
        protected bool showValue;

        /// <summary>
        /// Lowest and highest data numbers covered by the line plus its notes. UpdateNoteRect only
        /// ever widens them.
        /// </summary>
        protected long leftPadDataNo;
        protected long rightPadDataNo;
        public long LeftPadDataNo
        {
            get { return leftPadDataNo; }
        }
        public long RightPadDataNo
        {
            get { return rightPadDataNo; }
        }

        /// <summary>
        /// Static, so one press position is shared by every mark instance.
        /// </summary>
        protected static Point preMousePos;
        /// <summary>
        /// -1 means nothing is grabbed, 1000 means the mark line, and any other value is the index
        /// of the grabbed note.
        /// </summary>
        protected int selectedWaveNo;
        protected bool positionChanged;

        /// <summary>
        /// マーク毎のコンストラクタ。呼ばれるのはグラフ構築初期のみ。
        /// </summary>
        public MarkChannel(GraphObj parent, int markNo, long group, long dataNo, string note, IDataProvider provider)
            : base(parent, markNo, group, dataNo, note, provider)
        {
            // Both extents start at the mark's own data number, so they stay equal until a note
            // has been drawn.
            leftPadDataNo = dataNo;
            rightPadDataNo = dataNo;
            selectedWaveNo = -1;
            positionChanged = false;
            this.FontSize = DrawSetting.fontBigSize;
        }

        /// <summary>
        /// マーク線やマークのメモ上にカーソルをもっていったとき、リサイズや位置変更が可能な状態かどうかをチェックする
        /// </summary>
        public bool IsPtInMark(Point point)
        {
            // The line is tested first and resets selectedWaveNo to -1 on a miss, so the note test
            // then starts from no selection.
            bool ret = IsPtInMarkLine(point);

            if (!ret)
            {
                ret = IsPtInMarkNote(point);
            }
            return ret;
        }

        public override void ParseParam(string param)
        {
            List<int> tmpPadX = null, tmpPadY = null;
            FontSize = DrawSetting.fontBigSize;
            // On success the show flags are filled in by reference. The pads come back in
            // temporary lists so that existing lists are replaced only after parsing.
            if (DataMarkHelper.TryParseMarkChannelParam(param, ref tmpPadX, ref tmpPadY, ref showChNo, ref showChName, ref showValue))
            {
                xPads = new List<int>();
                yPads = new List<int>();

                // If either parsed list is empty, xPads and yPads stay empty, and the next
                // DrawPrivate runs the automatic layout.
                if (tmpPadX.Count > 0 && tmpPadY.Count > 0)
                {
                    int i = 0;
                    // Pairs are copied only up to the shorter list. The rest of the group is
                    // padded with defaultPad, for example 3 parsed pairs fill indexes 3 and up.
                    for (i = 0; i < tmpPadX.Count && i < tmpPadY.Count; i++)
                    {
                        xPads.Add(tmpPadX[i]);
                        yPads.Add(tmpPadY[i]);
                    }
                    for (; i < DataHelper.NUM_WavePerGroup; i++)
                    {
                        xPads.Add(defaultPad);
                        yPads.Add(defaultPad);
                    }
                }

                if (rcNotes == null)
                {
                    rcNotes = new List<Rectangle>();
                }
                // Existing note rectangles are kept on a re-parse; the list is only extended so
                // that every wave index can be written.
                for (int j = rcNotes.Count; j < DataHelper.NUM_WavePerGroup; j++)
                {
                    rcNotes.Add(Rectangle.Empty);
                }
            }
            else
            {
                // Unparsable parameters fall back to default offsets for every wave and a label
                // that shows only the channel number.
                rcNotes = new List<Rectangle>();
                xPads = new List<int>();
                yPads = new List<int>();
                for (int i = 0; i < DataHelper.NUM_WavePerGroup; i++)
                {
                    xPads.Add(defaultPad);
                    yPads.Add(defaultPad);
                    rcNotes.Add(Rectangle.Empty);
                }

                showChNo = true;
                showChName = false;
                showValue = false;
            }
        }

        public override void DrawPrivate(object dc)
        {
            // With no stored layout, the notes are arranged and the result is written back, so
            // later draws use the saved offsets.
            if (xPads.Count == 0 || yPads.Count == 0)
            {
                AutoArrangeMarkNote();
                SetMark(dataNo, DataMarkHelper.MakeMarkChannelParam(xPads, yPads, showChNo, showChName, showValue));
            }

            DrawIF.SaveState(dc);
            Clip(dc);

            TrendGraph tr = GetParent(typeof(TrendGraph)) as TrendGraph;
            TrendScreen ts = tr.scroll as TrendScreen;
            Rectangle drawArea = Rectangle.Empty;
            // The line runs from the top of the screen area down through its height. Its x is the
            // axis position of dataNo shifted by the screen origin.
            ts.GetLocation(out drawArea);

            int top = drawArea.Top;
            int bottom = top + ts.Height;

            Point pointOrigin = Point.Empty;
            ts.GetOrigin(out pointOrigin);

            XAxis xAxis = tr.XAxis;
            DataStatus targetStatus = DataStatus.OK;
            int markLabelX = xAxis.GetX(dataNo, ref targetStatus) + pointOrigin.X;
            // Printed output uses a dotted line instead of a solid one.
            if (!isPrint)
            {
                DrawIF.DrawLine(dc, new Point(markLabelX, top), new Point(markLabelX, bottom), MarkColor);
            }
            else
            {
                DrawIF.DrawDotLine(dc, new Point(markLabelX, top), new Point(markLabelX, bottom), MarkColor);
            }

            for (int i = 0; i < DataHelper.NUM_WavePerGroup; i++)
            {
                DrawMarkNote(dc, i);
            }

            DrawIF.RestoreState(dc);
        }

        public override void GetClipRect(out Rectangle rect)
        {
            TrendScreen sc = (GetParent(typeof(TrendGraph)) as TrendGraph).scroll as TrendScreen;
            sc.GetClipRect(out rect);
        }

        public override bool IsSelected(Point point, bool visible, bool enable)
        {
            // Only the mark the manager recorded during its own hit test counts as selected, and
            // only if CheckMode allows it.
            return (((parent as MarkChannelManager).SelectedMark == this) && (CheckMode(visible, enable)));
        }

        public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (button == MouseButtons.Left)
            {
                preMousePos = point;
                positionChanged = false;
                return;
            }
        }

        public override void MouseMove(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (button == MouseButtons.Left && selectedWaveNo >= 0)
            {
                // Dragging the line moves the mark to the data number under the cursor. The graph
                // redraws only when that number changes, not on every pixel of movement.
                if (selectedWaveNo == 1000)
                {
                    long dataAtPoint = GetDataNo(point.X);
                    if (dataAtPoint != dataNo)
                    {
                        dataNo = dataAtPoint;

                        GraphObj parent = GetParent(typeof(TrendGraph)) as TrendGraph;
                        parent.Draw();
                        parent.Flush();

                        positionChanged = true;
                    }
                }
                else
                {
                    // A note drag adds the cursor movement since the last event to the offsets. It
                    // then clamps them so the note stays inside the graph and within the pad
                    // limit.
                    xPads[selectedWaveNo] += point.X - preMousePos.X;
                    yPads[selectedWaveNo] += point.Y - preMousePos.Y;
                    preMousePos = point;

                    Point markPoint;
                    DataStatus targetStatus;
                    Rectangle rectGraph;
                    GetPosition(selectedWaveNo, out markPoint, out targetStatus, out rectGraph);

                    int xp = xPads[selectedWaveNo];
                    int yp = yPads[selectedWaveNo];
                    // Clamping uses the note size from the last draw, so a note that has not been
                    // drawn yet has an empty size here.
                    CheckPad(markPoint, rcNotes[selectedWaveNo].Size, rectGraph, ref xp, ref yp);
                    xPads[selectedWaveNo] = xp;
                    yPads[selectedWaveNo] = yp;

                    GraphObj parent = GetParent(typeof(TrendGraph)) as TrendGraph;
                    parent.Draw();
                    parent.Flush();

                    positionChanged = true;
                }
            }
        }

        /// <summary>
        /// Hover without buttons sets the cursor: a size cursor over the grabbed line, a hand over
        /// the grabbed note, otherwise an arrow.
        /// </summary>
        public override void MouseMove(Point point, Gesture gesture = null)
        {
            GraphPane gp = GetPane();
            if (gp != null && selectedWaveNo >= 0)
            {
                TrendScreen sc = (GetParent(typeof(TrendGraph)) as TrendGraph).scroll as TrendScreen;

                if (selectedWaveNo == 1000)
                {
                    gp.SetCursor(CursorType.SIZE);
                    return;
                }

                // Note rectangles are shifted by the screen transformation before comparing with
                // the cursor. When the screen is right-aligned, the origin's x is taken back out.
                Point pointOffset = sc.Transformation();
                if (sc.HorizontalAlign == HorizontalAlignType.Right)
                {
                    Point pt = Point.Empty;
                    sc.GetOrigin(out pt);
                    pointOffset.X -= pt.X;
                }
                Rectangle rcNote = rcNotes[selectedWaveNo];
                rcNote.Offset(pointOffset);
                if (rcNote.Contains(point))
                {
                    gp.SetCursor(CursorType.HAND);
                    return;
                }
                gp.SetCursor(CursorType.ARROW);
            }
        }

        public override void MouseUp(MouseButtons button, Point point, Gesture gesture = null)
        {
            // A drag saves the new position and offsets once, on release. A right click without a
            // drag raises the context event instead.
            if (positionChanged)
            {
                positionChanged = false;
                SetMark(dataNo, DataMarkHelper.MakeMarkChannelParam(xPads, yPads, showChNo, showChName, showValue));
            }
            else if (button == MouseButtons.Right)
            {
                if (ContextActivated != null)
                {
                    ContextActivated(this, null);
                }
            }
            // Releasing any button drops the grab, so the next drag needs a fresh hit test.
            selectedWaveNo = -1;
        }

        /// <summary>
        /// マーカーメモ内のクリックチェック
        /// </summary>
        private bool IsPtInMarkNote(Point point)
        {
            bool ret = false;
            // Notes are scanned in wave order, and the first rectangle containing the point wins.
            for (int i = 0; i < rcNotes.Count && !ret; i++)
            {
                ret = rcNotes[i].Contains(point);
                if (ret)
                {
                    selectedWaveNo = i;
                }
            }
            return ret;
        }

        /// <summary>
        /// マーカーの線の部分をクリックしたかどうかチェックする
        /// </summary>
        protected virtual bool IsPtInMarkLine(Point point)
        {
            bool ret;

            TrendGraph parent = GetParent(typeof(TrendGraph)) as TrendGraph;
            TrendScreen sc = parent.scroll as TrendScreen;
            Rectangle drawArea = Rectangle.Empty;
            sc.GetLocation(out drawArea);
            int top = drawArea.Top;
            int bottom = top + sc.Height;

            Point pointOrigin = Point.Empty;
            sc.GetOrigin(out pointOrigin);

            XAxis xAxis = parent.XAxis;
            DataStatus targetStatus = DataStatus.OK;
            int markLabelX = xAxis.GetX(dataNo, ref targetStatus) + pointOrigin.X;
            // The hit zone is 5 pixels wide, from two pixels left of the line to two right, for
            // example x 98 to 102 for a line at 100.
            Rectangle rectMarkLine = new Rectangle(markLabelX - 2, top, 5, bottom - top);

            ret = rectMarkLine.Contains(point);
            if (ret)
            {
                selectedWaveNo = 1000;
                return ret;
            }
            selectedWaveNo = -1;
            return ret;
        }

        /// <summary>
        /// メモ表示に必要なWaveの取得
        /// </summary>
        protected Wave GetWave(int waveNo)
        {
            TrendGraph parent = GetParent(typeof(TrendGraph)) as TrendGraph;
            TrendScreen sc = parent.scroll as TrendScreen;
            // The wave number is used as the child index on the trend screen, so note index i
            // pairs with the screen's i-th Wave.
            return sc.GetChild(waveNo, typeof(Wave)) as Wave;
        }

        public void DrawMarkNote(object dc, int waveNo)
        {
            Point point;
            DataStatus targetStatus;
            Rectangle rectGraph;
            GetPosition(waveNo, out point, out targetStatus, out rectGraph);

            Wave wav = GetWave(waveNo);
            // A note is drawn only for a visible wave whose position lookup ended with status OK.
            if (wav != null && wav.Visible && targetStatus == DataStatus.OK)
            {
                int padX = xPads[waveNo];
                int padY = yPads[waveNo];

                // Notes use a font 4 points smaller than the mark's own font size.
                int fontSize = FontSize - 4;
                string label = GetMarkNoteLabel(waveNo);
                Point pointOrigin = point;
                Size drawSize = DrawIF.MeasureString(dc, label, fontSize);
                if (!isPrint)
                {
                    CheckPad(point, drawSize, rectGraph, ref padX, ref padY);
                    pointOrigin.Offset(padX, padY);
                }
                else
                {
                    // For printing, the stored offsets are scaled with XS and YS before clamping.
                    // On screen they are used as stored.
                    int px = XS(padX);
                    int py = YS(padY);
                    CheckPad(point, drawSize, rectGraph, ref px, ref py);
                    pointOrigin.Offset(px, py);
                }
                // The stored rectangle is 2 pixels wider than the measured text. It also updates
                // the mark's data extent.
                UpdateNoteRect(waveNo, new Rectangle(pointOrigin.X, pointOrigin.Y, drawSize.Width + 2, drawSize.Height));

                Rectangle rcNote = rcNotes[waveNo];
                DrawIF.FillRectangle(dc, GetBackground(), rcNote);
                DrawIF.DrawRectangle(dc, wav.ForeColor, rcNote, 1);
                DrawIF.DrawText(dc, rcNote.X, rcNote.Y + 1, fontSize, label, wav.ForeColor, Alignment.LEFT);
                // The arrow runs from the note's top-left corner to the wave point.
                DrawIF.DrawSingleArrowLine(dc, pointOrigin, point, wav.ForeColor);
            }
        }

        private IChannel GetChannel(int waveNo)
        {
            IChannel ch = null;
            Wave wav = GetWave(waveNo);
            if (wav != null)
            {
                ch = wav.GetChannel();
            }
            return ch;
        }

        protected virtual string MakeDataValueString(int waveNo)
        {
            string ret = "";
            Wave wav = GetWave(waveNo);
            if (wav != null)
            {
                IChannel ch = wav.GetChannel();
                if (ch != null)
                {
                    double val;
                    byte flag;
                    DataStatus status;
                    // The value is read at the mark's data number. A status other than OK replaces
                    // the text with that status's label.
                    wav.GetData(dataNo, out val, out status, out flag);
                    if (status == DataStatus.OK)
                    {
                        ret += DataHelper.ConvertValueToString(val, 0, 4, ch.GetUnit(), 2);
                    }
                    else
                    {
                        ret = DataStatusHelper.GetStatusLabel(status);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// マーカーメモにトレンドデータを表示するための位置計算
        /// </summary>
        protected virtual void GetPosition(int waveNo, out Point point, out DataStatus status, out Rectangle drawRect)
        {
            // Y defaults to 0 if the wave does not exist. Otherwise it falls back to the top of
            // the screen area whenever no usable value is found.
            point = Point.Empty;
            status = DataStatus.OK;
            drawRect = Rectangle.Empty;

            TrendGraph parent = GetParent(typeof(TrendGraph)) as TrendGraph;
            XAxis xAxis = parent.XAxis;
            TrendScreen sc = parent.scroll as TrendScreen;
            sc.GetLocation(out drawRect);

            Point pointOrigin = Point.Empty;
            sc.GetOrigin(out pointOrigin);

            // The x status from the axis is overwritten by the wave's GetData status when the wave
            // exists.
            point.X = xAxis.GetX(dataNo, ref status) + pointOrigin.X;
            int y = 0;

            Wave wav = GetWave(waveNo);
            if (wav != null)
            {
                double val;
                byte flag;
                wav.GetData(dataNo, out val, out status, out flag);
                // Dummy values are also placed. A value is skipped when it sits at the wave's
                // DrawFirst number and its flag has bit 0 set.
                if ((status == DataStatus.OK || status == DataStatus.DUMMY) && (!(dataNo == wav.DrawFirst && (flag & 1) == 1)))
                {
                    y = wav.GetY(val, ref status);
                    // Y values at or beyond the short range, or pegged values, go to the top of
                    // the area. Others are shifted by the graph's top to become screen
                    // coordinates.
                    if (y > short.MinValue && y < short.MaxValue && status != DataStatus.PEGGED)
                    {
                        Rectangle rectWave = Rectangle.Empty;
                        parent.GetLocation(out rectWave);
                        y += rectWave.Top;
                    }
                    else
                    {
                        y = drawRect.Top;
                    }
                }
                else
                {
                    y = drawRect.Top;
                }
            }
            point.Y = y;
        }

        private string GetMarkNoteLabel(int waveNo)
        {
            string ret = "";
            IChannel ch = GetChannel(waveNo);
            if (ch != null)
            {
                // A registered converter replaces the default channel number text. Without it,
                // channel 7 becomes "CH007".
                if (showChNo)
                {
                    if (TagInfoUtility.ChannelNoConvertor != null)
                    {
                        TagInfo tag = ch.GetTagInfo();
                        ret += TagInfoUtility.ChannelNoConvertor(tag);
                    }
                    else
                    {
                        ret += string.Format("CH{0:000}", ch.GetTagInfo().channelInfo.no);
                    }
                }

                // The name and value parts each start with a space, so a label without the channel
                // number begins with one.
                if (showChName)
                {
                    ret += string.Format(" {0}", ch.GetTagInfo().tagComment);
                }

                if (showValue)
                {
                    ret += " " + MakeDataValueString(waveNo);
                }
            }
            return ret;
        }

        protected virtual void UpdateNoteRect(int waveNo, Rectangle rc)
        {
            rcNotes[waveNo] = rc;
            TrendAxis xAxis = (GetParent(typeof(TrendGraph)) as TrendGraph).XAxis;
            DataStatus st = DataStatus.OK;
            TrendScreen sc = (GetParent(typeof(TrendGraph)) as TrendGraph).scroll as TrendScreen;
            Point pointOrigin = Point.Empty;
            sc.GetOrigin(out pointOrigin);
            int x = xAxis.GetX(dataNo, ref st) + pointOrigin.X;
            // The covered span runs from the line or the note's left edge, whichever is further
            // left, to the line or the note's right edge, whichever is further right.
            int left = x;
            int right = x;

            if (left > rc.Left)
            {
                left = rc.Left;
            }
            if (right < rc.Right)
            {
                right = rc.Right;
            }

            // Pixel distances on each side are turned into data counts. Example: line at x 100,
            // note left at 60, DataPerLine 2, so 40 pixels give 79 data, and leftNo is dataNo
            // minus 79.
            long leftNo = dataNo - ConvertDistanceToDataNum(x - left, xAxis.DataPerLine);
            // The extents only grow, so a note that moves back towards the line leaves the
            // earlier, wider range in place.
            if (leftNo < leftPadDataNo)
            {
                leftPadDataNo = leftNo;
            }

            long rightNo = dataNo + ConvertDistanceToDataNum(right - x, xAxis.DataPerLine);
            if (rightNo > rightPadDataNo)
            {
                rightPadDataNo = rightNo;
            }
        }

        protected static int ConvertDistanceToDataNum(int distance, int dataPerLine)
        {
            int n = 0;
            if (dataPerLine > 0)
            {
                // Example for a positive dataPerLine: distance 40 and dataPerLine 3 give 40*3-3+1
                // = 118.
                n = distance * dataPerLine - dataPerLine + 1;
            }
            else
            {
                // Example for a negative dataPerLine: distance 40 and dataPerLine -4 give 39/4+1 =
                // 10.
                n = (distance - 1) / -dataPerLine + 1;
            }
            return n;
        }

        protected void CheckPad(Point markAnchor, Size markNoteSize, Rectangle graphRect, ref int xPad, ref int yPad)
        {
            // The same YS-scaled limit of 250 bounds both the horizontal and the vertical offset.
            int limit = YS(250);
            if (xPad > limit)
            {
                xPad = limit;
            }
            if (xPad < -limit)
            {
                xPad = -limit;
            }

            // Example: graph bottom 400, anchor y 380, note height 16 gives a maximum yPad of 4,
            // so the note's bottom edge sits at 400.
            int yMax = graphRect.Bottom - markAnchor.Y - markNoteSize.Height;
            if (yPad > yMax)
            {
                yPad = yMax;
            }

            int yMin = graphRect.Top - markAnchor.Y;
            if (yPad < yMin)
            {
                yPad = yMin;
            }

            // The ± limit is applied after the graph bounds, so it wins if the two disagree.
            if (yPad > limit)
            {
                yPad = limit;
            }
            if (yPad < -limit)
            {
                yPad = -limit;
            }
        }

        /// <summary>
        /// 指定したＸ座標から相当するデータ番号を取得する(Axisより拝借)
        /// </summary>
        private long GetDataNo(int x)
        {
            TrendGraph trGraph = GetParent(typeof(TrendGraph)) as TrendGraph;
            XAxis xAxis = trGraph.XAxis;
            long dataNo = xAxis.GetDataNo(x);
            // A result of -1 from the axis maps to data 0. Numbers at or beyond the provider's
            // next number are pulled back to the last existing one.
            if (dataNo == -1)
            {
                dataNo = 0;
            }
            if (provider != null && dataNo >= provider.NextNo)
            {
                dataNo = provider.NextNo - 1;
            }
            return dataNo;
        }

        /// <summary>
        /// Appends one offset pair per wave, so it expects xPads and yPads to be empty. DrawPrivate
        /// only calls it in that case.
        /// </summary>
        protected void AutoArrangeMarkNote()
        {
            TrendScreen ts = (GetParent(typeof(TrendGraph)) as TrendGraph).scroll as TrendScreen;

            int offsetMark = YS(4);
            int wordHeight = YS(FontSize);

            List<DrawMarkContext> lstContext = new List<DrawMarkContext>();
            Rectangle drawRect = Rectangle.Empty;
            for (int i = 0; i < DataHelper.NUM_WavePerGroup; i++)
            {
                Wave wav = ts.GetChild(i, typeof(Wave)) as Wave;
                if (wav.Visible)
                {
                    Point pointMark;
                    DataStatus target;
                    GetPosition(i, out pointMark, out target, out drawRect);
                    // Each visible wave starts with its note defaultPad pixels below its point.
                    // drawRect is left as the screen area from the last lookup.
                    lstContext.Add(new DrawMarkContext { wave = wav, waveY = pointMark.Y, balloonY = pointMark.Y + defaultPad , anchor = pointMark});
                }
            }
            // Sorting by wave y lets the spacing pass work on neighbours from top to bottom.
            lstContext.Sort((dw1, dw2) => dw1.waveY.CompareTo(dw2.waveY));

            if (lstContext.Count > 0)
            {
                // The middle note stays fixed. Notes below it are pushed down and notes above it
                // pushed up until neighbours are at least one text height plus the gap apart.
                // Example: notes at 120, 125, 130 with spacing 20 become 105, 125, 145.
                int centerIndex = lstContext.Count / 2;
                for (int i = centerIndex + 1; i < lstContext.Count; i++)
                {
                    if (lstContext[i].balloonY - lstContext[i - 1].balloonY < wordHeight + offsetMark)
                    {
                        lstContext[i].balloonY = lstContext[i - 1].balloonY + wordHeight + offsetMark;
                    }
                }
                for (int i = centerIndex - 1; i >= 0; i--)
                {
                    if (lstContext[i + 1].balloonY - lstContext[i].balloonY < wordHeight + offsetMark)
                    {
                        lstContext[i].balloonY = lstContext[i + 1].balloonY - wordHeight - offsetMark;
                    }
                }
            }

            for (int i = 0; i < DataHelper.NUM_WavePerGroup; i++)
            {
                int padX = XS(defaultPad);
                int padY = YS(defaultPad);
                // The note size here is an estimate of 80 scaled pixels by one text height, since
                // nothing has been measured yet.
                Size size = new Size(XS(80), YS(FontSize));
                Wave wave = ts.GetChild(i, typeof(Wave)) as Wave;
                
                DrawMarkContext c = lstContext.Where(m => m.wave == wave).FirstOrDefault();
                // Hidden waves and waves with no entry keep the scaled default offsets. Visible
                // ones take the vertical offset the spacing pass gave them.
                if (wave.Visible && c != null)
                {
                    padY = c.balloonY - c.waveY;
                    CheckPad(c.anchor, size, drawRect, ref padX, ref padY);
                }

                xPads.Add(padX);
                yPads.Add(padY);
            }
        }

        /// <summary>
        /// Working record for one visible wave during automatic layout: its point, its y, and the y
        /// the spacing pass chose for its note.
        /// </summary>
        private class DrawMarkContext
        {
            public Wave wave;
            public int waveY;
            public int balloonY;
            public Point anchor;
        }

    }
}

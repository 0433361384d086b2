/*
 * Defines trend markers pinned to a data number on the time axis. MarkBase holds the mark's data
 * number, its raw parameter string, group mask and monitor group, builds DataMark records, and
 * formats the elapsed time from the provider's origin. Mark parses the parameter into display
 * text, a show-time flag and a lock flag, and draws a labelled flag whose point rests on the
 * bottom row of its parent at the data number's X. Dragging works through MouseDown, MouseMove and
 * MouseUp. The drag changes dataNo and redraws the TrendGraph, and on release SetMark commits the
 * change and raises ValueChanged. A right click without a drag raises ContextActivated instead.
 */
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using MelviRix.Data.Core;

using System;
using System.Drawing;
using System.Collections.Generic;
using FontStyle = MelviRix.Platform.FontStyle;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Base Mark class
    /// </summary>
    public class MarkBase : GraphObj
    {
        /// <summary>
        /// One static color shared by every mark for its outline and text.
        /// </summary>
        public static PColor MarkColor = new PColor( 0, 255, 0 );

        /// <summary>
        /// The sample index the mark points at, converted to X through the trend's X axis.
        /// </summary>
        protected long dataNo;
        /// <summary>
        /// The raw parameter string, kept unparsed; ParseParam derives the display fields from it.
        /// </summary>
        protected string label;
        protected IDataProvider provider;
        protected int monitorGroupNo;
        protected List<IDataProvider> dataProviderList;
        protected List<TrendAxis> xAxisList;

        /// <summary>
        /// A bit mask of groups, in the form built by MakeGroupPattern.
        /// </summary>
        public long Group { get; protected set; }

        public long DataNo { get { return this.dataNo; } }
        public string Param { get { return this.label; } }
        public int MarkNo { get; private set; }
        public int MonitorGroupNo { get { return this.monitorGroupNo; } }

        private DataMark preDataMark = new DataMark() { dataNo = -1 };

        #region Constructor
        /// <summary>
        /// Used with a single data provider; MakeTimeString and GetDataNo rely on that provider.
        /// </summary>
        public MarkBase( GraphObj parent, int markNo, long group, long dataNo, string label, IDataProvider provider )
            : base( parent, 0, 0, 0, 0 )
        {
            this.MarkNo = markNo;
            this.Group = group;
            this.dataNo = dataNo;
            this.label = label;
            this.provider = provider;

            // The derived fields are filled in from the label as soon as the mark is built.
            ParseParam( label );
        }

        /// <summary>
        /// This constructor leaves provider null and keeps provider and axis lists instead.
        /// </summary>
        public MarkBase( GraphObj parent, int markNo, long group, long dataNo, string label, int monitorGroupNo, List<IDataProvider> providers, List<TrendAxis> axises )
            : base( parent, 0, 0, 0, 0 )
        {
            this.MarkNo = markNo;
            this.Group = group;
            this.dataNo = dataNo;
            this.label = label;
            this.provider = null;
            this.monitorGroupNo = monitorGroupNo;
            this.dataProviderList = providers;
            this.xAxisList = axises;

            ParseParam( label );
        }
        #endregion

        /// <summary>
        /// Replaces the data number and parameter, reparses the parameter, and notifies listeners.
        /// A monitorGroupNo of zero or less keeps the current monitor group.
        /// </summary>
        public void SetMark( long dataNo, string label, int monitorGroupNo = 0 )
        {
            this.dataNo = dataNo;
            this.label = label;

            if( monitorGroupNo > 0 )
            {
                this.monitorGroupNo = monitorGroupNo;
            }

            ParseParam( label );

            if( ValueChanged != null ) ValueChanged( this, null );
        }

        /// <summary>
        /// Returns a new DataMark snapshot of the current fields.
        /// </summary>
        public DataMark GetDataMark()
        {
            return MakeDataMark( MarkNo, Group, dataNo, label, monitorGroupNo );
        }

        /// <summary>
        /// "DataMark"‚ðì‚è‚Ü‚·B
        /// </summary>
        public static DataMark MakeDataMark( int markNo, long groupMask, long dataNo, string param, int monitorGroupNo )
        {
            DataMark dataMark = new DataMark();

            dataMark.MarkNo = markNo;
            dataMark.groupMask = groupMask;
            dataMark.dataNo = dataNo;
            dataMark.label = param;
            dataMark.monitorGroupNo = monitorGroupNo;

            return dataMark;
        }

        /// <summary>
        /// "Group"ˆÊ’u‚É‚æ‚èA"GroupMask"‚Ìpatternƒrƒbƒg‚ð§Œä‚µ‚Ü‚·B
        /// </summary>
        public static long MakeGroupPattern( int group )
        {
            // Group 3 gives 8, a single bit. Any negative group gives -1, with all bits set, and
            // groups from 64 up give 0, with no bits set.
            long pattern = 0;

            if( group >= 0 )
            {
                if( group < 64 )
                {
                    pattern = 1L << group;
                }
            }
            else
            {
                pattern = -1;
            }

            return pattern;
        }

        public virtual string MakeTimeString()
        {
            string str = "";

            // Elapsed seconds from the provider origin. Example: 90 samples at an interval of 60
            // give 5400 seconds, shown as "1.50h".
            double sec = (dataNo - provider.OriginNo) * provider.Interval;

            // Each boundary is exclusive, so exactly 60 seconds falls through to "60.00s".
            if( sec > 3600.0 )
            {
                str = String.Format( "{0:0.00}h", sec / 3600.0 );
            }
            else if( sec > 60.0 )
            {
                str = String.Format( "{0:0.00}min", sec / 60.0 );
            }
            else if( sec > 1.0 )
            {
                str = String.Format( "{0:0.00}s", sec );
            }
            else if( sec > 0.001 )
            {
                str = String.Format( "{0:0.00}ms", sec * 1000.0 );
            }
            else if( sec > 0.000001 )
            {
                // At 0.000001 seconds or less, including zero and negative elapsed time, the
                // result stays empty.
                str = String.Format( "{0:0.00}us", (sec * 1000.0) * 1000.0 );
            }

            return str;
        }

        /// <summary>
        /// Does nothing in the base class; subclasses decode the parameter string here.
        /// </summary>
        public virtual void ParseParam( string param )
        {
        }

        public override PColor GetBackground()
        {
            return parent.GetBackground();
        }

        /// <summary>
        /// A double click raises Activated, with any button.
        /// </summary>
        public override void MouseDoubleClick( MouseButtons button, Point point )
        {
            if( Activated != null ) Activated( this, null );
        }

        /// <summary>
        /// A mark with no parent gets an empty clip rectangle.
        /// </summary>
        public override void GetClipRect( out Rectangle rect )
        {
            if( parent != null )
            {
                parent.GetClipRect( out rect );
            }
            else
            {
                rect = Rectangle.Empty;
            }
        }
    }

    public class Mark : MarkBase
    {
        private string showText;
        private bool showTime;

        /// <summary>
        /// Static, so it is shared by all marks; it records the press point when a drag begins.
        /// </summary>
        private static Point preMousePos;
        protected bool positionChanged = false;
        protected bool isMoving = false;

        /// <summary>
        /// A locked mark cannot be picked up, because IsCursorSelected then returns false.
        /// </summary>
        private bool lockMark = false;

        public Mark( GraphObj parent, int markNo, long group, long dataNo, string label, IDataProvider provider )
            : base( parent, markNo, group, dataNo, label, provider )
        {
        }

        /// <summary>
        /// X is the data number's position on the TrendGraph X axis, shifted by the parent's
        /// origin. Y is the bottom row of the parent.
        /// </summary>
        public virtual void GetPosition( out Point point, out DataStatus status )
        {
            point = Point.Empty;
            status = DataStatus.OK;

            TrendGraph graph = GetParent( typeof(TrendGraph) ) as TrendGraph;
            XAxis axis = graph.XAxis;
            // The status from GetX is replaced by the range check below.
            point.X = axis.GetX( DataNo, ref status );

            Point origin = Point.Empty;
            
            GetOrigin( out origin );
            point.Y = origin.Y + parent.Height - 1;

            // The range check runs on the axis-local X, before the parent origin is added. Left is
            // inclusive and Right is exclusive.
            if( point.X >= axis.Rect.Left && point.X < axis.Rect.Right )
            {
                status = DataStatus.OK;
            }
            else
            {
                status = DataStatus.OUTSIDE_PLOT;
            }

            parent.GetOrigin( out origin );
            point.X += origin.X;
        }

        /// <summary>
        /// Parse param.
        /// </summary>
        public override void ParseParam( string param )
        {
            string label;
            bool showTime;
            bool lockMark;

            // When the parameter cannot be parsed, the whole string is shown as plain text, with
            // no time and the mark unlocked.
            if( DataMarkHelper.TryParseMarkParam( param, out label, out showTime, out lockMark ) )
            {
                this.showText = label;
                this.showTime = showTime;
                this.lockMark = lockMark;
            }
            else
            {
                this.showText = param;
                this.showTime = false;
                this.lockMark = false;
            }
        }

        #region 描画
        /// <summary>
        /// Marker drawing.
        /// </summary>
        public override void DrawPrivate( object dc )
        {
            Point cur;
            DataStatus status;

            GetPosition( out cur, out status );

            switch( status )
            {
            case DataStatus.OK:
                // 描画文字の長さを取得し
                string label = GetLabel();
                // Mark text is drawn four points smaller than the object's font size.
                int font = FontSize - 4;

                Size size = DrawIF.MeasureString( dc, label, font, FontStyle.NORMAL );

                // Width and Height are stored here and later used by IsSelected as the hit box.
                // They stay at their last values until the mark is drawn again.
                Width = size.Width + 4;
                Height = size.Height + 2 + 2;

                // Example: tip at (100,200) with size 40 by 20 gives a box from x 80 to 120 and y
                // 181 to 198. The pointer narrows from x 98 and 102 down to (100,200).
                int left = cur.X - Width / 2;
                int xmiddle = cur.X - 2;
                int center = cur.X;
                int velley = cur.X + 2;
                int right = cur.X + Width / 2;

                int top = cur.Y - Height + 1;
                int middle = cur.Y - 2;
                int bottom = cur.Y;

                // Seven points trace the box down its left side, in along the bottom to the
                // pointer, down to the tip, back up, and out to the right corner.
                Point[] points = new Point[7];

                points[0].X = left;
                points[0].Y = top;

                points[1].X = left;
                points[1].Y = middle;

                points[2].X = xmiddle;
                points[2].Y = middle;

                points[3].X = center;
                points[3].Y = bottom;

                points[4].X = velley;
                points[4].Y = middle;

                points[5].X = right;
                points[5].Y = middle;

                points[6].X = right;
                points[6].Y = top;

                // The shape is filled with the parent's background before it is outlined, so it
                // hides the trace line beneath it.
                DrawIF.FillPolygon( dc, GetBackground(), points );
                DrawIF.DrawPolygon( dc, MarkColor, points );

                // With the time shown the label has two lines, so the text is raised by two line
                // heights instead of one.
                if( showTime )
                {
                    DrawIF.DrawText( dc, cur.X, cur.Y - YS( ((font + 2) * 2 + 6) ), font, label, MarkColor, Alignment.CENTER );
                }
                else
                {
                    DrawIF.DrawText( dc, cur.X, cur.Y - YS( ((font) + 6) ), font, label, MarkColor, Alignment.CENTER );
                }

                break;
            }
        }

        public override string GetLabel()
        {
            string label = "";

            if( showTime )
            {
                // The time string goes on a second line below the user text.
                label = showText + "\n" + MakeTimeString();
            }
            else
            {
                label = showText;
            }

            return label;
        }
        #endregion

        #region 選択＋操作
        /// <summary>
        /// The thin drag strip is tested first. Only when it misses is the flag box tested, using
        /// the Width and Height from the last draw.
        /// </summary>
        public override bool IsSelected( Point point, bool visible, bool enable )
        {
            bool ret = IsCursorSelected( point );

            if( !ret )
            {
                Point cur;
                DataStatus status;

                GetPosition( out cur, out status );

                switch( status )
                {
                case DataStatus.OK:
                    Point origin = new Point( 0, 0 );
                    GetOrigin( out origin );

                    cur.X -= origin.X;
                    cur.Y -= origin.Y;

                    // X and Y are rewritten here as a side effect, so the base test sees the box
                    // centered on the tip and resting on it.
                    X = cur.X - Width / 2;
                    Y = cur.Y - Height;

                    ret = base.IsSelected( point, visible, enable );

                    break;
                }
            }

            return ret;
        }

        #region マウス操作
        public override void MouseDown( MouseButtons button, Point point, Gesture gesture = null )
        {
            if( button == MouseButtons.LEFT )
            {
                // A drag starts only when the press lands on the drag strip, so a locked or
                // off-screen mark never starts one.
                this.isMoving = IsCursorSelected( point );

                if( isMoving )
                {
                    preMousePos = point;
                }

                // Cleared on every left press, so a click without movement does not commit
                // anything on release.
                positionChanged = false;
            }
        }

        public override void MouseMove( MouseButtons button, Point point, Gesture gesture = null )
        {
            if( button == MouseButtons.LEFT )
            {
                bool updated = false;

                // The data number is worked out on every left-button move, even when no drag is
                // running.
                long dataNo = GetDataNo( point.X );

                if( isMoving && dataNo != this.dataNo )
                {
                    // Only the field changes during the drag. SetMark and ValueChanged wait until
                    // MouseUp.
                    this.dataNo = dataNo;
                    updated = true;
                }

                if( updated )
                {
                    GraphObj graph = GetParent( typeof(TrendGraph) ) as TrendGraph;
                    graph.Draw();
                    graph.Flush();

                    positionChanged = true;
                }
            }
        }

        /// <summary>
        /// A hover without buttons switches the cursor to NS over the drag strip and back to
        /// DEFAULT elsewhere.
        /// </summary>
        public override void MouseMove( Point point, Gesture gesture = null )
        {
            bool selected = IsCursorSelected( point );
            GraphPane pane = GetPane();

            if( pane != null )
            {
                if( selected )
                {
                    pane.SetCursor( CursorType.NS );
                }
                else
                {
                    pane.SetCursor( CursorType.DEFAULT );
                }
            }
        }

        public override void MouseUp( MouseButtons button, Point point, Gesture gesture = null )
        {
            if( positionChanged )
            {
                this.positionChanged = false;
                // Commits the dragged data number with the same parameter, which reparses it and
                // raises ValueChanged.
                SetMark( dataNo, label );

                this.isMoving = false;

                GraphObj graph = GetParent( typeof( TrendGraph ) ) as TrendGraph;
                graph.Draw();
                graph.Flush();
            }
            else if( button == MouseButtons.RIGHT )
            {
                // A right click opens the context action only when no drag has moved the mark.
                if( ContextActivated != null ) ContextActivated( this, null );
            }
        }
        #endregion
        protected virtual long GetDataNo( int x )
        {
            TrendGraph graph = GetParent( typeof(TrendGraph) ) as TrendGraph;

            TrendScreen screen = graph.scroll as TrendScreen;

            TrendAxis xAxis = graph.XAxis;

            // Adds the screen's scroll offset to turn a pane X into content X. Example: x 30 with
            // viewPointX 500 looks up 530.
            long gx = x + screen.viewPointX;
            long dataNo = xAxis.GetDataNo( gx );
            // A -1 from the axis lookup becomes 0, and a provider caps the result at NextNo - 1,
            // the last sample.
            if( dataNo == -1 ) dataNo = 0;

            if( provider != null && dataNo >= provider.NextNo ) dataNo = provider.NextNo - 1;

            return dataNo;
        }

        public bool IsCursorSelected( Point point )
        {
            bool ret = false;

            Point cur;
            DataStatus status;

            GetPosition( out cur, out status );

            switch( status )
            {
            case DataStatus.OK:
                // A locked mark never reports a hit, which blocks both dragging and the NS cursor.
                if( !lockMark )
                {
                    TrendScreen screen = (GetParent( typeof( TrendGraph ) ) as TrendGraph).scroll as TrendScreen;

                    Point origin = new Point( 0, 0 );
                    GetOrigin( out origin );

                    cur.X -= origin.X;
                    cur.Y -= origin.Y;

                    // The strip is 5 pixels wide, from two left of the tip to two right, and
                    // reaches down from the tip row by the screen's height.
                    Rectangle rect = new Rectangle( cur.X - 2, cur.Y, 5, screen.Height );

                    ret = rect.Contains( point );
                }
                break;
            }

            return ret;
        }
        #endregion
    }
}

/*
 * Draws value indicators as small filled triangles beside a Y axis and manages a group of them.
 * Each Indicator reads one current value from its IChannel, turns it into a screen row through its
 * YAxis, and draws only when that row lies inside the axis rectangle. IndicatorGroup holds the
 * indicators as children addressed by index and passes channel, color, visibility and axis
 * settings on to them. It sizes them all the same way and draws the one chosen with SetActiveNo
 * after the others. Show renders the group into a back buffer and then flushes that buffer to the
 * display context.
 */
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using MelviRix.Data.Core;

using System.Drawing;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// One triangle marker whose vertical place comes from a channel value scaled by a Y axis.
    /// </summary>
    public class Indicator : GraphObj
    {
        /// <summary>
        /// The axis must be set before the channel delivers an OK value, because GetPosition calls
        /// into it without a null check.
        /// </summary>
        private YAxis axis = null;

        /// <summary>
        /// While this is null, GetData reports ERR_DATA_NO, so the indicator draws nothing.
        /// </summary>
        private IChannel channel = null;

        public Indicator( GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, YAxis axis = null )
            : base( parent, x, y, width, height )
        {
            this.axis = axis;
            this.channel = null;
        }

        public void SetYAxis( YAxis axis )
        {
            this.axis = axis;
        }

        public void SetChannel( IChannel channel )
        {
            this.channel = channel;
        }

        /// <summary>
        /// Only an OK position is drawn; OUTSIDE_PLOT and data errors skip drawing silently.
        /// </summary>
        public override void Draw( object dc )
        {
            if( !Visible ) return;

            Point point;
            DataStatus status;

            GetPosition( out point, out status );

            switch( status )
            {
            case DataStatus.OK:
                int left = point.X;
                int right = point.X + Width;
                // Integer halving: with point (10,50), Width 8 and Height 9, the triangle spans x
                // 10..18 and y 46..54.
                int f_top = point.Y - Height / 2;
                int center = point.Y;
                int bottom = point.Y + Height / 2;

                // The tip sits at the left on the value row and the base is the right edge, so the
                // triangle points left toward the axis.
                Point[] points = new Point[3];

                points[0].X = left;
                points[0].Y = center;

                points[1].X = right;
                points[1].Y = bottom;

                points[2].X = right;
                points[2].Y = f_top;

                DrawIF.FillPolygon( dc, ForeColor, points );
                break;
            }
        }

        /// <summary>
        /// The position is built in three steps: the value row from the axis, then a range check,
        /// then the axis origin for Y and this object's origin for X.
        /// </summary>
        private void GetPosition( out Point point, out DataStatus status )
        {
            point = new Point( 0, 0 );
            status = DataStatus.OK;

            double data;
            GetData( out data, out status );

            switch( status )
            {
            case DataStatus.OK:
                // The status set by GetY is replaced by the range check below.
                point.Y = axis.GetY( data, ref status );

                // Top is inclusive and Bottom is exclusive, so a value landing exactly on the
                // bottom edge counts as outside the plot.
                if( point.Y >= axis.Rect.Top && point.Y < axis.Rect.Bottom )
                {
                    status = DataStatus.OK; 
                }
                else
                {
                    status = DataStatus.OUTSIDE_PLOT; 
                }

                Point origin;
                origin = new Point();
                // GetY works in axis-local rows, so the axis origin is added to reach drawing
                // coordinates.
                axis.GetOrigin( out origin );
                point.Y += origin.Y;

                GetOrigin( out origin );
                // X does not depend on the value; every indicator sits at its own left edge.
                point.X = origin.X + Rect.Left;

                break;
            }
        }

        private void GetData( out double data, out DataStatus status )
        {
            data = 0;
            // These defaults stay in place when no channel is attached.
            status = DataStatus.ERR_DATA_NO;

            byte Flag = 0x00;
            if( channel != null )
            {
                channel.GetData( out data, out status, out Flag );
            }
        }
    }

    /// <summary>
    /// Children are expected to be Indicator objects; each setter finds its target by index and
    /// type and does nothing when no such child exists.
    /// </summary>
    public class IndicatorGroup : GraphGroup
    {
        /// <summary>
        /// -1 means no indicator is drawn out of order.
        /// </summary>
        private int activeNo = -1;
        /// <summary>
        /// When true, the group skips erasing and filling its background and draws over what the
        /// trend screen has already painted.
        /// </summary>
        private bool isInsideTrendScreen = false;

        public IndicatorGroup( GraphObj parent = null, bool isInsideTrendScreen = false, int x = 0, int y = 0, int width = 0, int height = 0 )
            : base( parent, x, y, width, height )
        {
            this.isInsideTrendScreen = isInsideTrendScreen;
        }

        public void SetActiveNo( int no )
        {
            this.activeNo = no;
        }

        public void SetChannel( int no, IChannel channel )
        {
            Indicator indicator;
            indicator = (Indicator)GetChild( no, typeof( Indicator ) );

            if( indicator != null )
            {
                indicator.SetChannel( channel );
            }
        }

        public void SetColor( int no, PColor color )
        {
            Indicator indicator;
            indicator = (Indicator)GetChild( no, typeof( Indicator ) );

            if( indicator != null )
            {
                indicator.ForeColor = color;
            }
        }

        public void SetVisible( int no, bool visible )
        {
            Indicator indicator;
            indicator = (Indicator)GetChild( no, typeof( Indicator ) );

            if( indicator != null )
            {
                indicator.Visible = visible;
            }
        }

        public void SetYAxis( int no, YAxis axis )
        {
            Indicator indicator;
            indicator = (Indicator)GetChild( no, typeof( Indicator ) );

            if( indicator != null )
            {
                indicator.SetYAxis( axis );
            }
        }

        public void SetPositionMode( bool isInsideTrendScreen )
        {
            this.isInsideTrendScreen = isInsideTrendScreen;
        }

        public bool IsInsideTrendScreen()
        {
            return this.isInsideTrendScreen;
        }

        /// <summary>
        /// Drawing goes to the back buffer first and is then flushed, so the display shows only the
        /// finished frame.
        /// </summary>
        public void Show( bool visible )
        {
            Visible = visible;

            object dc = DC();
            object back = BackDC();

            if( !isInsideTrendScreen )
            {
                Erase( back );
            }

            Draw( back );
            Flush( dc, back );
        }

        public override void Draw( object dc )
        {
            if( !Visible ) return;

            Rectangle clip;
            GetClipRect( out clip );

            // An empty clip rectangle skips the background and every child.
            if( clip.IsEmpty ) return;

            DrawIF.SaveState( dc );
            DrawIF.Clip( dc, clip );

            // The background is drawn inside the saved clip state, which is restored before the
            // children are drawn.
            DrawPrivate( dc );

            DrawIF.RestoreState( dc );

            if( children != null )
            {
                GraphObj active = null;

                int cnt = 0;
                // cnt counts every child, visible or not, so activeNo refers to the child's
                // position in the list and not to its rank among visible ones.
                foreach( GraphObj graph in children )
                {
                    if( graph.Visible )
                    {
                        if( cnt != activeNo )
                        {
                            graph.Draw( dc );
                        }
                        else
                        {
                            active = graph;
                        }
                    }

                    cnt += 1;
                }

                // The active indicator is drawn last so that it ends up on top where triangles
                // overlap.
                if( active != null )
                {
                    active.Draw( dc );
                }
            }
        }

        public override void DrawPrivate( object dc )
        {
            Rectangle rect = new Rectangle();

            if( !isInsideTrendScreen )
            {
                GetLocation( out rect );

                DrawIF.FillRectangle( dc, BackColor, rect );
            }
        }

        /// <summary>
        /// Every child is placed at 0,0 with the same size; for a group 12 wide, each indicator
        /// becomes 10 wide and 11 high.
        /// </summary>
        public override void ArrangePrivate()
        {
            if( children.Count > 0 )
            {
                int width = this.Width - 2;
                int height = width + 1;

                foreach( GraphObj graph in children )
                {
                    graph.X = 0;
                    graph.Y = 0;
                    graph.Width = width;
                    graph.Height = height;
                }
            }
        }
    }
}

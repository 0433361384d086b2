/*
 * Draws a Y axis placed to the left of the plot, reusing RightYAxis's state and overriding only
 * the axis drawing. DrawYAxis lays out the parts from right to left: tick marks against the right
 * edge, the axis line on that edge, left-aligned numbers in the middle, and a vertical label at
 * the far left. When the parent YAxisScreen is in Auto zone mode, the regular grid step is
 * replaced by double.MaxValue, and DrawFNumbers then also writes the actual minimum and maximum
 * with their own tick marks. Reversed axes, where axisMin is greater than axisMax, are handled by
 * stepping with a negated grid.
 */
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using FontStyle = MelviRix.Platform.FontStyle;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// YŽ²‚Ì•`‰æ
    /// </summary>
    public class LeftYAxis : RightYAxis
    {
        public LeftYAxis( GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0 )
            : base( parent, x, y, width, height )
        {
        }

        /// <summary>
        /// YŽ²‚Ì•`‰æ
        /// </summary>
        protected override void DrawYAxis( object dc, Rectangle rect, PColor color )
        {
            #region ŽæìŽž
            // Only the first grid step is used here; the parent YAxisScreen must exist, since its
            // zone type is read without a null check.
            double grid = grids[0];
            YAxisScreen parent = GetParent( typeof( YAxisScreen ) ) as YAxisScreen;
            // With a step of double.MaxValue, regular steps hardly ever land inside a normal
            // range, which leaves room for the explicit min and max labels.
            if( parent.GetZoneType() == ZoneType.Auto )
            {
                grid = double.MaxValue;
            }
            #endregion

            #region •æBcc5Œõ‰¡‚¦‚ÄcŽæ
            // Ticks take a strip majorGridLength wide against the right edge, next to the axis
            // line.
            Rectangle majorRect = new Rectangle( rect.Right - majorGridLength, rect.Top, majorGridLength, rect.Height );

            if( axisMin < axisMax )
            {
                DrawIF.DrawHorizontalLines( dc, majorRect, axisMin, axisMax, grid, DashStyle.Solid, color );
            }
            else
            {
                // For a falling axis the step is negated so the lines go from axisMin toward
                // axisMax.
                DrawIF.DrawHorizontalLines( dc, majorRect, axisMin, axisMax, -grid, DashStyle.Solid, color );
            }
            #endregion

            #region Œr
            DrawIF.DrawLine( dc, new Point( rect.Right, rect.Top ), new Point( rect.Right, rect.Bottom - 1 ), color );
            #endregion

            #region úó”Ž¯•
            int minHMargin = XS( 1 );
            // Example: FontSize 12 gives XS(20), the width reserved for the vertical label.
            int usedWidth = XS( (int)(FontSize * 1.5 + 2) );
            // The number column starts halfway into the label width, two pixels earlier, and stops
            // short of the tick strip.
            Rectangle numberRect = new Rectangle( rect.Left + usedWidth / 2 - 2, rect.Top, rect.Width - majorGridLength - usedWidth / 2, rect.Height );

            if( axisMin < axisMax )
            {
                DrawNumbers( dc, numberRect, axisMin, axisMax, grid, Alignment.LEFT, color, FontSize, format );
            }
            else
            {
                DrawNumbers( dc, numberRect, axisMin, axisMax, -grid, Alignment.LEFT, color, FontSize, format );
            }
            #endregion

            #region Ž²Ì—¼
            Rectangle labelRect = new Rectangle( rect.Left + minHMargin, rect.Top, usedWidth, rect.Height );
            DrawLabel( dc, labelRect, color );
            #endregion
        }

        /// <summary>
        /// úó”
        /// </summary>
        protected void DrawNumbers( object dc, Rectangle rect, double min, double max, double grid, Alignment align, PColor color, int font, string format )
        {
            // Only the FIXED_DIGIT format draws numbers; any other formatType leaves the number
            // column blank.
            if( formatType == DigitFormat.FIXED_DIGIT ) DrawFNumbers( dc, rect, min, max, grid, align, color, font, format );
        }

        /// <summary>
        /// Œ…”“Œ…ˆÊŒÅ’è•\Ž¦B
        /// </summary>
        protected void DrawFNumbers( object dc, Rectangle rect, double min, double max, double grid, Alignment align, PColor color, int fontSize, string format )
        {
            int left = rect.Left;
            int y = rect.Top;

            int height = rect.Height;
            // Height is reduced by one so that bottom is the last pixel row inside the rectangle.
            height--;

            int top = y;
            int bottom = y + height;

            // Two extra steps cover the partial step at the end and the step lost by flooring the
            // start. Example: min 0, max 100, grid 20 gives 7 candidates, 0 to 120. For a falling
            // axis, min 100, max 0, grid -20 also gives 7.
            int point_cnt = (int)(Math.Ceiling( ( max - min ) / grid ) + 2);
            // Rounds the start down to a whole multiple of the grid. For min 100 and grid -20,
            // this gives 100, so the values run 100, 80 and on down to -20.
            double loc_min = Math.Floor( min / grid ) * grid;

            for( int cnt = 0; cnt < point_cnt; cnt++ )
            {
                #region ˆÊ’mœ
                double cur = grid * cnt + loc_min;

                int top_pos = top + (int)DrawHelper.GetPositionFromMax( height, min, max, cur );

                // The label for the exact minimum is lifted YS(4) before the range check, keeping
                // it from sitting right on the edge.
                if( cur == min ) top_pos -= YS( 4 );

                // Candidates whose row lands outside the rectangle, such as 120 in the example
                // above, are skipped.
                if( top_pos < top || top_pos > bottom )
                {
                    continue;
                }
                #endregion

                #region •`‰æ
                // A ValueText delegate, when set, replaces the format string for the grid labels.
                // The Auto min and max labels below always use format.
                string v = ValueText != null ? ValueText( cur ) : String.Format( format, cur );
                DrawHelper.ChangeDecimalPoint( ref v );

                // This centers a box fontSize+2 tall on the value row.
                top_pos -= XS( fontSize / 2 + 1 );

                Rectangle br = new Rectangle( left, top_pos, rect.Width, XS( fontSize + 2 ) );

                DrawIF.DrawText( dc, br, fontSize, v, color, align );
                #endregion
            }

            #region Å‘å’lAÅ¬’l•\Ž¦
            // ‚±‚±‚©‚çB
            if( ( GetParent( typeof( YAxisScreen ) ) as YAxisScreen ).GetZoneType() == ZoneType.Auto )
            {
                Rectangle outRect = new Rectangle();
                GetLocation( out outRect );

                // The tick strip comes from this axis's own location and not from the rect
                // argument, so it lines up with the strip DrawYAxis uses.
                Rectangle majorRect = new Rectangle( outRect.Right - majorGridLength, outRect.Top, majorGridLength, outRect.Height );

                #region Min
                // The min label's box is lifted a full font height, so its text sits above the min
                // row.
                int y_pos = top + (int)DrawHelper.GetPositionFromMax( height, min, max, min );

                if( y_pos >= top && y_pos <= bottom )
                {
                    // ‹L†•\Ž¦
                    if( min != 0 )
                    {
                        // A tick is drawn only for a nonzero min. Left alignment draws it inside
                        // the tick strip, and any other alignment draws it to the left of the text
                        // column.
                        if( align == Alignment.LEFT )
                        {
                            DrawIF.DrawLine( dc, new Point( majorRect.Right, y_pos ), new Point( majorRect.Right - majorGridLength, y_pos ), color );
                        }
                        else
                        {
                            DrawIF.DrawLine( dc, new Point( left, y_pos ), new Point( left - majorGridLength, y_pos ), color );
                        }
                    }

                    // ‚Â‚®‚Ì•\Ž¦
                    string v = String.Format( format, min );
                    DrawHelper.ChangeDecimalPoint( ref v );

                    y_pos -= XS( fontSize );
                    Rectangle br = new Rectangle( left, y_pos, rect.Width, XS( fontSize + 2 ) );
                    DrawIF.DrawText( dc, br, fontSize, v, color, align );
                }
                #endregion

                #region Max
                // The max label's box starts at the max row, so its text extends below that row.
                y_pos = top + (int)DrawHelper.GetPositionFromMax( height, min, max, max );

                if( y_pos >= top && y_pos <= bottom )
                {
                    // ‹L†•\Ž¦
                    if( max != 0 )
                    {
                        if( align == Alignment.LEFT )
                        {
                            DrawIF.DrawLine( dc, new Point( majorRect.Right, y_pos ), new Point( majorRect.Right - majorGridLength, y_pos ), color );
                        }
                        else
                        {
                            DrawIF.DrawLine( dc, new Point( left, y_pos ), new Point( left - majorGridLength, y_pos ), color );
                        }
                    }

                    // ‚Â‚®‚Ì•\Ž¦
                    string v = String.Format( format, max );
                    DrawHelper.ChangeDecimalPoint( ref v );

                    Rectangle br = new Rectangle( left, y_pos, rect.Width, XS( fontSize + 2 ) );
                    DrawIF.DrawText( dc, br, fontSize, v, color, align );
                }
                #endregion
            }
            // ‚±‚±‚Ü‚Ådc5c5æ
            #endregion
        }

        /// <summary>
        /// Ž²—¼•`‰æB
        /// </summary>
        private void DrawLabel( object dc, Rectangle rect, PColor color )
        {
            // The label is fitted vertically and centered in the narrow column at the left edge.
            string label = GetDisplayLabel();

            DrawIF.DrawMinSuitableVText( dc, rect, FontSize, label, color, Alignment.CENTER, FontStyle.NORMAL );
        }
    }
}

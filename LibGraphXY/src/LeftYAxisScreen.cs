/*
 * Lays out the y axes of a left-side screen and marks the active one. ArrangeYAxis walks positions
 * from the highest down to 0 and places each axis right of the one before, so position 0 lands
 * nearest the plot; DrawActiveYAxisMark draws a cyan triangle under the active visible axis.
 */
using System.Drawing;

using MelviRix.Graph.Trend;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;


namespace MelviRix.Graph.XY
{
    public class LeftYAxisScreen : YAxisScreen
    {
        public LeftYAxisScreen(GraphObj parent = null) : base(parent)
        {
        }

        protected override void ArrangeYAxis()
        {
            // Positions and formats are prepared before the loop, which reads per-position column
            // counts.
            SetupYAxisPos();

            int graphCharWidth = FontSize / 2;
            int width = 0;
            int x = 0;
            SetupYAxisFormat();
            for (int i = GetYAxisMaxPos(); i >= 0; i--)
            {
                YAxis axis = GetYAxisFromPos(i);
                int columnNum = GetYAxisMaxColumnNum(i);
                SetYAxisColumnNum(i, columnNum);
                x += MARGIN_YAxis + MARGIN_Graph;
                // Width grows with the number of digit columns; e.g. FontSize 12 gives
                // graphCharWidth 6, and 5 columns give XS(6 * 7 + 6) = XS(48) plus SIZE_Axis.
                width = XS(graphCharWidth * (columnNum + 2) + graphCharWidth) + SIZE_Axis;
                SetYAxisX(i, x);
                SetYAxisWidth(i, width);
                // x moves past this axis and a margin, so the next (lower) position starts further
                // right.
                x += width + MARGIN_YAxis;
            }
        }

        protected override void DrawActiveYAxisMark(object dc)
        {
            YAxis axis = GetActiveAxis();
            Rectangle rect;
            if (axis != null && axis.Visible)
            {
                axis.GetLocation(out rect);

                // Like ^
                int w = 6;
                Point[] p = new Point[3];
                // The apex is centred on the tick strip at the axis bottom; e.g. majorGridLength 5
                // puts it at Right - 5 + 2.
                p[0].X = rect.Right - majorGridLength + (majorGridLength - 1) / 2;
                p[0].Y = rect.Bottom;

                p[1].X = p[0].X - w / 2;
                // The base lies w = 6 pixels below the apex, spanning 3 pixels each way, so the
                // mark points up at the axis.
                p[1].Y = p[0].Y + w;
                p[2].X = p[0].X + w / 2;
                p[2].Y = p[0].Y + w;

                DrawIF.FillPolygon(dc, PColor.Cyan, p);
                DrawIF.DrawPolygon(dc, PColor.Black, p);
            }
        }
    }
}

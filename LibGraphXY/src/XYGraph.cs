/*
 * Holds a plot screen above a value x axis, lays both out, paints the background and a shaded
 * frame, and forwards data updates and settings to them. UpdateData asks the screen and the axis
 * to convert new samples and redraws the screen once if either added any. Children are looked up
 * by type on each call, and Setup and UpdateData expect them to exist.
 */
using System.Drawing;

using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.XY
{
    public class XYGraph : GraphGroup
    {
        protected IDataProvider dataProvider;
        protected int dataPerLine = 1;
        protected long nextDataNo;

        public ValueXAxis XAxis
        {
            get
            {
                return GetChild(typeof(ValueXAxis)) as ValueXAxis;
            }
        }

        public HorizontalAlignType HorizontalAlign
        {
            get; set;
        }

        public XYGraph(GraphObj parent) : base(parent, 0, 0, 0, 0, 1)
        {

        }

        public override void DrawPrivate(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);

            // The whole area is filled first, then a frame is drawn one pixel outside the screen,
            // shaded from the background colour.
            DrawIF.FillRectangle(dc, BackColor, rect);

            XYScreen screen = GetChild(typeof(XYScreen)) as XYScreen;

            if (screen != null)
            {
                screen.GetLocation(out rect);

                rect.Inflate(1, 1);

                PColor cc1, cc2;
                GetShadeColor(GetBackground(), out cc1, out cc2);
                DrawIF.DrawShadowedRect(dc,
                    rect, borderWidth, cc2, cc1);
            }
        }

        public override void ArrangePrivate()
        {
            int margin = XS(5);

            base.ArrangePrivate();

            int height = this.Height;

            XYScreen screen = GetChild(typeof(XYScreen)) as XYScreen;
            XAxis xAxis = GetChild(typeof(XAxis)) as XAxis;

            if (screen != null && xAxis != null)
            {
                // Axis size
                int axisWidth = margin + XS(FontSize * 2 + 10);

                Rectangle screenRect = Rectangle.Empty;

                screenRect.X = XS(3);
                // The screen is inset XS(3) on each side and the axis gets the same width, so
                // ticks line up with the plot.
                screenRect.Width = this.Width - XS(6);

                screenRect.Y = 0;
                screenRect.Height = height - axisWidth;

                xAxis.X = screenRect.Left;
                xAxis.Y = height - axisWidth;
                xAxis.SetSize(screenRect.Width, axisWidth);

                screen.X = screenRect.Left;
                // The screen starts one pixel down and is one pixel shorter, so it ends where the
                // axis band begins.
                screen.Y = screenRect.Top + 1;
                screen.SetSize(screenRect.Width, screenRect.Height - 1);
            }
        }

        public void Setup(IDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
            // The provider restarts at sample 0 and is passed to the screen.
            nextDataNo = 0;
            (GetChild(typeof(XYScreen)) as XYScreen).Setup(dataProvider);
        }

        public virtual void SetDataPerLine(int dataPerLine, bool scroll = true)
        {
            this.dataPerLine = dataPerLine;
            if (XAxis != null)
            {                
                GetChild(typeof(XYScreen));
                XAxis.SetDataPerLine(dataPerLine);
                // Arrange is rerun because the data-per-line setting can change the layout; Reset
                // does not do this.
                Arrange();
            }
        }

        public int GetDataPerLine()
        {
            return dataPerLine;
        }

        public virtual void UpdateData()
        {
            XYScreen screen = GetChild(typeof(XYScreen)) as XYScreen;
            ValueXAxis xAxis = GetChild(typeof(ValueXAxis)) as ValueXAxis;

            // Both calls run before the test, so each cache advances even when the first already
            // reports new data.
            bool axisUpdated = screen.UpdateDrawPoints();
            bool infoUpdated = xAxis.UpdateDrawPoints();

            if (axisUpdated || infoUpdated)
            {
                // One redraw covers updates from either source.
                screen.Display();
            }

            return;
        }

        public void SetActiveNo(int waveNo)
        {
            XYScreen screen = GetChild(typeof(XYScreen)) as XYScreen;
            if (screen != null)
            {
                screen.SetActiveNo(waveNo);
            }
        }

        public virtual void Reset()
        {
            dataPerLine = 1;
            if (XAxis != null)
            {                
                // Back to one item per line without rearranging, unlike SetDataPerLine.
                XAxis.SetDataPerLine(1);
            }
            return;
        }

        public void ShowIndicator(bool show)
        {
            XYScreen screen = GetChild(typeof(XYScreen)) as XYScreen;
            if (screen != null)
                screen.ShowIndicator(show);
        }
    }
}

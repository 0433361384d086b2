/*
 * Draws lists of float values as grouped bar charts. BarMonitor implements the monitor interface
 * around one BarGraph node. The list-taking Setup and UpdateData store titles, setting and values,
 * then redraw. The provider Setup, Start, Stop, UpdateCursor and SetScrollbarSize do nothing.
 * BarGraph draws its background every time, and draws bars only when the display setting, group
 * number and values are all valid. Printing builds its own pane and a BarGraph copied from the
 * live one, so the screen node is not changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Data.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Windows.Controls
{
    /// <summary>
    /// Bar monitor of value lists (WBarControl): it draws each list as a row of bars over the X axis (value k at
    /// X = k + 1, as WBarControl builds its setting). It shows no provider's data, as WBarControl's own provider
    /// Setup is empty: the cursor call does nothing and DrawAlarmAndData only redraws.
    /// </summary>
    public class BarMonitor : GraphControl, IMonitor
    {
        /// <summary>
        /// The only scene node of the pane; created in the constructor and removed by Destroy.
        /// </summary>
        BarGraph graph;
        /// <summary>
        /// Kept only for SetUpdateMode and GetUpdateMode; the drawing does not read it.
        /// </summary>
        UpdateMode mode = UpdateMode.Realtime;

        public BarMonitor()
            : base()
        {
            // Sized to the pane at creation; ArrangePrivate later resizes it to its parent.
            graph = new BarGraph(pane);
        }

        /// <summary>
        /// The provider is ignored; bars come only from the list-taking Setup and UpdateData.
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
        }

        public void Setup(string xTitle, List<string> valueTitleList, List<List<float>> valueList, DisplaySetting displaySetting, int groupNo)
        {
            graph.Setup(xTitle, valueTitleList, displaySetting, groupNo);
            // The list is kept by reference, so later changes to valueList appear on the next
            // Display.
            graph.Values = valueList;
            graph.Display();
        }

        /// <summary>
        /// Drawing follows UpdateData, as in TrendMonitor; there is no timer of its own.
        /// </summary>
        public void Start()
        {
        }

        public void Stop()
        {
        }

        /// <summary>
        /// With flush false nothing is redrawn.
        /// </summary>
        public void UpdateData(bool flush = true)
        {
            if (flush)
                graph.Display();
        }

        public void UpdateData(List<List<float>> valueList)
        {
            graph.Values = valueList;
            graph.Display();
        }

        public void ClearData()
        {
            // With Values null, DrawPrivate draws only the background.
            graph.Values = null;
            graph.Display();
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
            // Keeps the current titles and replaces only setting and group.
            graph.Setup(graph.XTitle, graph.ValueTitles, setting, groupNo);
            if (flush)
                graph.Display();
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            this.mode = mode;
        }

        public UpdateMode GetUpdateMode()
        {
            return mode;
        }

        public void DrawAlarmAndData(long startNo, long endNo)
        {
            graph.Display();
        }

        public void SetXAxisWaveIndex(int waveIndex)
        {
            graph.XAxisWaveIndex = waveIndex;
        }

        /// <summary>
        /// With limit set, bars whose X lies outside the X wave's scale are not drawn.
        /// </summary>
        public void SetLimitMode(bool limit)
        {
            graph.LimitMode = limit;
        }

        /// <summary>
        /// Uses the back, fore and grid colours; a bar monitor has no cursor, splitter, scrollbar, mark or prediction.
        /// </summary>
        public void SetColor(Color back, Color fore, Color grid, Color cursor, Color splitter, Color scroll, Color mark, Color predict)
        {
            // PColor is built from RGB only, so the given colours' alpha is not used.
            graph.SetColor(new PColor(back.R, back.G, back.B), new PColor(fore.R, fore.G, fore.B), new PColor(grid.R, grid.G, grid.B));
        }

        public void SetFontSize(int fontSize)
        {
            graph.FontSize = fontSize;
        }

        /// <summary>
        /// A bar monitor has no scrollbar.
        /// </summary>
        public void SetScrollbarSize(int size = 16)
        {
        }

        public void Reset()
        {
            // A null setting makes DrawPrivate stop after filling the background.
            graph.Setup(null, null, null, 0);
            graph.Values = null;
            graph.Display();
        }

        public void Destroy()
        {
            pane.RemoveGraph(graph);
        }

        public Bitmap PrintToImage(int bmWidth = 0, int bmHeight = 0)
        {
            if (bmWidth <= 0 || bmHeight <= 0)
            {
                // Either size zero or negative gives a 1200 x 720 image.
                bmWidth = 1200;
                bmHeight = 720;
            }
            Bitmap bm = new Bitmap(bmWidth, bmHeight);
            using (Graphics gr = Graphics.FromImage(bm))
            {
                long endNo;
                // Scale 1 and a -1 data range. The range only comes back through pageEndDataNo,
                // which is discarded here.
                Print(gr, 1, 1, 0, 0, bmWidth, bmHeight, -1, -1, 0, out endNo);
            }
            return bm;
        }

        /// <summary>
        /// Draws the bars into gr.
        /// </summary>
        public void Print(Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo, double gridTime, out long pageEndDataNo, bool printOut = true)
        {
            // Bars have no data-number range, so the page ends at the endNo the caller passed.
            pageEndDataNo = endNo;
            // With printOut false the caller wants only pageEndDataNo.
            if (!printOut)
                return;
            // Position and size are scaled: x 10 and width 500 at xScale 2 give left 20 and width
            // 1000.
            GraphPane printPane = new GraphPane((int)(x * xScale), (int)(y * yScale), (int)(width * xScale), (int)(height * yScale),
                0, MelviRix.Platform.FillMode.Fill, PColor.Black, PColor.LightGray, null, true);
            BarGraph print = new BarGraph(printPane);
            // CopyFrom assigns the value list and titles, so the print node shares them with the
            // screen node.
            print.CopyFrom(graph);
            Print(printPane, gr);
        }
    }

    /// <summary>
    /// Scene-graph node of BarMonitor: draws the bars into its rectangle (the whole pane).
    /// </summary>
    public class BarGraph : GraphGroup
    {
        /// <summary>
        /// Gap in pixels around the plot and the text rows.
        /// </summary>
        const int margin = 4;

        public string XTitle { get; private set; }
        public List<string> ValueTitles { get; private set; }
        public List<List<float>> Values;
        /// <summary>
        /// Index of the wave whose scale bounds X in limit mode; an out-of-range index is treated
        /// as 0.
        /// </summary>
        public int XAxisWaveIndex;
        public bool LimitMode;

        DisplaySetting setting;
        int groupNo;
        PColor gridColor = PColor.Gray;

        public BarGraph(GraphPane pane)
            : base(pane, 0, 0, pane.Width, pane.Height)
        {
            BackColor = PColor.Black;
            ForeColor = PColor.White;
        }

        public void Setup(string xTitle, List<string> valueTitles, DisplaySetting setting, int groupNo)
        {
            XTitle = xTitle;
            ValueTitles = valueTitles;
            this.setting = setting;
            this.groupNo = groupNo;
        }

        public void SetColor(PColor back, PColor fore, PColor grid)
        {
            BackColor = back;
            ForeColor = fore;
            gridColor = grid;
        }

        public void CopyFrom(BarGraph other)
        {
            Setup(other.XTitle, other.ValueTitles, other.setting, other.groupNo);
            Values = other.Values;
            FontSize = other.FontSize;
            XAxisWaveIndex = other.XAxisWaveIndex;
            LimitMode = other.LimitMode;
            SetColor(other.BackColor, other.ForeColor, other.gridColor);
        }

        public override void DrawPrivate(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            DrawIF.FillRectangle(dc, BackColor, rect);
            // A null setting or invalid group leaves only the background.
            if (setting == null || groupNo < 0 || groupNo >= setting.groups.Length)
                return;
            if (Values != null)
                DrawValues(dc, rect);
        }

        static PColor ToPColor(ColorValue c)
        {
            return new PColor(c.A, c.R, c.G, c.B);
        }

        /// <summary>
        /// The graph fills the pane.
        /// </summary>
        public override void ArrangePrivate()
        {
            Rect = new Rectangle(0, 0, parent.Width, parent.Height);
        }

        /// <summary>
        /// Y of a value on a scale within the plot rectangle (clamped to it).
        /// </summary>
        static int ValueY(Rectangle plot, double value, double min, double max)
        {
            // Ratio of value within min..max, 0 for a flat scale, clamped to 0..1. For example,
            // min 0, max 100 and value 25 on a plot 200 high with bottom 300 gives 300 - 50 = 250.
            double ratio = max == min ? 0 : (value - min) / (max - min);
            ratio = System.Math.Max(0, System.Math.Min(1, ratio));
            return plot.Bottom - (int)System.Math.Round(ratio * plot.Height);
        }

        void DrawBar(object dc, Rectangle plot, int left, int width, double value, double min, double max, PColor color)
        {
            // The bar base is 0 clamped into the scale. For scale 10..50 the base is 10, the plot
            // bottom; for -50..50 it is mid-plot, so negative values hang down.
            int baseY = ValueY(plot, System.Math.Max(min, System.Math.Min(max, 0)), min, max);
            int y = ValueY(plot, value, min, max);
            // Width and height are at least 1, so a value equal to the base still shows as a line.
            DrawIF.FillRectangle(dc, color, new Rectangle(left, System.Math.Min(y, baseY), System.Math.Max(1, width), System.Math.Max(1, System.Math.Abs(baseY - y))));
        }

        void DrawValues(object dc, Rectangle rect)
        {
            WaveSetting[] waves = setting.groups[groupNo].waves;
            int xIndex = XAxisWaveIndex >= 0 && XAxisWaveIndex < waves.Length ? XAxisWaveIndex : 0;
            // Y waves start after wave 0 when X is wave 0, otherwise at wave 0.
            int yIndex = xIndex == 0 ? 1 : 0;
            int textHeight = FontSize + margin;
            // Leaves a text row plus margin above for titles and below for the X title; both sides
            // are kept at least 1.
            Rectangle plot = new Rectangle(rect.Left + margin, rect.Top + textHeight + margin,
                System.Math.Max(1, rect.Width - 2 * margin), System.Math.Max(1, rect.Height - 2 * textHeight - 2 * margin));
            DrawIF.DrawRectangle(dc, gridColor, plot, 1);
            if (!string.IsNullOrEmpty(XTitle))
                DrawIF.DrawText(dc, new Rectangle(plot.Left, plot.Bottom + margin, plot.Width, FontSize), FontSize, XTitle, ForeColor, Alignment.Center);
            int series = Values.Count;
            for (int j = 0; j < series; j++)
            {
                List<float> list = Values[j];
                double xMin = LimitMode ? waves[xIndex].scaleMin : 0;
                // Without limit mode X spans 0..count+1. For 3 values the slots centre on X 1, 2
                // and 3, with a slot of space at each end.
                double xMax = LimitMode ? waves[xIndex].scaleMax : list.Count + 1;
                // An empty or inverted X scale skips the series; without limit mode the span is at
                // least 1.
                if (xMax <= xMin)
                    continue;
                // Series j takes its scale and colour from wave yIndex + j, capped at the last
                // wave. With X at wave 0, series 0 uses wave 1.
                WaveSetting yWave = waves[System.Math.Min(waves.Length - 1, yIndex + j)];
                double slot = plot.Width / (xMax - xMin);
                // 80% of a slot is shared among the series: a slot of 100 with 2 series gives bars
                // 40 wide.
                int barWidth = System.Math.Max(1, (int)(slot * 0.8 / series));
                for (int k = 0; k < list.Count; k++)
                {
                    double x = k + 1;
                    // Only limit mode can drop bars here.
                    if (x < xMin || x > xMax)
                        continue;
                    // A group starts 0.4 slot left of the value's X, and series j is shifted j bar
                    // widths. In the example above the two bars span X-40..X+40 pixels.
                    int left = plot.Left + (int)((x - xMin) * slot - slot * 0.4) + barWidth * j;
                    DrawBar(dc, plot, left, barWidth, list[k], yWave.scaleMin, yWave.scaleMax, ToPColor(yWave.color));
                }
                // The top text row is split into one equal column per series, and each title is
                // drawn in its series colour. A series without a title still gets its bars.
                if (ValueTitles != null && j < ValueTitles.Count)
                    DrawIF.DrawText(dc, new Rectangle(plot.Left + plot.Width * j / series, rect.Top + margin, plot.Width / series, FontSize), FontSize, ValueTitles[j], ToPColor(yWave.color), Alignment.LEFT);
            }
        }
    }
}

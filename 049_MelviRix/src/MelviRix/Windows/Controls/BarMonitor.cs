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
    /// Bar meter monitor. Set up on a provider, it shows one bar per used wave of the display group: the channel's
    /// value (the latest one, or the one at cursor A in playback) on the wave's scale, with the channel's alarm limits
    /// marked; a channel in alarm is drawn in the alarm colour. Set up with value lists instead, it draws each list as
    /// a row of bars over the X axis (value k at X = k + 1, as WBarControl builds its setting).
    /// </summary>
    public class BarMonitor : GraphControl, IMonitor
    {
        BarGraph graph;
        int fontSize = 12;

        public BarMonitor()
            : base()
        {
            graph = new BarGraph(pane);
        }

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            graph.Setup(dataProvider, null, null, displaySetting, groupNo);
            graph.Display();
        }

        public void Setup(string xTitle, List<string> valueTitleList, List<List<float>> valueList, DisplaySetting displaySetting, int groupNo)
        {
            graph.Setup(null, xTitle, valueTitleList, displaySetting, groupNo);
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

        public void UpdateData(bool flush = true)
        {
            if (graph.Mode == UpdateMode.Realtime)
                graph.DataNo = -1;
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
            graph.Values = null;
            graph.Display();
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
            graph.Setup(graph.Provider, graph.XTitle, graph.ValueTitles, setting, groupNo);
            if (flush)
                graph.Display();
        }

        /// <summary>
        /// In playback the bars show the values at cursor A.
        /// </summary>
        public void UpdateCursor(long cursorA, long cursorB)
        {
            if (graph.Mode == UpdateMode.Playback && cursorA >= 0)
            {
                graph.DataNo = cursorA;
                graph.Display();
            }
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            graph.Mode = mode;
        }

        public UpdateMode GetUpdateMode()
        {
            return graph.Mode;
        }

        /// <summary>
        /// Shows the range's last values, in alarm where any sample of the range was.
        /// </summary>
        public void DrawAlarmAndData(long startNo, long endNo)
        {
            graph.RangeStartNo = startNo;
            graph.DataNo = endNo;
            graph.Display();
            graph.RangeStartNo = -1;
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
            graph.SetColor(new PColor(back.R, back.G, back.B), new PColor(fore.R, fore.G, fore.B), new PColor(grid.R, grid.G, grid.B));
        }

        public void SetFontSize(int fontSize)
        {
            this.fontSize = fontSize;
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
            graph.Setup(null, null, null, null, 0);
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
                bmWidth = 1200;
                bmHeight = 720;
            }
            Bitmap bm = new Bitmap(bmWidth, bmHeight);
            using (Graphics gr = Graphics.FromImage(bm))
            {
                long endNo;
                Print(gr, 1, 1, 0, 0, bmWidth, bmHeight, graph.DataNo, graph.DataNo, 0, out endNo);
            }
            return bm;
        }

        /// <summary>
        /// Draws the bars with the values at endNo (-1: the latest) into gr.
        /// </summary>
        public void Print(Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo, double gridTime, out long pageEndDataNo, bool printOut = true)
        {
            pageEndDataNo = endNo;
            if (!printOut)
                return;
            GraphPane printPane = new GraphPane((int)(x * xScale), (int)(y * yScale), (int)(width * xScale), (int)(height * yScale),
                0, MelviRix.Platform.FillMode.Fill, PColor.Black, PColor.LightGray, null, true);
            BarGraph print = new BarGraph(printPane);
            print.CopyFrom(graph);
            print.FontSize = fontSize;
            print.DataNo = endNo;
            print.RangeStartNo = startNo < endNo ? startNo : -1;
            Print(printPane, gr);
        }
    }

    /// <summary>
    /// Scene-graph node of BarMonitor: draws the bars into its rectangle (the whole pane).
    /// </summary>
    public class BarGraph : GraphGroup
    {
        const int margin = 4;
        static readonly PColor alarmColor = PColor.Red;

        public IDataProvider Provider { get; private set; }
        public string XTitle { get; private set; }
        public List<string> ValueTitles { get; private set; }
        public List<List<float>> Values;
        public UpdateMode Mode = UpdateMode.Realtime;
        /// <summary>Data number shown; -1 shows the latest.</summary>
        public long DataNo = -1;
        /// <summary>First data number of the range whose alarms are shown; -1 shows the alarm of DataNo only.</summary>
        public long RangeStartNo = -1;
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

        public void Setup(IDataProvider provider, string xTitle, List<string> valueTitles, DisplaySetting setting, int groupNo)
        {
            Provider = provider;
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
            Setup(other.Provider, other.XTitle, other.ValueTitles, other.setting, other.groupNo);
            Values = other.Values;
            Mode = other.Mode;
            XAxisWaveIndex = other.XAxisWaveIndex;
            LimitMode = other.LimitMode;
            SetColor(other.BackColor, other.ForeColor, other.gridColor);
        }

        public override void DrawPrivate(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            DrawIF.FillRectangle(dc, BackColor, rect);
            if (setting == null || groupNo < 0 || groupNo >= setting.groups.Length)
                return;
            if (Provider != null)
                DrawChannels(dc, rect);
            else if (Values != null)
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
            double ratio = max == min ? 0 : (value - min) / (max - min);
            ratio = System.Math.Max(0, System.Math.Min(1, ratio));
            return plot.Bottom - (int)System.Math.Round(ratio * plot.Height);
        }

        void DrawBar(object dc, Rectangle plot, int left, int width, double value, double min, double max, PColor color)
        {
            int baseY = ValueY(plot, System.Math.Max(min, System.Math.Min(max, 0)), min, max);
            int y = ValueY(plot, value, min, max);
            DrawIF.FillRectangle(dc, color, new Rectangle(left, System.Math.Min(y, baseY), System.Math.Max(1, width), System.Math.Max(1, System.Math.Abs(baseY - y))));
        }

        void DrawChannels(object dc, Rectangle rect)
        {
            List<WaveSetting> waves = new List<WaveSetting>();
            foreach (WaveSetting w in setting.groups[groupNo].waves)
                if (w.use && w.IsValid())
                    waves.Add(w);
            if (waves.Count == 0)
                return;
            int slot = rect.Width / waves.Count;
            int textHeight = FontSize + margin;
            for (int i = 0; i < waves.Count; i++)
            {
                WaveSetting wave = waves[i];
                Rectangle area = new Rectangle(rect.Left + slot * i, rect.Top, slot, rect.Height);
                Rectangle plot = new Rectangle(area.Left + slot / 4, area.Top + textHeight + margin, slot / 2, System.Math.Max(1, area.Height - 2 * textHeight - 2 * margin));
                DrawIF.DrawRectangle(dc, gridColor, plot, 1);
                IChannel channel = DataHelper.GetProviderChannel(Provider, wave.logicalChNo, wave.tagID);
                if (channel == null)
                    continue;
                DrawIF.DrawText(dc, new Rectangle(area.Left, area.Top + margin, area.Width, FontSize), FontSize,
                    TagInfoUtility.GetTagDisplayTitle(channel.GetTagInfo(), setting.labelMode), ForeColor, Alignment.Center);

                long no = DataNo >= 0 ? DataNo : channel.GetNextNo() - 1;
                if (no >= channel.GetOriginNo() && no < channel.GetNextNo())
                {
                    double data;
                    DataStatus status;
                    byte alarm;
                    channel.GetData(no, out data, out status, out alarm);
                    if (RangeStartNo >= 0)
                    {
                        double min, max;
                        DataStatus st;
                        channel.GetMinMax(System.Math.Max(RangeStartNo, channel.GetOriginNo()), no, out min, out max, out st, out alarm);
                    }
                    PColor color = alarm != 0 && setting.showAlarm ? alarmColor : ToPColor(wave.color);
                    if (status == DataStatus.Normal)
                        DrawBar(dc, plot, plot.Left + 1, plot.Width - 2, data, wave.scaleMin, wave.scaleMax, color);
                    DrawIF.DrawText(dc, new Rectangle(area.Left, plot.Bottom + margin, area.Width, FontSize), FontSize,
                        DataHelper.FormatData(data, status, channel.GetDeciPos(), channel.GetUnit()), color, Alignment.Center);
                }

                // Alarm limits: a mark across the bar at each level's value.
                for (int level = 0; level < AlarmHelper.NUM_Alarm; level++)
                {
                    AlarmSetting limit;
                    channel.GetAlarmSetting(level, out limit);
                    AlarmType type = (AlarmType)limit.type;
                    if (type != AlarmType.High && type != AlarmType.Low && type != AlarmType.DelayHigh && type != AlarmType.DelayLow)
                        continue;
                    int y = ValueY(plot, limit.value, wave.scaleMin, wave.scaleMax);
                    DrawIF.DrawLine(dc, new Point(plot.Left - margin, y), new Point(plot.Right + margin, y), alarmColor);
                }
            }
        }

        void DrawValues(object dc, Rectangle rect)
        {
            WaveSetting[] waves = setting.groups[groupNo].waves;
            int xIndex = XAxisWaveIndex >= 0 && XAxisWaveIndex < waves.Length ? XAxisWaveIndex : 0;
            int yIndex = xIndex == 0 ? 1 : 0;
            int textHeight = FontSize + margin;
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
                double xMax = LimitMode ? waves[xIndex].scaleMax : list.Count + 1;
                if (xMax <= xMin)
                    continue;
                WaveSetting yWave = waves[System.Math.Min(waves.Length - 1, yIndex + j)];
                double slot = plot.Width / (xMax - xMin);
                int barWidth = System.Math.Max(1, (int)(slot * 0.8 / series));
                for (int k = 0; k < list.Count; k++)
                {
                    double x = k + 1;
                    if (x < xMin || x > xMax)
                        continue;
                    int left = plot.Left + (int)((x - xMin) * slot - slot * 0.4) + barWidth * j;
                    DrawBar(dc, plot, left, barWidth, list[k], yWave.scaleMin, yWave.scaleMax, ToPColor(yWave.color));
                }
                if (ValueTitles != null && j < ValueTitles.Count)
                    DrawIF.DrawText(dc, new Rectangle(plot.Left + plot.Width * j / series, rect.Top + margin, plot.Width / series, FontSize), FontSize, ValueTitles[j], ToPColor(yWave.color), Alignment.LEFT);
            }
        }
    }
}

/*
 * Builds and drives the trend display for one group: a Y axis column, a splitter and a trend
 * graph, with its screen, X axis, scrollbars, cursor, indicators and mark managers as children.
 * Create must run first, because every other method works on the objects it builds. Setup then
 * hands the data provider to the graph, the screen and the mark managers. UpdateSetting applies
 * one group of a DisplaySetting, and UpdateData pulls new samples. Cursor, zoom, axis and line
 * changes are written back into that shared group setting. Events from the children are relayed to
 * the public handler fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using MelviRix.Platform;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Trend of one display group: the Y axis column (YAxisGraph), a splitter and the trend graph
    /// (TrendGraph with its TrendScreen, TrendAxis, marks, cursor and indicators). A monitor
    /// creates it on its pane, sets it up with a data provider and a display setting and updates it
    /// with new data.
    /// </summary>
    public class WaveForm : GraphGroup
    {
        /// <summary>
        /// Minimum width of the Y axis column before XS scaling. ArrangePrivate enforces it, and
        /// the splitter gets it on the column's side and 500 on the graph's side.
        /// </summary>
        protected const int minYAxisGraphWidth = 150;

        protected IDataProvider dataProvider;
        /// <summary>
        /// The same object as displaySetting.groups[groupNo], so every write here changes the
        /// caller's DisplaySetting. It is null until UpdateSetting runs, which is why each writer
        /// checks it first.
        /// </summary>
        protected GroupSetting setting;
        protected int groupNo;
        protected LabelMode labelMode = LabelMode.TagIndex;
        protected ZoneType zoneType = ZoneType.Free;
        protected HorizontalAlignType yAxisAlign = HorizontalAlignType.Right;
        protected UpdateMode updateMode = UpdateMode.Realtime;
        /// <summary>
        /// Limits on data per line that only ZoomIn, ZoomOut and ZoomXAxisTo check. A positive
        /// value is samples per pixel and a negative value -n is n pixels per sample, so -16 allows
        /// at most 16 pixels per sample.
        /// </summary>
        protected int maxScale = 1000000;
        protected int minScale = -16;

        protected TrendAxis xAxis;
        protected YAxisGraph yAxisGraph;
        protected YAxisScreen yAxisScreen;
        protected TrendGraph trendGraph;
        protected TrendScreen trendScreen;
        protected TrendCursor trendCursor;
        protected HSplitter splitter;

        /// <summary>
        /// Only SetHistoryMode sets this. Setup reads it to decide whether the indicators are
        /// shown.
        /// </summary>
        public bool IsHistoryWave { get; private set; }
        public bool IsGroupNameVisible { get; set; }

        /// <summary>
        /// Public delegate fields that the owner assigns. They are always invoked with ?., so
        /// leaving any of them null is allowed.
        /// </summary>
        public EventHandler YAxisChanged;
        public EventHandler ZoneTypeChanged;
        public EventHandler DisplaySettingChanging;
        public EventHandler MarkActivated;
        public EventHandler MarkValueChanged;
        public EventHandler dataOutOfView;
        public CursorChangedHandler CursorChanged;
        public RangeChangedHandler RangeChanged;
        public RangeChangedHandler ViewRangeChanged;
        public UpdateModeChangedHander updateModeChanged;
        /// <summary>
        /// The mark image lambdas set up in Create read these fields only when they are called, so
        /// they may be assigned after Create.
        /// </summary>
        public Func<string, Image> ReqImageFunc;
        public Action<string> DeleteImageFunc;

        public HorizontalAlignType YAxisAlign
        {
            get { return yAxisAlign; }
            // Before Create, ChangeYAxisAlign returns at once, so the setter only stores the
            // value, and Create's own argument then overrides it.
            set
            {
                yAxisAlign = value;
                ChangeYAxisAlign();
            }
        }

        /// <summary>
        /// Starts with an empty rectangle. ArrangePrivate later takes its size from the parent.
        /// </summary>
        public WaveForm(GraphObj parent = null)
            : base(parent, 0, 0, 0, 0)
        {
            fillMode = FillMode.NONE;
        }

        #region Creation
        /// <summary>Builds the graph objects; the Y axis column goes on the yAxisAlign side.</summary>
        public virtual void Create(HorizontalAlignType yAxisAlign = HorizontalAlignType.Right)
        {
            // Children are created in on-screen order, left to right: graph, splitter, column when
            // the axes are on the right, and column, splitter, graph when they are on the left.
            // The splitter's two margin arguments swap to match.
            this.yAxisAlign = yAxisAlign;
            if (yAxisAlign == HorizontalAlignType.Right)
            {
                trendGraph = new TrendGraph(this);
                splitter = new HSplitter(this, 0, 0, 0, 0, 1, 500, minYAxisGraphWidth);
                yAxisGraph = new YAxisGraph(this);
                trendGraph.HorizontalAlign = HorizontalAlignType.Left;
            }
            else
            {
                yAxisGraph = new YAxisGraph(this);
                splitter = new HSplitter(this, 0, 0, 0, 0, 1, minYAxisGraphWidth, 500);
                trendGraph = new TrendGraph(this);
                trendGraph.HorizontalAlign = HorizontalAlignType.Right;
            }

            trendScreen = new TrendScreen(trendGraph);
            trendScreen.HorizontalAlign = trendGraph.HorizontalAlign;
            // The X axis must exist before the loop below, because each tag item pairs it with a Y
            // axis.
            xAxis = CreateXAxis();
            // The horizontal scrollbar of the trend graph. Its ValueChanged is wired below to
            // raise ViewRangeChanged.
            HScrollbar hs = new HScrollbar(trendGraph, 0, 0, 0, 0, 10);
            hs.Create(1);
            new IndicatorGroup(trendGraph);
            new TripManager(trendGraph).Visible = false;
            MarkManager markManager = new MarkManager(trendGraph);
            MarkImageManager markImageManager = new MarkImageManager(trendGraph);
            markImageManager.ReqMarkImage = file => ReqImageFunc?.Invoke(file);
            markImageManager.DeleteMarkImage = file => DeleteImageFunc?.Invoke(file);

            yAxisScreen = new YAxisScreen(yAxisGraph);
            HScrollbar yAxisHScroll = new HScrollbar(yAxisGraph, 0, 0, 0, 0, 10);
            yAxisHScroll.Create(1);

            // One hidden axis and one hidden wave per wave slot: wave i and axis i share the index.
            for (int i = 0; i < DataHelper.NUM_WavePerGroup; i++)
            {
                // The axis class is chosen once here by the alignment side. Every axis starts
                // hidden until UpdateWaves makes it visible.
                YAxis yAxis = (yAxisAlign == HorizontalAlignType.Right)
                    ? new RightYAxis(yAxisScreen, 0, 0, 0, 0) : new LeftYAxis(yAxisScreen, 0, 0, 0, 0);
                yAxis.Visible = false;
                yAxis.Activated += OnYAxisActivated;
                yAxis.AxisMoved += OnAxisMoved;
                yAxis.AxisReseted += OnAxisReset;
                // Wave i is created with axis i. UpdateWaves later rebinds a wave when its setting
                // names another axis.
                trendScreen.AddTagItem(xAxis, yAxis);
            }

            new AlarmScreen(trendScreen);
            new TrendRange(trendScreen);
            // CreateCursor is virtual and uses xAxis, so it has to run after CreateXAxis.
            trendCursor = CreateCursor();
            new MarkCursorManager(trendScreen);
            new MarkNoteManager(trendScreen);
            new MarkVerticalManager(trendScreen);
            new MarkChannelManager(trendScreen);
            new MarkLVRTManager(trendScreen);
            new MarkLVRTStatisticsManager(trendScreen);
            new TrendPredictRegion(trendScreen);

            // Reads both cursor positions back from the graph, stores them in the group setting
            // when one is loaded, and then raises CursorChanged and RangeChanged with the same
            // pair.
            trendCursor.ValueChanged += (s, e) =>
            {
                long a, b;
                trendGraph.GetCursor(out a, out b);
                if (setting != null)
                {
                    setting.cursorA = a;
                    setting.cursorB = b;
                }
                CursorChanged?.Invoke(a, b);
                RangeChanged?.Invoke(a, b);
            };
            trendGraph.dataOutOfView += (s, e) => dataOutOfView?.Invoke(s, e);
            trendGraph.scrollChanged += (s, e) => OnViewRangeChanged();
            hs.ValueChanged += (s, e) => OnViewRangeChanged();
            // The two managers on the trend graph are hooked explicitly. On the screen, children
            // are picked by a class name beginning with "Mark", which includes the cursor, note,
            // vertical, channel and LVRT mark managers created above.
            foreach (GraphObj manager in new GraphObj[] { markManager, markImageManager })
                HookMarks(manager);
            foreach (GraphObj child in trendScreen.children)
                if (child.GetType().Name.StartsWith("Mark", StringComparison.Ordinal))
                    HookMarks(child);
            trendCursor.ContextActivated = (s, e) => ContextActivated?.Invoke(s, e);
            trendScreen.ZoomIn += (s, e) => ZoomIn();
            trendScreen.ZoomOut += (s, e) => ZoomOut();
            trendScreen.AxisWheeling += (s, e) => DisplaySettingChanging?.Invoke(this, null);
            // A splitter drag re-lays out both sides and redraws. ChangeYAxisAlign attaches the
            // same handler to each splitter it creates.
            splitter.Activated += (s, e) => { trendGraph.Arrange(); yAxisGraph.Arrange(); Display(); };
            yAxisScreen.ZoneTypeChanged += OnZoneTypeChanged;
        }

        /// <summary>The X axis of the trend graph: time here, another quantity in a variant.</summary>
        protected virtual TrendAxis CreateXAxis()
        {
            return new TrendAxis(trendGraph, 0, 0, 0, 0);
        }

        /// <summary>
        /// Virtual so a variant can supply another cursor. It needs xAxis to be built already.
        /// </summary>
        protected virtual TrendCursor CreateCursor()
        {
            return new TrendCursor(trendScreen, 0, 0, 0, 0, xAxis);
        }

        private void HookMarks(GraphObj manager)
        {
            // Each handler is combined with the existing delegate rather than replacing it, so
            // handlers already set on the manager keep running ahead of the relay.
            manager.Activated = (EventHandler)manager.Activated + ((s, e) => MarkActivated?.Invoke(s, e));
            manager.ValueChanged = (EventHandler)manager.ValueChanged + ((s, e) => MarkValueChanged?.Invoke(s, e));
            manager.ContextActivated = (EventHandler)manager.ContextActivated + ((s, e) => ContextActivated?.Invoke(s, e));
        }

        public void Destroy()
        {
            // Stops the TILE timer.
            KillTimer(TimerType.TILE);
        }
        #endregion

        #region Setup and data
        /// <summary>
        /// The stored provider is what GetWaveChannel, UpdateData and AutoZoomXAxis use. Call this
        /// before UpdateSetting, or every wave resolves to no channel and is hidden.
        /// </summary>
        public void Setup(IDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
            trendGraph.Setup(dataProvider);
            trendScreen.Setup(dataProvider);
            foreach (GraphObj child in trendGraph.children)
                SetupManager(child, dataProvider);
            foreach (GraphObj child in trendScreen.children)
                SetupManager(child, dataProvider);
            // Indicators are shown for live data and hidden in history mode.
            trendGraph.ShowIndicator(!IsHistoryWave);
        }

        private static void SetupManager(GraphObj child, IDataProvider provider)
        {
            // Only the six listed manager types receive the provider. Every other child, such as
            // MarkNoteManager or TrendRange, is skipped.
            if (child is MarkManager) ((MarkManager)child).Setup(provider);
            else if (child is MarkImageManager) ((MarkImageManager)child).Setup(provider);
            else if (child is MarkCursorManager) ((MarkCursorManager)child).Setup(provider);
            else if (child is MarkVerticalManager) ((MarkVerticalManager)child).Setup(provider);
            else if (child is MarkChannelManager) ((MarkChannelManager)child).Setup(provider);
            else if (child is MarkLVRTManager) ((MarkLVRTManager)child).Setup(provider);
        }

        public void Reset()
        {
            trendGraph.Reset();
        }

        /// <summary>Applies a group of the display setting: waves, axes, zone and scale.</summary>
        public void UpdateSetting(DisplaySetting displaySetting, int groupNo, bool flush = true)
        {
            // Indexing groups with a groupNo outside the collection throws before anything is
            // changed.
            this.groupNo = groupNo;
            setting = displaySetting.groups[groupNo];
            labelMode = displaySetting.labelMode;
            trendCursor.DimensionAutoConvert = displaySetting.dimensionAutoConvert;
            trendCursor.SetLabelMode(labelMode);
            ShowAlarm(displaySetting.showAlarm);

            // Data per line is set before the waves. Flush is passed through as the scroll
            // argument.
            trendGraph.SetDataPerLine(setting.dataPerLine, flush);
            UpdateWaves();

            zoneType = (ZoneType)setting.zoneMode;
            yAxisScreen.SetYAxisZone(zoneType);
            yAxisScreen.SetLimit(setting.limitMode);
            trendScreen.SetLineWidth(setting.lineWidth);
            // A negative position means no cursor. The graph's cursors are restored only when at
            // least one is set, so -1/-1 leaves them untouched.
            if (setting.cursorA >= 0 || setting.cursorB >= 0)
                trendGraph.UpdateCursor(setting.cursorA, setting.cursorB);

            // Without flush, or while the form has no size yet, layout and drawing wait for a
            // later Arrange and Display.
            if (flush && Width > 0 && Height > 0)
            {
                Arrange();
                Display();
            }
        }

        protected void UpdateWaves()
        {
            // Walks at most NUM_WavePerGroup waves. The first wave that has a channel and is in
            // use becomes the active wave.
            int firstValidNo = -1;
            IndicatorGroup indicator = trendGraph.GetChild(typeof(IndicatorGroup)) as IndicatorGroup;
            for (int i = 0; i < setting.waves.Length && i < DataHelper.NUM_WavePerGroup; i++)
            {
                WaveSetting wave = setting.waves[i];
                TagInfo tagInfo;
                IChannel channel = GetWaveChannel(wave, out tagInfo);
                if (channel == null)
                {
                    // A wave with no channel hides its wave, its indicator and the axis at its own
                    // index.
                    yAxisScreen.SetVisible(i, false);
                    trendScreen.SetVisible(i, false);
                    if (indicator != null)
                        indicator.SetVisible(i, false);
                    continue;
                }
                if (wave.use && firstValidNo < 0)
                    firstValidNo = i;

                PColor color = new PColor(wave.color.A, wave.color.R, wave.color.G, wave.color.B);
                // Uses the axis number from the setting when it is in range, otherwise the wave's
                // own index. For example, wave 3 with yAxis.no 0 is drawn on axis 0, and with no
                // -1 on axis 3. When several waves share an axis, the last wave's color, scale and
                // label win.
                int axisNo = (wave.yAxis != null && wave.yAxis.no >= 0 && wave.yAxis.no < DataHelper.NUM_WavePerGroup) ? wave.yAxis.no : i;
                yAxisScreen.SetColor(axisNo, color);
                yAxisScreen.SetMinMax(axisNo, wave.scaleMin, wave.scaleMax);
                yAxisScreen.SetUserZone(axisNo, wave.zoneMin, wave.zoneMax);
                yAxisScreen.SetLabel(axisNo, TagInfoUtility.GetTagDisplayTitle(tagInfo, labelMode));
                if (wave.yAxis != null)
                    yAxisScreen.SetTitle(axisNo, wave.yAxis.title);
                yAxisScreen.SetUnit(axisNo, tagInfo.channelInfo.unit);
                // The axis is shown if any used, valid wave names it explicitly, or if it is this
                // wave's own axis and the wave is in use.
                yAxisScreen.SetVisible(axisNo, IsYAxisUsed(axisNo) || (axisNo == i && wave.use));

                trendScreen.SetChannel(i, channel);
                trendScreen.SetColor(i, color);
                trendScreen.SetVisible(i, wave.use);
                Wave w = trendScreen.GetWave(i);
                if (w != null)
                    w.SetYAxis(GetYAxis(axisNo));
                if (indicator != null)
                {
                    indicator.SetChannel(i, channel);
                    indicator.SetColor(i, color);
                    indicator.SetYAxis(i, GetYAxis(axisNo));
                    indicator.SetVisible(i, wave.use);
                }
            }
            // The active wave is left unchanged when no wave is both usable and in use.
            if (firstValidNo >= 0)
                SetActiveWaveNo(firstValidNo);
        }

        /// <summary>The channel a wave setting shows, with its tag; null when the provider has none.</summary>
        protected virtual IChannel GetWaveChannel(WaveSetting wave, out TagInfo tagInfo)
        {
            // Gives null for an invalid wave setting, a missing provider or a tag the provider
            // does not know. The tag's index is then used as the channel number.
            tagInfo = (wave.IsValid() && dataProvider != null) ? DataHelper.GetProviderTag(dataProvider, wave.logicalChNo, wave.tagID) : null;
            return tagInfo != null ? dataProvider.GetChannel((int)tagInfo.index) : null;
        }

        private bool IsYAxisUsed(int axisNo)
        {
            // Counts only waves that are in use, valid and name an axis explicitly. A wave that
            // falls back to its own index is not counted here.
            for (int i = 0; i < setting.waves.Length && i < DataHelper.NUM_WavePerGroup; i++)
            {
                WaveSetting wave = setting.waves[i];
                if (wave.use && wave.IsValid() && wave.yAxis != null && wave.yAxis.no == axisNo)
                    return true;
            }
            return false;
        }

        /// <summary>Takes in new data of the provider; with flush the new part is drawn.</summary>
        public void UpdateData(bool flush = true)
        {
            // Without a provider there is nothing to read.
            if (dataProvider == null)
                return;
            // The flush path is taken only when the form is sized, not printing and placed in a
            // pane with a container. The realtime flag tells the graph which update mode is
            // active. In every other case UpdateData is called instead.
            if (flush && Width > 0 && Height > 0 && !isPrint && GetPane() != null && GetPane().Container != null)
                trendGraph.UpdateDataFlush(updateMode == UpdateMode.Realtime);
            else
                trendGraph.UpdateData();
        }

        public void SetHistoryMode(bool historyWave)
        {
            IsHistoryWave = historyWave;
            trendGraph.ShowIndicator(!historyWave);
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            // Raises updateModeChanged only when the mode actually changes.
            if (updateMode == mode)
                return;
            updateMode = mode;
            updateModeChanged?.Invoke(mode);
        }

        public UpdateMode GetUpdateMode()
        {
            return updateMode;
        }

        public void DrawAlarmAndData(long startNo, long endNo)
        {
            trendGraph.DrawAlarmAndData(startNo, endNo);
        }
        #endregion

        #region Layout
        public override void Arrange()
        {
            base.Arrange();
            // The first Arrange places the screen, so its Y and Height are valid here. The column
            // then gets the plot area inset by 4 scaled pixels at top and bottom (Y 20 and height
            // 300 give 24 and 292), and the second Arrange lays it out with that.
            yAxisGraph.SetWaveLocation(trendScreen.Y + YS(4), trendScreen.Height - YS(8));
            base.Arrange();
        }

        public override void ArrangePrivate()
        {
            int splitterWidth = 3;
            // Copies the parent's size unless this form already has a size and the parent's width
            // is 0, which keeps the last size while the parent is collapsed.
            if (parent != null && !(Width > 0 && Height > 0 && parent.Width == 0))
            {
                Width = parent.Width;
                Height = parent.Height;
            }

            if (yAxisGraph.Width < XS(minYAxisGraphWidth))
                yAxisGraph.Width = XS(minYAxisGraphWidth);
            // When printing, the column shrinks to the width of the active axis alone.
            if (isPrint)
            {
                yAxisGraph.Arrange();
                yAxisGraph.Width = yAxisGraph.GetActiveAxisWidth();
            }
            yAxisGraph.ScrollToYAxis(yAxisScreen.GetActiveNo());
            yAxisGraph.Height = Height;
            // The two 1-pixel borders and the splitter come off the width. With Width 800 and a
            // 150-wide column, graphWidth = 800 - 150 - 2 - 3 = 645.
            int graphWidth = Width - yAxisGraph.Width - 2 - splitterWidth;

            if (yAxisAlign == HorizontalAlignType.Left)
            {
                yAxisGraph.X = 1;
                yAxisGraph.Y = 1;
                splitter.Rect = new Rectangle(yAxisGraph.X + yAxisGraph.Width, 1, splitterWidth, yAxisGraph.Height);
                trendGraph.Rect = new Rectangle(splitter.X + splitterWidth, 1, graphWidth, Height);
            }
            else
            {
                // With the same numbers, the column starts at 649, the splitter at 646, and the
                // graph spans 1 to 646.
                yAxisGraph.X = Width - yAxisGraph.Width - 1;
                yAxisGraph.Y = 1;
                splitter.Rect = new Rectangle(yAxisGraph.X - splitterWidth, 1, splitterWidth, yAxisGraph.Height);
                trendGraph.Rect = new Rectangle(1, 1, graphWidth, Height);
            }
        }

        private void ChangeYAxisAlign()
        {
            // Does nothing before Create.
            if (yAxisGraph == null || trendGraph == null)
                return;
            int yAxisGraphNo = yAxisGraph.GetChildNo();
            int trendGraphNo = trendGraph.GetChildNo();
            bool left = yAxisAlign == HorizontalAlignType.Left;
            trendGraph.HorizontalAlign = left ? HorizontalAlignType.Right : HorizontalAlignType.Left;
            trendScreen.HorizontalAlign = trendGraph.HorizontalAlign;
            // With the axes on the left, the column must come before the graph in child order. The
            // rebuild runs only when the order is wrong, for example left with column index 2 and
            // graph index 0.
            if (left == (yAxisGraphNo > trendGraphNo))
            {
                // The order of the children is the order on screen: rebuild it, with a splitter
                // whose margins follow the new order.
                RemoveAllGraph();
                if (left)
                {
                    AddGraph(yAxisGraph);
                    splitter = new HSplitter(this, 0, 0, 0, 0, 1, minYAxisGraphWidth, 500);
                    AddGraph(trendGraph);
                }
                else
                {
                    AddGraph(trendGraph);
                    splitter = new HSplitter(this, 0, 0, 0, 0, 1, 500, minYAxisGraphWidth);
                    AddGraph(yAxisGraph);
                }
                splitter.Activated += (s, e) => { trendGraph.Arrange(); yAxisGraph.Arrange(); Display(); };
            }
        }

        public virtual void SetDrawingFontSize(int controlFontSize)
        {
            // Control pixels at 96 dpi to points: 16 px gives 12.
            int size = (int)Math.Round(controlFontSize * 72.0 / 96);
            // The same point size goes to every part and to every Y axis. For example, 13 px gives
            // 9.75, which rounds to 10.
            FontSize = xAxis.FontSize = yAxisGraph.FontSize = yAxisScreen.FontSize = trendGraph.FontSize = trendScreen.FontSize = size;
            for (int i = 0; i < GetYAxisNum(); i++)
                GetYAxis(i).FontSize = size;
        }

        public void SetScrollbarSize(int size = 16)
        {
            // Both scrollbars get the same button size, 16 by default.
            yAxisGraph.SetButtonSize(size);
            trendGraph.SetButtonSize(size);
        }

        public virtual void SetColor(PColor back, PColor fore, PColor grid, PColor cursor, PColor splitter, PColor scroll, PColor mark, PColor predict)
        {
            BackColor = back;
            xAxis.BackColor = back;
            xAxis.ForeColor = fore;
            yAxisGraph.BackColor = back;
            yAxisScreen.BackColor = back;
            trendGraph.BackColor = back;
            trendGraph.ForeColor = fore;
            trendScreen.BackColor = back;
            // The screen's fore color is the grid color, not the text color.
            trendScreen.ForeColor = grid;
            trendCursor.ForeColor = cursor;
            this.splitter.BackColor = splitter;
            // MarkColor is static on MarkBase, so it changes the mark color of every WaveForm, not
            // just this one.
            MarkBase.MarkColor = mark;
            foreach (GraphObj o in new GraphObj[] { trendGraph, yAxisGraph })
            {
                // The scrollbars are found by type on the graph and on the column. They take the
                // scroll color in front and the back color behind.
                GraphObj hs = o.GetChild(typeof(HScrollbar));
                if (hs != null)
                {
                    hs.ForeColor = scroll;
                    hs.BackColor = back;
                }
            }
            GraphObj pr = trendScreen.GetChild(typeof(TrendPredictRegion));
            if (pr != null)
                pr.BackColor = predict;
            GraphObj range = trendScreen.GetChild(typeof(TrendRange));
            if (range != null)
                range.ForeColor = fore;
        }

        public void SetLineWidth(int lineWidth)
        {
            trendScreen.SetLineWidth(lineWidth);
            // Stored in the group setting so the width survives the next UpdateSetting.
            if (setting != null)
                setting.lineWidth = lineWidth;
        }

        public void ShowAlarm(bool show)
        {
            // Sets the screen's flag and also shows or hides the alarm child if there is one.
            trendScreen.showAlarm = show;
            GraphObj alarm = trendScreen.GetChild(typeof(AlarmScreen));
            if (alarm != null)
                alarm.Visible = show;
        }
        #endregion

        #region X axis: scale, zoom, view
        public virtual void SetDataPerLine(int dataPerLine, bool scroll = true)
        {
            // Stored in the group setting. No minScale or maxScale check is made here.
            if (setting != null)
                setting.dataPerLine = dataPerLine;
            trendGraph.SetDataPerLine(dataPerLine, scroll);
        }

        public virtual int GetDataPerLine()
        {
            return trendGraph.GetDataPerLine();
        }

        public void SetMaxScale(int scale)
        {
            maxScale = scale;
        }

        public void SetMinScale(int scale)
        {
            minScale = scale;
        }

        public void SetZoom(double scale)
        {
            SetTrendGridZoom(scale);
        }

        public void SetTrendGridZoom(double zoom)
        {
            // A zero or negative zoom is ignored.
            if (zoom > 0)
                xAxis.Zoom = zoom;
        }

        public double GetTrendGridZoom()
        {
            return xAxis.Zoom;
        }

        /// <summary>Halves the data per pixel (two pixels per sample below one).</summary>
        public virtual void ZoomIn()
        {
            int d = GetDataPerLine();
            // Traces: 8 gives 4, 3 gives 1, 1 gives -2, -2 gives -4, and -16 gives -32, which
            // minScale -16 rejects, so nothing changes.
            int next = d > 1 ? d / 2 : (d == 1 ? -2 : d * 2);
            if (next < minScale)
                return;
            SetDataPerLine(next);
            Display();
        }

        public virtual void ZoomOut()
        {
            int d = GetDataPerLine();
            // Traces: -8 gives -4, -4 gives -2, -2 gives 1, 1 gives 2, and 2 gives 4. A step above
            // maxScale is rejected.
            int next = d < -2 ? d / 2 : (d <= 1 && d >= -2 && d != 1 ? 1 : d * 2);
            if (next > maxScale)
                return;
            SetDataPerLine(next);
            Display();
        }

        /// <summary>
        /// Chooses the data per pixel that fits all data (or the cursor range) into the screen and
        /// scrolls it into view. Returns the data per pixel set.
        /// </summary>
        public virtual int AutoZoomXAxis(bool useCursor)
        {
            if (dataProvider == null)
                return GetDataPerLine();
            // By default the range is all samples, from OriginNo to NextNo - 1. Two distinct
            // cursors replace it in either order, so cursors at 500 and 200 give 200..500.
            long start = dataProvider.OriginNo;
            long end = dataProvider.NextNo - 1;
            long a, b;
            trendGraph.GetCursor(out a, out b);
            if (useCursor && a >= 0 && b >= 0 && a != b)
            {
                start = Math.Min(a, b);
                end = Math.Max(a, b);
            }
            return ZoomXAxisTo(start, end);
        }

        /// <summary>Sets the data per pixel that fits start..end into the screen and scrolls start to the left edge.</summary>
        protected int ZoomXAxisTo(long start, long end)
        {
            // For n samples on a screen width pixels wide, with the width forced to at least 1.
            long n = end - start + 1;
            int width = trendScreen.Width > 0 ? trendScreen.Width : 1;
            int dataPerLine;
            if (n <= 0)
                dataPerLine = 1;
            else if (n >= width)
                dataPerLine = (int)Math.Min(maxScale, (n + width - 1) / width);
            else
                dataPerLine = (int)Math.Max(minScale, -Math.Max(1, (width - 1) / Math.Max(1, n - 1)));
            // -1 would mean one pixel per sample, the same as 1, so both it and 0 become 1. For
            // example, 300 samples on 400 pixels gives 399 / 299 = 1, so -1, then 1.
            if (dataPerLine == 0 || dataPerLine == -1)
                dataPerLine = 1;
            // No scroll on the scale change, because the view start is set explicitly after
            // Arrange has sized the screen.
            SetDataPerLine(dataPerLine, false);
            Arrange();
            trendGraph.SetViewStartDataNo(start);
            return dataPerLine;
        }

        public void GetViewRange(out long rangeA, out long rangeB)
        {
            xAxis.GetDrawArea(out rangeA, out rangeB);
        }

        /// <summary>Number of samples a screen holds at dataPerLine: 0 .. capacity.</summary>
        public void GetViewRangeCapacity(int dataPerLine, out long startDataNo, out long endDataNo)
        {
            startDataNo = 0;
            // The start is always 0. The end is the graph's capacity at that data per line.
            endDataNo = trendGraph.GetViewDataNumCapacity(dataPerLine);
        }

        public void SetViewStartDataNo(long dataNo)
        {
            trendGraph.SetViewStartDataNo(dataNo);
            // Stored so that the next setting holds the scroll position.
            if (setting != null)
                setting.viewStartDataNo = dataNo;
        }

        /// <summary>Shows the range with its start at the left edge.</summary>
        public void UpdateRangePos(long rangeA, long rangeB)
        {
            // The endpoints may come in either order. The smaller one becomes the left edge.
            SetViewStartDataNo(Math.Min(rangeA, rangeB));
        }

        private void OnViewRangeChanged()
        {
            long a, b;
            GetViewRange(out a, out b);
            ViewRangeChanged?.Invoke(a, b);
        }
        #endregion

        #region Cursor
        public void GetCursor(out long cursorA, out long cursorB)
        {
            trendGraph.GetCursor(out cursorA, out cursorB);
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            // Stored in the group setting as well, unlike HideCursor, which leaves the stored
            // positions alone.
            trendGraph.UpdateCursor(cursorA, cursorB);
            if (setting != null)
            {
                setting.cursorA = cursorA;
                setting.cursorB = cursorB;
            }
        }

        public void HideCursor()
        {
            trendGraph.ClearCursor();
        }

        public void ShowCursorValue(bool visible)
        {
            if (setting != null)
                setting.showCursorValue = visible;
            // The cursor value display follows the cursor object's visibility.
            trendCursor.Visible = visible;
        }
        #endregion

        #region Marks
        /// <summary>Adds a mark to the manager its parameter's kind belongs to.</summary>
        public void AppendMark(MarkData mark, bool flush = true)
        {
            // A null label counts as empty and becomes an ordinary mark. The prefix test is
            // ordinal, so it is case-sensitive.
            string p = mark.Label ?? "";
            if (p.StartsWith("#CURSOR|", StringComparison.Ordinal))
                trendGraph.AppendMarkCursor(mark);
            else if (p.StartsWith("#VERTICAL|", StringComparison.Ordinal))
                trendGraph.AppendMarkVertical(mark);
            else if (p.StartsWith("#CHANNEL|", StringComparison.Ordinal))
                trendGraph.AppendMarkChannel(mark);
            else if (p.StartsWith("#IMAGE|", StringComparison.Ordinal))
                trendGraph.AppendMarkImage(mark);
            else
                trendGraph.AppendMark(mark);
            if (flush && Width > 0 && Height > 0)
                Display();
        }

        public void UpdateMark(MarkBase mark, long dataNo, string param)
        {
            // Changes only the mark itself. Nothing is redrawn here.
            mark.SetMark(dataNo, param);
        }

        public void DeleteMark(long start, long end)
        {
            // Clears all eight mark kinds in start..end, including note and LVRT kinds that
            // AppendMark never adds.
            trendGraph.DeleteMark(start, end);
            trendGraph.DeleteMarkNote(start, end);
            trendGraph.DeleteMarkCursor(start, end);
            trendGraph.DeleteMarkVertical(start, end);
            trendGraph.DeleteMarkChannel(start, end);
            trendGraph.DeleteMarkLVRT(start, end);
            trendGraph.DeleteMarkLVRTStatistics(start, end);
            trendGraph.DeleteMarkImage(start, end);
        }

        public void DeleteMark(MarkBase mark)
        {
            trendGraph.DeleteMark(mark);
        }
        #endregion

        #region Y axes
        public int GetYAxisNum()
        {
            return yAxisScreen.GetYAxisNum();
        }

        public YAxis GetYAxis(int no)
        {
            return yAxisScreen.GetYAxis(no);
        }

        public void GetYAxisDisplayRange(int waveNo, out double yMin, out double yMax)
        {
            // Reads the axis the wave is bound to, which may be shared with other waves. It
            // returns 0/0 when the wave or its axis is missing.
            Wave wave = trendScreen.GetWave(waveNo);
            YAxis axis = wave != null ? wave.GetYAxis() : null;
            yMin = axis != null ? axis.axisMin : 0;
            yMax = axis != null ? axis.axisMax : 0;
        }

        public void SetYAxisZone(ZoneType zoneType)
        {
            this.zoneType = zoneType;
            // Stored in the group setting. There is no redraw here: callers such as
            // OnZoneTypeChanged call Display.
            if (setting != null)
                setting.zoneMode = (int)zoneType;
            yAxisScreen.SetYAxisZone(zoneType);
            yAxisGraph.Arrange();
            yAxisGraph.Arrange();
        }

        public ZoneType GetYAxisZone()
        {
            return zoneType;
        }

        public void SetLimitMode(bool limit)
        {
            if (setting != null)
                setting.limitMode = limit;
            yAxisScreen.SetLimit(limit);
            Display();
        }

        public int GetActiveYAxisPosition()
        {
            return yAxisScreen.GetActiveAxisPosition();
        }

        public void SetActiveWaveNo(int waveNo)
        {
            if (waveNo < 0)
                return;
            trendGraph.SetActiveNo(waveNo);
            int axisNo = waveNo;
            // The setting's axis number replaces the wave index when the wave names an axis. The
            // column then scrolls to that axis.
            if (setting != null && waveNo < setting.waves.Length && setting.waves[waveNo].yAxis != null)
                axisNo = setting.waves[waveNo].yAxis.no;
            yAxisScreen.SetActiveNo(axisNo);
            yAxisGraph.ScrollToYAxis(axisNo);
        }

        public int GetActiveWaveNo()
        {
            return trendScreen.GetActiveNo();
        }

        public void ZoomInYAxis()
        {
            yAxisScreen.ZoomIn();
            // Acts on the active axis only, then lays out, redraws, saves and notifies through
            // AfterYAxisChange.
            AfterYAxisChange(yAxisScreen.GetActiveNo());
        }

        public void ZoomOutYAxis()
        {
            yAxisScreen.ZoomOut();
            AfterYAxisChange(yAxisScreen.GetActiveNo());
        }

        private void AfterYAxisChange(int axisNo)
        {
            yAxisGraph.Arrange();
            Display();
            UpdateAxisSetting(axisNo);
            YAxisChanged?.Invoke(this, null);
        }

        protected void UpdateAxisSetting(int axisNo)
        {
            // The axis number is used as the wave index in the setting, and nothing is written
            // when it is out of range.
            if (setting == null || axisNo < 0 || axisNo >= setting.waves.Length)
                return;
            YAxis yAxis = GetYAxis(axisNo);
            WaveSetting wave = setting.waves[axisNo];
            // Zones are stored as percentages measured the other way round: ZoneUserBottom 0.25
            // gives zoneMin 75.
            wave.zoneMin = (1.0 - yAxis.ZoneUserBottom) * 100.0;
            wave.zoneMax = (1.0 - yAxis.ZoneUserTop) * 100.0;
            wave.scaleMin = yAxis.axisMin;
            wave.scaleMax = yAxis.axisMax;
        }

        protected void OnYAxisActivated(object sender, EventArgs e)
        {
            YAxis axis = sender as YAxis;
            if (axis != null)
            {
                // The axis's index among the YAxis children is taken as the wave number, which
                // SetActiveWaveNo then maps back to an axis.
                SetActiveWaveNo(axis.GetChildNo(typeof(YAxis)));
                Display();
            }
        }

        protected void OnAxisMoved(object sender, int axisNo, int move)
        {
            // After a move, the axis area is re-laid out and redrawn, and the axis's new scale and
            // zone are saved into the setting.
            yAxisScreen.MoveAxis(axisNo, move);
            yAxisScreen.Arrange();
            Display();
            UpdateAxisSetting(axisNo);
        }

        protected void OnAxisReset(object sender, int axisNo)
        {
            // Resetting restores the axis zone, then lays out, redraws and saves the axis in the
            // same way as a move.
            yAxisScreen.ResetZone(axisNo);
            yAxisScreen.Arrange();
            yAxisScreen.Arrange();
            Display();
            UpdateAxisSetting(axisNo);
        }

        /// <summary>A tap on the axis column steps through the zone modes.</summary>
        protected void OnZoneTypeChanged(object sender, EventArgs e)
        {
            // Cycles Full, Slide, Auto, Free and back to Full. Any other current value also goes
            // to Full.
            ZoneType next = zoneType == ZoneType.Full ? ZoneType.Slide
                          : zoneType == ZoneType.Slide ? ZoneType.Auto
                          : zoneType == ZoneType.Auto ? ZoneType.Free : ZoneType.Full;
            SetYAxisZone(next);
            Display();
            ZoneTypeChanged?.Invoke(this, null);
        }
        #endregion
    }
}

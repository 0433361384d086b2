/*
 * Shows one group of waves as an XY plot. One wave of the group drives the horizontal value axis,
 * and the other waves whose tags resolve are drawn against vertical axes held in a side panel.
 * Create builds the Y-axis panel, a splitter and the plot with its X axis, cursor and one hidden Y
 * axis per wave slot. Setup must then supply the data provider, and UpdateSetting the group
 * settings, because rebuilding the axes reads both. The group's GroupSetting is held by reference,
 * so axis zoom, move, pan and reset write the new scale and zone back into the shared wave
 * settings, and every wave bound to a changed axis is refreshed.
 */
using System;
using System.Drawing;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using MelviRix.Graph.Trend;
using Drawer = MelviRix.Platform.Drawer.DrawIF;
using MelviRix.Platform.Drawer;
using MelviRix.Data.Core;
using MelviRix.Platform;

namespace MelviRix.Graph.XY
{
	public class XYWaveForm : GraphGroup
	{
		////////////////////////////////////
		// Protected
		protected IDataProvider dataProvider;
		/// <summary>
		/// Refers to displaySetting.groups[groupNo] itself, so writes to dataPerLine, zoneMode,
		/// lineWidth, scales and zones change the caller's settings. It is null until
		/// UpdateSetting(DisplaySetting, ...) runs, which most methods here require.
		/// </summary>
		protected GroupSetting setting;
		/// <summary>
		/// Kept so Reset can re-run setting.Setup for the same group.
		/// </summary>
		private int groupNo;
		
		protected LabelMode labelMode = LabelMode.BASIC;
		/// <summary>
		/// Mirrors setting.zoneMode; OnZoneTypeChanged advances it from its current value.
		/// </summary>
		protected ZoneType zoneType = ZoneType.FIX_WIDTH;
		/// <summary>
		/// In unscaled pixels: ArrangePrivate scales it with XS, and it is passed to HSplitter on
		/// the side where the Y-axis panel sits.
		/// </summary>
		protected const int minYAxisGraphWidth = 150;
		protected HorizontalAlignType yAxisAlign = HorizontalAlignType.LEFT;

		protected ValueXAxis xAxis;
		
		protected YAxisGraph yAxisGraph;
		protected YAxisScreen yAxisScreen;
		
		protected XYGraph trendGraph;
		protected XYScreen trendScreen;
		
		protected HSplitter splitter;
		protected XYCursor xyCursor;


		//////////////////////////////////////
		// Private
		private int xAxisWaveIndex = -1;
		/// <summary>
		/// Only widens the splitter from 3 to 30 pixels in ArrangePrivate.
		/// </summary>
		private bool layoutMode;
		

		/////////////////////////////////////////
		// Public
		
		public bool DimensionAutoConvert;
		
		/// <summary>
		/// Decides whether the trend graph shows its indicator: Setup and SetHistoryMode pass its
		/// inverse.
		/// </summary>
		public bool IsHistoryWave { get; private set; }
		
		public EventHandler YAxisChanged;
		public EventHandler ZoneTypeChanged;
		public EventHandler DisplaySettingChanging;
		
		public HorizontalAlignType YAxisAlign
		{
			get {return yAxisAlign;}
			// Setting this after Create can reorder the children and replace the splitter; before
			// Create only the field changes, because ChangeYAxisAlign needs both graphs.
			set 
			{
				yAxisAlign = value;
				ChangeYAxisAlign();
			}
		}
		public bool IsGroupNameVisible { get; set; }
		
		
		public XYWaveForm(GraphObj parent = null): base(parent, 0, 0, 0, 0)
		{
			fillMode = FillMode.NONE; // fill mode should be (PChartForm: none, GroupForm: Fill)
			IsHistoryWave = false;
		}
		
		
		//////////////////////////////////////
		// Public

		public virtual void Create(HorizontalAlignType yAxisAlign = HorizontalAlignType.RIGHT)
		{
			// When the graphs do not exist yet, the setter only records the alignment and the
			// creation order below fixes the layout.
			YAxisAlign = yAxisAlign;
			// Children are created in left-to-right screen order, which ChangeYAxisAlign later
			// checks through their child numbers. The last two splitter arguments are swapped so
			// minYAxisGraphWidth stays on the Y-axis panel's side.
			if (yAxisAlign == HorizontalAlignType.RIGHT)
			{
				trendGraph = new XYGraph(this);
				splitter = new HSplitter(this, 0, 0, 0, 0, 1, 500, minYAxisGraphWidth);
				yAxisGraph = new YAxisGraph(this);
			}
			else
			{
				yAxisGraph = new YAxisGraph(this);
				splitter = new HSplitter(this, 0, 0, 0, 0, 1, minYAxisGraphWidth, 500);
				trendGraph = new XYGraph(this);
			}
			
			trendScreen = new XYScreen(trendGraph);
			
			// The plot is anchored to the edge away from the Y-axis panel.
			if (yAxisAlign == HorizontalAlignType.RIGHT)
			{
				trendGraph.HorizontalAlign = HorizontalAlignType.LEFT;
				trendScreen.HorizontalAlign = HorizontalAlignType.LEFT;
			}
			else
			{
				trendGraph.HorizontalAlign = HorizontalAlignType.RIGHT;
				trendScreen.HorizontalAlign = HorizontalAlignType.RIGHT;
			}
			
			xAxis = new ValueXAxis(trendGraph, 0, 0, 0, 0);
			xyCursor = new XYCursor(trendGraph);
			
			yAxisScreen = new LeftYAxisScreen(yAxisGraph);
			// SetColor later finds this scrollbar by type through yAxisGraph.GetChild.
			HScrollbar yAxisHScroll = new HScrollbar(yAxisGraph, 0, 0, 0, 0, 10);
			yAxisHScroll.Create(1);
			
			// Creates one hidden axis per wave slot, in slot order, each paired with the single
			// shared X axis, so axis number i starts paired with wave slot i. UpdateSetting later
			// rebinds each wave to the axis named in its setting and shows only the axes in use.
			for (int i = 0; i < DataHelper.NUM_WavePerGroup; i ++)
			{
				YAxis yAxis = new LeftYAxis(yAxisScreen, 0, 0, 0, 0);
				yAxis.Visible = false;
				yAxis.ShowNo = false;
				
				yAxis.Activated += OnYAxisActivated;
				yAxis.AxisZoomed += OnAxisZoomed;
				yAxis.AxisMoved += OnAxisMoved;
				yAxis.AxisPaned += OnAxisPaned;
				yAxis.AxisReseted += OnAxisReset;
				yAxis.AxisZoomIn += delegate(object sender, EventArgs e)
				{
					ZoomInYAxis();
				};
				yAxis.AxisZoomOut += delegate(object sender, EventArgs e)
				{
					ZoomOutYAxis();
				};
				// Besides raising YAxisChanged, the sending axis is passed on so the waves bound
				// to it redraw with its new range.
				yAxis.AxisChanged += delegate(object sender, EventArgs e)
				{
					OnYAxisChanged();

                    // update trend screen wave's yAxis
                    YAxisUpdated(sender);
				};

				yAxis.AxisWheeling += OnYAxisWheeling;

				trendScreen.AddTagItem(xAxis, yAxis);
			}

			trendScreen.AxisWheeling += OnXAxisWheeling;

			splitter.Activated += OnSplitterActivated;
			
			// A zone-type request from the axis panel cycles the mode in OnZoneTypeChanged.
			yAxisScreen.ZoneTypeChanged += OnZoneTypeChanged;
		}
		
		public void Destroy()
		{
			KillTimer(TimerType.TILE);
		}
		
		public void Setup(IDataProvider dataProvider)
		{
			// Must follow Create, since trendGraph is dereferenced; UpdateSetting needs the
			// provider to resolve tags and channels.
			this.dataProvider = dataProvider;
			trendGraph.Setup(dataProvider);
			trendGraph.ShowIndicator(!IsHistoryWave);
		}

		public void Reset()
		{
            // Skipped until UpdateSetting has stored a group; the current use flag is passed back
            // unchanged.
            if (setting != null)
            {
                setting.Setup(groupNo, setting.use);
            }
			trendGraph.Reset();
		}
		
		public void UpdateSetting(DisplaySetting displaySetting, int groupNo, bool flush = true)
		{
			DimensionAutoConvert = displaySetting.dimensionAutoConvert;
			this.groupNo = groupNo;
			// setting must be stored before SetDataPerLine, which writes setting.dataPerLine.
			setting = displaySetting.groups[groupNo];
			
			labelMode = displaySetting.labelMode;
			
			// flush also serves as the scroll flag here.
			SetDataPerLine(setting.dataPerLine, flush);

			UpdateSetting();
			
			if (yAxisScreen != null)
			{
				// zoneMode is stored as an int and cast to the enum.
				zoneType = (ZoneType)setting.zoneMode;
				yAxisScreen.SetYAxisZone(zoneType);
				yAxisScreen.SetLimit(setting.limitMode);
			}

			if (trendScreen != null)
			{
				trendScreen.SetLineWidth(setting.lineWidth);
			}
            
			
			if (flush == true)
			{
				// Layout needs a real size, so a zero-size form is left unarranged.
				if (Width > 0 && Height > 0)
				{
					Arrange();
					Display();
				}
			}
		}
		
		public void UpdateData(bool flush = true)
		{
			trendGraph.UpdateData();
		}
		
		public void SetHistoryMode(bool historyWave)
		{
			IsHistoryWave = historyWave;
			trendGraph.ShowIndicator(!historyWave);
		}
		
		public virtual void SetDataPerLine(int dataPerLine, bool scroll = true)
		{
			// Stored in the setting first so SetXAxisWave reads the same value on the next
			// UpdateSetting.
			setting.dataPerLine = dataPerLine;
			if (trendGraph != null)
			{
				trendGraph.SetDataPerLine(dataPerLine, scroll);
			}
		}
		
		public virtual int GetDataPerLine()
		{
			// Returns 1 until Create has built the graph.
			int dataPerLine = 1;
			if (trendGraph != null)
			{
				dataPerLine = trendGraph.GetDataPerLine();
			}
			return dataPerLine;
		}
		

		public int GetYAxisNum()
		{
			return yAxisScreen.GetYAxisNum();
		}
		
		public YAxis GetYAxis(int no)
		{
			return yAxisScreen.GetYAxis(no);
		}

		public void SetYAxisZone(ZoneType zoneType)
		{
			// Stored in the setting so UpdateSetting reapplies it after a rebuild.
			setting.zoneMode = (int)zoneType;

			this.zoneType = zoneType;
			
			if (yAxisScreen != null)
			{
				yAxisScreen.SetYAxisZone(zoneType);

				yAxisGraph.Arrange();
				yAxisGraph.Arrange();
			}
		}
		
		public ZoneType GetYAxisZone()
		{
			return zoneType;
		}
		
		public void SetActiveWaveNo(int waveNo)
		{
			// Negative numbers are ignored. The wave's own yAxis.no, not waveNo, picks the axis
			// that becomes active and is scrolled into view; for example, wave 3 bound to axis 1
			// activates axis 1.
			if (waveNo >= 0)
			{
				if (trendGraph != null)
				{
					trendGraph.SetActiveNo(waveNo);
				}

                int yAxisNo = setting.waves[waveNo].yAxis.no;
				if (yAxisScreen != null)
				{
					yAxisScreen.SetActiveNo(yAxisNo);
				}
				
				ScrollToYAxis(yAxisNo);
			}
		}
		
		public int GetActiveWaveNo()
		{
			return trendScreen.GetActiveNo();
		}
		
		public int GetActiveYAxisNo()
		{
			return yAxisScreen.GetActiveNo();
		}
		
		public void ScrollToYAxis(int axisNo)
		{
			// Hidden axes are never scrolled to. GetYAxis(axisNo) is called for the visibility
			// test, so axisNo must be a valid axis number.
			if (axisNo >= 0 && 
		        yAxisGraph != null && yAxisScreen != null && 
				yAxisScreen.GetYAxis(axisNo).Visible == true)
			{
				yAxisGraph.ScrollToYAxis(axisNo);
			}
		}

		public void SetLayoutMode(bool layout)
		{
			layoutMode = layout;
		}
		
		public void SetLineWidth(int lineWidth)
		{
			if (trendScreen != null)
			{
				trendScreen.SetLineWidth(lineWidth);
			}
		
			setting.lineWidth = lineWidth;
		}
		
		public void ZoomIn()
		{
			// Does nothing until an X-axis wave is chosen (index -1).
			if (xAxis != null && 
			    xAxisWaveIndex >= 0 && xAxisWaveIndex < setting.waves.Length)
			{
				xAxis.ZoomIn();
                double min, max;
                // The zoomed range is copied into the X-axis wave's scale, so SetXAxisWave
                // restores it on the next UpdateSetting.
                xAxis.GetMinMax(out min, out max);

				var wave = setting.waves[xAxisWaveIndex];
				wave.scaleMin = min;
				wave.scaleMax = max;
				
				Arrange();
				Display();
			}
   		}
		
		public void ZoomOut()
		{
			if (xAxis != null && 
			    xAxisWaveIndex >= 0 && xAxisWaveIndex < setting.waves.Length)
			{
				xAxis.ZoomOut();
                double min, max;
                xAxis.GetMinMax(out min, out max);

				var wave = setting.waves[xAxisWaveIndex];
				wave.scaleMin = min;
				wave.scaleMax = max;
				
				Arrange();
				Display();
			}
   		}
		
		public void ZoomInYAxis()
		{
			if (yAxisScreen != null)
			{
				// Acts on the active axis. The axis is zoomed and laid out before the waves bound
				// to it are refreshed and drawn. Its new range and zone are then copied by
				// UpdateAxisSetting into setting.waves at the same index as the axis.
				yAxisScreen.ZoomIn();
				yAxisGraph.Arrange();

				var no = yAxisScreen.GetActiveNo();
				var yAxis = yAxisScreen.GetYAxis(no);

                // update trend screen wave's yAxis
                YAxisUpdated(yAxis);

                Display();
				
				UpdateAxisSetting(no);
				
				if (YAxisChanged != null)
				{
					YAxisChanged(this, null);
				}
			}
		}
		
		public void ZoomOutYAxis()
		{
			if (yAxisScreen != null)
			{
				// Same sequence as ZoomInYAxis with the opposite zoom step.
				yAxisScreen.ZoomOut();
				yAxisGraph.Arrange();

				var no = yAxisScreen.GetActiveNo();
				var yAxis = yAxisScreen.GetYAxis(no);

                // update trend screen wave's yAxis
                YAxisUpdated(yAxis);

                Display();
				
				UpdateAxisSetting(no);
				
				if (YAxisChanged != null)
				{
					YAxisChanged(this, null);
				}
			}
		}
		
		public int GetActiveYAxisPosition()
		{
			// Returns 0 before Create.
			int xPosition = 0;
			
			if (yAxisScreen != null)
			{
				xPosition = yAxisScreen.GetActiveAxisPosition();
			}
			
			return xPosition;
		}
		
		public void SetLimitMode(bool limit)
		{
			setting.limitMode = limit;
			if (yAxisScreen != null)
			{
				yAxisScreen.SetLimit(limit);
				Display();
			}
		}
		
		
		public virtual void SetColor(PColor back, PColor fore, PColor grid, PColor cursor, PColor splitter, PColor scroll, PColor mark, PColor predict)
		{
			BackColor = back;
			
			xAxis.BackColor = back;
			yAxisScreen.BackColor = back;
			
			trendGraph.BackColor = back;
			trendScreen.BackColor = back;
			
			xAxis.ForeColor = fore;
			trendScreen.ForeColor = grid;
			
			this.splitter.BackColor = splitter;
			xyCursor.ForeColor = cursor;
			
			// The scrollbar built in Create, located by type.
			GraphObj hs = yAxisGraph.GetChild(typeof(HScrollbar));
			hs.ForeColor = scroll;
			hs.BackColor = back;
		}

		public virtual void SetDrawingFontSize(int controlFontSize)
		{
			// Converts a 96-DPI pixel size to points. The product is divided as integers before
			// Math.Round, so 16 gives 1152/96 = 12 and 13 gives 936/96 = 9.
			int drawingFontSize = (int)Math.Round((double)(controlFontSize * 72 / 96));
			
			xAxis.FontSize = yAxisGraph.FontSize = yAxisScreen.FontSize = trendGraph.FontSize = trendScreen.FontSize = drawingFontSize;
			int yAxisNum = GetYAxisNum();
			for (int i = 0; i < yAxisNum; i ++)
			{
				GetYAxis(i).FontSize = drawingFontSize;
			}
		}
		
		public void SetScrollbarSize(int size = 16)
		{
            yAxisGraph.SetButtonSize(size);
		}

		public void GetCursor(out long cursorA, out long cursorB)
		{
			xyCursor.GetCursorPos(out cursorA, out cursorB);
		}

		public void UpdateCursor(long cursorA, long cursorB)
		{
			xyCursor.UpdateCursorPos(cursorA, cursorB);
		}

		public void HideCursor()
		{
			// Passes -1 for both positions, which this class uses to hide the cursors.
			xyCursor.UpdateCursorPos(-1, -1);
		}

        public override void DrawPrivate(object dc)
		{
			Rectangle rt = new Rectangle();
			GetLocation(out rt);
			
			PColor pc = GetBackground();
			Drawer.FillRectangle(dc, pc, rt);
		}

		public override void Arrange()
		{
            // The first pass places trendScreen so its Y and Height are known. The Y-axis panel
            // then gets that area inset by YS(4) top and bottom; for example, Y 20 and height 300
            // at scale 1 give 24 and 292. The second pass lays the panel out with it.
            base.Arrange();

			yAxisGraph.SetWaveLocation(trendScreen.Y + YS(4), trendScreen.Height - YS(8));

            base.Arrange();
		}

		public override void ArrangePrivate()
		{
			int splitterWidth = 3;
			if (layoutMode == true)
			{
				splitterWidth = 30;
			}

			// Requires a parent: the form always takes the parent's full size.
			Width = parent.Width;
			Height = parent.Height;

			var yAxisGraph = GetChild(typeof(YAxisGraph)) as YAxisGraph;
			// Clamping order: the scaled 150-pixel floor is applied first. In print the panel then
			// takes the active axis's width; otherwise its own max and min are applied, so
			// GetMinWidth and GetMaxWidth override the 150 floor.
			if (yAxisGraph.Width < XS(minYAxisGraphWidth))
			{
				yAxisGraph.Width = XS(minYAxisGraphWidth);
			}
            if (isPrint == true)
            {
                yAxisGraph.Arrange();
                yAxisGraph.Width = yAxisGraph.GetActiveAxisWidth();
            }
			yAxisGraph.ScrollToYAxis(GetActiveYAxisNo());
			// The constant terms cancel, leaving the full form height.
			yAxisGraph.Height = Height - 1 - 3 + 4;
            if (isPrint == false)
            {
                // Assign exactly width of YAxisGraph to yAxis(Stats, History) Width
                if (yAxisGraph.Width > yAxisGraph.GetMaxWidth())
                {
                    yAxisGraph.Width = yAxisGraph.GetMaxWidth();
                }
                if (yAxisGraph.Width < yAxisGraph.GetMinWidth())
                {
                    yAxisGraph.Width = yAxisGraph.GetMinWidth();
                }
            }
			
			// Left case, for example Width 800, panel 150, splitter 3: panel at x 1, splitter at
			// 151, plot at 154 with width 800 - 150 - 2 - 3 = 645.
			if (yAxisAlign == HorizontalAlignType.LEFT)
			{
				yAxisGraph.X = 1;
				yAxisGraph.Y = 1;
				splitter.X = yAxisGraph.X + yAxisGraph.Width;
				splitter.Width = splitterWidth;
				splitter.Y = 1;
				splitter.Height = yAxisGraph.Height;
				
				GraphObj graph = GetChild(typeof(XYGraph)) as XYGraph;
				graph.X = splitter.X + splitterWidth;
				graph.Y = 1;
				graph.Width = Width - yAxisGraph.Width - 1 - 1 - splitterWidth;
				graph.Height = Height - 1 - 3 + 4;
			}
			else
			{
				// Right case with the same numbers: panel at 800 - 150 - 1 = 649, splitter at 646,
				// plot at x 1 with width 645.
				yAxisGraph.X = Width - yAxisGraph.Width - 1;
				yAxisGraph.Y = 1;
				splitter.X = yAxisGraph.X - splitterWidth;
				splitter.Width = splitterWidth;
				splitter.Y = 1;
				splitter.Height = yAxisGraph.Height;
				
				GraphObj graph = GetChild(typeof(XYGraph)) as XYGraph;
				graph.X = 1;
				graph.Y = 1;
				graph.Width = Width - yAxisGraph.Width - 1 - 1 - splitterWidth;
				graph.Height = Height - 1 - 3 + 4;
			}
		}
		
		public void SetXAxisWaveIndex(int waveIndex)
		{
			// Rejects slots that are out of range, beyond the axis count or holding an invalid
			// wave. UpdateSetting may still reset the index to -1 when the wave's tag or channel
			// cannot be resolved.
			if (waveIndex >= 0 && waveIndex < setting.waves.Length &&
                waveIndex < DataHelper.NUM_WavePerGroup && setting.waves[waveIndex].IsValid())
			{
				xAxisWaveIndex = waveIndex;
				
		        UpdateSetting();
		
				Arrange();
				Display();
			}
		}
		
		public int GetXAxisWaveIndex()
		{
			return xAxisWaveIndex;
		}
		
		//////////////////////////////////////
		// Protected
		protected void OnYAxisChanged()
		{
			if (yAxisScreen != null)
			{
				if (YAxisChanged != null)
				{
					YAxisChanged(this, null);
				}
			}
		}
		
		protected void OnYAxisWheeling(object sender, EventArgs e)
		{
			
			if (yAxisScreen != null)
			{
                // update trend screen wave's yAxis
                YAxisUpdated(sender);

                // activate settng dialog
				if (DisplaySettingChanging != null)
				{
					// The axis itself is the sender here, whereas OnXAxisWheeling passes this
					// form.
					DisplaySettingChanging(sender, null);
				}
			}

		}
		
		protected void OnXAxisWheeling(object sender, EventArgs e)
		{
			if (trendScreen != null)
			{
				if (DisplaySettingChanging != null)
				{
					DisplaySettingChanging(this, null);
				}
			}
		}
		
		protected void OnYAxisActivated(object sender, EventArgs e)
		{
			// The axis's position among its YAxis siblings is used as the wave number. Since
			// Create adds one axis per slot in order, SetActiveWaveNo then maps it back through
			// setting.waves[n].yAxis.no.
			if (sender != null && sender is YAxis)
			{
				int axisNo = (sender as YAxis).GetChildNo(typeof(YAxis));
				SetActiveWaveNo(axisNo);
				Display();
			}
		}
		
		protected void OnAxisZoomed(object sender, int axisNo, double scale)
		{
			if (sender != null && sender is YAxis)
			{
				yAxisScreen.ZoomAxis(axisNo, scale);
				yAxisScreen.Arrange();
				
                // update trend screen wave's yAxis
                YAxisUpdated(sender);

                Display();
				
				UpdateAxisSetting(axisNo);
			}
		}
		
		protected void OnAxisMoved(object sender, int axisNo, int move)
		{
			if (sender != null && sender is YAxis)
			{
				yAxisScreen.MoveAxis(axisNo, move);
				yAxisScreen.Arrange();
					
                // update trend screen wave's yAxis
                YAxisUpdated(sender);

                Display();
				
				UpdateAxisSetting(axisNo);
			}
		}
		
		protected void OnAxisPaned(object sender, int axisNo, double value)
		{
			// No sender check here; YAxisUpdated does nothing for a sender that is not a YAxis.
			yAxisScreen.PaneAxis(axisNo, value);
	
            // update trend screen wave's yAxis
            YAxisUpdated(sender);

            Display();
				
            UpdateAxisSetting(axisNo);
		}
		
		protected void OnAxisReset(object sender, int axisNo)
		{
			if (sender != null && sender is YAxis)
			{
				yAxisScreen.ResetZone(axisNo);
				
                yAxisScreen.Arrange();
				yAxisScreen.Arrange();
                
                // update trend screen wave's yAxis
                YAxisUpdated(sender);

                Display();
				
				UpdateAxisSetting(axisNo);
			}
		}
		
		protected void OnSplitterActivated(object sender, EventArgs e)
		{
			// Both sides are laid out again whenever the splitter is activated.
			trendGraph.Arrange();
			yAxisGraph.Arrange();
			
			Display();
		}
		
		protected void OnZoneTypeChanged(object sender, EventArgs e)
		{
			// Cycles FIX_WIDTH, FIX_RATE, FIX_INTERVAL, FIX_NONE and back to FIX_WIDTH; any other
			// value is left as is and simply reapplied.
			if (zoneType == ZoneType.FIX_WIDTH)
			{
				zoneType = ZoneType.FIX_RATE;
			}
			else if (zoneType == ZoneType.FIX_RATE)
			{
				zoneType = ZoneType.FIX_INTERVAL;
			}
			else if (zoneType == ZoneType.FIX_INTERVAL)
			{
				zoneType = ZoneType.FIX_NONE;
			}
			else if (zoneType == ZoneType.FIX_NONE)
			{
				zoneType = ZoneType.FIX_WIDTH;
			}
			
			// Persists the new mode in setting.zoneMode before redrawing and notifying.
			SetYAxisZone(zoneType);
			Display();
			
			if (ZoneTypeChanged != null)
			{
				ZoneTypeChanged(this, null);
			}
		}

		
		//////////////////////////////////////
		// Private
        protected void UpdateSetting()
		{
            // Rebuilds both screens from setting. firstValidNo ends as the first used wave other
            // than the X-axis wave, or -1 if there is none.
            int firstValidNo = -1;

			// First revalidates the current X-axis wave. If its tag and channel still resolve, the
			// X axis is configured from it; otherwise the index falls back to -1 so the loop below
			// can choose another.
			if (xAxisWaveIndex >= 0 && xAxisWaveIndex < setting.waves.Length &&
                xAxisWaveIndex < DataHelper.NUM_WavePerGroup && setting.waves[xAxisWaveIndex].IsValid())
			{
				var wave = setting.waves[xAxisWaveIndex];
				var tagInfo = DataHelper.GetProviderTag(dataProvider, wave.logicalChNo, wave.tagID);
				var channel = tagInfo != null ? dataProvider.GetChannel((int)tagInfo.index) : null;

				if (tagInfo != null && channel != null)
				{
					SetXAxisWave(tagInfo, channel, wave);
				}
				else
				{
					xAxisWaveIndex = -1;
				}
			}
			else
				xAxisWaveIndex = -1;
			

			for (int i = 0; i < setting.waves.Length && i < DataHelper.NUM_WavePerGroup; i ++)
			{
				WaveSetting wave = setting.waves[i];
				if (wave.IsValid())
				{
					TagInfo tagInfo = DataHelper.GetProviderTag(dataProvider, wave.logicalChNo, wave.tagID);
					var channel = tagInfo != null ? dataProvider.GetChannel((int)tagInfo.index) : null;
					if (tagInfo != null && channel != null)
					{
						// The X-axis wave is hidden on both screens. The continue statements also
						// skip the binding at the bottom of the loop, so that wave's XYWave keeps
						// its earlier Y axis.
						if (xAxisWaveIndex == i)
						{
							yAxisScreen.SetVisible(i, false);
							trendScreen.SetVisible(i, false);
							continue;
						}

						// With no X-axis wave, the first valid, resolvable wave takes the role
						// regardless of its use flag. For example, if waves 0 to 3 are valid and
						// resolvable, wave 0 becomes the X axis and, if used, wave 1 becomes the
						// active wave.
						if (xAxisWaveIndex < 0)
						{
							SetXAxisWave(tagInfo, channel, wave);
							xAxisWaveIndex = i;
							
							yAxisScreen.SetVisible(i, false);
							trendScreen.SetVisible(i, false);
							continue;
						}
						else
						{
                            // default wave(= not deleted wave or no wave assigned) of the Group is the first wave of it.
                            if (wave.use == true && firstValidNo < 0)
                            {
                                firstValidNo = i;
                            }

							
							PColor color = new PColor(wave.color.A, wave.color.R, wave.color.G, wave.color.B);
							yAxisScreen.SetVisible(i, wave.use);
							yAxisScreen.SetColor(i, color);
							yAxisScreen.SetMinMax(i, wave.scaleMin, wave.scaleMax);
							yAxisScreen.SetUserGridOn(i, wave.yAxis.gridUse);
							if (wave.yAxis.gridUse == true)
							{
								yAxisScreen.SetGrid(i, wave.yAxis.gridValue);
							}
							yAxisScreen.SetUserZone(i, wave.zoneMin, wave.zoneMax);
							
							string label = TagInfoUtility.GetTagDisplayTitle(tagInfo, labelMode);
							yAxisScreen.SetLabel(i, label);
							yAxisScreen.SetTitle(i, wave.yAxis.title);
							// Overrides the visibility set from wave.use above: axis i is shown
							// when any used valid wave names axis i, even if wave i itself is
							// unused.
							yAxisScreen.SetVisible(i, IsYAxisUsed(setting, i));

			                yAxisScreen.SetUnit(i, tagInfo.channelInfo.unit);

							trendScreen.SetVisible(i, wave.use);
							trendScreen.SetChannel(i, channel);
							trendScreen.SetColor(i, color);
						}
					}
					else
					{
						yAxisScreen.SetVisible(i, false);
						trendScreen.SetVisible(i, false);
					}
				}
				else // NOT Valid wave (deleted wave)
				{
					yAxisScreen.SetVisible(i, false);
					trendScreen.SetVisible(i, false);
				}

                // Regardless of wave is use
                // get a y axis assigned and make conneciton xywave and yaxis
                var yAxisNo = wave.yAxis.no;
                // Runs for every wave that does not hit a continue, including invalid and
                // unresolved ones, so each XYWave follows the axis number in its setting; several
                // waves may share one axis.
                YAxis yAxis = GetYAxis(yAxisNo);

                XYWave xyWave = trendScreen.GetWave(i);
                xyWave.SetYAxis(yAxis);
			}

            // The zone mode is reapplied and a wave made active only when some used wave exists;
            // otherwise the active selection is left as it was.
            if (firstValidNo >= 0)
            {
                yAxisScreen.SetYAxisZone((ZoneType)setting.zoneMode);
                yAxisScreen.Arrange();

                SetActiveWaveNo(firstValidNo);
            }
		}

        private void SetXAxisWave(TagInfo tagInfo, IChannel channel, WaveSetting wave)
		{
            // The X axis takes the wave's colour, scale, label, unit and Y-axis grid flag, while
            // dataPerLine comes from the group setting.
            PColor color = new PColor(wave.color.A, wave.color.R, wave.color.G, wave.color.B);
			xAxis.ForeColor = color;
			xAxis.SetMinMax(wave.scaleMin, wave.scaleMax);
			xAxis.SetDataPerLine(setting.dataPerLine);
			
			string label = TagInfoUtility.GetTagDisplayTitle(tagInfo, labelMode);
			xAxis.SetLabel(label);
			xAxis.SetUnit(tagInfo.channelInfo.unit);
			xAxis.SetChannel(channel);
			xAxis.SetUserGridOn(wave.yAxis.gridUse);
		}
		
		private static bool IsYAxisUsed(GroupSetting setting, int axisNo)
		{
			bool used = false;
			// Stops at the first used, valid wave naming axisNo; returns false when none does.
			for (int i = 0; i < setting.waves.Length && i < DataHelper.NUM_WavePerGroup && used == false; i ++)
			{
				WaveSetting wave = setting.waves[i];
				used = wave.use == true && wave.IsValid() && axisNo == wave.yAxis.no;
			}
			return used;
		}

		protected void UpdateAxisSetting(int axisNo)
		{
			// axisNo is used directly as the index into setting.waves, so the axis's state lands
			// in the wave slot with the same number.
			if (axisNo >= 0 && axisNo < setting.waves.Length)
			{
				YAxis yAxis = GetYAxis(axisNo);
                WaveSetting wave = setting.waves[axisNo];
                // The min & max of zone are reversed when described in percentage.
                wave.zoneMin = (1.0 - yAxis.ZoneUserBottom) * 100.0;
                wave.zoneMax = (1.0 - yAxis.ZoneUserTop) * 100.0;

				wave.scaleMin = yAxis.axisMin;
				wave.scaleMax = yAxis.axisMax;
			}
		}

		private void ChangeYAxisAlign()
		{
			if (yAxisGraph != null && trendGraph != null)
			{
				// Child numbers give the current left-to-right order; the children are rebuilt
				// only when that order disagrees with the new alignment.
				int yAxisGraphNo = yAxisGraph.GetChildNo();
				int trendGraphNo = trendGraph.GetChildNo();
				if (YAxisAlign == HorizontalAlignType.LEFT)
				{
					trendGraph.HorizontalAlign = HorizontalAlignType.RIGHT;
					trendScreen.HorizontalAlign = HorizontalAlignType.RIGHT;
					
					if (yAxisGraphNo > trendGraphNo)
					{
						// A new splitter, with its last two arguments in left-panel order,
						// replaces the field. The children are then cleared and re-added left to
						// right, so child numbers again match screen positions.
						splitter = new HSplitter(this, 0, 0, 0, 0, 1, minYAxisGraphWidth, 500);
						splitter.Activated += OnSplitterActivated;
						RemoveAllGraph();
						AddGraph(yAxisGraph);
						AddGraph(splitter);
						AddGraph(trendGraph);
					}
				}
				else
				{
					trendGraph.HorizontalAlign = HorizontalAlignType.LEFT;
					trendScreen.HorizontalAlign = HorizontalAlignType.LEFT;
					
					if (yAxisGraphNo < trendGraphNo)
					{
						// Same rebuild for a panel on the right, with the splitter arguments and
						// child order reversed.
						splitter = new HSplitter(this, 0, 0, 0, 0, 1, 500, minYAxisGraphWidth);
						splitter.Activated += OnSplitterActivated;
						RemoveAllGraph();
						AddGraph(trendGraph);
						AddGraph(splitter);
						AddGraph(yAxisGraph);
					}
				}
			}
		}

        private void YAxisUpdated(object sender)
        {
            YAxis yAxis = sender as YAxis;
            if (yAxis != null)
            {
                // Every wave slot bound to this axis is refreshed, since several waves can share
                // one axis.
                for (int i = 0; i < setting.waves.Length && i < DataHelper.NUM_WavePerGroup; i++)
                {
                    var wave = trendScreen.GetWave(i);
                    if (wave.GetYAxis() == yAxis)
                    {
                        wave.UpdateYAxis();
                    }
                }
                
            }
        }
	}
}

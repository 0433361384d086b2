/*
 * Wraps a WaveForm trend renderer in a Windows Forms control. The constructor builds the WaveForm
 * on the inherited pane and relays its cursor, range, update-mode, zone, mark, context and image
 * callbacks out through public delegate fields. Setup must run before marks, printing or export
 * are used, because it stores the data provider, display setting and group number those paths
 * read. Marks live in two places, a MarkDataManager and the WaveForm, and the mark methods change
 * both. Printing and image export copy scan data into a MemDataProvider, build a separate
 * GraphPane and WaveForm over it, and render that into a Graphics, Bitmap or chart file.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelviRix.Platform;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms.DataVisualization.Charting;

namespace MelviRix.Windows.Controls
{
	/// <summary>
	/// Trend monitor control
	/// </summary>
	public class TrendMonitor : GraphControl, IMonitor
	{
		/// <summary>
		/// Relayed from the WaveForm by the lambdas that Setup installs, so nothing reaches these
		/// two before Setup has run.
		/// </summary>
		public EventHandler YAxisChanged;
		public EventHandler DisplaySettingChanging;

		#region Public Variables
		/// <summary>History 모드</summary>
		public bool IsHistoryWave
		{
			// Reads false when there is no WaveForm. The setter is ignored in that case, and
			// otherwise it switches mode through SetHistoryMode rather than a property.
			get
			{
				bool b = false;
				if (waveForm != null)
				{
					b = waveForm.IsHistoryWave;
				}
				return b;
			}
			set
			{
				if (waveForm != null)
				{
					waveForm.SetHistoryMode(value);
				}
			}
		}

		/// <summary>Y축 표시 위치</summary>
		public HorizontalAlignType YAxisAlign
		{
			get
			{
				// Falls back to Left without a WaveForm. The constructor passes this getter's
				// value to WaveForm.Create, so the WaveForm is created with its own current
				// alignment.
				HorizontalAlignType h = HorizontalAlignType.Left;
				if (waveForm != null)
				{
					h = waveForm.YAxisAlign;
				}
				return h;
			}
			set
			{
				if (waveForm != null)
				{
					waveForm.YAxisAlign = value;
				}
			}
		}

		/// <summary>
		/// Same pass-through pattern as the other properties: false and ignored writes when there
		/// is no WaveForm.
		/// </summary>
		public bool IsGroupNameVisible
		{
			get
			{
				bool b = false;
				if (waveForm != null)
				{
					b = waveForm.IsGroupNameVisible;
				}
				return b;
			}
			set
			{
				if (waveForm != null)
				{
					waveForm.IsGroupNameVisible = value;
				}
			}
		}
		#endregion

		#region Private Variables
		private String defaultMark = "Mark";

		/// <summary>
		/// Assigned only in Setup. AppendMark without a data number and every print or export
		/// method dereference it, so calling them before Setup throws.
		/// </summary>
		private IDataProvider dataProvider;
		private WaveForm waveForm;
		/// <summary>
		/// Both are stored by Setup. Printing indexes dispSetting.groups[groupNo], and
		/// PrintToImage2(ratio) writes into that shared object temporarily.
		/// </summary>
		private DisplaySetting dispSetting;
		private Int32 groupNo;

		/// <summary>
		/// Parallel record of the marks shown by the WaveForm. DeleteMark uses it to re-add
		/// survivors, and the print paths use it to feed marks to temporary WaveForms.
		/// </summary>
		private MarkDataManager markDataMgr;

		/// <summary>
		/// Remembered so that temporary print WaveForms can be given the same font and scrollbar
		/// size as the screen. PrintToImage2 scales both by its ratio.
		/// </summary>
		private int trendFontSize = 12;
		private int trendScrollbarSize = 16;

		/// <summary>
		/// Public delegate fields rather than events. Every raise below checks them for null first,
		/// so any of them may be left unset.
		/// </summary>
		public EventHandler PauseOnEvent;
		public EventHandler PauseOffEvent;
		public CursorChangedHandler CursorChangedEvent;
		public RangeChangedHandler RangeChangedEvent;
		public RangeChangedHandler ViewRangeChangedEvent;
		public EventHandler DataOutOfView;
		public UpdateModeChangedHander UpdateModeChangedEvent;
		public EventHandler ZoneTypeChanged;
		public EventHandler MarkActivated;
		public EventHandler MarkValueChanged;

		/// <summary>
		/// Forwarded to the screen WaveForm through constructor lambdas, and assigned directly to
		/// each temporary print WaveForm.
		/// </summary>
		public Func<string, Image> ReqImageFunc;
		public Action<string> DeleteImageFunc;

		/// <summary>
		/// Copies of the last SetColor arguments, replayed by PrintToImage2, Print and Print2. They
		/// hold their default values until SetColor is called.
		/// </summary>
		private PColor backColor;
		private PColor foreColor;
		private PColor gridColor;
		private PColor cursorColor;
		private PColor splitterColor;
		private PColor scrollColor;
		private PColor markColor;
		private PColor predictColor;
		#endregion
		/// <summary>
		/// TrendMonitor 클래스 생성자
		/// </summary>
		public TrendMonitor()
		{
			// The order of steps matters here: handlers are attached before Create, and Create is
			// called before the mark manager and paint styles are set up.
			waveForm = new WaveForm(pane);
			waveForm.updateModeChanged += new UpdateModeChangedHander(OnUpdateModeChanged);
			waveForm.CursorChanged += new CursorChangedHandler(OnCursorChanged);
			// Each lambda reads the public field when the WaveForm raises, so handlers assigned
			// after construction still receive events.
			waveForm.RangeChanged += delegate(long rangeA, long rangeB)
			{
				if (RangeChangedEvent != null)
					RangeChangedEvent(rangeA, rangeB); ;
			};
			waveForm.ViewRangeChanged += delegate(long rangeA, long rangeB)
			{
				if (ViewRangeChangedEvent != null)
					ViewRangeChangedEvent(rangeA, rangeB); ;
			};
			waveForm.dataOutOfView += (sender, args) => 
			{ 
				if (DataOutOfView != null)
					DataOutOfView(sender, args);
			};

			// YAxisAlign reads back from the WaveForm itself, so Create receives whatever
			// alignment the new WaveForm already holds.
			waveForm.Create(this.YAxisAlign);
			markDataMgr = new MarkDataManager();

			// These three WinForms styles together make the control paint itself in WM_PAINT
			// through a back buffer, which avoids flicker from separate background erases.
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.DoubleBuffer, true);

			waveForm.ZoneTypeChanged += (s, args) =>
			{
				if (ZoneTypeChanged != null)
					ZoneTypeChanged(s, args);
			};
			waveForm.MarkActivated += (s, args) =>
			{
				if (MarkActivated != null)
					MarkActivated(s, args);
			};
			// The sender is cast to MarkBase, so a sender of any other type throws
			// InvalidCastException. The manager is updated before listeners run, so they see
			// consistent mark data.
			waveForm.MarkValueChanged += (s, args) =>
			{
				MarkBase mBase = (MarkBase)s;

				markDataMgr.UpdateMark(mBase, mBase.DataNo, mBase.Param);
				if (MarkValueChanged != null)
					MarkValueChanged(s, args);
			};
			
			// These three use assignment rather than +=, so they replace any delegate the WaveForm
			// already held. The relays yield null or nothing when no outer function is set.
			waveForm.ContextActivated = (sender, args) =>
			{
				ContextActivated?.Invoke(sender, args); 
			};
			waveForm.ReqImageFunc = (file) =>
			{
				return ReqImageFunc?.Invoke(file);
			};
			waveForm.DeleteImageFunc = (file) =>
			{
				DeleteImageFunc?.Invoke(file);
			};
		}

		#region Public Methods
		/// <summary>
		/// Trend를 해제한다.
		/// </summary>
		public void Destroy()
		{
			waveForm.Destroy();
		}

		/// <summary>
		/// X축을 확대한다.
		/// </summary>
		public void ZoomIn()
		{
			waveForm.ZoomIn();
		}

		/// <summary>
		/// X축을 축소한다.
		/// </summary>
		public void ZoomOut()
		{
			waveForm.ZoomOut();
		}

		/// <summary>
		/// 배율을 설정한다.
		/// </summary>
		public void SetZoom(int scale)
		{
			waveForm.SetZoom(scale);
		}

		/// <summary>
		/// cursor A 위치(없으면 최신 데이터 위치)에 mark 삽입, Axis Level 0
		/// </summary>
		public void AppendMark(int markNo, long group, string mark, bool flush = true)
		{
			// Defaults to the newest sample, NextNo - 1, and cursor A wins when it is
			// non-negative. With NextNo 500, cursor A at -1 places the mark at 499, while cursor A
			// at 120 places it at 120.
			Int64 newestNo = dataProvider.NextNo - 1;
			Int64 cursorA, cursorB;

			waveForm.GetCursor(out cursorA, out cursorB);
			if (cursorA >= 0)
				newestNo = cursorA;

			AppendMark(markNo, group, newestNo, mark, flush);
		}

		/// <summary>
		/// dataNo 위치에 mark 삽입, Axis Level 0
		/// </summary>
		public void AppendMark(int markNo, long group, long dataNo, string mark, bool flush = true)
		{
			// The manager creates the MarkData and the WaveForm receives that same object, which
			// keeps the two stores aligned.
			MarkData m = markDataMgr.AppendMark(markNo, group, dataNo, mark);

			waveForm.AppendMark(m, flush);
		}

		/// <summary>
		/// 해당 범위에 mark 삭제, Axis Level 0
		/// </summary>
		public void DeleteMark(int group, Int64 start, Int64 end)
		{
			// The manager removes only this group's marks, but the WaveForm removes every mark in
			// the range. Marks still left in the manager for that range are then re-added without
			// flushing, followed by a single Display; reversing the delete and re-add would wipe
			// them.
			markDataMgr.DeleteMark(group, start, end);
			waveForm.DeleteMark(start, end);
			foreach (var mark in markDataMgr.GetMark(start, end))
				waveForm.AppendMark(mark, false);
			waveForm.Display();
		}

		public void UpdateMark(MarkBase mark, Int64 dataNo, String param)
		{
			// Both stores must change together, or later printing would draw the old value.
			markDataMgr.UpdateMark(mark, dataNo, param);
			waveForm.UpdateMark(mark, dataNo, param);
		}

		public void DeleteMark(MarkBase mark)
		{
			// The manager removes by MarkNo, while the WaveForm removes by object.
			markDataMgr.DeleteMark(mark.MarkNo);
			waveForm.DeleteMark(mark);
		}

		/// <summary>
		/// 기본 mark 문자열을 설정한다.
		/// </summary>
		/// <param name="mark"></param>
		public void SetDefaultMark(String mark)
		{
			this.defaultMark = mark;
		}

		public void SetYAxisZone(ZoneType zoneType)
		{
			// Unlike most pass-through setters here, this one and SetLineWidth redraw immediately
			// through Display.
			waveForm.SetYAxisZone(zoneType);
            waveForm.Display();
		}

		public void SetLineWidth(int lineWidth)
		{
			waveForm.SetLineWidth(lineWidth);
            waveForm.Display();
		}


		/// <summary>Y축을 축소한다.</summary>
		public void ZoomInYAxis()
		{
			waveForm.ZoomInYAxis();
		}

		/// <summary>Y축을 확대한다.</summary>
		public void ZoomOutYAxis()
		{
			waveForm.ZoomOutYAxis();
		}
		/// <summary>
		/// Span 지역에 대해 최대값과 최소값을 갖는 limit line 표시 기능 설정을 한다.
		/// </summary>
		public void SetLimitMode(bool limit)
		{
			waveForm.SetLimitMode(limit);
		}

		/// <summary>
		/// 트렌드 그래프가 1페이지에 모두 보이도록 데이터 per line값을 조절한다.
		/// </summary>
		/// <returns></returns>
		public int AutoZoomXAxis(bool useCursor = true)
		{
			return waveForm.AutoZoomXAxis(useCursor);
		}

		/// <summary>
		/// Cursor 두개를 보이지 않게 한다.
		/// </summary>
		public void HideCursor()
		{
			waveForm.HideCursor();
		}

		/// <summary>
		/// Trend 색상을 변경한다.
		/// </summary>
		public void SetColor(Color back, Color fore, Color grid, Color cursor, Color splitter, Color scroll, Color mark, Color predict)
		{
			// Alpha is dropped from every color except predict, which keeps it. The same PColor
			// values are cached below for reuse by the print paths.
			waveForm.SetColor(
				new PColor(back.R, back.G, back.B),
				new PColor(fore.R, fore.G, fore.B),
				new PColor(grid.R, grid.G, grid.B),
				new PColor(cursor.R, cursor.G, cursor.B),
				new PColor(splitter.R, splitter.G, splitter.B),
				new PColor(scroll.R, scroll.G, scroll.B),
				new PColor(mark.R, mark.G, mark.B),
				new PColor(predict.A, predict.R, predict.G, predict.B)
				);

			this.backColor = new PColor(back.R, back.G, back.B);
			this.foreColor = new PColor(fore.R, fore.G, fore.B);
			this.gridColor = new PColor(grid.R, grid.G, grid.B);
			this.cursorColor = new PColor(cursor.R, cursor.G, cursor.B);
			this.splitterColor = new PColor(splitter.R, splitter.G, splitter.B);
			this.scrollColor = new PColor(scroll.R, scroll.G, scroll.B);
			this.markColor = new PColor(mark.R, mark.G, mark.B);
			this.predictColor = new PColor(predict.A, predict.R, predict.G, predict.B);
		}

		/// <summary>
		/// Trend 폰트 크기를 변경한다.
		/// </summary>
		/// <param name="fontSize"></param>
		public void SetFontSize(int fontSize)
		{
			// The size is stored as well, so temporary print WaveForms use it. PrintToImage2
			// multiplies it by its ratio.
			waveForm.SetDrawingFontSize(fontSize);
			this.trendFontSize = fontSize;
		}

		public void SetScrollbarSize(int size = 16)
		{
			waveForm.SetScrollbarSize(size);
			this.trendScrollbarSize = size;
		}

		/// <summary>
		/// 두개의 cursor가 존재할 경우, 지배 범위를 return 한다.
		/// </summary>
		public void GetCursor(out long cursorA, out long cursorB)
		{
			waveForm.GetCursor(out cursorA, out cursorB);
		}


		/// <summary>
		/// Trend 표시 상태를 초기화한다.
		/// </summary>
		public void Reset()
		{
			waveForm.Reset();
		}

		/// <summary>
		/// 최소 배율을 설정한다.
		/// </summary>
		public void SetMinScale(int scale)
		{
			waveForm.SetMinScale(scale);
		}

		/// <summary>
		/// 최대 배율을 설정한다.
		/// </summary>
		public void SetMaxScale(int scale)
		{
			waveForm.SetMaxScale(scale);
		}

		/// <summary>
		/// Alarm을 보이게 한다.
		/// </summary>
		public void ShowAlarm(bool show)
		{
			waveForm.ShowAlarm(show);
		}

		/// <summary>
		/// Cursor value를 보이게 한다.
		/// </summary>
		public void ShowCursorValue(bool visible)
		{
			waveForm.ShowCursorValue(visible);
		}

		/// <summary>
		/// 현재 트렌드에 표시되고 있는 스케일을 반환한다.
		/// </summary>
		public int GetScale()
		{
			// The scale reported here is the WaveForm's data-per-line value.
			return waveForm.GetDataPerLine();
		}

		/// <summary>
		/// Trend 확대, 축소시 trend cursor의 위치를 변경한다.
		/// </summary>

		public void UpdateRangePos(long rangeA, long rangeB)
		{
			waveForm.UpdateRangePos(rangeA, rangeB);
		}


		/// <summary>
		/// Trend 시작 위치를 변경한다.
		/// </summary>
		public void SetViewStartDataNo(Int64 dataNo)
		{
			waveForm.SetViewStartDataNo(dataNo);
		}

		/// <summary>
		/// 현재 화면에 보여지는 칸의 데이터 값 범위를, data 컨트롤러 시퀀스 값으로 반환
		/// </summary>
		public void GetViewRange(out long rangeA, out long rangeB)
		{
			waveForm.GetViewRange(out rangeA, out rangeB);
		}

		/// <summary>
		/// 지정한 wave의 Y축의 표시 범위를 반한한다.
		/// </summary>
		/// <param name="waveNo">wave 번호</param>
		/// <param name="yMin">Y축 최소 범위</param>
		/// <param name="yMax">Y축 최대 범위</param>
		/// <returns></returns>
		public void GetYAxisDisplayRange(int waveNo, out Double yMin, out Double yMax)
		{
			waveForm.GetYAxisDisplayRange(waveNo, out yMin, out yMax);
		}


		/// <summary>
		/// graph를 화면 크기의 image 형태로 변환하여 출력
		/// </summary>
		/// <returns>화면 크기의 Image</returns>
		public Bitmap PrintToImage2(double ratio = 1.0)
		{
			// The range is the span between the two cursors when both are set and differ, in
			// either order. For example, A 300 and B 100 give 100 to 300; otherwise the whole span
			// OriginNo to NextNo - 1 is used.
			long cursorA, cursorB;
			this.waveForm.GetCursor(out cursorA, out cursorB);

			long startNo = dataProvider.OriginNo;
			long endNo = dataProvider.NextNo - 1;
			if (cursorA >= 0 && cursorB >= 0 && cursorA != cursorB)
			{
				startNo = (cursorA < cursorB) ? cursorA : cursorB;
				endNo = (cursorA < cursorB) ? cursorB : cursorA;
			}

			DateTime startTime;
			dataProvider.GetTime(startNo, out startTime);
			// The temporary provider starts at startNo with the live tags and interval and is
			// filled sample by sample below. The screen provider is only read.
			IDataProvider tmpDataProvider = new MemDataProvider(dataProvider.Tags,
																startNo,
																startTime,
																dataProvider.Interval,
																30000000, 
                                                                true,
																false);

			for (long no = startNo; no <= endNo; no++)
			{
				Byte[] data = dataProvider.GetScanData(no);
				tmpDataProvider.AppendData(no, data);
			}

			// The shared dispSetting is edited in place so the temporary WaveForm draws no
			// cursors. The saved values are written back after the bitmap is taken.
			long backup_cursorA = dispSetting.groups[groupNo].cursorA;
			long backup_cursorB = dispSetting.groups[groupNo].cursorB;
			int  backup_dataPerLine = dispSetting.groups[groupNo].dataPerLine;

			dispSetting.groups[groupNo].cursorA = -1;
			dispSetting.groups[groupNo].cursorB = -1;


			// Everything scales with ratio. For example, ratio 2 on an 800x600 control gives a
			// 1600x1200 pane, font 12 becomes 24, and the scrollbar 16 becomes 32.
			GraphPane tmpPane = PreparePrint((int)(Width * ratio), (int)(Height * ratio));
			WaveForm tmpWaveForm = new WaveForm(tmpPane);
			tmpWaveForm.Create(HorizontalAlignType.Left);
			tmpWaveForm.SetColor(backColor, foreColor, gridColor, cursorColor, splitterColor, scrollColor, markColor, predictColor);
			tmpWaveForm.SetDrawingFontSize((int)(trendFontSize * ratio));
			tmpWaveForm.SetScrollbarSize((int)(trendScrollbarSize * ratio));
			tmpWaveForm.SetMaxScale(1000000);
			tmpWaveForm.SetHistoryMode(true);
            tmpWaveForm.Setup(tmpDataProvider);
			// Setup must come before UpdateSetting, so the settings are applied against the filled
			// temporary provider.
			tmpWaveForm.UpdateSetting(dispSetting, groupNo, true);

			// Only marks that fall inside the printed range are copied.
			foreach (MarkData mark in markDataMgr.GetMark(startNo, endNo))
			{
				tmpWaveForm.AppendMark(mark, false);
			}
			tmpWaveForm.UpdateData(false);
			tmpWaveForm.ReqImageFunc = ReqImageFunc;
			tmpWaveForm.Arrange();

			// Passing false fits the whole copied range to the pane instead of the cursor span;
			// the cursors were cleared above.
			tmpWaveForm.AutoZoomXAxis(false);

			Bitmap bitmap = base.PrintToImage(tmpPane);

			dispSetting.groups[groupNo].cursorA = backup_cursorA;
			dispSetting.groups[groupNo].cursorB = backup_cursorB;
			dispSetting.groups[groupNo].dataPerLine = backup_dataPerLine;
			return bitmap;
		}

		public Bitmap PrintToImage(int bmWidth = 0, int bmHeight = 0)
		{
			// A missing or non-positive size falls back to 720*5/3 = 1200 by 720.
			if (bmWidth <= 0 || bmHeight <= 0)
			{
				bmWidth = (int)720 * 5 / 3;
				bmHeight = 720;
			}

			Bitmap bmp = new Bitmap(bmWidth, bmHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			bmp.SetResolution(96, 96);

			using (Graphics gr = Graphics.FromImage(bmp))
			{
				gr.PageUnit = GraphicsUnit.Pixel;

				// The range comes from the cursors stored in dispSetting, not from the WaveForm.
				// It is swapped when reversed and clamped to OriginNo..NextNo - 1, so A 50 and B
				// -1 fall back to the full span.
				long startNo = dispSetting.groups[groupNo].cursorA;
				long endNo = dispSetting.groups[groupNo].cursorB;

				if (startNo < 0 || endNo < 0 || startNo == endNo)
				{
					startNo = dataProvider.OriginNo;
					endNo = dataProvider.NextNo - 1;
				}
				else
				{
					if (startNo > endNo)
					{
						long temp = startNo;
						startNo = endNo;
						endNo = temp;
					}

					if (startNo < dataProvider.OriginNo)
						startNo = dataProvider.OriginNo;
					if (endNo > dataProvider.NextNo - 1)
						endNo = dataProvider.NextNo - 1;
				}


				long pageEndDataNo;
				// Scale 1, origin 0,0 and gridTime 0 make Print choose data per line automatically
				// so the range fills the bitmap.
				Print(gr, 1, 1, 0, 0, bmWidth, bmHeight, startNo, endNo, 0, out pageEndDataNo, true);
			}

			return bmp;
		}

		/// <summary>
		/// Uses two ranges: selector cursors, drawn as cursors, and the printed range. Selectors
		/// fall back only when one is negative, while the print range also falls back when start
		/// equals end.
		/// </summary>
		public Bitmap PrintToImage2(DisplaySetting disSet, int activeWaveNo, int bmWidth, int bmHeight, long startNo, long endNo, bool printMark = true)
		{
			if (bmWidth <= 0 || bmHeight <= 0)
			{
				bmWidth = (int)720 * 5 / 3;
				bmHeight = 720;
			}

			Bitmap bmp = new Bitmap(bmWidth, bmHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			bmp.SetResolution(96, 96);

			using (Graphics gr = Graphics.FromImage(bmp))
			{
				gr.PageUnit = GraphicsUnit.Pixel;

				long selectorCursorA = disSet.groups[groupNo].cursorA;
				long selectorCursorB = disSet.groups[groupNo].cursorB;

				if (selectorCursorA < 0 || selectorCursorB < 0)
				{
					selectorCursorA = dataProvider.OriginNo;
					selectorCursorB = dataProvider.NextNo - 1;
				}
				else
				{
					if (selectorCursorA > selectorCursorB)
					{
						long temp = selectorCursorA;
						selectorCursorA = selectorCursorB;
						selectorCursorB = temp;
					}

					if (selectorCursorA < dataProvider.OriginNo)
						selectorCursorA = dataProvider.OriginNo;
					if (selectorCursorB > dataProvider.NextNo - 1)
						selectorCursorB = dataProvider.NextNo - 1;
				}

				if (startNo < 0 || endNo < 0 || startNo == endNo)
				{
					startNo = dataProvider.OriginNo;
					endNo = dataProvider.NextNo - 1;
				}
				else
				{
					if (startNo > endNo)
					{
						long temp = startNo;
						startNo = endNo;
						endNo = temp;
					}

					if (startNo < dataProvider.OriginNo)
						startNo = dataProvider.OriginNo;
					if (endNo > dataProvider.NextNo - 1)
						endNo = dataProvider.NextNo - 1;
				}

				long pageEndDataNo;
				// The caller's display setting and active wave are used here, rather than the
				// control's own.
				Print2(disSet, activeWaveNo, gr, 1, 1, 0, 0, bmWidth, bmHeight, startNo, endNo, 0, out pageEndDataNo, true, selectorCursorA, selectorCursorB, printMark);
			}

			return bmp;
		}

		/// <summary>
		/// graph를 chart image 형태로 파일로 저장
		/// </summary>
		public void PrintToChartImage(DisplaySetting disSet, int bmWidth, int bmHeight, long startNo, long endNo, string[] tripNames, double[] tripValues, string imgPath)
		{
			 // Renders through a DataVisualization chart instead of a WaveForm and writes the
			 // result straight to imgPath.
			 Chart chart = LVRTTrendGraph.CreateGraphChart(bmWidth, bmHeight);

            // Head Title
			string xTitle = "t(s)";
			string y1Title = "";
			string y2Title = "";

            List<double> xValues = new List<double>();
            List<List<double>> yValues = new List<List<double>>();
            List<string> yTitles = new List<string>();
			List<string> yTags = new List<string>();
            List<Color> colors = new List<Color>();
			List<bool> yAxises = new List<bool>();

			double maxValue1 = Double.MinValue;
			double minValue1 = Double.MaxValue;
			double maxValue2 = Double.MinValue;
			double minValue2 = Double.MaxValue;
			int no1 = -1;
			int no2 = -1;
			// X values are seconds since OriginTime, because Ticks are 100 ns. A sample 2.5 s
			// after origin gives 25,000,000 / 1e7 = 2.5, and a sample whose time lookup fails maps
			// to 0.
			for (Int64 no = startNo; no <= endNo; no++)
			{
				DateTime dt = DateTime.Now;
				if (dataProvider.GetTime(no, out dt) == false)
				{
					dt = dataProvider.OriginTime;
				}
				xValues.Add((dt.Ticks - dataProvider.OriginTime.Ticks) / 1e7);
			}

			// Only waves marked in use become series. The tag is looked up by the wave's logical
			// channel number, and its comment becomes the legend text.
			for (int i = 0; i < disSet.groups[groupNo].waves.Length; i++)
			{
				if (disSet.groups[groupNo].waves[i].use == true)
				{
					long chNo = disSet.groups[groupNo].waves[i].logicalChNo;
					TagInfo tag = dataProvider.Tags.Where(c => c.channelInfo.no == chNo).FirstOrDefault();
					yTags.Add(tag.tagComment);

					// The first wave's title becomes y1Title. Any wave with a different title
					// overwrites y2Title, so the last differing title wins.
					if ((y1Title == "") || (y1Title == disSet.groups[groupNo].waves[i].yAxis.title))
					{
						y1Title = disSet.groups[groupNo].waves[i].yAxis.title;
					}
					else
					{
						y2Title = disSet.groups[groupNo].waves[i].yAxis.title;
					}
					// no2 starts at -1, so the first series takes color index 0 and the trip lines
					// continue the same sequence.
					no2 += 1;
					colors.Add(LVRTTrendGraph.GetColor(no2));

					List<double> wave = new List<double>();

					for (Int64 no = startNo; no <= endNo; no++)
					{
						double mtdValue = 0;
						UInt16 status = 0;
						dataProvider.GetData((int)(tag.index), no, out mtdValue, out status); 

						wave.Add(mtdValue);
					}
					// Axis choice goes by yAxis.no, separately from the titles above. The first
					// used wave fixes no1, matching waves go on the primary axis, and the rest go
					// on the secondary one. If startNo > endNo the lists are empty and Min/Max
					// throw InvalidOperationException.
					if ((no1 < 0) || (no1 == disSet.groups[groupNo].waves[i].yAxis.no))
					{
						yAxises.Add(true);
						minValue1 = Math.Min(minValue1, wave.Min());
						maxValue1 = Math.Max(maxValue1, wave.Max());
						no1 = disSet.groups[groupNo].waves[i].yAxis.no;
					}
					else
					{
						yAxises.Add(false);
						minValue2 = Math.Min(minValue2, wave.Min());
						maxValue2 = Math.Max(maxValue2, wave.Max());
					}
					yValues.Add(wave);
				}
			}

            // Each non-empty trip name adds a flat line at its value across the whole range on the
            // primary axis. Its value widens the primary min/max, and both array entries are read,
            // so each array needs at least two elements.
            if (tripNames[0] != "")
			{
				yTags.Add(tripNames[0]);

				List<double> wave = new List<double>();

				for (Int64 no = startNo; no <= endNo; no++)
				{
					wave.Add(tripValues[0]);
				}
				yValues.Add(wave);
				minValue1 = Math.Min(minValue1, tripValues[0]);
				maxValue1 = Math.Max(maxValue1, tripValues[0]);

				no2 += 1;
				colors.Add(LVRTTrendGraph.GetColor(no2));
				yAxises.Add(true);
			}
			if (tripNames[1] != "")
			{
				yTags.Add(tripNames[1]);

				List<double> wave = new List<double>();

				for (Int64 no = startNo; no <= endNo; no++)
				{
					wave.Add(tripValues[1]);
				}
				yValues.Add(wave);
				minValue1 = Math.Min(minValue1, tripValues[1]);
				maxValue1 = Math.Max(maxValue1, tripValues[1]);

				no2 += 1;
				colors.Add(LVRTTrendGraph.GetColor(no2));
				yAxises.Add(true);
			}

			// The min/max pairs still hold MinValue/MaxValue if no wave landed on that axis.
			LVRTTrendGraph.AddSeries(chart, xTitle, y1Title, y2Title, xValues, yValues, yTags, yAxises, colors, minValue1, maxValue1, minValue2, maxValue2);
			LVRTTrendGraph.SaveChartBitmap(chart, imgPath);
		}

		/// <summary>
		/// graph를 화면 크기의 image 형태로 변환하여 출력
		/// </summary>
		/// <returns>화면 크기의 Image</returns>
		public Bitmap PrintToRangeImage(int bmWidth = 0, int bmHeight = 0)
		{
			// Default size is 1200 by 720. The range rules match PrintToImage, but drawing goes
			// through PrintRange.
			if (bmWidth <= 0 || bmHeight <= 0)
			{
				bmWidth = 1200;
				bmHeight = 720;
			}

			Bitmap bmp = new Bitmap(bmWidth, bmHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			bmp.SetResolution(96, 96);

			using (Graphics gr = Graphics.FromImage(bmp))
			{
				gr.PageUnit = GraphicsUnit.Pixel;

				long startNo = dispSetting.groups[groupNo].cursorA;
				long endNo = dispSetting.groups[groupNo].cursorB;

				if (startNo < 0 || endNo < 0 || startNo == endNo)
				{
					startNo = dataProvider.OriginNo;
					endNo = dataProvider.NextNo - 1;
				}
				else
				{
					if (startNo > endNo)
					{
						long temp = startNo;
						startNo = endNo;
						endNo = temp;
					}

					if (startNo < dataProvider.OriginNo)
						startNo = dataProvider.OriginNo;
					if (endNo > dataProvider.NextNo - 1)
						endNo = dataProvider.NextNo - 1;
				}

				long pageEndDataNo;
				this.PrintRange(gr, 1, 1, 0, 0, bmWidth, bmHeight, startNo, endNo, 0, out pageEndDataNo, true);
			}

			return bmp;
		}

		/// <summary>
		/// 전체 Image중 특정 사각 영역에 해당하는 구간의 Image를 파일로 출력한다. (VB).
		/// </summary>
		public void PrintRange(Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo, double gridTime, out long pageEndDataNo, bool printOut = true)
		{
			// 시작 지점, 종료 지점 해당하는 Data No를 설정한다.
			DisplaySetting tmpDispSetting = DisplaySetting.Clone(this.dispSetting, true);
			// The settings are cloned, so clearing cursors and resetting the view start does not
			// touch the live display.
			tmpDispSetting.groups[groupNo].cursorA = -1;
			tmpDispSetting.groups[groupNo].cursorB = -1;
			tmpDispSetting.groups[groupNo].viewStartDataNo = 0;

			// 페이지당 그리드를 설정한다.
			if (gridTime > 0)
			{
				// Grid 1 만큼에 해당하는 시간을 만들어야 한다.
				tmpDispSetting.groups[groupNo].dataPerLine = CalcPrintDataPerLine(xScale, gridTime, dataProvider.Interval);
			}
			else 
			{
				// Placeholder only: when gridTime <= 0 it is replaced once Arrange has laid out
				// the WaveForm and its capacity can be measured.
				tmpDispSetting.groups[groupNo].dataPerLine = 1;
			}

			DateTime startTime;
			dataProvider.GetTime(startNo, out startTime);

			bool dataStateExist = dataProvider.GetChannel(0).DataStatusExist;
			// The temporary provider starts empty and is filled only when printOut is true, after
			// the page end is known.
			IDataProvider tmpDataProvider = new MemDataProvider(dataProvider.Tags, startNo, startTime, dataProvider.Interval, dataProvider.DataNum, dataStateExist, false);

			// Unlike Print and Print2, this keeps the full width and height without subtracting
			// scrollbar room.
			int gx = (int)(x * xScale);
			int gy = (int)(y * yScale);
			int gw = (int)(width * xScale);
			int gh = (int)(height * yScale);
			GraphPane pane = new GraphPane(gx, gy, gw, gh, 0, FillMode.Solid, PColor.Black, PColor.LightGray, null, true);
					
			WaveForm wform = new WaveForm(pane);
			wform.Width = gw;
			wform.Height = gh;
			wform.Create(HorizontalAlignType.Left);
			// Fixed colors are used here instead of the cached SetColor values. SetScale is passed
			// false and UpdateSetting does not flush, which also differ from Print.
			wform.SetColor(new PColor(255, 255, 255), new PColor(34, 34, 34), new PColor(160, 160, 160), new PColor(0, 0, 255), new PColor(136, 136, 136), new PColor(170, 170, 170), new PColor(255, 102, 0), new PColor(0x7f, 0x7f, 0x7f, 0x7f));
			wform.SetDrawingFontSize(trendFontSize);
			wform.SetScrollbarSize(0);
			wform.SetMaxScale(1000000);
			wform.SetHistoryMode(true);
            wform.Setup(tmpDataProvider);
			wform.SetScale(false, xScale, yScale);
			wform.UpdateSetting(tmpDispSetting, groupNo, false);
			wform.SetActiveWaveNo(waveForm.GetActiveWaveNo());
			wform.ReqImageFunc = ReqImageFunc;
			wform.Arrange();

			// gridTime에 -가 아니면, 전체 페이지에 그릴 수 있게 ppl 설정.
			if (gridTime <= 0)
			{
				// The settings are re-applied and the form re-arranged so that the chosen data per
				// line governs the capacity queried next.
				tmpDispSetting.groups[groupNo].dataPerLine = CalcSuitalbeDataPerLine(wform, dataProvider, startNo, endNo, xScale);
				wform.UpdateSetting(tmpDispSetting, groupNo, false);
				wform.SetActiveWaveNo(waveForm.GetActiveWaveNo());
				wform.Arrange();					
			}

			long startDataNo, endDataNo;
			// endDataNo is added to startNo as an offset and capped at endNo. With startNo 1000,
			// endNo 5000 and endDataNo 1999 the page ends at 2999; with endNo 2500 it ends at
			// 2500.
			wform.GetViewRangeCapacity(tmpDispSetting.groups[groupNo].dataPerLine, out startDataNo, out endDataNo);

			if (startNo + (endDataNo) > endNo)
			{
				pageEndDataNo = endNo;
			}
			else
			{
				pageEndDataNo = startNo + (endDataNo);
			}

			if (printOut == true)
			{
				// gridTime에 -가 아니면, 전체 페이지에 얼마나 차도록 그릴 수 있게 grid zoom값 적용.
				if (gridTime <= 0)
				{
					// This stretches the grid so the range fills the page. A view span of 2000 and
					// a print span of 1500 give a rate of about 1.33 on the grid zoom.
					long viewSpanNo = endDataNo - startDataNo + 1;
					long printSpanNo = endNo - startNo + 1;

					double rate = (double)viewSpanNo / printSpanNo;
					wform.SetTrendGridZoom(wform.GetTrendGridZoom() * rate);
				}

				// Only the samples for this page are copied, from startNo through pageEndDataNo.
				for (long no = startNo; no <= pageEndDataNo; no++)
				{
					byte[] data = dataProvider.GetScanData(no);
					tmpDataProvider.AppendData(no, data);
				}

				// Every mark is added regardless of the page range, using 0 through
				// Int64.MaxValue.
				foreach (MarkData mark in markDataMgr.GetMark(0, Int64.MaxValue))
				{
					wform.AppendMark(mark, false);
				}

				Print(pane, gr);
			}
		}

		/// <summary>
		/// grid is the number of samples in one gridTime, rounded up, and pplWidth is 100 pixels
		/// scaled. Dividing by dataProvider.Interval, gridTime 10 with Interval 0.01 gives grid
		/// 1000; at xScale 1 the value is 1000/100 = 10, so data per line is 10.
		/// </summary>
		private int CalcPrintDataPerLine(double xScale, double gridTime, double interval)
		{
			int ppl;
			int pplWidth = (int)(100 * xScale);

			double grid = gridTime / dataProvider.Interval;
			grid = (int)Math.Ceiling(grid);
			double value = grid / pplWidth;

			int gridZoom = 1;
			if (value > 1)		// 200 positions 자료를 200의 폭으로 출력까지, gridZoom =1, ppl =200, 
			{
				gridZoom = (int)Math.Ceiling(value);
			}
			else					// 200 positions 자료를 400의 폭으로 출력하려면, gridZoom = 2, ppl =100, 
			{
				gridZoom = (int)Math.Ceiling(1 / (-value));
			}
			ppl = gridZoom;
			return ppl;
		}

		/// <summary>
		/// Tries each candidate grid time in ascending order and stops at the first data per line
		/// whose view capacity covers the whole span. If none fits, the last candidate's result is
		/// returned.
		/// </summary>
		private int CalcSuitalbeDataPerLine(WaveForm waveForm, IDataProvider provider, long startNo, long endNo, double xScale)
		{
            double[] timeValues = new double[] { 0.1d, 0.2d, 0.5d, 1, 2, 5, 10, 20, 30, 60, 120, 300, 600, 1200, 1800, 3600, 7200, 10800, 14400, 21600, 28800, 43200, 86400, 172800, 259200, 432000, 864000, 1728000, 2592000 };

			int spanNo = (int)(endNo - startNo + 1);

			int ppl = 1;
			foreach (double val in timeValues)
			{
				ppl = CalcPrintDataPerLine(xScale, val, provider.Interval);				

				Int64 startDataNo, endDataNo;
				waveForm.GetViewRangeCapacity(ppl, out startDataNo, out endDataNo);

				if (endDataNo - startDataNo + 1 >= spanNo)
				{
					break;
				}
			}
			return ppl;
		}

		/// <summary>
		/// 전체 Image중 특정 사각 영역에 해당하는 구간의 Image를 파일로 출력한다. (VB).
		/// </summary>
		public void Print(Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo, double gridTime, out long pageEndDataNo, bool printOut = true)
		{
			// 시작 지점, 종료 지점 해당하는 Data No를 설정한다.
			DisplaySetting tmpDispSetting = DisplaySetting.Clone(this.dispSetting, true);
			// Same flow as PrintRange, except that the pane here leaves scrollbar room, colors
			// come from the SetColor cache, SetScale is passed true, and settings are applied with
			// flush.
			tmpDispSetting.groups[groupNo].cursorA = -1;
			tmpDispSetting.groups[groupNo].cursorB = -1;
			tmpDispSetting.groups[groupNo].viewStartDataNo = 0;

			// 페이지당 그리드를 설정한다.
			if (gridTime > 0)
			{
				// Grid 1 만큼에 해당하는 시간을 만들어야 한다.
				tmpDispSetting.groups[groupNo].dataPerLine = CalcPrintDataPerLine(xScale, gridTime, dataProvider.Interval);
			}
			else 
			{
				tmpDispSetting.groups[groupNo].dataPerLine = 1;
			}

			DateTime startTime;
			dataProvider.GetTime(startNo, out startTime);

			bool dataStateExist = dataProvider.GetChannel(0).DataStatusExist;
			IDataProvider tmpDataProvider = new MemDataProvider(dataProvider.Tags, startNo, startTime, dataProvider.Interval, dataProvider.DataNum, dataStateExist, false);

			int gx = (int)(x * xScale);
			int gy = (int)(y * yScale);
			// For example, width 1200 and height 720 at scale 1 give a 1180 by 688 pane.
			int gw = (int)((width - 20) * xScale);						// right scrollbar width를 제외.
			int gh = (int)((height - 32) * yScale);						// bottom scrollbar height를 제외.
			GraphPane pane = new GraphPane(gx, gy, gw, gh, 0, FillMode.Solid, PColor.Black, PColor.LightGray, null, true);
					
			WaveForm wform = new WaveForm(pane);
			wform.Width = gw;
			wform.Height = gh;
			wform.Create(HorizontalAlignType.Left);
			// Background, splitter and scroll colors are forced to white, while the other colors
			// come from the last SetColor call.
			wform.SetColor(new PColor(255, 255, 255), foreColor, gridColor, cursorColor, new PColor(255, 255, 255), new PColor(255, 255, 255), markColor, predictColor);
			wform.SetDrawingFontSize(trendFontSize);
			wform.SetScrollbarSize(0);
			wform.SetMaxScale(1000000);
			wform.SetHistoryMode(true);
            wform.Setup(tmpDataProvider);
			wform.SetScale(true, xScale, yScale);
			wform.UpdateSetting(tmpDispSetting, groupNo, true);
			wform.SetActiveWaveNo(waveForm.GetActiveWaveNo());
			wform.ReqImageFunc = ReqImageFunc;
			wform.Arrange();

			// gridTime에 -가 아니면, 전체 페이지에 그릴 수 있게 ppl 설정.
			if (gridTime <= 0)
			{
				// Re-applied and re-arranged for the same reason as in PrintRange: capacity
				// depends on the final data per line.
				tmpDispSetting.groups[groupNo].dataPerLine = CalcSuitalbeDataPerLine(wform, dataProvider, startNo, endNo, xScale);
				wform.UpdateSetting(tmpDispSetting, groupNo, true);
				wform.SetActiveWaveNo(waveForm.GetActiveWaveNo());
				wform.Arrange();					
			}

			long startDataNo, endDataNo;
			wform.GetViewRangeCapacity(tmpDispSetting.groups[groupNo].dataPerLine, out startDataNo, out endDataNo);

			if (startNo + (endDataNo) > endNo)
			{
				pageEndDataNo = endNo;
			}
			else
			{
				pageEndDataNo = startNo + (endDataNo);
			}

			if (printOut == true)
			{
				// gridTime에 -가 아니면, 전체 페이지에 얼마나 차도록 그릴 수 있게 grid zoom값 적용.
				if (gridTime <= 0)
				{
					long viewSpanNo = endDataNo - startDataNo + 1;
					long printSpanNo = endNo - startNo + 1;

					double rate = (double)viewSpanNo / printSpanNo;
					wform.SetTrendGridZoom(wform.GetTrendGridZoom() * rate);
				}

				// Only this page's samples are copied, then all marks are added and the pane is
				// drawn into gr.
				for (long no = startNo; no <= pageEndDataNo; no++)
				{
					byte[] data = dataProvider.GetScanData(no);
					tmpDataProvider.AppendData(no, data);
				}

				foreach (MarkData mark in markDataMgr.GetMark(0, Int64.MaxValue))
				{
					wform.AppendMark(mark, false);
				}

				Print(pane, gr);
			}
		}

		public void Print2(DisplaySetting disSet, int activeWaveNo, Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo, double gridTime, out long pageEndDataNo, bool printOut = true, long cursorA = -1, long cursorB = -1, bool printMark = true)
		{
			// 시작 지점, 종료 지점 해당하는 Data No를 설정한다.
			DisplaySetting tmpDispSetting = DisplaySetting.Clone(disSet, true);
			// Cursors come from the arguments, and -1, the default, leaves them undrawn. The
			// cursor value readout is always turned off in the print.
			tmpDispSetting.groups[groupNo].cursorA = cursorA;
			tmpDispSetting.groups[groupNo].cursorB = cursorB;
			tmpDispSetting.groups[groupNo].viewStartDataNo = 0;
			tmpDispSetting.groups[groupNo].showCursorValue = false;

			// 페이지당 그리드를 설정한다.
			if (gridTime > 0)
			{
				// Grid 1 만큼에 해당하는 시간을 만들어야 한다.
				tmpDispSetting.groups[groupNo].dataPerLine = CalcPrintDataPerLine(xScale, gridTime, dataProvider.Interval);
			}
			else
			{
				tmpDispSetting.groups[groupNo].dataPerLine = 1;
			}

			DateTime startTime;
			dataProvider.GetTime(startNo, out startTime);

			bool dataStateExist = dataProvider.GetChannel(0).DataStatusExist;
			IDataProvider tmpDataProvider = new MemDataProvider(dataProvider.Tags, startNo, startTime, dataProvider.Interval, dataProvider.DataNum, dataStateExist, false);

			int gx = (int)(x * xScale);
			int gy = (int)(y * yScale);
			int gw = (int)((width - 20) * xScale);						// right scrollbar width를 제외.
			int gh = (int)((height - 32) * yScale);						// bottom scrollbar height를 제외.
			GraphPane pane = new GraphPane(gx, gy, gw, gh, 0, FillMode.Solid, PColor.Black, PColor.LightGray, null, true);

			WaveForm wform = new WaveForm(pane);
			wform.Width = gw;
			wform.Height = gh;
			wform.Create(HorizontalAlignType.Left);
			PColor ccolor = new PColor(255, 255, 255);
			wform.SetColor(ccolor, foreColor, gridColor, cursorColor, ccolor, ccolor, markColor, predictColor);
			wform.SetDrawingFontSize(trendFontSize);
			wform.SetScrollbarSize(0);
			wform.SetMaxScale(1000000);
			wform.SetHistoryMode(true);
            wform.Setup(tmpDataProvider);
			wform.SetScale(true, xScale, yScale);
			wform.UpdateSetting(tmpDispSetting, groupNo, true);
			// The active wave comes from the caller, not from the screen WaveForm.
			wform.SetActiveWaveNo(activeWaveNo);
			wform.ReqImageFunc = ReqImageFunc;
			wform.Arrange();

			// gridTime에 -가 아니면, 전체 페이지에 그릴 수 있게 ppl 설정.
			if (gridTime <= 0)
			{
				tmpDispSetting.groups[groupNo].dataPerLine = CalcSuitalbeDataPerLine(wform, dataProvider, startNo, endNo, xScale);
				wform.UpdateSetting(tmpDispSetting, groupNo, true);
				wform.SetActiveWaveNo(activeWaveNo);
				wform.Arrange();
			}

			long startDataNo, endDataNo;
			wform.GetViewRangeCapacity(tmpDispSetting.groups[groupNo].dataPerLine, out startDataNo, out endDataNo);

			if (startNo + (endDataNo) > endNo)
			{
				pageEndDataNo = endNo;
			}
			else
			{
				pageEndDataNo = startNo + (endDataNo);
			}

			if (printOut == true)
			{
				// gridTime에 -가 아니면, 전체 페이지에 얼마나 차도록 그릴 수 있게 grid zoom값 적용.
				if (gridTime <= 0)
				{
					long viewSpanNo = endDataNo - startDataNo + 1;
					long printSpanNo = endNo - startNo + 1;

					double rate = (double)viewSpanNo / printSpanNo;
					wform.SetTrendGridZoom(wform.GetTrendGridZoom() * rate);
				}

				for (long no = startNo; no <= pageEndDataNo; no++)
				{
					byte[] data = dataProvider.GetScanData(no);
					tmpDataProvider.AppendData(no, data);
				}

				// Marks can be left out of the print with printMark set to false; otherwise every
				// mark is added, as in Print.
				if (printMark)
				{
					foreach (MarkData mark in markDataMgr.GetMark(0, Int64.MaxValue))
					{
						wform.AppendMark(mark, false);
					}
				}

				Print(pane, gr);
			}
		}
		#endregion

		#region Public Event Handlers
		/// <summary>
		/// WaveForm에서 CursorChanged 이벤트 발생시 동작
		/// Cursor event 핸들러를 호출한다.
		/// </summary>
		public void OnCursorChanged(long cursorA, long cursorB)
		{
			// The cursor positions are passed straight through to CursorChangedEvent.
			if (CursorChangedEvent != null)
				CursorChangedEvent(cursorA, cursorB);
		}

		/// <summary>
		/// WaveForm에서 UpdateModeChanged 이벤트 발생시 동작
		/// UpdateMode event 핸들러를 호출한다.
		/// </summary>
		public void OnUpdateModeChanged(UpdateMode newMode)
		{
			// Pause raises PauseOnEvent and any other mode raises PauseOffEvent, each with this as
			// sender and null args. UpdateModeChangedEvent then fires in every case.
			if (newMode == UpdateMode.Pause)
			{
				if (PauseOnEvent != null)
					PauseOnEvent(this, null);
			}
			else
			{
				if (PauseOffEvent != null)
					PauseOffEvent(this, null);
			}
			if (UpdateModeChangedEvent != null)
				UpdateModeChangedEvent(newMode);
		}
		#endregion

		#region IMonitor impelmentation

        /// <summary>
        /// The provider and DPI scale come first, because the WaveForm needs both before it takes
        /// settings. Existing marks are then cleared from both stores, and groupNo and dispSetting
        /// are stored last for use by later print calls.
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
		{
			this.dataProvider = dataProvider;
			SetWaveFormScale();

            waveForm.Setup(dataProvider);
            waveForm.UpdateSetting(displaySetting, groupNo, true);

			// The delete callback is detached while old marks are cleared, so they never reach the
			// outer DeleteImageFunc, and then it is restored.
			var oldImageFunc = waveForm.DeleteImageFunc;
			waveForm.DeleteImageFunc = null;
			waveForm.DeleteMark(0, Int64.MaxValue);
			waveForm.DeleteImageFunc = oldImageFunc;
			markDataMgr.DeleteAll();
			this.groupNo = groupNo;
			this.dispSetting = displaySetting;

			// Plain assignment means that calling Setup again replaces these relays instead of
			// stacking them.
			waveForm.YAxisChanged = (s, e) =>
			{
				YAxisChanged?.Invoke(s, e);
			};
			waveForm.DisplaySettingChanging = (s, e) =>
			{
				DisplaySettingChanging?.Invoke(s, e);
			};
		}

		/// <summary>
		/// Start and Stop do nothing in this control.
		/// </summary>
		public void Start()
		{
		}

		public void Stop()
		{
		}

		public void UpdateData(bool flush = true)
		{
			waveForm.UpdateData(flush);
		}

        /// <summary>
        /// Only the WaveForm receives the new setting. The dispSetting and groupNo fields read by
        /// printing keep the values given to Setup.
        /// </summary>
        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
		{
            waveForm.UpdateSetting(setting, groupNo, flush);
		}

		public void UpdateCursor(long cursorA, long cursorB)
		{
			waveForm.UpdateCursor(cursorA, cursorB);
		}

		public void SetUpdateMode(UpdateMode mode)
		{
			waveForm.SetUpdateMode(mode);
		}

		public UpdateMode GetUpdateMode()
		{
			return waveForm.GetUpdateMode();
		}

		public void DrawAlarmAndData(Int64 startNo, Int64 endNo)
		{
			waveForm.DrawAlarmAndData(startNo, endNo);
		}

		public void SetActiveWaveNo(Int32 waveNo)
		{
			// Redraws immediately so the new active wave shows at once.
			waveForm.SetActiveWaveNo(waveNo);
            waveForm.Display();
		}

		private void SetWaveFormScale()
		{
			using (Graphics gr = this.CreateGraphics())
			{
				// Scale is relative to 96 DPI, so a 144 DPI display gives 1.5 on each axis.
				double scaleX = (double)gr.DpiX / 96.0;
				double scaleY = (double)gr.DpiY / 96.0;

				waveForm.SetScale(false, scaleX, scaleY);
			}
		}


		#endregion
	}
}

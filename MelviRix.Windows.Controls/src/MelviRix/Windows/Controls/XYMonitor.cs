/*
 * A WinForms control that shows XY waveforms by handing almost every IMonitor call to one
 * XYWaveForm, built in the constructor on the base control's pane. Setup stores the data provider,
 * display setting and group number. PrintRange and PrintToRangeImage read those fields, so Setup
 * must run before either is used. For printing, a second, throwaway XYWaveForm is built on its own
 * GraphPane. It uses a copied display setting, a fixed light colour scheme and a MemDataProvider
 * filled from the live provider. Zone-type, Y-axis and display-setting notifications from the wave
 * form are passed on through this control's own public handler fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Graph.XY;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Windows.Controls
{
    public class XYMonitor : GraphControl, MelviRix.Data.Core.IMonitor
    {
        /// <summary>
        /// Assigned in the constructor and used by every drawing call; the property getters below
        /// fall back to defaults while it is still null.
        /// </summary>
        XYWaveForm waveForm = null;		// 波形表示
		/// <summary>
		/// Set only by Setup; PrintRange and PrintToRangeImage use it without a null check.
		/// </summary>
		IDataProvider dataProvider;
		/// <summary>
		/// Kept from Setup and used for printing; later UpdateSetting calls go to the wave form
		/// only and do not replace this reference.
		/// </summary>
		DisplaySetting dispSetting;
		int groupNo;

        /// <summary>
        /// The relays read these fields each time they fire, so handlers attached after
        /// construction or Setup are still reached.
        /// </summary>
        public EventHandler ZoneTypeChanged;
        public EventHandler YAxisChanged;
        public EventHandler DisplaySettingChanging;

		/// <summary>
		/// RGB copies of the last colours given to SetColor; only the predict colour keeps its
		/// alpha.
		/// </summary>
		private MelviRix.Platform.PColor backColor;
		private MelviRix.Platform.PColor foreColor;
		private MelviRix.Platform.PColor gridColor;
		private MelviRix.Platform.PColor cursorColor;
		private MelviRix.Platform.PColor splitterColor;
		private MelviRix.Platform.PColor scrollColor;
		private MelviRix.Platform.PColor markColor;
		private MelviRix.Platform.PColor predictColor;

        /// <summary>
        /// Reads false while no wave form exists; writing goes through SetHistoryMode rather than a
        /// plain property.
        /// </summary>
        public bool IsHistoryWave
        {
            get
            {
                bool returnValue = false;

                if (waveForm != null)
                    returnValue = waveForm.IsHistoryWave;

                return returnValue;
            }
            set
            {
                if (waveForm != null)
                    waveForm.SetHistoryMode(value);
            }
        }

        /// <summary>
        /// Y軸水平位置設定プロパティ
        /// </summary>
        public HorizontalAlignType YAxisAlign
        {
            get
            {
                // default(HorizontalAlignType) is the enum's zero value, returned when there is no
                // wave form.
                HorizontalAlignType returnValue = default(HorizontalAlignType);

                if (waveForm != null)
                    returnValue = waveForm.YAxisAlign;

                return returnValue;
            }
            set
            {
                if (waveForm != null)
                    waveForm.YAxisAlign = value;
            }
        }

        /// <summary>
        /// グループ名表示設定プロパティ
        /// </summary>
        public bool IsGroupNameVisible
        {
            get
            {
                bool returnValue = false;

                if (waveForm != null)
                    returnValue = waveForm.IsGroupNameVisible;

                return returnValue;
            }
            set
            {
                if (waveForm != null)
                    waveForm.IsGroupNameVisible = value;
            }
        }


		public XYMonitor()
			: base()
		{
			// pane comes from the GraphControl base, so the wave form draws onto this control's
			// surface.
			this.waveForm = new XYWaveForm(pane);
			// The wave form exists at this point, so YAxisAlign returns its own current alignment,
			// which is passed back into Create.
			this.waveForm.Create(this.YAxisAlign);

            // UserPaint and AllPaintingInWmPaint together with DoubleBuffer draw off-screen and
            // skip the separate background erase, which avoids flicker on redraw.
            this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint, true);
            this.SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(System.Windows.Forms.ControlStyles.DoubleBuffer, true);
            // Forwards the wave form's zone change with the original sender; nothing is raised
            // while no handler is attached.
            this.waveForm.ZoneTypeChanged += (s, args) =>
            {
                if (ZoneTypeChanged != null)
                {
                    this.ZoneTypeChanged(s, args);
                }
            };
		}

		#region IMonitorメソッド


        public void Destroy()
        {
            this.waveForm.Destroy();
        }


		public void ZoomIn()
		{
			this.waveForm.ZoomIn();
		}


		public void ZoomOut()
		{
			this.waveForm.ZoomOut();
		}


        public void SetZoom(int scale)
        {
        }


		public void AppendMark(int markNo, Int64 group, string mark, bool flush = true)
		{
		}


        public void AppendMark(int markNo, Int64 group, Int64 dataNo, string mark, bool flush = true)
        {
        }


		public void DeleteMark(int group, Int64 start, Int64 end)
		{
		}


		public void UpdateMark(MarkBase mark, Int64 dataNo, string param)
		{
		}


		public void DeleteMark(MarkBase mark)
		{
		}


		public void SetDefaultMark(string mark)
		{
		}


        public void SetYAxisZone(ZoneType zoneType)
        {
            this.waveForm.SetYAxisZone(zoneType);
			// Display redraws straight away so the new zone shows without waiting for a data
			// update.
			this.waveForm.Display();
        }


        public void SetLineWidth(int lineWidth)
        {
			// As with SetYAxisZone, the width change is followed by an immediate Display.
			this.waveForm.SetLineWidth(lineWidth);
			this.waveForm.Display();
        }


        public void ZoomInYAxis()
        {
            this.waveForm.ZoomInYAxis();
        }


        public void ZoomOutYAxis()
        {
            this.waveForm.ZoomOutYAxis();
        }


		public void SetLimitMode(bool limit)
		{
			this.waveForm.SetLimitMode(limit);
		}


		public int AutoZoomXAxis(bool useCursor = true)
		{
            return 0;
		}


		public void HideCursor()
		{
			this.waveForm.HideCursor();
		}


		public void SetColor(Color back, Color fore, Color grid, Color cursor, Color splitter, Color scroll, Color mark, Color predict)
		{
			// Every colour drops its alpha except predict, which passes A as well, so only the
			// prediction overlay can be translucent.
			this.waveForm.SetColor(
				new MelviRix.Platform.PColor(back.R, back.G, back.B),
				new MelviRix.Platform.PColor(fore.R, fore.G, fore.B),
				new MelviRix.Platform.PColor(grid.R, grid.G, grid.B),
				new MelviRix.Platform.PColor(cursor.R, cursor.G, cursor.B),
				new MelviRix.Platform.PColor(splitter.R, splitter.G, splitter.B),
				new MelviRix.Platform.PColor(scroll.R, scroll.G, scroll.B),
				new MelviRix.Platform.PColor(mark.R, mark.G, mark.B),
				new MelviRix.Platform.PColor(predict.A, predict.R, predict.G, predict.B)
			);

			//・・・暫定処理・・・
			this.backColor = new Platform.PColor(back.R, back.G, back.B);
			this.foreColor = new Platform.PColor(fore.R, fore.G, fore.B);
			this.gridColor = new Platform.PColor(grid.R, grid.G, grid.B);
			this.cursorColor = new Platform.PColor(cursor.R, cursor.G, cursor.B);
			this.splitterColor = new Platform.PColor(splitter.R, splitter.G, splitter.B);
			this.scrollColor = new Platform.PColor(scroll.R, scroll.G, scroll.B);
			this.markColor = new Platform.PColor(mark.R, mark.G, mark.B);
			this.predictColor = new Platform.PColor(predict.A, predict.R, predict.G, predict.B);
		}


		/// <summary>
		/// Kept so PrintRange can give its print wave form the same font size as the screen.
		/// </summary>
		private int trendFontSize = 12;
		private int trendScrollbarSize = 16;


		public void SetFontSize(int fontSize)
		{
			this.waveForm.SetDrawingFontSize(fontSize);
			this.trendFontSize = fontSize;
		}


		public void SetScrollbarSize(int size = 16)
		{
			this.waveForm.SetScrollbarSize(size);
			this.trendScrollbarSize = size;
		}


		public void GetCursor(out Int64 cursorA, out Int64 cursorB)
		{
			this.waveForm.GetCursor(out cursorA, out cursorB);
		}


        public void Reset()
        {
            this.waveForm.Reset();
		}


		public void SetMinScale(int scale)
		{
		}


		public void SetMaxScale(int scale)
		{
		}


		/// <summary>
		/// アラームのレンジ表示を行うか
		/// </summary>
		/// <param name="show">true=表示する、false=しない</param>
		public void ShowAlarm(bool show)
		{
		}


		public void ShowCursorValue(bool visible)
		{
		}


		public int GetScale()
		{
            // The scale reported to callers is the wave form's number of data points per line.
            return waveForm.GetDataPerLine();
		}


		public void UpdateRangePos(Int64 rangeA, Int64 rangeB)
		{
		}


		public void SetViewStartDataNo(Int64 dataNo)
		{
		}


		public void GetViewRange(out Int64 rangeA, out Int64 rangeB)
		{
			// Both range ends always come back as 0.
			rangeA = 0;
			rangeB = 0;
		}


		public void GetYAxisDisplayRange(int waveNo, out double yMin, out double yMax)
		{
			// Always reports a fixed range of 0 to 100, whatever waveNo is.
			yMin = 0;
			yMax = 100;
		}



		public Bitmap PrintToImage2(double ratio = 1)
		{
			return null;
		}


        public Bitmap PrintToImage2(DisplaySetting disSet, int activeWaveNo, int bmWidth, int bmHeight, Int64 startNo, Int64 endNo, bool printMark = true)
		{
            return null;
		}



        // 暫定的に用意
        public void PrintToChartImage(DisplaySetting disSet, int bmWidth, int bmHeight, Int64 startNo, Int64 endNo, string[] tripNames, double[] tripValues, string imgPath)
        {
        }


        #region Plot
        public Bitmap PrintToRangeImage(int bmWidth = 0, int bmHeight = 0)
        {
			// If either dimension is zero or negative, both are replaced, giving a 1200x720 image.
			if (bmWidth <= 0 || bmHeight <= 0)
			{
				bmWidth = 1200;
				bmHeight = 720;
			}

			// 32bpp ARGB at 96 DPI, so with the scale of 1 passed to PrintRange one drawing unit
			// is one pixel.
			Bitmap bm = new Bitmap(bmWidth, bmHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			bm.SetResolution(96, 96);

			using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(bm))
			{
				gr.PageUnit = GraphicsUnit.Pixel;
				// The range to print comes from the current group's cursors in the stored display
				// setting.
				var rangeA = this.dispSetting.groups[groupNo].cursorA;
				var rangeB = this.dispSetting.groups[groupNo].cursorB;
				// A negative or unset cursor, or two equal cursors, prints everything the provider
				// holds. Example: with OriginNo 100 and NextNo 500 the range is 100 to 499.
				if (rangeA < 0 || rangeB < 0 || rangeA == rangeB)
				{
					rangeA = dataProvider.OriginNo;
					rangeB = dataProvider.NextNo - 1;
				}
				else
				{
					// Reversed cursors are swapped, then clamped to the stored data. Example:
					// A=600 and B=50 with origin 100 and next 500 become 50..600, then 100..499.
					if (rangeA > rangeB)
					{
						var sq = rangeA;
						rangeA = rangeB;
						rangeB = sq;
					}
					if (rangeA < dataProvider.OriginNo)
						rangeA = dataProvider.OriginNo;
					if (rangeB > dataProvider.NextNo - 1)
						rangeB = dataProvider.NextNo - 1;
				}
				Int64 newrangeB;
                // Draws at scale 1 from the top-left corner. gridTime 0 triggers the repeated
                // setup pass in PrintRange. The returned end number is not used.
                PrintRange(gr, 1, 1, 0, 0, bmWidth, bmHeight, rangeA, rangeB, 0d, out newrangeB);
			}
			return bm;
        }
        #endregion


		/// <summary>
		/// Builds a separate wave form sized to the scaled rectangle and fills a memory provider
		/// with scans startNo through endNo inclusive. When printOut is true it draws that pane
		/// onto gr. The live wave form and its provider are only read. pageEndDataNo is always set
		/// to endNo.
		/// </summary>
		public void PrintRange(Graphics gr, float xScale, float yScale, int x, int y, int width, int height, Int64 startNo, Int64 endNo, double gridTime, out Int64 pageEndDataNo, bool printOut = true)
		{
			DisplaySetting ds;
			//一度印刷用waveformを作る
			ds = DisplaySetting.Clone(this.dispSetting, true);
			// Cursors and view position are reset on the copy rather than on this.dispSetting. The
			// copy has both cursors hidden, the view starting at 0 and one data point per line.
			ds.groups[groupNo].cursorA = -1;
			ds.groups[groupNo].cursorB = -1;
			ds.groups[groupNo].viewStartDataNo = 0;
			ds.groups[groupNo].dataPerLine = 1;
			DateTime startTime;
			// The start time of startNo seeds the memory provider, so the printed time axis starts
			// at the first printed scan.
			this.dataProvider.GetTime(startNo, out startTime);
            // Reads channel 0 only, so the provider must have at least one channel.
            bool isDataStatusExist = this.dataProvider.GetChannel(0).DataStatusExist;
			// It starts empty and receives data only in the printOut loop below.
			IDataProvider prd = new MemDataProvider(dataProvider.Tags, startNo, startTime, this.dataProvider.Interval, this.dataProvider.DataNum, isDataStatusExist, false);
			// Page coordinates are scaled and truncated to ints. Example: width 1200 at xScale 1.5
			// gives 1800.
			int x2 = (int)(x * xScale);
			int y2 = (int)(y * yScale);
			int width2 = (int)(width * xScale);
			int height2 = (int)(height * yScale);
			GraphPane graphPane = new GraphPane(x2, y2, width2, height2,
					0, Platform.FillMode.Solid, Platform.PColor.Black, Platform.PColor.LightGray,
					null, true);
			// This local shadows the field, so the active wave number is read explicitly through
			// this.waveForm.
			XYWaveForm waveForm = new XYWaveForm(graphPane);
			waveForm.Width = width2;
			waveForm.Height = height2;
			waveForm.Create(YAxisAlign);
			waveForm.SetColor(new Platform.PColor(255, 255, 255),					//背景色白
				new Platform.PColor(0x22, 0x22, 0x22),  //文字color 22,22,22
				new Platform.PColor(0xA0, 0xA0, 0xA0),  //グリッド線
				new Platform.PColor(0x00, 0x00, 0xFF),  //青色
				new Platform.PColor(0x88, 0x88, 0x88),  //グレー
				new Platform.PColor(0xaa, 0xaa, 0xaa),  //スクロール背景
				new Platform.PColor(0xFF, 0x66, 0x00),  //オレンジ
				new Platform.PColor(0x7f, 0x7f, 0x7f, 0x7f));  //半透明（予測カーソル）

			waveForm.SetDrawingFontSize(this.trendFontSize);
			// A scrollbar size of 0 keeps scroll space out of the printed image.
			waveForm.SetScrollbarSize(0);
			waveForm.SetHistoryMode(true);				//HistoryModeを active
			waveForm.Setup(prd);
			waveForm.SetScale(false, xScale, yScale);
			waveForm.UpdateSetting(ds, groupNo, false);
			waveForm.SetActiveWaveNo(this.waveForm.GetActiveWaveNo());
			waveForm.Arrange();
            // When gridTime is zero or negative, the setting, active-wave and arrange steps run a
            // second time.
            if (gridTime <= 0)
            {
                waveForm.UpdateSetting(ds, groupNo, false);
                waveForm.SetActiveWaveNo(this.waveForm.GetActiveWaveNo());
                waveForm.Arrange();
            }
			pageEndDataNo = endNo;
			if (printOut)
			{
				// Scans are copied one at a time from the live provider into the memory provider
				// before the pane is drawn.
				for (var i = startNo; i <= pageEndDataNo; i++)
				{
					byte[] buf = dataProvider.GetScanData(i);
					prd.AppendData(i, buf);
				}
				// Print draws the print pane onto gr. When printOut is false nothing is drawn and
				// the memory provider stays empty.
				Print(graphPane, gr);
			}
		}


        /// <summary>
        /// 演算デバイス上書きデータ表示時にX軸に適用するWaveNoをセット,-1=Off
        /// </summary>
        /// <param name="waveIndex"></param>
        public void SetXAxisWaveIndex(int waveIndex)
        {
            this.waveForm.SetXAxisWaveIndex(waveIndex);
        }

        /// <summary>
        /// 現在のX軸WaveIndexを戻す.
        /// </summary>
        /// <returns></returns>
        public int GetXAxisWaveIndex()
        {
            return this.waveForm.GetXAxisWaveIndex();
        }
        #endregion


        #region イベント
        public void OnCursorChanged(Int64 cursorA, Int64 cursorB)
        {
        }


		public void OnUpdateModeChanged(UpdateMode newMode)
		{
		}
        #endregion


        #region IMonitorメソッド
        public void Setup(MelviRix.Data.Core.IDataProvider dataProvider, MelviRix.Data.Core.DisplaySetting displaySetting, int groupNo)
        {
			// Order matters: the DPI scale is set before the wave form gets the provider, and the
			// settings are applied afterwards.
			this.dataProvider = dataProvider;
			this.SetWaveFormScale();
			this.waveForm.Setup(dataProvider);
			this.waveForm.UpdateSetting(displaySetting, groupNo);
			// Group number and display setting are stored only here and read later when printing.
			this.groupNo = groupNo;
			this.dispSetting = displaySetting;
            // Plain assignment replaces any earlier relay, so calling Setup again does not stack
            // handlers.
            this.waveForm.YAxisChanged = (s, e) => { if (YAxisChanged != null) YAxisChanged(s, e); };
            this.waveForm.DisplaySettingChanging = (s, e) => { if (DisplaySettingChanging != null) DisplaySettingChanging(s, e); };
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void UpdateData(bool flush = true)
        {
			this.waveForm.UpdateData(flush);
        }

        public void UpdateSetting(MelviRix.Data.Core.DisplaySetting setting, int groupNo, bool flush = true)
        {
            this.waveForm.UpdateSetting(setting, groupNo, flush);
        }

        public void UpdateCursor(Int64 cursorA, Int64 cursorB)
        {
			this.waveForm.UpdateCursor(cursorA, cursorB);
        }

        public void SetUpdateMode(UpdateMode mode)
        {
        }

        public UpdateMode GetUpdateMode()
        {
			// Always reports FixData, whatever was passed to SetUpdateMode.
			UpdateMode mode = UpdateMode.FixData;
            return mode;
        }


		public void DrawAlarmAndData(Int64 startNo, Int64 endNo)
		{
		}


		/// <summary>
		/// アクティブな波形をセットする
		/// </summary>
		/// <param name="waveNo">WaveNo</param>
		public void SetActiveWaveNo(int waveNo)
		{
			this.waveForm.SetActiveWaveNo(waveNo);
			this.waveForm.Display();
		}
		#endregion


		#region プライベートメソッド

		/// <summary>
		/// 波形表示の拡大率を設定する
		/// </summary>
		private void SetWaveFormScale()
		{
			// Graphics from CreateGraphics gives this control's real DPI and is released by the
			// using block.
			using (Graphics gr = this.CreateGraphics())		//各コントロールで Graphics を使用
			{
				// Float division against the 96 DPI baseline. Example: 144 DPI gives 1.5.
				double sx = gr.DpiX / 96;	//通常は1.0
				double sy = gr.DpiY / 96;	//通常は1.0
				this.waveForm.SetScale(false, sx, sy);
			}
		}
		#endregion
    }
}

/*
 * Converts between sample numbers and pixel positions on a trend graph's time axis, and draws that
 * axis with time labels, dotted grid lines, a date and a scale badge. The signed dataPerLine field
 * drives every conversion. When it is positive, that many samples share one pixel; otherwise each
 * sample spans -dataPerLine pixels, and Zoom is applied on top in both cases. CalcParameter turns
 * the parent graph's scroll offset into axisMin/axisMax in seconds, and the drawing and grid
 * methods read those values. SetDataPerLine and SetInterval choose the grid step through CalcGrid
 * or CalcPrintGrid, and that choice in turn sets the unit text.
 */
using System;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using MelviRix.Platform;
using Drawer = MelviRix.Platform.Drawer;
using MelviRix.Platform.Drawer;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Resources;
using System.Reflection;

namespace MelviRix.Graph.Trend
{
	/// <summary>
	/// Needs a parent that is a TrendGraph, because the scroll, conversion and mode-toggle code all
	/// cast parent to that type.
	/// </summary>
	public class TrendAxis : XAxis
	{
		/// <summary>
		/// Candidate grid steps in seconds for on-screen drawing. CalcGrid takes the largest entry
		/// not above the raw step and floors the step to a multiple of that entry.
		/// </summary>
		static double[] grids =
		{
			0.00001,
			0.00002,
			0.00005, 
			0.0001,
			0.0002,
			0.0005, 
			0.001,
			0.002,
			0.005, 
			0.01,
			0.02,
			0.05, 
			0.1,
			0.2,
			0.5,
			1,
			5,
			10,
			15,
			30,		
			60,	// 1分
			300,	// 5分
			600,	// 10分
			900,	// 15分
			1800,	// 30分
			3600,	// 1時間
			43200,	// 12時間
			86400	// 1日
		};
		
		/// <summary>
		/// Print counterpart of grids, with a coarser 0.01 s minimum and a 20-minute step.
		/// </summary>
		static double[] printGrids =
		{
			0.01,
			0.02,
			0.05, 
			0.1,
			0.2,
			0.5, 
			1,
			2,
			5,
			10,
			20,		
			30,
			60,	// 1分
			300,	// 5分
			600,	// 10分
			1200,	// 20分
			1800,	// 30分
			3600,	// 1時間
			43200,	// 12時間
			86400	// 1日
		};

		protected int dataPerLine;	//横1ドット当たりのデータ数（1以下なら時間幅）
		/// <summary>
		/// Origin time as seconds since midnight of originDate. It is added to the axis range only
		/// in Absolute mode.
		/// </summary>
		protected double origin;
		protected DateTime originDate;
		/// <summary>
		/// Seconds between consecutive samples; it scales every axis value from samples to seconds.
		/// </summary>
		protected double interval;
		/// <summary>
		/// Sample number at the left edge. In Relative mode the axis range is shifted by
		/// originDataNo * interval.
		/// </summary>
		protected long originDataNo;
		protected TimeMode dispMode;

		public int DataPerLine
		{
			get { return dataPerLine; }
		}

		// ズーム倍率
		public double Zoom { get; set; } = 1;

		// グラフのタイトル
		public string Title { get; set; } = "";

		/// <summary>
		/// Defaults are one sample per pixel, a 1 s interval and Absolute mode. axisGrid is not
		/// computed until SetDataPerLine or SetInterval runs.
		/// </summary>
		public TrendAxis(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0)
		: base(parent, x, y, width, height)
		{
			dataPerLine = 1;
			origin = 0;
			originDate = DateTime.Now;
			originDataNo = 0;
			interval = 1;
			dispMode = TimeMode.Absolute;
		}

		public override void DrawPrivate(object dc)
		{
			// The range is recomputed first because scroll, Width or Zoom may have changed since
			// the last draw.
			CalcParameter();

			Rectangle r = default(Rectangle);
			GetLocation(out r);
			var bkcol = GetBackground();
			Drawer.DrawIF.FillRectangle(dc, bkcol, r);

			//リサイズ対応
			Rectangle r1 = new Rectangle(r.Left, r.Top, r.Width, majorGridLength);
			// Bottom strip that holds the start date on the left and the scale badge on the right.
			Rectangle r2 = new Rectangle(r.Left, r.Bottom - XS(35), Width, XS(20));//rect of date

			// 絶対時間か相対時間か
			if (dispMode == TimeMode.Absolute)
			{
				// X軸の表示
				if (axisGrid < 0.001)
				{
					// The label style follows axisGrid: below 1 ms, below 10 ms, below 1 s, below
					// 1 h, below 1 day, or whole dates. For example, a 300 s grid uses DrawTimes.
					AxisDrawHelper.DrawMillTimes(dc, r1.Left, r1.Bottom, Width, originDate, axisMin, axisMax,
						 axisGrid, ForeColor, FontSize);
				}
				else if (axisGrid < 0.01)
				{
					AxisDrawHelper.DrawSecondMillTimes(dc, r1.Left, r1.Bottom, Width, originDate, axisMin, axisMax,
					 axisGrid, ForeColor, FontSize);
				}
				else if (axisGrid < 1)
				{
					AxisDrawHelper.DrawDetailTimes(dc, r1.Left, r1.Bottom, Width, originDate, axisMin, axisMax,
					 axisGrid, ForeColor, FontSize);
				}
				else if (axisGrid < 3600)
				{
					AxisDrawHelper.DrawTimes(dc, r1.Left, r1.Bottom, Width, originDate, axisMin, axisMax,
					 axisGrid, ForeColor, FontSize);
				}
				else if (axisGrid < 86400)
				{
					AxisDrawHelper.DrawDateTimes(dc, r1.Left, r1.Bottom, Width, originDate, axisMin, axisMax,
					 axisGrid, ForeColor, FontSize);
				}
				else
				{
					AxisDrawHelper.DrawDates(dc, r1.Left, r1.Bottom, Width, originDate, axisMin, axisMax,
					 axisGrid, ForeColor, FontSize);
				}

				TimeSpan ts;
				// The date shown is originDate moved forward by axisMin seconds, so it is the date
				// at the left edge. FontSize * 96 / 72 converts points to pixels at 96 dpi, so 9
				// pt places it 12 + 2 pixels down.
				AxisDrawHelper.GetTimeSpan(axisMin, out ts);
				DateTime bd = originDate + ts;
				AxisDrawHelper.DrawDate(dc, r2.Left + 1, r2.Top + XS((int)Math.Round(FontSize * 96.0 / 72) + 2),
					    ForeColor, bkcol, FontSize, bd);
			}
			else
			{
				// Relative labels are elapsed seconds, shifted by originDataNo's time offset.
				AxisDrawHelper.DrawRelativeTimes(dc, r1.Left, r1.Bottom, Width,
						axisMin + originDataNo * interval, axisMax + originDataNo * interval,
						axisGrid, ForeColor, FontSize);
			}

			// 垂直線の表示
			if (dispMode == TimeMode.Absolute)
			{
				Drawer.DrawIF.DrawVerticalLines(dc, r1, 
					axisMin, axisMax, axisGrid, DashStyle.Dot, ForeColor);
			}
			else
			{
				Drawer.DrawIF.DrawVerticalLines(dc, r1, 
					axisMin + originDataNo * interval, axisMax + originDataNo * interval,
					axisGrid, DashStyle.Dot, ForeColor);
			}

			Drawer.DrawIF.DrawLine(dc, new Point(r.Left, r.Top), new Point(r.Right, r.Top), ForeColor);

			// 横1ドット当たりのデータ数表示
			if (Width > 120 && !isPrint)
			{
				// The scale badge appears only on screen and only on axes wider than 120 pixels;
				// the label needs more than 310.
				DrawScaleText(dc, r2.Right - 2, r2.Top + XS((int)Math.Round(FontSize  * 96.0 / 72) + 2), this.dataPerLine);
			}

			// ラベルの描画
			if (Width > 310)
			{
				DrawLabel(dc);
			}
		}

		public override void DrawGrid(object dc, int pos00, int pos01, PColor color)
		{
			// A zero-height axis draws no grid into the plot area.
			if (Height == 0)
			{
				return;
			}

			CalcParameter();
			Rectangle r = default(Rectangle);
			GetLocation(out r);

			if (dispMode == TimeMode.Absolute)
			{
				// These are the same dotted verticals as on the axis, but spanning the plot rows
				// pos00..pos01.
				Drawer.DrawIF.DrawVerticalLines(dc, r.Left, pos00, r.Right - 1, pos01, 
					axisMin, axisMax, axisGrid, DashStyle.Dot, color);
			}
			else
			{
				Drawer.DrawIF.DrawVerticalLines(dc, r.Left, pos00, r.Right - 1, pos01,
					axisMin + originDataNo * interval, axisMax + originDataNo * interval,
					axisGrid, DashStyle.Dot, color);
			}
		}

		public override int GetX(long no, ref DataStatus status)
		{
			// The screen x is the virtual x minus the horizontal scroll offset plus the axis's own
			// X.
			return GetVX(no, ref status) -
				(int)((TrendGraph)this.parent).scroll.viewPointX + X;
		}

		public override void GetDrawArea(out long start, out long end)
		{
			Scroll scroll = ((TrendGraph)this.parent).scroll;
			long origin = GetOriginNo();

			if (dataPerLine > 0)
			{
				// Example: viewPointX 100, dataPerLine 4, Zoom 1, viewport width 500 and origin 0
				// give samples 400 to 2400.
				start = (long)(scroll.viewPointX * dataPerLine / Zoom) + origin;
				end = start + (long)(scroll.Width * dataPerLine / Zoom);
			}
			else
			{
				start = (long)(scroll.viewPointX / -dataPerLine / Zoom) + origin;
				// The +1 includes the sample that is only partly visible at the right edge.
				end = (long)((scroll.viewPointX + scroll.Width) / -dataPerLine / Zoom) + 1 + origin;
			}
		}

		public override void GetDrawArea(int vx0, int vx1, out long start, out long end)
		{
			long origin = GetOriginNo();

			// The pixel span is widened by one on each side, never below 0, so that partly covered
			// samples are included.
			if (vx0 > 0)
			{
				vx0--;
			}
			else
			{
				vx0 = 0;
			}
			vx1++;

			if (dataPerLine > 0)
			{
				start = (long)(vx0 * dataPerLine / Zoom) + origin;
				// The end is pushed by dataPerLine - 1 so that the last pixel's whole bucket is
				// covered.
				end = (long)((vx1 + 1) * dataPerLine / Zoom) + origin + dataPerLine - 1;

				// The start steps back one bucket unless it lies within the first bucket. Example:
				// vx0 10 becomes 9, and with dataPerLine 4 the start is 36, which becomes 32.
				if (start < dataPerLine)
				{
					start = 0;
				}
				else if (start > origin)
				{
					start -= dataPerLine;
				}
			}
			else
			{
				start = (long)(vx0 / -dataPerLine / Zoom) + origin;
				end = (long)(vx1 / -dataPerLine / Zoom) + origin + 1;
			}
		}

		// X座標よりデータNoを求める
		public override long GetDataNo(long vx)
		{
			long origin = GetOriginNo();

			if (vx < 0)
			{
				// Positions left of zero map to the first sample.
				vx = 0;
			}

			long no;
			if (dataPerLine > 0)
			{
				no = (int)(vx * dataPerLine / Zoom) + origin;
			}
			else
			{
				// Adding half a sample width makes the result round to the nearest sample.
				// Example: dataPerLine -10 and vx 16 give (16 + 5) / 10, which is sample 2.
				no = (int)((vx - dataPerLine / 2) / -dataPerLine / Zoom) + origin;
			}

			return no;
		}

		public override void CalcParameter()
		{
			Scroll scroll = ((TrendGraph)this.parent).scroll;
			long viewPointX = 0;

			if (scroll != null)
			{
				// Without a scroll the axis starts at its left edge.
				viewPointX = scroll.viewPointX;
			}

			if (dataPerLine > 0)
			{
				// In bucket mode the half-bucket term centres axisMin on the bucket's midpoint.
				// Example: viewPointX 10, dataPerLine 4, interval 0.5 and Zoom 1 give 0.5 * (40 +
				// 1.5) = 20.75, and with Width 101 axisMax is 220.75.
				axisMin = interval * (viewPointX * dataPerLine / Zoom + (dataPerLine - 1.0) / 2.0);
				axisMax = axisMin + interval * (Width - 1.0) * dataPerLine / Zoom;
			}
			else
			{
				axisMin = interval * ((double)viewPointX / (-dataPerLine) / Zoom);
				axisMax = axisMin + interval * (Width - 1.0) / -dataPerLine / Zoom;
			}

			if (dispMode == TimeMode.Absolute)
			{
				// Absolute mode turns offsets into seconds since midnight of originDate.
				axisMin += origin;
				axisMax += origin;
			}
		}

		public override void SetSize(int width, int height)
		{
			this.Width = width;
			this.Height = height;

			// The range is recomputed because axisMax depends on Width.
			CalcParameter();

			return;
		}

		public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
		{
			base.MouseDown(button, point, gesture);
			if (gesture != null)
			{
				if (gesture is TapGesture)
				{// タップモードなら時間モード(表示モード?)を変更（抜けが無く一つしかない時間モード変更手段と思われるため）
					this.ChangeTimeMode();
					return;
				}
			}

			return;
		}

		/// <summary>
		/// 横一ドット当たりのデータ数設定
		/// </summary>
		/// <param name="dataPerLine">ドットあたりのデータ数。1以下なら横一ドット当たりの表示幅（秒）</param>
		public virtual void SetDataPerLine(int dataPerLine)
		{
			// isPrint selects which grid table the step is snapped to.
			this.dataPerLine = dataPerLine;

			if (!isPrint)
			{
				CalcGrid();
			}
			else
			{
				CalcPrintGrid();
			}

			return;
		}

		/// <summary>
		/// データ間隔設定
		/// </summary>
		/// <param name="interval">刻み幅（秒）</param>
		public void SetInterval(double interval)
		{
			this.interval = interval;

			// Sub-millisecond intervals snap the current origin instant (originDate plus origin
			// seconds) to the sample spacing.
			if (0 < interval && interval < 0.001)
			{
				AdjustOriginTimeForHighSampleRate(interval, originDate.AddSeconds(origin));
			}

			if (!isPrint)
			{
				CalcGrid();
			}
			else
			{
				CalcPrintGrid();
			}
		}

		/// <summary>
		/// 原点の時間を設定
		/// </summary>
		/// <param name="time"></param>
		public virtual void SetOrigin(DateTime time)
		{
			DateTime originDate;
			// The time is split into its midnight and its seconds of day. Example: 13:05:30.250
			// gives origin 47130.25.
			TimeSpan span = new TimeSpan(0, time.Hour, time.Minute, time.Second, time.Millisecond);

			originDate = time - span;

			this.originDate = originDate;
			this.origin = 3600 * time.Hour + 60 * time.Minute + time.Second
				+ time.Millisecond / 1000.0;

			if (0 < interval && interval < 0.001)
			{
				AdjustOriginTimeForHighSampleRate(interval, time);
			}

			return;
		}

		public void SetOriginNo(long no)
		{
			originDataNo = no;
		}

		public virtual long GetOriginNo()
		{
			long origin;

			if (dataPerLine > 0)
			{
				// Rounds originDataNo up to a bucket boundary. Example: 10 with dataPerLine 4
				// gives 12.
				origin = (originDataNo + dataPerLine - 1) / dataPerLine * dataPerLine;
			}
			else
			{
				origin = originDataNo;
			}

			return origin;
		}

		public virtual long GetOriginPos()
		{
			long pos = 0;
			long origin = GetOriginNo();

			if (dataPerLine > 0)
			{
				// Pixel of the origin: 12 / 4 = 3 in bucket mode, or no * -dataPerLine otherwise.
				pos = origin / dataPerLine;
			}
			else
			{
				pos = origin * (-dataPerLine);
			}

			return pos;
		}

		public virtual void SetDispMode(TimeMode dispMode)
		{
			this.dispMode = dispMode;

			// The label and unit strings both depend on the mode, so both are rebuilt.
			SetupLabel();
			SetupUnit();
		}

		public TimeMode GetDispMode()
		{
			return dispMode;
		}

		public virtual long GetStartNo(long start)
		{
			if (start < 0)
			{
				start = 0;
			}

			if (dataPerLine > 0)
			{
				// The start is floored to a bucket and then moved back one more. Example: 10 with
				// dataPerLine 4 gives 8, then 4; anything below one bucket gives 0. In expansion
				// mode only negatives change.
				start = ((start / dataPerLine) * dataPerLine);
				if (start < dataPerLine)
				{
					start = 0;
				}
				else
				{
					start -= dataPerLine;
				}
			}

			return start;
		}

		/// <summary>
		/// データNoよりＸ座標を求める。
		/// </summary>
		public override int GetVX(long no, ref DataStatus status)
		{
			int x;
			long origin = GetOriginNo();

			if (dataPerLine > 0)
			{
				// This is the inverse of GetDataNo, measured from the rounded origin and rounded
				// to the nearest pixel.
				x = (int)Math.Round((no - origin) * Zoom / dataPerLine);
			}
			else
			{
				x = (int)Math.Round((no - origin) * (-dataPerLine) * Zoom);
			}

			return x;
		}

		private void CalcGrid()
		{
			double mingrid = grids[0];
			if (dataPerLine > 0)
			{
				// The raw step is the time covered by XS(120) pixels, floored to the smallest
				// table entry. Example: if XS(120) is 120 with interval 1, dataPerLine 1 and Zoom
				// 1, the step is 120 s, the entry found is 60, and the grid stays at 2 × 60 = 120
				// s.
				axisGrid = Math.Floor((XS(120) * interval * dataPerLine / Zoom) / mingrid) * mingrid;
			}
			else
			{
				axisGrid = Math.Floor((XS(120) * interval / -dataPerLine / Zoom) / mingrid) * mingrid;
			}

			if (axisGrid < mingrid)
			{
				axisGrid = mingrid;
			}

			int i;
			for (i = grids.Length - 1; i >= 0; i--)
			{
				if (axisGrid >= grids[i])
				{
					break;
				}
			}

			double n = Math.Floor(axisGrid / grids[i]);
			axisGrid = n * grids[i];

			SetupUnit();
		}

		private void CalcPrintGrid()
		{
			double mingrid = printGrids[0];
			if (dataPerLine > 0)
			{
				// This is the same snapping as CalcGrid, but it targets XS(100) pixels and uses
				// printGrids.
				axisGrid = Math.Floor((XS(100) * interval * dataPerLine / Zoom) / mingrid) * mingrid;
			}
			else
			{
				axisGrid = Math.Floor((XS(100) * interval / -dataPerLine / Zoom) / mingrid) * mingrid;
			}

			if (axisGrid < mingrid)
			{
				axisGrid = mingrid;
			}

			int i;
			for (i = printGrids.Length - 1; i >= 0; i--)
			{
				if (axisGrid >= printGrids[i])
				{
					break;
				}
			}

			double n = Math.Floor(axisGrid / printGrids[i]);
			axisGrid = n * printGrids[i];

			SetupUnit();
		}

		protected virtual void SetupUnit()
		{
			// The format text depends on mode and grid step; Relative mode uses a day-and-time
			// format from 10 ms upward.
			if (dispMode == TimeMode.Absolute)
			{
				if (axisGrid < 0.001)
				{
					SetUnit("mmm.uuu");
				}
				else if (axisGrid < 0.01)
				{
					SetUnit("SS.mmm");
				}
				else if (axisGrid < 3600)
				{
					SetUnit("HH:MM:SS");
				}
					
				else if (axisGrid < 86400)
				{
					SetUnit("MM/DD HH:MM");
				}
				else
				{
					SetUnit("YYYY/MM/DD");
				}
			}
			else
			{
				if (axisGrid < 0.001)
				{
					SetUnit("mmm.uuu");
				}
				else if (axisGrid < 0.01)
				{
					SetUnit("SS.mmm");
				}
				else
				{
					SetUnit("DD HH:MM:SS.mmm");
				}
			}

			// The per-division text is always appended after the format.
			unit += MakeDivString();
		}

		private string MakeDivString()
		{
			string sUnit = "(";

			// Example: a 120 s grid gives "(2min/div)", 0.0005 gives "(500usec/div)", and 172800
			// or more uses "days".
			if (axisGrid < 0.001)
			{
				sUnit += ((int)(axisGrid * 1000000)).ToString() + "usec/div";
			}
			else if (axisGrid < 1.0)
			{
				sUnit += ((int)(axisGrid * 1000)).ToString() + "msec/div";
			}
			else if (axisGrid < 60.0)
			{
				sUnit += ((int)axisGrid).ToString() + "sec/div";
			}
			else if (axisGrid < 3600.0)
			{
				sUnit += ((int)(axisGrid / 60)).ToString() + "min/div";
			}
			else if (axisGrid < 86400.0)
			{
				sUnit += ((int)(axisGrid / 3600)).ToString() + "h/div";
			}
			else if (axisGrid < 86400.0 * 2.0)
			{
				sUnit += ((int)(axisGrid / 3600 / 24)).ToString() + "day/div";
			}
			else
			{
				sUnit += ((int)(axisGrid / 3600 / 24)).ToString() + "days/div";
			}

			sUnit += ")";

			return sUnit;
		}

		private void SetupLabel()
		{
			// Loads the localized mode name from the assembly's resources, prefixed by Title when
			// one is set.
			ResourceManager rm = new ResourceManager("MelviRix.Graph.Trend.Resource", 
				typeof(Resource).Assembly);

			string sAbsolute = rm.GetString("IDS_AbsoluteTime");
			string sRelative = rm.GetString("IDS_RelativeTime");

			string s = (dispMode == TimeMode.Absolute) ? sAbsolute : sRelative;
			
			if(!string.IsNullOrEmpty(Title))
				s = Title + " - " + s;

			SetLabel(s);
		}

		// 横1ドット当たりのデータ数表示
		protected void DrawScaleText(object dc, int x, int y, int dataPerLine)
		{
			PColor bkcol = GetBackground();

			string s;
			// Bucket mode shows a reduction such as "x 1/4". Otherwise it shows magnification, so
			// -3 gives "x 3" and 1 gives "x 1".
			if (dataPerLine >= 2)
			{
				s = string.Format("x 1/{0}", dataPerLine);
			}
			else
			{
				s = string.Format("x {0}", Math.Abs(dataPerLine));
			}

			Size isize;
			isize = Drawer.DrawIF.MeasureString(dc, s, FontSize, MelviRix.Platform.FontStyle.Regular, null);

			// The badge is right-aligned so that its right edge sits at x.
			Rectangle r = new Rectangle(
				x - isize.Width - 4, y, isize.Width + 4, isize.Height + 2);
			Drawer.DrawIF.FillShadowedRect(dc, r, 1, bkcol, ForeColor, ForeColor);
			Drawer.DrawIF.DrawText(dc, r, FontSize, s, ForeColor,  Alignment.Center, null);
		}

		private void ChangeTimeMode()
		{
			if (dispMode == TimeMode.Absolute)
			{
				SetDispMode(TimeMode.Relative);
			}
			else 
			{
				SetDispMode(TimeMode.Absolute);
			}
			
			var parent = (TrendGraph)this.parent;
			// The parent redraws so the new labels and grid take effect.
			parent.Display();
		}
		
		/// <summary>
		/// 高速サンプリング時（ns単位）に原点時刻を有効桁数の位置に修正して原点時刻を更新するメソッド
		/// </summary>
		/// <param name="interval">刻み幅（秒）</param>
		private void AdjustOriginTimeForHighSampleRate(double interval, DateTime originTime)
		{
			//10nsでもdoubleだと誤差が出ることもある。10ns位に丸めるのがよさそう。

			long digit = (long)Math.Round(interval * (1000 * 1000 * 10));
			// digit is the interval in 100 ns DateTime ticks, with a minimum of 1.
			if(digit <= 0)
				digit = 1;

			// The time of day is floored to a whole number of intervals. Example: with digit 5,
			// tick 123457 becomes 123455.
			long ticks = originTime.TimeOfDay.Ticks / digit * digit;

			this.origin = ticks / (double)(1000 * 10000);
			// originDate moves back by the kept ticks, so originDate plus origin seconds equals
			// the snapped instant.
			this.originDate = originTime.AddTicks(-ticks);
		}

	}
}

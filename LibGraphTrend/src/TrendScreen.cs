/*
 * Draws a horizontally scrolling trend plot: background, frame, grids, trip lines, alarms, waves
 * and several marker layers, stacked in a fixed order so later layers paint over earlier ones.
 * Draw repaints everything. ScrollX shifts the back buffer and hands only the exposed strip to
 * DrawArea, which maps that strip to a data range and redraws it. The active wave index decides
 * which wave is painted last, on top. The data provider given to Setup drives the indicator and
 * predict region; SetVSize turns DataNum into the virtual scroll width and clamps the view
 * position.
 */
using System;
using System.Linq;
using System.Drawing;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using MelviRix.Data.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Trend
{
	public class TrendScreen : DualScroll
	{
		/// <summary>
		/// Index of the active wave, counted among Wave children only; it is not range-checked, so
		/// a value matching no wave just means no wave is held back to draw last.
		/// </summary>
		protected int activeWaveNo = 0;
		// リアルタイムＤＰのフラグ用
		protected IDataProvider dataProvider;

		/// <summary>
		/// Number of data points; it affects the scroll range only when SetVSize runs.
		/// </summary>
		public long DataNum { get; set; }
		public HorizontalAlignType HorizontalAlign {get;set;}
		public bool showAlarm = true;

		/// <summary>
		/// ZoomIn and ZoomOut are raised by pinch gestures in both MouseMove overloads.
		/// </summary>
		public EventHandler ZoomIn;
		public EventHandler ZoomOut;
		/// <summary>
		/// Raised with null arguments when MouseDown receives a TapGesture.
		/// </summary>
		public EventHandler AppendMark;
		public EventHandler EnterRealtimeMode;
		/// <summary>
		/// Raised only by the point-only MouseMove overload, after every pinch.
		/// </summary>
		public EventHandler AxisWheeling;
		private DateTime lastLeftSwipeTime = DateTime.MinValue;

		public TrendScreen(GraphObj parent=null) : base(parent)
		{
			DataNum = 0;
		}

		public void Setup(IDataProvider dataProvider)
		{
			this.dataProvider = dataProvider;
		}

		/// <summary>
		/// Returns early when hidden or when the clip rectangle is empty; otherwise paints
		/// background, mark images, alarm, waves, range, cursor, mark lines, markers, indicator and
		/// predict region, in that order.
		/// </summary>
		public override void Draw(object dc)
		{
			if (!Visible)
				return;

			Rectangle r;
			GetClipRect(out r);
			if (r.IsEmpty)
				return;

			// The saved state is restored right after the background stage, so only DrawPrivate
			// runs under the clip to r.
			DrawIF.SaveState(dc);
			Clip(dc, r);
			DrawPrivate(dc);
			DrawIF.RestoreState(dc);

			TrendGraph tg = parent as TrendGraph;
			// Mark images belong to the parent graph, not to this screen.
			MarkImageManager mim = tg.GetChild(typeof(MarkImageManager)) as MarkImageManager;
			if (mim != null)
				mim.DrawMarkImage(dc);

			// アラーム
			GraphObj alarm = GetChild(typeof(AlarmScreen));
			if (alarm != null)
				alarm.Draw(dc);

			// 波形
			Wave baseWave = null;
			// Walking children backwards paints later waves first; the active wave is held back
			// and painted after the loop so it ends up on top. With waves 0, 1, 2 and activeWaveNo
			// 1, the order is 2, 0, then 1.
			for (int no = children.Count - 1; no >= 0; no--)
			{
				GraphObj go = children[no];
				if (go is Wave)
				{
					Wave wave = go as Wave;
					if (wave.Visible)
					{
						if (wave.GetChildNo(typeof(Wave)) != activeWaveNo)
							wave.Draw(dc);
						else
							baseWave = wave;
					}
				}
			}
			if (baseWave != null)
				baseWave.Draw(dc);

			// 範囲
			GraphObj gr = GetChild(typeof(TrendRange));
			if (gr.Visible)
				gr.Draw(dc);

			// カーソル
			GraphObj gc = GetChild(typeof(TrendCursor));
			if (gc.Visible)
				gc.Draw(dc);

			// マーク線
			MarkManager mm = tg.GetChild(typeof(MarkManager)) as MarkManager;
			// Mark lines span the screen's full height as given by GetLocation.
			Rectangle wr = new Rectangle();
			GetLocation(out wr);
			if (mm != null)
				mm.DrawMarkLines(dc, wr.Top, wr.Bottom);

			// マーカー
			// マーカー描画順を確定するため、型で指定して取得する
			MarkNoteManager mnm = GetChild(typeof(MarkNoteManager)) as MarkNoteManager;
			MarkCursorManager mcm = GetChild(typeof(MarkCursorManager)) as MarkCursorManager;
			// Cursor markers are painted after note markers, so they cover them where they
			// overlap.
			mnm.Draw(dc);
			mcm.Draw(dc);

			MarkVerticalManager mvm = GetChild(typeof(MarkVerticalManager)) as MarkVerticalManager;
			if (mvm != null)
				mvm.Draw(dc);
			MarkChannelManager mcmm = GetChild(typeof(MarkChannelManager)) as MarkChannelManager;
			if (mcmm != null)
				mcmm.Draw(dc);
			MarkLVRTManager mlm = GetChild(typeof(MarkLVRTManager)) as MarkLVRTManager;
			if (mlm != null)
					mlm.Draw(dc);
			MarkLVRTStatisticsManager mss = GetChild(typeof(MarkLVRTStatisticsManager)) as MarkLVRTStatisticsManager;
			if (mss != null)
					mss.Draw(dc);

			IndicatorGroup
				ig = GetChild(typeof(IndicatorGroup)) as IndicatorGroup;
			if (ig != null)
				ig.Draw(dc);

			TrendPredictRegion pr = (TrendPredictRegion)GetChild(typeof(TrendPredictRegion));
			if (pr != null)
				pr.Draw(dc);
		}

		/// <summary>
		/// Fills the area, draws the frame, x grid, y grids and trip lines; Draw and DrawArea then
		/// layer data on top.
		/// </summary>
		public override void DrawPrivate(object dc)
		{
			Rectangle r=new Rectangle();
			GetLocation(out r);

			DrawIF.FillRectangle(dc, BackColor, r);
			// 枠を書く
			Rectangle r2 = r;
			// The frame sits one pixel outside the data area: a 100x50 area at (10,20) gives a
			// 102x52 frame at (9,19). The frame is skipped when printing.
			r2.Inflate(1,1);
			if (!isPrint)
				DrawIF.DrawShadowedRect(dc, r2, borderWidth, PColor.Black, PColor.LightGray);

			TrendGraph tg = (TrendGraph)parent;
			// グリッド
			if (tg.XAxis != null)
				tg.XAxis.DrawGrid(dc, r.Top, r.Bottom, ForeColor);
			WaveForm wf = GetParent(typeof(WaveForm)) as WaveForm;
			ZoneType zt = wf.GetYAxisZone();
			int num = wf.GetYAxisNum();
			int ap = wf.GetActiveYAxisPosition();
			for (int no = 0; no < num; no++)
			{
				YAxis yAxis = wf.GetYAxis(no);
				if (!yAxis.Visible)
					continue;
				// Outside Auto zoning, only the axis at the active position draws its grid; in
				// Auto every visible axis does. With ap 1 and axes at positions 0, 1, 2, only
				// position 1 draws.
				if (yAxis.position != ap && zt != ZoneType.Auto)
					continue;
				yAxis.DrawGrid(dc, r.Left, r.Right, ForeColor);
			}

			// トリップ線
			TripManager tm = tg.GetChild(typeof(TripManager)) as TripManager;
			// Trip lines span the area from its left to its right edge.
			if (tm != null)
				tm.DrawTripLines(dc, r.Left, r.Right);
		}


		/// <summary>
		/// Waves are stretched to the screen's own bounds. The scroll size, indicator and predict
		/// region are then recomputed, since they depend on Height and the x axis.
		/// </summary>
		public override void ArrangePrivate()
		{

			foreach (GraphObj go in children)
			{
				if (go is Wave)
				{
					go.X = X;
					go.Y = Y;
					go.Width = Width;
					go.Height = Height;
				}
			}

			SetVSize();
			UpdateIndicatorGroupPosition();
			UpdatePredictRegionPosition();
		}

		/// <summary>
		/// vx is the new absolute virtual position and div is the shift. viewPointX moves even
		/// while hidden, so a later draw uses the new position.
		/// </summary>
		public override void ScrollX(long vx)
		{
			long div = vx - viewPointX;
			if (div == 0)
				return;
			viewPointX += div;

			if (!Visible)
				return;

			object dc = BackDC();

			// 差が小さい場合はそのままスクロールする
			if (Math.Abs((int)div) < Width / 4 * 3)
			{
				ScrollCopyX(dc, (int)div);
				if (div > 0)
					DrawArea(dc, (int)(Width - div), (int)div);
				else
					DrawArea(dc, 0, (int)(-div));
				// Range and cursor are erased and redrawn after the copy so they show at their own
				// positions instead of being shifted along with the copied pixels.
				EraseDrawRange(dc);
				EraseDrawCursor(dc);
			}
			else
			{
				Draw(dc);
			}
		}


		/// <summary>
		/// Base handling runs only for plain mouse input, that is when gesture is null.
		/// </summary>
		public override void MouseDown(MouseButtons button, Point point, Gesture gesture=null)
		{
			if (gesture == null)
				base.MouseDown(button, point, gesture);
			// タップなら計測値点を打つ
			if (gesture is TapGesture)
			{
				if (AppendMark != null)
					AppendMark(this, null);
			}
		}

		public override void MouseMove(MouseButtons button, Point point, Gesture gesture=null)
		{
			// 指操作・ピンチ
			if (gesture is PinchGesture)
			{
				PinchGesture pinchGesture = gesture as PinchGesture;
				// Zero velocity zooms neither way.
				if (pinchGesture.Velocity > 0)
				{
					// 閉じる＝＞拡大
					ZoomIn(this, null);
				}
				else if (pinchGesture.Velocity < 0)
				{
					// 広げる＝＞縮小
					ZoomOut(this, null);
				}
			}
			else
			{
				// Any non-pinch input, including null gesture, goes to the base class.
				base.MouseMove(button, point, gesture);
			}
		}

		/// <summary>
		/// Same zoom rule as the overload above, but it also raises AxisWheeling, even when
		/// velocity is zero.
		/// </summary>
		public override void MouseMove(Point point, Gesture gesture = null)
		{
			// 指操作・ピンチ
			if (gesture is PinchGesture)
			{
				PinchGesture pinchGesture = gesture as PinchGesture;
				if (pinchGesture.Velocity > 0)
				{
					// 閉じる＝＞拡大
					ZoomIn(this, null);
				}
				else if (pinchGesture.Velocity < 0)
				{
					// 広げる＝＞縮小
					ZoomOut(this, null);
				}

				// ピンチイベント通知
				if (AxisWheeling != null)
					AxisWheeling(this, null);
			}
			else
			{
				base.MouseMove(point, gesture);
			}
		}

        /// <summary>
        /// The new Wave gets this screen as its parent and starts hidden. SetChannel, SetColor and
        /// SetVisible address it by its index among Wave children.
        /// </summary>
        public virtual void AddTagItem(TrendAxis xAxis, YAxis yAxis)
		{
			new Wave(this, xAxis, yAxis).Visible = false;
		}
		public void SetChannel(int no, IChannel channel)
		{
			// no counts Wave children only; a null lookup leaves everything unchanged.
			Wave wave = GetChild(no, typeof(Wave)) as Wave;
			if (wave != null)
				wave.SetChannel(channel);
		}
		public void SetColor(int no, PColor color)
		{
			Wave wave = GetChild(no, typeof(Wave)) as Wave;
			if (wave != null)
				wave.ForeColor = color;
		}
		public void SetVisible(int no, bool visible)
		{
			Wave wave = GetChild(no, typeof(Wave)) as Wave;
			if (wave != null)
				wave.Visible = visible;
		}

		/// <summary>
		/// Repaints the vertical strip that starts x pixels from the screen's left edge and is
		/// width pixels wide. The strip is clipped by ClipArea and filled, then the same layers as
		/// Draw are drawn over it. Waves and alarms are limited to the data range that covers the
		/// strip.
		/// </summary>
		public virtual void DrawArea(object dc, int x, int width)
		{
			if (Rect.IsEmpty)
				return;

			WaveForm wf = GetParent(typeof(WaveForm)) as WaveForm;
			TrendGraph tg = parent as TrendGraph;
			ZoneType zt = wf.GetYAxisZone();
			TrendAxis xAxis = tg.XAxis;

			// 対象範囲をクリッピング
			DrawIF.SaveState(dc);
			ClipArea(dc, x, width);
			// 背景を書く
			Rectangle rect = new Rectangle();
			GetLocation(out rect);
			// rect now describes only the strip; the grids and trip lines use its edges.
			rect.X += x;
			rect.Width = width;
			DrawIF.FillRectangle(dc, BackColor, rect);

			// マーク
			MarkImageManager mim = tg.GetChild(typeof(MarkImageManager)) as MarkImageManager;
			if (mim != null)
				mim.DrawMarkImage(dc);

			// グリッド
			if (xAxis != null)
				xAxis.DrawGrid(dc, rect.Top, rect.Bottom, ForeColor);
			int num = wf.GetYAxisNum();
			int ap = wf.GetActiveYAxisPosition();
			for (int no = 0; no < num; no++)
			{
				YAxis yAxis = wf.GetYAxis(no);
				if (!yAxis.Visible)
					continue;
				if (yAxis.position != ap && zt != ZoneType.Auto)
					continue;
				yAxis.DrawGrid(dc, rect.Left, rect.Right, ForeColor);
			}

			// トリップ線
			TripManager tm = tg.GetChild(typeof(TripManager)) as TripManager;
			if (tm != null)
				tm.DrawTripLines(dc, rect.Left, rect.Right);

			// 波形、アラーム
			if (children != null)
			{
				// Without an x axis, dst and end stay 0 and the data draw gets the range 0..0.
				long dst=0, end=0;
				long vx, vy;
				// Converts the strip's real x to virtual x. The axis then maps columns
				// vx..vx+width-1 to data indexes; for width 50 that is vx..vx+49.
				RtoV(x, 0, out vx, out vy);
				if (xAxis != null)
					xAxis.GetDrawArea((int)vx, (int)(vx + width - 1), out dst, out end);
				DrawAlarmAndData(dc, dst, end);
			}

			// マーク線
			MarkManager mm = tg.GetChild(typeof(MarkManager)) as MarkManager;
			if (mm != null)
				mm.DrawMarkLines(dc, rect.Top, rect.Bottom);

			// マーカー
			// マーカー描画順を確定するため、型で指定して取得する
			MarkNoteManager mnm = GetChild(typeof(MarkNoteManager)) as MarkNoteManager;
			if (mnm != null)
				mnm.Draw(dc);
			MarkCursorManager mcm = GetChild(typeof(MarkCursorManager)) as MarkCursorManager;
			if (mcm != null)
				mcm.Draw(dc);
			MarkVerticalManager mvm = GetChild(typeof(MarkVerticalManager)) as MarkVerticalManager;
			if (mvm != null)
				mvm.Draw(dc);
			MarkChannelManager mcmm = GetChild(typeof(MarkChannelManager)) as MarkChannelManager;
			if (mcmm != null)
				mcmm.Draw(dc);
			MarkLVRTManager mlm = GetChild(typeof(MarkLVRTManager)) as MarkLVRTManager;
			if (mlm != null)
				mlm.Draw(dc);
			MarkLVRTStatisticsManager mss = GetChild(typeof(MarkLVRTStatisticsManager)) as MarkLVRTStatisticsManager;
			if (mss != null)
				mss.Draw(dc);

			IndicatorGroup
				ig = GetChild(typeof(IndicatorGroup)) as IndicatorGroup;
			if (ig != null)
				ig.Draw(dc);

			TrendPredictRegion pr = (TrendPredictRegion)GetChild(typeof(TrendPredictRegion));
			if (pr != null)
				pr.Draw(dc);

			// 解除
			DrawIF.RestoreState(dc);
		}

		/// <summary>
		/// A positive DataPerLine means that many points share one line, rounded up. A non-positive
		/// value means each point takes -DataPerLine lines, so n points span n-1 gaps plus one.
		/// Examples: n 1000 and DataPerLine 3 give (1000+2)/3 = 334; n 10 and DataPerLine -4 give
		/// 9*4+1 = 37; DataPerLine 0 gives 1.
		/// </summary>
		public override void SetVSize()
		{
			if (parent != null && parent is TrendGraph)
			{
				int dataPerLine = (parent as TrendGraph).XAxis.DataPerLine;
				long n = DataNum;
				if (n > 0)
				{
					// ラインと時間の比率が小さい場合は余分に必要になる
					if (dataPerLine > 0)
						vsizeX = (n + dataPerLine - 1) / (long)dataPerLine;
					else
						vsizeX = (n - 1) * -dataPerLine + 1;
				}
				else
				{
					vsizeX = 0;
				}

				// 表示される仮想スクリーン位置は最大可能な範囲まで
				if (viewPointX > vsizeX - Width)
					viewPointX = vsizeX - Width;
				// 負の仮想スクリーン位置は表示されないので０とする
				if (viewPointX < 0)
					viewPointX = 0;

				// There is no vertical scrolling; the virtual height equals the screen height.
				vsizeY = Height;
			}
		}

		/// <summary>
		/// Returns null when activeWaveNo matches no wave.
		/// </summary>
		public Wave GetActiveWave()
		{
			return GetChild(activeWaveNo, typeof(Wave)) as Wave;
		}

		/// <summary>
		/// Only stores the index; nothing is redrawn until the next draw.
		/// </summary>
		public void SetActiveNo(int waveNo)
		{
			activeWaveNo = waveNo;
		}

		public int GetActiveNo()
		{
			return activeWaveNo;
		}

		public Wave GetWave(int no)
		{
			return GetChild(no, typeof(Wave)) as Wave;
		}

		/// <summary>
		/// Applies to every Wave child; other children are skipped.
		/// </summary>
		public void SetLineWidth(int lineWidth)
		{
			for (int i = 0; i < children.Count; i++)
			{
				GraphObj go = children[i];
				if (go is Wave)
				{
					(go as Wave).SetLineWidth(lineWidth);
				}
			}
		}

		/// <summary>
		/// Call after new data arrives. The predict region is repositioned before its status is
		/// set.
		/// </summary>
		public void OnUpdateData()
		{
			// リアルタイム用インジケータ
			UpdateIndicatorGroupPosition();

			// 予測表示対応
			UpdatePredictRegionPosition();
			UpdatePredictRegionStatus();
		}

		/// <summary>
		/// マーカー計測値点を設置する
		/// </summary>
		public void AppendMarkNote(MarkData mark)
		{
			MarkNoteManager mnm = GetChild(typeof(MarkNoteManager)) as MarkNoteManager;
			if (mnm == null)
				return;

			mnm.AppendMark(mark);
		}

		/// <summary>
		/// マーカー計測値点を削除する
		/// </summary>
		/// <param name="start">時刻0からの相対時間を指定する</param>
		/// <param name="end"></param>
		public void DeleteMarkNote(long start, long end)
		{
			MarkNoteManager mnm = GetChild(typeof(MarkNoteManager)) as MarkNoteManager;
			if (mnm == null)
				return;

			mnm.DeleteMark(start, end);
		}

		/// <summary>
		/// カーソル計測値点を設置する
		/// </summary>
		public void AppendMarkCursor(MarkData mark)
		{
			MarkCursorManager mcm = GetChild(typeof(MarkCursorManager)) as MarkCursorManager;
			if (mcm == null)
				return;

			mcm.AppendMark(mark);
		}

		/// <summary>
		/// カーソル計測値点を削除する
		/// </summary>
		/// <param name="start">時刻0からの相対時間を指定する</param>
		/// <param name="end"></param>
		public void DeleteMarkCursor(long start, long end)
		{
			MarkCursorManager mcm = GetChild(typeof(MarkCursorManager)) as MarkCursorManager;
			if (mcm == null)
				return;

			mcm.DeleteMark(start, end);
		}

		/// <summary>
		/// 垂直帯計測値点を設置する
		/// </summary>
		public void AppendMarkVertical(MarkData mark)
		{
			MarkVerticalManager mvm = GetChild(typeof(MarkVerticalManager)) as MarkVerticalManager;
			if (mvm == null)
				return;

			mvm.AppendMark(mark);
		}

		/// <summary>
		/// 垂直帯計測値点を削除する
		/// </summary>
		/// <param name="start">時刻0からの相対時間を指定する</param>
		/// <param name="end"></param>
		public void DeleteMarkVertical(long start, long end)
		{
			MarkVerticalManager mvm = GetChild(typeof(MarkVerticalManager)) as MarkVerticalManager;
			if (mvm == null)
				return;

			mvm.DeleteMark(start, end);
		}

		/// <summary>
		/// 水平帯計測値点を設置する
		/// </summary>
		public void AppendMarkChannel(MarkData mark)
		{
			MarkChannelManager mcm = GetChild(typeof(MarkChannelManager)) as MarkChannelManager;
			if (mcm == null)
				return;

			mcm.AppendMark(mark);
		}

		/// <summary>
		/// 水平帯計測値点を削除する
		/// </summary>
		/// <param name="start">時刻0からの相対時間を指定する</param>
		/// <param name="end"></param>
		public void DeleteMarkChannel(long start, long end)
		{
			MarkChannelManager mcm = GetChild(typeof(MarkChannelManager)) as MarkChannelManager;
			if (mcm == null)
				return;

			mcm.DeleteMark(start, end);
		}

		/// <summary>
		/// マーカーLVRT波形計測値点を設置する
		/// </summary>
		public void AppendMarkLVRT(MarkData mark)
		{
			MarkLVRTManager mlm = GetChild(typeof(MarkLVRTManager)) as MarkLVRTManager;
			if (mlm == null)
				return;

			mlm.AppendMark(mark);
		}

		/// <summary>
		/// マーカーLVRT波形計測値点を削除する
		/// </summary>
		/// <param name="start">時刻0からの相対時間を指定する</param>
		/// <param name="end"></param>
		public void DeleteMarkLVRT(long start, long end)
		{
			MarkLVRTManager mlm = GetChild(typeof(MarkLVRTManager)) as MarkLVRTManager;
			if (mlm == null)
				return;

			mlm.DeleteMark(start, end);
		}

		/// <summary>
		/// マーカーLVRT統計計測値点を設置する
		/// </summary>
		public void AppendMarkLVRTStatistics(MarkData mark)
		{
			MarkLVRTStatisticsManager mss = GetChild(typeof(MarkLVRTStatisticsManager)) as MarkLVRTStatisticsManager;
			if (mss == null)
				return;

			mss.AppendMark(mark);
		}

		/// <summary>
		/// マーカーLVRT統計計測値点を削除する
		/// </summary>
		/// <param name="start">時刻0からの相対時間を指定する</param>
		/// <param name="end"></param>
		public void DeleteMarkLVRTStatistics(long start, long end)
		{
			MarkLVRTStatisticsManager mss = GetChild(typeof(MarkLVRTStatisticsManager)) as MarkLVRTStatisticsManager;
			if (mss == null)
				return;

			mss.DeleteMark(start, end);
		}


		/// <summary>
		/// Dispatches on the mark's runtime type to the matching manager. The first matching branch
		/// wins, so a mark that is several of these types goes to the earliest one. Other types,
		/// and types whose manager is missing, are ignored.
		/// </summary>
		public void DeleteMark(MarkBase mark)
		{
			if (mark is MarkNote)
			{
				MarkNoteManager mnm = GetChild(typeof(MarkNoteManager)) as MarkNoteManager;
				if (mnm != null)
					mnm.DeleteMark(mark as MarkNote);
			}
			else if (mark is MarkCursor)
			{
				MarkCursorManager mcm = GetChild(typeof(MarkCursorManager)) as MarkCursorManager;
				if (mcm != null)
					mcm.DeleteMark(mark as MarkCursor);
			}
			else if (mark is MarkVertical)
			{
				MarkVerticalManager mvm = GetChild(typeof(MarkVerticalManager)) as MarkVerticalManager;
				if (mvm != null)
					mvm.DeleteMark(mark as MarkVertical);
			}
			else if (mark is MarkChannel)
			{
				MarkChannelManager mcm = GetChild(typeof(MarkChannelManager)) as MarkChannelManager;
				if (mcm != null)
					mcm.DeleteMark(mark as MarkChannel);
			}
			else if (mark is MarkLVRT)
			{
				MarkLVRTManager mvm = GetChild(typeof(MarkLVRTManager)) as MarkLVRTManager;
				if (mvm != null)
					mvm.DeleteMark(mark as MarkLVRT);
			}
			else if (mark is MarkLVRTStatistics)
			{
				MarkLVRTStatisticsManager mvm = GetChild(typeof(MarkLVRTStatisticsManager)) as MarkLVRTStatisticsManager;
				if (mvm != null)
					mvm.DeleteMark(mark as MarkLVRTStatistics);
			}
		}

		/// <summary>
		/// True when viewPointX plus the axis origin is odd: 5 + 2 = 7 gives true, 4 + 2 gives
		/// false.
		/// </summary>
		public bool IsReverse()
		{
			TrendAxis xAxis = (parent as TrendGraph).XAxis;
			if (((viewPointX + xAxis.GetOriginPos()) & 0x1) == 1)
				return true;
			return false;
		}

		#region その他の操作
		/// <summary>
		/// 設定された範囲にデータを再描画する
		/// </summary>
		/// <param name="dc"></param>
		/// <param name="start">アプリケーション時刻の相対時間を指定する</param>
		/// <param name="end"></param>
		public void DrawRangeData(object dc, long start, long end)
		{
			// マークを描画する
			TrendGraph tg = parent as TrendGraph;
			MarkImageManager mim = tg.GetChild(typeof(MarkImageManager)) as MarkImageManager;
			if (mim != null)
				mim.DrawMarkImage(dc);

			// アラームと波形を再描画する
			DrawAlarmAndData(dc, start, end);

			// マーカーを再描画する
			Rectangle wr = new Rectangle();
			GetLocation(out wr);
			MarkManager mm = tg.GetChild(typeof(MarkManager)) as MarkManager;
			if (mm != null)
				mm.DrawMarkLines(dc, wr.Top, wr.Bottom);
			MarkNoteManager mnm = GetChild(typeof(MarkNoteManager)) as MarkNoteManager;
			if (mnm != null)
				mnm.Draw(dc);
			MarkCursorManager mcm = GetChild(typeof(MarkCursorManager)) as MarkCursorManager;
			if (mcm != null)
				mcm.Draw(dc);
			MarkVerticalManager mvm = GetChild(typeof(MarkVerticalManager)) as MarkVerticalManager;
			if (mvm != null)
				mvm.Draw(dc);
			MarkChannelManager mcmm = GetChild(typeof(MarkChannelManager)) as MarkChannelManager;
			if (mcmm != null)
				mcmm.Draw(dc);
			MarkLVRTManager mlm = GetChild(typeof(MarkLVRTManager)) as MarkLVRTManager;
			if (mlm != null)
				mlm.Draw(dc);
			MarkLVRTStatisticsManager mss = GetChild(typeof(MarkLVRTStatisticsManager)) as MarkLVRTStatisticsManager;
			if (mss != null)
				mss.Draw(dc);
		}

		/// <summary>
		/// アラームと波形を再描画する
		/// </summary>
		/// <param name="dc"></param>
		/// <param name="start">アプリケーション時刻の相対時間を指定する</param>
		/// <param name="end"></param>
		public void DrawAlarmAndData(object dc, long start, long end)
		{
			AlarmScreen alarmScreen = (AlarmScreen)GetChild(typeof(AlarmScreen));
			if (alarmScreen.Visible)
				alarmScreen.DrawPrivate(dc, start, end);

			// 波形
			Wave baseWave = null;
			for (int no = children.Count - 1; no >= 0; no--)
			{
				GraphObj go = children[no];
				if (go is Wave)
				{
					Wave wave = go as Wave;
					if (wave.Visible)
					{
						if (wave.GetChildNo(typeof(Wave)) != activeWaveNo)
							wave.DrawPrivate(dc, start, end);
						else
							baseWave = wave;
					}
				}
			}
			if (baseWave != null)
				baseWave.DrawPrivate(dc, start, end);
		}

		/// <summary>
		/// カーソルを再描画する
		/// </summary>
		/// <param name="dc"></param>
		public void EraseDrawCursor(object dc)
		{
			GraphObj gc = GetChild(typeof(TrendCursor));
			if (gc != null)
			{
				gc.Erase(dc);
				gc.Draw(dc);
			}
		}

		/// <summary>
		/// 範囲を再描画する
		/// </summary>
		/// <param name="dc"></param>
		public void EraseDrawRange(object dc)
		{
			GraphObj gc = GetChild(typeof(TrendRange));
			if (gc != null)
			{
				gc.Erase(dc);
				gc.Draw(dc);
			}
		}

		/// <summary>
		/// カーソルを再描画する
		/// </summary>
		/// <param name="dc"></param>
		public void DrawCursor(object dc)
		{
			GraphObj gc = GetChild(typeof(TrendCursor));
			if (gc != null)
			{
				gc.Draw(dc);
			}
		}

		/// <summary>
		/// 範囲を再描画する
		/// </summary>
		/// <param name="dc"></param>
		public void DrawRange(object dc)
		{
			GraphObj gc = GetChild(typeof(TrendRange));
			if (gc != null)
			{
				gc.Draw(dc);
			}
		}

        /// <summary>
        /// スクリーンをX方向にスクロールさせる
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="mx"></param>
        public void ScrollCopyX(object dc, int mx)
		{
			Rectangle rect = new Rectangle();
			GetLocation(out rect);
			DrawIF.SaveState(dc);
			Clip(dc);
			if (mx < 0)
			{
				mx = -mx;
				CopyBackDC(rect.Left + mx, rect.Top, rect);
			}
			else
			{
				CopyBackDC(rect.Left, rect.Top, new Rectangle(rect.Left + mx, rect.Top, Width - mx, Height));
			}
			DrawIF.RestoreState(dc);
		}

        /// <summary>
        /// 指定した領域内をクリッピングする
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="x"></param>
        /// <param name="width"></param>
        public void ClipArea(object dc, int x, int width)
		{
			int lx, rx;
			Rectangle rect = new Rectangle();
			GetLocation(out rect);

			// もとの画面外へははみ出さない
			lx = rect.Left;
			rx = rect.Right;
			rect.X += x;
			rect.Width = width;
			if (rect.Left < lx)
				rect.X = lx;
			if (rect.Left > rx)
				rect.X = rx;
			if (rect.Right < lx)
				rect.Width = lx - rect.X;
			if (rect.Right > rx)
				rect.Width = rx - rect.X;

			Clip(dc, rect);
		}

        /// <summary>
        /// 横軸カーソル領域の移動
        /// </summary>
        private void UpdateIndicatorGroupPosition()
        {
            IndicatorGroup ig = GetChild(typeof(IndicatorGroup)) as IndicatorGroup;
            if (ig != null)
            {
                TrendAxis xAxis = GetXAxis();
                if (dataProvider is IPredictDataProvider)
                {
                    DataStatus dataStatus = default(DataStatus);
                    // NextNo-1 is the last received point. The indicator is placed one unit to the
                    // right of its virtual position and spans the full height.
                    int vPos = xAxis.GetVX(dataProvider.NextNo - 1, ref dataStatus);
                    ig.X = (vPos + 1);
                    ig.Y = 0;
                    ig.Height = Height;
                }
            }
        }

        /// <summary>
        /// With a predict-capable provider, the region runs from just after the last real point to
        /// the last predicted point. Otherwise its width is set to 0.
        /// </summary>
        private void UpdatePredictRegionPosition()
        {
            if (dataProvider is IPredictDataProvider)
            {
                long DataNo = dataProvider.NextNo;
                long PredDataNo = (dataProvider as IPredictDataProvider).NextPredictDataNo;

                TrendAxis xAxis = GetXAxis();
                TrendPredictRegion pr = (TrendPredictRegion)GetChild(typeof(TrendPredictRegion));
                if (pr != null)
                {
                    DataStatus dataStatus = default(DataStatus);
                    int bgnPos = xAxis.GetVX(DataNo - 1, ref dataStatus);
                    int endPos = xAxis.GetVX(DataNo - 0, ref dataStatus);
                    // Math.Min keeps the start from passing the next point's position. Positions
                    // 100 and 103 give 101; equal positions of 100, with several points per line,
                    // give 100.
                    pr.X = Math.Min(bgnPos + 1, endPos);
                    pr.Y = 0;
                    int vNowPos = xAxis.GetVX(PredDataNo - 1, ref dataStatus);
                    // The width runs to the last predicted point with a floor of 20: vNowPos 150
                    // and X 101 give 50, and vNowPos 110 gives 20.
                    pr.Width = vNowPos - pr.X + 1;
                    if (pr.Width < 20)
                        pr.Width = 20;
                    pr.Height = Height;
                }
            }
            else
            {

                TrendPredictRegion pr = (TrendPredictRegion)GetChild(typeof(TrendPredictRegion));
                if (pr != null)
                {
                    pr.Width = 0;
                }
            }
        }

        /// <summary>
        /// Marks the region as predicting only when the next predicted index is ahead of the next
        /// real index; without a predict provider it is false.
        /// </summary>
        private void UpdatePredictRegionStatus()
        {
            bool isPrediting = false;
            if (dataProvider is IPredictDataProvider)
            {
                long DataNo = dataProvider.NextNo;
                long PredDataNo = (dataProvider as IPredictDataProvider).NextPredictDataNo;
                isPrediting = (PredDataNo > DataNo);
            }

            TrendPredictRegion pr = (TrendPredictRegion)GetChild(typeof(TrendPredictRegion));
            if (pr != null)
                pr.SetValidPredictDataStatus(isPrediting);
        }

        /// <summary>
        /// Reads the parent graph's x axis.
        /// </summary>
        private TrendAxis GetXAxis()
        {
            return (parent as TrendGraph).XAxis;
        }

        #endregion //その他の操作

    }
}

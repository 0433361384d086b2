/*
 * Lays out and drives a scrolling trend chart built from child objects: a time axis, a trend
 * screen with its cursor and range, mark managers, a trip manager, an indicator group and a
 * horizontal scrollbar. A data provider is attached through Setup, after which UpdateData or
 * UpdateDataFlush compare the provider's next data numbers with the last ones applied and push the
 * new extent to the axis, screen, cursor and range. UpdateDataFlush also redraws incrementally.
 * Horizontal positions are converted between data numbers and virtual x positions through
 * dataPerLine. A positive value puts that many data in one x unit, and a negative value spreads
 * one datum over that many x units. Drawing goes to the back buffer first and is then flushed to
 * the front one.
 */
using System;
using System.Linq;
using System.Drawing;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using MelviRix.Platform;
using Drawer = MelviRix.Platform.Drawer;
using MelviRix.Data.Core;

namespace MelviRix.Graph.Trend
{
	/// <summary>
	/// Every child is looked up by its type on each use, so each part is expected to appear once
	/// among the children.
	/// </summary>
	public class TrendGraph : DualScrollManager
	{
		/// <summary>
		/// Stays null until Setup runs; UpdateData tolerates null here, but UpdateDataFlush and
		/// GetViewDataNum-style conversions elsewhere assume Setup has been called.
		/// </summary>
		protected MelviRix.Data.Core.IDataProvider dataProvider;
		/// <summary>
		/// Last provider NextNo applied to the children; new data is detected only when NextNo
		/// grows past it, and Setup resets it to 0.
		/// </summary>
		protected long nextDataNo;
		/// <summary>
		/// Last predicted next number applied; it stays 0 when the provider is not an
		/// IPredictDataProvider.
		/// </summary>
		protected long predictNextDataNo;

		#region EventHandler
		/// <summary>
		/// Raised by UpdateCursor only when centering the cursor actually changed the scroll
		/// position.
		/// </summary>
		public EventHandler scrollChanged;
		/// <summary>
		/// Raised by UpdateDataFlush when new data makes the virtual width larger than the visible
		/// screen width.
		/// </summary>
		public EventHandler dataOutOfView;
		#endregion

		#region Property
		/// <summary>
		/// Looked up on every access, so it is null whenever no TrendAxis child exists.
		/// </summary>
		public TrendAxis XAxis
		{
			get { return GetChild(typeof(TrendAxis)) as TrendAxis; }
		}

		/// <summary>
		/// Right moves the trip manager column to the right edge and shifts the indicator left by
		/// the same column width.
		/// </summary>
		public HorizontalAlignType HorizontalAlign
		{
			get;
			set;
		}
		#endregion

		/// <summary>
		/// Default of 1 maps one datum to each virtual x unit; the value 0 is never handled by the
		/// conversions below.
		/// </summary>
		protected int dataPerLine = 1;

		#region Constructor
		public TrendGraph(GraphObj parent)
			: base(parent, 0, 0, 0, 0, 1, 16, FillMode.Display)
		{
		}
		#endregion

		#region Draw
		/// <summary>
		/// Fills the whole graph with the background colour, then draws a shadowed frame inflated
		/// one pixel around the scroll region, so the frame sits just outside the area the data is
		/// drawn in.
		/// </summary>
		public override void DrawPrivate(object dc)
		{
			Rectangle rect = Rectangle.Empty;

			GetLocation(out rect);
			Drawer.DrawIF.FillRectangle(dc, BackColor, rect);

			PColor c1 = default(PColor), c2 = default(PColor);

			if (scroll != null)
			{
				scroll.GetLocation(out rect);
				rect.Inflate(1, 1);

				GetShadeColor(GetBackground(), out c1, out c2);
				Drawer.DrawIF.DrawShadowedRect(dc, rect, borderWidth, c1, c2);
			}
		}

		#endregion

		#region Arrange
		/// <summary>
		/// Base arrangement runs first so the scrollbar height is known; d is then the height left
		/// above the scrollbar.
		/// </summary>
		public override void ArrangePrivate()
		{
			int space = XS(5);
			int stateAreaWidth = XS(10);
			int axisWidth = XS(50);
			int sideBarHeight = YS(30);

			base.ArrangePrivate();
			int d = Height;
			if (hScrollbar != null)
			{
				d -= hScrollbar.Height;
			}

			TrendAxis axis = GetChild(typeof(TrendAxis)) as TrendAxis;
			IndicatorGroup i = GetIndicatorGroup();
			TripManager tripman = GetChild(typeof(TripManager)) as TripManager;
			MarkManager markman = GetChild(typeof(MarkManager)) as MarkManager;
			MarkImageManager markManImg = GetChild(typeof(MarkImageManager)) as MarkImageManager;

			if (scroll != null && axis != null)
			{
				// Example with unscaled XS and FontSize 12: 5 + (24 + 16) = 45 units of axis
				// height.
				int axisHeight = space + XS(FontSize * 2 + 16);
				Rectangle rect = Rectangle.Empty;

				// With the trip manager shown and default alignment, a 500 wide graph gives rect.X
				// 50 and width 440; right alignment keeps width 440 but starts at 0.
				if (tripman.Visible)
				{
					rect.X = axisWidth;
					rect.Width = Width - axisWidth - stateAreaWidth;
					if (HorizontalAlign == HorizontalAlignType.Right)
					{
						rect.X = 0;
					}
				}
				else
				{
					rect.X = 0;
					rect.Width = Width - stateAreaWidth;
				}
				// A visible mark bar takes sideBarHeight off the top, and the plotting rectangle
				// starts below it.
				if (markman.Visible)
				{
					rect.Y = sideBarHeight;
					rect.Height = d - sideBarHeight - axisHeight;
				}
				else
				{
					rect.Y = 0;
					rect.Height = d - axisHeight;
				}

				axis.X = rect.Left;
				axis.Y = d - axisHeight;
				axis.SetSize(rect.Width, axisHeight);

				// When the indicator lives inside the trend screen its position is left alone and
				// only its size follows this layout.
				if (!i.IsInsideTrendScreen())
				{
					i.X = Width - stateAreaWidth;
					if (HorizontalAlign == HorizontalAlignType.Right)
					{
						i.X -= axisWidth;
					}
					i.Y = rect.Top;
				}
				i.Width = stateAreaWidth;
				i.Height = rect.Height;

				markman.X = rect.Left;
				markman.Y = 0;
				markman.Width = rect.Width;
				markman.Height = sideBarHeight;

				// Mark Image
				markManImg.X = rect.Left;
				markManImg.Y = 0;
				markManImg.Width = rect.Width;
				markManImg.Height = sideBarHeight;

				// The scroll region starts one unit lower and is one unit shorter than rect,
				// keeping it inside the frame drawn by DrawPrivate.
				scroll.X = rect.Left;
				scroll.Y = rect.Top + 1;
				scroll.SetSize(rect.Width, rect.Height - 1);

				// State
				tripman.X = 0;
				if (HorizontalAlign == HorizontalAlignType.Right)
				{
					tripman.X = Width - axisWidth;
				}
				// The trip manager extends YS(5) above and below the plotting rectangle.
				tripman.Y = rect.Top - YS(5);
				tripman.Width = axisWidth;
				tripman.Height = rect.Height + YS(10);
			}
			// Runs after all children are placed, so scroll ranges follow the new sizes.
			SetupScroll();
		}
		#endregion

		#region Scroll
		/// <summary>
		/// Moves the scroll region and scrollbar to vx, then, if visible, redraws the axis and
		/// visible marks into the back buffer, each inside its own saved clip state. The scrollbar
		/// is drawn last and everything is flushed to the front buffer.
		/// </summary>
		public override void ScrollX(long vx)
		{
			TrendAxis axis = GetChild(typeof(TrendAxis)) as TrendAxis;
			MarkManager mark = GetChild(typeof(MarkManager)) as MarkManager;
			MarkImageManager markImage = GetChild(typeof(MarkImageManager)) as MarkImageManager;
			HScrollbar sb = GetChild(typeof(HScrollbar)) as HScrollbar;

			if (scroll != null)
			{
				scroll.ScrollX(vx);
				sb.SetValue(vx);
			}

			if (Visible)
			{
				object dc = DC();
				object backDC = BackDC();

				if (axis != null)
				{
					Drawer.DrawIF.SaveState(backDC);
					axis.Clip(backDC);
					axis.Erase(backDC);
					axis.Draw(backDC);
					Drawer.DrawIF.RestoreState(backDC);
				}

				if ((mark != null) && (mark.Visible))
				{
					Drawer.DrawIF.SaveState(backDC);
					mark.Clip(backDC);
					mark.Erase(backDC);
					mark.Draw(backDC);
					Drawer.DrawIF.RestoreState(backDC);
				}

				// The image marks are drawn without an erase step, unlike the axis and marks
				// above.
				if ((markImage != null) && (markImage.Visible))
				{
					Drawer.DrawIF.SaveState(backDC);
					markImage.Clip(backDC);
					markImage.Draw(backDC);
					Drawer.DrawIF.RestoreState(backDC);
				}

				// Both buffers are clipped to this graph so the flush only copies the graph's own
				// area.
				Drawer.DrawIF.SaveState(dc);
				Drawer.DrawIF.SaveState(backDC);

				Clip(dc);
				Clip(backDC);
				sb.Draw(backDC);

				Flush(dc, backDC);

				Drawer.DrawIF.RestoreState(backDC);
				Drawer.DrawIF.RestoreState(dc);
			}
		}
		#endregion

		#region Event
		/// <summary>
		/// Hit-tests in priority order: the mark bar first, then the image mark bar, each with the
		/// point shifted by that child's own transformation. After that the other children are
		/// tried in list order, and the first hit wins. The result is null when there are no
		/// children or nothing is hit.
		/// </summary>
		public override GraphObj GetSelectedChild(Point point, bool visible, bool enable)
		{
			GraphObj o = null;

			if (children != null && children.Count > 0)
			{
				Point org = Transformation();
				point.Offset(org);

				{
					MarkManager man = GetChild(typeof(MarkManager)) as MarkManager;
					Point pt = point;
					pt.Offset(man.Transformation());

					if (man.IsSelected(pt, visible, enable))
					{
						o = man;
					}
				}

				if (o == null)
				{
					MarkImageManager man = GetChild(typeof(MarkImageManager)) as MarkImageManager;
					Point pt = point;
					pt.Offset(man.Transformation());

					if (man.IsSelected(pt, visible, enable))
					{
						o = man;
					}
				}

				if (o == null)
				{
					foreach (GraphObj child in children)
					{
						// The mark bar was already tested above, so the loop passes over it.
						if (child == GetChild(typeof(MarkManager)))
						{
						}
						else if (child.IsSelected(point, visible, enable))
						{
							o = child;
							break;
						}
					}
				}
			}
			return o;
		}

		/// <summary>
		/// Must be called before the update methods. It configures the axis origin number,
		/// interval, origin time and Time1 display mode from the provider. It resets nextDataNo to
		/// 0 so the next update treats all provider data as new, clears the screen's data count and
		/// position, and hides both cursors with -1.
		/// </summary>
		public void Setup(MelviRix.Data.Core.IDataProvider dataProvider)
		{
			this.dataProvider = dataProvider;

			TrendAxis axis = (GetChild(typeof(TrendAxis))) as TrendAxis;
			axis.SetOriginNo(dataProvider.OriginNo);
			axis.SetInterval(dataProvider.Interval);
			axis.SetOrigin(dataProvider.OriginTime);
			axis.SetDispMode(TimeMode.Time1);
			nextDataNo = 0;

			TrendScreen screen = (GetChild(typeof(TrendScreen))) as TrendScreen;
			screen.DataNum = 0;
			screen.SetVSize();
			screen.SetVPosition(0, 0);
			screen.Setup(dataProvider);

			TrendCursor cursor = screen.GetChild(typeof(TrendCursor)) as TrendCursor;
			cursor.SetCursorPos(-1, -1);
		}

		/// <summary>
		/// Changes the scale while keeping the same data centred. The centre is the middle of the
		/// visible range or, when both cursors are set, the middle between them.
		/// </summary>
		public virtual void SetDataPerLine(int dataPerLine, bool scroll = true)
		{
			if (XAxis != null)
			{
				TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

				// The visible range is read before the axis scale changes because GetDataNo uses
				// the current scale.
				long start = XAxis.GetDataNo(screen.viewPointX);
				long end = XAxis.GetDataNo(screen.viewPointX + screen.Width);

				XAxis.SetDataPerLine(dataPerLine);
				Arrange();

				long ca, cb;
				TrendCursor tc = screen.GetChild(typeof(TrendCursor)) as TrendCursor;
				tc.GetCursorPos(out ca, out cb);
				if ((ca >= 0) && (cb >= 0))
				{
					start = ca;
					end = cb;
				}

				long originNo = XAxis.GetOriginNo();
				// Example: start 1000, end 1400, origin 0 gives dataNo 1200; a new dataPerLine of
				// 2 gives vx 600, and a screen width of 400 centres it at 400. A dataPerLine of -3
				// gives 3600 - 200 = 3400.
				long dataNo = (int)((start + end) / 2 - originNo);

				long vx;
				if (dataPerLine > 0)
				{
					vx = dataNo / dataPerLine;
				}
				else
				{
					vx = dataNo * -dataPerLine;
				}
				vx -= screen.Width / 2;
				// Centring near the start would give a negative position, so it is held at 0.
				if (vx < 0)
				{
					vx = 0;
				}

				// The view is not moved while printing or when the caller passes scroll as false,
				// but the field and data are still updated.
				if (isPrint == false && scroll != false)
				{
					screen.ScrollX((int)vx);
				}
				this.dataPerLine = dataPerLine;
				UpdateData();
			}
		}

		public int GetDataPerLine()
		{
			return dataPerLine;
		}

		/// <summary>
		/// Updates the data extent of the axis, screen, cursor and range without drawing. Repeated
		/// calls with no new real or predicted data do nothing.
		/// </summary>
		public virtual void UpdateData()
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;
			TrendAxis axis = GetChild(typeof(TrendAxis)) as TrendAxis;
			TrendCursor cursor = screen.GetChild(typeof(TrendCursor)) as TrendCursor;
			TrendRange range = screen.GetChild(typeof(TrendRange)) as TrendRange;
			IndicatorGroup indicator = GetIndicatorGroup();

			if (dataProvider != null)
			{
				long next = dataProvider.NextNo;

				long nextPredict = 0;
				if (dataProvider is IPredictDataProvider)
				{
					nextPredict = (dataProvider as IPredictDataProvider).NextPredictDataNo;
				}

				if ((next > nextDataNo) || (nextPredict > predictNextDataNo))
				{
					// The screen covers up to whichever is further, real or predicted data. The
					// cursor is limited to real data only.
					screen.DataNum = Math.Max(next, nextPredict) - dataProvider.OriginNo;
					axis.SetOriginNo(dataProvider.OriginNo);
					axis.SetOrigin(dataProvider.OriginTime);
					screen.SetVSize();
					cursor.SetNextNo(next);
					range.SetNextNo(Math.Max(next, nextPredict));

					screen.OnUpdateData();

					nextDataNo = next;
					predictNextDataNo = nextPredict;
				}
			}
		}

		/// <summary>
		/// Same data update as UpdateData plus an incremental redraw. The provider must already be
		/// set through Setup.
		/// </summary>
		public virtual void UpdateDataFlush(bool autoScroll = true)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;
			IndicatorGroup indicator = GetIndicatorGroup();
			TrendAxis axis = GetChild(typeof(TrendAxis)) as TrendAxis;
			TrendCursor cursor = screen.GetChild(typeof(TrendCursor)) as TrendCursor;
			TrendRange range = screen.GetChild(typeof(TrendRange)) as TrendRange;
			HScrollbar sb = GetChild(typeof(HScrollbar)) as HScrollbar;
			MarkManager mark = GetChild(typeof(MarkManager)) as MarkManager;
			MarkImageManager markImg = GetChild(typeof(MarkImageManager)) as MarkImageManager;

			long next = dataProvider.NextNo;

			long nextPredict = 0;
			if (dataProvider is IPredictDataProvider)
			{
				nextPredict = (dataProvider as IPredictDataProvider).NextPredictDataNo;
			}

			if ((next > nextDataNo) || (nextPredict > predictNextDataNo))
			{
				screen.DataNum = Math.Max(next, nextPredict) - dataProvider.OriginNo;

				// Origin and start positions are captured before the axis origin moves so the code
				// can tell afterwards whether the view shifted.
				long bOrgPos = axis.GetOriginPos();
				long bStartPos = screen.viewPointX + bOrgPos;
				long bViewPoint = screen.viewPointX;

				axis.SetOriginNo(dataProvider.OriginNo);
				axis.SetOrigin(dataProvider.OriginTime);

				long aOrgPos = axis.GetOriginPos();
				screen.SetVSize();
				cursor.SetNextNo(next);
				range.SetNextNo(Math.Max(next, nextPredict));

				if ((dataOutOfView != null) && (screen.vsizeX > screen.Width))
				{
					dataOutOfView(this, null);
				}

				screen.OnUpdateData();

				// Auto scroll jumps to the newest data at the right end, held at 0 while the data
				// is narrower than the screen.
				if (autoScroll)
				{
					screen.viewPointX = screen.vsizeX - screen.Width;
					if (screen.viewPointX < 0)
					{
						screen.viewPointX = 0;
					}
				}
				else if (aOrgPos != bOrgPos)
				{
					// Without auto scroll, a moved origin shifts the viewpoint by the same amount
					// so the same data stays on screen. Example: origin 100 to 160 with viewpoint
					// 500 gives 440.
					screen.viewPointX = (long)bViewPoint - (aOrgPos - bOrgPos);
					if (screen.viewPointX < 0)
					{
						screen.viewPointX = 0;
					}
				}

				long startPos = screen.viewPointX + aOrgPos;

				object backDC = BackDC();
				if (backDC != null)
				{
					// Unchanged start means only the strip from the previous last datum to the new
					// end needs drawing; one extra column on the left redraws the joining segment.
					if (startPos == bStartPos)
					{
						long dataNo = (nextDataNo < 2) ? 0 : nextDataNo - 2;
						dataNo = axis.GetStartNo(dataNo);

						DataStatus s = 0;
						int left = screen.RootToChildX(ChildToRootX(axis.GetX(nextDataNo - 1, ref s))) - 1;
						int right = screen.RootToChildX(ChildToRootX(axis.GetX(next - 1, ref s)));
						int width = screen.RootToChildX(ChildToRootX(axis.GetX(Math.Max(next, nextPredict) - 1, ref s)));
						// With a predicting provider, the redrawn strip reaches at least 20 units
						// past the real data.
						if ((dataProvider is IPredictDataProvider) && (width - right < 20))
						{
							width = right + 20;
						}

						screen.DrawArea(backDC, left, width - left + 1);
						Drawer.DrawIF.SaveState(backDC);
						screen.ClipArea(backDC, left, width - left + 1);

						// cursor not moving
						cursor.DrawNotMovingCursor(backDC);

						Drawer.DrawIF.RestoreState(backDC);
					}
					else
					{
						// For a shift of under three quarters of the width (300 for a 400 wide
						// screen), existing pixels are moved by dx and only the exposed right
						// strip is redrawn. Larger shifts redraw the whole screen.
						int dx = (int)(startPos - bStartPos);
						if (bStartPos >= 0 && sb.Visible == true)
						{
							if (dx < screen.Width / 4 * 3)
							{
								// && binds tighter than ||, so this reads bStartPos != 0 ||
								// (exactly one new datum && positive DataPerLine).
								if (bStartPos != 0 || next == (nextDataNo + 1) && axis.DataPerLine > 0)
								{
									screen.ScrollCopyX(backDC, dx);

									dx++;
									DataStatus s = 0;
									// Taking the minimum with Width - dx guarantees at least the
									// dx exposed columns are redrawn, including the extra column
									// added by dx++.
									int left = Math.Min(screen.RootToChildX(ChildToRootX(axis.GetX(nextDataNo - 1, ref s))) - 1
										, screen.Width - dx);
									screen.DrawArea(backDC, left, screen.Width - left);
								}
								else
								{
									screen.Draw(backDC);
								}
							}
							else
							{
								screen.Draw(backDC);
							}
						}
						else
						{
							screen.Draw(backDC);
						}

						// axis
						if (axis != null)
						{
							axis.Erase(backDC);
							axis.Draw(backDC);
						}

						// Mark
						if (mark != null && mark.Visible == true)
						{
							mark.Erase(backDC);
							mark.Draw(backDC);
						}

						// Mark Image
						if (markImg != null && markImg.Visible == true)
						{
							markImg.Draw(backDC);
						}
					}

					// When the indicator is inside the trend screen, this method does not draw it.
					if (indicator != null)
					{
						if (indicator.IsInsideTrendScreen() == false)
						{
							indicator.Draw(backDC);
						}
					}

					if (sb != null)
					{
						sb.Draw(backDC);
					}
					Flush();

					// cursor
					if (cursor != null)
					{
						// The moving cursor is drawn straight onto the front buffer after the
						// flush, so it is not part of the back buffer.
						object frontDC = DC();
						Drawer.DrawIF.SaveState(frontDC);

						cursor.DrawMovingCursor(frontDC);

						Drawer.DrawIF.RestoreState(frontDC);
					}
				}

				// The recorded numbers change only after drawing, because the redraw uses the old
				// nextDataNo as the left edge of the new strip.
				nextDataNo = next;
				predictNextDataNo = nextPredict;
			}
		}

		public void UpdateScroll()
		{
			SetupScroll();
			(GetChild(typeof(HScrollbar)) as HScrollbar).DisplayBar();
		}

		/// <summary>
		/// Both values stay -1 when the screen has no cursor.
		/// </summary>
		public void GetCursor(out long cursorA, out long cursorB)
		{
			cursorA = -1;
			cursorB = -1;

			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;
			TrendCursor cursor = screen.GetChild(typeof(TrendCursor)) as TrendCursor;

			if (cursor != null)
			{
				cursor.GetCursorPos(out cursorA, out cursorB);
			}
		}

		/// <summary>
		/// Sets both cursors and, when B is set, scrolls so B is centred. The scroll uses the same
		/// conversion as SetDataPerLine, clamped into the scrollbar's min to max - view range.
		/// Example: B 5000, origin 1000 and dataPerLine 4 give 1000 - 200 = 800 on a 400 wide
		/// screen, cut to 700 if max - view is 700.
		/// </summary>
		public virtual void UpdateCursor(long cursorA, long cursorB)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;
			TrendCursor cursor = screen.GetChild(typeof(TrendCursor)) as TrendCursor;
			HScrollbar hScroll = GetChild(typeof(HScrollbar)) as HScrollbar;

			// cursor
			if (cursor != null)
			{
				cursor.UpdateCursorPos(cursorA, cursorB);
				if ((cursorB >= 0) & (XAxis != null))
				{
					long vx, originno = XAxis.GetOriginNo();
					if (dataPerLine > 0)
					{
						vx = (cursorB - originno) / dataPerLine;
					}
					else
					{
						vx = (cursorB - originno) * -dataPerLine;
					}
					vx -= screen.Width / 2;
					long curv = hScroll.value;
					if (vx > (hScroll.max - hScroll.view))
					{
						vx = hScroll.max - hScroll.view;
					}
					// The maximum is applied first, so if max - view is below min the result is
					// min.
					if (vx < hScroll.min)
					{
						vx = hScroll.min;
					}
					if (curv != vx)
					{
						ScrollX(vx);
						if (scrollChanged != null)
						{
							scrollChanged(this, null);
						}
					}
				}
			}
		}


		/// <summary>
		/// -1 for both cursors hides them; the view is not moved.
		/// </summary>
		public virtual void ClearCursor()
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;
			TrendCursor cursor = screen.GetChild(typeof(TrendCursor)) as TrendCursor;

			if (cursor != null)
			{
				cursor.UpdateCursorPos(-1, -1);
			}
		}

		/// <summary>
		/// Detaches the indicator from whichever group holds it, reattaches it to the screen or to
		/// this graph, and then sets its mode. ArrangePrivate and UpdateDataFlush read that mode to
		/// decide whether to place and draw it here.
		/// </summary>
		public void SetIndicatorPositionMode(bool indicatorInsideTrendScreen)
		{
			IndicatorGroup indicator = GetIndicatorGroup();
			if (indicator != null)
			{
				(indicator.parent as GraphGroup).RemoveGraph(indicator);

				if (indicatorInsideTrendScreen == true)
				{
					TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;
					screen.AddGraph(indicator);
				}
				else
				{
					AddGraph(indicator);
				}

				indicator.SetPositionMode(indicatorInsideTrendScreen);
			}
		}
		public void ShowIndicator(bool visible)
		{
			IndicatorGroup indicator = GetIndicatorGroup();
			if (indicator != null)
			{
				indicator.Show(visible);
			}
		}
		#endregion

		#region Mark
		/// <summary>
		/// Plain marks go to the mark bar; a missing manager makes the call do nothing.
		/// </summary>
		public void AppendMark(MarkData mark)
		{
			MarkManager man = GetChild(typeof(MarkManager)) as MarkManager;

			if (man != null)
			{
				man.AppendMark(mark);
			}
		}

		public void DeleteMark(long start, long end)
		{
			MarkManager man = GetChild(typeof(MarkManager)) as MarkManager;

			if (man != null)
			{
				man.DeleteMark(start, end);
			}
		}

		/// <summary>
		/// Note, cursor, vertical, channel, LVRT and LVRT statistics marks are all forwarded to the
		/// trend screen and ignored when it is absent.
		/// </summary>
		public void AppendMarkNote(MarkData mark)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.AppendMarkNote(mark);
			}
		}

		public void DeleteMarkNote(long start, long end)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.DeleteMarkNote(start, end);
			}
		}

		public void AppendMarkCursor(MarkData mark)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.AppendMarkCursor(mark);
			}
		}

		public void DeleteMarkCursor(long start, long end)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.DeleteMarkCursor(start, end);
			}
		}

		public void AppendMarkVertical(MarkData mark)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.AppendMarkVertical(mark);
			}
		}

		public void DeleteMarkVertical(long start, long end)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.DeleteMarkVertical(start, end);
			}
		}

		public void AppendMarkChannel(MarkData mark)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.AppendMarkChannel(mark);
			}
		}

		public void DeleteMarkChannel(long start, long end)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.DeleteMarkChannel(start, end);
			}
		}

		public void AppendMarkLVRT(MarkData mark)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.AppendMarkLVRT(mark);
			}
		}

		public void DeleteMarkLVRT(long start, long end)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.DeleteMarkLVRT(start, end);
			}
		}

		public void AppendMarkLVRTStatistics(MarkData mark)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.AppendMarkLVRTStatistics(mark);
			}
		}

		public void DeleteMarkLVRTStatistics(long start, long end)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.DeleteMarkLVRTStatistics(start, end);
			}
		}


		/// <summary>
		/// Image marks are handled by the image mark bar rather than the screen.
		/// </summary>
		public void AppendMarkImage(MarkData mark)
		{
			MarkImageManager man = GetChild(typeof(MarkImageManager)) as MarkImageManager;

			if (man != null)
			{
				man.AppendMark(mark);
			}
		}

		public void DeleteMarkImage(long start, long end)
		{
			MarkImageManager man = GetChild(typeof(MarkImageManager)) as MarkImageManager;

			if (man != null)
			{
				man.DeleteMark(start, end);
			}
		}

		/// <summary>
		/// Chooses the owner by runtime type, testing Mark before MarkImage; any other mark kind is
		/// handed to the screen.
		/// </summary>
		public void DeleteMark(MarkBase mark)
		{
			if (mark is Mark)
			{
				MarkManager man = GetChild(typeof(MarkManager)) as MarkManager;
				if (man != null)
					man.DeleteMark(mark as Mark);
			}
			else if (mark is MarkImage)
			{
				MarkImageManager man = GetChild(typeof(MarkImageManager)) as MarkImageManager;
				if (man != null)
					man.DeleteMark(mark as MarkImage);
			}
			else
			{
				TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;
				if (screen != null)
					screen.DeleteMark(mark);
			}
		}
		#endregion

		public void SetActiveNo(int waveNo)
		{
			TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;

			if (screen != null)
			{
				screen.SetActiveNo(waveNo);
			}
		}

		/// <summary>
		/// Only restores the scale to 1; unlike SetDataPerLine it neither rearranges, scrolls nor
		/// refreshes data.
		/// </summary>
		public virtual void Reset()
		{
			dataPerLine = 1;
			if (XAxis != null)
			{
				XAxis.SetDataPerLine(1);
			}
		}
		/// <summary>
		/// Inverse of the data-to-position conversion. Example: vx 250 with dataPerLine 4 and
		/// origin 1000 gives 2000; with -5 it gives 50 + 1000 = 1050.
		/// </summary>
		public virtual long GetViewStartDataNo()
		{
			long dataNo = 0;

			long vx, vy;
			GetVPosition(out vx, out vy);

			long originNo = XAxis.GetOriginNo();
			if (dataPerLine > 0)
			{
				dataNo = (int)vx * dataPerLine + originNo;
			}
			else
			{
				dataNo = (int)vx / -dataPerLine + originNo;
			}

			return dataNo;
		}

		/// <summary>
		/// Converts the data number to a start position, clamps it into the scrollbar range and
		/// scrolls only on change. It does nothing without a scrollbar and does not raise
		/// scrollChanged.
		/// </summary>
		public virtual void SetViewStartDataNo(long dataNo)
		{
			long vx;
			long originNo = XAxis.GetOriginNo();
			if (dataPerLine > 0)
			{
				vx = (dataNo - originNo) / dataPerLine;
			}
			else
			{
				vx = (dataNo - originNo) * -dataPerLine;
			}

			HScrollbar sb = GetChild(typeof(HScrollbar)) as HScrollbar;
			if (sb != null)
			{
				long curv = sb.value;
				if (vx > (sb.max - sb.view))
				{
					vx = sb.max - sb.view;
				}
				if (vx < sb.min)
				{
					vx = sb.min;
				}
				if (curv != vx)
				{
					ScrollX(vx);
				}
			}
		}

		/// <summary>
		/// Counts the data that fit the visible width. With a negative scale a partly shown datum
		/// at the edge adds one: width 400 at -3 gives 133 + 1 = 134. The count is capped at the
		/// provider's total when one is set.
		/// </summary>
		public virtual long GetViewDataNum()
		{
			long dataNum = 0;

			long width, height;
			GetRSize(out width, out height);

			if (dataPerLine > 0)
			{
				dataNum = (int)width * dataPerLine;
			}
			else
			{
				dataNum = (int)width / -dataPerLine + 1;
			}

			if (dataProvider != null)
			{
				if (dataNum > dataProvider.DataNum)
				{
					dataNum = dataProvider.DataNum;
				}
			}

			return dataNum;
		}

		/// <summary>
		/// Same count for a scale passed in rather than the current one, without the provider cap.
		/// </summary>
		public int GetViewDataNumCapacity(int dataPerLine)
		{
			int dataNumCapacity = 0;

			long width, height;
			GetRSize(out width, out height);

			if (dataPerLine > 0)
			{
				dataNumCapacity = (int)width * dataPerLine;
			}
			else
			{
				dataNumCapacity = (int)width / -dataPerLine + 1;
			}

			return dataNumCapacity;
		}

		/// <summary>
		/// Redraws only the data from startNo to endNo, widened by one datum on each side. Axis x
		/// positions are made relative by subtracting axis.X, and nothing happens without a back
		/// buffer.
		/// </summary>
		public void DrawAlarmAndData(long startNo, long endNo)
		{
			object backDC = BackDC();
			if (backDC != null)
			{
				TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;
				TrendAxis axis = GetChild(typeof(TrendAxis)) as TrendAxis;

				DataStatus s = 0;
				int left = axis.GetX(startNo - 1, ref s) - axis.X;
				int width = axis.GetX(endNo + 1, ref s) - axis.X;
				Drawer.DrawIF.SaveState(backDC);
				screen.ClipArea(backDC, left, width - left + 1);
				screen.DrawRangeData(backDC, startNo, endNo);
				Drawer.DrawIF.RestoreState(backDC);

				Flush();
			}
		}

		/// <summary>
		/// Runs only the base scroll layout, without placing children or calling SetupScroll.
		/// </summary>
		public void ArrangeScroll()
		{
			base.ArrangePrivate();
		}

		/// <summary>
		/// Searches this graph first and then the trend screen, since SetIndicatorPositionMode can
		/// put the indicator in either; the result is null if neither holds one.
		/// </summary>
		private IndicatorGroup GetIndicatorGroup()
		{
			IndicatorGroup indicator = GetChild(typeof(IndicatorGroup)) as IndicatorGroup;
			if (indicator == null)
			{
				TrendScreen screen = GetChild(typeof(TrendScreen)) as TrendScreen;
				if (screen != null)
				{
					indicator = screen.GetChild(typeof(IndicatorGroup)) as IndicatorGroup;
				}
			}
			return indicator;
		}
	}
}

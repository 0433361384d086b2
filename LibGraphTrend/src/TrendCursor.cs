using System;
using System.Drawing;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using MelviRix.Data.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Trend
{
	/// <summary>
	/// Cursor of TrendGraph.
	/// </summary>
	public class TrendCursor : GraphObj
	{
		public static bool PrintDetail = true;

		/// <summary>
		/// Protected static attribute `mouseX`.
		/// </summary>
		protected static int mouseX = 0;

		/// <summary>
		/// Type of moving cursor.
		/// </summary>
		public enum MoveCursorType
		{
			/// <summary>
			/// No moving cursors.
			/// </summary>
			None,

			/// <summary>
			/// Cursor A.
			/// </summary>
			CursorA,

			/// <summary>
			/// Cursor B.
			/// </summary>
			CursorB
		};

		/// <summary>
		/// Data No of cursor A.
		/// </summary>
		protected long cursorA;

		/// <summary>
		/// Data No of cursor B.
		/// </summary>
		protected long cursorB;

		/// <summary>
		/// Data No of next received data.
		/// </summary>
		private long nextNo;

		/// <summary>
		/// X-axis attached with this cursor.
		/// </summary>
		protected TrendAxis xAxis;

		/// <summary>
		/// Label display mode of this cursor.
		/// </summary>
		protected LabelMode labelMode;

		/// <summary>
		/// The moving cursor.
		/// </summary>
		private MoveCursorType moveCursor;

		/// <summary>
		/// Cursor starts dragging.
		/// </summary>
		private bool startDragging;

		/// <summary>
		/// Show context menu.
		/// </summary>
		private bool showContextMenu;

		/// <summary>
		/// Whether to convert dimension automatically or not.
		/// </summary>
		public bool DimensionAutoConvert = false;

		/// <summary>
		/// Instantiate a new <see cref="TrendCursor"/> class.
		/// </summary>
		/// <param name="parent">Parent object.</param>
		/// <param name="x">X-coordinate.</param>
		/// <param name="y">Y-coordinate.</param>
		/// <param name="width">Width of the cursor.</param>
		/// <param name="height">Height of the cursor.</param>
		/// <param name="xAxis">X-asix attached with this cursor.</param>
		public TrendCursor(GraphObj parent, int x, int y, int width, int height, TrendAxis xAxis)
			: base(parent, x, y, width, height)
		{
			// A value of -1 means the cursor is not placed.
			cursorA = -1;
			cursorB = -1;
			nextNo = 0;
			this.xAxis = xAxis;
			ForeColor = PColor.Yellow;
			moveCursor = MoveCursorType.None;
			startDragging = false;
			showContextMenu = false;
		}

		/// <summary>
		/// Rearrange in Arrange().
		/// </summary>
		public override void ArrangePrivate()
		{
			if (parent is Scroll)
			{
				// The cursor covers the whole virtual scroll area, not just the visible part, so
				// it can be drawn at any data number.
				Width = (int)((Scroll)parent).vsizeX;
				Height = (int)((Scroll)parent).vsizeY;
			}
		}

		/// <summary>
		/// Draw in Draw().
		/// </summary>
		/// <param name="dc">Device context.</param>
		public override void DrawPrivate(object dc)
		{
			DrawNotMovingCursor(dc);
		}

		/// <summary>
		/// Get clip rectangle in Clip().
		/// </summary>
		/// <param name="rect">Clip rectangle.</param>
		public override void GetClipRect(out System.Drawing.Rectangle rect)
		{
			parent.GetClipRect(out rect);
		}

		/// <summary>
		/// Draw a not moving cursor.
		/// </summary>
		/// <param name="backDc">Background device context.</param>
		public void DrawNotMovingCursor(object backDc)
		{
			// When nothing is being dragged, both cursors go to the back view. While one cursor is
			// dragged, only the other one is kept there, and the dragged one is drawn straight
			// onto the front context by DrawMovingCursor.
			if (moveCursor == MoveCursorType.None)
			{
				DrawStatusA(backDc);
			}
			else if (moveCursor == MoveCursorType.CursorB)
			{
				DrawStatusC(backDc);
			}
			else if (moveCursor == MoveCursorType.CursorA)
			{
				DrawStatusB(backDc);
			}
		}

		/// <summary>
		/// Draw the moving cursor.
		/// </summary>
		/// <param name="dc">Device context.</param>
		public void DrawMovingCursor(object dc)
		{
			if (moveCursor == MoveCursorType.CursorB)
			{
				DrawStatusB(dc);
			}
			else if (moveCursor == MoveCursorType.CursorA)
			{
				DrawStatusC(dc);
			}
		}

		/// <summary>
		/// Draw a cursor at (cursor, *).
		/// </summary>
		/// <param name="dc">Device context.</param>
		/// <param name="cursor">Data No of the cursor position.</param>
		protected virtual void DrawCursor(object dc, long cursor)
		{
			// Negative data numbers mean no cursor, and samples outside the visible range are not
			// drawn.
			if (cursor >= 0)
			{
				long leftNo, rightNo;
				xAxis.GetDrawArea(out leftNo, out rightNo);
				if (cursor >= leftNo && cursor <= rightNo)
				{
					DataStatus status = DataStatus.Normal;
					int x = xAxis.GetX(cursor, ref status);
					DrawIF.SaveState(dc);
					Clip(dc);
					Rectangle rect = new Rectangle();
					parent.GetLocation(out rect);
					int top = rect.Top;
					int bottom = top + parent.Height;
					Point origin = new Point();
					parent.GetOrigin(out origin);
					x += origin.X;
					if (!isPrint)
					{
						// normal color
						DrawIF.DrawLine(dc, new Point(x, top), new Point(x, bottom), ForeColor);
					}
					else
					{
						// use DotLine
						DrawIF.DrawDotLine(dc, new Point(x, top), new Point(x, bottom), ForeColor);
					}

					// Draw a mark on each waves if possible.
					((TrendGraph)parent.parent).GetLocation(out rect);
					foreach (GraphObj screen in parent.children)
					{
						if (screen is Wave && screen != this && screen.Visible)
						{
							Wave wave = (Wave)screen;
							double data;
							wave.GetData(cursor, out data, out status);
							// Markers go only on samples whose status is Normal, Caution or
							// Warning.
							if (status != DataStatus.Normal && status != DataStatus.Caution && status != DataStatus.Warning)
							{
								continue;
							}
							int waveX = wave.GetY(data, ref status);
							// Y values at or beyond -32768 and 32767 are skipped, along with
							// NoData.
							if (waveX > -32768 && waveX < 32767 && status != DataStatus.NoData)
							{
								waveX += rect.Top;
								DrawIF.DrawEllipse(dc, new Rectangle(x - 2, waveX - 2, 4, 4), ForeColor, 1);
							}
						}
					}
					DrawIF.RestoreState(dc);
				}
			}
		}

		/// <summary>
		/// Erase in Draw().
		/// </summary>
		/// <param name="dc">Device context.</param>
		public override void Erase(object dc)
		{
			XAxis xAxis = ((TrendGraph)parent.parent).XAxis;
			int x;
			DataStatus status = DataStatus.Normal;
			if (cursorA >= 0 || cursorB >= 0)
			{
				DrawIF.SaveState(dc);
				Clip(dc);
				// Eraze cursors.
				if (cursorA != cursorB)
				{
					// Two cursors.
					if (cursorA >= 0)
					{
						// Each strip is XS(5) wide and starts XS(2) left of the line, covering the
						// line and its 4 px wave dots.
						x = xAxis.GetX(cursorA, ref status) - xAxis.Rect.Left;
						((TrendScreen)parent).DrawArea(dc, x - XS(2), XS(5));
					}
					if (cursorB >= 0)
					{
						x = xAxis.GetX(cursorB, ref status) - xAxis.Rect.Left;
						((TrendScreen)parent).DrawArea(dc, x - XS(2), XS(5));
					}
				}
				else
				{
					// One cursor.
					x = xAxis.GetX(cursorA, ref status) - xAxis.Rect.Left;
					((TrendScreen)parent).DrawArea(dc, x - XS(2), XS(5));
				}
				((TrendScreen)parent).DrawRange(dc);
				DrawIF.RestoreState(dc);
			}
		}

		/// <summary>
		/// Check whether cursor is selected or not.
		/// </summary>
		/// <param name="point">Point.</param>
		/// <param name="visible">Whether cursor in visible mode selectable or not.</param>
		/// <param name="enable">Whether cursor in enable mode selectable or not.</param>
		/// <returns>true if this cursor is selected, otherwise false.</returns>
		public override bool IsSelected(Point point, bool visible, bool enable)
		{
			return CheckMode(visible, enable);
		}

		/// <summary>
		/// Double click this cursor.
		/// </summary>
		/// <param name="button">Event button.</param>
		/// <param name="point">Mouse point.</param>
		public override void MouseDoubleClick(MouseButtons button, Point point)
		{
			MouseDown(button, point, null);
		}

		/// <summary>
		/// Mouse down event.
		/// </summary>
		/// <param name="button">Event button.</param>
		/// <param name="point">Mouse point.</param>
		/// <param name="gesture">Gesture.</param>
		public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
		{
			showContextMenu = false;
			if (button == MouseButtons.Left)
			{
				// Cursor B is tested first, so when both cursors share a position, a press there
				// drags B.
				if (IsCursorSelected(cursorB, point) == true)
				{
					moveCursor = MoveCursorType.CursorB;
					startDragging = true;
				}
				else if (IsCursorSelected(cursorA, point) == true)
				{
					moveCursor = MoveCursorType.CursorA;
					startDragging = true;
				}
				else
				{
					object backDC = BackDC();
					object dc = DC();
					DrawIF.SaveState(dc);
					DrawIF.SaveState(backDC);
					// Erase cursor previous position.
					Erase(backDC);
					// Flush back view.
					Flush(dc, backDC);
					// Put cursors at current position.
					long dataNo = GetDataNo(point.X);
					// A plain left click collapses both cursors onto the clicked sample. B becomes
					// the moving cursor, so dragging before release spreads B away from A.
					cursorA = dataNo;
					cursorB = dataNo;
					moveCursor = MoveCursorType.CursorB;
					// Draw cursor to back view.
					DrawStatusA(backDC);
					// Flush back view.
					Flush(dc, backDC);
					DrawIF.RestoreState(backDC);
					DrawIF.RestoreState(dc);
					if (ValueChanged != null)
					{
						ValueChanged(this, null);
					}
				}
			}
			else if (button == MouseButtons.Right)
			{
				long dataNo = GetDataNo(point.X);
				// A right click on an empty spot moves only cursor B. A right click on a cursor's
				// own sample only raises a flag, and the context menu event fires on MouseUp.
				if (dataNo != cursorA && dataNo != cursorB)
				{
					object backDC = BackDC();
					object dc = DC();
					DrawIF.SaveState(dc);
					DrawIF.SaveState(backDC);
					// Erase cursor previous position.
					Erase(backDC);
					// Flush back view.
					Flush(dc, backDC);
					// Put cursor to current position.
					cursorB = dataNo;
					// Draw cursor to back view.
					DrawStatusA(backDC);
					// Flush back view.
					Flush(dc, backDC);
					DrawIF.RestoreState(backDC);
					DrawIF.RestoreState(dc);
					if (ValueChanged != null)
					{
						ValueChanged(this, null);
					}
				}
				else
				{
					showContextMenu = true;
				}
			}
		}

		/// <summary>
		/// Mouse up event.
		/// </summary>
		/// <param name="button">Event button.</param>
		/// <param name="point">Mouse point.</param>
		/// <param name="gesture">Gesture.</param>
		public override void MouseUp(MouseButtons button, Point point, Gesture gesture = null)
		{
			// startDragging is still true only if a cursor was pressed and never moved. Such a
			// release only clears the drag state. Otherwise the moving cursor is placed at the release point
			// and both cursors go back to the back view.
			if (button == MouseButtons.Left && !startDragging)
			{
				KillTimer(TimerType.MouseMove);
				// It is not dragging yet.
				object backDC = BackDC();
				object dc = DC();
				DrawIF.SaveState(dc);
				DrawIF.SaveState(backDC);
				if (moveCursor == MoveCursorType.CursorA)
				{
					// Erase previous position.
					DrawStatusC(dc);
					cursorA = GetDataNo(point.X);
				}
				else if (moveCursor == MoveCursorType.CursorB)
				{
					// Erase previous position.
					DrawStatusB(dc);
					cursorB = GetDataNo(point.X);
				}
				// moveCursor must be None before DrawPrivate, or the back view would keep only one
				// cursor.
				moveCursor = MoveCursorType.None;
				DrawPrivate(backDC);
				Flush(dc, backDC);
				DrawIF.RestoreState(backDC);
				DrawIF.RestoreState(dc);
			}
			else if (button == MouseButtons.Left)
			{
				moveCursor = MoveCursorType.None;
				startDragging = false;
			}
			if (showContextMenu)
			{
				showContextMenu = false;
				if (ContextActivated != null)
				{
					ContextActivated(this, null);
				}
			}
		}

		/// <summary>
		/// Mouse move event while the button is down.
		/// </summary>
		/// <param name="button">Event button.</param>
		/// <param name="point">Mouse point.</param>
		/// <param name="gesture">Gesture.</param>
		public override void MouseMove(MouseButtons button, Point point, Gesture gesture = null)
		{
			long dataNo;

			if (button == MouseButtons.Left)
			{
				Scroll parent = this.parent as Scroll;

				mouseX = point.X;

				// Inside the view plus a 3 px margin, the auto-scroll timer is stopped. Outside
				// it, OnTimer scrolls every 50 ms.
				if (point.X >= parent.viewPointX - 3 && point.X < parent.viewPointX + parent.Width + 3)
				{
					KillTimer(TimerType.MouseMove);
				}
				else
				{
					SetTimer(TimerType.MouseMove, 50);
				}

				dataNo = GetDataNo(point.X);
				if (moveCursor == MoveCursorType.CursorA && dataNo != cursorA)
				{
					object backDC = BackDC();
					object dc = DC();
					DrawIF.SaveState(dc);
					DrawIF.SaveState(backDC);
					// On the first real move of a drag, the back view is redrawn without the
					// dragged cursor, so the old line does not stay behind when it moves.
					if (startDragging == true)
					{
						Erase(backDC);
						DrawStatusB(backDC);
						Flush(dc, backDC);
						startDragging = false;
					}
					Clip(dc);
					Clip(backDC);
					// It is dragging. (for Cursor A only)
					FlushCursor(dc, backDC, cursorA);
					cursorA = dataNo;
					DrawStatusC(dc);
					DrawIF.RestoreState(backDC);
					DrawIF.RestoreState(dc);
					if (ValueChanged != null)
					{
						ValueChanged(this, null);
					}
				}
				if (moveCursor == MoveCursorType.CursorB && dataNo != cursorB)
				{
					// It is dragging. (for Cursor B only)
					object backDC = BackDC();
					object dc = DC();
					DrawIF.SaveState(dc);
					DrawIF.SaveState(backDC);
					if (startDragging == true)
					{
						Erase(backDC);
						DrawStatusC(backDC);
						Flush(dc, backDC);
						startDragging = false;
					}
					Clip(dc);
					Clip(backDC);
					FlushCursor(dc, backDC, cursorB);
					cursorB = dataNo;
					DrawStatusB(dc);
					DrawIF.RestoreState(backDC);
					DrawIF.RestoreState(dc);
					if (ValueChanged != null)
					{
						ValueChanged(this, null);
					}
				}
			}
		}

		/// <summary>
		/// Mouse move event.
		/// </summary>
		/// <param name="point">Mouse point.</param>
		/// <param name="gesture">Gesture.</param>
		public override void MouseMove(Point point, Gesture gesture=null)
		{
			bool mouseCursor = IsCursorSelected(cursorA, point) || IsCursorSelected(cursorB, point);
			GraphPane pane = GetPane();
			if (pane != null)
			{
				if (mouseCursor == true)
				{
					pane.SetCursor(CursorType.EW);
				}
				else
				{
					pane.SetCursor(CursorType.Default);
				}
			}
		}

		/// <summary>
		/// Performance to be taken over every timer.
		/// </summary>
		/// <param name="type">Timer type.</param>
		public override void OnTimer(TimerType type)
		{
			int diff = 0;
			object backDC;
			object dc;
			long dataNo;
			bool flush;

			if (type == TimerType.MouseMove)
			{
				Scroll scroll = this.parent as Scroll;
				int width = parent.Width;

				// Calculate scroll amount for every timer.
				if (mouseX > scroll.viewPointX + width + 3)
				{
					diff = (int)(mouseX - scroll.viewPointX - width - 3);
					if (scroll.viewPointX >= scroll.vsizeX - width)
					{
						// There is no more right area to scroll.
						diff = 0;
					}
				}
				else if (mouseX < scroll.viewPointX - 3)
				{
					diff = (int)(mouseX - scroll.viewPointX + 3);
					if (scroll.viewPointX <= 0)
					{
						// There is no more left area to scroll.
						diff = 0;
					}
				}

				// Scroll cursor area.
				if (diff != 0)
				{
					int newScrollValue = (int)(scroll.viewPointX + diff);
					long savedCursorPos = -1;

					// The scroll position is clamped to 0 .. vsizeX - width, so one large step
					// cannot run past either end.
					if (newScrollValue < 0)
					{
						newScrollValue = 0;
					}
					else if (newScrollValue > scroll.vsizeX - width)
					{
						newScrollValue = (int)(scroll.vsizeX - width);
					}

					if (moveCursor == MoveCursorType.CursorA)
					{
						savedCursorPos = cursorA;
						// The cursor being dragged is set to -1 while the view scrolls, so any
						// redraw caused by ScrollX skips it (DrawCursor ignores negative numbers).
						// It is restored right after and redrawn at the mouse position below.
						cursorA = -1;	// temporarily
					}
					else if (moveCursor == MoveCursorType.CursorB)
					{
						savedCursorPos = cursorB;
						cursorB = -1;	// temporarily
					}

					// Report to scroll manager.
					ScrollX(newScrollValue);

					if (moveCursor == MoveCursorType.CursorA)
					{
						cursorA = savedCursorPos;
					}
					else if (moveCursor == MoveCursorType.CursorB)
					{
						cursorB = savedCursorPos;
					}

					// The stored mouse position moves with the view, so the pointer keeps its
					// offset past the edge. The next tick then scrolls by the same amount again
					// until the button is released or the edge is reached.
					mouseX += diff;
				}
				else
				{
					// Nothing is left to scroll, so the timer stops. The cursor is still moved to
					// the mouse position below.
					KillTimer(TimerType.MouseMove);
				}

				dc = DC();
				backDC = BackDC();
				dataNo = GetDataNo(mouseX);
				flush = false;

				DrawIF.SaveState(dc);
				DrawIF.SaveState(backDC);

				Clip(dc);
				Clip(backDC);
				if (moveCursor == MoveCursorType.CursorA)
				{
					if (dataNo != cursorA)
					{
						flush = true;
					}
					FlushCursor(dc, backDC, cursorA);
					cursorA = dataNo;
					if (dc != null)
					{
						DrawStatusC(dc);
					}
				}
				else if (moveCursor == MoveCursorType.CursorB)
				{
					if (dataNo != cursorB)
					{
						flush = true;
					}
					FlushCursor(dc, backDC, cursorB);
					cursorB = dataNo;
					if (dc != null)
					{
						DrawStatusB(dc);
					}
				}

				DrawIF.RestoreState(backDC);
				DrawIF.RestoreState(dc);

				// Trigger the scroll event.
				if (flush == true && ValueChanged != null)
				{
					ValueChanged(this, null);
				}
			}
		}

		/// <summary>
		/// Flush the content drawn.
		/// </summary>
		/// <param name="dc">Device context.</param>
		/// <param name="backDc">Back device context.</param>
		/// <param name="cursor">Data No of the cursor position.</param>
		protected virtual void FlushCursor(object dc, object backDC, long cursor)
		{
			TrendScreen screen = (TrendScreen)parent;
			TrendAxis xAxis = ((TrendGraph)parent.parent).XAxis;
			int left, top, width, height;
			DataStatus status = DataStatus.Normal;
			Point origin = new Point();

			screen.GetOrigin(out origin);
			// This is the same 5 px strip around the cursor line that Erase and IsCursorSelected
			// use, shifted into screen coordinates by the screen origin.
			left = xAxis.GetX(cursor, ref status) + origin.X - 2;
			top = parent.Rect.Top + origin.Y;
			width = XS(5);
			height = parent.Height;
			Flush(new Rectangle(left, top, width, height));
		}

		/// <summary>
		/// Flush the combined graphics.
		/// </summary>
		/// <param name="dc">Device context.</param>
		/// <param name="backDc">Back device context.</param>
		public override void Flush(object dc, object backDC)
		{
			DrawIF.SaveState(dc);
			DrawIF.SaveState(backDC);

			// Equal positions are flushed once.
			if (cursorA != cursorB)
			{
				Clip(dc);
				Clip(backDC);
				FlushCursor(dc, backDC, cursorA);
				FlushCursor(dc, backDC, cursorB);
			}
			else
			{
				Clip(dc);
				Clip(backDC);
				FlushCursor(dc, backDC, cursorA);
			}

			DrawIF.RestoreState(backDC);
			DrawIF.RestoreState(dc);
		}

		/// <summary>
		/// Draw both cursor A and B.
		/// </summary>
		/// <param name="dc">Device context.</param>
		protected virtual void DrawStatusA(object dc)
		{
			// B is drawn before A, so where the two overlap, A's line ends up on top.
			DrawCursor(dc, cursorB);
			DrawCursor(dc, cursorA);
		}

		/// <summary>
		/// Draw cursor B only.
		/// </summary>
		/// <param name="dc">Device context.</param>
		protected virtual void DrawStatusB(object dc)
		{
			DrawCursor(dc, cursorB);
		}

		/// <summary>
		/// Draw cursor A only.
		/// </summary>
		/// <param name="dc">Device context.</param>
		protected virtual void DrawStatusC(object dc)
		{
			DrawCursor(dc, cursorA);
		}

		/// <summary>
		/// Get the color of background.
		/// </summary>
		/// <returns>Color of background.</returns>
		public override PColor GetBackground()
		{
			return parent.GetBackground();
		}

		/// <summary>
		/// Show the value of cursor.
		/// </summary>
		/// <param name="show">True to show, false to hide.</param>
		/// <param name="flush">True will flush, otherwise will not flush.</param>
		public virtual void ShowValue(bool show, bool flush)
		{
			// Do nothing.
		}

		/// <summary>
		/// Set label mode to this cursor.
		/// </summary>
		/// <param name="labelMode">Label mode.</param>
		public void SetLabelMode(LabelMode labelMode)
		{
			this.labelMode = labelMode;
		}

		/// <summary>
		/// Set cursor position.
		/// </summary>
		/// <param name="cursorA">Cursor A data No.</param>
		/// <param name="cursorB">Cursor B data No.</param>
		public virtual void SetCursorPos(long cursorA, long cursorB)
		{
			this.cursorA = cursorA;
			this.cursorB = cursorB;
		}

		/// <summary>
		/// Get cursor position.
		/// </summary>
		/// <param name="cursorA">Cursor A data No.</param>
		/// <param name="cursorB">Cursor B data No.</param>
		public virtual void GetCursorPos(out long cursorA, out long cursorB)
		{
			cursorA = this.cursorA;
			cursorB = this.cursorB;
		}

		/// <summary>
		/// Update cursor position.
		/// </summary>
		/// <param name="newCursorA">Cursor A data No.</param>
		/// <param name="newCursorB">Cursor B data No.</param>
		public virtual void UpdateCursorPos(long newCursorA,long newCursorB)
		{
			object backDC = BackDC();
			object dc = DC();
			DrawIF.SaveState(dc);
			DrawIF.SaveState(backDC);
			// Erase cursor previous position.
			Erase(backDC);
			// Flush back view.
			Flush(dc, backDC);
			// The old cursors are erased and flushed before the new numbers are stored. Setting
			// them first would erase at the new places and leave the old lines on screen.
			cursorA = newCursorA;
			cursorB = newCursorB;
			// Draw cursor to back view.
			DrawPrivate(backDC);
			// Flush back view.
			Flush(dc, backDC);
			DrawIF.RestoreState(backDC);
			DrawIF.RestoreState(dc);
		}

		/// <summary>
		/// Set Data No of next received data.
		/// </summary>
		/// <param name="no">Data No.</param>
		public void SetNextNo(long no)
		{
			nextNo = no;
		}
	
		/// <summary>
		/// Set moving cursor type.
		/// </summary>
		/// <param name="moveCursor">Moving cursor.</param>
		/// <param name="startDragging">Cursor has been dragging.</param>
		/// <param name="showContextMenu">Show context menu.</param>
		public void SetMoveCursor(MoveCursorType moveCursor, bool startDragging, bool showContextMenu)
		{
			this.moveCursor = moveCursor;
			this.startDragging = startDragging;
			this.showContextMenu = showContextMenu;
		}

		/// <summary>
		/// Get Data No of the cursor position.
		/// </summary>
		/// <param name="x">X-coordinate.</param>
		/// <returns>Data No of cursor position.</returns>
		protected virtual long GetDataNo(int x)
		{
			// A pixel with no data number (-1) is treated as data No 0. The result is then capped
			// at the last received sample, nextNo - 1. With nextNo = 100, a pixel that maps to 250
			// returns 99. While nextNo is still 0 this returns -1, which every drawing and hit
			// test treats as "no cursor".
			long dataNo = xAxis.GetDataNo(x);
			if (dataNo == -1)
			{
				dataNo = 0;
			}
			if (dataNo >= nextNo)
			{
				dataNo = nextNo - 1;
			}
			return dataNo;
		}

		/// <summary>
		/// Tell scroll manager about X point movement.
		/// </summary>
		/// <param name="value">X-coordinate.</param>
		private void ScrollX(int value)
		{
			TrendGraph graph = (TrendGraph)GetParent(typeof(TrendGraph));
			if (graph != null)
			{
				((ScrollManager)graph).ScrollX(value);
				if (graph.scrollChanged != null)
				{
					graph.scrollChanged(this, null);
				}
			}
		}

		/// <summary>
		/// Check whether cusror is selected or not.
		/// </summary>
		/// <param name="cursor">Data No of the cursor position.</param>
		/// <param name="point">Point.</param>
		/// <returns>True is selected, otherwise false.</returns>
		protected bool IsCursorSelected(long cursor, Point point)
		{
			bool res = false;
			Rectangle rect;
			if (cursor >= 0)
			{
				TrendScreen screen = (TrendScreen)parent;
				XAxis xAxis = ((TrendGraph)parent.parent).XAxis;
				int left;
				int top;
				int height;
				int width;
				Point origin = new Point();
				DataStatus status = DataStatus.Normal;
				screen.GetOrigin(out origin);
				top = origin.Y;
				height = screen.Height;
				// The hit band is 5 px wide, from 2 px left of the line to 2 px right of it, over
				// the full screen height. Only left-aligned screens add the origin offset.
				width = 5;
				if (screen.HorizontalAlign == HorizontalAlignType.Left)
				{
					left = xAxis.GetVX(cursor, ref status) + origin.X - 2;
				}
				else
				{
					left = xAxis.GetVX(cursor, ref status) - 2;
				}
				rect = new Rectangle(
					left,
					top,
					width,
					height);
				res = rect.Contains(point);
			}
			return res;
		}
	}
}

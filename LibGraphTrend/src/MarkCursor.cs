/*
 * Draws and edits a two-cursor interval mark on a trend graph: a horizontal arrow between data
 * numbers A and B at a height set by a fraction of the screen height, with a note box showing a
 * label, the time span and per-wave value differences. ParseParam loads B, label, height and
 * display flags from the stored parameter string, and MouseDown, MouseMove and MouseUp drag either
 * end or the whole arrow vertically. The drag state lives in moveType and positionChanged. MouseUp
 * writes the new parameters back through SetMark only if a move happened. DrawPrivate also
 * refreshes the note rectangle that hit testing reads.
 */
using MelviRix.Data.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using System;

using System.Drawing;

namespace MelviRix.Graph.Trend
{
	public class MarkCursor : MarkBase
	{
		/// <summary>
		/// Data number at the right edge of whichever is further right, cursor B or the note box;
		/// set by UpdateNoteRect on each draw.
		/// </summary>
		protected  long rightPadDataNo;	// 右詰めで表示した場合にデータNo開始位置
		protected long cursorB;

		protected Rectangle rcNote;
		protected const int rectLeftPad = 10;
		protected const int rectTopPad = 10;
		/// <summary>
		/// Fraction of the screen height for the arrow; dragging keeps it within 0.01 to 0.95.
		/// </summary>
		protected double offsetY;
		protected bool showDiffInfo;
		protected bool showDiffTime;
		protected string textLabel;
		
		private MarkPartType moveType = MarkPartType.None;
		protected bool   positionChanged = false;
		
		/// <summary>
		/// Static, so one drag start point is shared by every cursor mark; MouseDown sets it and
		/// vertical drags advance it.
		/// </summary>
		static Point preMousePos;

		public long CursorA
		{
			get { return dataNo; }
		}
		public long CursorB
		{
			get { return cursorB; }
		}
		public long RightPadDataNo
		{
			get { return rightPadDataNo; }
		}
		
		public MarkCursor( GraphObj parent, int markNo, long group, long dataNo, string note, IDataProvider provider) : base(parent, markNo, group, dataNo, note, provider)
		{
			rcNote = Rectangle.Empty;
			preMousePos = Point.Empty;
			moveType = MarkPartType.None;
			
			positionChanged = false;
		}
		
		// ポイントがノート表示内かどうかを取得
		public bool IsPtInNote( Point point)
		{
			return rcNote.Contains(point);
		}
		
		public bool IsPtInNoteLine( Point point)
		{
			return (IsCursorSelected(point) != MarkPartType.None);
		}
		
		/// <summary>
		/// Picks a unit from the span (B − A) × provider.Interval so the number stays readable. For
		/// example, a 90 span gives "1.50min" and 0.25 gives "250.00ms". The comparisons are
		/// strict, so exactly 3600 shows "60.00min". A span of 1E-6 or less, including zero or
		/// negative, gives an empty string.
		/// </summary>
		override public string MakeTimeString()
		{
			string ret = "";
			double DIFF = (double)(cursorB-dataNo) * provider.Interval;
			if( (DIFF) > 3600.0)
				ret = String.Format("{0:0.00}h", DIFF/3600.0);
			else if( (DIFF) > 60.0)
				ret = String.Format("{0:0.00}min", DIFF/60.0);
			else  if( (DIFF) > 1.0)
				ret = String.Format("{0:0.00}s", DIFF);
			else if( DIFF > 1E-3)
				ret = String.Format("{0:0.00}ms", DIFF*1E3);
			else if( DIFF > 1E-6)
				ret = String.Format("{0:0.00}us", DIFF*1E3*1E3);
			
			return ret;
		}

		override public void ParseParam(string param)
		{
			// When parsing fails, it falls back to an empty label, B = -1, the arrow near the top
			// of the screen (0.001) and both info lines on.
			if( DataMarkHelper.TryParseMarkCursorParam(param, out cursorB, out textLabel, out offsetY, out showDiffInfo, out showDiffTime) == false)
			{
				textLabel = "";
				cursorB = -1;
				offsetY = 0.001;
				showDiffInfo = true;
				showDiffTime = true;
			}
			// Swaps A and B if needed, so A ≤ B before anything else reads them. The drag code
			// then keeps A < B.
			CheckCursor(ref dataNo, ref cursorB);
			rightPadDataNo = cursorB;
		}
		
		override public void DrawPrivate(object dc)
		{
			DrawIF.SaveState( dc );
			Clip(dc);
			
			TrendGraph graph = this.GetParent(typeof(TrendGraph)) as TrendGraph;
			TrendScreen screen = graph.scroll as TrendScreen;
			XAxis xaxis = graph.XAxis;
			DataStatus status = DataStatus.Good;
			Point origin = Point.Empty;
			screen.GetOrigin(out origin);
			// Converts both data numbers to screen X by adding the scroll origin. They are then
			// clamped to 50 px beyond the axis so that far off-screen cursors still draw a bounded
			// arrow.
			int XpA = xaxis.GetX( dataNo, ref status) + origin.X;
			int XpB = xaxis.GetX( cursorB, ref status) + origin.X;

			Rectangle rcTmp;
			parent.GetLocation( out rcTmp);
			int top = rcTmp.Top;;
			int btm = screen.Height+rcTmp.Top;
			int Yp = rcTmp.Top + this.CalcYPosition();
			
			XpA = CheckX( xaxis, XpA);
			XpB = CheckX( xaxis, XpB);
				
			DrawIF.DrawArrowLine(dc, new Point(XpA, Yp), new Point(XpB, Yp), MarkColor);

			int tsize = this.FontSize-4;
			string label = GetLabel();
			// The note is measured and placed for this label, then stored in the field through
			// UpdateNoteRect. The stored box is the one drawn and the one hit testing reads later.
			Rectangle rcNote = CalcNoteRect(dc, label);
			UpdateNoteRect(rcNote);
			DrawIF.FillRectangle(dc, GetBackground(), this.rcNote);
			DrawIF.DrawRectangle(dc, MarkColor, this.rcNote, 1);
			DrawIF.DrawText(dc, this.rcNote.X, this.rcNote.Y, tsize, label, MarkColor);
			
			// 移動中の時はガイド線を表示する
			if( (moveType == MarkPartType.CursorA) || (moveType == MarkPartType.CursorB) )
			{
				Rectangle rectChart = Rectangle.Empty;
				graph.GetLocation(out rectChart);
				int Xp = 0;
				if( moveType == MarkPartType.CursorA)
					Xp = XpA;
				else if( moveType == MarkPartType.CursorB)
					Xp = XpB;
				DrawIF.DrawDotLine(dc, new Point(Xp, rectChart.Top), new Point(Xp, rectChart.Bottom), MarkColor);
			}
			DrawIF.RestoreState( dc );
		}
		
		override public string GetLabel()
		{
			// Joins the custom label, the time span and the value lines with newlines. A separator
			// is added only when text already precedes it, so an empty label starts with no blank
			// line.
			string label = textLabel;
			if( showDiffTime)
			{
				if( string.IsNullOrEmpty(label) == false)
					label += "\n";
				label += MakeTimeString();
			}
			if( showDiffInfo)
			{
				if( string.IsNullOrEmpty(label) == false)
					label += "\n";
				label += MakeDataValueString();
			}
			return label;
		}
		
		public override void GetClipRect(out Rectangle rect)
		{
			(this.GetParent(typeof(TrendGraph)) as TrendGraph).scroll.GetClipRect(out rect);
		}
		
		public override bool IsSelected( Point point, bool visible, bool enable)
		{
			return (IsCursorSelected(point) != MarkPartType.None) && base.CheckMode(visible, enable);
		}
		
		public override void MouseDown( MouseButtons button, Point point, Gesture gesture=null)
		{
			if( button == MouseButtons.Left)
			{
				// Records which part was grabbed. MouseMove acts on it only for CursorA, CursorB
				// or Horizon, so grabbing the note moves nothing.
				moveType = IsCursorSelected(point);
				if( moveType != MarkPartType.None)
					preMousePos = point;
				
				positionChanged = false;
			}
		}
		
		public override void MouseMove( MouseButtons button, Point point, Gesture gesture=null)
		{
			if( button == MouseButtons.Left)
			{
				bool ret = false;
				// Takes the data number under the pointer, clamped to the valid data range by
				// GetDataNo.
				long tmpDataNo = GetDataNo(point.X);
				if( moveType == MarkPartType.CursorA)
				{
					if( tmpDataNo != this.dataNo)
					{
						// A moves only to a number strictly below B, and B only to one strictly
						// above A, so the two ends never meet or cross.
						if( tmpDataNo < cursorB)
						{
							dataNo = tmpDataNo;
							ret = true;
						}
					}
				}
				else if ( moveType == MarkPartType.CursorB)
				{
					if( tmpDataNo != this.cursorB)
					{
						if( tmpDataNo > this.dataNo)
						{
							cursorB = tmpDataNo;
							ret = true;
						}
					}
				}
				else if ( moveType == MarkPartType.Horizon)
				{
					if( point != preMousePos)
					{
						Rectangle rect;
						(this.GetParent(typeof(TrendGraph)) as TrendGraph).scroll.GetLocation(out rect);
						// Vertical drag adds the pixel movement as a fraction of the scroll area
						// height. For example, 40 px down on a 400 px area adds 0.1. The result is
						// then clamped to 0.01–0.95.
						this.offsetY += (double)(point.Y-preMousePos.Y)/(double)rect.Height;

						if( offsetY < 0.01)
							offsetY = 0.01;
						if( offsetY > 0.95)
							offsetY = 0.95;
						preMousePos = point;
						ret = true;
					}
				}
				// Redraws immediately on each accepted move. positionChanged tells MouseUp to save
				// the result.
				if( ret)
				{
					TrendGraph graph = this.GetParent(typeof(TrendGraph)) as TrendGraph;
					graph.Draw();
					graph.Flush();
					positionChanged = true;
				}
			}
		}
		
		override public void MouseMove( Point point, Gesture gesture=null)
		{
			MarkPartType mpt = IsCursorSelected(point);
			
			GraphPane pane = this.GetPane();
			if( pane != null)
			{
				if( (mpt == MarkPartType.CursorA)  || (mpt == MarkPartType.CursorB) )
					pane.SetCursor(CursorType.LeftRight);
				else if( mpt == MarkPartType.Horizon)
					pane.SetCursor(CursorType.UpDown);
				else
					pane.SetCursor(CursorType.Arrow);
			}
		}
		
		/// <summary>
		/// A drag that moved the mark is saved by rebuilding the parameter string. A click without
		/// movement opens the context menu only for the right button.
		/// </summary>
		override public void MouseUp( MouseButtons button, Point point, Gesture gesture=null)
		{
			moveType = MarkPartType.None;
			if( positionChanged)
			{
				positionChanged = false;
				SetMark( dataNo,  DataMarkHelper.MakeMarkCursorParam( cursorB, textLabel, offsetY, showDiffInfo, showDiffTime), 0);
				GraphObj graph = this.GetParent(typeof(TrendGraph)) as GraphObj;
				graph.Draw();
				graph.Flush();
			}
			else
			{
				// コンテキストメニューを有効
				if( button == MouseButtons.Right)
				{
					if( ContextActivated != null)
						ContextActivated(this, null);
				}
			}
		}

		/// <summary>
		/// Centres the box horizontally on the midpoint between the two cursors and places it below
		/// the arrow: 40 px when printing, otherwise 10. The width gets 2 px of slack.
		/// </summary>
		protected virtual Rectangle CalcNoteRect( object dc, string label)
		{
			int FontSize = this.FontSize-4;
			Size sz = DrawIF.MeasureString(dc, label, FontSize);
			int A = GetPosition(this.dataNo);
			int B = GetPosition(this.cursorB);
			int Xc = (A+B)/2 - (sz.Width)/2;
			
			Point offset = Point.Empty;
			GetOrigin(out offset);
			
			int Yp = offset.Y;
			Yp += this.CalcYPosition() + (isPrint ? 40 : 10);

			Rectangle rcRet = new Rectangle( Xc, Yp, sz.Width+2, sz.Height);
			return rcRet;
		}
		
		protected virtual void UpdateNoteRect(Rectangle rc)
		{
			rcNote = rc;
			
			TrendAxis Axis = (this.GetParent(typeof(TrendGraph)) as TrendGraph).XAxis;
			int XpA = GetPosition(dataNo);
			int XpB = GetPosition(cursorB);

			// If the note's right edge lies past cursor B, the right-pad number is extended to the
			// data number at that edge. It converts the pixel distance from A using the axis's
			// DataPerLine.
			if( XpB < rc.Right)
			{
				XpB = rc.Right;
				rightPadDataNo = dataNo + ConvertDistanceToDataNum(XpB-XpA, Axis.DataPerLine);
			}
			else
			{
				rightPadDataNo = cursorB;
			}
		}
		
		/// <summary>
		/// Positive dataPerLine gives distance*dpl − dpl + 1; for example, 10 px at 2 gives 19. Any
		/// other value uses ((distance−1)/−dpl)+1; for example, 10 px at −3 gives 4.
		/// </summary>
		static private int ConvertDistanceToDataNum( int distance, int dataPerLine)
		{
			int ret = 0;
			if( dataPerLine > 0)
				ret = distance*dataPerLine-dataPerLine+1;
			else
				ret = ((distance-1)/-dataPerLine)+1;
			return ret;
		}
		
		static private void CheckCursor(ref long cursorA, ref long cursorB)
		{
			if( cursorA > cursorB)
			{
				long tmp = cursorA;
				cursorA = cursorB;
				cursorB = tmp;
			}
		}
		
		/// <summary>
		/// The axis result −1 becomes 0, and numbers at or beyond provider.NextNo are clamped to
		/// the last one.
		/// </summary>
		protected long GetDataNo(int x)
		{
			long num = (this.GetParent(typeof(TrendGraph)) as TrendGraph).XAxis.GetDataNo(x);
			if( num == -1)
				num = 0;
			if( provider != null)
			{
				if( num >= provider.NextNo)
					num = provider.NextNo - 1;
			}
			return num;
		}
		
		private int GetPosition(long cursor)
		{
			DataStatus status = DataStatus.Good;
			TrendGraph graph = this.GetParent(typeof(TrendGraph)) as TrendGraph;
			XAxis Axis = graph.XAxis;
			TrendScreen screen = graph.scroll as TrendScreen;
			Point origin = Point.Empty;
			screen.GetOrigin(out origin);
			int x = Axis.GetX( cursor, ref status) + origin.X;
			return x;
		}
		
		protected virtual string MakeDataValueString()
		{
			// Adds one line per visible wave that has a channel, of the form "(tag comment)
			// value": the value at B minus the value at A, formatted with the channel unit. It
			// shows "-" if either sample is not Good.
			TrendScreen screen = (this.GetParent(typeof(TrendGraph)) as TrendGraph).scroll as TrendScreen;

			string ret = "";
			int max = screen.GetChildNum(typeof(Wave));
			for( int i=0; i<max; i++)
			{
				Wave wave = screen.GetChild(i, typeof(Wave)) as Wave;
				if( wave != null)
				{
					if( wave.Visible)
					{
						IChannel channel = wave.GetChannel();
						if( channel != null)
						{
							DataStatus vA, vB;
							double A, B;
							byte eventA, eventB;
							long tmpA = dataNo;
							long tmpB = cursorB;
							wave.GetData(tmpA, out A, out vA, out eventA);
							wave.GetData(tmpB, out B, out vB, out eventB);
							ret += String.Format("({0}) ",  channel.GetTagInfo().tagComment);
							if( (vA == DataStatus.Good) && (vB == DataStatus.Good))
								ret += DataHelper.ConvertValueToString(B-A, DataStatus.Good, 4, channel.GetUnit(), 2);
							else
								ret += String.Format("-");
							ret += "\n";
						}
					}
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Builds 5×5 hit boxes centred on each end at the arrow height, a band between them, and
		/// the note box placed as CalcNoteRect does. It uses the last drawn note size. The note is
		/// tested first, then A, B and the band, so overlaps go to the earlier part.
		/// </summary>
		private MarkPartType IsCursorSelected(Point point)
		{
			MarkPartType ret = MarkPartType.None;
			
			TrendGraph graph = this.GetParent(typeof(TrendGraph)) as TrendGraph;
			TrendScreen screen = graph.scroll as TrendScreen;
			TrendAxis Axis = graph.XAxis;
			DataStatus status = DataStatus.Good;
			int XpA = Axis.GetVX(dataNo, ref status);
			int XpB = Axis.GetVX(cursorB, ref status);

			Rectangle rectChart;
			parent.GetLocation( out rectChart);
			int top = rectChart.Top;;
			int btm = screen.Height+rectChart.Top;
			int Yp = this.CalcYPosition();
			
			Rectangle rcCurA = new Rectangle(XpA-2, Yp-2, 5, 5);
			Rectangle rcCurB = new Rectangle(XpB-2, Yp-2, 5, 5);
			Rectangle rcCurI = new Rectangle(XpA, Yp-2, XpB-XpA, 5);
			Rectangle rcNote = new Rectangle( (XpA+XpB)/2 - this.rcNote.Width/2, Yp+10, this.rcNote.Width, this.rcNote.Height);
			
			if( rcNote.Contains(point) )
				ret = MarkPartType.Note;
			else if( rcCurA.Contains(point) )
				ret = MarkPartType.CursorA;
			else if(  rcCurB.Contains(point) )
				ret = MarkPartType.CursorB;
			else if( rcCurI.Contains(point) )
				ret = MarkPartType.Horizon;
			else
				ret = MarkPartType.None;
			return ret;
		}
		
		private int CalcYPosition()
		{
			TrendGraph graph = this.GetParent(typeof(TrendGraph)) as TrendGraph;
			TrendScreen screen = graph.scroll as TrendScreen;
			// For example, a 500 px screen with offsetY 0.2 gives 100 px down from the screen top.
			int Yp = (int)((double)screen.Height*offsetY);
			return Yp;
		}
		
		private int CheckX( XAxis axis, int x)
		{
			if( x < -50)
				x = - 50;
			if( x > axis.Rect.Right+50)
				x = axis.Rect.Right+50;
			return x;
		}
		
		enum MarkPartType 
		{
			None,
			CursorA,
			CursorB,
			Horizon,
			Note
		}
	}
}

/*
 * Draws and edits a vertical span mark on one wave: an arrow at a data number between two Y-axis
 * values, with a note box to its right showing text and, optionally, the span's size in the
 * channel unit. ParseParam reads the wave index, the two values, the text and the flag from the
 * parameter string. Dragging an end sets that value from the wave's Y axis under the pointer, and
 * dragging the line moves the data number. MouseDown records the grabbed part in moveType,
 * MouseMove applies it and sets positionChanged, and MouseUp saves the result through SetMark. The
 * mark is drawn and hit-tested only while its wave exists and is visible.
 */
using MelviRix.Data.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using System;
using System.Runtime;

using System.Drawing;

namespace MelviRix.Graph.Trend
{
	public class MarkVertical : MarkBase
	{
		protected Rectangle rcNote;
		/// <summary>
		/// Static, so every vertical mark shares one drag start point. MouseDown sets it, and end
		/// drags compare against it.
		/// </summary>
		protected static Point preMousePos;
		protected bool   positionChanged = false;
		protected MarkPartType moveType = MarkPartType.None;
		
		protected int waveNo;
		protected double yMin;
		protected double yMax;
		protected string showText;
		protected bool showDiff;
		
		public MarkVertical( GraphObj parent, int markNo, long group, long dataNo, string note, IDataProvider provider) : base(parent, markNo, group, dataNo, note, provider)
		{
			rcNote = Rectangle.Empty;
			
			positionChanged = false;
		}
		
		override public void ParseParam(string param)
		{
			// On a parse failure, the wave index becomes −1, both values 0, the text empty and the
			// difference line off.
			if( DataMarkHelper.TryParseMarkVerticalParam(param, out waveNo, out yMin, out yMax, out showText, out showDiff) == false)
			{
				waveNo = -1;
				yMin = 0;
				yMax = 0;
				showText = "";
				showDiff = false;
			}
		}
		
		override public void DrawPrivate(object dc)
		{
			Wave wave = GetWave();
			if( wave != null && wave.Visible)
			{
				DrawIF.SaveState(dc);
				Clip(dc);
				int x = GetXPosition();
				int top = GetYPosition(wave, yMin);
				int bottom = GetYPosition(wave, yMax);
				int tsize = this.FontSize-4;
				string note = GetLabel();
				Size sz = DrawIF.MeasureString(dc, note, tsize);
				// The note sits to the right of the line, 20 px when printing and 5 otherwise, and
				// is centred vertically between the two ends. It is stored in rcNote for hit
				// testing.
				rcNote = new Rectangle(x+(isPrint ? 20 : 5), (top+bottom-sz.Height)/2, sz.Width+2, sz.Height);
				DrawIF.FillRectangle(dc, GetBackground(), rcNote);
				DrawIF.DrawRectangle(dc, MarkColor, rcNote, 1);
				DrawIF.DrawText(dc, rcNote.X, rcNote.Y,  tsize, note, MarkColor);
				
				DrawIF.DrawArrowLine(dc, new Point(x,top), new Point(x,bottom), MarkColor);
				
				//移動中の時はカーソル位置を表示する
				if( (moveType == MarkPartType.TopArrow) || (moveType == MarkPartType.BottomArrow) )
				{
					Rectangle rcWave = Rectangle.Empty;
					(this.GetParent(typeof(TrendGraph)) as GraphObj).GetLocation(out rcWave);
					
					int Yp = 0;
					if( moveType == MarkPartType.TopArrow)
						Yp = bottom;
					else if( moveType == MarkPartType.BottomArrow)
						Yp = top;
					
					DrawIF.DrawDotLine(dc, new Point(rcWave.Left, Yp), new Point(rcWave.Right, Yp), MarkColor);
				}
				DrawIF.RestoreState( dc );
			}
		}
		
		override public string GetLabel()
		{
			// When enabled, the difference line is |yMax − yMin| in the channel's unit. For
			// example, yMin 2 and yMax 5 give the value 3. It is added only when both the Y axis
			// and the channel exist.
			string label = showText;
			if( showDiff)
			{
				YAxis yAxis = GetWave().GetYAxis();
				if( yAxis != null)
				{
					string unit = yAxis.GetUnit();
					IChannel channel = GetChannel();
					if( channel != null)
					{
						if( string.IsNullOrEmpty(label) == false)
							label += "\n";
						string txt = DataHelper.ConvertValueToString( Math.Abs(yMax-yMin), DataStatus.Good, 4, channel.GetUnit(), 2);
						label += String.Format("{0}", txt);
					}
				}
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
				long tmpDataNo = GetDataNo(point.X);
				// An end drag replaces that end's value with the axis value at the pointer. There
				// is no ordering check, so yMin may end up above yMax.
				if( moveType == MarkPartType.TopArrow)
				{
					if( point != preMousePos)
					{
						yMax = GetYAxisValueAtPosition(point);
						ret = true;
					}
				}
				else if ( moveType == MarkPartType.BottomArrow)
				{
					if( point != preMousePos)
					{
						yMin = GetYAxisValueAtPosition(point);
						ret = true;
					}
				}
				else if ( moveType == MarkPartType.VerticalLine)
				{
					// A line drag moves the mark to the clamped data number under the pointer.
					if( tmpDataNo != this.dataNo)
					{
						dataNo = tmpDataNo;
						ret = true;
					}
				}

				if( ret)
				{
					GraphObj graph = this.GetParent(typeof(TrendGraph)) as GraphObj;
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
				if( (mpt == MarkPartType.TopArrow)  || (mpt == MarkPartType.BottomArrow) )
					pane.SetCursor(CursorType.UpDown);
				else if( mpt == MarkPartType.VerticalLine)
					pane.SetCursor(CursorType.LeftRight);
				else
					pane.SetCursor(CursorType.Arrow);
			}
		}
		
		override public void MouseUp( MouseButtons button, Point point, Gesture gesture=null)
		{
			// Saves the new parameters and ends the drag only if something moved. An unmoved right
			// click raises the context event instead.
			if( positionChanged)
			{
				positionChanged = false;
				SetMark( dataNo, 
				         DataMarkHelper.MakeMarkVerticalParam( waveNo, yMin, yMax, showText, showDiff), 
				         0);
				moveType = MarkPartType.None;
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
		
		protected Wave GetWave()
		{
			// The wave is found by its index among the scroll screen's Wave children. A missing
			// one yields null, which drawing and hit testing treat as hidden.
			return ( (this.GetParent(typeof(TrendGraph)) as TrendGraph).scroll as TrendScreen).GetChild( waveNo, typeof(Wave)) as Wave;
		}
		
		private IChannel GetChannel()
		{
			IChannel channel = null;
			Wave wave = this.GetWave();
			if( wave != null)
				channel = wave.GetChannel();
			return channel;
		}
		
		protected virtual int GetXPosition()
		{
			DataStatus status = DataStatus.Good;
			TrendGraph graph = this.GetParent(typeof(TrendGraph)) as TrendGraph;
			TrendScreen screen = graph.scroll as TrendScreen;
			Point origin = Point.Empty;
			screen.GetOrigin(out origin);
			int x = graph.XAxis.GetX( dataNo, ref status) + origin.X;
			return x;
		}
		
		protected int GetYPosition( Wave wave, double value)
		{
			TrendGraph graph = this.GetParent(typeof(TrendGraph)) as TrendGraph;
			DataStatus status = DataStatus.Good;
			// Wave Y plus the graph's top gives the position on the whole graph.
			int top = wave.GetY(value, ref status);
			Rectangle rcGraph = Rectangle.Empty;
			graph.GetLocation(out rcGraph);
			return( top+rcGraph.Top);
		}

		protected double GetYAxisValueAtPosition(Point point)
		{
			double ret = 0.0;
			Wave wave = GetWave();
			if( wave.Visible)
			{
				YAxis yAxis = wave.GetYAxis();
				if( yAxis != null)
				{
					TrendGraph graph = this.GetParent(typeof(TrendGraph)) as TrendGraph;
					TrendScreen screen = graph.scroll as TrendScreen;
					// This reverses GetYPosition: it removes the screen transformation and the
					// graph top before asking the axis for the value. It returns 0 if the wave is
					// hidden or has no Y axis.
					int Yp = point.Y - screen.Transformation().Y;
					Rectangle rcGraph = Rectangle.Empty;
					graph.GetLocation(out rcGraph);
					Yp -= rcGraph.Top;
					yAxis.GetValue(Yp,out ret);
				}
			}
			return ret;
		}

		/// <summary>
		/// The same clamping as in MarkCursor: −1 becomes 0, and values are capped at
		/// provider.NextNo − 1.
		/// </summary>
		protected virtual long GetDataNo(int x)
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
		
		protected virtual MarkPartType IsCursorSelected(Point point)
		{
			MarkPartType ret = MarkPartType.None;
			Wave wave = GetWave();
			if( wave != null && wave.Visible)
			{
				TrendGraph graph = this.GetParent(typeof(TrendGraph)) as TrendGraph;
				TrendScreen screen = graph.scroll as TrendScreen;
				TrendAxis axis = graph.XAxis;
				DataStatus status = DataStatus.Good;
				int Xp = axis.GetVX(dataNo, ref status);
				Point offset = screen.Transformation();
				// The transformation offset puts the ends and the note in the same coordinates as
				// the mouse point.
				int YpTop = GetYPosition(wave, this.yMax) + offset.Y;
				int YpBottom = GetYPosition(wave, this.yMin) + offset.Y;
				
				// カーソル位置
				Rectangle rcTop = new Rectangle(Xp-2, YpTop-2, 5, 5);
				// カーソル位置
				Rectangle rcBottom = new Rectangle(Xp-2, YpBottom-2, 5, 5);
				// 垂直方向線
				Rectangle rcLine = new Rectangle(Xp-2, Math.Min(YpTop,YpBottom)+3, 5, Math.Abs(YpBottom-YpTop)-5);
				Rectangle rcNote0 = this.rcNote;
				rcNote0.Offset(offset);
				
				if( rcTop.Contains(point) )
					ret = MarkPartType.TopArrow;
				else if(  rcBottom.Contains(point) )
					ret = MarkPartType.BottomArrow;
				else if( rcLine.Contains(point) )
					ret = MarkPartType.VerticalLine;
				else if( rcNote0.Contains(point) )
					ret = MarkPartType.Note;
				else
					ret = MarkPartType.None;
			}
			return ret;
		}
		
		protected enum MarkPartType
		{
			None,
			TopArrow,
			BottomArrow,
			VerticalLine,
			Note
		}
	}
}

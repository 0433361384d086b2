/*
 * Draws one data mark on a trend graph as a small skin icon with a pointer triangle at its data
 * position, and optionally draws an attached picture below it. The display settings (label text,
 * show mode, offset, size, aspect lock, lock flag) are read from a parameter string in ParseParam.
 * When a single click cycles the show mode, the settings are written back through SetMark. The
 * picture is fetched lazily through ReqMarkImage, using a file name built from the data number,
 * monitor group and group bit, and is then cached. SetupSkin must run before any draw, because the
 * shared icon bitmaps start out null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Trend
{
	public class MarkImage : MarkBase
	{
		public string ShowText { get { return showText; } }
		public int ShowBmpMode{ get { return showBmpMode; } }
		public int ShowBmpX { get { return showBmpX; } }
		public int ShowBmpY { get { return showBmpY; } }
		public int ShowBmpWidth { get { return showBmpWidth; } }
		public int ShowBmpHeight { get { return showBmpHeight; } }
		public bool ShowBmpRatio { get { return showBmpRatio; } }
	
		protected string showText = "";
		/// <summary>
		/// Show mode: 1 draws the picture at half opacity, 2 draws it fully opaque, and any other
		/// value hides it; the icon bitmap chosen in DrawPrivate follows the same values.
		/// </summary>
		protected int showBmpMode = 1;
		/// <summary>
		/// Offset of the picture from the mark point, given before XS/YS are applied.
		/// </summary>
		protected int showBmpX;
		protected int showBmpY;
		/// <summary>
		/// The custom size is used only when both the width and the height are positive; otherwise
		/// the bitmap's own size is used.
		/// </summary>
		protected int showBmpWidth;
		protected int showBmpHeight;
		protected bool showBmpRatio = true;
		protected bool positionChanged;
		protected bool isMoving;
		protected bool lockMark;
		
		/// <summary>
		/// Shared by every mark and assigned only through SetupSkin.
		/// </summary>
		protected static PBitmap bmShow = null;
		protected static PBitmap bmTrans = null;
		protected static PBitmap bmHide = null;
		protected static PColor crMark = new PColor(0,0,0);

		protected MouseClickHelper clickHelper;

		/// <summary>
		/// Bitmap derived from image for the current mode; ChangeShowMode resets it to null so that
		/// the next draw rebuilds it.
		/// </summary>
		protected PBitmap bitmap;
		protected Image image;

        /// <summary>
        /// Host callbacks that fetch or delete the picture by file name; when they are unset, no
        /// picture is loaded or deleted.
        /// </summary>
        public Func<string, Image> ReqMarkImage;
        public Action<string> DeleteMarkImage;

		public MarkImage(GraphObj parent, int markNo, long group, long dataNo, string label, IDataProvider provider) : base(parent, markNo, group, dataNo, label, provider)
		{
			clickHelper = new MouseClickHelper();

			// Single clicks cycle the show mode, with the pane's DC held around the change.
			clickHelper.SingleClickAction = ()=>
			{
				GraphPane pane = GetPane();
				pane.GetDC();
				
				ChangeShowMode();
				
				pane.ReleaseDC();
			};

			clickHelper.DoubleClickAction = () =>
			{
				Activated?.Invoke(this, null);
			};
		}

		public static void SetupSkin(PBitmap hide, PBitmap trans, PBitmap show, PColor mark)
		{
			bmHide = hide;
			bmTrans = trans;
			bmShow = show;
			crMark = mark;
		}
		
		/// <summary>
		/// The x position comes from the axis for DataNo, and the y position is the bottom row of
		/// the parent. The visibility test compares x against the axis rect before the parent's x
		/// origin is added, and its result replaces the status returned by GetX.
		/// </summary>
		public virtual void GetPosition(out Point point, out DataStatus status)
		{	
			point = Point.Empty;
			status = DataStatus.None;
			
			TrendAxis xAxis = (this.GetParent(typeof(TrendGraph)) as TrendGraph).XAxis;
			
			point.X = xAxis.GetX(this.DataNo, ref status);
			Point origin = Point.Empty;
			GetOrigin(out origin);
			point.Y = origin.Y + this.parent.Height - 1;

			if (point.X >= xAxis.Rect.Left && point.X < xAxis.Rect.Right)
			{
				status = DataStatus.None;
			}
			else
			{
				status = DataStatus.Outside;
			}

			parent.GetOrigin(out origin);
			
			point.X += origin.X;
		}

		public Image GetImage()
		{
			TryLoadImage();
			
			return image;
		}
		
		public long GetImageLeftDataNo()
		{
			// With no picture, this returns dataNo unchanged; otherwise it adds the data count
			// matching the picture's left offset.
			TryLoadImage();
			
			long no = dataNo;
			
			if(image != null)
			{
				int distance = XS(showBmpX);
				
				TrendAxis xAxis = (this.GetParent(typeof(TrendGraph)) as TrendGraph).XAxis;
				
				no += ConvertDistanceToDataNum(distance, xAxis.DataPerLine);
			}
			
			return no;
		}
		
		public long GetImageRightDataNo()
		{
			TryLoadImage();
			
			long no = dataNo;
			
			if(image != null)
			{
				// The right edge uses the unscaled picture width plus the offset, converted in the
				// same way as the left edge.
				int distance = XS(showBmpX + image.Width);
				
				TrendAxis xAxis = (this.GetParent(typeof(TrendGraph)) as TrendGraph).XAxis;
				
				no += ConvertDistanceToDataNum(distance, xAxis.DataPerLine);
			}
			
			return no;
		}
		
		public void DeleteImage()
		{
			// Without a provider, no file name can be built, so nothing is deleted.
			if(provider != null)
			{
				int markMask = ConvertGroupMarkToNo(this.Group);
				string file = DataMarkHelper.MakeMarkImageFileSuffixName(dataNo, this.MonitorGroupNo, markMask, provider);
				
				if (DeleteMarkImage != null)
				{
					DeleteMarkImage(file);
				}
			}
		}

		public override void ParseParam(string param)
		{
			string showText;
			int showBmpMode;
			int showBmpX;
			int showBmpY;
			int showBmpWidth;
			int showBmpHeight;
			bool showBmpRatio;
			bool lockMark;

			// If parsing fails, the whole string becomes the label and every other setting reverts
			// to its default.
			bool success = DataMarkHelper.TryParseMarkImageParam(param, out showText, out showBmpMode, out showBmpX, out showBmpY, out showBmpWidth, out showBmpHeight, out showBmpRatio, out lockMark);
			
			if(success)
			{
				this.showText = showText;
				this.showBmpMode = showBmpMode;
				this.showBmpX = showBmpX;
				this.showBmpY = showBmpY;
				this.showBmpWidth = showBmpWidth;
				this.showBmpHeight = showBmpHeight;
				this.showBmpRatio = showBmpRatio;
				this.lockMark = lockMark;
			}
			else
			{
				this.showText = param;
				this.showBmpMode = 1;
				this.showBmpX = 0;
				this.showBmpY = 0;
				this.showBmpWidth = 0;
				this.showBmpHeight = 0;
				this.showBmpRatio = true;
				this.lockMark = false;
			}
		}

		public override void DrawPrivate(object dc)
		{
			Point point;
			DataStatus status;
			
			GetPosition(out point, out status);

			if( status == DataStatus.None )
			{
				// The icon size always comes from bmShow, whatever the mode. The Width and Height
				// set here become the hit box that IsSelected uses.
				int w = XS(bmShow.BitmapSize.Width);
				int h = YS(bmShow.BitmapSize.Height);

				this.Width = w;
				this.Height = h;

				// The icon is centred horizontally on the mark with its bottom edge on the mark
				// point.
				Rectangle destRt = new Rectangle(point.X - w/2, point.Y - h, w, h);
				Rectangle srcRt = new Rectangle(0, 0, bmShow.BitmapSize.Width, bmShow.BitmapSize.Height);

				if (this.showBmpMode == 2)
				{
					DrawIF.DrawBitmap(dc, bmShow, destRt, srcRt);
				}
				else if (this.showBmpMode == 1)
				{
					DrawIF.DrawBitmap(dc, bmTrans, destRt, srcRt);
				}
				else
				{
					DrawIF.DrawBitmap(dc, bmHide, destRt, srcRt);
				}

				// A small downward triangle whose tip sits exactly on the mark point.
				Point[] vPoint = new Point[3];

				vPoint[0].X = point.X - XS(4);
				vPoint[0].Y = point.Y - YS(4);
				vPoint[1].X = point.X;
				vPoint[1].Y = point.Y;
				vPoint[2].X = point.X + XS(4);
				vPoint[2].Y = point.Y - YS(4);
				
				DrawIF.FillPolygon(dc, crMark, vPoint);
			}
		}

		public override void GetClipRect(out Rectangle rect)
		{
			// Clipping uses the whole trend graph, so pictures are not limited to this mark's own
			// bounds.
			TrendGraph graph = (this.GetParent(typeof(TrendGraph)) as TrendGraph);
			
			graph.GetClipRect(out rect);
		}

		public void DrawMarkImage(object dc)
		{
			Point point;
			DataStatus status;
			
			GetPosition(out point, out status);
			
			if(showBmpMode > 0)
			{	
				TryLoadImage();
				
				if(image != null)
				{
					// The faded or plain bitmap is built once and reused until the mode changes.
					if(bitmap == null)
					{
						if (this.showBmpMode == 1)
					    {
					       bitmap = new PBitmap(ChangeOpacity(image, 0.5f));
					    }
					    else
							bitmap = new PBitmap(image);
					}
					
					if(bitmap != null)
					{	
						DrawIF.SaveState( dc );
						this.Clip( dc );
						
						int w = XS(bitmap.BitmapSize.Width);
						int h = YS(bitmap.BitmapSize.Height);
						
						int dw, dh;

						if(showBmpWidth > 0 && showBmpHeight > 0)
						{
							dw = showBmpWidth;

							if(this.showBmpRatio)
							{
								// Keeping the ratio derives the height from the width and the
								// scaled bitmap's shape. For example, a width of 200 with w 400
								// and h 300 gives dh 150.
								dh = (int)(showBmpWidth * ((double)h/(double)w));
							}
							else
							{
								dh = showBmpHeight;
							}

							dw = XS(dw);
							dh = YS(dh);
						}
						else
						{
							dw = w;
							dh = h;
						}

						int x = XS(showBmpX);
						int y = YS(showBmpY);
						
						// The picture's left edge starts at the mark's x position rather than
						// being centred, and its top sits 2 pixels below the mark point, plus the
						// offset.
						Rectangle destRt = new Rectangle(point.X+x, point.Y+2+y, dw, dh);
						Rectangle srcRt = new Rectangle(0, 0, bitmap.BitmapSize.Width, bitmap.BitmapSize.Height);
						
						DrawIF.DrawBitmap(dc, bitmap, destRt, srcRt);
						
						DrawIF.RestoreState( dc );
					}
				}
			}
		}

		/// <summary>
		/// Redraws the image with ColorMatrix Matrix33, which scales the alpha channel; 0.5 halves
		/// every pixel's alpha.
		/// </summary>
		private static Bitmap ChangeOpacity(Image img, float opacityvalue)
		{
			Bitmap bmp = new Bitmap(img.Width, img.Height);
			Graphics graphics = Graphics.FromImage(bmp);
			ColorMatrix colormatrix = new ColorMatrix();
			colormatrix.Matrix33 = opacityvalue;
			ImageAttributes imgAttribute = new ImageAttributes();
			imgAttribute.SetColorMatrix(colormatrix,ColorMatrixFlag.Default,ColorAdjustType.Bitmap);
			graphics.DrawImage(img, new Rectangle(0, 0,bmp.Width, bmp.Height),0, 0,img.Width, img.Height, GraphicsUnit.Pixel, imgAttribute);
			graphics.Dispose();
			return bmp;
		}
		
		private void TryLoadImage()
		{
			// A null result leaves image null, so the request is repeated on the next call.
			if(image == null)
			{
				int markMask = ConvertGroupMarkToNo(this.Group);
				string file = DataMarkHelper.MakeMarkImageFileSuffixName(dataNo, this.MonitorGroupNo, markMask, provider);
				Image img = ReqMarkImage?.Invoke(file);
					
				if (img != null)
				{
					image = img;
				}
			}
		}
		
		/// <summary>
		/// Returns the 1-based index of the first set bit found scanning upward, so 12 (bits 2 and
		/// 3) gives 3 and a mask of 0 gives 0.
		/// </summary>
		private static int ConvertGroupMarkToNo(long groupMask)
		{
			int no = 0;
			
			for(int i=0; i < 64 && no <= 0; i++)
			{
				if( (groupMask & (1L<<i)) > 0 )
				{
					no = i + 1;
				}
			}
			
			return no;
		}

		public override string GetLabel()
		{
			return this.showText;
		}

		public override bool IsSelected(Point point, bool visible, bool enable)
		{
			bool res = false;
			
			Point cur;
			DataStatus status;
			
			GetPosition(out cur, out status);

			// Marks outside the axis are never hit.
			if( status == DataStatus.None )
			{
				Point origin = new Point(0,0);
				GetOrigin(out origin);
				cur.X -= origin.X;
				cur.Y -= origin.Y;

				// The position is converted to local coordinates and X/Y are set to the icon box
				// drawn by DrawPrivate, so that the base hit test matches what is on screen.
				this.X = cur.X - this.Width/2;
				this.Y = cur.Y - this.Height;
		
				res = base.IsSelected (point, visible, enable);
			}
			
			return res;
		}

		public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
		{
			switch (button)
			{
				// Only the left button is handled; clickHelper decides whether a press is a single
				// or a double click.
				case MouseButtons.Left:
					clickHelper.MouseDown(this, point);
					break;
			}
		}

		/// <summary>
		/// Left empty so that double clicks are handled only through clickHelper's
		/// DoubleClickAction.
		/// </summary>
		public override void MouseDoubleClick(MouseButtons button, Point point)
		{
		}

		/// <summary>
		/// Converts a screen x to a data number by adding the scroll view offset. An unmapped
		/// result (-1) becomes 0, and the number is capped at the provider's NextNo - 1.
		/// </summary>
		protected virtual long GetDataNo(int x)
		{
			TrendGraph graph = this.GetParent(typeof(TrendGraph)) as TrendGraph;
			TrendScreen screen = graph.scroll as TrendScreen;
			TrendAxis axis = graph.XAxis;

			long vx = x + screen.viewPointX;
			long no = axis.GetDataNo(vx);

			if(no == -1)
				no = 0;

			if(provider != null)
			{
				if(no >= provider.NextNo)
				{
					no = provider.NextNo - 1;
				}
			}

			return no;
		}

		private void ChangeShowMode()
		{
			// The mode cycles 0 → 1 → 2 → 0.
			if(this.showBmpMode == 0)
			{
				this.showBmpMode = 1;
			}
			else if(this.showBmpMode == 1)
			{
				this.showBmpMode = 2;
			}
			else
			{
				this.showBmpMode = 0;
			}

			// The new mode is written back into the mark's parameter string so that it persists
			// through SetMark.
			string newText = DataMarkHelper.MakeMarkImageParam(showText, showBmpMode, showBmpX, showBmpY, showBmpWidth, showBmpHeight, showBmpRatio, lockMark);
			this.SetMark(this.dataNo, newText, monitorGroupNo);
			
			this.bitmap = null;

			// The whole graph is redrawn and flushed so that both the icon and the picture reflect
			// the new mode.
			GraphObj graph = this.GetParent(typeof(TrendGraph)) as TrendGraph;

			graph.Draw();
			graph.Flush();
		}

		private static int ConvertDistanceToDataNum(int distance, int dataPerLine)
		{
			int no = 0;
			
			// With a positive dataPerLine, distance 3 and 2 per line give 3*2-2+1 = 5. With a
			// negative value, distance 7 and -3 give (7-1)/3+1 = 3.
			if(dataPerLine > 0)
			{
				no = distance * dataPerLine - dataPerLine + 1;
			}
			else
			{
				no = (distance-1) / (-dataPerLine) + 1;
			}
			
			return no;
		}
	}
}

/*
 * Hosts a wave's value axes as children and gives each visible axis a vertical zone of the wave
 * according to the zone type. It packs the axes into side-by-side columns (position), whose widths
 * follow the digits their values need. Zone fractions become pixels through waveStartY and
 * waveHeight, so SetWaveLocation must come before arrangement for the axes to match the wave.
 * Arrangement assigns columns and sets formats, then writes X, Y, Width and Height per column and
 * widens the virtual area to the rightmost axis. The active axis number picks the axis that
 * ZoomIn/ZoomOut act on and that gets the focus frame and mark.
 */
using System;
using System.Drawing;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using MelviRix.Graph.Core.UI;

namespace MelviRix.Graph.Trend
{
	/// <summary>
	/// Several names alias the four layouts and compare equal to them. None selects no layout in
	/// SetYAxisZone.
	/// </summary>
	public enum ZoneType
	{
		None,
		Full,
		Slide,
		Auto,
		Free,
		FIX_WIDTH = Full,
		Orverlap = Full,
		FIX_RATE = Slide,
		FIX_INTERVAL = Auto,
		ONLY_ONE = Auto,
		FIX_NONE = Free,
	}

    public class YAxisScreen : Scroll
    {
        /// <summary>
        /// Margins and axis size in pixels; SetScale recomputes all three through XS.
        /// </summary>
        protected int MARGIN_Graph = 1;
        protected int MARGIN_YAxis = 4;
        protected int SIZE_Axis = 20;
        /// <summary>Length of the axis ticks, for marks drawn against them.</summary>
        protected int majorGridLength = 5;

        /// <summary>
        /// Number of the active axis; it is -1 until SetActiveNo chooses one.
        /// </summary>
        private int activeNo;
        /// <summary>
        /// Pixel band of the wave. Zone fractions are multiplied by waveHeight and offset by
        /// waveStartY, and MoveAxis divides drag pixels by waveHeight.
        /// </summary>
        private int waveStartY;
        private int waveHeight;

        protected ZoneType zoneType;
        private bool editable;

        public EventHandler ZoneTypeChanged;

        public YAxisScreen(GraphObj parent = null) : base(parent)
        {
            this.activeNo = -1;
            this.waveStartY = 0;
            this.waveHeight = 50;

            this.zoneType = ZoneType.Free;
            this.editable = true;
        }

        public override void DrawPrivate(object dc)
        {
            // Nothing is drawn when printing. Otherwise the background is filled, then a left
            // strip in the bottom shade and a bottom strip in the top shade.
            if (this.isPrint == false)
            {
                Rectangle rect = new Rectangle();
                this.GetLocation(out rect);
                PColor bgColor = this.GetBackground();
                PColor topColor, bottomColor;
                GetShadeColor(bgColor, out topColor, out bottomColor);

                DrawIF.FillRectangle(dc, bgColor, rect);
                Rectangle rc = rect;
                rc.Width = this.borderWidth;
                DrawIF.FillRectangle(dc, bottomColor, rc);
                rc = rect;
                rc.Y = rc.Bottom - this.borderWidth;
                rc.Height = this.borderWidth;
                DrawIF.FillRectangle(dc, topColor, rc);
            
                // The focus frame is shown only in free layout, the one mode where axes are
                // editable. It is drawn before the mark so the mark stays on top.
                if (this.zoneType == ZoneType.Free)
                    DrawActiveYAxisFocus(dc); 
                DrawActiveYAxisMark(dc);
            }
        }

        /// <summary>
        /// Any size request rebuilds the whole layout.
        /// </summary>
        public override void SetVSize()
        {
            Arrange();
        }

        public override void ArrangePrivate()
        {
            if ((this.children != null) && (Width > 0) && (Height > 0))
            {
                ArrangeYAxis();

                // Column choice reads the Y and Height of the axes. The first pass has just set
                // these from the zones, so the second pass places the columns against the new
                // geometry.
                ArrangeYAxis();    // twice
                int vWidth = 0;
                foreach (GraphObj child in this.children)
                    if (child is YAxis)
                    {
                        YAxis axis = child as YAxis;
                        if (axis.Visible && vWidth < axis.X + axis.Width)
                        {
                            vWidth = axis.X + axis.Width;
                        }
                    }
                // The virtual width is the rightmost visible axis edge plus the margins; with the
                // default margins, an edge at 150 gives 157.
                vWidth += this.MARGIN_YAxis + this.MARGIN_Graph + 2;
                SetVSize(vWidth, this.Height);
                SetVPosition(this.viewPointX, this.viewPointY);
            }
        }

        public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
        {
            // A tap only raises ZoneTypeChanged; the press does not reach the base handler.
            if (gesture != null && gesture is TapGesture)
            {
                if (this.ZoneTypeChanged != null)
                    this.ZoneTypeChanged.Invoke(this, null);
            }
            else
            {
                base.MouseDown(button, point, gesture);
            }
        }

        public override void MouseMove(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (gesture != null)
            {
                // Pinches, and pans with more than one pixel of vertical travel, are shifted by
                // Transformation and sent straight to the target. Other gestures and plain moves
                // go to the base handler.
                if (gesture is PinchGesture || (gesture is PanGesture && Math.Abs(((PanGesture)gesture).Translation.Y) > 1))
                {
                    Point conv = Transformation();
                    point.Offset(conv);
                    if (this.target != null)
                        this.target.MouseMove(button, point, gesture);
                }
                else
                {
                    base.MouseMove(button, point, gesture);
                }
            }
            else
            {
                base.MouseMove(button, point, gesture);
            }
        }

        public void SetActiveNo(int no)
        {
            this.activeNo = no;
        }

        public int GetActiveNo()
        {
            return activeNo;
        }

        public ZoneType GetZoneType()
        {
            return this.zoneType;
        }

        public void SetWaveLocation(int startY, int height)
        {
            this.waveStartY = startY;
            this.waveHeight = height;
        }

        public void SetColor(int no, PColor color)
        {
            // Looks up the number among RightYAxis children and does nothing when none matches;
            // the numbered setters below work the same way.
            RightYAxis axis = (RightYAxis)GetChild(no, typeof(RightYAxis));
            if (axis != null)
            {
                axis.ForeColor = color;
            }
        }

        public void SetMinMax(int no, double min, double max)
        {
            RightYAxis axis = (RightYAxis)GetChild(no, typeof(RightYAxis));
            if (axis != null)
            {
				axis.SetMinMax(min, max);
            }
        }

        public void SetUserZone(int no, double min, double max)
        {
            RightYAxis axis = (RightYAxis)GetChild(no, typeof(RightYAxis));
            if (axis != null)
            {
                // min and max are percentages from the bottom, so 20 and 80 give a user zone of
                // 0.2..0.8 from the top. Only the user pair changes, so it takes effect at the
                // next free arrangement.
                axis.ZoneUserTop = 1.0 - max / 100.0;
                axis.ZoneUserBottom = 1.0 - min / 100.0;
            }
        }

        public void SetVisible(int no, bool visible)
        {
            RightYAxis axis = (RightYAxis)GetChild(no, typeof(RightYAxis));
            if (axis != null)
            {
                axis.Visible = visible;
                // An axis made visible picks up the current edit mode, which SetEditMode skipped
                // while the axis was hidden.
                if (axis.Visible == true) axis.Editable = editable;
            }
        }

        public void SetLabel(int no, string label)
        {
            RightYAxis axis = (RightYAxis)GetChild(no, typeof(RightYAxis));
            if (axis != null)
            {
                axis.SetLabel(label);
            }
        }

		public void SetTitle(int no, string title)
		{
			RightYAxis axis = (RightYAxis)GetChild(no, typeof(RightYAxis));
			if (axis != null)
			{
				axis.Title = title;
			}
		}

		public void SetUnit(int no, string unit)
        {
            RightYAxis axis = (RightYAxis)GetChild(no, typeof(RightYAxis));
            if (axis != null)
            {
                axis.SetUnit(unit);
            }
        }

        public int GetYAxisNum()
        {
            return this.GetChildNum(typeof(RightYAxis));
        }

        public YAxis GetYAxis(int no)
        {
            return this.GetChild(no, typeof(RightYAxis)) as YAxis;
        }

        public void SetYAxisZone(ZoneType type)
        {
            // Only Free leaves axes editable. None changes neither the zones nor the edit mode.
            this.zoneType = type;
            switch (this.zoneType)
            {
                case ZoneType.Full: this.ArrangeFull(); this.SetEditMode(false); break;
                case ZoneType.Slide: this.ArrangeSlide(); this.SetEditMode(false); break;
                case ZoneType.Auto: this.ArrangeAuto(); this.SetEditMode(false); break;
                case ZoneType.Free: this.ArrangeFree(); this.SetEditMode(true); break;
            }
        }

        public void ArrangeFull()
        {
            foreach (GraphObj child in children)
            {
                if (child is YAxis)
                {
                    YAxis axis = child as YAxis;
                    if (axis.Visible == true)
                    {
                        axis.ZoneTop = 0.0;
                        axis.ZoneBottom = 1.0;
                    }
                }
            }
        }

        public void ArrangeSlide()
        {
            // Staggers equal-length zones downward. Three visible axes get offset 0.025 and length
            // 0.95, so 0..0.95, 0.025..0.975 and 0.05..1. Above 12 axes the total shift is held at
            // 0.3, so 16 axes get offset 0.02 and length 0.7.
            int num = GetVisbileChildNum(typeof(YAxis));
            double offset = 0.025;
            if (num > 12)
            {
                offset = 0.3 / (num - 1);
            }
            int childNum = GetChildNum(typeof(YAxis));
            double zoneLength = num > 0 ? (1.0 - offset * (num - 1)) : 1.0;
            int order = 0;
            foreach (GraphObj child in children)
            {
                if (child is YAxis)
                {
                    YAxis axis = child as YAxis;
                    if (axis.Visible == true)
                    {
                        axis.ZoneTop = offset * order;
                        axis.ZoneBottom = zoneLength + offset * order;
                        order++;
                    }
                }
            }
        }

        public void ArrangeAuto()
        {
            int childNum = GetChildNum();
            int num = GetVisbileChildNum(typeof(YAxis));
            // Stacks the visible axes in equal bands, so four axes get 0..0.25, 0.25..0.5 and so
            // on.
            double len = 1.0 / num;
            int order = 0;
            foreach (GraphObj child in children)
            {
                if (child is YAxis)
                {
                    YAxis axis = child as YAxis;
                    if (axis.Visible == true)
                    {
                        axis.ZoneTop = len * (order + 0);
                        axis.ZoneBottom = len * (order + 1);
                        order++;
                    }
                }
            }
        }

        public void ArrangeFree()
        {
            foreach (GraphObj child in children)
            {
                if (child is YAxis)
                {
                    YAxis axis = child as YAxis;
                    if (axis.Visible == true)
                    {
                        // Restores the zones the user set, which ZoomAxis, MoveAxis, ResetZone and
                        // SetUserZone write.
                        axis.ZoneTop = axis.ZoneUserTop;
                        axis.ZoneBottom = axis.ZoneUserBottom;
                    }
                }
            }
        }

        // Axis Behavior
        public void ZoomAxis(int axisNo, double scale)
        {
            YAxis axis = GetYAxis(axisNo);
            if (axis != null)
            {
                axis.ZoomAxis(scale);
            }
        }

        public void MoveAxis(int axisNo, int move)
        {
            YAxis axis = GetYAxis(axisNo);
            if (axis != null)
            {
                // Converts pixels to a zone fraction: 25 pixels on a 50-pixel wave move the zone
                // by 0.5.
                double moveRatio = move * 1.0 / waveHeight;
                axis.MoveAxis(moveRatio);
            }
        }

        public void SetGrid(int axisNo, double grid)
        {
            YAxis axis = GetYAxis(axisNo);
            if (axis != null)
            {
                axis.SetGrid(grid);
            }
        }

        public void SetUserGridOn(int axisNo, bool used)
        {
            YAxis axis = GetYAxis(axisNo);
            if (axis != null)
            {
                axis.SetUserGridOn(used);
            }
        }

        public void PaneAxis(int axisNo, double value)
        {
            YAxis axis = GetYAxis(axisNo);
            if (axis != null)
            {
                axis.PaneAxis(value);
            }
        }

        public void ResetZone(int axisNo)
        {
            YAxis axis = GetYAxis(axisNo);
            if (axis != null)
            {
                axis.ResetZone();
            }
        }

        public void ZoomIn()
        {
            // Zooming the value range applies only to the active axis.
            YAxis axis = GetActiveAxis();
            if (axis != null)
            {
                axis.ZoomIn();
            }
        }

        public void ZoomOut()
        {
            YAxis axis = GetActiveAxis();
            if (axis != null)
            {
                axis.ZoomOut();
            }
        }

        public void SetLimit(bool limit)
        {
            foreach (GraphObj child in children)
            {
                if (child is YAxis)
                {
                    ((YAxis)child).SetLimit(limit);
                }
            }
        }

        public int GetActiveAxisPosition()
        {
            int pos = 0;
            YAxis axis = GetActiveAxis();
            if (axis != null)
            {
                // Column of the active axis, or 0 when no axis is active.
                pos = axis.position;
            }
            return pos;
        }
		
		public override void SetScale(bool print, double xScale, double yScale)
		{
			base.SetScale(print, xScale, yScale);
			// The scaled margins replace the defaults, so any layout after SetScale uses the
			// scaled sizes.
			this.MARGIN_Graph = XS(1);
			this.MARGIN_YAxis = XS(4);
			this.SIZE_Axis = XS(20);
		}

		public int GetActiveAxisWidth()
		{
			// Width of the widest visible axis in the active axis's column, plus one margin.
			int pos = GetActiveAxisPosition();
			int num = GetYAxisNum();
			int maxWidth = 0;
			for (int i = 0; i < num; i++)
			{
				YAxis axis = GetYAxis(i);
				if (axis.Visible == true && axis.position == pos && axis.Width > maxWidth)
					maxWidth = axis.Width;
			}
			return maxWidth + MARGIN_YAxis;
		}

		protected virtual void ArrangeYAxis()
		{
			// Columns must be known before formats are applied per column, and formats must be
			// computed before widths are taken from ColumnNum.
			SetupYAxisPos();
			int fontSize = this.FontSize / 2;
			int x = 0;
			SetupYAxisFormat();
			int posMax = GetYAxisMaxPos();
			for (int pos = 0; pos <= posMax; pos++)
			{
				YAxis axis = GetYAxisFromPos(pos);
				// Every axis in a column shares the column's largest digit count so that they line
				// up.
				int columnNum = GetYAxisMaxColumnNum(pos);
				SetYAxisColumnNum(pos, columnNum);
				// Each column starts after a left margin and ends with a right margin. With the
				// default margins the first column sits at x 5 and the next at 5 + width + 4 + 5.
				x += MARGIN_YAxis + MARGIN_Graph;
				// Width grows with the digit count: with FontSize 12 (half is 6) and 4 digits it
				// is XS(48) plus SIZE_Axis.
				int width = XS(fontSize * (columnNum + 2)
										+ fontSize * 2) + SIZE_Axis;
				SetYAxisX(pos, x);
				SetYAxisWidth(pos, width);
				x += width + MARGIN_YAxis;
			}
		}

		protected void SetupYAxisFormat()
		{
			foreach (GraphObj child in children)
			{
				if (child is YAxis)
				{
					((YAxis)child).SetupFormat();
				}
			}
		}

		protected void SetupYAxisPos()
		{
			int childNum = GetYAxisNum();
			for (int i = 0; i < childNum; i++)
			{
				YAxis axis = GetYAxis(i);
				if (axis.Visible == true)
				{
					// Hidden axes get -1, so the column lookups for non-negative columns and the
					// overlap check pass them over.
					axis.position = GetYAxisPos(i);
				}
				else
				{
					axis.position = -1;
				}
			}
		}

		private int GetYAxisPos(int no)
		{
			int pos;
			// Takes the lowest column among 0..no-1 where no earlier axis overlaps this one
			// vertically, or column no if every one is taken. Two axes in the halves 0..0.5 and
			// 0.5..1 share column 0; axes that all span the full wave get columns 0, 1, 2 in turn.
			for (pos = 0; pos < no; pos++)
			{
				if (CheckYAxisPos(no, pos) == true)
				{
					break;
				}
			}
			return pos;
		}

		private bool CheckYAxisPos(int no, int pos)
		{
			bool ret = true;
			Rectangle rect = GetYAxis(no).Rect;
			for (int i = 0; i < no; i++)
			{
				YAxis axis = GetYAxis(i);
				// Overlap means the rows intersect; axes that only touch at an edge may share a
				// column.
				if (axis.position == pos && axis.Visible == true
						&& ((axis.Y) < rect.Bottom)
						&& (axis.Y + axis.Height) > rect.Top)
				{
					ret = false;
					break;
				}
			}
			return ret;
		}

		protected int GetYAxisMaxPos()
		{
			// Stays -1 when no axis is visible, so ArrangeYAxis lays out no column.
			int posMax = -1;
			foreach (GraphObj child in children)
			{
				if (child is YAxis)
				{
					YAxis axis = child as YAxis;
					if (axis.position > posMax)
					{
						posMax = axis.position;
					}
				}
			}
			return posMax;
		}

		public YAxis GetYAxisFromPos(int pos)
		{
			YAxis ret = null;
			if (pos >= 0)
			{
				foreach (GraphObj child in children)
				{
					if (child is YAxis)
					{
						YAxis axis = child as YAxis;
						if (axis.position == pos)
						{
							// The last axis in child order with that column wins.
							ret = axis;
						}
					}
				}
			}
			return ret;
		}

		protected void SetYAxisX(int pos, int x)
		{
			if (pos >= 0)
			{
				foreach (GraphObj child in children)
				{
					if (child is YAxis)
					{
						YAxis axis = child as YAxis;
						if(axis.Visible == true && axis.position == pos)
						{
							// Zone to pixels: waveStartY 10, waveHeight 200 and zone 0.25..0.75
							// give Y 60 and Height 100. Y is rounded and Height is truncated.
							int y = (int) Math.Floor(waveStartY
																+ waveHeight * axis.ZoneTop + 0.50);
							int height = (int) Math.Floor(waveHeight
																* (axis.ZoneBottom - axis.ZoneTop));
							// At least 2 rows, so the Height-1 span used by GetY and DrawGrid is
							// never zero.
							if (height < 2)
							{
								height = 2;
							}
							axis.X = x;
							axis.Y = y;
							axis.Height = height;
						}
					}
				}
			}
		}

		protected void SetYAxisWidth(int pos, int width)
		{
			if (pos >= 0)
			{
				foreach (GraphObj child in children)
				{
					if (child is YAxis)
					{
						YAxis axis = child as YAxis;
						if (axis.Visible == true && axis.position == pos)
						{
							axis.Width = width;
						}
					}
				}
			}
		}

		protected int GetYAxisMaxColumnNum()
		{
			// Maximum over all axes, hidden ones included.
			int columnNumMax = 0;
			foreach (GraphObj child in children)
			{
				if (child is YAxis)
				{
					YAxis axis = child as YAxis;
					if (axis.ColumnNum > columnNumMax)
					{
						columnNumMax = axis.ColumnNum;
					}
				}
			}
			return columnNumMax;
		}

		protected int GetYAxisMaxColumnNum(int pos)
		{
			// After SetupYAxisPos, hidden axes hold column -1, so they count only when pos is -1.
			int columnNumMax = 0;
			foreach (GraphObj child in children)
			{
				if (child is YAxis)
				{
					YAxis axis = child as YAxis;
					if (axis.position == pos && axis.ColumnNum > columnNumMax)
					{
						columnNumMax = axis.ColumnNum;
					}
				}
			}
			return columnNumMax;
		}


		protected void SetYAxisColumnNum(int columnNum)
		{
			foreach (GraphObj child in children)
			{
				if (child is YAxis)
				{
					(child as YAxis).ColumnNum = columnNum;
				}
			}
		}

		protected void SetYAxisColumnNum(int pos, int columnNum)
		{
			foreach (GraphObj child in children)
			{
				if (child is YAxis)
				{
					YAxis axis = child as YAxis;
					if (axis.position == pos)
					{
						axis.ColumnNum = columnNum;
					}
				}
			}
		}

		protected YAxis GetActiveAxis()
		{
			return GetYAxis(activeNo);
		}


        private void SetEditMode(bool editable)
        {
            this.editable = editable;
            foreach(GraphObj child in children)
            {
                if(child is YAxis)
                {
                    YAxis axis = child as YAxis;
                    // Hidden axes keep their old flag until SetVisible makes them visible again.
                    if (axis.Visible == true)
                    {
                        axis.Editable = editable;
                    }
                }
            }
        }

        protected virtual void DrawActiveYAxisMark(object dc)
        {
            YAxis axis = GetActiveAxis();
            if (axis != null && axis.Visible == true)
            {
                Rectangle rc = new Rectangle();
                axis.GetLocation(out rc);

                // Triangle below the axis: its apex sits 3 pixels in from the left edge at the
                // bottom, with a base 6 pixels wide and 6 rows lower.
                int h = 6;
                Point[] points = new Point[3];

                points[0].X = rc.Left + 3; points[0].Y = rc.Bottom;
                points[1].X = points[0].X - h / 2; points[1].Y = points[0].Y + h;
                points[2].X = points[0].X + h / 2; points[2].Y = points[0].Y + h;

                DrawIF.FillPolygon(dc, PColor.Cyan, points);
                DrawIF.DrawPolygon(dc, PColor.Black, points, 1);
            }
        }
        
        protected void DrawActiveYAxisFocus(object dc)
        {
            YAxis axis = GetActiveAxis();

            if (axis != null && axis.Visible == true)
            {
                Rectangle rc = new Rectangle();
                axis.GetLocation(out rc);
                // Frame 4 pixels around the axis and 14 below its bottom, leaving room under the
                // axis for the 6-row active mark.
                Rectangle msRect = new Rectangle(
                    rc.Left - 4, rc.Top - 4, rc.Width + 8, rc.Height + 18);

                PColor topColor, bottomColor;
                DrawHelper.GetShadeColor(axis.BackColor, out topColor, out bottomColor);
                DrawIF.FillShadowedRect(dc, msRect, 1,
                                  BackColor, topColor, bottomColor);
            }
        }
    }
}

using System;
using System.Drawing;

using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Platform.Drawer;
using MelviRix.Platform;

namespace MelviRix.Graph.XY
{
	/// <summary>
	/// Cursor of XYGraph: cursor A and B are data numbers, as on the trend, and each is marked on
	/// every visible wave at the point that scan plots to (its X channel value, its own value).
	/// It keeps TrendCursor's positions and drawing order; it is set by data number only, not
	/// dragged, since the XY plot has no time axis to drag along.
	/// </summary>
	public class XYCursor : TrendCursor
	{
		public XYCursor(GraphObj parent) : base(parent, 0, 0, 0, 0, null)
		{
		}

		protected override void DrawCursor(object dc, long cursor)
		{
			XYScreen screen = parent.GetChild(typeof(XYScreen)) as XYScreen;
			ValueXAxis xAxis = ((XYGraph)parent).XAxis;
			if (cursor < 0 || screen == null || xAxis == null)
				return;
			Point origin;
			screen.GetOrigin(out origin);
			foreach (GraphObj child in screen.children)
			{
				XYWave wave = child as XYWave;
				if (wave == null || !wave.Visible || wave.GetChannel() == null || cursor >= wave.GetChannel().GetNextNo())
					continue;
				double data;
				DataStatus status;
				byte alarm;
				wave.GetData(cursor, out data, out status, out alarm);
				// The same mapping as XYWave's own points, so the mark sits on the line.
				int x = xAxis.GetX((int)(cursor - wave.GetChannel().GetOriginNo())) + origin.X;
				int y = wave.GetY(data, ref status) + origin.Y + 1;
				if (status != DataStatus.Normal)
					continue;
				DrawIF.DrawEllipse(dc, new Rectangle(x - 3, y - 3, 6, 6), ForeColor, 1);
				DrawIF.DrawLine(dc, new Point(x - 6, y), new Point(x + 6, y), ForeColor);
				DrawIF.DrawLine(dc, new Point(x, y - 6), new Point(x, y + 6), ForeColor);
			}
		}

		public override void UpdateCursorPos(long newCursorA, long newCursorB)
		{
			SetCursorPos(newCursorA, newCursorB);
			parent.Display();
		}

		public override void GetClipRect(out Rectangle rect)
		{
			GraphObj screen = parent.GetChild(typeof(XYScreen));
			if (screen != null)
				screen.GetClipRect(out rect);
			else
				parent.GetClipRect(out rect);
		}

		public override void Flush(object dc, object backDC)
		{
			parent.Flush(dc, backDC);
		}

		public override bool IsSelected(Point point, bool visible, bool enable)
		{
			return false;
		}
	}
}

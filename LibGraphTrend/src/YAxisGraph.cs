using System.Drawing;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using MelviRix.Platform;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Column of Y axes beside the trend: a YAxisScreen scrolled horizontally by its own
    /// scrollbar when the axes do not fit.
    /// </summary>
    public class YAxisGraph : ScrollManager
    {
        public YAxisGraph(GraphObj parent)
            : base(parent, 0, 0, 0, 0, 1, 16, FillMode.Fill)
        {
        }

        private YAxisScreen Screen { get { return scroll as YAxisScreen; } }

        /// <summary>Vertical band of the waves (trend screen coordinates) the axes follow.</summary>
        public void SetWaveLocation(int startY, int height)
        {
            if (Screen != null)
                Screen.SetWaveLocation(startY, height);
        }

        public int GetActiveAxisWidth()
        {
            return Screen != null ? Screen.GetActiveAxisWidth() + 2 * borderWidth : Width;
        }

        /// <summary>Width that shows every axis without scrolling.</summary>
        public int GetMaxWidth()
        {
            return Screen != null ? (int)Screen.vsizeX + 2 * borderWidth : Width;
        }

        /// <summary>Width that shows at least the active axis.</summary>
        public int GetMinWidth()
        {
            return GetActiveAxisWidth();
        }

        /// <summary>Scrolls so that the axis is in view.</summary>
        public void ScrollToYAxis(int axisNo)
        {
            YAxisScreen screen = Screen;
            if (screen == null)
                return;
            YAxis axis = screen.GetYAxis(axisNo);
            if (axis == null || !axis.Visible)
                return;
            long vx = screen.viewPointX;
            if (axis.X < vx)
                vx = axis.X;
            else if (axis.X + axis.Width > vx + screen.Width)
                vx = axis.X + axis.Width - screen.Width;
            screen.SetVPosition(vx, screen.viewPointY);
            if (hScrollbar != null)
                hScrollbar.SetValue(screen.viewPointX);
        }

        public override void ArrangePrivate()
        {
            base.ArrangePrivate();
            if (Screen != null)
                Screen.Arrange();
            SetupScroll();
        }
    }
}

using System;
using System.Drawing;
using MelviRix.Graph.Core;

namespace MelviRix.Graph.Trend
{
    /// <summary>Time shown on the trend axis: clock time, or time since the first sample.</summary>
    public enum TimeMode
    {
        Absolute,
        Relative,
        Time1 = Absolute,
    }

    /// <summary>Font sizes of the trend drawing.</summary>
    public static class DrawSetting
    {
        public static int fontSize = 12;
        public static int fontBigSize = 16;
        public static string fontName = MelviRix.Platform.Drawer.DrawIF.DefaultFontName;
    }

    /// <summary>
    /// Tells a single click from a double click: the single-click action runs only when no second
    /// press follows within DoubleClickTime milliseconds.
    /// </summary>
    public class MouseClickHelper
    {
        public Action SingleClickAction;
        public Action DoubleClickAction;
        public int DoubleClickTime = 500;

        private DateTime lastDown = DateTime.MinValue;
        private System.Threading.Timer timer;

        public void MouseDown(GraphObj sender, Point point)
        {
            int interval = DoubleClickTime;
            DateTime now = DateTime.Now;
            if ((now - lastDown).TotalMilliseconds <= interval)
            {
                lastDown = DateTime.MinValue;
                Stop();
                DoubleClickAction?.Invoke();
                return;
            }
            lastDown = now;
            Stop();
            System.Threading.SynchronizationContext context = System.Threading.SynchronizationContext.Current;
            timer = new System.Threading.Timer(_ =>
            {
                Stop();
                if (context != null)
                    context.Post(__ => SingleClickAction?.Invoke(), null);
                else
                    SingleClickAction?.Invoke();
            }, null, interval, System.Threading.Timeout.Infinite);
        }

        private void Stop()
        {
            System.Threading.Timer t = timer;
            timer = null;
            if (t != null)
                t.Dispose();
        }
    }
}

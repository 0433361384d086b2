using System.Drawing;
using MelviRix.Platform;

namespace MelviRix.Graph.Core
{
    /// <summary>
    /// Root of the scene graph. Objects draw into its back buffer (a bitmap in root coordinates);
    /// Flush copies parts of it to the container's screen context. A pane without a container
    /// (print mode) has no screen: drawing goes straight to the context handed to Draw.
    /// </summary>
    public class GraphPane : GraphGroup
    {
        public int flashCounter;

        protected CanvasContainer container;
        private Bitmap backBitmap;
        private Graphics backGraphics;
        private object heldDC;

        public GraphPane(int x, int y, int width, int height)
            : this(x, y, width, height, 0, FillMode.Fill, PColor.Black, PColor.LightGray, null, false)
        {
        }

        public GraphPane(int x, int y, int width, int height, int borderWidth, FillMode fillMode,
                         PColor foreColor, PColor backColor, CanvasContainer container, bool printMode)
            : base(null, x, y, width, height, borderWidth, fillMode)
        {
            this.ForeColor = foreColor;
            this.BackColor = backColor;
            this.container = container;
            this.isPrint = printMode;
        }

        public CanvasContainer Container { get { return container; } }

        public Bitmap BackBitmap
        {
            get
            {
                EnsureBackBuffer();
                return backBitmap;
            }
        }

        private void EnsureBackBuffer()
        {
            int w = System.Math.Max(1, X + Width);
            int h = System.Math.Max(1, Y + Height);
            if (backBitmap == null || backBitmap.Width != w || backBitmap.Height != h)
            {
                if (backGraphics != null)
                    backGraphics.Dispose();
                if (backBitmap != null)
                    backBitmap.Dispose();
                backBitmap = new Bitmap(w, h);
                backGraphics = Graphics.FromImage(backBitmap);
            }
        }

        public new object BackDC()
        {
            EnsureBackBuffer();
            return backGraphics;
        }

        /// <summary>Screen context of the container; null when the pane has none.</summary>
        public object GetDC()
        {
            object dc = container != null ? container.GetDC() : null;
            heldDC = dc;
            return dc;
        }

        /// <summary>Releases the context the last GetDC handed out.</summary>
        public void ReleaseDC()
        {
            if (heldDC != null)
                ReleaseDC(heldDC);
        }

        public void ReleaseDC(object dc)
        {
            if (container != null && dc != null)
                container.ReleaseDC(dc);
            if (dc == heldDC)
                heldDC = null;
        }

        /// <summary>Copies a rectangle (root coordinates) of the back buffer to a context.</summary>
        public void CopyToDC(object dc, Rectangle rect)
        {
            EnsureBackBuffer();
            rect.Intersect(new Rectangle(0, 0, backBitmap.Width, backBitmap.Height));
            if (rect.Width <= 0 || rect.Height <= 0)
                return;
            Graphics g = (Graphics)dc;
            Region clip = g.Clip;
            g.ResetClip();
            g.DrawImage(backBitmap, rect, rect, GraphicsUnit.Pixel);
            g.Clip = clip;
        }

        /// <summary>Moves a part of the back buffer to x, y (used to scroll without redrawing).</summary>
        public void MoveBackArea(int x, int y, Rectangle src)
        {
            EnsureBackBuffer();
            src.Intersect(new Rectangle(0, 0, backBitmap.Width, backBitmap.Height));
            if (src.Width <= 0 || src.Height <= 0)
                return;
            using (Bitmap part = backBitmap.Clone(src, backBitmap.PixelFormat))
                backGraphics.DrawImageUnscaled(part, x, y);
        }

        public void SetCursor(CursorType type)
        {
            if (container != null)
                container.SetCursor(type);
        }

        public void SetTimer(GraphObj obj, TimerType type, int ms)
        {
            if (container != null)
                container.SetTimer(obj, type, ms);
        }

        public void KillTimer(GraphObj obj, TimerType type)
        {
            if (container != null)
                container.KillTimer(obj, type);
        }

        public override void SetSize(int width, int height)
        {
            base.SetSize(width, height);
            EnsureBackBuffer();
        }
    }
}

/*
 * Wraps a System.Drawing Bitmap and creates one Graphics on it only when first asked. GetDC and DC
 * return that same Graphics until ReleaseDC disposes it, and the next GetDC then makes a new one.
 */
using System.Drawing;

namespace MelviRix.Platform
{
    /// <summary>
    /// Off-screen bitmap with its own drawing context (a Graphics on the bitmap).
    /// </summary>
    public class PBitmap
    {
        private Bitmap bitmap;
        private Graphics graphics;

        public PBitmap(object dc, int width, int height)
        {
            // A width or height of zero or less becomes 1, so (0, 480) gives a 1x480 bitmap.
            bitmap = new Bitmap(width > 0 ? width : 1, height > 0 ? height : 1);
        }

        public PBitmap(Image image)
        {
            bitmap = new Bitmap(image);
        }

        public Bitmap Bitmap { get { return bitmap; } }

        public Size BitmapSize { get { return bitmap.Size; } }

        public object GetDC()
        {
            if (graphics == null)
                graphics = Graphics.FromImage(bitmap);
            return graphics;
        }

        public object DC()
        {
            return GetDC();
        }

        public void ReleaseDC()
        {
            if (graphics != null)
            {
                graphics.Dispose();
                graphics = null;
            }
        }
    }
}

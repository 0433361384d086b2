/*
 * Small drawing helpers for the meter controls: fixed colours for the digital meter, a generic
 * swap, a struct reader for byte data, a builder for lamp animation frames, and the colour set of
 * a digital output's extra action. The frame builder draws each frame on its own new bitmap and
 * stores it in the caller's array, one slot per frame.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using MelviRix.Graph.Core.UI;
using MelviRix.Platform;

namespace MelviRix.Graph.Control
{
    /// <summary>Colours of the digital meter background.</summary>
    public static class DigitalColor
    {
        public static readonly PColor Back = new PColor(0x20, 0x20, 0x20);
        public static readonly PColor Offset = new PColor(0x50, 0x50, 0x50);
        public static readonly PColor BorderLine = new PColor(0x80, 0x80, 0x80);
    }

    public static class ConstFuntion<T>
    {
        public static void Swap(ref T a, ref T b)
        {
            T t = a;
            a = b;
            b = t;
        }
    }

    /// <summary>Reads a struct from bytes (the layout the struct declares).</summary>
    public static class StructBytesConvertor
    {
        public static T BytesToStruct<T>(byte[] bytes, int offset) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            // Unlike a zero-filling read, a null array or too few bytes after offset returns
            // default(T), with every field zero or null.
            if (bytes == null || bytes.Length - offset < size)
                return default(T);
            // The bytes are copied to unmanaged memory for PtrToStructure, and the finally frees
            // that memory even if the read throws.
            IntPtr p = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, offset, p, size);
                return (T)Marshal.PtrToStructure(p, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }
    }

    /// <summary>
    /// Frames of the meters' lamp animation: an ellipse shaded from the top colour at its rim to
    /// the down colour at a centre that moves across the frames, over the skin's background.
    /// </summary>
    public static class GradientBitmapManger
    {
        public static void CreateAnimationBmp(object dc, ref SKMeterSet skin, PColor downColor, PColor topColor, PBitmap[] frames)
        {
            // Math.Max keeps each bitmap at least 1x1 when the skin gives a zero or negative size.
            int w = Math.Max(1, skin.bmpWidth), h = Math.Max(1, skin.bmpHeight);
            for (int i = 0; i < frames.Length; i++)
            {
                PBitmap bmp = new PBitmap(dc, w, h);
                Graphics g = (Graphics)bmp.GetDC();
                g.Clear(skin.background);
                // The ellipse is one pixel smaller than the bitmap, so its right and bottom border
                // pixels stay inside it.
                Rectangle ellipse = new Rectangle(0, 0, w - 1, h - 1);
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddEllipse(ellipse);
                    using (PathGradientBrush brush = new PathGradientBrush(path))
                    {
                        // t runs from 0 to 1 across the frames; a single frame gets t = 0, so its
                        // centre sits at the t = 0 end of the sweep.
                        double t = frames.Length > 1 ? (double)i / (frames.Length - 1) : 0;
                        // Example: w = 100, hScale = 0.5 and three frames give t = 0, 0.5, 1 and
                        // cx = 25, 50, 75; hScale 0 keeps the centre still at w/2.
                        float cx = w * (float)(0.5 + (t - 0.5) * skin.offsetScale.hScale);
                        brush.CenterPoint = new PointF(cx, h / 2f);
                        brush.CenterColor = downColor;
                        // A single surround colour applies to every point of the rim.
                        brush.SurroundColors = new Color[] { topColor };
                        g.FillPath(brush, path);
                    }
                }
                using (Pen pen = new Pen((Color)skin.borderLine))
                    g.DrawEllipse(pen, ellipse);
                bmp.ReleaseDC();
                frames[i] = bmp;
            }
        }
    }

    /// <summary>Colours a digital output takes while its extra action applies.</summary>
    public class SimpleDigitalExtAction : GraphExtAction
    {
        /// <summary>
        /// Defaults: black text and border on a white background.
        /// </summary>
        public PColor FontColor { get; set; } = PColor.Black;
        public PColor BorderColor { get; set; } = PColor.Black;
        public PColor BackColor { get; set; } = PColor.White;
    }
}

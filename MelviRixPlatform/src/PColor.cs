/*
 * Holds an ARGB colour as four bytes, converts implicitly to and from System.Drawing.Color, and
 * compares colours by all four channels.
 */
using System.Drawing;

namespace MelviRix.Platform
{
    /// <summary>
    /// Colour value of the graph layer (alpha, red, green, blue); converts to and from System.Drawing.Color.
    /// </summary>
    public struct PColor
    {
        public byte A;
        public byte R;
        public byte G;
        public byte B;

        /// <summary>
        /// Three values give an opaque colour with alpha 255.
        /// </summary>
        public PColor(int r, int g, int b)
            : this(255, r, g, b)
        {
        }

        public PColor(int a, int r, int g, int b)
        {
            // Values are cast, not clamped, so in the default unchecked context 300 becomes 44.
            A = (byte)a;
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
        }

        public static PColor Black { get { return new PColor(0, 0, 0); } }
        public static PColor Gray { get { return new PColor(128, 128, 128); } }
        public static PColor White { get { return new PColor(255, 255, 255); } }
        public static PColor LightGray { get { return new PColor(211, 211, 211); } }
        public static PColor DarkGray { get { return new PColor(169, 169, 169); } }
        public static PColor Red { get { return new PColor(255, 0, 0); } }
        public static PColor LightBlue { get { return new PColor(173, 216, 230); } }
        public static PColor Cyan { get { return new PColor(0, 255, 255); } }
        public static PColor Yellow { get { return new PColor(255, 255, 0); } }

        public static implicit operator Color(PColor c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public static implicit operator PColor(Color c)
        {
            return new PColor(c.A, c.R, c.G, c.B);
        }

        public static bool operator ==(PColor a, PColor b)
        {
            return a.A == b.A && a.R == b.R && a.G == b.G && a.B == b.B;
        }

        public static bool operator !=(PColor a, PColor b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            // A boxed System.Drawing.Color is not a PColor, so it never equals one, even with the
            // same four values.
            return obj is PColor && this == (PColor)obj;
        }

        public override int GetHashCode()
        {
            // Packs the bytes with A in the top byte, so opaque red gives 0xFFFF0000, a negative
            // int; colours that are equal under == get the same hash.
            return (A << 24) | (R << 16) | (G << 8) | B;
        }

        public override string ToString()
        {
            // The order is A,R,G,B, so White gives "255,255,255,255".
            return string.Format("{0},{1},{2},{3}", A, R, G, B);
        }
    }
}

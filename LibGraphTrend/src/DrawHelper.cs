using System;
using System.Globalization;
using MelviRix.Platform;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Small calculations shared by the axis and mark drawing.
    /// </summary>
    public static class DrawHelper
    {
        /// <summary>Distance from the top (max) edge of a value on an axis of the given height.</summary>
        public static double GetPositionFromMax(int height, double min, double max, double value)
        {
            if (max == min)
                return 0;
            return (max - value) / (max - min) * height;
        }

        /// <summary>Distance from the left (min) edge of a value on an axis of the given width.</summary>
        public static double GetPositionFromMin(int width, double min, double max, double value)
        {
            if (max == min)
                return 0;
            return (value - min) / (max - min) * width;
        }

        /// <summary>Writes the number's decimal point as the current culture writes it.</summary>
        public static void ChangeDecimalPoint(ref string value)
        {
            string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (value != null && sep != "." && !value.Contains(sep))
                value = value.Replace(".", sep);
        }

        /// <summary>Light and dark shades of a colour for raised frames.</summary>
        public static void GetShadeColor(PColor color, out PColor topLeft, out PColor bottomRight)
        {
            topLeft = new PColor(color.A, color.R + (255 - color.R) / 2, color.G + (255 - color.G) / 2, color.B + (255 - color.B) / 2);
            bottomRight = new PColor(color.A, color.R / 2, color.G / 2, color.B / 2);
        }
    }
}

/*
 * Builds a line chart with System.Windows.Forms.DataVisualization and saves it as an image.
 * CreateGraphChart makes a chart with one area, number formats and a bottom legend. AddSeries
 * reads ChartAreas[0], so it must run on such a chart; it sets titles and axis ranges and adds one
 * line per Y list. SaveChartBitmap then renders the chart at its own size to a PNG file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms.DataVisualization.Charting;

namespace MelviRix.Windows.Controls
{
    /// <summary>
    /// LVRT report chart (MS Chart): line series over time on a primary and a secondary Y axis,
    /// saved as a bitmap.
    /// </summary>
    public static class LVRTTrendGraph
    {
        /// <summary>
        /// Fallback colours for series without a caller-given colour.
        /// </summary>
        private static readonly Color[] colors =
        {
            Color.Blue, Color.Red, Color.Green, Color.Orange, Color.Purple,
            Color.Brown, Color.Magenta, Color.Teal, Color.Olive, Color.Navy,
        };

        public static Chart CreateGraphChart(int width, int height)
        {
            Chart chart = new Chart();
            // A zero or negative size becomes 1200 x 720.
            chart.Size = new Size(width > 0 ? width : 1200, height > 0 ? height : 720);
            chart.BackColor = Color.White;
            ChartArea area = new ChartArea("Main");
            area.AxisX.MajorGrid.LineColor = Color.LightGray;
            area.AxisY.MajorGrid.LineColor = Color.LightGray;
            area.AxisX.LabelStyle.Format = "0.00";
            area.AxisY.LabelStyle.Format = "0.00";
            area.AxisY2.LabelStyle.Format = "0.00";
            chart.ChartAreas.Add(area);
            chart.Legends.Add(new Legend("Legend") { Docking = Docking.Bottom });
            return chart;
        }

        /// <summary>Colour of the no-th series (the table repeats).</summary>
        public static Color GetColor(int no)
        {
            // The double modulo keeps negative numbers in range. With 10 colours, -1 gives ((-1 %
            // 10) + 10) % 10 = 9, Navy; 12 gives 2, Green.
            return colors[((no % colors.Length) + colors.Length) % colors.Length];
        }

        /// <summary>
        /// One line series per Y list, against xValues; yAxises[i] true puts series i on the primary
        /// axis. Axis ranges are min..max of their series (the secondary one only when used).
        /// </summary>
        public static void AddSeries(Chart chart, string xTitle, string y1Title, string y2Title,
            List<double> xValues, List<List<double>> yValues, List<string> yTags, List<bool> yAxises, List<Color> colors,
            double minValue1, double maxValue1, double minValue2, double maxValue2)
        {
            ChartArea area = chart.ChartAreas[0];
            area.AxisX.Title = xTitle;
            area.AxisY.Title = y1Title;
            area.AxisY2.Title = y2Title;
            if (xValues.Count > 0)
            {
                area.AxisX.Minimum = xValues[0];
                // The X range runs from the first to the last x value. If the last is not greater,
                // the range becomes first..first+1, so Maximum stays above Minimum.
                area.AxisX.Maximum = xValues[xValues.Count - 1] > xValues[0] ? xValues[xValues.Count - 1] : xValues[0] + 1;
            }
            SetRange(area.AxisY, minValue1, maxValue1);
            // Any false entry puts some series on the secondary axis, which is then shown with its
            // own range.
            bool secondary = yAxises.Contains(false);
            area.AxisY2.Enabled = secondary ? AxisEnabled.True : AxisEnabled.False;
            if (secondary)
                SetRange(area.AxisY2, minValue2, maxValue2);

            for (int i = 0; i < yValues.Count; i++)
            {
                Series series = new Series(i < yTags.Count && !string.IsNullOrEmpty(yTags[i]) ? yTags[i] : "Series" + i);
                series.ChartType = SeriesChartType.Line;
                series.ChartArea = area.Name;
                series.Color = i < colors.Count ? colors[i] : GetColor(i);
                // Entries missing from yAxises default to the primary axis.
                series.YAxisType = (i < yAxises.Count && !yAxises[i]) ? AxisType.Secondary : AxisType.Primary;
                // Points pair by index, up to the shorter of the Y list and xValues.
                for (int n = 0; n < yValues[i].Count && n < xValues.Count; n++)
                    series.Points.AddXY(xValues[n], yValues[i][n]);
                chart.Series.Add(series);
            }
        }

        private static void SetRange(Axis axis, double min, double max)
        {
            // Inverted or infinite bounds leave the axis range untouched.
            if (min > max || double.IsInfinity(min) || double.IsInfinity(max))
                return;
            if (min == max)
            {
                // A flat range is widened by 1 each way: 5..5 becomes 4..6.
                min -= 1;
                max += 1;
            }
            axis.Minimum = min;
            axis.Maximum = max;
        }

        public static void SaveChartBitmap(Chart chart, string path)
        {
            using (Bitmap bmp = new Bitmap(chart.Width, chart.Height))
            {
                // Draws the whole chart at its current size. The bitmap is disposed after saving,
                // so only the file remains.
                chart.DrawToBitmap(bmp, new Rectangle(0, 0, chart.Width, chart.Height));
                bmp.Save(path, ImageFormat.Png);
            }
        }
    }
}

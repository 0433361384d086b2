using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Trend
{
    /// <summary>Value of a level given in dB, for the channel with that tag comment.</summary>
    public delegate double CalcDBtoValueFunc(string tagComment, double db);

    /// <summary>
    /// X axis of a spectrum: a data number is a frequency line, StartFreq plus data number times
    /// the provider interval (the line spacing) is its frequency, labelled on a 1-2-5 grid in Hz
    /// with k/M prefixes, or in the unit UnitName of UnitScale Hz when that is set.
    /// </summary>
    public class FreqAxis : TrendAxis
    {
        public double StartFreq;
        public double UnitScale;
        public string UnitName = "Hz";

        public FreqAxis(GraphObj parent)
            : base(parent, 0, 0, 0, 0)
        {
            dispMode = TimeMode.Relative;
        }

        /// <summary>Frequencies count from line 0, never from a time of day.</summary>
        public override void SetDispMode(TimeMode dispMode)
        {
            base.SetDispMode(TimeMode.Relative);
        }

        public override string GetDisplayLabel()
        {
            return (string.IsNullOrEmpty(Title) ? "Frequency" : Title) + " [" + UnitName + "]";
        }

        public override void CalcParameter()
        {
            base.CalcParameter();
            double step = Math.Abs(axisMax - axisMin) / Math.Max(1.0, Width / (double)XS(TBTime.PixelsPerGrid));
            if (step <= 0 || double.IsNaN(step) || double.IsInfinity(step))
                return;
            double p = Math.Pow(10, Math.Floor(Math.Log10(step)));
            axisGrid = step <= p ? p : step <= 2 * p ? 2 * p : step <= 5 * p ? 5 * p : 10 * p;
        }

        public override void DrawPrivate(object dc)
        {
            CalcParameter();
            Rectangle r;
            GetLocation(out r);
            DrawIF.FillRectangle(dc, GetBackground(), r);
            Rectangle ticks = new Rectangle(r.Left, r.Top, r.Width, majorGridLength);
            double offset = StartFreq + originDataNo * interval;
            AxisDrawHelper.DrawLabels(dc, ticks.Left, ticks.Bottom, Width, axisMin + offset, axisMax + offset, axisGrid, ForeColor, FontSize,
                v => UnitScale > 0 ? (v / UnitScale).ToString("G4") : FormatFreq(v));
            DrawIF.DrawVerticalLines(dc, ticks, axisMin + offset, axisMax + offset, axisGrid, DashStyle.Dot, ForeColor);
            DrawIF.DrawLine(dc, new Point(r.Left, r.Top), new Point(r.Right, r.Top), ForeColor);
            if (Width > 310)
                DrawLabel(dc);
        }

        public static string FormatFreq(double hz)
        {
            double a = Math.Abs(hz);
            return a >= 1e6 ? (hz / 1e6).ToString("G4") + "M" : a >= 1e3 ? (hz / 1e3).ToString("G4") + "k" : hz.ToString("G4");
        }
    }

    /// <summary>
    /// Trend of spectra: the provider's data numbers are frequency lines (FreqAxis), the shown
    /// frequency range can be fixed (SetXAxisMinMax), and with a dB-to-value function the Y axes
    /// label their dB grid with the values.
    /// </summary>
    public class FreqWaveForm : WaveForm
    {
        private CalcDBtoValueFunc calcDBtoValue;
        private double xMin = double.NaN;
        private double xMax = double.NaN;
        private bool rangePending;

        public FreqWaveForm(GraphObj parent, HorizontalAlignType yAxisAlign)
            : base(parent)
        {
            this.yAxisAlign = yAxisAlign;
        }

        protected override TrendAxis CreateXAxis()
        {
            return new FreqAxis(trendGraph);
        }

        public void SetCalcDBtoValueFunc(CalcDBtoValueFunc func)
        {
            calcDBtoValue = func;
            ApplyValueText();
        }

        /// <summary>
        /// Frequencies (Hz) the screen shows: min at the left edge, at the whole data per pixel that
        /// holds min..max (the right edge can lie a little beyond max).
        /// </summary>
        public void SetXAxisMinMax(double min, double max)
        {
            xMin = Math.Min(min, max);
            xMax = Math.Max(min, max);
            rangePending = true;
            ApplyXRange();
        }

        public new void UpdateSetting(DisplaySetting displaySetting, int groupNo, bool flush = true)
        {
            base.UpdateSetting(displaySetting, groupNo, false);
            ApplyValueText();
            rangePending = true;
            ApplyXRange();
            if (flush && Width > 0 && Height > 0)
            {
                Arrange();
                Display();
            }
        }

        public override void Arrange()
        {
            base.Arrange();
            ApplyXRange();
        }

        private void ApplyXRange()
        {
            if (!rangePending || double.IsNaN(xMin) || dataProvider == null || trendScreen == null || trendScreen.Width <= 0)
                return;
            rangePending = false;
            double interval = dataProvider.Interval;
            double startFreq = ((FreqAxis)xAxis).StartFreq;
            long start = Math.Max(dataProvider.OriginNo, (long)Math.Floor((xMin - startFreq) / interval));
            long end = Math.Min(dataProvider.NextNo - 1, (long)Math.Ceiling((xMax - startFreq) / interval));
            if (end > start)
                ZoomXAxisTo(start, end);
        }

        private void ApplyValueText()
        {
            if (yAxisScreen == null)
                return;
            for (int i = 0; i < GetYAxisNum(); i++)
                GetYAxis(i).ValueText = null;
            if (calcDBtoValue == null || setting == null)
                return;
            for (int i = 0; i < setting.waves.Length && i < DataHelper.NUM_WavePerGroup; i++)
            {
                WaveSetting wave = setting.waves[i];
                TagInfo tagInfo;
                if (GetWaveChannel(wave, out tagInfo) == null)
                    continue;
                int axisNo = (wave.yAxis != null && wave.yAxis.no >= 0 && wave.yAxis.no < DataHelper.NUM_WavePerGroup) ? wave.yAxis.no : i;
                string comment = tagInfo.tagComment;
                GetYAxis(axisNo).ValueText = db => calcDBtoValue(comment, db).ToString("G4");
            }
        }
    }
}

/*
 * Provides the enums, colours and mark bookkeeping for a spectrum view, and the spectrum trend
 * control that uses them. The control turns a data number n into the frequency startFreq + n *
 * Interval. Setup(provider, startX) gives the start frequency and interval to the frequency axis
 * and to the SpectrumCursor, which uses the same mapping to place cursor A and its extension
 * lines. A WSpectrumTrendDataModel may be given before or after Create; whichever runs second
 * applies the unit and the cursor extension, because both need the cursor to exist. Marks are
 * found through the MarkManager child of the trend graph and matched either by number or by the
 * kind their label names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Windows.Controls
{
    /// <summary>Lines the spectrum cursor adds: none, the harmonics of the fundamental, or sidebands around cursor A.</summary>
    public enum CursorExtType
    {
        Normal,
        Harmonic,
        Sideband,
    }

    public enum FreqUnit
    {
        Hz,
        kHz,
        MHz,
    }

    /// <summary>Which phase's fundamental the harmonics follow: all phases, or the voltage or current of a single phase.</summary>
    public enum PhaseCompareType
    {
        _AUTO,
        _3P3E,
        _3P4E,
        _1P2E_U,
        _1P2E_I,
    }

    /// <summary>Kinds of spectrum marks; a mark's label names its kind (see SpectrumMarkDataManager.TypeOf).</summary>
    public enum SpectrumMarkTypes
    {
        Custom,
        Thd,
        Thf,
        Tif,
        Fund,
        Even,
        Odd,
        Side,
        Power,
    }

    /// <summary>Colours a spectrum trend is drawn in when it is set up afresh.</summary>
    public static class SpectrumTrendDrawingConfig
    {
        public static Color Back = Color.Black;
        public static Color Fore = Color.White;
        public static Color Grid = Color.Gray;
        public static Color CursorA = Color.Yellow;
        public static Color CursorB = Color.Cyan;
        public static Color Splitter = Color.DimGray;
        public static Color Scroll = Color.Gray;
        public static Color Mark = Color.Magenta;
        public static Color Wave = Color.Lime;
    }

    /// <summary>Marks of a spectrum, with the kind of each typed mark.</summary>
    public class SpectrumMarkDataManager : MarkDataManager
    {
        private readonly Dictionary<int, SpectrumMarkTypes> types = new Dictionary<int, SpectrumMarkTypes>();

        /// <summary>Thd, Thf and Tif match the whole label, the other kinds its start; else Custom.</summary>
        public static SpectrumMarkTypes TypeOf(string label)
        {
            // Labels are compared to the enum names ordinally and case-sensitively: "Thd" is Thd,
            // but "Thd2" falls through to Custom, while "Fund3" is Fund. A null label matches
            // nothing and gives Custom.
            foreach (SpectrumMarkTypes t in new[] { SpectrumMarkTypes.Thd, SpectrumMarkTypes.Thf, SpectrumMarkTypes.Tif })
                if (label == t.ToString())
                    return t;
            foreach (SpectrumMarkTypes t in new[] { SpectrumMarkTypes.Fund, SpectrumMarkTypes.Even, SpectrumMarkTypes.Odd, SpectrumMarkTypes.Side, SpectrumMarkTypes.Power })
                if (label != null && label.StartsWith(t.ToString(), StringComparison.Ordinal))
                    return t;
            return SpectrumMarkTypes.Custom;
        }

        public MarkData AppendSpectrumMark(SpectrumMarkTypes type, int markNo, long group, long dataNo, string label)
        {
            MarkData mark = AppendMark(markNo, group, dataNo, label);
            // The type is recorded only when the mark now stored under markNo is the one returned,
            // so a call that stores no such mark leaves the types map unchanged.
            if (GetMark(markNo) == mark)
                types[markNo] = type;
            return mark;
        }

        public List<int> GetMarksNoByType(SpectrumMarkTypes type)
        {
            // Entries whose mark no longer exists are skipped, so stale numbers in the types map
            // are never reported.
            return types.Where(t => t.Value == type && GetMark(t.Key) != null).Select(t => t.Key).ToList();
        }

        public void DeleteMarksByType(SpectrumMarkTypes type)
        {
            // GetMarksNoByType returns a new list, so removing entries from types inside this loop
            // is allowed; an entry is dropped only once its mark is really gone.
            foreach (int markNo in GetMarksNoByType(type))
            {
                DeleteMark(markNo);
                if (GetMark(markNo) == null)
                    types.Remove(markNo);
            }
        }
    }

    /// <summary>
    /// Trend cursor of a spectrum: cursor B in its own colour, and the extension lines (dotted)
    /// at the harmonics of the fundamental or at the sidebands, fundamental apart, around cursor A.
    /// </summary>
    public class SpectrumCursor : TrendCursor
    {
        public PColor ColorB = PColor.Cyan;
        public CursorExtType ExtType;
        public int HarmonicCount;
        public int SideCount;
        /// <summary>
        /// StartFreq and Interval map a data number to a frequency and back. Their defaults of 0
        /// and 1 make an unset cursor map each number to itself.
        /// </summary>
        public double Fundamental;
        public bool ShowExt = true;
        public double StartFreq;
        public double Interval = 1;

        public SpectrumCursor(GraphObj parent, TrendAxis xAxis)
            : base(parent, 0, 0, 0, 0, xAxis)
        {
        }

        protected override void DrawCursor(object dc, long cursor)
        {
            PColor colorA = ForeColor;
            // Cursor B takes ColorB only when it is apart from cursor A; when both sit on the same
            // data number it is drawn in ForeColor. ForeColor is restored afterwards, so cursor A
            // and the extension lines keep their colour.
            if (cursor == cursorB && cursorB != cursorA)
                ForeColor = ColorB;
            base.DrawCursor(dc, cursor);
            ForeColor = colorA;
        }

        public override void DrawPrivate(object dc)
        {
            base.DrawPrivate(dc);
            if (!ShowExt || Fundamental <= 0 || Interval <= 0)
                return;
            var freqs = new List<double>();
            // Harmonic lines do not depend on cursor A: a fundamental of 50 with a count of 3
            // gives lines at 50, 100 and 150.
            if (ExtType == CursorExtType.Harmonic)
                for (int n = 1; n <= HarmonicCount; n++)
                    freqs.Add(n * Fundamental);
            else if (ExtType == CursorExtType.Sideband && cursorA >= 0)
                for (int k = 1; k <= SideCount; k++)
                {
                    // Sidebands sit around cursor A's frequency. With StartFreq 0, Interval 10 and
                    // cursorA 100 the centre is 1000, so fundamental 50 and SideCount 2 give 950,
                    // 1050, 900 and 1100.
                    double center = StartFreq + cursorA * Interval;
                    freqs.Add(center - k * Fundamental);
                    freqs.Add(center + k * Fundamental);
                }
            Rectangle rect;
            parent.GetLocation(out rect);
            Point origin;
            parent.GetOrigin(out origin);
            // The clip set by Clip is undone by RestoreState, so later drawing on the screen is
            // not limited by it.
            DrawIF.SaveState(dc);
            Clip(dc);
            foreach (double f in freqs)
            {
                DataStatus status = DataStatus.Normal;
                // Each frequency is turned back into the nearest data number before the axis gives
                // its X. For example, 1050 with StartFreq 0 and Interval 10 becomes 105. The
                // result is then shifted by the screen origin.
                int x = xAxis.GetX((long)Math.Round((f - StartFreq) / Interval), ref status) + origin.X;
                DrawIF.DrawDotLine(dc, new Point(x, rect.Top), new Point(x, rect.Bottom), ForeColor);
            }
            DrawIF.RestoreState(dc);
        }
    }

    /// <summary>
    /// Spectrum trend: a FreqWaveForm whose first line is at the start frequency, with the
    /// spectrum cursor, typed marks and the settings of a WSpectrumTrendDataModel.
    /// </summary>
    public class SpectrumWaveForm : FreqWaveForm
    {
        private WSpectrumTrendDataModel dataModel;
        private double startFreq;

        public CursorChangedHandler CursorValueChanged;

        public SpectrumWaveForm(GraphObj parent, HorizontalAlignType yAxisAlign)
            : base(parent, yAxisAlign)
        {
            // CursorChanged is forwarded to CursorValueChanged, so listeners of the public
            // delegate hear cursor moves; UpdateData also raises it after new data.
            CursorChanged += (a, b) => CursorValueChanged?.Invoke(a, b);
        }

        private SpectrumCursor Cursor { get { return (SpectrumCursor)trendCursor; } }

        protected override TrendCursor CreateCursor()
        {
            // The cursor is placed on the trend screen and shares the control's x axis, so it maps
            // data numbers the way the axis does.
            return new SpectrumCursor(trendScreen, xAxis);
        }

        public override void Create(HorizontalAlignType yAxisAlign = HorizontalAlignType.Right)
        {
            base.Create(yAxisAlign);
            if (dataModel != null)
            {
                ChangeFreqUnit(dataModel.FreqUnit);
                Cursor.ExtType = dataModel.CursorType;
            }
        }

        /// <summary>Takes the span, unit and cursor extension of the model (before or after Create).</summary>
        public void SetDataModel(WSpectrumTrendDataModel model)
        {
            dataModel = model;
            // The span is applied at once. The unit and extension need the cursor, so when Create
            // has not run yet they wait for it.
            SetXAxisMinMax(model.FreqStart, model.FreqEnd);
            if (trendCursor != null)
            {
                ChangeFreqUnit(model.FreqUnit);
                Cursor.ExtType = model.CursorType;
            }
        }

        /// <summary>startX: frequency of the provider's line 0.</summary>
        public void Setup(IDataProvider dataProvider, double startX)
        {
            // The start frequency goes to three places that must agree: this control (GetOrigin,
            // GetCursorAValue), the frequency axis and the cursor's extension lines. All are set
            // before the provider is taken on.
            startFreq = startX;
            ((FreqAxis)xAxis).StartFreq = startX;
            Cursor.StartFreq = startX;
            Cursor.Interval = dataProvider.Interval;
            Setup(dataProvider);
        }

        public double GetOrigin()
        {
            return startFreq;
        }

        public new void UpdateData(bool flush = true)
        {
            base.UpdateData(flush);
            long a, b;
            GetCursor(out a, out b);
            // Listeners get the cursor pair after new data only when at least one cursor is shown,
            // since -1 marks a hidden cursor.
            if (a >= 0 || b >= 0)
                CursorValueChanged?.Invoke(a, b);
        }

        public void ChangeSize()
        {
            Arrange();
            Display();
        }

        public int FullXAxis(bool useCursor)
        {
            return AutoZoomXAxis(useCursor);
        }

        #region Cursor
        /// <summary>
        /// A data number of -1 hides a cursor; the other cursor is passed back unchanged.
        /// </summary>
        public void HideCursorA()
        {
            long a, b;
            GetCursor(out a, out b);
            UpdateCursor(-1, b);
        }

        public void HideCursorB()
        {
            long a, b;
            GetCursor(out a, out b);
            UpdateCursor(a, -1);
        }

        /// <summary>Frequency at cursor A and the active wave's value there; NaN without cursor A.</summary>
        public void GetCursorAValue(out double x, out double y)
        {
            long a, b;
            GetCursor(out a, out b);
            Wave wave = trendScreen.GetWave(GetActiveWaveNo());
            DataStatus status = DataStatus.NoData;
            y = double.NaN;
            if (a >= 0 && wave != null)
                wave.GetData(a, out y, out status);
            // x uses the axis mapping, e.g. start 100, interval 2.5 and a = 4 give 110. y is NaN
            // unless the wave reports Normal, which also covers a missing wave or cursor, because
            // status starts as NoData.
            x = a >= 0 && dataProvider != null ? startFreq + a * dataProvider.Interval : double.NaN;
            if (status != DataStatus.Normal)
                y = double.NaN;
        }

        public bool SetCursorColor(PColor colorA, PColor colorB)
        {
            if (trendCursor == null)
                return false;
            // Returns false instead of failing when the cursor does not exist yet.
            Cursor.ForeColor = colorA;
            Cursor.ColorB = colorB;
            Display();
            return true;
        }

        public void SetCursorExtType(CursorExtType cursorType, int harmCnt, int sideCnt)
        {
            Cursor.ExtType = cursorType;
            Cursor.HarmonicCount = harmCnt;
            Cursor.SideCount = sideCnt;
            Display();
        }

        public void SetFreqFnd(double freq)
        {
            Cursor.Fundamental = freq;
            Display();
        }

        public void ShowHarmonics(bool isShow)
        {
            Cursor.ShowExt = isShow;
            Display();
        }
        #endregion

        public void ChangeFreqUnit(FreqUnit freqUnit)
        {
            // The cast expects the x axis to be a FreqAxis, as Setup does too.
            FreqAxis axis = (FreqAxis)xAxis;
            axis.UnitName = freqUnit.ToString();
            axis.UnitScale = freqUnit == FreqUnit.MHz ? 1e6 : freqUnit == FreqUnit.kHz ? 1e3 : 1;
            Display();
        }

        public void SetWaveColor(ColorValue color, int waveNo)
        {
            // The wave and, if it has one, its y axis get the same colour, so the scale reads in
            // the wave's colour.
            PColor pc = new PColor(color.A, color.R, color.G, color.B);
            trendScreen.SetColor(waveNo, pc);
            Wave wave = trendScreen.GetWave(waveNo);
            YAxis axis = wave != null ? wave.GetYAxis() : null;
            if (axis != null)
                axis.ForeColor = pc;
            Display();
        }

        #region Marks
        private List<MarkBase> GetMarks()
        {
            // Marks are the MarkBase children of the graph's MarkManager, and with no manager the
            // list is empty. The list is a copy, so deleting marks while looping over it is
            // allowed.
            GraphObj manager = trendGraph.GetChild(typeof(MarkManager));
            return manager != null ? manager.children.OfType<MarkBase>().ToList() : new List<MarkBase>();
        }

        public void DeleteMark(int markNo, bool flush)
        {
            foreach (MarkBase mark in GetMarks().Where(m => m.MarkNo == markNo))
                DeleteMark(mark);
            if (flush)
                Display();
        }

        public void DeleteSpectrumMarkByTypes(SpectrumMarkTypes type)
        {
            // The kind is taken from each mark's Param through TypeOf, not from stored types, so
            // any mark whose Param reads e.g. "Odd3" is removed with Odd.
            foreach (MarkBase mark in GetMarks().Where(m => SpectrumMarkDataManager.TypeOf(m.Param) == type))
                DeleteMark(mark);
            Display();
        }

        public void ResetMarks()
        {
            // The range 0 to long.MaxValue covers every non-negative data number.
            DeleteMark(0, long.MaxValue);
            Display();
        }

        public void UpdateMark(MarkData markData)
        {
            // Only marks already present are moved or relabelled; a MarkData whose number has no
            // mark adds nothing.
            foreach (MarkBase mark in GetMarks().Where(m => m.MarkNo == markData.MarkNo))
                mark.SetMark(markData.DataNo, markData.Label);
        }
        #endregion
    }
}

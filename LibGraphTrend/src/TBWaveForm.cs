/*
 * Lets the data-number trend work in clock time. Setup merges the provider list into one
 * TBDataProvider, and a wave's channel in it is found by its provider's tag offset plus the tag
 * index. The base cursor, range and view events are passed on as DateTime through TBTime. The
 * group's dataPerLine holds an index into TBTime.timeGrids; SetDataPerLine clamps and stores it
 * and hands the matching data per pixel to the trend graph, and zooming moves the index one step.
 * Setup must run before waves can get channels, and Create must run before ShowMarkLegend, which
 * looks up the legend that Create added.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;

namespace MelviRix.Graph.Trend
{
    public delegate void TBCursorChangedHandler(DateTime cursorA, DateTime cursorB);
    public delegate void TBRangeChangedHandler(DateTime rangeA, DateTime rangeB);

    /// <summary>
    /// Time-based trend: the waves of a group come from several providers (a wave's
    /// monitorGroupNo is its provider, 1-based) and are drawn on one clock-time axis (TBTime).
    /// Cursors, ranges and marks are TB numbers or times; the group's dataPerLine is a grid index
    /// into TBTime.timeGrids.
    /// </summary>
    public class TBWaveForm : WaveForm
    {
        /// <summary>
        /// Null until Setup runs; while it is null, GetWaveChannel gives no channel and
        /// AutoZoomXAxis keeps the current grid.
        /// </summary>
        protected TBDataProvider tbProvider;
        /// <summary>
        /// Grid index, held in 0..timeGrids.Length-1 (0..25) by SetDataPerLine; ZoomIn lowers it
        /// and ZoomOut raises it.
        /// </summary>
        private int gridNo;

        public TBCursorChangedHandler TBCursorChanged;
        public TBRangeChangedHandler TBRangeChanged;
        public TBRangeChangedHandler TBViewRangeChanged;
        public EventHandler TBMarkColorLegendActivated;
        public EventHandler TBMarkLabelLegendActivated;

        public TBWaveForm(GraphObj parent = null)
            : base(parent)
        {
            // The base events carry TB numbers, and each one reaches subscribers as a DateTime; an
            // unplaced -1 arrives as DateTime.MinValue.
            CursorChanged += (a, b) => TBCursorChanged?.Invoke(TBTime.ToDateTime(a), TBTime.ToDateTime(b));
            RangeChanged += (a, b) => TBRangeChanged?.Invoke(TBTime.ToDateTime(a), TBTime.ToDateTime(b));
            ViewRangeChanged += (a, b) => TBViewRangeChanged?.Invoke(TBTime.ToDateTime(a), TBTime.ToDateTime(b));
        }

        public override void Create(HorizontalAlignType yAxisAlign = HorizontalAlignType.Right)
        {
            base.Create(yAxisAlign);
            // Added hidden under the trend screen; ShowMarkLegend later finds it by type, and its
            // handlers pass the pressed mark on as sender.
            TBMarkLegend legend = new TBMarkLegend(trendScreen);
            legend.Visible = false;
            legend.ColorActivated = (s, e) => TBMarkColorLegendActivated?.Invoke(s, e);
            legend.LabelActivated = (s, e) => TBMarkLabelLegendActivated?.Invoke(s, e);
        }

        public void Setup(List<IDataProvider> dataProviderList, DisplaySetting displaySetting)
        {
            tbProvider = new TBDataProvider(dataProviderList);
            labelMode = displaySetting.labelMode;
            Setup(tbProvider);
        }

        public void UpdateSetting(List<IDataProvider> dataProviderList, DisplaySetting displaySetting, int groupNo, bool flush = true)
        {
            // The lists are compared by reference, so the same list object with changed contents
            // keeps the old provider, and any other list object rebuilds it.
            if (tbProvider == null || tbProvider.Providers != dataProviderList)
                Setup(dataProviderList, displaySetting);
            // No flush here, so the screen is arranged and drawn once at the end, after the grid
            // has been set.
            UpdateSetting(displaySetting, groupNo, false);
            // The group's dataPerLine is a grid index, not a count of data.
            SetDataPerLine(displaySetting.groups[groupNo].dataPerLine, false);
            if (flush && Width > 0 && Height > 0)
            {
                Arrange();
                Display();
            }
        }

        protected override IChannel GetWaveChannel(WaveSetting wave, out TagInfo tagInfo)
        {
            tagInfo = (wave.IsValid() && tbProvider != null)
                ? DataHelper.GetProviderTag(tbProvider.Providers, wave.monitorGroupNo, wave.logicalChNo, wave.tagID) : null;
            // monitorGroupNo is 1-based, hence the minus one: a wave on provider 2 with tag index
            // 3 reads channel GetTagOffset(1) + 3.
            return tagInfo != null ? tbProvider.GetChannel(tbProvider.GetTagOffset(wave.monitorGroupNo - 1) + (int)tagInfo.index) : null;
        }

        #region X axis: grid time
        public override void SetDataPerLine(int gridNo, bool scroll = true)
        {
            // Out-of-range indices are clamped, so 40 becomes 25 and -3 becomes 0.
            this.gridNo = Math.Max(0, Math.Min(TBTime.timeGrids.Length - 1, gridNo));
            if (setting != null)
                setting.dataPerLine = this.gridNo;
            // The graph gets data per pixel, not the index: index 3 (10 s) gives -10, and index 12
            // (3600 s) gives 36.
            trendGraph.SetDataPerLine(TBTime.ToDataPerLine(this.gridNo), scroll);
        }

        public override int GetDataPerLine()
        {
            return gridNo;
        }

        public override void ZoomIn()
        {
            if (gridNo <= 0)
                return;
            SetDataPerLine(gridNo - 1);
            Display();
        }

        public override void ZoomOut()
        {
            // Besides the end of timeGrids, the index may not go above maxScale.
            if (gridNo + 1 >= TBTime.timeGrids.Length || gridNo + 1 > maxScale)
                return;
            SetDataPerLine(gridNo + 1);
            Display();
        }

        /// <summary>The shortest grid whose screen holds all data (or the cursor range), scrolled to its start.</summary>
        public override int AutoZoomXAxis(bool useCursor)
        {
            if (tbProvider == null)
                return gridNo;
            // By default the range covers all the merged data, from the first TB number to the
            // newest.
            long start = tbProvider.OriginNo;
            long end = tbProvider.NextNo - 1;
            long a, b;
            trendGraph.GetCursor(out a, out b);
            // The cursor range is used only when both cursors are placed (not -1) and apart.
            if (useCursor && a >= 0 && b >= 0 && a != b)
            {
                start = Math.Min(a, b);
                end = Math.Max(a, b);
            }
            int no = 0;
            // Steps up from the shortest grid until a screen at that grid holds end - start + 1
            // seconds, stopping at the last grid or at maxScale even if the data still does not
            // fit.
            while (no < TBTime.timeGrids.Length - 1 && no < maxScale && trendGraph.GetViewDataNumCapacity(TBTime.ToDataPerLine(no)) < end - start + 1)
                no++;
            SetDataPerLine(no, false);
            // Arrange runs before the view start is set, so the start is placed on the axis at its
            // new scale.
            Arrange();
            SetViewStartDataNo(start);
            return no;
        }

        /// <summary>Time span a screen shows at a grid time, from the current view start.</summary>
        public void GetViewRangeCapacity(double gridTime, out DateTime startTime, out DateTime endTime)
        {
            long a, b;
            GetViewRange(out a, out b);
            startTime = TBTime.ToDateTime(Math.Max(0, a));
            // A TB number is one second, so the screen's data capacity is added as seconds.
            endTime = startTime.AddSeconds(trendGraph.GetViewDataNumCapacity(TBTime.ToDataPerLine(gridTime)));
        }

        public void GetViewRange(out DateTime rangeA, out DateTime rangeB)
        {
            long a, b;
            GetViewRange(out a, out b);
            rangeA = TBTime.ToDateTime(a);
            rangeB = TBTime.ToDateTime(b);
        }
        #endregion

        #region Cursor and marks by time
        public void GetCursor(out DateTime cursorA, out DateTime cursorB)
        {
            long a, b;
            GetCursor(out a, out b);
            cursorA = TBTime.ToDateTime(a);
            cursorB = TBTime.ToDateTime(b);
        }

        /// <summary>With scroll, a cursor A outside the view is brought to the middle of it.</summary>
        public void UpdateCursor(DateTime cursorA, DateTime cursorB, bool scroll = true)
        {
            long a = TBTime.ToDataNo(cursorA);
            UpdateCursor(a, TBTime.ToDataNo(cursorB));
            long start, end;
            GetViewRange(out start, out end);
            // An unplaced cursor A (-1) never scrolls. For a view of 1000..1600 and a = 5000, the
            // view start becomes 5000 - 300 = 4700, which puts A in the middle.
            if (scroll && a >= 0 && (a < start || a > end))
                SetViewStartDataNo(a - (end - start) / 2);
        }

        public void DeleteMark(DateTime start, DateTime end)
        {
            DeleteMark(TBTime.ToDataNo(start), TBTime.ToDataNo(end));
        }

        public void ClearMark()
        {
            // 0..long.MaxValue spans every placed TB number, so all marks are deleted.
            DeleteMark(0, long.MaxValue);
        }

        public void UpdateMark(MarkBase mark, long dataNo, string param, int monitorGroupNo)
        {
            mark.SetMark(dataNo, param, monitorGroupNo);
        }

        public void ShowMarkLegend(bool show)
        {
            // The legend is the one Create added under the trend screen.
            GraphObj legend = trendScreen.GetChild(typeof(TBMarkLegend));
            legend.Visible = show;
            Display();
        }
        #endregion
    }
}

/*
 * Declares the delegate signatures that monitor controls use for view-range, cursor and mark
 * events, along with the enums for trend line size, mark-note edit mode and monitor type. Several
 * MonitorType names are aliases that share another member's numeric value.
 */
using System;
using System.Windows.Controls;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;

namespace MelviRix.WPF.Controls.Monitor
{
    public delegate bool LVRTRatedValueGetter(string tagNo, out double ratedValue);

    /// <summary>
    /// Each handler whose name begins with TB carries DateTime positions where the matching handler
    /// without that prefix carries long data numbers. The Multi variants add a trendIndex.
    /// </summary>
    public delegate void ViewRangeChangedHandler(object sender, long rangeA, long rangeB);
    public delegate void TBViewRangeChangedHandler(object sender, DateTime rangeA, DateTime rangeB);
    public delegate void MultiViewRangeChangedHandler(object sender, long rangeA, long rangeB, int trendIndex);
    public delegate void TBMultiViewRangeChangedHandler(object sender, DateTime rangeA, DateTime rangeB, int trendIndex);

    /// <summary>
    /// The handlers for appending, updating and deleting marks take the monitor group number first.
    /// The delete handlers then take a group number and a start/end range.
    /// </summary>
    public delegate void AppendMarkEventHandler(object sender, int monitorGroupNo, long dataNo, long groupMask, string mark);
    public delegate void UpdateMarkEventHandler(object sender, int monitorGroupNo, MarkBase mark, long dataNo, string param);
    public delegate void DeleteMarkEventHandler(object sender, int monitorGroupNo, int groupNo, long startDataNo, long endDataNo);
    public delegate void TBDeleteMarkEventHandler(object sender, int monitorGroupNo, int groupNo, DateTime startDataNo, DateTime endDataNo);
    public delegate void TBDeleteSingleMarkEventHandler(object sender, int monitorGroupNo, int groupNo, MarkBase mark);
    public delegate void TBTrendCursorChangedEvent(object sender, DateTime cursorA, DateTime cursorB);

    public enum TrendLineSize
    {
        Small = 1,
        Normal = 3,
        Big = 5,
    }
    public enum MarkNoteEditMode
    {
        Normal,
        Compact,
    }

    /// <summary>
    /// Trend through XYGraphDigital take 0 to 4 in order. MULTI_TREND = 1 therefore equals Digital,
    /// so the two compare equal and cannot be separate case labels in one switch.
    /// </summary>
    public enum MonitorType
    {
        Trend,
        Digital,
        Both,
        XYGraph,
        XYGraphDigital,
        /// <summary>
        /// The multi-group trend monitor (monitorType 1 of the trend panels' Setup).
        /// </summary>
        MULTI_TREND = 1,
        // Names the panels (045) use.
        OriginalStyle = Trend,
        DigitalStyle = Digital,
        CompositeStyle = Both,
        /// <summary>
        /// Each alias takes its target's value: OriginalStyle, NORMAL and kNone are 0, DigitalStyle
        /// is 1, CompositeStyle is 2, and kDual, DataViewer and TempUp are 1.
        /// </summary>
        NORMAL = Trend,
        kNone = Trend,
        kDual = MULTI_TREND,
        DataViewer = MULTI_TREND,
        TempUp = MULTI_TREND,
    }
}

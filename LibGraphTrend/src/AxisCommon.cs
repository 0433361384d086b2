/*
 * The trend graph's shared enums for axis scale, vertical area, alignment, statistics marks,
 * update mode and grid density. It also declares the callback signatures for cursor, range and
 * mode changes, and for zooming, panning, moving and resetting an axis by number. Many enum
 * members are aliases that share one underlying value, so they compare equal to the member they
 * name.
 */
using MelviRix.Platform;
using MelviRix.Graph.Core;

namespace MelviRix.Graph.Trend
{
    public enum AxisType
    {
        Linear,
        Log,
        /// <summary>
        /// SCIENTIFIC holds the same value as Log, so code cannot tell the two apart and a switch
        /// may list only one of them.
        /// </summary>
        SCIENTIFIC = Log,
    }

    public enum AxisAreaType
    {
        None = 0,
        Top = 1,
        Body = 2,
        Bottom = 3,
    }

    public enum HorizontalAlignType
    {
        Right,
        Left,
        RIGHT = Right,
        LEFT = Left,
        _RIGHT = Right,
    }

    public delegate void CursorChangedHandler(long cursorA, long cursorB);
    public delegate void RangeChangedHandler(long rangeA, long rangeB);
    public delegate void UpdateModeChangedHander(UpdateMode newMode);

    public enum LVRTStatisticsMarkType
    {
        None = 0,
        InstantValue,
        AverageValue,
        ChangeRate,
        MinValue,
        MaxValue,
        RMS,
    }

    /// <summary>
    /// Only Playback and Realtime are distinct values; every other member is an alias of one of
    /// them.
    /// </summary>
    public enum UpdateMode
    {
        Playback,
        Realtime,
        Pause = Playback,
        FixData = Playback,
        run = Realtime,
        Default = Playback, // 050: a cursor moved from outside fixes the view
        None = Playback, // 050
        // Names the panels (045) use.
        AUTO_START_END = Realtime,
        WhenNewData = Realtime,
        Passive = Playback,
        RealTime = Realtime, // 051 WMultiIntervalMonitorPanel
    }

    public enum GridDensity
    {
        Normal = 0,
        Middle,
        High,
        /// <summary>
        /// NUM_GridDensity equals 3, the count of real densities before it.
        /// </summary>
        NUM_GridDensity,
    }

    public delegate void ZoomAxisHandler(object sender, int axisNo, double scale);
    public delegate void PaneAxisHandler(object sender, int axisNo, double value);
    public delegate void MoveAxisHandler(object sender, int axisNo, int move);
    public delegate void ResetAxisHandler(object sender, int axisNo);
}

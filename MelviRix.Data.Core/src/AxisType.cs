namespace MelviRix.Data.Core
{
    /// <summary>
    /// The numeric values are stored, so keep them stable.
    /// </summary>
    public enum AxisType
    {
        Linear = 0,
        Log = 1,
        // Names the server's tests (036) use.
        AT_TOP_LEFT = Linear,
        PLUS = Linear, // 029
        LeftYAxis = Linear, // 029
        SHOWSCALE = Linear,
        LINER = Linear, // 051
        LOG = Log, // 051
        // Names the panels (045) use.
        AXIS_LEFT = Linear,
        LEFT = Linear,
        Left = Linear,
        LeftY = Linear,
        Y = Linear,
    }
}

using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Mark of an LVRT (low voltage ride-through) event at its data number.
    /// </summary>
    public class MarkLVRT : Mark
    {
        public MarkLVRT(GraphObj parent, int markNo, long group, long dataNo, string label, IDataProvider provider)
            : base(parent, markNo, group, dataNo, label, provider)
        {
        }

        /// <summary>Whether the mark lies in the data range start..end.</summary>
        public bool IsDataNoRangeOverlapped(long start, long end)
        {
            return DataNo >= start && DataNo <= end;
        }
    }

    /// <summary>
    /// Mark of an LVRT statistics point at its data number.
    /// </summary>
    public class MarkLVRTStatistics : MarkLVRT
    {
        public MarkLVRTStatistics(GraphObj parent, int markNo, long group, long dataNo, string label, IDataProvider provider)
            : base(parent, markNo, group, dataNo, label, provider)
        {
        }
    }

    /// <summary>
    /// Holds the LVRT statistics marks of a trend screen.
    /// </summary>
    public class MarkLVRTStatisticsManager : MarkLVRTManager
    {
        public MarkLVRTStatisticsManager(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0)
            : base(parent, x, y, width, height)
        {
        }

        public override void AppendMark(int markNo, long group, long no, string note)
        {
            MarkLVRTStatistics mark = new MarkLVRTStatistics(this, markNo, group, no, note, this.provider);
            mark.Activated = (EventHandler)mark.Activated + OnActivated;
            mark.ValueChanged = (EventHandler)mark.ValueChanged + OnValueChanged;
            mark.ContextActivated = new EventHandler((sender, args) => ContextActivated?.Invoke(sender, args));
            mark.SetScale(this.isPrint, this.xScale, this.yScale);
        }

        public void DeleteMark(MarkLVRTStatistics mark)
        {
            base.DeleteMark(mark);
        }
    }
}

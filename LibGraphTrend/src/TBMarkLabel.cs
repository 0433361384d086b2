using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Label mark of a time-based (TB) trend, placed by monitor group and time axis. The WPF trend
    /// hosts (051) tell it apart from the other marks, whose right click opens the mark menu.
    /// </summary>
    public class TBMarkLabel : MarkBase
    {
        public TBMarkLabel(GraphObj parent, int markNo, long group, long dataNo, string label, int monitorGroupNo, List<IDataProvider> providers, List<TrendAxis> axises)
            : base(parent, markNo, group, dataNo, label, monitorGroupNo, providers, axises)
        {
        }
    }
}

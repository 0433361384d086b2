using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Statistics of a multi-interval test: one table for each result whose cursors are set.
    /// </summary>
    public static class MultiIntervalStatisticPanel
    {
        /// <summary>
        /// The number of results that will be shown: those with both cursors set.
        /// </summary>
        public static int CalcValidResultNum(List<StatisticResult> results)
        {
            return results == null ? 0 : results.Count(r => r != null && r.Valid);
        }
    }
}

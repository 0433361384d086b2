using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Marks of a time-based trend: their data numbers are TB numbers (TBTime), so a mark stays
    /// at its time whichever provider it was set on; ranges are given as times.
    /// </summary>
    public class TBMarkDataManager : MarkDataManager
    {
        /// <summary>New providers: the marks of the old ones are dropped.</summary>
        public void Setup(List<IDataProvider> dataProviderList)
        {
            DeleteAll();
        }

        /// <summary>dataNo is a TB number; the mark is at that time for every provider of the group.</summary>
        public MarkData AppendMark(int markNo, long group, long dataNo, string label, int monitorGroupNo)
        {
            return AppendMark(markNo, group, dataNo, label);
        }

        public void UpdateMark(MarkBase mark, long dataNo, string param, int monitorGroupNo)
        {
            UpdateMark(mark, dataNo, param);
        }

        public void DeleteMark(int group, DateTime start, DateTime end)
        {
            DeleteMark(group, TBTime.ToDataNo(start), TBTime.ToDataNo(end));
        }

        public List<MarkData> GetMark(DateTime start, DateTime end)
        {
            return GetMark(TBTime.ToDataNo(start), TBTime.ToDataNo(end));
        }
    }
}

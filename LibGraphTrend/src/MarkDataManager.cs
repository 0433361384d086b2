/*
 * Keeps a graph's mark records in a dictionary keyed and sorted by mark number, apart from any
 * drawn objects. Marks are added, looked up by number or by an inclusive data-number range,
 * deleted by number, record, or range and group, and replaced when edited. Each deletion path
 * except DeleteAll skips marks whose label DataMarkHelper reports as locked.
 */
using System;
using System.Collections.Generic;

using MelviRix.Data.Core;

namespace MelviRix.Graph.Trend
{
    public class MarkDataManager
    {
        /// <summary>
        /// SortedDictionary keeps keys ascending, so each enumeration below visits marks in
        /// mark-number order.
        /// </summary>
        protected SortedDictionary<int, MarkData> marks = new SortedDictionary<int, MarkData>();

        public MarkDataManager()
        {
        }

        public int GetMarkNum()
        {
            return this.marks.Count;
        }

        public MarkData GetMark(int markNo)
        {
            // Stays null when no mark has this number.
            MarkData mkdata = null;
            if (this.marks.ContainsKey(markNo))
            {
                mkdata = this.marks[markNo];
            }
            return mkdata;
        }

        public List<MarkData> GetMark(long startDataNo, long endDataNo)
        {
            List<MarkData> mkdatas = new List<MarkData>();
            // Results come out in mark-number order, not data-number order, and both bounds are
            // inclusive.
            foreach (int markNo in this.marks.Keys)
            {
                MarkData mkdata = this.marks[markNo];
                if (mkdata.DataNo >= startDataNo && mkdata.DataNo <= endDataNo)
                {
                    mkdatas.Add(mkdata);
                }
            }
            return mkdatas;
        }

        /// <summary>
        /// An int group is converted to a bit pattern here. A long argument selects the other
        /// overload, which takes the value as a pattern already.
        /// </summary>
        public MarkData AppendMark(int markNo, int group, long no, String label)
        {
            long pattern = MarkBase.MakeGroupPattern(group);
            return this.AppendMark(markNo, pattern, no, label);
        }

        public MarkData AppendMark(int markNo, long groupPattern, long no, String label)
        {
            MarkData mkdata = new MarkData(markNo, groupPattern, no, label);

            // A duplicate mark number leaves the stored record untouched. The new record is still
            // returned, so the result does not show whether it was stored.
            if (!this.marks.ContainsKey(markNo))
            {
                this.marks.Add(markNo, mkdata);
            }

            return mkdata;
        }

        public void DeleteMark(int group, long start, long end)
        {
            List<MarkData> deleteMarks = new List<MarkData>();

            foreach (int markNo in this.marks.Keys)
            {
                MarkData mkdata = this.marks[markNo];

                // A negative group matches every group, so only the data range decides.
                if (group < 0)
                {
                    if (mkdata.DataNo >= start && mkdata.DataNo <= end)
                    {
                        deleteMarks.Add(mkdata);
                    }
                }
                else
                {
                    long pattern = MarkBase.MakeGroupPattern(group);
                    // A mark matches when its pattern shares any set bit with the requested
                    // group's pattern; bounds are inclusive, so start 100 and end 200 include 100
                    // and 200.
                    if ((mkdata.Group & pattern) > 0 &&
                        mkdata.DataNo >= start && mkdata.DataNo <= end)
                    {
                        deleteMarks.Add(mkdata);
                    }
                }
            }

            // Removal waits until the key enumeration is finished, since changing a
            // SortedDictionary while enumerating it throws.
            foreach (MarkData mkdata in deleteMarks)
            {
                this.DeleteMark(mkdata);
            }
        }

        public void DeleteMark(MarkData mark)
        {
            if (mark != null)
            {
                // Lookup is by MarkNo alone, so whatever entry is stored under that number is
                // removed, even a different instance from mark.
                if (this.marks.ContainsKey(mark.MarkNo))
                {
                    if(!DataMarkHelper.IsMarkLocked(mark.Label))
                    {
                        this.marks.Remove(mark.MarkNo);
                    }
                }
            }
        }

        public void DeleteMark(int markNo)
        {
            if (this.marks.ContainsKey(markNo))
            {
                if (!DataMarkHelper.IsMarkLocked(this.marks[markNo].Label))
                {
                    this.marks.Remove(markNo);
                }
            }
        }

        public void DeleteAll()
        {
            this.marks.Clear();
        }

        public void UpdateMark(MarkBase mark, long dataNo, String param)
        {
            if (this.marks.ContainsKey(mark.MarkNo))
            {
                // Replaces the entry with a new record that keeps the stored mark's number and
                // group and takes the new data number and label. An unknown mark number is
                // ignored.
                this.marks[mark.MarkNo] = new MarkData(mark.MarkNo,
                    mark.Group, dataNo, param);
            }
        }

        public void UpdateMark(MarkData markData)
        {
            if (this.marks.ContainsKey(markData.MarkNo))
            {
                // The stored entry is a fresh copy, not the caller's instance.
                this.marks[markData.MarkNo] = new MarkData(markData.MarkNo,
                    markData.Group, markData.DataNo, markData.Label);
            }
        }
    }
}

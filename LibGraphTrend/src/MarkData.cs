/*
 * Holds one mark: its number, group pattern, data number and label. All four are set once by the
 * constructor and exposed only through read-only properties, so MarkDataManager replaces whole
 * records instead of editing them.
 */
using System;

namespace MelviRix.Graph.Trend
{
    public class MarkData
    {
        protected long group;
        protected long dataNo;
        protected String label;
        protected int markNo;

        public long Group
        {
            get
            {
                return this.group;
            }
        }

        public long DataNo
        {
            get
            {
                return this.dataNo;
            }
        }

        public String Label
        {
            get
            {
                return this.label;
            }
        }

        public int MarkNo
        {
            get
            {
                return this.markNo;
            }
        }

        public MarkData(int markNo, long group, long dataNo, String label)
        {
            this.markNo = markNo;
            this.group = group;
            this.dataNo = dataNo;
            this.label = label;
        }
    }
}

/*
 * Search filters stored as a Node: text criteria default to empty strings, DeviceID to 0 and the
 * time range to the seven days before construction.
 */
using System;

namespace MelviRix.Test.Base
{
    public class SearchSetting: Node
    {
        public string ProjectName { get; set; }
        public string TestName { get; set; }
        public string SampleNo { get; set; }
        public string Tester { get; set; }
        public string FileNo { get; set; }
        public string ProductName { get; set; }
        public string ProductType { get; set; }
        public string ProductCategory { get; set; }
        public string ProjectNo { get; set; }
        public long DeviceID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public SearchSetting()
        {
            this.ProjectName = "";
            this.TestName = "";
            this.SampleNo = "";
            this.Tester = "";
            this.FileNo = "";
            this.ProductName = "";
            this.ProductType = "";
            this.ProductCategory = "";
            this.ProjectNo = "";
            this.DeviceID = 0;
            // Each bound reads DateTime.Now separately, so the range is seven days plus the few
            // ticks between the reads; built at noon on a Friday, it spans noon of the previous
            // Friday to now.
            this.StartTime = DateTime.Now.AddDays(-7.0);
            this.EndTime = DateTime.Now;
        }
    }
}

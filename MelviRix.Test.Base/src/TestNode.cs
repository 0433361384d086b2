/*
 * A Node describing one test: text metadata defaults to empty, start and end times to
 * DateTime.MinValue, Interval to 1 and Status to TestRunStatus.None. GetTestTypeInfo passes
 * InnerName to TestSetting.GetTestTypeInfo and returns its result and out values.
 */
using System;

namespace MelviRix.Test.Base
{
    public class TestNode: Node
    {
        public string InnerName { get; set; }
        public string ClassName { get; set; }
        public string TestSampleNo { get; set; }
        public string TestProductType { get; set; }
        public string TestCategory { get; set; }
        public string TestRule { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public double Interval { get; set; }
        public string Tester { get; set; }
        /// <summary>
        /// Set by its initializer before the constructor body runs, so it starts empty rather than
        /// null.
        /// </summary>
        public string DeivceIDs { get; set; } = "";
        public TestRunStatus Status { get; set; }
        /// <summary>
        /// Not set by the constructor, so it starts null.
        /// </summary>
        public string Comment { get; set; }

        public TestNode()
        {
            this.InnerName = "";
            this.ClassName = "";
            this.TestSampleNo = "";
            this.TestProductType = "";
            this.TestCategory = "";
            this.TestRule = "";
            this.StartTime = DateTime.MinValue;
            this.EndTime = DateTime.MinValue;
            this.Interval = 1;
            this.Tester = "";
            this.Status = TestRunStatus.None;
        }

        public bool GetTestTypeInfo(out string projectTypeName, out string testTypeName)
        {
            return TestSetting.GetTestTypeInfo(InnerName, out projectTypeName, out testTypeName);
        }
    }
}

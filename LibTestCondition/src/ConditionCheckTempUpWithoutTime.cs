/*
 * Stop check with no minimum run time: it fires once a full set of samples passes every enabled
 * channel rule, with sample spacing that grows as the test runs.
 */
using System;
using MelviRix.Log;
using MelviRix.Data.Core;

namespace MelviRix.Test.Condition
{
    public class ConditionCheckTempUpWithoutTime : ConditionCheckBase
    {
        protected override bool CheckSampleData(long no, DateTime time)
        {
            bool meet = base.CheckSampleData(no, time);

            int num = GetSampleDataNum();

            if (meet) {
                meet = (num >= spCondition.SampleDataNum);
            }

            if (meet) {
                meet = IsConditionMatched();
            }
            return meet;
        }
    

        /// <summary>
        /// Spacing is the larger of SampleTimePercent of the time recorded so far and
        /// SampleDataInterval, in scan numbers. Example: NextNo 7201 at 1 s gives 7200 s; 20% of
        /// that is 1440 s, which is above 900, so the spacing is 1440 scans.
        /// </summary>
        protected override int GetSampleDataNumInterval()
        {
            double interval = 0;
            double measureTime = (memDataProvider.NextNo - 1) * memDataProvider.Interval;
            if ((measureTime * spCondition.SampleTimePercent * 1.0 / 100) >= spCondition.SampleDataInterval) {
                interval = (measureTime * spCondition.SampleTimePercent * 1.0 / 100);
            } else {
                interval = spCondition.SampleDataInterval;
            }
            return (int)(interval / memDataProvider.Interval);
        }
    }
}

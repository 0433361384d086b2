/*
 * Stop check that needs a full set of samples, at least RunTime elapsed since scan 0, and every
 * enabled channel rule passing. scanTime steps back OriginNo intervals from OriginTime to get the
 * time of scan 0.
 */
using System;
using MelviRix.Log;
using MelviRix.Data.Core;

namespace MelviRix.Test.Condition
{
    public class ConditionCheckTempUpWithTime : ConditionCheckBase
    {
        protected override bool CheckSampleData(long no, DateTime time)
        {
            bool meet = base.CheckSampleData(no, time);

            DateTime scanTime = this.memDataProvider.OriginTime.AddSeconds(- this.memDataProvider.OriginNo * this.memDataProvider.Interval);

            int num = GetSampleDataNum();

            if (meet) {
                meet = ((num >= spCondition.SampleDataNum) &&
                        ((time-scanTime)>= reqTs));
            }

            if (meet) {
                meet = IsConditionMatched();
            }
            return meet;
        }
    }
}

/*
 * Stop check based only on elapsed time: it replaces the sampling loop and reads no channel data.
 * It reports the time of the first new scan that is at least RunTime after scan 0.
 */
using System;
using MelviRix.Log;
using MelviRix.Data.Core;

namespace MelviRix.Test.Condition
{
    public class ConditionCheckTimeSpecified : ConditionCheckBase
    {
        /// <summary>
        /// Setup must still have run, since spCondition supplies RunTime.
        /// </summary>
        public override bool MeetCondition(IDataProvider provider, out DateTime meetTime)
        {
            bool meet = false;
            meetTime = DateTime.MinValue;

            DateTime scanTime = provider.OriginTime.AddSeconds(- provider.OriginNo * provider.Interval);
            DateTime dataTime;
            for(long no = this.lastDataNo + 1; (no < provider.NextNo) && (!meet); ++no) {
                provider.GetTime(no, out dataTime);

                if ((dataTime-scanTime) >= spCondition.RunTime) {
                    meetTime = dataTime;
                    meet = true;
                }
            }
            this.lastDataNo = provider.NextNo - 1;
            return meet;
        }
    }
}

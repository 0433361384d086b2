/*
 * Moves a DataMark onto a new data-number origin. It subtracts offsetNo from dataNo and replaces
 * the group mask. When the label parses as mark-cursor parameters, it shifts the trigger index in
 * the label by the same offset, so a trigger at 1500 with offset 1000 becomes 500.
 */
using MelviRix.Data.Core;

namespace MelviRix.Test.Panel.Utility
{
    public static class MarkAdjuster
    {
        public static DataMark ConvertDataMark(DataMark mark, long offsetNo, long groupMask)
        {
            mark.dataNo -= offsetNo;
            mark.groupMask = groupMask;

            double triggerValue;
            long triggerIndex;
            string refTagNo;
            bool up;
            bool down;
            if (DataMarkHelper.TryParseMarkCursorParam(mark.label, out triggerIndex, out refTagNo, out triggerValue, out up, out down))
            {
                mark.label = DataMarkHelper.MakeMarkCursorParam(triggerIndex - offsetNo, refTagNo, triggerValue, up, down);
            }

            return mark;
        }


    }
}

namespace MelviRix.Data.Core
{
    /// <summary>
    /// Envelope of an LVRT mark: the allowed band (percent of the rated value) and the duration of
    /// each phase (before the drop, dropping, dropped, rising, after recovery), and how the region
    /// is filled. A class, so a panel edits the instance it was given.
    /// </summary>
    public class MarkLVRTParam
    {
        public double ceilingPercentageBeforeDrop;
        public double floorPercentageBeforeDrop;
        public double ceilingPercentageWhenDropped;
        public double floorPercentageWhenDropped;
        public double ceilingPercentageAfterRecover;
        public double floorPercentageAfterRecover;
        public double beforeDropDurationMS;
        public double droppingDurationMS;
        public double droppedDurationMS;
        public double risingDurationMS;
        public double afterRecoverDurationMS;
        public bool fillRegion;
        public ColorValue regionColor;
    }
}

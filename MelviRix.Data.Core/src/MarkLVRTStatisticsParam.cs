namespace MelviRix.Data.Core
{
    public struct MarkLVRTStatisticsParam
    {
        /// <summary>
        /// statistics type (LRVT WARN)
        /// </summary>
        public int type;
        /// <summary>
        /// statistics reference type (from(T1) or end(T2))
        /// </summary>
        public int refType;
        /// <summary>
        /// statistics compare time span
        /// </summary>
        public double timespan;
        /// <summary>
        /// mark basical voltage for compare
        /// </summary>
        public double offsetY;
        /// <summary>
        /// Fields from here on carry no description.
        /// </summary>
        public bool displayNoteLeft;
        public double deltaT1;
        public double deltaT2;
        public double upperLimit;
        public double lowerLimit;

        public ColorValue color;
        public string extraInfo;
        /// <summary>
        /// A data number, used as the T2 position.
        /// </summary>
        public long T2DataNo;
    }
}

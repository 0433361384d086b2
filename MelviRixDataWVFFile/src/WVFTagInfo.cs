namespace MelviRix.Data.WVFFile
{
    /// <summary>
    /// One trace of a wave file.
    /// </summary>
    public class WVFTagInfo
    {
        public string name;
        public int blockSize;
        public double vResolution;
        public double vOffset;
        public short vDecimalPoint;
        public string vUnit;
    }
}

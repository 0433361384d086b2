namespace MelviRix.Test.Script
{
    /// <summary>
    /// One voltage or frequency transient found by MathFunctions: sample indexes of the steady
    /// points (T*) around each edge and of the edges' midpoints (Mid*), the duration in ms and
    /// the mean value of the changed level.
    /// </summary>
    public class TransientChange
    {
        public int T1;
        public int T2;
        public int T3;
        public int T4;
        public int Mid1;
        public int Mid2;
        public double Time;
        public double Value;
    }

    /// <summary>
    /// A transient through two set levels (four edges).
    /// </summary>
    public class MultiTransientChange
    {
        public int T1;
        public int T2;
        public int T3;
        public int T4;
        public int Mid1;
        public int Mid2;
        public int Mid3;
        public int Mid4;
        public double Time1;
        public double Time2;
        public double Value1;
        public double Value2;
    }

    /// <summary>
    /// A transient through two set levels and back to a post level (six steady points).
    /// </summary>
    public class MixTransientChange
    {
        public int T1;
        public int T2;
        public int T3;
        public int T4;
        public int T5;
        public int T6;
        public int Mid1;
        public int Mid2;
        public int Mid3;
        public int Mid4;
        public double Time1;
        public double Time2;
        public double Value1;
        public double Value2;
    }
}

namespace MelviRix.Driver
{
    /// <summary>
    /// Wave forms of DemoDevice. Sine is the Simulator's name for Sin and Nonimal its name for
    /// Manual (the channel holds the value written to it). DemoDevice.CalcData has no branch
    /// for Cosine and CounterSine, so such channels read 0.
    /// </summary>
    public enum WaveType
    {
        Manual,
        Sin,
        Square,
        Slope,
        Triangle,
        Ln,
        Cosine,
        CounterSine,

        Sine = Sin,
        Nonimal = Manual,
    }
}

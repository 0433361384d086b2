namespace MelviRix.Osci
{
    /// <summary>
    /// Acquisition (measure) mode; the recorders read it back by name from their ":acquire:mmode?" reply.
    /// </summary>
    public enum AcquisitionModeType
    {
        TRIGGER,
        NORMAL,
        Roll,
        FAST,
        RECS,
        RECD,
        Repeat,
    }
}

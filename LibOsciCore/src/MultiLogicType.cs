namespace MelviRix.Osci
{
    /// <summary>
    /// How channel triggers combine: OR of the channel conditions, otherwise AND
    /// (New, Null and eSingle are the single-source kinds of PicoScope, PA5000 and iPQ).
    /// </summary>
    public enum MultiLogicType
    {
        OR,
        AND,
        New,
        Null,
        eSingle,
    }
}

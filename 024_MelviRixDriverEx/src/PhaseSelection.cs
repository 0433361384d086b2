namespace MelviRix.DriverEx
{
    /// <summary>
    /// A, B and C are 0 to 2 and All is 3, so the values can serve as phase indexes.
    /// </summary>
    public enum PhaseSelection
    {
        A = 0,
        B = 1,
        C = 2,
        All = 3,
    }
}

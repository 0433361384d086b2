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
        ABC = All, ThreePhase = All,
        // 006/007 names. 007 numbers the phases from the reference L1: Phase1L1, Phase1 (L2), Phase2 (L3).
        ALL = All, PhaseABC = All, PHASE_SELECTION_ALL = All, Phase1L1 = A, Phase1 = B, Phase2 = C,
        // 045 names: phase 1, and all three phases.
        PH1 = A, PH123 = All,
    }
}

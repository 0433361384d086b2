namespace MelviRix.Test.Panel
{
    /// <summary>
    /// The group shown in a temperature-rise test's group view (its four groups, A to D).
    /// </summary>
    public enum ActiveGroup
    {
        GroupA,
        GroupB,
        GroupC,
        GroupD,
    }
}

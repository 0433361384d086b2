namespace MelviRix.Test.Panel
{
    /// <summary>
    /// One test picked for a project statistic (IStatisticProject).
    /// </summary>
    public class TestItem
    {
    }
}

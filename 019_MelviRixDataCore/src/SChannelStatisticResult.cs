namespace MelviRix.Data.Core
{
    /// <summary>Statistics of one channel between the two cursors of a <see cref="StatisticResult"/>.</summary>
    public class SChannelStatisticResult
    {
    }
}

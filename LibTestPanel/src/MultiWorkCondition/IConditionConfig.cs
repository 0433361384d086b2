namespace MelviRix.Test.Panel.MultiWorkCondition
{
    /// <summary>
    /// Marks a multi-condition test's per-condition configuration type.
    /// </summary>
    public interface IConditionConfig
    {
    }
}

namespace MelviRix.Test.Panel.MultiWorkCondition
{
    /// <summary>
    /// Marks a multi-condition test's per-condition result type.
    /// </summary>
    public interface IConditionResult
    {
    }
}

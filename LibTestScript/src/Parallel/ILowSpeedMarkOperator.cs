namespace MelviRix.Test.Script.Parallel
{
    /// <summary>
    /// 低速标记操作接口，仅用于和CS2原有功能兼容。
    /// IAutoTestScript.Run only passes it on; no caller uses a member of it.
    /// </summary>
    public interface ILowSpeedMarkOperator
    {
    }
}

namespace MelviRix.Test.Base
{
    public enum DeviceCommStatus
    {
        None,
        /// <summary>正常通信</summary>
        Normal,
        // 出错
        Error,
        // 重试
        Retrying
    }
}

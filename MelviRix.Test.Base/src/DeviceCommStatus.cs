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
        Retrying,
        // Names the engine (020) uses.
        Idle = None,
        Connected = Normal,
        CommErr = Error,
        // Names the server's tests (036) use.
        DM_STATUS_INIT = None,
        DM_STATUS_OK = Normal,
        DM_STATUS_ERROR = Error,
        DM_STATUS_DATAERRFIXED = Retrying
    }
}

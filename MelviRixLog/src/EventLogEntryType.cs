namespace MelviRix.Log
{
    /// <summary>Kind of a log entry; the other names are the spellings the parts use.</summary>
    public enum EventLogEntryType
    {
        Error = 1,
        ERROR = Error,
        Failure = Error,
        Warning = 2,
        WARN = Warning,
        WARNING = Warning,
        Information = 4,
        Info = Information,
        INFO = Information,
        Infomation = Information,
        INFORMATION = Information,
        SuccessAudit = 8,
        Success = SuccessAudit,
        FailureAudit = 16,
        Debug = 32,
        Trace = 64,
        Configure = 128,
        Mark = 256,
    }
}

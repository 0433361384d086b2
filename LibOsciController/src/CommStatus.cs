namespace MelviRix.Osci
{
    /// <summary>
    /// Link state of an oscilloscope controller (IOsciController.GetCommStatus). Each controller
    /// names the states its own way; names that mean the same state share one value.
    /// </summary>
    public enum CommStatus
    {
        // state unknown
        Unknown = 0,
        eUnknown = Unknown,

        // link closed
        CLOSED = 1,
        eStatusClosed = CLOSED,
        CloseComm = CLOSED,
        DATA_TRANSFERING_INIT = CLOSED,

        // link open and usable
        Online = 2,
        IDLE = Online,
        eStatusOpened = Online,
        OpenComm = Online,
        DATA_TRANSFERING_READY = Online,

        // acquisition stopped, collected data kept or discarded (OsciController)
        IDLE_WITH_END = 3,
        IDLE_WITH_DISCARD = 4,

        // link failed
        OFFLINE = 5,
        COMM_ERROR = OFFLINE,
        eStatusError = OFFLINE,
        ExceptionErrorComm = OFFLINE,
        CommErr = OFFLINE,
    }
}

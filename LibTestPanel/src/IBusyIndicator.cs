namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Busy and progress indicators are shown and hidden by separate pairs of calls.
    /// One interface with the monitor panels' (050): the main window implements it once for both.
    /// </summary>
    public interface IBusyIndicator : MelviRix.Monitor.IBusyIndicator
    {
    }
}

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Busy and progress indicators are shown and hidden by separate pairs of calls.
    /// </summary>
    public interface IBusyIndicator
    {
        void ShowBusyIndicator();
        void HideBusyIndicator();
        void ShowProgressIndicator(string tip);
        void HideProgressIndicator();
        void UpdateProgressIndicator(int progress, string tip = "");
    }
}

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// The cursor table's model under the name WMultiIntervalMonitorPanel's printing uses: the channels of one
    /// display group read at two cursor times.
    /// </summary>
    public class ChannelCursorDataModel : TBChannelCursorDataModel
    {
    }
}

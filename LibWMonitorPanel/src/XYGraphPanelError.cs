/*
 * Error codes for WXYGraphPanel; OpenBitmap raises only OpenBimapFileError.
 */
namespace MelviRix.Monitor
{
    public enum XYGraphPanelError
    {
        None,
        OpenBimapFileError
    }
}

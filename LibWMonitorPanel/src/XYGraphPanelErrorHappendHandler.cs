/*
 * Signature of PanelErrorEvent, passing the panel and its error code.
 */
namespace MelviRix.Monitor
{
    public delegate void XYGraphPanelErrorErrorHappendHandler(object sender, XYGraphPanelError error);
}

using System.Windows.Controls;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Tab of one monitor group in WMultiGroupMonitorPanel; the panel uses it as a plain TabItem.
    /// </summary>
    public class ColorAnimationTabItem : TabItem
    {
    }
}

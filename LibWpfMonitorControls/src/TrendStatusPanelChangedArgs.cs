using System;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Raised when a trend's status view selection changes; SelectIndex is the selected view.
    /// </summary>
    public class TrendStatusPanelChangedArgs : EventArgs
    {
        public int SelectIndex { get; set; }

        public TrendStatusPanelChangedArgs(int selectIndex)
        {
            SelectIndex = selectIndex;
        }
    }
}

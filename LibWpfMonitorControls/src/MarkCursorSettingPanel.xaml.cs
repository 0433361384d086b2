/*
 * Holds a cursor mark's text and two display flags, which the constructor copies in and the
 * panel's XAML binds to.
 */
using MelviRix.Data.Core;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// MarkCursorSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class MarkCursorSettingPanel : UserControl
    {
        public MarkCursorSettingPanel(string text, bool showDiffInfo, bool showDiffTime)
        {
            InitializeComponent();
            this.text          = text;
            this.showDiffInfo  = showDiffInfo;
            this.showDiffTime  = showDiffTime;
            // The panel binds to itself, and these properties raise no change events, so values
            // changed later in code do not reach the view.
            this.DataContext   = this;
        }

        public string text         { get; set; }
        public bool   showDiffInfo { get; set; }
        public bool   showDiffTime { get; set; }
    }
}

/*
 * Holds a mark's text and its show-time and lock flags, with lock off unless passed, and binds the
 * panel's XAML to itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// MarkSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class MarkSettingPanel : UserControl
    {
        public MarkSettingPanel(string text, bool showTime, bool lockMark = false)
        {
            InitializeComponent();
            this.text     = text;
            this.showTime = showTime;
            this.lockMark = lockMark;
            this.DataContext = this;
        }

        public string text { get; set; }
        public bool   showTime { get; set; }
        public bool   lockMark { get; set; }
    }
}

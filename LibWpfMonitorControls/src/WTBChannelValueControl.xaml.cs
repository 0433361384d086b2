/*
 * Code-behind for a user control that only loads its XAML and adds no behaviour of its own.
 */
using System.Windows.Controls;
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Interaction logic for WTBChannelValueControl.xaml
    /// </summary>
    public partial class WTBChannelValueControl : System.Windows.Controls.UserControl
    {
        public WTBChannelValueControl()
        {
            InitializeComponent();
        }
    }
}

/*
 * Shows three check boxes in a horizontal row for the channel number, channel name and value of a
 * channel mark. Each box writes its state back into the matching instance field through a
 * callback, so those fields hold the user's current choice while the panel is open.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Edits which items a channel mark shows: channel number, channel name and value. The static
    /// fields keep the last choice for the next new channel mark.
    /// </summary>
    public class MarkChannelSettingPanel : UserControl
    {
        public static bool stcShowChNo = true;
        public static bool stcShowChName = true;
        public static bool stcShowValue = true;

        public bool showChNo;
        public bool showChName;
        public bool showValue;

        public MarkChannelSettingPanel(bool showChNo, bool showChName, bool showValue)
        {
            this.showChNo = showChNo;
            this.showChName = showChName;
            this.showValue = showValue;

            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
            panel.Children.Add(MakeCheckBox("Channel No.", showChNo, v => this.showChNo = v));
            panel.Children.Add(MakeCheckBox("Channel name", showChName, v => this.showChName = v));
            panel.Children.Add(MakeCheckBox("Value", showValue, v => this.showValue = v));
            Content = panel;
        }

        private static CheckBox MakeCheckBox(string text, bool value, System.Action<bool> set)
        {
            // IsChecked is set before the handlers are attached, so setting the initial value does
            // not call the setter.
            var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(8, 4, 8, 4) };
            box.Checked += (s, e) => set(true);
            box.Unchecked += (s, e) => set(false);
            return box;
        }
    }
}

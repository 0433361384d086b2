using System.Windows.Controls;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// An editable ComboBox: the text may be typed or picked from the items.
    /// </summary>
    public class WCustomCombobox : ComboBox
    {
        public WCustomCombobox()
        {
            IsEditable = true;
        }
    }
}

/*
 * Hosts a combo box filled with the values of an enum type, shows a tip label and returns the
 * chosen value. Setup must come first, and GetSelection casts SelectedValue back to the same enum
 * type, which throws if nothing is selected or the type differs.
 */
using MelviRix.Test.Panel.Utility;
using System.Windows.Controls;

namespace MelviRix.Test.Panel.ParallelScript.Dialogs
{
    /// <summary>
    /// ComboBoxSelectDlg.xaml 的交互逻辑
    /// </summary>
    public partial class ComboBoxSelectDlg : UserControl
    {
        public ComboBoxSelectDlg()
        {
            InitializeComponent();
        }

        public void Setup<EnumType>(string tip, EnumType initSelection)
            where EnumType: struct
        {
            this.labelTip.Content = tip;
            ComboBoxUtility.LoadComboEnum<EnumType>(this.cbSelection);
            this.cbSelection.SelectedValue = initSelection;
        }

        public EnumType GetSelection<EnumType>()
            where EnumType : struct
        {
            return (EnumType)this.cbSelection.SelectedValue;
        }

    }
}

/*
 * Extends the basic test setting panel with one more row holding a dual-interval combo, whose
 * items are copied from the base interval combo. Setup selects the listed interval nearest the
 * stored dual interval. Finish writes the selected list entry back after the base settings are
 * written.
 */
using System.Windows;
using System.Windows.Controls;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Basic information of a dual-interval test: the common basic settings plus the second
    /// (dual) interval, chosen from the same interval list.
    /// </summary>
    public class DualIntervalTestSettingPanel : TestBasicSettingPanel
    {
        private readonly ComboBox comboDualInterval = new ComboBox();
        private DualIntervalTestSetting tsSetting;

        public DualIntervalTestSettingPanel()
        {
            // The base panel's Content is taken as its Grid. The new row goes below its existing
            // rows, with the label in column 0 and the combo in column 1.
            Grid grid = (Grid)Content;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int row = grid.RowDefinitions.Count - 1;
            var label = new Label { Content = "双区间间隔" };
            Grid.SetRow(label, row);
            Grid.SetRow(comboDualInterval, row);
            Grid.SetColumn(comboDualInterval, 1);
            grid.Children.Add(label);
            grid.Children.Add(comboDualInterval);
            foreach (object item in comoboxInterval.Items)
            {
                comboDualInterval.Items.Add(item);
            }
        }

        public void Setup(IServerDataModel serverDataModel, DualIntervalTestSetting tsSetting, WorkPanelMode panelMode, long orderNo)
        {
            this.tsSetting = tsSetting;
            Setup(serverDataModel, tsSetting.Setting, panelMode, false, null);
            // The nearest listed interval is selected.
            int index = 0;
            for (int i = 1; i < intervalList.Count; i++)
            {
                // Strict less-than keeps the earlier entry on a tie. For example, list 1, 2, 5, 10
                // with DualInterval 4 gives distances 3, 2, 1, 6 and selects index 2.
                if (System.Math.Abs(intervalList[i] - tsSetting.DualInterval) < System.Math.Abs(intervalList[index] - tsSetting.DualInterval))
                {
                    index = i;
                }
            }
            comboDualInterval.SelectedIndex = index;
            // The combo is editable only in Create and Edit modes.
            comboDualInterval.IsEnabled = panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit;
        }

        /// <summary>
        /// This hides rather than overrides the base Finish, so the dual interval is written only
        /// when Finish is called through this type. It is also skipped when Setup never ran or
        /// nothing is selected.
        /// </summary>
        public new void Finish()
        {
            base.Finish();
            if (tsSetting != null && comboDualInterval.SelectedIndex >= 0)
            {
                tsSetting.DualInterval = intervalList[comboDualInterval.SelectedIndex];
            }
        }
    }
}

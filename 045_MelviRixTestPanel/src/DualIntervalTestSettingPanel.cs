using System.Collections.Generic;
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
        private readonly List<double> dualIntervalList = new List<double> { 0.001, 0.005, 0.01, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 30, 60, 120, 300, 600 };
        private readonly ComboBox comboDualInterval = new ComboBox();
        private DualIntervalTestSetting tsSetting;

        public DualIntervalTestSettingPanel()
        {
            Grid grid = (Grid)Content;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int row = grid.RowDefinitions.Count - 1;
            var label = new Label { Content = "双区间间隔" };
            Grid.SetRow(label, row);
            Grid.SetRow(comboDualInterval, row);
            Grid.SetColumn(comboDualInterval, 1);
            grid.Children.Add(label);
            grid.Children.Add(comboDualInterval);
            foreach (double interval in dualIntervalList)
            {
                comboDualInterval.Items.Add(interval < 1 ? (interval * 1000).ToString("0.###") + " " + Resource.IDS_MSecond
                    : interval < 60 ? interval.ToString("0.###") + " " + Resource.IDS_Second : (interval / 60).ToString("0.###") + " " + Resource.IDS_Minute);
            }
        }

        public void Setup(IServerDataModel serverDataModel, DualIntervalTestSetting tsSetting, WorkPanelMode panelMode, long orderNo)
        {
            this.tsSetting = tsSetting;
            Setup(serverDataModel, tsSetting.Setting, panelMode, false, null);
            // The nearest listed interval is selected.
            int index = 0;
            for (int i = 1; i < dualIntervalList.Count; i++)
            {
                if (System.Math.Abs(dualIntervalList[i] - tsSetting.DualInterval) < System.Math.Abs(dualIntervalList[index] - tsSetting.DualInterval))
                {
                    index = i;
                }
            }
            comboDualInterval.SelectedIndex = index;
            comboDualInterval.IsEnabled = panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit;
        }

        public new void Finish()
        {
            base.Finish();
            if (tsSetting != null && comboDualInterval.SelectedIndex >= 0)
            {
                tsSetting.DualInterval = dualIntervalList[comboDualInterval.SelectedIndex];
            }
        }
    }
}

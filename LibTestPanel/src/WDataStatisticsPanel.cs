using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.WPF.Controls.Monitor;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Range statistics of a runner: one statistic table per valid result side by side, a
    /// recalculate button and, where the runner allows it, an auto-calculate check box.
    /// </summary>
    public class WDataStatisticsPanel : UserControl
    {
        private readonly StackPanel resultsArea = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly bool isToiletCoverMode;

        public event EventHandler ReCalculateEvent;
        public Action<bool> AutoCalcEvent;

        /// <summary>The dialog the panel is shown in; set by the runner once it is made.</summary>
        public Window Dialog { get; set; }

        public WDataStatisticsPanel(bool isToiletCoverMode, bool enableAutoCalc, bool autoCalc)
        {
            this.isToiletCoverMode = isToiletCoverMode;

            var recalc = new Button { Content = "重新统计", Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
            recalc.Click += (s, e) => Calculate();
            var autoCalcBox = new CheckBox { Content = "自动统计", IsChecked = autoCalc, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center,
                Visibility = enableAutoCalc ? Visibility.Visible : Visibility.Collapsed };
            autoCalcBox.Click += (s, e) => AutoCalcEvent?.Invoke(autoCalcBox.IsChecked == true);

            var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
            toolbar.Children.Add(recalc);
            toolbar.Children.Add(autoCalcBox);
            var root = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            root.Children.Add(new ScrollViewer { Content = resultsArea, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
        }

        /// <summary>
        /// Shows each valid result (both cursors set) in its own statistic table.
        /// </summary>
        public void Setup(List<StatisticResult> results, LabelMode labelMode, int timeMode)
        {
            resultsArea.Children.Clear();
            foreach (StatisticResult result in results)
            {
                if (result == null || !result.Valid)
                {
                    continue;
                }
                var panel = new StatisticPanel { Width = 570, Margin = new Thickness(5, 0, 5, 0) };
                panel.isShowPercent95 = isToiletCoverMode;
                panel.Setup(result, labelMode, timeMode, true);
                resultsArea.Children.Add(panel);
            }
        }

        /// <summary>
        /// Asks the runner to calculate again; the runner calls Setup with the new results.
        /// </summary>
        public void Calculate()
        {
            ReCalculateEvent?.Invoke(this, EventArgs.Empty);
        }

        public void BringToFront()
        {
            Dialog?.Activate();
        }

        public void CloseDialog()
        {
            if (Dialog != null)
            {
                Dialog.Close();
                Dialog = null;
                // Taken out of the closed dialog, so the runner can show it in a new one.
                (Parent as System.Windows.Controls.Panel)?.Children.Remove(this);
            }
        }
    }
}

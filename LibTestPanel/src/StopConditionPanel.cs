using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Message;
using Newtonsoft.Json;
using MelviRix.Test.Condition;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Edits a temperature-rise stop condition: its name, criterion and description, the kind
    /// (with a run time, or within a share of the test time) and the judgement figures.
    /// Opened for a test, it also offers the server's stored conditions: entry 0 of the list is
    /// the test's own (user-defined) condition, put there by this panel; the caller removes it
    /// when the dialog closes.
    /// </summary>
    public class StopConditionPanel : UserControl
    {
        private readonly ConditionSetting source;
        private readonly ComboBox cbCondition = new ComboBox { DisplayMemberPath = "Name" };
        private readonly TextBox tbName = new TextBox(), tbCriterion = new TextBox(), tbDescription = new TextBox();
        private readonly RadioButton rbWithTime = new RadioButton { Content = "运行时间 + 数据判定" };
        private readonly RadioButton rbWithoutTime = new RadioButton { Content = "数据判定或时间比例" };
        private readonly TextBox tbDays = new TextBox(), tbHours = new TextBox(), tbMinutes = new TextBox();
        private readonly TextBox tbSampleNum = new TextBox(), tbSampleInterval = new TextBox(), tbTimePercent = new TextBox(), tbValueLimit = new TextBox();
        private readonly CheckBox cbWithoutTempUp = new CheckBox { Content = "无上升" };
        private readonly CheckBox cbWithoutObviousChange = new CheckBox { Content = "无明显变化" };
        private readonly CheckBox cbHasValueDiff = new CheckBox { Content = "差值小于" };
        private readonly CheckBox cbOnlyNotified = new CheckBox { Content = "仅提醒" };
        private readonly Grid grid = new Grid { Margin = new Thickness(5) };

        public ObservableCollection<ConditionSetting> conditionList;

        /// <summary>The condition as edited; set by OnOk.</summary>
        public ConditionSetting StopCondition { get; private set; }

        public StopConditionPanel(ConditionSetting setting)
        {
            source = setting;
            StopCondition = setting;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            AddRow("名称", tbName);
            AddRow("参考标准", tbCriterion);
            AddRow("说明", tbDescription);
            AddRow("判定方式", Row(rbWithTime, rbWithoutTime));
            AddRow("运行时间(天/小时/分钟)", Row(tbDays, tbHours, tbMinutes));
            AddRow("数据个数", tbSampleNum);
            AddRow("数据间隔(分钟)", tbSampleInterval);
            AddRow("时间比例(%)", tbTimePercent);
            AddRow("判定条件", Row(cbWithoutTempUp, cbWithoutObviousChange, cbHasValueDiff, tbValueLimit, cbOnlyNotified));
            Content = grid;
            Show(setting);
        }

        /// <summary>
        /// For a test's stop condition: the condition may also be picked from conditionList, whose
        /// first entry becomes the test's own condition (a copy of stopCondition).
        /// </summary>
        public StopConditionPanel(IServerDataModel serverDataModel, ConditionSetting stopCondition, bool selectable, ObservableCollection<ConditionSetting> conditionList)
            : this(stopCondition)
        {
            this.conditionList = conditionList;
            var own = Copy(stopCondition);
            if (stopCondition.ID != -1)
            {
                own.ID = -1;
                own.Name = Resource.ResourceManager.GetString("IDS_UserDefined");
            }
            conditionList.Insert(0, own);
            if (selectable)
            {
                grid.RowDefinitions.Insert(0, new RowDefinition { Height = GridLength.Auto });
                foreach (UIElement child in grid.Children)
                {
                    Grid.SetRow(child, Grid.GetRow(child) + 1);
                }
                AddRow("停止条件", cbCondition, 0);
                cbCondition.ItemsSource = conditionList;
                cbCondition.SelectionChanged += (s, e) =>
                {
                    var picked = cbCondition.SelectedItem as ConditionSetting;
                    if (picked != null)
                    {
                        Show(picked);
                        grid.Children.OfType<FrameworkElement>().Where(c => c != cbCondition).ToList().ForEach(c => c.IsEnabled = picked.ID == -1);
                    }
                };
                var current = conditionList.FirstOrDefault(c => c.ID == stopCondition.ID && c.ID != -1);
                cbCondition.SelectedItem = current ?? own;
            }
        }

        private static StackPanel Row(params UIElement[] items)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (UIElement item in items)
            {
                if (item is TextBox) ((TextBox)item).Width = 60;
                ((FrameworkElement)item).Margin = new Thickness(0, 0, 8, 0);
                panel.Children.Add(item);
            }
            return panel;
        }

        private void AddRow(string label, UIElement input, int row = -1)
        {
            if (row < 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                row = grid.RowDefinitions.Count - 1;
            }
            var lb = new Label { Content = label };
            Grid.SetRow(lb, row);
            Grid.SetRow(input, row);
            Grid.SetColumn(input, 1);
            ((FrameworkElement)input).Margin = new Thickness(2);
            grid.Children.Add(lb);
            grid.Children.Add(input);
        }

        private void Show(ConditionSetting c)
        {
            tbName.Text = c.Name;
            tbCriterion.Text = c.ReferCriterion;
            tbDescription.Text = c.Description;
            rbWithTime.IsChecked = c.Type != ConditionType.TempUpWithoutTime;
            rbWithoutTime.IsChecked = c.Type == ConditionType.TempUpWithoutTime;
            tbDays.Text = c.RunTime.Days.ToString();
            tbHours.Text = c.RunTime.Hours.ToString();
            tbMinutes.Text = c.RunTime.Minutes.ToString();
            tbSampleNum.Text = c.SampleDataNum.ToString();
            tbSampleInterval.Text = (c.SampleDataInterval / 60).ToString();
            tbTimePercent.Text = c.SampleTimePercent.ToString();
            cbWithoutTempUp.IsChecked = c.WithoutTempUp;
            cbWithoutObviousChange.IsChecked = c.WithoutObviousChange;
            cbHasValueDiff.IsChecked = c.HasValueDiff;
            tbValueLimit.Text = c.ValueLimit.ToString();
            cbOnlyNotified.IsChecked = c.OnlyNotified;
        }

        private static ConditionSetting Copy(ConditionSetting c)
        {
            return JsonConvert.DeserializeObject<ConditionSetting>(JsonConvert.SerializeObject(c));
        }

        /// <summary>
        /// Takes the entries into StopCondition (a stored condition as it is); false, with an error
        /// shown, when a figure does not parse.
        /// </summary>
        public bool OnOk()
        {
            var picked = cbCondition.SelectedItem as ConditionSetting;
            if (picked != null && picked.ID != -1)
            {
                StopCondition = Copy(picked);
                return true;
            }
            int days, hours, minutes, sampleNum, interval, percent;
            double limit;
            if (!int.TryParse(tbDays.Text, out days) || !int.TryParse(tbHours.Text, out hours) || !int.TryParse(tbMinutes.Text, out minutes)
                || !int.TryParse(tbSampleNum.Text, out sampleNum) || !int.TryParse(tbSampleInterval.Text, out interval)
                || !int.TryParse(tbTimePercent.Text, out percent) || !double.TryParse(tbValueLimit.Text, out limit))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "请输入数值。");
                return false;
            }
            var result = Copy(picked ?? source);
            result.Name = tbName.Text;
            result.ReferCriterion = tbCriterion.Text;
            result.Description = tbDescription.Text;
            result.Type = rbWithoutTime.IsChecked == true ? ConditionType.TempUpWithoutTime : ConditionType.TempUpWithTime;
            result.RunTime = new TimeSpan(days, hours, minutes, 0);
            result.SampleDataNum = sampleNum;
            result.SampleDataInterval = interval * 60;
            result.SampleTimePercent = percent;
            result.WithoutTempUp = cbWithoutTempUp.IsChecked == true;
            result.WithoutObviousChange = cbWithoutObviousChange.IsChecked == true;
            result.HasValueDiff = cbHasValueDiff.IsChecked == true;
            result.ValueLimit = limit;
            result.OnlyNotified = cbOnlyNotified.IsChecked == true;
            result.Parameter = ConditionParameterMaker.MakeConditionParameter(result);
            StopCondition = result;
            return true;
        }
    }
}

/*
 * Shows the stop conditions stored on the test server in a grid and lets the user add, edit or
 * delete them through a StopConditionPanel in a modal dialog. Each change goes to the server
 * through TestServiceExecutor. On success, LoadSetting fetches the whole list again, rebuilds each
 * entry's parameter text and replaces ConditionView, and IsModified becomes true. The control is
 * its own DataContext, so the grid binds to ConditionView and picks up replacements through
 * PropertyChanged.
 */
using CustomWindow;
using MelviRix.Message;
using MelviRix.Test.Condition;
using MelviRix.TestServer;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Resources;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// ConditionSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ConditionSettingPanel : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Set once an add, edit or delete succeeds on the server; nothing here resets it after
        /// construction.
        /// </summary>
        public bool IsModified { get; private set; }
        public ObservableCollection<ConditionSetting> ConditionView { get; set; }

        public ConditionSettingPanel()
        {
            InitializeComponent();
            IsModified = false;
            LoadSetting();
            // Assigned after the first load, so bindings read the already filled ConditionView
            // when they attach.
            this.DataContext = this;
        }
        private void OnSelectItemChanged(object sender, SelectionChangedEventArgs e)
        {
            // Edit and delete act on the selected row, so both buttons are enabled only while a
            // row is selected.
            if (dgStopCondition.SelectedItem != null)
            {
                btnEdit.IsEnabled = true;
                btnDelete.IsEnabled = true;
            }
            else
            {
                btnEdit.IsEnabled = false;
                btnDelete.IsEnabled = false;
            }
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // The new setting starts with ID -1 and the defaults from CreateSetting.
            ConditionSetting setting = CreateSetting();
            StopConditionPanel panel = new StopConditionPanel(setting);
            CustomDialog dlg = new CustomDialog(Application.Current.MainWindow, Resource.IDS_StopConditionDialog, true, panel, o => panel.OnOk())
            {
                Width = 950,
                Height = 360,
            };
            bool? ret = dlg.ShowDialog();
            // Only an explicit true result counts as confirmation; a false or null dialog result
            // leaves the server untouched.
            if ((ret.HasValue) && (ret.Value))
            {
                // The result is read back from the panel rather than taken from the object passed
                // in.
                setting = panel.StopCondition;
                long addedID = 0;
                ErrorCode err = TestServiceExecutor.Execute((TestServer.TestServiceClient client) =>
                {
                    client.AddCondition(setting, out addedID);
                });
                if (err == ErrorCode.Success)
                {
                    // Reloading, rather than inserting locally, keeps the grid matched to the
                    // server's list and rebuilds the parameter text.
                    LoadSetting();
                    IsModified = true;
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, (int)err);
                }
            }
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            ConditionSetting setting = this.dgStopCondition.SelectedItem as ConditionSetting;
            if (setting != null)
            {
                StopConditionPanel panel = new StopConditionPanel(setting);
                CustomDialog dlg = new CustomDialog(Application.Current.MainWindow, "停止条件", true, panel, o => panel.OnOk())
                {
                    Width = 950,
                    Height = 360,
                };
                bool? ret = dlg.ShowDialog();
                if ((ret.HasValue) && (ret.Value))
                {
                    setting = panel.StopCondition;
                    ErrorCode err = TestServiceExecutor.Execute((TestServer.TestServiceClient client) =>
                    {
                        client.UpdateCondition(setting);
                    });
                    if (err == ErrorCode.Success)
                    {
                        LoadSetting();
                        IsModified = true;
                    }
                    else
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, (int)err);
                    }
                }
            }
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            ConditionSetting setting = this.dgStopCondition.SelectedItem as ConditionSetting;
            if (setting != null)
            {
                // Deletion goes ahead only if the warning dialog, which shows the condition's
                // name, returns true; any other result cancels.
                if (MessageDialog.ShowWarning(Application.Current.MainWindow, 2009, 
                    setting.Name) == true)
                {
                    ErrorCode err = TestServiceExecutor.Execute((TestServer.TestServiceClient client) =>
                    {
                        client.DeleteCondition(setting.ID);
                    });
                    if (err == ErrorCode.Success)
                    {
                        LoadSetting();
                        IsModified = true;

                    }
                    else
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, (int)err);
                    }
                }
            }
        }

        private ConditionSetting CreateSetting()
        {
            // Defaults for a new condition: with RunTime of 4 hours and SampleDataInterval of 900,
            // the parameter text shows 0 days, 4 hours, 0 minutes and a 15-minute interval.
            return new ConditionSetting()
            {
                ID = -1,
                Name = "Condition",
                Description = "",
                ReferCriterion = "",
                Type = ConditionType.TemperatureIndexData,
                WithoutTempUp = true,
                WithoutObviousChange = false,
                HasValueDiff = false,
                OnlyNotified = false,
                ValueLimit = 1,
                Parameter = "",
                RunTime = new TimeSpan(4, 0, 0),
                SampleDataNum = 3,
                SampleDataInterval = 15 * 60,
                SampleTimePercent = 20,
            };
        }

        private void LoadSetting()
        {
            ObservableCollection<ConditionSetting> conditionList = null;
            // The error code is not checked; a failed call leaves conditionList null and the
            // current ConditionView is kept.
            MelviRix.TestServer.TestServiceExecutor.Execute(
                    (MelviRix.TestServer.TestServiceClient client) =>
                    {
                        client.GetConditionList(out conditionList);
                    });
            if (conditionList != null)
            {
                for (int i = 0; i < conditionList.Count; ++i)
                {
                    // Parameter is overwritten on every load with the localized text, replacing
                    // whatever came back from the server.
                    conditionList[i].Parameter = ConditionParameterMaker.MakeConditionParameter(conditionList[i]);
                }
            }
            if (conditionList != null)
            {
                this.ConditionView = conditionList;
            }
            // Raised even when nothing was loaded, so bindings re-read the unchanged collection.
            NotifyPropertyChanged("ConditionView");
        }
        
        private void NotifyPropertyChanged(string info)
        {
            // Checked because the event is null while nothing is subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}

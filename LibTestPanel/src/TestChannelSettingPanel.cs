using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// The channel setting of a test: the channels of the server's devices on the left, one tab
    /// per measuring group on the right; selected channels are added to or removed from the
    /// group shown.
    /// </summary>
    public class TestChannelSettingPanel : UserControl
    {
        /// <summary>
        /// Entry i is shown in tab i and is read from and written to testSetting.Groups[i]; Setup
        /// builds all three in one loop, so the indexes stay aligned.
        /// </summary>
        protected List<GroupTempChannelSettingPanel> groupPanels = new List<GroupTempChannelSettingPanel>();
        protected IServerDataModel serverDataModel;
        protected TestSetting testSetting;
        protected WorkPanelMode panelMode;

        private readonly ListView availableList = new ListView();
        private readonly TabControl groupTabs = new TabControl();
        private readonly Button btnAdd = new Button { Content = ">>", Margin = new Thickness(4) };
        private readonly Button btnRemove = new Button { Content = "<<", Margin = new Thickness(4) };

        /// <summary>The most channels one group may hold.</summary>
        public int MaxChannelOrTerminalCount { get; set; } = int.MaxValue;

        /// <summary>Shows the predict column of the group panels made after it is set.</summary>
        public bool IsSupportPredict { get; set; }

        /// <summary>
        /// The device list takes column 0 by default, the buttons an auto-sized middle column, and
        /// the group tabs column 2 at twice the list's width.
        /// </summary>
        public TestChannelSettingPanel()
        {
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "设备", DisplayMemberBinding = new Binding("DeviceName") });
            view.Columns.Add(new GridViewColumn { Header = "通道", DisplayMemberBinding = new Binding("ChannelNo") });
            view.Columns.Add(new GridViewColumn { Header = "位号", DisplayMemberBinding = new Binding("TagNo") });
            view.Columns.Add(new GridViewColumn { Header = "注释", DisplayMemberBinding = new Binding("TagComment") });
            view.Columns.Add(new GridViewColumn { Header = "单位", DisplayMemberBinding = new Binding("Unit") });
            availableList.View = view;
            btnAdd.Click += (s, e) => AddSelectedChannels();
            // Removal acts on the tab shown. With no tab selected, or content that is not an
            // IChannelSettingPanel, the click does nothing.
            btnRemove.Click += (s, e) => (groupTabs.SelectedContent as IChannelSettingPanel)?.RemoveSelectedChannels();

            var buttons = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            buttons.Children.Add(btnAdd);
            buttons.Children.Add(btnRemove);
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            Grid.SetColumn(buttons, 1);
            Grid.SetColumn(groupTabs, 2);
            root.Children.Add(availableList);
            root.Children.Add(buttons);
            root.Children.Add(groupTabs);
            Content = root;
        }

        /// <summary>
        /// Makes groupNum group panels (adding groups named groupName + number to the setting where
        /// it has fewer) and shows the setting's channels in them.
        /// </summary>
        public bool Setup(int groupNum, IServerDataModel serverDataModel, TestSetting setting, WorkPanelMode panelMode, string groupName = "")
        {
            this.serverDataModel = serverDataModel;
            this.testSetting = setting;
            this.panelMode = panelMode;

            // Groups are only ever added here. With groupName "Group" and one group present, the
            // next one is named "Group2". A setting with more than groupNum groups keeps the extra
            // ones, and Finish leaves those alone because no panel is made for them.
            while (setting.Groups.Count < groupNum)
            {
                setting.Groups.Add(new TestGroupSetting { Name = groupName + (setting.Groups.Count + 1) });
            }

            var available = new ObservableCollection<ChannelListViewItem>();
            foreach (DeviceSetting device in serverDataModel.DeviceList)
            {
                foreach (DeviceChannelSetting channel in device.Channels)
                {
                    available.Add(new ChannelListViewItem(device, channel));
                }
            }
            availableList.ItemsSource = available;

            groupPanels.Clear();
            groupTabs.Items.Clear();
            for (int i = 0; i < groupNum; i++)
            {
                // An override of CreateChannelSettingPanel has to return a
                // GroupTempChannelSettingPanel or a subclass. Anything else makes this cast throw
                // InvalidCastException.
                var panel = (GroupTempChannelSettingPanel)CreateChannelSettingPanel();
                panel.ServerDataModel = serverDataModel;
                panel.Initialize();
                panel.GroupName = setting.Groups[i].Name;
                groupPanels.Add(panel);
                groupTabs.Items.Add(new TabItem { Header = panel.GroupName, Content = panel });
            }
            groupTabs.SelectedIndex = 0;

            ConvertDataToFrame();
            // Editing is allowed only in Create or Edit mode, and only while the test's status is
            // not finished.
            EnablePanel((panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && !TestRunnerStatusHelper.IsTestFinished(setting.Status));
            return true;
        }

        /// <summary>
        /// Writes the panels back into the setting.
        /// </summary>
        public bool Finish()
        {
            return ConvertFrameToData();
        }

        public void EnablePanel(bool enable)
        {
            btnAdd.IsEnabled = enable;
            btnRemove.IsEnabled = enable;
            foreach (var panel in groupPanels)
            {
                panel.EnablePanel(enable);
            }
        }

        /// <summary>
        /// Opens or closes the extension columns of the group panels on their own.
        /// </summary>
        public void EnablePanelExt(bool enable)
        {
            foreach (var panel in groupPanels)
            {
                panel.EnableExtendColumns(enable);
            }
        }

        protected virtual IChannelSettingPanel CreateChannelSettingPanel()
        {
            var panel = new GroupTempChannelSettingPanel();
            panel.HideExtendColumns(1, 2, 7);
            panel.ShowPredictColumn(IsSupportPredict);
            return panel;
        }

        protected virtual string GetDefaultChannelName(ChannelListViewItem ch, int tabNo, int chIndex, string deviceName)
        {
            // chIndex is the group's channel count before the add, so a group holding 3 channels
            // names the next one IDS_TestPoint followed by "4".
            return Resource.IDS_TestPoint + (chIndex + 1).ToString();
        }

        protected virtual void ConvertDataToFrame()
        {
            for (int i = 0; i < groupPanels.Count; i++)
            {
                groupPanels[i].ConvertDataToFrame(testSetting.Groups[i]);
            }
        }

        protected virtual bool ConvertFrameToData()
        {
            bool success = true;
            for (int i = 0; i < groupPanels.Count; i++)
            {
                // The group's conversion comes before the &&, so every group is written even after
                // one fails. With the operands swapped, the first failure would skip the remaining
                // groups.
                success = groupPanels[i].ConvertFrameToData(testSetting.Groups[i]) && success;
            }
            return success;
        }

        /// <summary>
        /// Adds the selected device channels to the group shown, skipping channels it holds
        /// already; a group full to MaxChannelOrTerminalCount takes no more.
        /// </summary>
        private void AddSelectedChannels()
        {
            int tabNo = groupTabs.SelectedIndex;
            if (tabNo < 0)
            {
                return;
            }
            var panel = groupPanels[tabNo];
            foreach (ChannelListViewItem item in availableList.SelectedItems.Cast<ChannelListViewItem>().ToList())
            {
                // A channel already in the group is skipped without a message and does not count
                // toward the limit.
                if (panel.ContainChannel(item.Channel.ID))
                {
                    continue;
                }
                // The limit is checked before each add. With a limit of 10 and 8 channels held,
                // selecting 5 new ones adds 2, shows the error once and stops.
                if (panel.ChannelNum >= MaxChannelOrTerminalCount)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, (int)ErrorCode.ChannelCountToMax);
                    break;
                }
                var channel = new TestChannelSetting
                {
                    DevID = item.Device.ID,
                    DevChID = item.Channel.ID,
                    Channel = item.Channel,
                    Name = GetDefaultChannelName(item, tabNo, panel.ChannelNum, item.DeviceName)
                };
                panel.AddChannel(channel, serverDataModel);
            }
        }
    }
}

/*
 * Edits one group's channels in a DataGrid bound to a collection of ChannelListViewItem rows.
 * ConvertDataToFrame builds the rows from a TestGroupSetting and marks ambient and judgement rows
 * from AmbientSetting and JudgeSetting. ConvertFrameToData writes names, channel order and those
 * marks back. Column visibility combines a set of hidden indexes with the predict flag, and
 * read-only state is set by EnablePanel and EnableExtendColumns. Adding and removing rows reports
 * each channel through ChannelAdded and ChannelRemoved.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// The channels of one group as a grid. Columns (the indexes HideExtendColumns takes):
    /// 0 name, 1 ambient, 2 judgement, 3 device, 4 tag, 5 comment, 6 unit, 7 thermocouple type (Ext),
    /// 8 predict setting, 9 scaling, 10 A, 11 B. Columns 1, 2 and 7 are the extension columns that
    /// EnablePanelExt opens for editing after the test has finished.
    /// </summary>
    public class GroupTempChannelSettingPanel : UserControl, IChannelSettingPanel
    {
        /// <summary>
        /// These indexes, like predictColumn and IsInfoColumn's range, count columns in the order
        /// the constructor adds them. Reordering the columns means changing them too.
        /// </summary>
        private static readonly int[] extColumns = { 1, 2, 7 };
        private const int predictColumn = 8;

        private readonly DataGrid grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false };
        private readonly ObservableCollection<ChannelListViewItem> rows = new ObservableCollection<ChannelListViewItem>();
        /// <summary>
        /// Indexes only ever join this set, so a column hidden once stays hidden for the panel's
        /// life.
        /// </summary>
        private readonly HashSet<int> hiddenColumns = new HashSet<int>();
        /// <summary>
        /// This is false at start, so the predict column stays collapsed until
        /// ShowPredictColumn(true) is called.
        /// </summary>
        private bool predictShown;

        public IServerDataModel ServerDataModel { get; set; }
        public GroupAmbientSetting AmbientSetting { get; set; } = new GroupAmbientSetting();
        public GroupAmbientSetting JudgeSetting { get; set; } = new GroupAmbientSetting();
        public ChannelItemChangedEventHandler ChannelAdded { get; set; }
        public ChannelItemChangedEventHandler ChannelRemoved { get; set; }
        public string GroupName { get; set; }
        public int ChannelNum { get { return rows.Count; } }

        public GroupTempChannelSettingPanel()
        {
            grid.Columns.Add(new DataGridTextColumn { Header = "名称", Binding = new Binding("Name") });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "环境温度", Binding = new Binding("IsAmbient") });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "判定", Binding = new Binding("IsJudge") });
            grid.Columns.Add(new DataGridTextColumn { Header = "设备", Binding = new Binding("DeviceName"), IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "位号", Binding = new Binding("TagNo"), IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "注释", Binding = new Binding("TagComment"), IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "单位", Binding = new Binding("Unit"), IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "热电偶类型", Binding = new Binding("TestChannel.Ext") });
            // The predict cell is a PredictConfigCtrl bound through ConfigStrProperty to
            // TestChannel.PredictConfig, instead of a plain text cell.
            var predict = new FrameworkElementFactory(typeof(PredictConfigCtrl));
            predict.SetBinding(PredictConfigCtrl.ConfigStrProperty, new Binding("TestChannel.PredictConfig"));
            grid.Columns.Add(new DataGridTemplateColumn { Header = "预测", CellTemplate = new DataTemplate { VisualTree = predict } });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "换算", Binding = new Binding("TestChannel.Scaling") });
            grid.Columns.Add(new DataGridTextColumn { Header = "A", Binding = new Binding("TestChannel.A") });
            grid.Columns.Add(new DataGridTextColumn { Header = "B", Binding = new Binding("TestChannel.B") });
            grid.ItemsSource = rows;
            Content = grid;
            UpdateColumnVisibility();
        }

        public void HideExtendColumns(params int[] columnIndexes)
        {
            foreach (int index in columnIndexes)
            {
                hiddenColumns.Add(index);
            }
            UpdateColumnVisibility();
        }

        public void ShowPredictColumn(bool show)
        {
            predictShown = show;
            UpdateColumnVisibility();
        }

        private void UpdateColumnVisibility()
        {
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                // A column shows only when it is not hidden, and column 8 also needs predictShown.
                // For example, with 8 not in the set and predictShown false, column 8 is
                // collapsed.
                bool visible = !hiddenColumns.Contains(i) && (i != predictColumn || predictShown);
                grid.Columns[i].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void Initialize()
        {
            rows.Clear();
        }

        public void EnablePanel(bool enable)
        {
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                // Columns 3 to 6 stay read-only even when enabled. This loop overwrites every
                // column, so EnableExtendColumns must run after it. For example,
                // EnablePanel(false) then EnableExtendColumns(true) leaves only columns 1, 2 and 7
                // editable.
                grid.Columns[i].IsReadOnly = !enable || IsInfoColumn(i);
            }
        }

        /// <summary>
        /// Opens or closes the extension columns (ambient, judgement, thermocouple type) alone.
        /// </summary>
        public void EnableExtendColumns(bool enable)
        {
            foreach (int index in extColumns)
            {
                grid.Columns[index].IsReadOnly = !enable;
            }
        }

        private static bool IsInfoColumn(int index)
        {
            return index >= 3 && index <= 6;
        }

        public void AddChannel(TestChannelSetting testChannelSetting, IServerDataModel serverDataModel)
        {
            // The model is stored before MakeRow so that the row's device is looked up in it.
            ServerDataModel = serverDataModel;
            rows.Add(MakeRow(testChannelSetting));
            ChannelAdded?.Invoke(this, testChannelSetting);
        }

        private ChannelListViewItem MakeRow(TestChannelSetting ch)
        {
            // With no model, or no device matching the channel's DevID, the row has no device and
            // its device column shows empty.
            DeviceSetting device = ServerDataModel == null ? null : ServerDataModel.DeviceList.FirstOrDefault(d => d.ID == ch.DevID);
            return new ChannelListViewItem(device, ch.Channel, ch);
        }

        public void RemoveSelectedChannels()
        {
            // A snapshot list is walked because removing rows changes SelectedItems.
            foreach (ChannelListViewItem row in grid.SelectedItems.Cast<ChannelListViewItem>().ToList())
            {
                int index = rows.IndexOf(row);
                rows.Remove(row);
                // index is the removed row's position, which afterwards holds the row that
                // followed it. For example, removing b from a, b, c passes c, and removing the
                // last row passes null.
                ChannelRemoved?.Invoke(this, row.TestChannel, index < rows.Count ? rows[index].TestChannel : null);
            }
        }

        public void RemoveAllChannels()
        {
            // Walks a copy because rows shrinks inside the loop; no following channel is passed
            // here.
            foreach (ChannelListViewItem row in rows.ToList())
            {
                rows.Remove(row);
                ChannelRemoved?.Invoke(this, row.TestChannel);
            }
        }

        public string GetChannelName(int channelIndex)
        {
            return rows[channelIndex].Name;
        }

        public bool ContainTermial(long termialID)
        {
            // Every row comes from MakeRow, which gives it its TestChannel, so the lookup reads it
            // directly.
            return rows.Any(r => r.TestChannel.TerminalID == termialID);
        }

        public bool ContainChannel(long channelID)
        {
            return rows.Any(r => r.TestChannel.DevChID == channelID);
        }

        /// <summary>
        /// Shows the group's channels; the ambient and judgement marks come from AmbientSetting and
        /// JudgeSetting, whose indexes are channel positions in the group.
        /// </summary>
        public bool ConvertDataToFrame(TestGroupSetting setting)
        {
            rows.Clear();
            GroupName = setting.Name;
            for (int i = 0; i < setting.Channels.Count; i++)
            {
                ChannelListViewItem row = MakeRow(setting.Channels[i]);
                // TagIndexList holds row positions as short. For example, a list 0, 2 marks the
                // first and third rows, and a null setting marks none.
                row.IsAmbient = AmbientSetting != null && AmbientSetting.TagIndexList.Contains((short)i);
                row.IsJudge = JudgeSetting != null && JudgeSetting.TagIndexList.Contains((short)i);
                rows.Add(row);
            }
            return true;
        }

        public bool ConvertFrameToData(TestGroupSetting setting)
        {
            // A cell still being edited is committed first, so its value reaches the TestChannel
            // before the rows are copied.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            setting.Name = GroupName;
            // The new collection holds the rows' own TestChannel objects in grid order, so edits
            // bound into them carry over.
            setting.Channels = new ObservableCollection<TestChannelSetting>(rows.Select(r => r.TestChannel));
            // The marks are written into the settings in place: the caller may hold them already.
            AmbientSetting.TagIndexList.Clear();
            JudgeSetting.TagIndexList.Clear();
            // Each row is written with its position as index, matching how ConvertDataToFrame
            // reads the marks.
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].IsAmbient) AmbientSetting.TagIndexList.Add((short)i);
                if (rows[i].IsJudge) JudgeSetting.TagIndexList.Add((short)i);
            }
            return true;
        }
    }
}

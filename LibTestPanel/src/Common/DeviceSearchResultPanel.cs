/*
 * Lists found devices in a grid and reports the user's choice: Setup appends items to
 * DeviceViewItems, with the panel itself as DataContext, and the cell-selection handler passes the
 * selected item to OnSelectChanged, a public delegate field rather than an event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel.Common
{
    /// <summary>
    /// DeviceSearchResultPanel.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceSearchResultPanel : UserControl
    {
        public EventHandler OnSelectChanged;

        public ObservableCollection<DeviceSearchViewItem> DeviceViewItems { get; set; }

        public DeviceSearchResultPanel()
        {
            InitializeComponent();
            DeviceViewItems = new ObservableCollection<DeviceSearchViewItem>();
            this.DataContext = this;
        }

        public void Setup(List<DeviceSearchViewItem> items)
        {
            // Appends without clearing, so calling Setup twice lists each device twice; a null
            // list throws.
            items.ForEach(item =>
            {
                DeviceViewItems.Add(item);
            });
        }

        public DeviceSearchViewItem GetSelectedItem()
        {
            return dgTestGroup.SelectedItem as DeviceSearchViewItem;
        }

        private void OnSelectedCell(object sender, SelectedCellsChangedEventArgs e)
        {
            // The item goes out as the sender argument with null event data, and it is null when
            // nothing, or a row that is not a DeviceSearchViewItem, is selected.
            DeviceSearchViewItem item = dgTestGroup.SelectedItem as DeviceSearchViewItem;

            // 选项改变时的处理
            OnSelectChanged?.Invoke(item, null);
        }
    }
}

/*
 * WPF user control that shows the channel value table: a DataGrid bound to a
 * ChannelValueDataModel, with each IMonitor call passed on to the model. It turns a toggle button
 * over the selected rows into one DisplaySettingChanged event, reports the first selected visible
 * row through SelectChannelChanged, and lets a second click on the same cell clear the selection.
 * Setup refreshes the grid's ItemsSource binding itself, because the model's row list sends no
 * notifications.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;

using MelviRix.Data.Core;
using MelviRix.WPF.Controls.Monitor;

namespace MelviRix.WPF.Controls
{
    /// <summary>
    /// WChannelValueControl.xaml 的交互逻辑
    /// </summary>
    public partial class WChannelValueControl : System.Windows.Controls.UserControl,IMonitor
    {
        /// <summary>
        /// Starts true. The Editable property has only a setter, so this field holds the last value
        /// written.
        /// </summary>
        private bool editable = true;
        /// <summary>
        /// 是否可以编辑
        /// </summary>
        public bool Editable {
            set {
                this.editable = value;

                // Expects the grid to have at least one column. Hidden keeps the column's layout
                // space, unlike Collapsed.
                this.dataGrid.Columns[0].Visibility =
                    this.editable ? Visibility.Visible : Visibility.Hidden;

                this.btnSwitchDisplay.Visibility =
                    this.editable ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private ChannelValueDataModel dataModel;

        public EventHandler DisplaySettingChanged;
        public SelectedChannelChangedEventHandler SelectChannelChanged;

        /// <summary>
        /// Static, so the last clicked cell is shared by every instance of this control.
        /// </summary>
        static DataGridCell preClickCell = null;

        public WChannelValueControl()
        {
            InitializeComponent();
            dataModel = new ChannelValueDataModel();
            // Subscribed before DataContext is set, so notifications raised through the binding
            // are also seen here.
            dataModel.PropertyChanged += dataModel_PropertyChanged;
            DataContext = dataModel;
        }

        public void Reset()
        {
            // Pending cell and row edits are cancelled before the model clears its rows.
            this.dataGrid.CancelEdit();
            this.dataGrid.CancelEdit(DataGridEditingUnit.Row);
            this.dataModel.Reset();
        }

        public void SetChannelColumnWidth(int width)
        {
            this.dgcChannel.Width = width;
        }

        /// <summary>
        /// 获取通道值表的建议宽度
        /// </summary>
        /// <returns>宽度（单位：像素）</returns>
        public int GetSuitableWidth()
        {
            // Adds a fixed 162 pixels to the channel column's width value.
            return (int)(this.dgcChannel.Width.Value + 162);
        }

        #region IMonitor 成员

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            dataModel.Setup(dataProvider, displaySetting, groupNo);
            // Needed because Channels is a plain List: without forcing the target to re-read, the
            // grid would keep showing the old rows.
            this.dataGrid.GetBindingExpression(DataGrid.ItemsSourceProperty).UpdateTarget();
        }

        public void Start()
        {
            dataModel.Start();
        }

        public void Stop()
        {
            dataModel.Stop();
        }

        public void UpdateData(bool flush)
        {
            dataModel.UpdateData(flush);
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush=true)
        {
            dataModel.UpdateSetting(setting, groupNo, flush);
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            dataModel.UpdateCursor(cursorA, cursorB);
        }

        #endregion

        /// <summary>
        /// The new state is the inverse of the first selected row's ChannelVisible, applied to
        /// every selected row. If the first row is visible and the second hidden, both become
        /// hidden. With nothing selected, no row changes and no event is raised.
        /// </summary>
        private void btnSwitchDisplay_Click(object sender, RoutedEventArgs e) {
            bool visible = false;
            if (this.dataGrid.SelectedItems != null)
            {
                if (this.dataGrid.SelectedItems.Count > 0)
                {
                    visible = !((ChannelValue)this.dataGrid.SelectedItems[0]).ChannelVisible;
                }

                EventHandler oldHandler = DisplaySettingChanged;

                // The event is cleared while rows change, so any handler path reached from
                // SetChannelVisible stays silent. It is restored afterwards and raised once for
                // the whole batch.
                DisplaySettingChanged = null;
                for (int i = 0; i < this.dataGrid.SelectedItems.Count; i++)
                {
                    ((ChannelValue)this.dataGrid.SelectedItems[i]).SetChannelVisible(visible);
                }
                DisplaySettingChanged = oldHandler;

                if (this.dataGrid.SelectedItems.Count > 0 && DisplaySettingChanged != null)
                {
                    DisplaySettingChanged(this, null);
                }
            }
        }

        private void dataModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any model notification named ChannelVisible is forwarded as a DisplaySettingChanged
            // with no event args.
            if (e.PropertyName == "ChannelVisible")
            {
                if (this.DisplaySettingChanged != null)
                {
                    this.DisplaySettingChanged(this, null);
                }
            }
        }

        /// <summary>
        /// Only the first selected item is reported, and only when it is a visible ChannelValue;
        /// hidden rows never raise SelectChannelChanged.
        /// </summary>
        private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (this.dataGrid.SelectedItems != null && this.dataGrid.SelectedItems.Count > 0){
                ChannelValue cv = this.dataGrid.SelectedItems[0] as ChannelValue;
                if (cv != null && cv.ChannelVisible)
                {
                    if (this.SelectChannelChanged != null)
                    {
                        this.SelectChannelChanged(this, cv.GroupNo, cv.WaveNo);
                    }
                }
            }
        }

        private void dataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var cell = DataGridHelper.GetDataGridCell(e.OriginalSource as DependencyObject);

            // A second click on the same cell clears the selection, which makes a selection
            // removable by clicking it again. The cell selects its row on this click even when it
            // is handled, so the selection is cleared once the click has been processed.
            if (cell != null && preClickCell == cell) {
                Dispatcher.BeginInvoke(new Action(this.dataGrid.SelectedItems.Clear));
                e.Handled = true;
                cell = null;
            }
            // After a clearing click this becomes null, so a third click on the same cell selects
            // it again.
            preClickCell = cell;
        }
    }
}

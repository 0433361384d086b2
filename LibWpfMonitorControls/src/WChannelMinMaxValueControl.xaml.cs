/*
 * Shows one display group's channel values in a DataGrid bound to a ChannelValueDataModel, and
 * passes the IMonitor calls to that model. Turning channels on or off, from the switch button or
 * from a ChannelVisible change in the model, raises DisplaySettingChanged. Selecting a visible row
 * reports its group and wave numbers. Clicking the same cell twice in a row clears the selection.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelviRix.Data.Core;
using System.Windows.Controls.Primitives;

namespace MelviRix.WPF.Controls.Monitor
{
    public partial class WChannelMinMaxValueControl : UserControl, IMonitor
    {
        /// <summary>
        /// Static, so one remembered cell is shared by every instance of this control.
        /// </summary>
        static DataGridCell preClickCell = null;
        private ChannelValueDataModel dataModel;

        /// <summary>
        /// Hidden, unlike Collapsed, keeps the column's and button's layout space when editing is
        /// off.
        /// </summary>
        public bool Editable
        {
            set
            {
                editable = value;
                this.dataGrid.Columns[0].Visibility = editable ? Visibility.Visible : Visibility.Hidden;
                this.btnSwitchDisplay.Visibility = editable ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public EventHandler DisplaySettingChanged;
        public SelectedChannelChangedEventHandler SelectChannelChanged;
        bool editable = true;

        public WChannelMinMaxValueControl()
        {
            InitializeComponent();
            dataModel = new ChannelValueDataModel();
            dataModel.PropertyChanged += new PropertyChangedEventHandler(dataModel_PropertyChanged);
            this.DataContext = dataModel;
        }

        /// <summary>
        /// Pending cell and row edits are cancelled before the model is reset, so no edit is
        /// committed against the old data.
        /// </summary>
        public void Reset()
        {
            dataGrid.CancelEdit();
            dataGrid.CancelEdit(DataGridEditingUnit.Row);
            dataModel.Reset();
        }

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            dataModel.Setup(dataProvider, displaySetting, groupNo);
            // Makes the grid re-read its ItemsSource from the model after Setup.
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

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
            dataModel.UpdateSetting(setting, groupNo, flush);
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            dataModel.UpdateCursor(cursorA, cursorB);
        }


        /// <summary>
        /// Every selected row gets the opposite of the first selected row's visibility. For
        /// example, if three rows are selected and the first is visible, all three become hidden.
        /// With nothing selected there is no change and no event.
        /// </summary>
        void btnSwitchDisplay_Click(object sender, RoutedEventArgs e)
        {
            bool flag = false;
            if (this.dataGrid.SelectedItems != null)
            {
                if (dataGrid.SelectedItems.Count > 0)
                    flag = !((ChannelValue)dataGrid.SelectedItems[0]).ChannelVisible;
                EventHandler handle = DisplaySettingChanged;
                // While the handler is detached, any ChannelVisible change forwarded by
                // dataModel_PropertyChanged finds no listener. Listeners therefore get a single
                // notification after the loop, not one per row.
                DisplaySettingChanged = null;
                for (int i = 0; i < dataGrid.SelectedItems.Count; ++i)
                {
                    ((ChannelValue)dataGrid.SelectedItems[i]).SetChannelVisible(flag);
                }
                DisplaySettingChanged = handle;
                if (dataGrid.SelectedItems.Count > 0 && DisplaySettingChanged != null)
                    DisplaySettingChanged(this, null);
            }
        }

        void dataModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ChannelVisible")
            {
                if (DisplaySettingChanged != null)
                    DisplaySettingChanged(this, null);
            }
        }

        /// <summary>
        /// Only the first selected row is reported, and only when its channel is visible.
        /// </summary>
        private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dataGrid.SelectedItems != null && dataGrid.SelectedItems.Count > 0)
            {
                ChannelValue value = dataGrid.SelectedItems[0] as ChannelValue;
                if (value != null && value.ChannelVisible && SelectChannelChanged != null)
                {
                    SelectChannelChanged(this, value.GroupNo, value.WaveNo);
                }
            }
        }

        /// <summary>
        /// A second click on the cell that was clicked last clears the selection. preClickCell is
        /// then reset to null, so a third click selects again.
        /// </summary>
        private void dataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGridCell cell = DataGridHelper.GetDataGridCell((DependencyObject)e.OriginalSource);
            if (cell != null && preClickCell != null && preClickCell == cell)
            {
                // The cell selects its row on this click even when it is handled, so the
                // selection is cleared once the click has been processed.
                Dispatcher.BeginInvoke(new Action(dataGrid.SelectedItems.Clear));
                e.Handled = true;
                cell = null;
            }
            preClickCell = cell;
        }
    }
}

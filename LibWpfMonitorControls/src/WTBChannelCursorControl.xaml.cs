/*
 * Shows per-channel cursor A and B values in a data grid bound to a TBChannelCursorDataModel that
 * the control creates and sets as its DataContext. Callers drive it by calling Setup, UpdateCursor
 * and UpdateSetting, which pass straight through to the model. The control reports channel
 * visibility changes through DisplaySettingChanged and a row pick through SelectChannelChanged. A
 * second left click on the same cell clears the selection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;
using MelviRix.Data.Core;

using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Interaction logic for WTBChannelCursorControl.xaml
    /// </summary>
    public partial class WTBChannelCursorControl : UserControl
    {
        /// <summary>
        /// Static, so one last-clicked cell is shared by every instance of this control. A click is
        /// treated as a repeat only when it lands on the very cell recorded here.
        /// </summary>
        private static DataGridCell preClickCell = null;

        public TBChannelCursorDataModel DataModel
        {
            get
            {
                return dataModel;
            }
        }

        private TBChannelCursorDataModel dataModel;

        /// <summary>
        /// Public delegate fields rather than events. The button handler swaps this field out and
        /// back in to silence it during a bulk change.
        /// </summary>
        public EventHandler DisplaySettingChanged;
        public SelectedChannelChangedEventHandler SelectChannelChanged;

        public WTBChannelCursorControl()
        {
            InitializeComponent();


            dataModel = new TBChannelCursorDataModel();
            dataModel.PropertyChanged += dataModel_PropertyChanged;
            DataContext = dataModel;
        }

        public void Reset()
        {
            dataModel.Reset();
        }

        public void Setup(List<IDataProvider> dataProviders, DisplaySetting displaySetting, int groupNo)
        {
            dataModel.Setup(dataProviders, displaySetting, groupNo);
            // The model has already been refilled, so the ItemsSource binding is pushed again to
            // make the grid show the new rows.
            dataGrid.GetBindingExpression(DataGrid.ItemsSourceProperty).UpdateTarget();
        }

        public void UpdateCursor(DateTime cursorA, DateTime cursorB)
        {
            dataModel.UpdateCursor(cursorA, cursorB);
        }

        public void UpdateSetting(DisplaySetting setting)
        {
            dataModel.UpdateSetting(setting);
        }

        public List<int> GetHideChannelsIndex()
        {
            return dataModel.GetHideChannelsIndex();
        }

        public void SetChannelColumnWidth(int width)
        {
            dgcChannel.Width = width;
        }

        public int GetSuitableWidth()
        {
            // Channel column width plus a fixed allowance, which is larger when the edit column
            // and button are shown. Example: a width of 120 gives 460 when Editable is true and
            // 420 when it is false.
            return (int)dgcChannel.Width.Value + (Editable ? 340 : 300);
        }

        public bool Editable
        {
            get { return editable; }
            set
            {
                editable = value;
                // Hidden keeps the layout space of column 0 and the button. Collapsed would be
                // needed to reclaim that space.
                dataGrid.Columns[0].Visibility = editable ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                btnSwitchDisplay.Visibility = editable ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            }
        }

        private bool editable = true;

        private void btnSwitchDisplay_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The new state is the inverse of the first selected row's A visibility, and it is
            // applied to every selected row. With no selection the flag stays null and the loop
            // body never runs.
            bool? flag = null;
            if (dataGrid.SelectedItems != null)
            {
                if (dataGrid.SelectedItems.Count > 0)
                {
                    flag = !((ChannelCursor)dataGrid.SelectedItems[0]).CursorA.ChannelVisible;
                }
                // The handler is detached while rows are changed, so ChannelVisible notifications
                // that arrive in that time are not forwarded. One DisplaySettingChanged is raised
                // afterwards instead of one per row.
                EventHandler displayChanged = DisplaySettingChanged;
                DisplaySettingChanged = null;
                for (int i = 0; i < dataGrid.SelectedItems.Count; i++)
                {
                    var cursor = (ChannelCursor)dataGrid.SelectedItems[i];

                    cursor.CursorA.SetChannelVisible((bool)flag);
                    cursor.CursorB.SetChannelVisible((bool)flag);
                }
                DisplaySettingChanged = displayChanged;

                if (dataGrid.SelectedItems.Count > 0 && DisplaySettingChanged != null)
                {
                    DisplaySettingChanged(this, null);
                }
            }
        }

        private void dataModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only ChannelVisible changes are forwarded. Other model property changes are ignored
            // here.
            if (e.PropertyName == "ChannelVisible")
            {
                if (DisplaySettingChanged != null)
                {
                    DisplaySettingChanged(this, null);
                }
            }
        }

        private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dataGrid.SelectedItems != null && dataGrid.SelectedItems.Count > 0)
            {
                var cursor = dataGrid.SelectedItems[0] as ChannelCursor;
                // A selection is reported only when the first selected row's A channel is visible.
                // It reports the model's group number and that row's wave number.
                if (cursor != null && cursor.CursorA.ChannelVisible)
                {
                    if (SelectChannelChanged != null)
                    {
                        SelectChannelChanged(this, dataModel.GroupNo, cursor.CursorA.WaveNo);
                    }
                }
            }
        }

        private void dataGrid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var cell = DataGridHelper.GetDataGridCell((System.Windows.DependencyObject)e.OriginalSource);
            if (cell != null)
            {
                // Clicking the same cell twice in a row clears the selection. Resetting cell to
                // null makes a third click count as a fresh first click.
                if (preClickCell == cell)
                {
                    // The cell selects its row on this click even when it is handled, so the
                    // selection is cleared once the click has been processed.
                    Dispatcher.BeginInvoke(new Action(dataGrid.SelectedItems.Clear));
                    e.Handled = true;
                    cell = null;
                }
            }

            // Non-cell clicks record null, so the next cell click is always a first click.
            preClickCell = cell;            
        }
    }
}

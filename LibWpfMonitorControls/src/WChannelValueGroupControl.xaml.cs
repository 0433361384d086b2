/*
 * Shows one group's channel values in a data grid bound to a ChannelValueDataModel, which Setup
 * fills from the provider and display setting and UpdateData refreshes. A channel's visibility
 * change comes back from the model as a ChannelVisible notification and goes out as
 * DisplaySettingChanged. Selecting a visible channel raises SelectChannelChanged with its group
 * and wave numbers.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Value table of one group: the latest value of each channel, with the channel's visibility
    /// switch while editable.
    /// </summary>
    public partial class WChannelValueGroupControl : UserControl
    {
        private readonly ChannelValueDataModel dataModel = new ChannelValueDataModel();

        public EventHandler DisplaySettingChanged;
        public SelectedChannelChangedEventHandler SelectChannelChanged;

        public bool Editable
        {
            set
            {
                // Column 0 holds the visibility switch; the property has no getter, so the
                // editable state lives only in these two visibilities.
                dataGrid.Columns[0].Visibility = value ? Visibility.Visible : Visibility.Hidden;
                btnSwitchDisplay.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public WChannelValueGroupControl()
        {
            InitializeComponent();
            dataModel.PropertyChanged += dataModel_PropertyChanged;
            DataContext = dataModel;
        }

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            dataModel.Setup(dataProvider, displaySetting, groupNo);
            // Re-reads the ItemsSource binding so the grid shows the rows the model holds after
            // Setup.
            dataGrid.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
        }

        public void UpdateData(bool flush)
        {
            dataModel.UpdateData(flush);
        }

        /// <summary>
        /// All selected channels take the opposite of the first one's visibility; the setting
        /// change is reported once.
        /// </summary>
        private void btnSwitchDisplay_Click(object sender, RoutedEventArgs e)
        {
            if (dataGrid.SelectedItems.Count == 0) return;
            bool visible = !((ChannelValue)dataGrid.SelectedItems[0]).ChannelVisible;
            EventHandler handler = DisplaySettingChanged;
            // While the handler is detached, any ChannelVisible notification the loop causes finds
            // no subscriber in dataModel_PropertyChanged, so ten selected channels give one event,
            // not ten.
            DisplaySettingChanged = null;
            foreach (ChannelValue item in dataGrid.SelectedItems)
            {
                item.SetChannelVisible(visible);
            }
            DisplaySettingChanged = handler;
            DisplaySettingChanged?.Invoke(this, null);
        }

        private void dataModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ChannelVisible") DisplaySettingChanged?.Invoke(this, null);
        }

        private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first selected item counts; an item that is not a ChannelValue gives null
            // and nothing is raised.
            ChannelValue value = dataGrid.SelectedItems.Count > 0 ? dataGrid.SelectedItems[0] as ChannelValue : null;
            // Hidden channels are not reported.
            if (value != null && value.ChannelVisible) SelectChannelChanged?.Invoke(this, value.GroupNo, value.WaveNo);
        }
    }
}

/*
 * Lets the user pick a recorder-type oscilloscope from the server's device list and passes the
 * chosen device to the embedded channel-setting panel. Setup must run first: it remembers the
 * device it was given, builds the list with a blank entry at index 0 and sets the starting
 * selection. Each later selection change rebuilds the channel panel with one of three devices: one
 * taken from the chosen entry's settings, a fresh empty device for the blank entry, or the device
 * given to Setup. GetSelectedDevice reads the result back from the channel panel.
 */
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Utility;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// HighSpeedRecorderSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class HighSpeedRecorderSettingPanel : UserControl
    {
        /// <summary>
        /// Set only by the selection handler, and null while the blank entry at index 0 is
        /// selected.
        /// </summary>
        public DeviceSetting HSDevSetting { get; private set; }
        private ObservableCollection<DeviceSetting> hsDeviceSettings = new ObservableCollection<DeviceSetting>();
        private IServerDataModel _serverDataModel;

        /// <summary>
        /// Remembered from Setup so that choosing this device again restores the configuration that
        /// was passed in, rather than one rebuilt from the list entry.
        /// </summary>
        private long _preSelectedDeviceId = 0;
        private OsciDevice _preSelectedDevice = null;
        
        public HighSpeedRecorderSettingPanel()
        {
            InitializeComponent();
        }

        public void Setup(IServerDataModel serverDataModel, long selectedDeviceId, OsciDevice selectedDevice, int recordSplitTimeSec, WorkPanelMode panelMode)
        {
            this._serverDataModel = serverDataModel;
            this._preSelectedDeviceId = selectedDeviceId;
            this._preSelectedDevice = selectedDevice;

            ObservableCollection<DeviceSetting> filteredSettings = new ObservableCollection<DeviceSetting>();
            // Index 0 is a placeholder whose ID -1 means no device. It keeps the positions in
            // hsDeviceSettings equal to the combo box indices used in the lookups below.
            filteredSettings.Add(new DeviceSetting()
            {
                ID = -1,
                Name = " "
            });

            foreach (var s in _serverDataModel.OsciloscopeDeviceList)
            {
                // DeviceType is stored as text and parsed to an integer; a non-numeric value
                // throws FormatException.
                if (DeviceHelper.IsRecorderOscilloscopeDevice(Int32.Parse(s.DeviceType)))
                {
                    filteredSettings.Add(s);   
                }
            }

            this.hsDeviceSettings = filteredSettings;
            if (panelMode == WorkPanelMode.Create)
            {
                this.HSComboDevice.SelectedIndex = 0;
            }

            this.HSComboDevice.ItemsSource = this.hsDeviceSettings;

            if (selectedDeviceId > 0)
            {
                // Finds the device by ID; an ID that is not in the filtered list falls back to the
                // blank entry. Example: IDs [-1, 4, 9] with selectedDeviceId 9 give index 2.
                int index = this.hsDeviceSettings.Select(s => s.ID).ToList().IndexOf(selectedDeviceId);
                this.HSComboDevice.SelectedIndex = index >= 0 ? index : 0;
            }

            string deviceType = "";
            // Index 0 is excluded, so the blank entry yields an empty type name.
            if (this.HSComboDevice.SelectedItem != null && this.HSComboDevice.SelectedIndex > 0)
            {
                deviceType = DeviceHelper.GetDeviceTypeName(Int32.Parse(((DeviceSetting)this.HSComboDevice.SelectedItem).DeviceType));
            }

            // Only this call passes the split time and the 0 to Int32.MaxValue bounds; the
            // selection handler uses the shorter overload.
            this.osciChannelSettingPanel.Setup(deviceType, selectedDevice, new List<int>(), new List<int>(), recordSplitTimeSec, 0, Int32.MaxValue);
        }

        public void GetSelectedDevice(out long deviceId, out OsciDevice device, out int recordSplitTimeSec)
        {
            List<int> selectedAux;
            List<int> selectedChannels;
            device = this.osciChannelSettingPanel.GetDevice(out selectedAux, out selectedChannels, out recordSplitTimeSec);
            // A deviceId of 0 means no device was chosen. The channel lists returned by the
            // channel panel are discarded.
            deviceId = HSDevSetting != null ? HSDevSetting.ID : 0;
        }

        public void EnablePanel(bool enable)
        {
            this.osciChannelSettingPanel.EnablePanel(enable);
            this.HSComboDevice.IsEnabled = enable;
        }

        private void HSComboDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (HSComboDevice.SelectedIndex > 0)
            {
                HSDevSetting = this.hsDeviceSettings[this.HSComboDevice.SelectedIndex];
            }
            else
            {
                HSDevSetting = null;
            }
            OsciDevice device = null;
            // Example with preselected ID 5. Choosing 7 when its ext is set builds a device from
            // that entry's settings. Choosing the blank entry gives an empty device. Choosing 5
            // again, or any entry without ext, returns the device passed to Setup.
            if (HSDevSetting != null && HSDevSetting.ext != null && HSDevSetting.ID != -1 && HSDevSetting.ID != this._preSelectedDeviceId)
            {
				device = DeviceSettingHelper.ExtractOsciDevice(HSDevSetting);
            }
            else if (HSDevSetting == null)
            {
                device = new OsciDevice();
            }
            else
            {
                device = this._preSelectedDevice;
            }

            string deviceType = "";
            if (this.HSComboDevice.SelectedItem != null && this.HSComboDevice.SelectedIndex > 0)
            {
                deviceType = DeviceHelper.GetDeviceTypeName(Int32.Parse(((DeviceSetting)this.HSComboDevice.SelectedItem).DeviceType));
            }

            this.osciChannelSettingPanel.Setup(deviceType, device, new List<int>(), new List<int>());
        }
    }
}

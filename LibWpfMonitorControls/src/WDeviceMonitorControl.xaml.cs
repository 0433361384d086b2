/*
 * A user control that creates its own DeviceMonitorDataModel and makes it the data context. Setup
 * hands the device list to the model and refreshes the grid, and UpdateData passes each status
 * list on to the model.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelviRix.WPF.Controls.Monitor {
    public partial class WDeviceMonitorControl : UserControl {
        private DeviceMonitorDataModel dataModel;

        public WDeviceMonitorControl() {
            InitializeComponent();

            this.dataModel = new DeviceMonitorDataModel();
            this.DataContext = this.dataModel;
        }

        public void Setup(List<DeviceInfo> deviceInfos) {
            this.dataModel.Setup(deviceInfos);
            // UpdateTarget makes the grid re-read ItemsSource from the model, so the device list
            // set just above shows up right away.
            this.dataGrid.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
        }

        public void UpdateData(List<DeviceStatus> statusList) {
            this.dataModel.UpdateData(statusList);
        }
    }
}

using System.Collections.Generic;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Data model of WDeviceMonitorControl: the list of devices, whose status is updated in list order.
    /// </summary>
    public class DeviceMonitorDataModel
    {
        public List<DeviceInfo> DeviceList { get; private set; } = new List<DeviceInfo>();

        public void Setup(List<DeviceInfo> deviceInfos)
        {
            DeviceList = deviceInfos ?? new List<DeviceInfo>();
        }

        /// <summary>
        /// The i-th status belongs to the i-th device; statuses beyond the list are ignored.
        /// </summary>
        public void UpdateData(List<DeviceStatus> statusList)
        {
            if (statusList == null) return;
            for (int i = 0; i < statusList.Count && i < DeviceList.Count; i++)
            {
                DeviceList[i].Status = statusList[i];
            }
        }
    }
}

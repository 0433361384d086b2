namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// One row of the device status list: the device's name, type name, address and its last status.
    /// </summary>
    public class DeviceInfo
    {
        public string Name { get; set; }
        public string DevType { get; set; }
        public string Address { get; set; }
        public DeviceStatus Status { get; set; }
    }
}

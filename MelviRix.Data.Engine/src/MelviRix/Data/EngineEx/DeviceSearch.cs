/*
 * Wraps the device search of one Modbus device type. The constructor finds the type by name and
 * creates a device comm from the driver named in options01. The search methods forward to that
 * comm and return false, or an empty list, when none was created. StartSearch begins a search, and
 * StopSearch collects the devices found so far.
 */
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.Test.Base;

namespace MelviRix.Data.EngineEx
{
    public class DeviceSearch
    {
        // ==================== Fields ====================
        public string DevTypeName { get; private set; }

        private IDeviceComm dev = null;

        // ==================== Constructor & Destructor ====================
        public DeviceSearch(string devTypeName)
        {
            ModbusDeviceInfo info = DeviceHelper.ModbusDevices.Where(d => d.description.devName == devTypeName).FirstOrDefault<ModbusDeviceInfo>();
            // dev and DevTypeName are set only when the matching entry has both a device name and
            // a driver name.
            if (info.description.devName != null && info.description.options01 != null)
            {
                string driverName = info.description.options01;
                dev = DriverHelper.CreateDeviceComm(driverName);
                DevTypeName = devTypeName;
            }
        }

        // ==================== Public Methods ====================
        public bool CanSearch()
        {
            bool ret = false;
            if (dev != null)
            {
                ret = dev.CanSearchDevice();
            }
            return ret;
        }

        public bool StartSearch()
        {
            bool ret = false;
            if (dev != null)
            {
                ret = dev.SearchDevices();
            }
            return ret;
        }

        /// <summary>
        /// foundDevs is never null, and the result is true whenever a comm exists, even if nothing
        /// was found.
        /// </summary>
        public bool StopSearch(out List<DeviceBasicInfo> foundDevs)
        {
            bool ret = false;
            if (dev != null)
            {
                foundDevs = dev.GetSearchedDevices();
                ret = true;
            }
            else
            {
                foundDevs = new List<DeviceBasicInfo>();
            }
            return ret;
        }

    }
}

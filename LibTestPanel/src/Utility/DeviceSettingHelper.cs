/*
 * Builds an OsciDevice by parsing a DeviceSetting's ext data, and returns null when the setting or
 * its ext data is missing or its ID is -1.
 */
using MelviRix.Data.Core;
using MelviRix.Osci;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel.Utility
{
    public static class DeviceSettingHelper
    {
        public static OsciDevice ExtractOsciDevice(DeviceSetting deviceSetting)
        {
            OsciDevice dev = null;

            if (deviceSetting != null && deviceSetting.ext != null && deviceSetting.ID != -1)
            {
                dev = new OsciDevice();
                dev.Parse(deviceSetting.ext);
            }

            return dev;
        }
    }
}

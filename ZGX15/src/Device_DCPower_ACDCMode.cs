using MelviRix.DriverEx;

namespace MelviRix.Driver
{
    /// <summary>
    /// AC/DC mode codes the bench routines pass to SetPowerACDCMode by a cast to ACDCMode, so the
    /// values are those of ACDCMode: AC, DC, and COMPOSITE for both outputs.
    /// </summary>
    internal enum Device_DCPower_ACDCMode
    {
        DEVICE_DCPOWER_ACDCMODE_AC = ACDCMode.AC,
        DEVICE_DCPOWER_ACDCMODE_DC = ACDCMode.DC,
        DEVICE_DCPOWER_ACDCMODE_COMPOSITE = ACDCMode.AC_DC,
    }
}

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Communication types at the head of a device address ("USB,{...}"; see DeviceHelper).
    /// </summary>
    public static class DeviceAddressType
    {
        public const string DEV_ADRS_TYPE_USB = "USB";
    }
}

namespace MelviRix.Data.Core
{
    /// <summary>
    /// Channel type codes by measured quantity, as the numbers ChannelInfo.type holds.
    /// </summary>
    internal static class Constants
    {
        internal static class ChannelType
        {
            // A voltage reading is a floating-point value.
            public const int Voltage = (int)MelviRix.Data.Core.ChannelType.Float;
        }
    }
}

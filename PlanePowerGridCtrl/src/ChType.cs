using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    /// <summary>
    /// Channel-type codes the driver writes into ChannelInfo.type (values of ChannelType).
    /// </summary>
    internal static class ChType
    {
        /// <summary>
        /// 16-bit digital input: an unsigned 16-bit channel.
        /// </summary>
        public const int CHT_DI16 = (int)ChannelType.UShort;
    }
}

/*
 * Adds driver-level calls to the test server: Setup builds a fresh DeviceBase and gives it the
 * channel tags, and ReadChannelInfo reads that device's channels back, so Setup must run first.
 */
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Driver;

namespace Tests.Shared
{
    /// <summary>
    /// What Driver.Tests adds to the shared ServerDomain (../Shared/ServerDomain.cs).
    /// </summary>
    public partial class ServerDomain
    {
        public bool Setup(string driverName, string[] channelTags)
        {
            // Tags are numbered from 1 in order; null tags give no channels.
            var channels = (channelTags ?? new string[0]).Select((t, i) => new ChannelInfo() { no = i + 1, tagNo = t }).ToList();
            device = new DeviceBase();
            return device.Setup(new CommParam(), driverName, channels);
        }

        public string[] ReadChannelInfo()
        {
            System.Collections.Generic.List<ChannelInfo> channels;
            return device.ReadChannelInfo(out channels) ? channels.Select(c => c.no + ":" + c.tagNo).ToArray() : null;
        }
    }
}

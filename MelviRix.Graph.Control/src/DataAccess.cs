/*
 * Maps one-based tag numbers to a provider's zero-based channels, and reads a channel's data or
 * limits, falling back to defaults when the tag has no channel.
 */
using MelviRix.Data.Core;
using MelviRix.Graph.Core;

namespace MelviRix.Graph.Control
{
	/// <summary>
	/// Extended data access functions
	/// </summary>
	public class DataAccess
	{
		/// <summary>
		/// Access to data acquisition channel
		/// </summary>
		public static IChannel GetChannel(IDataProvider provider, int tag)
		{
			IChannel channel = null;
			// Tags run from 1 to TagNum, so tag 1 maps to channel 0; tag 0, TagNum + 1 or a null
			// provider give null.
			if (provider != null && tag >= 1 && tag <= provider.TagNum)
			{
				channel = provider.GetChannel(tag - 1);
			}

			return channel;
		}

		public static void GetChannelInfo(IDataProvider provider, int tag, out double min, out double max, out string unit)
		{
			// Without a channel, the range is 0 to 100 and the unit is empty.
			unit = "";
			min = 0;
			max = 100;
			IChannel channel = GetChannel(provider, tag);
			if (channel != null)
			{
				unit = channel.GetUnit();
				min = channel.GetTagInfo().channelInfo.min;
				max = channel.GetTagInfo().channelInfo.max;
			}
		}

		public static void GetChannelData(IDataProvider provider, int tag, out double value, out DataStatus status, out byte alarm)
		{
			// Without a channel, the value is 0 with Error status and no alarm.
			value = 0; status = DataStatus.Error; alarm = 0;
			IChannel channel = GetChannel(provider, tag);
			if (channel != null)
			{
				channel.GetData(out value, out status, out alarm);
			}
		}

	}
}

/*
 * Reads sample no of the channel at tagIndex in provider into value, status and alarm. NaN,
 * no-data status and alarm 0 are preset, so those are the results when GetChannel returns null.
 */
using System;

using MelviRix.Data.Core;

namespace MelviRix.Math
{
    partial class CombinedDataProviderAccess
    {
        // チャンネルのデータ取得
        private static void GetChData(IDataProvider provider, int tagIndex, long no, out double value, out DataStatus stat, out byte alarm)
        {
            // A missing channel reads as no data.
            value = double.NaN;
            stat = DataStatus.STATUS_NoData;
            alarm = 0;
            IChannel channel = provider.GetChannel(tagIndex);
            if (channel != null)
            {
                // As out parameters, all three outputs are replaced by whatever the channel's
                // GetData writes.
                channel.GetData(no, out value, out stat, out alarm);
            }
        }
    }
}

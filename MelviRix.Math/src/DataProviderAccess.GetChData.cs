/*
 * Reads sample no of the given channel into value, status and alarm. A null channel leaves the
 * preset NaN, STATUS_NoData and alarm 0.
 */
using System;

using MelviRix.Data.Core;

namespace MelviRix.Math
{
    public partial class DataProviderAccess
    {
        // チャンネルのデータ取得
        private static void GetChData(IChannel channel, long no, out double value, out DataStatus stat, out byte alarm)
        {
            // A missing channel reads as no data.
            value = double.NaN;
            stat = DataStatus.STATUS_NoData;
            alarm = 0;
            if (channel != null)
            {
                // GetData's out parameters replace all three presets.
                channel.GetData(no, out value, out stat, out alarm);
            }
        }
    }
}

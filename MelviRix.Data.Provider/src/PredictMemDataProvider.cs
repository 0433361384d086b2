/*
 * Builds a memory data provider that wraps each created channel in PredictWrapperChannel. It
 * reports the furthest next data number across channels, using each channel's predicted next
 * number when the channel offers one.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    public class PredictMemDataProvider : MemDataProvider, IPredictDataProvider
    {
        public PredictMemDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval,
            int maxDataNum = 10000, bool dataStatusExist = true, bool fastMode = false)
            : base(tags, originNo, originTime, interval, maxDataNum, dataStatusExist, fastMode)
        {
        }

        /// <summary>
        /// Channels for which CreateChannel returns null are skipped, so the list can be shorter
        /// than tags.
        /// </summary>
        protected override void CreateChannels(List<TagInfo> tags, long originNo, DateTime originTime, double interval,
            int maxDataNum, bool dataStatusExist = true, bool fastMode = false)
        {
            channels = new List<IChannel>();
            foreach (TagInfo info in tags)
            {
                IChannel channel = CreateChannel(info, originNo, originTime, interval, maxDataNum, dataStatusExist, fastMode);
                if (channel != null)
                {
                    channels.Add(new PredictWrapperChannel(channel, false));
                }
            }
        }

        /// <summary>
        /// Takes the largest next number over all channels, using GetPredictNextNo for
        /// IPredictChannel channels and GetNextNo for the rest. It returns 0 when there are no
        /// channels and is never below 0; e.g. channels reporting 120 and 135 give 135.
        /// </summary>
        public long NextPredictDataNo
        {
            get
            {
                long max = 0;
                if (channels != null)
                {
                    foreach (IChannel c in channels)
                    {
                        if (c is IPredictChannel)
                        {
                            long no = ((IPredictChannel)c).GetPredictNextNo();
                            if (no > max)
                                max = no;
                        }
                        else
                        {
                            long no = c.GetNextNo();
                            if (no > max)
                                max = no;
                        }
                    }
                }

                return max;
            }
        }
    }
}

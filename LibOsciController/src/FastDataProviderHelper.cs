/*
 * Collects the scale and offset of each channel in a data provider into two parallel lists, with
 * one entry per tag index from 0 to TagNum - 1. Entry i in each list therefore matches channel i
 * of the provider, which is how OsciController reports metadata.
 */
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Osci
{
    public class FastDataProviderHelper
    {
        public static List<double> GetChScales(IDataProvider provider)
        {
            List<double> scales = new List<double>();

            for (int i = 0; i < provider.TagNum; i++)
            {
                FastChannelData ch = provider.GetChannel(i) as FastChannelData;
                scales.Add(ch.Scale);
            }

            return scales;
        }

        public static List<double> GetChOffsets(IDataProvider provider)
        {
            List<double> offsets = new List<double>();

            for (int i = 0; i < provider.TagNum; i++)
            {
                FastChannelData ch = provider.GetChannel(i) as FastChannelData;
                offsets.Add(ch.Offset);
            }

            return offsets;
        }
    }
}

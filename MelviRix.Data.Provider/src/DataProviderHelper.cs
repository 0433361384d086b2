/*
 * Static helpers around IDataProvider. They test whether a provider is ready, copy a clamped range
 * of records into one scan buffer, and build a MemDataProvider from channel descriptions with a
 * capacity from CalcMaxDataNum. They also do time arithmetic with intervals given in seconds.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// IDataProviderに対するヘルパークラス
    /// </summary>
    public class DataProviderHelper
    {
        public static bool IsDataProviderReady(IDataProvider provider)
        {
            // A provider counts as ready only when it exists and its OriginNo is not negative.
            return (provider != null && provider.OriginNo >= 0);
        }

        public static byte[] MakeScanData(IDataProvider provider, long dataNo)
        {
            return provider.GetScanData(dataNo);
        }

        /// <summary>
        /// A start or end of -1 means the first or last stored record. startNo is raised to
        /// originNo, and the range is cut to maxReqNum by lowering endNo. With origin 100, last
        /// 199, both -1 and maxReqNum 50, the result covers 100 to 149. The adjusted bounds are
        /// written back even when null is returned.
        /// </summary>
        public static byte[] MakeScanData(IDataProvider provider, ref long startNo, ref long endNo, int maxReqNum = int.MaxValue)
        {
            long originNo;
            long lastNo;
            provider.GetDataRange(out originNo, out lastNo);

            if (startNo == -1)
            {
                startNo = originNo;
            }
            if (startNo < originNo)
            {
                startNo = originNo;
            }
            if (endNo == -1)
            {
                endNo = lastNo;
            }
            // endNo is never lowered to lastNo here, so an end past the stored data makes the
            // check below fail.
            if (endNo - startNo + 1 > maxReqNum)
            {
                endNo = startNo + maxReqNum - 1;
            }
            byte[] data = null;
            // endNo may equal lastNo, the last stored record, and not beyond it.
            // Returns null when the range is empty or inverted.
            if (startNo >= originNo && startNo <= lastNo && endNo >= originNo && endNo <= lastNo && endNo >= startNo)
            {
                int recSize = provider.GetScanSize();
                int num = (int)(endNo - startNo + 1);
                data = new byte[recSize * num];
                for (int i = 0; i < num; i++)
                {
                    // Each record is copied at i * recSize, so every record's scan data must be
                    // exactly GetScanSize bytes long.
                    Buffer.BlockCopy(provider.GetScanData(startNo + i), 0, data, i * recSize, recSize);
                }
            }
            return data;
        }

        public static IDataProvider ConstructDataProvider(DateTime originTime, TimeSpan interval, List<ChannelInfo> channels, long originNo = 0)
        {
            /* いったんここはdispChs データの保持に使用しているTagInfoは仮想のもの。修正が必要な場合はここを修正すること */
            List<TagInfo> tags = new List<TagInfo>();
            for (int i = 0; i < channels.Count; i++)
            {
                ChannelInfo channel = channels[i];
                // Each channel becomes one tag whose data type is derived from the channel type
                // through ChannelTypeConvertor.
                TagInfo tag = new TagInfo()
                {
                    channelInfo = channel,
                    index = (short)i,
                    devIndex = 0,
                    devChNo = channel.no,
                    dataType = (int)ConvertTo((ChannelType)channel.type),
                    tagNo = channel.tagNo,
                    tagComment = channel.tagComment,
                    decimalPoint = (short)channel.decimalPoint,
                };
                tags.Add(tag);
            }
            var dataNum = CalcMaxDataNum(interval.TotalSeconds);
            // The capacity depends on the interval through CalcMaxDataNum.
            return new MemDataProvider(tags, originNo, originTime, interval.TotalSeconds, dataNum);
        }

        public static IDataProvider ConstructDataProvider(List<ChannelInfo> channels, double interval)
        {
            List<TagInfo> tags = new List<TagInfo>();
            for (int i = 0; i < channels.Count; i++)
            {
                ChannelInfo channel = channels[i];
                TagInfo tag = new TagInfo()
                {
                    channelInfo = channel,
                    index = (short)i,
                    devIndex = 0,
                    devChNo = channel.no,
                    dataType = (int)ConvertTo((ChannelType)channel.type),
                    tagNo = channel.tagNo,
                    tagComment = channel.tagComment,
                    decimalPoint = (short)channel.decimalPoint,
                };
                tags.Add(tag);
            }
            var dataNum = CalcMaxDataNum(interval);
            return new MemDataProvider(tags, dataNum);
        }

        public static int CalcMaxDataNum(double interval, double timeSpan = 30)
        {
            int count = 0;
            if (interval > 0)
            {
                /* １インターバル当たりのデータ数。30秒送りに対して、最低1,000、最大100,000である。 */
                count = (int)((double)timeSpan / interval);
                // The count of intervals in timeSpan seconds is clamped to 1000 to 100000.
                // Interval 0.001 gives 30000, interval 1 gives 30 raised to 1000, and a
                // non-positive interval gives 100000.
                count = count < 1000 ? 1000 : count;
                count = count > 100000 ? 100000 : count;
            }
            else
            {
                count = 100000;
            }
            return count;
        }

        public static DateTime AddInterval(DateTime time, double interval)
        {
            // Seconds become ticks at 10^7 per second, so 0.25 s is 2,500,000 ticks.
            return time.AddTicks((long)Math.Round(interval * 1000 * 10000));
        }

        public static DateTime AddInterval(DateTime time, double interval, int count)
        {
            // The count multiplies before rounding, so rounding happens once rather than once per
            // step.
            return time.AddTicks((long)Math.Round(interval * 1000 * 10000 * count));
        }

        public static DateTime CalcIntegralTime(DateTime time, double sampleInterval)
        {
            DateTime dayTopTime = new DateTime(time.Year, time.Month, time.Day, 0, 0, 0);
            TimeSpan ts = time - dayTopTime;
            // This finds the first instant at or after time that is a whole number of
            // sampleInterval seconds past the same day's midnight. For example, 10:00:07 with 5 s
            // gives 10:00:10, and a time already on a boundary stays unchanged.
            DateTime integralTime = dayTopTime.AddSeconds(Math.Ceiling(ts.TotalSeconds / sampleInterval) * sampleInterval);
            // This catches floating-point results that land just before time.
            if (integralTime < time)
            {
                integralTime = integralTime.AddSeconds(sampleInterval);
            }
            return integralTime;
        }

        /// <summary>
        /// チャネルタイプをデータタイプに変換する
        /// </summary>
        /// <param name="chType"></param>
        /// <returns></returns>
        private static DataType ConvertTo(ChannelType chType)
        {
            int dataType;
            ChannelTypeConvertor.ConvertChTypeToDataType((int)chType, out dataType);
            return (DataType)dataType;
        }
    }
}

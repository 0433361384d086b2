/*
 * Gives expression functions access to the tags of a single data provider, where a tag index is
 * the provider's own channel index. A name resolves through a dictionary of tag numbers and tag
 * comments built in the constructor. Newest reads use record NextNo - 1 and previous reads use
 * NextNo - 2. Every read checks the index with CheckTagIndex first.
 */
using System;
using System.Collections.Generic;

using MelviRix.Data.Core;

namespace MelviRix.Math
{
    public partial class DataProviderAccess : MelviRix.Math.IDataAccess
    {
        private IDataProvider provider;
        /// <summary>
        /// Keyed by tag number and by tag comment; for a repeated key, the first tag registered
        /// keeps it.
        /// </summary>
        private Dictionary<string, MelviRix.Data.Core.TagInfo> tagDic = new Dictionary<string, MelviRix.Data.Core.TagInfo>();
        public DataProviderAccess(IDataProvider provider)
        {
            this.provider = provider;

            // エイリアス(タグ番号)で登録
            if (this.provider.Tags != null)
                this.provider.Tags.ForEach(t =>
                {
                    if (!tagDic.ContainsKey(t.tagNo))
                    {
                        tagDic.Add(t.tagNo, t);
                    }
                });

            // タグコメントでも登録
            if (this.provider.Tags != null)
                this.provider.Tags.ForEach(t =>
                {
                    // Runs after the tag-number pass, so a comment equal to some tag's number is
                    // skipped and that number keeps its own tag. Example: tag A has number "T1"
                    // and comment "Flow", and tag B has number "Flow"; "Flow" resolves to B.
                    if (!tagDic.ContainsKey(t.tagComment))
                    {
                        tagDic.Add(t.tagComment, t);
                    }
                });
        }

        public double GetInterval()
        {
            return provider.Interval;
        }

        public int GetTagIndex(string tagNo)
        {
            int tagIndex = -1;
            if (provider != null)
            {
                MelviRix.Data.Core.TagInfo tag = null;
                // A name that isn't registered returns -1, which GetNewestTagData and
                // GetPreTagData reject as out of range and turn into NaN.
                if (tagDic.TryGetValue(tagNo, out tag) && tag != null)
                {
                    tagIndex = tag.index;
                }
            }
            return tagIndex;
        }

        public DateTime GetNewestDataTime()
        {
            // Stays DateTime.MinValue when GetTime fails for the newest record.
            DateTime dt = DateTime.MinValue;
            DateTime retDt;
            if (provider.GetTime(provider.NextNo - 1, out retDt))
                dt = retDt;
            return dt;
        }

        public double GetNewestTagData(int tagIndex)
        {
            double value = double.NaN;
            DataStatus stat = DataStatus.Valid;
            byte alarm = 0;

            if (CheckTagIndex(provider, tagIndex))
            {
                GetChData(provider.GetChannel(tagIndex), provider.NextNo - 1, out value, out stat, out alarm);
                // The raw value and its status are combined by DataHelper.GetRealValue. When the
                // index check fails, the result stays NaN.
                value = DataHelper.GetRealValue(value, stat);
            }

            return value;
        }

        public double GetPreTagData(int tagIndex)
        {
            double value = double.NaN;
            DataStatus stat = DataStatus.Valid;
            byte alarm = 0;
            if (CheckTagIndex(provider, tagIndex))
            {
                // Reads two records before NextNo, the one before the newest; an out-of-range
                // index returns NaN.
                GetChData(provider.GetChannel(tagIndex), provider.NextNo - 2, out value, out stat, out alarm);
                if (stat != DataStatus.Valid)
                {
                    value = double.NaN;
                }
            }
            return value;
        }

        public double GetNewestTagAlarm(int tagIndex = -1, int level = -1)
        {
            double value = double.NaN;
            DataStatus stat = DataStatus.Valid;
            byte alarm = 0;

            bool bAlarm = false;
            // Level -1 tests the four low bits (0x0f); level n tests only bit n, so level 3 gives
            // mask 8.
            int alarmLevel = level < 0 ? 0x0f : 1 << level;
            if (provider != null)
            {
                // Any index outside 0..TagNum-1 switches to the scan of every tag, which stops at
                // the first matching alarm. This includes the default -1.
                if (CheckTagIndex(provider, tagIndex))
                {
                    GetChData(provider.GetChannel(tagIndex), provider.NextNo - 1, out value, out stat, out alarm);
                    bAlarm = (alarm & alarmLevel) > 0;    // ($2)越上限、($4)越下限、($8)警報停止
                }
                else
                {
                    for (int i = 0; i < provider.TagNum && !bAlarm; i++)
                    {
                        GetChData(provider.GetChannel(i), provider.NextNo - 1, out value, out stat, out alarm);
                        bAlarm = (alarm & alarmLevel) > 0;    // ($2)越上限、($4)越下限、($8)警報停止
                    }
                }
            }
            // Returns 1 when a masked alarm bit is set and 0 otherwise, including when provider is
            // null.
            return bAlarm ? 1 : 0;
        }

        //-------------------------------------------------------------------------

        // プライベート関数群        
        private static bool CheckTagIndex(IDataProvider provider, int tagIndex)
        {
            // Fails for a null provider or an index outside 0..TagNum-1; for example, with TagNum
            // 4, the indexes -1 and 4 both fail.
            return provider != null && tagIndex >= 0 && tagIndex < provider.TagNum;
        }
    }
}

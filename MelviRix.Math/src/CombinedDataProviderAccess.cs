/*
 * Presents a measurement data provider and a math data provider to expression functions as one tag
 * index space. Measurement tags keep their own indexes, and math tags follow them, shifted by the
 * measurement provider's tag count taken at construction. Names resolve through two lookup
 * dictionaries that are filled once in the constructor. Every read maps a combined index back to a
 * provider and a local index with GetDataProviderAndIndex. Newest and previous reads take their
 * record numbers from the math provider's NextNo, for tags of both providers.
 */
using System;
using System.Collections.Generic;

using MelviRix.Data.Core;

namespace MelviRix.Math
{
    partial class CombinedDataProviderAccess : MelviRix.Math.IDataAccess
    {
        private IDataProvider _measDataProvider;
        private IDataProvider _mathDataProvider;
        /// <summary>
        /// Measurement tag count, captured once in the constructor; a combined index at or above it
        /// is a math tag. With 8 measurement tags, math tag 2 has combined index 10.
        /// </summary>
        private int _mathTagIndexOffset;

        private Dictionary<string, MelviRix.Data.Core.TagInfo> _measTagDict = new Dictionary<string, MelviRix.Data.Core.TagInfo>();
        private Dictionary<string, MelviRix.Data.Core.TagInfo> _mathTagDict = new Dictionary<string, MelviRix.Data.Core.TagInfo>();

        public CombinedDataProviderAccess(IDataProvider measDataProvider, IDataProvider mathDataProvider)
        {
            _measDataProvider = measDataProvider;
            _mathDataProvider = mathDataProvider;
            _mathTagIndexOffset = measDataProvider.TagNum;

            // タグを登録
            if (_measDataProvider.Tags != null)
                _measDataProvider.Tags.ForEach(t =>
                {
                    // A tag number repeated within one provider keeps the first tag in list order,
                    // because existing keys are skipped rather than overwritten.
                    if (!_measTagDict.ContainsKey(t.tagNo))
                    {
                        _measTagDict.Add(t.tagNo, t);
                    }
                });
            if (_mathDataProvider.Tags != null)
                _mathDataProvider.Tags.ForEach(t =>
                {
                    if (!_mathTagDict.ContainsKey(t.tagNo))
                    {
                        _mathTagDict.Add(t.tagNo, t);
                    }
                });

            // TAGNOがない場合、TAGCOMMENTをTAGNOとして扱う
            if (_measDataProvider.Tags != null)
                _measDataProvider.Tags.ForEach(t =>
                {
                    // This pass runs after the tag-number passes, so a comment equal to an
                    // existing tag number is skipped. Example: tag A has number "T1" and comment
                    // "Flow", and tag B has number "Flow"; "Flow" resolves to B.
                    if (!_measTagDict.ContainsKey(t.tagComment))
                    {
                        _measTagDict.Add(t.tagComment, t);
                    }
                });
            if (_mathDataProvider.Tags != null)
                _mathDataProvider.Tags.ForEach(t =>
                {
                    if (!_mathTagDict.ContainsKey(t.tagComment))
                    {
                        _mathTagDict.Add(t.tagComment, t);
                    }
                });
        }
        public double GetInterval()
        {
            return _measDataProvider.Interval;
        }

        public DateTime GetNewestDataTime()
        {
            DateTime dt = DateTime.MinValue;
            DateTime retDt;
            // Falls back to DateTime.MinValue when the measurement provider has no time for the
            // newest record number.
            if (_measDataProvider.GetTime(GetCurrentDataNo(), out retDt))
                dt = retDt;
            return dt;
        }

        public double GetNewestTagAlarm(int tagIndex = -1, int level = -1)
        {
            double value = double.NaN;
            DataStatus stat = DataStatus.Valid;
            byte alarm = 0;

            bool bAlarm = false;
            // Bit mask tested against the alarm byte. Level -1 tests the four low bits (0x0f); any
            // other level tests only that bit, so level 2 gives 1 << 2 = 4.
            int alarmLevel = level < 0 ? 0x0f : 1 << level;
            long no = GetCurrentDataNo();
            if (tagIndex > -1)
            {
                // 特定のタグ番号
                IDataProvider provider = null;
                int i = 0;
                GetDataProviderAndIndex(tagIndex, out provider, out i);
                // The local index can't be negative here, because tagIndex > -1 on this path, so
                // only the upper bound is checked.
                if (i < provider.TagNum)
                {
                    GetChData(provider, i, no, out value, out stat, out alarm);
                    bAlarm = (alarm & alarmLevel) > 0;
                }
            }
            else
            {
                // Scans measurement tags, then math tags. The inner loop condition stops at the
                // first tag whose alarm byte has a masked bit. Once bAlarm is true, the second
                // provider's loop runs zero times.
                foreach (var provider in new IDataProvider[] { _measDataProvider, _mathDataProvider })
                {
                    for (int i = 0; i < provider.TagNum && !bAlarm; i++)
                    {
                        GetChData(provider, i, no, out value, out stat, out alarm);
                        bAlarm = (alarm & alarmLevel) > 0;    // ($2)越上限、($4)越下限、($8)警報停止
                    }
                }
            }
            // Returned as 1 or 0 in a double so it can be used directly inside an expression.
            return bAlarm ? 1 : 0;
        }

        public double GetNewestTagData(int tagIndex)
        {
            double value = double.NaN;
            IDataProvider provider = null;
            int i = 0;
            GetDataProviderAndIndex(tagIndex, out provider, out i);
            // A -1 from GetTagIndex maps to the measurement provider with local index -1. It is
            // rejected here, so the result stays NaN.
            if (i >= 0 && i < provider.TagNum)
            {
                long no = GetCurrentDataNo();
                DataStatus stat = DataStatus.Valid;
                byte alarm = 0;
                GetChData(provider, i, no, out value, out stat, out alarm);
                // The newest value passes through DataHelper.GetRealValue with its status.
                // GetPreTagData differs: it only turns a non-Valid status into NaN.
                value = DataHelper.GetRealValue(value, stat);
            }
            return value;
        }

        public double GetPreTagData(int tagIndex)
        {
            double value = double.NaN;
            IDataProvider provider = null;
            int i = 0;
            GetDataProviderAndIndex(tagIndex, out provider, out i);
            if (i >= 0 && i < provider.TagNum)
            {
                // One record before the newest, which is the math provider's NextNo - 2.
                long no = GetCurrentDataNo() - 1;
                DataStatus stat = DataStatus.Valid;
                byte alarm = 0;
                GetChData(provider, i, no, out value, out stat, out alarm);
                if (stat != DataStatus.Valid)
                {
                    value = double.NaN;
                }
            }
            return value;
        }

        public int GetTagIndex(string tagNo)
        {
            int tagIndex = -1;
            if (_measDataProvider != null && _mathDataProvider != null)
            {
                MelviRix.Data.Core.TagInfo t = null;
                // Measurement names are checked first, so a name present in both providers
                // resolves to the measurement tag. A name in neither returns -1.
                if (_measTagDict.TryGetValue(tagNo, out t) && t != null)
                    tagIndex = t.index;
                else if (_mathTagDict.TryGetValue(tagNo, out t) && t != null)
                    tagIndex = t.index + _mathTagIndexOffset;
            }
            return tagIndex;
        }

        //----------------------------------------------------------------------------
        // 関数群

        // 最新位置
        private long GetCurrentDataNo()
        {
            // The newest record number comes from the math provider and is used for measurement
            // tags too.
            return _mathDataProvider.NextNo - 1;
        }

        // データプロバイダの取得
        private void GetDataProviderAndIndex(int tagIndex, out IDataProvider dataProvider, out int realTagIndex)
        {
            // With offset 8, tagIndex 3 gives measurement index 3 and tagIndex 10 gives math index
            // 2. A negative tagIndex goes to the measurement provider unchanged, and callers check
            // the range.
            if (tagIndex < _mathTagIndexOffset)
            {
                // 計測タグ
                dataProvider = _measDataProvider;
                realTagIndex = tagIndex;
                return;
            }
            // 演算タグ
            dataProvider = _mathDataProvider;
            realTagIndex = tagIndex - _mathTagIndexOffset;
        }
    }
}

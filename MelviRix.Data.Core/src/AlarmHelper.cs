/*
 * Turns per-sample alarm bytes from a data provider into alarm records. AddAlarms walks each
 * sample number and tag and, for each of the NUM_Alarm levels, calls GetAlarm, which opens a
 * record when that level's bit rises and closes the open one when it falls. Open records live in
 * the caller's ongoing list, found through GetAlarmOnGoing. That list must be kept between calls,
 * or an alarm still active in the next range is opened a second time. ByAlarmTime orders records,
 * and GetAlarmTypeLable gives short display labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Data.Core
{
    public class AlarmHelper
    {
        /// <summary>
        /// NumAlarm of DPM (4)
        /// </summary>
        public const int NUM_Alarm = 4;

        public const UInt16 MASK_Alarm = 0xFF;


        /// <summary>
        /// Any AlarmType without a case here leaves the label empty.
        /// </summary>
        public static string GetAlarmTypeLable(AlarmType type)
        {
            string str = "";
            switch (type)
            {
                case AlarmType.High:
                    str = "H";
                    break;
                case AlarmType.Low:
                    str = "L";
                    break;
                case AlarmType.DifferenceHigh:
                    str = "dH";
                    break;
                case AlarmType.DifferenceLow:
                    str = "dL";
                    break;
                case AlarmType.RateHigh:
                    str = "RH";
                    break;
                case AlarmType.RateLow:
                    str = "RL";
                    break;
                case AlarmType.DelayHigh:
                    str = "tH";
                    break;
                case AlarmType.DelayLow:
                    str = "tL";
                    break;
                case AlarmType.PvHigh:
                    str = "PVH";
                    break;
                case AlarmType.PvLow:
                    str = "PVL";
                    break;
                case AlarmType.DevHigh:
                    str = "DVH";
                    break;
                case AlarmType.DevLow:
                    str = "DVL";
                    break;
                case AlarmType.DevHighLow:
                    str = "DVO";
                    break;
                case AlarmType.DevWithin:
                    str = "DVI";
                    break;
                case AlarmType.SpHigh:
                    str = "SPH";
                    break;
                case AlarmType.SpLow:
                    str = "SPL";
                    break;
                case AlarmType.OutHigh:
                    str = "OTH";
                    break;
                case AlarmType.OutLow:
                    str = "OTL";
                    break;
                case AlarmType.Etc:
                    str = "ETC";
                    break;
            }
            return str;
        }


        /// <summary>
        /// Scans samples from startNo up to but not including endNo, and returns true if any alarm
        /// opened or closed. begin and total only drive progress: numProgress starts at begin and
        /// rises once per sample, and every 1000th value reports numProgress/total as a percent.
        /// For example, begin 0 and total 5000 report 20 after the 1000th sample.
        /// </summary>
        public static bool AddAlarms(ref SortedSet<AlarmInfo> alarmList, ref List<AlarmInfo> alarmOnGoingList, IDataProvider provider, long startNo, long endNo, long begin = 0, long total = 0, Action<int> reportProgressFunc = null)
        {
            bool ret = false;
            long numProgress = begin;
            for (long i = startNo; i < endNo; i++)
            {
                for (int j = 0; j < provider.TagNum; j++)
                {
                    byte alarm;
                    provider.GetAlarm(j, i, out alarm);

                    DateTime time = DateTime.MinValue;
                    // GetTime takes only the sample number, so every tag of one sample gets the
                    // same time stamp.
                    provider.GetTime(i, out time);

                    // Each level is one bit of the alarm byte and is tracked on its own, so one
                    // sample can open one level and close another.
                    for (int alarmLevel = 1; alarmLevel <= NUM_Alarm; alarmLevel++)
                    {
                        bool changed = false;
                        var alarmInfo = GetAlarm(i, provider.Interval, alarm, alarmLevel, provider.Tags[j], time, ref alarmOnGoingList, out changed);

                        ret |= changed;

                        if (alarmInfo != null)
                        {
                            alarmList.Add(alarmInfo);

                            if (ret == false)
                            {
                                ret = true;
                            }
                        }
                    }
                }

                numProgress++;

                if (reportProgressFunc != null && numProgress % 1000 == 0)
                {
                    reportProgressFunc((int)(numProgress * 1.0 / total * 100.0));
                }
            }

            return ret;
        }

        /// <summary>
        /// Acts as an edge detector for one level of one tag. A set bit with no open record creates
        /// a record, registers it and returns it. A set bit with an open record returns null. A
        /// clear bit with an open record stamps its off time and sample number, drops it from the
        /// ongoing list and sets alarmChanged. The closed record is still the object that AddAlarms
        /// added to its result set.
        /// </summary>
        public static AlarmInfo GetAlarm(long dataNo, double interval, byte alarm, int alarmLevel, TagInfo tagInfo, DateTime alarmTime, ref List<AlarmInfo> alarmOnGoingList, out bool alarmChanged)
        {
            AlarmInfo retInfo = null;

            alarmChanged = false;

            // Level n tests bit n-1: with alarm 0x05, levels 1 (mask 0x01) and 3 (mask 0x04) are
            // set and levels 2 and 4 are clear.
            byte mask = (byte)(1 << (alarmLevel - 1));

            var alarmOnGoingInfo = GetAlarmOnGoing(alarmOnGoingList, tagInfo, alarmLevel);

            if ((alarm & mask) > 0)
            {
                if (alarmOnGoingInfo == null)
                {
                    // The type is read from the channel's alarm slot for this level, so alarmTypes
                    // needs at least alarmLevel entries.
                    retInfo = new AlarmInfo(tagInfo, dataNo, interval, alarmLevel, (AlarmType)tagInfo.channelInfo.alarmTypes[alarmLevel - 1], alarmTime);
                    alarmOnGoingList.Add(retInfo);
                }
            }
            else if (alarmOnGoingInfo != null)
            {
                alarmOnGoingInfo.AlarmOnGoing = false;
                alarmOnGoingInfo.AlarmOffTime = alarmTime;
                alarmOnGoingInfo.AlarmOffDataNo = dataNo;

                alarmOnGoingList.Remove(alarmOnGoingInfo);

                alarmChanged = true;
            }

            return retInfo;
        }

        /// <summary>
        /// Matches open records by channel number and level, not by tag object, so tags sharing a
        /// channel number share one open slot per level. With several matches the latest on time
        /// wins, and an empty list gives null.
        /// </summary>
        public static AlarmInfo GetAlarmOnGoing(List<AlarmInfo> alarmOnGoingList, TagInfo tagInfo, int alarmLevel)
        {
            AlarmInfo retInfo = null;
            if (alarmOnGoingList.Count > 0)
            {
                List<AlarmInfo> resList = alarmOnGoingList.Where(a => a.ChannelNo == tagInfo.channelInfo.no && a.AlarmLevel == alarmLevel).ToList();
                if (resList != null && resList.Count > 0)
                {
                    retInfo = resList.OrderByDescending(a => a.AlarmOnTime).First();
                }
            }
            return retInfo;
        }
    }

    /// <summary>
    /// Puts earlier on times first, breaking ties by earlier off time and then lower level. Open
    /// records keep AlarmOffTime at DateTime.MinValue from the AlarmInfo constructor, so among
    /// alarms starting together the open ones come first.
    /// </summary>
    public class ByAlarmTime : IComparer<AlarmInfo>
    {
        public int Compare(AlarmInfo x, AlarmInfo y)
        {
            int res = 0;
            // 발생시간순, 해제시간순, 레벨순
            if (x.AlarmOnTime < y.AlarmOnTime)
            {
                res = -1;
            }
            else if (x.AlarmOnTime == y.AlarmOnTime)
            {
                if (x.AlarmOffTime < y.AlarmOffTime)
                {
                    res = -1;
                }
                else if (x.AlarmOffTime == y.AlarmOffTime)
                {
                    if (x.AlarmLevel < y.AlarmLevel)
                    {
                        res = -1;
                    }
                    else
                    {
                        res = 1;
                    }
                }
                else
                {
                    res = 1;  // x.offtime > y.offtime
                }
            }
            else
            {
                res = 1; // x.ontime > y.ontime
            }
            return res;
        }
    }
}

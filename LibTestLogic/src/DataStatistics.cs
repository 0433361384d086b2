/*
 * Computes temperature statistics for a recorded test. Samples come from an IDataProvider, and the
 * choice of channels and windows comes from a TempUpTestSetting and a DisplaySetting. The
 * constructor builds an empty per-group, per-channel StatisticResult from the settings and puts
 * the two cursor data numbers in order. GenerateStatisticResult fills that structure with range
 * minima and maxima, cursor readings, ambient readings and steady-state points. The two dictionary
 * methods compute windowed maxima, averages, trough-based reset temperatures and on/off cycle
 * times under Chinese keys, and they swap the setting's StartTime and EndTime for the data-range
 * times until they return. A channel's position inside its group becomes a provider-wide index
 * once the channel counts of the earlier groups are added to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 统计数据
    /// </summary>
    public class DataStatistics
    {
        /// <summary>
        /// Test settings used throughout: groups and channels, stop condition, base temperature,
        /// start and end times and the comment text. Both dictionary methods overwrite StartTime
        /// and EndTime while they run and write the saved values back before returning.
        /// </summary>
        private TempUpTestSetting setting;
        /// <summary>
        /// Sliding window used by ComputeAverage. It is never cleared, so samples from one EMA or
        /// ComputeAverage call carry into the next.
        /// </summary>
        readonly Queue<double> samples = new Queue<double>();
        /// <summary>
        /// Number of samples ComputeAverage averages over. It starts at 5, and EMA replaces it with
        /// its period argument.
        /// </summary>
        private int windowSize = 5;
        /// <summary>
        /// Source of all sample values, data numbers and times. It is assigned in the constructor
        /// after CreateStatisticInfo has run, which does not need it.
        /// </summary>
        private IDataProvider provider = null;
        /// <summary>
        /// Built once by CreateStatisticInfo and then filled field by field in
        /// GenerateStatisticResult, so each call of that method overwrites the values written by
        /// the previous call.
        /// </summary>
        private StatisticResult statisticResult;

        /// <summary>
        /// Inclusive bounds of the analysed data range. After the constructor they hold either the
        /// two given numbers in ascending order or the provider range from OriginNo to NextNo - 1.
        /// </summary>
        private long cursorA = -1;
        private long cursorB = -1;
        /// <summary>
        /// Display state per group and wave. The dictionary methods leave out every channel whose
        /// wave has use set to false, indexing by group and local channel position.
        /// </summary>
        private DisplaySetting displaySetting;

        public DataStatistics(
            TempUpTestSetting testSetting, 
            DisplaySetting displaySetting, 
            IDataProvider provider, 
            long cursorA = -1, 
            long cursorB = -1
        )
        {
            // CreateStatisticInfo reads only the test setting, so it can run before the provider
            // is stored; it also assigns the statisticResult field itself.
            this.displaySetting = displaySetting;
            this.setting = testSetting;
            this.statisticResult = this.CreateStatisticInfo(testSetting);
            this.provider = provider;
            // The cursors are put in order before they are stored. For example, (-1, 50) becomes
            // the whole provider range, and (300, 120) becomes (120, 300).
            CheckCursor(provider, ref cursorA, ref cursorB);
            this.cursorA = cursorA;
            this.cursorB = cursorB;
        }

        /// <summary>
        /// 计算数据统计结果 （标准 最大温度、最大稳态温度等）
        /// </summary>
        /// <returns>数据统计结果</returns>
        public StatisticResult GenerateStatisticResult()
        {
            // For every channel of every group, the cursor range is scanned once for minimum and
            // maximum, and the rest of the entry comes from single samples and the settings.
            // lastGroupChlNum counts the channels of earlier groups, ambient ones included: with
            // groups of 4 and 3 channels, position 2 of the second group reads provider index 6.
            int groupNum = this.statisticResult.statisticGroups.Length;
            int lastGroupChlNum = 0;
            //每组数据
            for (int i = 0; i < groupNum; i++)
            {
                int[] ambientTemperChIndexs = this.statisticResult.statisticGroups[i].ambientTemperChIndexs;
                // Each channel count includes ambient channels, because CreateStatisticInfo
                // creates one entry per configured channel.
                int chlNum = this.statisticResult.statisticGroups[i].statisticChannels.Length;
                //每通道数据
                for (int j = 0; j < chlNum; j++)
                {
                    // The three ambient arrays are sized by the group's ambient count and
                    // reallocated on every call. Ambient channels never write them, so for those
                    // channels they stay all zeros.
                    this.statisticResult.statisticGroups[i].statisticChannels[j].startAmbientTempers = new double[ambientTemperChIndexs.Length];
                    this.statisticResult.statisticGroups[i].statisticChannels[j].endAmbientTempers = new double[ambientTemperChIndexs.Length];
                    this.statisticResult.statisticGroups[i].statisticChannels[j].AmbientTempersOnMaxTemper = new double[ambientTemperChIndexs.Length];
                    //通道index，此index为总index
                    int chIndex = this.statisticResult.statisticGroups[i].statisticChannels[j].chIndex + lastGroupChlNum;
                    //温度
                    double maxTemper = 0.0;
                    long maxTemperNo = -1;
                    double minTemper = 0.0;
                    long minTemperNo = -1;
                    // GetChannelMinMaxData scans cursorA to cursorB inclusive and keeps only
                    // samples whose status is zero; on equal values the earliest sample wins. With
                    // no valid sample, the minimum stays double.MaxValue, the maximum
                    // double.MinValue and both data numbers -1, and these values are stored
                    // unchanged.
                    GetChannelMinMaxData(this.provider, chIndex, this.cursorA, this.cursorB, out minTemperNo, out minTemper, out maxTemperNo, out maxTemper);
                    //赋值
                    this.statisticResult.statisticGroups[i].statisticChannels[j].minTemper = minTemper;
                    // The zero initial values above never reach the result, because the out
                    // parameters are always assigned by GetChannelMinMaxData.
                    this.statisticResult.statisticGroups[i].statisticChannels[j].maxTemper = maxTemper;
                    //小数点
                    this.statisticResult.statisticGroups[i].statisticChannels[j].deciPos = this.provider.Tags[chIndex].decimalPoint;
                    //最大温度时间
                    this.provider.GetTime(maxTemperNo, out this.statisticResult.statisticGroups[i].statisticChannels[j].maxTemperTime);
                    //最小温度时间
                    this.provider.GetTime(minTemperNo, out this.statisticResult.statisticGroups[i].statisticChannels[j].minTemperTime);
                    //现实数据
                    this.statisticResult.statisticGroups[i].statisticChannels[j].startTemper = GetFileData(chIndex, this.cursorA);
                    // The start and end readings come from GetFileData, which returns NaN when the
                    // high byte of the sample status is set. This validity test differs from the
                    // status == 0 test used by the min/max scan.
                    this.statisticResult.statisticGroups[i].statisticChannels[j].endTemper = GetFileData(chIndex, this.cursorB);
                    // The upper limit comes from the terminal's channel when a terminal is
                    // configured, otherwise from the device channel. The settings channel is taken
                    // at the local position j, which is the same position CreateStatisticInfo used
                    // to build the entry.
                    if (setting.Setting.Groups[i].Channels[j].Terminal != null)
                    {
                        // The upper limit is the max of the configured channel description, the
                        // same one CreateStatisticInfo reads the unit from.
                        this.statisticResult.statisticGroups[i].statisticChannels[j].UplimitTemper = setting.Setting.Groups[i].Channels[j].Terminal.Channel.Channel.max;
                    }
                    else
                    {
                        this.statisticResult.statisticGroups[i].statisticChannels[j].UplimitTemper = setting.Setting.Groups[i].Channels[j].Channel.Channel.max;
                    }

                    // The base-temperature flag and value are copied unchanged into every channel
                    // entry, ambient channels included.
                    this.statisticResult.statisticGroups[i].statisticChannels[j].useBaseTemper = this.setting.UseBaseTemperature;
                    this.statisticResult.statisticGroups[i].statisticChannels[j].baseTemper = this.setting.BaseTemperature;
                    //稳态温度
                    this.statisticResult.statisticGroups[i].statisticChannels[j].SteadyStateTempers = this.GenerateSteadyStateTemper(
                        chIndex,
                        this.setting,
                        this.provider,
                        out this.statisticResult.statisticGroups[i].statisticChannels[j].SteadyStateHours,
                        out this.statisticResult.statisticGroups[i].statisticChannels[j].SteadyStateTimes);
                    //环境通道
                    if (ambientTemperChIndexs.Contains(j))
                    {
                        // Ambient channels are only flagged. ambientTemperChIndexs holds local
                        // positions, so the local j is tested directly.
                        this.statisticResult.statisticGroups[i].statisticChannels[j].isAmbientCh = true;
                    }
                    else
                    {
                        // For each other channel, every ambient channel of the group is read at
                        // cursorA, at cursorB and at the data number of this channel's maximum.
                        // lastGroupChlNum is added here because the provider expects the total
                        // index.
                        this.statisticResult.statisticGroups[i].statisticChannels[j].isAmbientCh = false;
                        //环境温度
                        for (int u = 0; u < ambientTemperChIndexs.Length; u++)
                        {
                            this.statisticResult.statisticGroups[i].statisticChannels[j].startAmbientTempers[u] = GetFileData(ambientTemperChIndexs[u] + lastGroupChlNum, this.cursorA);
                            this.statisticResult.statisticGroups[i].statisticChannels[j].endAmbientTempers[u] = GetFileData(ambientTemperChIndexs[u] + lastGroupChlNum, this.cursorB);
                            // Reading the ambient channels at maxTemperNo ties each ambient value
                            // to the moment this channel peaked within the cursor range.
                            this.statisticResult.statisticGroups[i].statisticChannels[j].AmbientTempersOnMaxTemper[u] = GetFileData(ambientTemperChIndexs[u] + lastGroupChlNum, maxTemperNo);
                        }
                    }
                }
                // The offset advances after every group, so the total indexes of later groups stay
                // aligned with the flat channel order of the provider.
                lastGroupChlNum = lastGroupChlNum + chlNum;

            }
            return this.statisticResult;
        }
        /// <summary>
        /// 统计（单上限/报警下降）数据
        /// </summary>
        /// <param name="cursor"></param>
        /// <returns></returns>
        public Dictionary<string, object> GenerateStatisticSingleActionResult(bool cursor )
        {
            // Fills a flat dictionary for a single-action test: the ambient average and the
            // channel maximum within the first hour and from the one-hour mark to the end, the
            // window start and length, and note fields. Only the first group that has channels is
            // evaluated; the break at the end of its block stops the loop, and groups before it
            // only reset the keys.
            int groupNum = this.statisticResult.statisticGroups.Length;
            int lastGroupChlNum = 0;
            Dictionary<string, object> dicptResult = new Dictionary<string, object>();
            // These originals are written back at the end, because the loop replaces
            // setting.Setting.StartTime and EndTime with the times of the first and last sample.
            DateTime oDateTime = setting.Setting.StartTime;
            DateTime oDateTimeEnd = setting.Setting.EndTime;
            //每组数据
            for (int i = 0; i < groupNum; i++)
            {
                int chlNum = this.statisticResult.statisticGroups[i].statisticChannels.Length;
                // The defaults are written at the top of every group iteration, before it is known
                // whether the group has channels. They are the string "0", which the "0".Equals
                // tests below depend on.
                dicptResult["1小时内最大温度"] = "0";
                dicptResult["1小时内环境温度"] = "0";
                dicptResult["1小时后最大温度"] = "0";
                dicptResult["1小时后环境温度"] = "0";
                dicptResult["保护器动作时间"] = "";
                long firsData = -1;
                long endData = -1;
                DateTime dt1 = DateTime.MinValue;
                // By default the window is the whole data range of the provider, not the cursor
                // range held by this object.
                this.provider.GetDataRange(out firsData, out endData);
                provider.GetTime(firsData, out dt1);
                setting.Setting.StartTime = dt1;
                provider.GetTime(endData, out dt1);
                setting.Setting.EndTime = dt1;

                DateTime startTime = setting.Setting.StartTime;
                DateTime endTime = setting.Setting.EndTime;
                // The two GetTime calls write startTime and endTime directly through their out
                // parameters. Only when both succeed are the two times put in ascending order;
                // without cursor the window stays the data range.
                if (cursor)
                {
                    if (provider.GetTime(cursorA, out startTime) && provider.GetTime(cursorB, out endTime))
                    {
                        if (startTime > endTime)
                        {
                            var tmp = startTime;
                            startTime = endTime;
                            endTime = tmp;
                        }
                    }
                }
                // Three data numbers bound the windows: the start, the start plus one hour, and
                // the end. The code treats a number of -1 or below as unusable and writes
                // "当前数据不满足此次统计" for the window that ends there.
                var testStartNo = this.provider.GetDataNo(startTime);
                var testEndNo1 = this.provider.GetDataNo(startTime.AddHours(1));
                var testEndNo2 = this.provider.GetDataNo(endTime);
                // The cursor-window times above are recomputed for every group, but the break
                // below ends the loop after the first group that has channels. For that group
                // lastGroupChlNum is still 0, so chIndex_tot equals the local position.
                if (this.statisticResult.statisticGroups[i].statisticChannels.Length != 0)
                {

                    //每通道数据
                    for (int j = 0; j < chlNum; j++)
                    {
                        int chIndex  =  this.statisticResult.statisticGroups[i].statisticChannels[j].chIndex;
                        // chIndex is the local position set by CreateStatisticInfo, so it indexes
                        // the group's display waves directly. A hidden channel takes part in no
                        // statistic, ambient or not.
                        if (!displaySetting.groups[i].waves[chIndex].use)
                            continue;
                        //通道index，此index为总index
                        int chIndex_tot = this.statisticResult.statisticGroups[i].statisticChannels[j].chIndex + lastGroupChlNum;
                        // One list serves every window, because GetChannelData replaces it through
                        // its out parameter on each call.
                        List<Tuple<long, double>> result2 = new List<Tuple<long, double>>();
                        //环境通道
                        if (this.statisticResult.statisticGroups[i].statisticChannels[j].isAmbientCh)
                        {
                            /////////////////////1小时内环境温度////////////////////
                            //计算数据并写值
                            if (testEndNo1 > -1)
                            {
                                // Ambient keys are overwritten by each displayed ambient channel,
                                // so with several ambient channels the last one in order is
                                // reported.
                                GetChannelData(this.provider, chIndex_tot, testStartNo, testEndNo1, out result2);
                                if (result2.Any() == false)
                                {
                                    dicptResult["1小时内环境温度"] = "N/A";
                                }
                                else
                                {
                                    // The average covers only samples with status zero and is
                                    // rounded to two decimals: 24.1, 24.3 and 24.4 give 24.27.
                                    dicptResult["1小时内环境温度"] = System.Math.Round(result2.Average(t => t.Item2), 2);
                                }

                            }
                            else
                            {
                                dicptResult["1小时内环境温度"] = "当前数据不满足此次统计";
                            }
                            /////////////////////1小时后环境温度////////////////////
                            //计算数据并写值
                            if (testEndNo2 > -1 )
                            {
                                // The after-hour window starts at testEndNo1 itself, so the sample
                                // at the one-hour mark is counted in both ambient windows.
                                GetChannelData(this.provider, chIndex_tot,testEndNo1, testEndNo2, out result2);
                                if (result2.Any() == false)
                                {
                                    dicptResult["1小时后环境温度"] = "N/A";
                                }
                                else
                                {
                                    // The after-hour value is the mean of the valid samples from
                                    // the one-hour mark to the end, rounded like the first-hour
                                    // value.
                                    dicptResult["1小时后环境温度"] = System.Math.Round(result2.Average(t => t.Item2), 2);
                                }

                            }
                            else
                            {
                                dicptResult["1小时后环境温度"] = "当前数据不满足此次统计";
                            }
                        }
                        else
                        {

                            /////////////////////1小时内最大温度////////////////////
                            //计算数据并写值
                            if (testEndNo1 > -1)
                            {
                                // For non-ambient channels, the first-hour key keeps the highest
                                // maximum over all displayed channels handled so far.
                                GetChannelData(this.provider, chIndex_tot, testStartNo, testEndNo1, out result2);
                                if (result2.Any() == false && "0".Equals(dicptResult["1小时内最大温度"]))
                                {
                                    dicptResult["1小时内最大温度"] = "N/A";
                                }
                                else if (result2.Any())
                                {
                                    double chTemp = 0.0;
                                    // The running maximum is kept as a string-or-number object, so
                                    // it is parsed back before merging with this channel. Because
                                    // the start value is "0", a result below zero is reported as
                                    // 0. A channel without valid samples writes N/A only while no
                                    // channel has set a value.
                                    if (double.TryParse(dicptResult["1小时内最大温度"].ToString(), out chTemp))
                                    {
                                        // For example, if an earlier channel stored 81.25 and this
                                        // channel peaks at 79.6, Max keeps 81.25; if this channel
                                        // peaks at 83.104, the key becomes 83.1.
                                        dicptResult["1小时内最大温度"] = System.Math.Round(System.Math.Max(result2.Max(t => t.Item2), chTemp), 2);
                                    }
                                    else
                                    {
                                        // Reached when the stored value is N/A or the
                                        // unsatisfied-data message, neither of which parses, so
                                        // this channel's own maximum replaces it.
                                        dicptResult["1小时内最大温度"] = System.Math.Round(result2.Max(t => t.Item2), 2);
                                    }

                                }

                            }
                            else
                            {
                                // The message replaces any maximum stored by earlier channels, and
                                // every later channel writes it again.
                                dicptResult["1小时内最大温度"] = "当前数据不满足此次统计";
                            }

                            /////////////////////1小时后最大温度////////////////////
                            //计算数据并写值
                            if (testEndNo2 > -1 )
                            {
                                // As with the ambient window, the sample at testEndNo1 also
                                // belongs to the first-hour window.
                                GetChannelData(this.provider, chIndex_tot,  testEndNo1,testEndNo2, out result2);
                                // Once a rounded double is stored, "0".Equals is false, so a later
                                // channel without valid samples leaves that number in place.
                                if (result2.Any() == false && "0".Equals(dicptResult["1小时后最大温度"]))
                                {
                                    dicptResult["1小时后最大温度"] = "N/A";
                                }
                                else if (result2.Any())
                                {
                                    double chTemp = 0.0;
                                    if (double.TryParse(dicptResult["1小时后最大温度"].ToString(), out chTemp))
                                    {
                                        dicptResult["1小时后最大温度"] = System.Math.Round(System.Math.Max(result2.Max(t => t.Item2), chTemp), 2);
                                    }
                                    else
                                    {
                                        // The after-hour maximum is merged across channels the
                                        // same way as the first-hour one.
                                        dicptResult["1小时后最大温度"] = System.Math.Round(result2.Max(t => t.Item2), 2);
                                    }
                                }

                            }
                            else
                            {
                                dicptResult["1小时后最大温度"] = "当前数据不满足此次统计";
                            }
                        }
                    }
                    // The value is the window start as year-month-day hour:minute, a slash, and
                    // the window length as hh:mm:ss; a window of 1 h 30 min 5 s gives 01:30:05.
                    // The hh field holds only the hours component of the TimeSpan, so whole days
                    // are not shown.
                    dicptResult["保护器动作时间"] = startTime.ToString("yyyy-MM-dd HH:mm") + "/" + (endTime - startTime).ToString(@"hh\:mm\:ss");
                    lastGroupChlNum = lastGroupChlNum + chlNum;
                    // Leaving here means groups after the first group with channels are never
                    // looked at.
                    break;
                }
            }
            // Keys 备注1 to 备注19 are always present and default to N/A.
            for(int x =1;x<20;x++)
            {
                dicptResult["备注"+x]= "N/A";
            }
            //备注信息
            string strNote = this.setting.Setting.Comment;
            if (!string.IsNullOrWhiteSpace(strNote))
            {
                // The appended comma and the Length - 1 bound leave out the empty piece the extra
                // comma creates. Blank pieces keep N/A but still use up a number: "a,,b" gives 备注1
                // = a, 备注2 = N/A, 备注3 = b. More than 19 pieces add keys beyond 备注19.
                var noteArray = (strNote + ",").Split(',');
                for (int n = 0; n < noteArray.Length-1 ; n++)
                {
                    if (!string.IsNullOrWhiteSpace(noteArray[n]))
                    {
                        dicptResult["备注" + (n + 1)] = noteArray[n];
                    }
                }
            }
            // The saved times are written back so the setting leaves this method as it came in.
            setting.Setting.StartTime = oDateTime;
            setting.Setting.EndTime = oDateTimeEnd;
            return dicptResult;
        }
        /// <summary>
        /// 统计 标准工程模型痛过压机的 两断留测试数据
        /// </summary>
        /// <param name="cursor"></param>
        /// <returns></returns>
        public Dictionary<string, object> GenerateStatisticResetTestResult(bool cursor)
        {
            // Fills a flat dictionary for a reset-type test across the displayed non-ambient
            // channels of the first group that has channels. It records the maxima for 0–1 h, 1–2
            // h, 2–72 h and 71–72 h, and the highest trough in the 1–2 h and 71–72 h windows. It
            // also computes their averages, an on/off cycle measured on the first such channel
            // after hour 36, the dates and the notes. Every value key has an NO key holding the
            // winning channel name and a TIME key holding its sample time.
            Dictionary<string, object> dicptResult = new Dictionary<string, object>();
            int groupNum = this.statisticResult.statisticGroups.Length;
            int lastGroupChlNum = 0;
            DateTime oDateTime = setting.Setting.StartTime;
            DateTime oDateTimeEnd = setting.Setting.EndTime;
            //每组数据
            for (int i = 0; i < groupNum; i++)
            {
                int chlNum = this.statisticResult.statisticGroups[i].statisticChannels.Length;
                // Value keys start as number 0 so the first channel's maximum can be compared with
                // them; an N/A left by the first channel counts as lower than any value. The NO keys
                // carry the channel name and the TIME keys the sample time of the winner.
                dicptResult["2到72小时内最大温度"] = 0;
                // Unlike the numeric value keys, the cycle and date keys below start as strings.
                dicptResult["1小时内最大温度"] = 0;
                dicptResult["1到2小时内最大温度"] = 0;
                dicptResult["1到2小时内最大复位温度"] = 0;
                dicptResult["1到2小时内平均温度"] = 0;
                dicptResult["71到72小时内最大温度"] = 0;
                dicptResult["71到72小时内最大复位温度"] = 0;
                dicptResult["71到72小时内平均温度"] = 0;
                dicptResult["36循环周期中通电的时间"] = "0";
                dicptResult["36循环周期中断电的时间"] = "0";
                dicptResult["开始日期"] = "";
                dicptResult["结束日期"] = "";
                dicptResult["2到72小时内最大温度NO"] = 0;
                dicptResult["1小时内最大温度NO"] = 0;
                dicptResult["1到2小时内最大温度NO"] = 0;
                dicptResult["1到2小时内最大复位温度NO"] = 0;
                dicptResult["1到2小时内平均温度NO"] = 0;
                dicptResult["71到72小时内最大温度NO"] = 0;
                dicptResult["71到72小时内最大复位温度NO"] = 0;
                dicptResult["71到72小时内平均温度NO"] = 0;
                dicptResult["36循环周期中通电的时间NO"] = "0";
                dicptResult["36循环周期中断电的时间NO"] = "0";
                dicptResult["开始日期NO"] = "";
                dicptResult["结束日期NO"] = "";
                dicptResult["2到72小时内最大温度TIME"] = 0;
                dicptResult["1小时内最大温度TIME"] = 0;
                dicptResult["1到2小时内最大温度TIME"] = 0;
                dicptResult["1到2小时内最大复位温度TIME"] = 0;
                dicptResult["1到2小时内平均温度TIME"] = 0;
                dicptResult["71到72小时内最大温度TIME"] = 0;
                dicptResult["71到72小时内最大复位温度TIME"] = 0;
                dicptResult["71到72小时内平均温度TIME"] = 0;
                dicptResult["36循环周期中通电的时间开始TIME"] = "0";
                dicptResult["36循环周期中断电的时间开始TIME"] = "0";
                dicptResult["36循环周期中通电的时间结束TIME"] = "0";
                dicptResult["36循环周期中断电的时间结束TIME"] = "0";
                dicptResult["开始日期TIME"] = "";
                dicptResult["结束日期TIME"] = "";


                // As in the single-action method, the setting times are set to the first and last
                // sample times for the duration of the call.
                long firsData=-1;
                long endData=-1;
                DateTime dt1 = DateTime.MinValue;
                this.provider.GetDataRange(out firsData, out endData);
                provider.GetTime(firsData, out dt1);
                setting.Setting.StartTime= dt1;
                provider.GetTime(endData, out dt1);
                setting.Setting.EndTime = dt1;

                DateTime startTime = setting.Setting.StartTime;
                DateTime endTime = setting.Setting.EndTime;
                // With cursor true and both cursor times resolved, the window becomes the cursor
                // times in ascending order; otherwise it is the whole data range.
                if (cursor)
                {
                    if (provider.GetTime(cursorA, out startTime) && provider.GetTime(cursorB, out endTime))
                    {
                        if (startTime > endTime)
                        {
                            var tmp = startTime;
                            startTime = endTime;
                            endTime = tmp;
                        }
                    }
                }
                var testStartNo = this.provider.GetDataNo(startTime);
                var testEndNo1 = this.provider.GetDataNo(startTime.AddHours(1));
                // Window boundaries are the data numbers at the start plus 1, 2, 36, 71 and 72
                // hours, and at the end time.
                var testEndNo2 = this.provider.GetDataNo(startTime.AddHours(2));
                var testEndNo36 =this.provider.GetDataNo(startTime.AddHours(36));
                var testEndNo71 = this.provider.GetDataNo(startTime.AddHours(71));
                var testEndNo72 = this.provider.GetDataNo(startTime.AddHours(72));
                // testStartNoEx is the data number of the end time and serves as the clamp value
                // for boundaries that lie beyond the window.
                var testStartNoEx = this.provider.GetDataNo(endTime);

                // A missing 72-hour number first falls back to the last sample, NextNo - 1. Every
                // boundary beyond the window length is then clamped to the end number. A 50-hour
                // window keeps the 1, 2 and 36-hour numbers but sets both 71 and 72 to the end
                // number, so the 71–72 h range testEndNo71 + 1 .. testEndNo72 is empty and the
                // first channel writes N/A there.
                if (testEndNo72 < 0)
                    testEndNo72 = provider.NextNo - 1;
                if ((endTime - startTime).TotalHours < 72)
                    testEndNo72 = testStartNoEx;
                if ((endTime - startTime).TotalHours < 71)
                    testEndNo71 = testStartNoEx;
                if ((endTime - startTime).TotalHours < 36)
                    testEndNo36 = testStartNoEx;
                if ((endTime - startTime).TotalHours < 2)
                    testEndNo2 = testStartNoEx;
                if ((endTime - startTime).TotalHours < 1)
                    testEndNo1 = testStartNoEx;
                // Logs the computed boundaries so the windows can be checked against the data
                // numbers.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, "testStartNo:"+ testStartNo+" endNo1:"+ testEndNo1 + " endNo2:"+ testEndNo2 + " endNo36:" + testEndNo36 + " endNo72:" + testEndNo72 + " endNo71:" + testEndNo71);


                // FirstIndex becomes the local position of the first displayed non-ambient
                // channel. It decides which channel may write N/A and which channel the cycle
                // analysis reads.
                int FirstIndex = -1;
                int groupListChs = -1;
                //每通道数据
                if (this.statisticResult.statisticGroups[i].statisticChannels.Length != 0)
                {
                    for (int j = 0; j < chlNum; j++)
                    {
                        int chIndex = this.statisticResult.statisticGroups[i].statisticChannels[j].chIndex;
                        if (!displaySetting.groups[i].waves[chIndex].use)
                            continue;
                        //通道index，此index为总index
                        int chIndex_tot = this.statisticResult.statisticGroups[i].statisticChannels[j].chIndex + lastGroupChlNum;
                        // One list serves all four windows of the channel; each GetChannelData
                        // call replaces it.
                        List<Tuple<long, double>> result1 = new List<Tuple<long, double>>();
                        //环境通道不记录
                        if (this.statisticResult.statisticGroups[i].statisticChannels[j].isAmbientCh == false)
                        {
                            groupListChs++;
                            if (FirstIndex==-1)
                                FirstIndex = j;
                            ///////////////////// 1到2小时内最大温度///////////////////////////
                            //计算数据并写值
                            if (testEndNo2 > -1)
                            {
                                // The 1–2 h window begins one sample after the one-hour number.
                                // Like every window here, it holds only samples with status zero.
                                GetChannelData(this.provider, chIndex_tot, testEndNo1+1, testEndNo2,out result1);
                                // Only the first channel writes N/A for a window without valid
                                // samples; a later such channel leaves the values of the others.
                                if (result1.Any() == false && FirstIndex == j)
                                {
                                    // The values get N/A and so do their NO and TIME companions,
                                    // so all nine 1–2 h keys stay consistent.
                                    dicptResult["1到2小时内最大温度"] = "N/A";
                                    dicptResult["1到2小时内最大复位温度"] = "N/A";
                                    dicptResult["1到2小时内平均温度"] = "N/A";
                                    dicptResult["1到2小时内最大温度NO"] = "N/A";
                                    dicptResult["1到2小时内最大复位温度NO"] = "N/A";
                                    dicptResult["1到2小时内平均温度NO"] = "N/A";
                                    dicptResult["1到2小时内最大温度TIME"] = "N/A";
                                    dicptResult["1到2小时内最大复位温度TIME"] = "N/A";
                                    dicptResult["1到2小时内平均温度TIME"] = "N/A";

                                }
                                else if (result1.Any())
                                {
                                    //温度
                                    var max1 = result1.OrderByDescending(t => t.Item2).FirstOrDefault();
                                    // The stored value is parsed back; N/A or the message fails to
                                    // parse and counts as double.MinValue, so any maximum beats
                                    // it. A strictly greater value is required, so on a tie the
                                    // earlier channel keeps the key: 92.4 stored is not replaced
                                    // by another 92.4, but 93.0 replaces it.
                                    if (max1.Item2 > (double.TryParse(dicptResult["1到2小时内最大温度"].ToString(), out double last) ? last : double.MinValue))
                                    {
                                        dicptResult["1到2小时内最大温度"] = System.Math.Round(max1.Item2,2);
                                        // The NO key takes the configured channel name at position
                                        // j, the same position used to build the statistics entry.
                                        dicptResult["1到2小时内最大温度NO"] = this.setting.Setting.Groups[i].Channels[j].Name;
                                        DateTime dateTime = DateTime.MinValue;
                                        // OrderByDescending is a stable sort, so among equal
                                        // values the earliest sample supplies the time. If GetTime
                                        // fails, the TIME key keeps its previous content.
                                        if (provider.GetTime(max1.Item1, out dateTime))
                                            dicptResult["1到2小时内最大温度TIME"] = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                                    }

                                    // With style 1, FindPeaks returns points where the curve stops
                                    // falling and starts rising, which are local minima, as the
                                    // log text 谷 says. The reset temperature is the highest of
                                    // these troughs.
                                    var maxSignle = FindPeaks(result1, 1);
                                    var max2 = maxSignle.OrderByDescending(t => t.Item2).FirstOrDefault();
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, "1小时到2小时 谷 索引" + string.Join(",", maxSignle.Select(t=>t.Item1+":"+ t.Item2)));
                                    // If no turning point passes the 50-sample check, there is no
                                    // tuple and the stored value stays unchanged.
                                    if (max2?.Item2 > (double.TryParse(dicptResult["1到2小时内最大复位温度"].ToString(), out double lastReset) ? lastReset : double.MinValue))
                                    {
                                        // The trough value, channel name and trough time are
                                        // stored together, and only when this channel's trough
                                        // beats the stored one.
                                        dicptResult["1到2小时内最大复位温度"] = System.Math.Round(max2.Item2, 2);
                                        dicptResult["1到2小时内最大复位温度NO"] = this.setting.Setting.Groups[i].Channels[j].Name;
                                        DateTime dateTime = DateTime.MinValue;
                                        if(provider.GetTime(max2.Item1,out dateTime))
                                            dicptResult["1到2小时内最大复位温度TIME"] = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                                    }

                                }
                            }
                            else
                            {
                                // Reached when the two-hour number is negative. The three values
                                // get the message, and their NO and TIME keys get N/A.
                                dicptResult["1到2小时内最大温度"] = "当前数据不满足此次统计";
                                dicptResult["1到2小时内最大复位温度"] = "当前数据不满足此次统计";
                                dicptResult["1到2小时内平均温度"] = "当前数据不满足此次统计";
                                dicptResult["1到2小时内最大温度NO"] = "N/A";
                                dicptResult["1到2小时内最大复位温度NO"] = "N/A";
                                dicptResult["1到2小时内平均温度NO"] = "N/A";
                                dicptResult["1到2小时内最大温度TIME"] = "N/A";
                                dicptResult["1到2小时内最大复位温度TIME"] = "N/A";
                                dicptResult["1到2小时内平均温度TIME"] = "N/A";

                            }
                            ///////////////////// 71到72小时内最大温度///////////////////////////                            
                            //计算数据并写值
                            if (testEndNo72 > -1)
                            {
                                // The 71–72 h window begins one sample after the 71-hour number
                                // and ends at the 72-hour number, both possibly clamped above.
                                GetChannelData(this.provider, chIndex_tot, testEndNo71+1, testEndNo72, out result1);
                                if (result1.Any() == false && FirstIndex == j)
                                {
                                    // As in the 1–2 h window, only the first counted channel can
                                    // mark the 71–72 h keys N/A.
                                    dicptResult["71到72小时内最大温度"] = "N/A";
                                    dicptResult["71到72小时内最大复位温度"] = "N/A";
                                    dicptResult["71到72小时内平均温度"] = "N/A";
                                    dicptResult["71到72小时内最大温度NO"] = "N/A";
                                    dicptResult["71到72小时内最大复位温度NO"] = "N/A";
                                    dicptResult["71到72小时内平均温度NO"] = "N/A";
                                    dicptResult["71到72小时内最大温度TIME"] = "N/A";
                                    dicptResult["71到72小时内最大复位温度TIME"] = "N/A";
                                    dicptResult["71到72小时内平均温度TIME"] = "N/A";

                                }
                                else if (result1.Any())
                                {
                                    //温度
                                    var max1 = result1.OrderByDescending(t => t.Item2).FirstOrDefault();
                                    if (max1.Item2 > (double.TryParse(dicptResult["71到72小时内最大温度"].ToString(), out double last) ? last : double.MinValue))
                                    {
                                        dicptResult["71到72小时内最大温度"] = System.Math.Round(max1.Item2, 2);
                                        dicptResult["71到72小时内最大温度NO"] = this.setting.Setting.Groups[i].Channels[j].Name;
                                        DateTime dateTime = DateTime.MinValue;
                                        if (provider.GetTime(max1.Item1, out dateTime))
                                            dicptResult["71到72小时内最大温度TIME"] = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                                    }

                                    var maxSignle = FindPeaks(result1, 1);
                                    var max2 = maxSignle.OrderByDescending(t => t.Item2).FirstOrDefault();
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, "71小时到72小时 谷 索引" + string.Join(",", maxSignle.Select(t => t.Item1 + ":" + t.Item2)));
                                    // The same trough rule as in the 1–2 h window, applied to
                                    // samples from hour 71 to hour 72.
                                    if (max2?.Item2 > (double.TryParse(dicptResult["71到72小时内最大复位温度"].ToString(), out double lastReset) ? lastReset : double.MinValue))
                                    {
                                        dicptResult["71到72小时内最大复位温度"] = System.Math.Round(max2.Item2, 2);
                                        dicptResult["71到72小时内最大复位温度NO"] = this.setting.Setting.Groups[i].Channels[j].Name;
                                        DateTime dateTime = DateTime.MinValue;
                                        if (provider.GetTime(max2.Item1, out dateTime))
                                            dicptResult["71到72小时内最大复位温度TIME"] = dateTime.ToString("yyyy-MM-dd HH:mm:ss");

                                    }

                                }
                            }
                            else
                            {
                                // Reached only when the 72-hour number is still negative after the
                                // fallback to NextNo - 1.
                                dicptResult["71到72小时内最大温度"] = "当前数据不满足此次统计";
                                dicptResult["71到72小时内最大复位温度"] = "当前数据不满足此次统计";
                                dicptResult["71到72小时内平均温度"] = "当前数据不满足此次统计";
                                dicptResult["71到72小时内最大温度NO"] = "N/A";
                                dicptResult["71到72小时内最大复位温度NO"] = "N/A";
                                dicptResult["71到72小时内平均温度NO"] = "N/A";
                                dicptResult["71到72小时内最大温度TIME"] = "N/A";
                                dicptResult["71到72小时内最大复位温度TIME"] = "N/A";
                                dicptResult["71到72小时内平均温度TIME"] = "N/A";


                            }
                            ///////////////////// 1小时内最大温度///////////////////////////
                            //计算数据并写值
                            if (testEndNo1 > -1)
                            {
                                // The first-hour window runs from the start number to the one-hour
                                // number inclusive. That sample is not shared, because the 1–2 h
                                // window begins at testEndNo1 + 1.
                                GetChannelData(this.provider, chIndex_tot, testStartNo , testEndNo1, out result1);
                                if (result1.Any() == false && FirstIndex == j)
                                {
                                    dicptResult["1小时内最大温度"] = "N/A";
                                    dicptResult["1小时内最大温度NO"] = "N/A";
                                    dicptResult["1小时内最大温度TIME"] = "N/A";

                                }
                                else if (result1.Any())
                                {
                                    //温度
                                    var max = result1.OrderByDescending(t => t.Item2).FirstOrDefault();
                                    // Same strictly-greater merge as the other windows, so the
                                    // first channel to reach the highest first-hour value is
                                    // named.
                                    if (max.Item2 > (double.TryParse(dicptResult["1小时内最大温度"].ToString(), out double last) ? last : double.MinValue))
                                    {
                                        dicptResult["1小时内最大温度"] = System.Math.Round(max.Item2, 2);
                                        dicptResult["1小时内最大温度NO"] = this.setting.Setting.Groups[i].Channels[j].Name;
                                        DateTime dateTime = DateTime.MinValue;
                                        if (provider.GetTime(max.Item1, out dateTime))
                                            dicptResult["1小时内最大温度TIME"] = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                                    }

                                }
                            }
                            else
                            {
                                dicptResult["1小时内最大温度"] = "当前数据不满足此次统计";
                                dicptResult["1小时内最大温度NO"] = "N/A";
                                dicptResult["1小时内最大温度TIME"] = "N/A";

                            }
                            ///////////////////// 2到72小时内最大温度///////////////////////////
                            //计算数据并写值
                            if (testEndNo72 > -1)
                            {
                                // The 2 to 72 hour window starts one sample after the two-hour
                                // boundary, so it does not overlap the 1 to 2 hour window.
                                GetChannelData(this.provider, chIndex_tot, testEndNo2 + 1, testEndNo72, out result1);
                                if (result1.Any() == false && FirstIndex == j)
                                {
                                    dicptResult["2到72小时内最大温度"] = "N/A";
                                    dicptResult["2到72小时内最大温度NO"] = "N/A";
                                    dicptResult["2到72小时内最大温度TIME"] = "N/A";

                                }
                                else if (result1.Any())
                                {
                                    //温度
                                    var max = result1.OrderByDescending(t => t.Item2).FirstOrDefault();
                                    // The 2–72 h maximum is merged across channels with the same
                                    // parse-or-MinValue comparison.
                                    if (max.Item2 > (double.TryParse(dicptResult["2到72小时内最大温度"].ToString(), out double last) ? last : double.MinValue))
                                    {
                                        dicptResult["2到72小时内最大温度"] = System.Math.Round(max.Item2, 2);
                                        dicptResult["2到72小时内最大温度NO"] = this.setting.Setting.Groups[i].Channels[j].Name;
                                        DateTime dateTime = DateTime.MinValue;
                                        if (provider.GetTime(max.Item1, out dateTime))
                                            dicptResult["2到72小时内最大温度TIME"] = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                                    }

                                }
                            }
                            else
                            {
                                dicptResult["2到72小时内最大温度"] = "当前数据不满足此次统计";
                                dicptResult["2到72小时内最大温度NO"] = "N/A";
                                dicptResult["2到72小时内最大温度TIME"] = "N/A";


                            }

                        }
                    }

                    // The averages are taken after all channels are done, as the mean of the two
                    // reported values even when they come from different channels. For example,
                    // 95.0 and 88.5 give 91.75. When either value fails to parse, the average
                    // keeps its earlier content: 0, N/A or the message. d only receives the
                    // TryParse results.
                    double d = 0.0;
                    if (double.TryParse(dicptResult["1到2小时内最大温度"].ToString(), out d) &&
                        double.TryParse(dicptResult["1到2小时内最大复位温度"].ToString(), out d))
                    {
                        dicptResult["1到2小时内平均温度"] = System.Math.Round((double.Parse(dicptResult["1到2小时内最大温度"].ToString()) +
                            double.Parse(dicptResult["1到2小时内最大复位温度"].ToString())) / 2, 2); ;
                    }
                    if (double.TryParse(dicptResult["71到72小时内最大温度"].ToString(), out d) &&
                        double.TryParse(dicptResult["71到72小时内最大复位温度"].ToString(), out d))
                    {
                        dicptResult["71到72小时内平均温度"] = System.Math.Round((double.Parse(dicptResult["71到72小时内最大温度"].ToString()) +
                            double.Parse(dicptResult["71到72小时内最大复位温度"].ToString())) / 2, 2); ;
                    }
                    //循环周期判断 //////////////////////
                    if (FirstIndex >= 0){
                        // FirstIndex is used directly as the provider index. Only the first group
                        // with channels reaches this point, so lastGroupChlNum is 0; chIndex
                        // equals the position j, so the local and total indexes coincide.
                        List<Tuple<long, double>> result1 = new List<Tuple<long, double>>();

                        // The cycle is measured on samples after the 36-hour number up to the
                        // 72-hour number, so both must be usable.
                        if (testEndNo72 > -1 && testEndNo36>-1)
                        {
                            GetChannelData(this.provider, FirstIndex, testEndNo36 + 1, testEndNo72, out result1);
                            if (result1.Any() == false)
                            {
                                // With no valid sample in that range, all eight cycle keys are set
                                // to N/A.
                                dicptResult["36循环周期中通电的时间"] = "N/A";
                                dicptResult["36循环周期中断电的时间"] = "N/A";
                                dicptResult["36循环周期中通电的时间NO"] = "N/A";
                                dicptResult["36循环周期中断电的时间NO"] = "N/A";
                                dicptResult["36循环周期中通电的时间开始TIME"] = "N/A";
                                dicptResult["36循环周期中断电的时间开始TIME"] = "N/A";
                                dicptResult["36循环周期中通电的时间结束TIME"] = "N/A";
                                dicptResult["36循环周期中断电的时间结束TIME"] = "N/A";
                            }
                            else
                            {
                                // By the sign tests in FindPeaksIndex, maxSignle1 holds troughs
                                // (falling, then rising) and maxSignle2 holds crests (rising, then
                                // falling). Both lists are in ascending data order.
                                var maxSignle1 = FindPeaks(result1, 1);//波峰
                                var maxSignle2 = FindPeaks(result1, 0);//波谷
                                //启动的上升波形  找到蜂值最大的的启动温度
                                // Without a turning point data number -1 stands in; it has no
                                // time, so the keys below keep their defaults.
                                var start1 = maxSignle1.FirstOrDefault() ?? new Tuple<long, double, int, int>(-1, 0, 0, 0);
                                var start2 = maxSignle2.FirstOrDefault() ?? new Tuple<long, double, int, int>(-1, 0, 0, 0);
                                // The loop moves start1 across the troughs that have exactly the
                                // first trough's value and stops on the last of that run.
                                // startIndex ends on the first trough with a different value, or
                                // on the last index if all match. For trough values 30.1, 30.1,
                                // 29.8, start1 becomes the second trough and startIndex is 2.
                                int startIndex = 0;
                                for (int z = 1; z < maxSignle1.Count; z++)
                                {
                                    startIndex = z;
                                    if (start1.Item2 != maxSignle1[z].Item2)
                                        break;
                                    start1 = maxSignle1[z];
                                }
                                //防止有消抖秒造成的数据偏差 最简单的方式  选启动关闭后的一个波谷做时间关闭时间
                                if (start2.Item1 <= start1.Item1)
                                {
                                    // When the first crest is not after the chosen trough, the
                                    // first crest with a larger data number is taken. If there is
                                    // none, start2 keeps the earlier crest.
                                    for (int z = 1; z < maxSignle2.Count; z++)
                                    {
                                        if (maxSignle2[z].Item1 > start1.Item1)
                                        {
                                            start2 = maxSignle2[z];
                                            break;
                                        }
                                    }
                                }
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, "循环周期 on 索引" + start1.Item1 + " off 索引" + start2.Item1);

                                // The on time runs from trough start1 to crest start2 and is
                                // written only when both data numbers resolve to times. The
                                // DateTime.Now initial values are always replaced by the out
                                // parameters.
                                DateTime dateTime1 = DateTime.Now;
                                DateTime dateTime2 = DateTime.Now;
                                if (provider.GetTime(start1.Item1, out dateTime1))
                                {
                                    if (provider.GetTime(start2.Item1, out dateTime2))
                                    {
                                        // The on-time text uses hh:mm:ss, so a rise of 12 min 30 s
                                        // gives 00:12:30; like the other durations, whole days are
                                        // not shown.
                                        dicptResult["36循环周期中通电的时间"] = (dateTime2 - dateTime1).ToString(@"hh\:mm\:ss");
                                        dicptResult["36循环周期中通电的时间NO"] = this.setting.Setting.Groups[i].Channels[FirstIndex].Name;
                                        dicptResult["36循环周期中通电的时间开始TIME"] = dateTime1.ToString("yyyy-MM-dd HH:mm:ss");
                                        dicptResult["36循环周期中通电的时间结束TIME"] = dateTime2.ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                }
                                // The off period needs the next trough. The search starts at
                                // startIndex and takes the first trough whose data number differs
                                // from start1; if none is found, start1 stays as it was.
                                for (int z = startIndex; z < maxSignle1.Count; z++)
                                {
                                    if (start1.Item1 != maxSignle1[z].Item1)//此部分是把每个波峰时间节点可以重复的 波谷点去掉 保证只有一个时间有效
                                    {
                                        start1 = maxSignle1[z];
                                        break;
                                    }
                                }
                                // The off time runs from crest start2 to that next trough, with
                                // the same requirement that both numbers resolve to times.
                                if (provider.GetTime(start2.Item1, out dateTime1))
                                {
                                    if (provider.GetTime(start1.Item1, out dateTime2))
                                    {
                                        dicptResult["36循环周期中断电的时间"] = (dateTime2 - dateTime1).ToString(@"hh\:mm\:ss");
                                        dicptResult["36循环周期中断电的时间NO"] = this.setting.Setting.Groups[i].Channels[FirstIndex].Name;
                                        dicptResult["36循环周期中断电的时间开始TIME"] = dateTime1.ToString("yyyy-MM-dd HH:mm:ss");
                                        dicptResult["36循环周期中断电的时间结束TIME"] = dateTime2.ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                }
                            }

                        }
                        else
                        {
                            // Reached when the 36-hour or 72-hour number is negative. The two
                            // durations get the message, and their companion keys get N/A.
                            dicptResult["36循环周期中通电的时间"] = "当前数据不满足此次统计";
                            dicptResult["36循环周期中断电的时间"] = "当前数据不满足此次统计";
                            dicptResult["36循环周期中通电的时间NO"] = "N/A";
                            dicptResult["36循环周期中断电的时间NO"] = "N/A";
                            dicptResult["36循环周期中通电的时间开始TIME"] = "N/A";
                            dicptResult["36循环周期中断电的时间开始TIME"] = "N/A";
                            dicptResult["36循环周期中通电的时间结束TIME"] = "N/A";
                            dicptResult["36循环周期中断电的时间结束TIME"] = "N/A";

                        }
                    }
                    // Note keys 备注1 to 备注19 default to N/A, as in the single-action method.
                    for (int x = 1; x < 20; x++)
                    {
                        dicptResult["备注" + x] = "N/A";
                    }
                    //备注信息
                    string strNote = this.setting.Setting.Comment;
                    if (!string.IsNullOrWhiteSpace(strNote))
                    {
                        // Same splitting as in the single-action method: blank pieces keep their
                        // N/A but use up a number.
                        var noteArray = (strNote + ",").Split(',');
                        for (int n = 0; n < noteArray.Length-1; n++)
                        {
                            if (!string.IsNullOrWhiteSpace(noteArray[n]))
                            {
                                dicptResult["备注" + (n + 1)] = noteArray[n];
                            }
                        }
                    }
                    // The dates use the setting times, which at this point hold the first and last
                    // sample times of the data, not the cursor window.
                    dicptResult["开始日期"] = setting.Setting.StartTime.ToString("yyyy-MM-dd HH:mm:ss");
                    dicptResult["结束日期"] = setting.Setting.EndTime.ToString("yyyy-MM-dd HH:mm:ss");
                    // The break below ends the group loop, so only the first group that has
                    // channels is reported.
                    lastGroupChlNum = lastGroupChlNum + chlNum;
                    break;
                }
                
            }
            // The caller's StartTime and EndTime are written back before the dictionary is
            // returned.
            setting.Setting.StartTime = oDateTime;
            setting.Setting.EndTime = oDateTimeEnd;
            return dicptResult;
        }

        /// <summary>
        /// Converts a data number into a time only when it lies within the provider's current
        /// range, otherwise returns false with DateTime.MinValue. Inside the range, the offset from
        /// the first number is passed as an interval count to DataProviderHelper.AddInterval
        /// together with OriginTime and Interval: with first number 100 and dataNo 130, the count
        /// is 30.
        /// </summary>
        public bool GetTime(long dataNo, out DateTime time)
        {
            bool result = false;
            var firstNo = -1L;
            var lastNo = -1L;
            this.provider.GetDataRange(out firstNo, out lastNo);
            time = DateTime.MinValue;
            if ((dataNo >= firstNo) &&
                (dataNo <= lastNo))
            {
                // The offset is cast to int before it is passed on.
                time = DataProviderHelper.AddInterval(this.provider.OriginTime, this.provider.Interval, (int)(dataNo - firstNo));
                result = true;
            }
            return result;
        }

        //获取主通道 和 环境通道的信息
        private StatisticChIndex GetMatchedChs(TestChannelSetting[] testChannels, List<short> ambientTagList)
        {
            // Splits the positions 0 to n-1 of the channel array into ambient ones, whose position
            // appears in ambientTagList, and all others. For 5 channels with ambient list {1, 4},
            // this gives chIndexs {0, 2, 3}, ambientChIndexs {1, 4} and groupChlNum 5.
            List<int> groupChIndexList = new List<int>();
            List<int> ambientChIndexList = new List<int>();
            for (int i = 0; i < testChannels.Length; i++)
            {
                // Positions are cast to short to match the element type of ambientTagList.
                if (ambientTagList.Contains((short)i))
                {
                    ambientChIndexList.Add(i);
                }
                else
                {
                    groupChIndexList.Add(i);
                }
            }
            // groupChlNum adds both counts, so it always equals the length of the channel array.
            return new StatisticChIndex()
            {
                groupChlNum = groupChIndexList.Count + ambientChIndexList.Count,
                chIndexs = groupChIndexList.ToArray(),
                ambientChIndexs = ambientChIndexList.ToArray()
            };
        }
        //计算EMA
        public List<double> EMA(IEnumerable<double> input, int period)
        {
            // Each output is the arithmetic mean of the latest inputs, up to period of them,
            // computed by ComputeAverage. With period 3, the inputs 3, 6, 9, 12 give 3, 4.5, 6, 9.
            // The queue is not reset, so a second call continues from the samples of the first.
            List<double> list = new List<double>();
            windowSize = period;
            foreach (var chl in input)
                list.Add(ComputeAverage(chl));
            return list;
        }
        //计算EMA
        public double ComputeAverage(double newSample)
        {
            // The new sample is added to the sum of the queued ones before it is enqueued. Once
            // the count exceeds windowSize, the oldest sample leaves both the queue and the sum.
            double result = newSample + samples.Sum();
            samples.Enqueue(newSample);
            // At most one sample leaves per call, so after windowSize is lowered the queue keeps
            // its larger length.
            if (samples.Count > windowSize)
            {
                result -= samples.Dequeue();
            }
            // Dividing by the queue count gives the mean over however many samples are held, fewer
            // than windowSize at the start.
            return result / samples.Count;
        }
        //找波峰 /波谷
        public List<Tuple<long, double, int, int>> FindPeaks(List<Tuple<long, double>> dataList, int peakStyle) //波峰 波谷
        {
            // Takes the turning points from FindPeaksIndex and keeps those that hold for most of
            // the 50 samples on each side. The returned tuples hold the data number, value,
            // position in the list and a score.
            int checkNum = 50;//两侧50个点 检查是否全部高于或者低于此点
            double[] data = dataList.Select(t => t.Item2).ToArray();
            List<int> peakIndex = FindPeaksIndex(data, peakStyle);
            List<Tuple<long, double, int, int>> result = new List<Tuple<long, double, int, int>>();
            foreach (int num in peakIndex)
            {
                // A candidate needs at least 50 samples before it. Candidates come in ascending
                // order, so the first one without 50 samples after it ends the scan: with 100
                // samples, only position 50 can qualify.
                if (num >= checkNum)
                {
                    if ((num + checkNum) > data.Length)
                        break;
                    double value = data[num];
                    int vCheckNum = 0;
                    // Offsets 0 to 49 compare the point with the samples that far before and after
                    // it. For troughs (style 1), an offset counts against the point when either
                    // neighbour is lower; for crests (style 0), when either is higher. Offset 0
                    // compares the point with itself and never counts. Any other style counts
                    // nothing, so every candidate passes with a full score.
                    for (int i = 0; i < checkNum; i++)
                    {
                        double value1 = data[num - i];
                        double value2 = data[num + i];
                        if (peakStyle == 1)//如果是波峰
                        {
                            if (value - value2 > 0 ||
                                value - value1 > 0)
                            {
                                vCheckNum++;
                            }
                        }
                        else if (peakStyle == 0)// 如果是波谷
                        {
                            if (value - value2 < 0 ||
                                value - value1 < 0)
                            {
                                vCheckNum++;
                            }
                        }
                    }
                    // A point is kept when no more than 25 offsets count against it. Item4 stores
                    // 50 minus that count, so 50 means no neighbour beat the point.
                    if (vCheckNum <= checkNum / 2)
                    {
                        var t = dataList[num];
                        // Item1 is the provider data number from the input list, not the position;
                        // callers pass it to GetTime.
                        result.Add(new Tuple<long, double, int, int>(t.Item1, t.Item2, num, checkNum - vCheckNum));
                    }
                    //如果有完全符合的 值 那么剔除不符合 完全符合的数据
                    if (result.Any(t => t.Item4 == checkNum))
                    {
                        // This filter runs after every candidate. Once any kept point has a full
                        // score, all partial ones are dropped, including those added later; if no
                        // point has a full score, all accepted points remain.
                        result = result.Where(t => t.Item4 == checkNum).ToList();
                    }
                }
            }
            return result;
        }
        //找波峰 /波谷
        //peakStyle波峰还是波谷
        public List<int> FindPeaksIndex(double[] data, int peakStyle) //波峰 波谷
        {
            // Works on positions in the array. Each first difference becomes a slope sign of +1, 0
            // or -1, flat steps are resolved, and sign changes mark turning points. The callers
            // here pass only non-empty lists.
            double[] diff = new double[data.Length - 1];
            // 计算一阶差分 diff 
            for (int i = 0; i < diff.Length; i++)
            {
                diff[i] = data[i + 1] - data[i];
            }
            //生成权值
            int[] tag = new int[diff.Length];
            for (int i = 0; i < tag.Length; i++)
            {
                // Only the direction of a step matters, not its size, so a rise of 0.01 and a rise
                // of 10 both become +1.
                if (diff[i] > 0)
                {
                    tag[i] = 1;
                }
                else if (diff[i] == 0)
                {
                    tag[i] = 0;
                }
                else
                {
                    tag[i] = -1;
                }
            }
            //3.pretreatment lastnumbers
            for (int i = tag.Length - 1; i >= 0; i--)
            {
                if (tag[i] == 0 && i == (tag.Length - 1))
                {
                    tag[i] = 1;
                }
                else if (tag[i] == 0)
                {
                    if (tag[i + 1] >= 0)
                    {
                        tag[i] = 1;
                    }
                    else
                    {
                        tag[i] = -1;
                    }
                }
            }

            //get peaks
            var peakIndexList = new List<int>();
            // A change from +1 to -1 (difference -2) marks the next sample as a local maximum for
            // style 0. A change from -1 to +1 marks a local minimum for style 1, and style 2 takes
            // both. For 1, 3, 2, 4 the signs are +1, -1, +1, so style 0 returns {1} and style 1
            // returns {2}.
            for (int i = 0; i < tag.Length - 1; i++)
            {
                if (peakStyle == 0)
                {
                    if ((tag[i + 1] - tag[i]) == -2)
                    {
                        peakIndexList.Add(i + 1);
                    }
                }
                else if (peakStyle == 1)
                {
                    if ((tag[i + 1] - tag[i]) == 2)
                    {
                        peakIndexList.Add(i + 1);
                    }
                }
                else if(peakStyle ==2)
                {
                    if (System.Math.Abs(tag[i + 1] - tag[i]) == 2)
                    {
                        peakIndexList.Add(i + 1);
                    }
                }
            }

            return peakIndexList;
        }


        // 创建统计信息
        private StatisticResult CreateStatisticInfo(TempUpTestSetting testSetting)
        {
            // Builds the result skeleton from the settings alone, assigning the field as well as
            // returning it. Each group gets one StatisticChannel per configured channel, ambient
            // channels included. GroupAmbients must have an entry for every group index.
            this.statisticResult = new StatisticResult();
            this.statisticResult.TestName = testSetting.Setting.Name;
            //获取每组
            int groupNum = testSetting.Setting.Groups.Count;
            this.statisticResult.statisticGroups = new StatisticGroup[groupNum];
            for (int i = 0; i < groupNum; i++)
            {
                // Entries are written through the array index, so every assignment changes the
                // element stored in the array.
                this.statisticResult.statisticGroups[i].groupName = testSetting.Setting.Groups[i].Name;
                //获取主通道 和 环境通道的信息
                StatisticChIndex tempIndex = this.GetMatchedChs(testSetting.Setting.Groups[i].Channels.ToArray(), testSetting.GroupAmbients[i].TagIndexList);
                //环境通道的信息
                this.statisticResult.statisticGroups[i].ambientTemperChIndexs = tempIndex.ambientChIndexs;
                //每组显示的通道有多少个
                int channumber = tempIndex.groupChlNum;
                // The channel array length is the full channel count of the group, so position j
                // here matches position j in setting.Setting.Groups[i].Channels.
                this.statisticResult.statisticGroups[i].statisticChannels = new StatisticChannel[channumber];
                //对每个通道赋名字等信息
                for (int j = 0; j < channumber; j++)
                {
                    // The ambient flag is set here and read by the dictionary methods;
                    // GenerateStatisticResult sets it again with the same rule.
                    if (tempIndex.ambientChIndexs.Contains(j))
                    {
                        this.statisticResult.statisticGroups[i].statisticChannels[j].isAmbientCh = true;
                    }
                    else
                    {
                        this.statisticResult.statisticGroups[i].statisticChannels[j].isAmbientCh = false;
                    }
                    this.statisticResult.statisticGroups[i].statisticChannels[j].groupName = testSetting.Setting.Groups[i].Name;
                    this.statisticResult.statisticGroups[i].statisticChannels[j].name = testSetting.Setting.Groups[i].Channels[j].Name;
                    // chIndex is the local position; GenerateStatisticResult and the dictionary
                    // methods add the channel counts of earlier groups to get the provider index.
                    this.statisticResult.statisticGroups[i].statisticChannels[j].chIndex = j;
                    // Terminal channels record bench ID, terminal name and the unit of the
                    // terminal's channel. All other channels record device ID and device channel
                    // number; the same choice picks the upper limit in GenerateStatisticResult.
                    if (testSetting.Setting.Groups[i].Channels[j].Terminal != null)
                    {
                        this.statisticResult.statisticGroups[i].statisticChannels[j].kind = ChannelKind.BenchTerminal;
                        this.statisticResult.statisticGroups[i].statisticChannels[j].benchID = testSetting.Setting.Groups[i].Channels[j].Terminal.BenchID;
                        this.statisticResult.statisticGroups[i].statisticChannels[j].terminalName = testSetting.Setting.Groups[i].Channels[j].Terminal.TerminalName;
                        this.statisticResult.statisticGroups[i].statisticChannels[j].unit = testSetting.Setting.Groups[i].Channels[j].Terminal.Channel.Channel.unit;
                    }
                    else
                    {
                        this.statisticResult.statisticGroups[i].statisticChannels[j].kind = ChannelKind.DeviceChannel;
                        this.statisticResult.statisticGroups[i].statisticChannels[j].devID = testSetting.Setting.Groups[i].Channels[j].Channel.DevID;
                        this.statisticResult.statisticGroups[i].statisticChannels[j].devChNo = testSetting.Setting.Groups[i].Channels[j].Channel.Channel.no;
                        this.statisticResult.statisticGroups[i].statisticChannels[j].unit = testSetting.Setting.Groups[i].Channels[j].Channel.Channel.unit;
                    }
                }
            }
            return this.statisticResult;
        }
        /// <summary>
        /// Reads a single sample of one channel by total index and data number.
        /// </summary>
        private double GetFileData(int channelIndex, long dataNo)
        {
            ushort status = 0;
            double value = 0;
            this.provider.GetData(channelIndex, dataNo, out value, out status);
            // Only the upper byte of the status marks the value invalid: status 0x0100 yields NaN,
            // while 0x0001 keeps the value.
            if ((status >> 8) != 0)
            {
                value = double.NaN;
            }
            return value;
        }
        //稳态温度
        private double[] GenerateSteadyStateTemper(int chIndex, TempUpTestSetting setting, IDataProvider provider, out double[] steadyHours, out DateTime[] steadyTimes)
        {
            // Returns the temperatures at SampleDataNum time points that end at the steady-state
            // time, with their hours and times in the two out arrays. The three lists grow
            // together, so the arrays stay index-aligned. All three are empty unless the stop
            // condition is one of the two time-based types, the status check passes and a
            // steady-state time exists.
            List<double> stableChPointTempers = new List<double>();
            List<double> stableChPointHours = new List<double>();
            List<DateTime> stableChPointTimes = new List<DateTime>();
            DateTime startTime;
            // Hours are measured from the time of cursorA, not from the setting's start time.
            provider.GetTime(this.cursorA, out startTime);
            if ((setting.StopCondition.Type == ConditionType.TemperTimeStable) ||
                (setting.StopCondition.Type == ConditionType.TemperTimeRatio))
            {
                // The check masks the status to bits 4 to 7 and requires them to equal 0x10.
                if (((int)setting.Setting.Status & 0xF0) == 0x10)
                {
                    // DateTime.MinValue means no steady-state time. GetConditionMatchedTime
                    // returns it when Ext02 is null, and then no points are produced.
                    var steadyStateTime = this.GetConditionMatchedTime(provider, setting);
                    var totalTime = steadyStateTime - setting.Setting.StartTime;
                    if (steadyStateTime != DateTime.MinValue)
                    {
                        var steadyPointNum = setting.StopCondition.SampleDataNum;
                        // Point k is placed (k + 1 - N) spacings before the steady-state time, so
                        // the last point falls on it. With N = 3 and a 300 s spacing, the offsets
                        // are -600, -300 and 0 s.
                        for (int steadyPointIndex = 0; steadyPointIndex < steadyPointNum; steadyPointIndex++)
                        {
                            DateTime pointTime = steadyStateTime;
                            //计算出当前点以时间为稳定时（需要小时）
                            if (setting.StopCondition.Type == ConditionType.TemperTimeStable)
                            {
                                // The TemperTimeStable spacing may grow with the test length; the
                                // other type uses the fixed SampleDataInterval.
                                pointTime = CalcSteadyPointTimeOfTempUpWithoutTime(steadyStateTime, steadyPointIndex, steadyPointNum, totalTime.TotalSeconds, setting.StopCondition.SampleDataInterval, setting.StopCondition.SampleTimePercent);
                            }
                            else
                            {
                                //计算出当前点以时间（需要小时） （测试数据足够的情况下等于断电前5分钟）
                                pointTime = CalcSteadyPointTimeOfTempUpWithTime(steadyStateTime, steadyPointIndex, steadyPointNum, setting.StopCondition.SampleDataInterval);
                            }
                            // Points without a data number are skipped, so the arrays can be
                            // shorter than SampleDataNum. The value is read without any status
                            // check.
                            long stablePointNo = provider.GetDataNo(pointTime);
                            //有效 （可以通过 上条语句 换成和Helper一致的算法）
                            if (stablePointNo >= 0)
                            {
                                double tempValue;
                                ushort tempStatus;
                                provider.GetData(chIndex, stablePointNo, out tempValue, out tempStatus);
                                stableChPointTempers.Add(tempValue);
                                // The hours can be negative if a point lies before the cursorA
                                // time.
                                stableChPointHours.Add((pointTime - startTime).TotalHours);
                                stableChPointTimes.Add(pointTime);
                            }
                        }
                    }
                }
            }
            // The out arrays are always assigned, so callers receive empty arrays rather than
            // missing ones.
            steadyHours = stableChPointHours.ToArray();
            steadyTimes = stableChPointTimes.ToArray();
            return stableChPointTempers.ToArray();
        }
        /// <summary>
        /// 检查断电前进采样的点时间 
        /// 通道要求一致
        /// （TT算法     最后一位 稳态判定点  SampleDataNum = 1   SampleDataInterval 扩展成采样间隔了 方便后边统一计算方法）
        /// </summary>
        /// <param name="steadyStateTime"></param>
        /// <param name="steadyPointIndex"></param>
        /// <param name="steadyPointNum"></param>
        /// <param name="totalSeconds"></param>
        /// <param name="sampleDataInterval"></param>
        /// <param name="sampleTimePercent"></param>
        /// <returns></returns>

        private DateTime CalcSteadyPointTimeOfTempUpWithoutTime(DateTime steadyStateTime, int steadyPointIndex, int steadyPointNum, double totalSeconds, int sampleDataInterval, int sampleTimePercent)
        {
            // The spacing is SampleTimePercent percent of the seconds from the setting's start to
            // the steady-state time, but never less than sampleDataInterval. For 10 h (36000 s) at
            // 2 %, the spacing is 720 s, above a 300 s floor; at 0 %, the 300 s applies.
            double intervalSecond = 1;
            //通过计算检查 是否需要相比之前的间隔数据更多一些
            double t = (steadyStateTime - setting.Setting.StartTime).TotalSeconds * sampleTimePercent * 1.0 / 100;
            // A spacing equal to the floor takes the first branch; both give the same value.
            if (t >= sampleDataInterval)
                intervalSecond = t;  //扩容
            else
                intervalSecond = sampleDataInterval;  //下限保护

            return steadyStateTime.AddSeconds((steadyPointIndex + 1 - steadyPointNum) * intervalSecond);
        }

        /// <summary>
        /// 检查断电前进采样的点时间 
        /// 通道要求一致
        /// （TT算法     最后一位 稳态判定点  SampleDataNum = 1   SampleDataInterval 扩展成采样间隔了 方便后边统一计算方法）
        /// </summary>
        /// <param name="steadyStateTime"></param>
        /// <param name="steadyPointIndex"></param>
        /// <param name="steadyPointNum"></param>
        /// <param name="sampleDataInterval"></param>
        /// <returns></returns>

        private DateTime CalcSteadyPointTimeOfTempUpWithTime(DateTime steadyStateTime, int steadyPointIndex, int steadyPointNum, int sampleDataInterval)
        {
            // Fixed spacing: point k is (k + 1 - N) × sampleDataInterval seconds from the
            // steady-state time. With N = 5 and 60 s, the first point lies 4 minutes before it.
            return steadyStateTime.AddSeconds((steadyPointIndex + 1 - steadyPointNum) * sampleDataInterval);
        }

        //稳态温度开始时间
        private DateTime GetConditionMatchedTime(IDataProvider provider, TempUpTestSetting setting)
        {
            // Returns the earlier of the time stored in Ext02 and the time of the last sample.
            // With Ext02 null, matchTime stays DateTime.MinValue and is returned, which the caller
            // treats as no steady-state time.
            long firstDataIndex, lastDataIndex;
            provider.GetDataRange(out firstDataIndex, out lastDataIndex);
            DateTime outputEndTime;
            provider.GetTime(lastDataIndex, out outputEndTime);

	        DateTime matchTime = DateTime.MinValue;
		    // DateTime.Parse throws a FormatException for text it cannot read as a date and time.
		    if (this.setting.Setting.Ext02 != null) 
		    {
			    matchTime = DateTime.Parse (this.setting.Setting.Ext02);
		    }
		    // A stored time at or after the last sample is replaced by the last sample's time.
		    if (matchTime < outputEndTime) 
		    {
                return matchTime;
		    } 
		    else 
		    {
                return outputEndTime;
		    }
        }

        /// <summary>
        /// Collects (data number, value) pairs for the samples with status zero between the two
        /// numbers inclusive. When the first number exceeds the second, the loop does not run and
        /// the list is empty. An out-of-range channel index also gives an empty list and returns
        /// false; the callers here test the list rather than the result.
        /// </summary>
        private bool GetChannelData(IDataProvider provider, int channelIndex, long cursorA, long cursorB, out List<Tuple<long, double>> datas)
        {
            bool result = false;

            datas = new List<Tuple<long, double>>();
            if (channelIndex >= 0 && channelIndex < provider.TagNum)
            {
                IChannel channel = provider.GetChannel(channelIndex);
                double value;
                DataStatus status;
                byte type;
                // Every data number in the range is read one at a time, so the cost grows with the
                // window length, as with the 36-to-72-hour cycle range.
                for (long i = cursorA; i <= cursorB; i++)
                {
                    channel.GetData(i, out value, out status, out type);
                    if (status == 0)
                    {
                        datas.Add(new Tuple<long, double>(i, value));
                    }
                }
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Scans the inclusive range for the lowest and highest valid values and their data
        /// numbers. Strict comparisons keep the earliest sample on ties. Without valid samples the
        /// sentinels double.MaxValue, double.MinValue and -1 remain.
        /// </summary>
        private bool GetChannelMinMaxData(IDataProvider provider, int channelIndex, long cursorA, long cursorB, out long minValueNo, out double minValue, out long maxValueNo, out double maxValue)
        {
            bool result = false;

            minValueNo = -1;
            maxValueNo = -1;
            // The sentinels make the first valid sample become both minimum and maximum.
            minValue = double.MaxValue;
            maxValue = double.MinValue;
            if (channelIndex >= 0 && channelIndex < provider.TagNum)
            {
                IChannel channel = provider.GetChannel(channelIndex);
                double value;
                DataStatus status;
                byte type;
                for (long i = cursorA; i <= cursorB; i++)
                {
                    channel.GetData(i, out value, out status, out type);
                    if (status == 0)
                    {
                        // Both tests run on every valid sample, so a single valid sample fills
                        // both the minimum and the maximum.
                        if (value > maxValue)
                        {
                            maxValue = value;
                            maxValueNo = i;
                        }
                        if (value < minValue)
                        {
                            minValue = value;
                            minValueNo = i;
                        }
                    }
                }

                result = true;
            }
            return result;
        }
        /// <summary>
        /// Falls back to the whole provider range, OriginNo to NextNo - 1, when either cursor is
        /// negative or both are equal. Otherwise it only puts them in ascending order: -1 and 80
        /// give the full range, 200 and 150 give 150 and 200.
        /// </summary>
        private static void CheckCursor(IDataProvider provider, ref long cursorA, ref long cursorB)
        {
            if (cursorA < 0 || cursorB < 0 || cursorA == cursorB)
            {
                cursorA = provider.OriginNo;
                cursorB = provider.NextNo - 1;
            }
            else  //互换
            {
                // Swapping keeps the later loops, which count upward from cursorA to cursorB, from
                // being empty.
                if (cursorA > cursorB)
                {
                    long tmp = cursorA;
                    cursorA = cursorB;
                    cursorB = tmp;
                }
            }
        }
    }
}

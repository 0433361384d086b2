/*
 * Fills a JSON report object for a temperature-rise test with the stop condition, the sample
 * interval, the time range and per-group statistic tables. GenerateReport picks the record range
 * from the provider or from two cursors. It then asks MakeTableData for one formatted row per
 * channel and writes a flat table under 统计数据, plus one table per group whose first row carries the
 * group's highest and lowest values. MakeTableData, GenResetTestReport and GenSingleActionReport
 * each build a fresh DataStatistics from the same settings, provider and cursors. The last two
 * copy its key/value results straight into the JSON object as text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using StatisticResult = MelviRix.Test.Logic.StatisticResult;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace MelviRix.Test.Panel
{
    public class TempUpTestReportGenerator
    {
        /// <summary>
        /// Writes every field into obj in place, so obj must accept string keys; nothing is
        /// returned. Cursors below zero mean the full recorded range.
        /// </summary>
        public static void GenerateReport(TempUpTestSetting testSetting, DisplaySetting dispSetting, IDataProvider provider, SystemData sysData, string workFolder, JToken obj, long cursorA = -1, long cursorB = -1)
        {
            // Each branch fills both a localized key and an English key with the same stop
            // condition.
            var stopType = testSetting.StopCondition.Type;
            if (stopType == Condition.ConditionType.Infinite)
            {
                // 停止条件(手动)
                obj["停止条件"] = Resource.IDS_ManualStop;
                obj["StopCondition"] = "Manual stop";
            }
            else if (stopType == Condition.ConditionType.RunTime)
            {
                // 停止条件(指定运行时间)
                var runTime = testSetting.StopCondition.RunTime;
                // Only days, hours and minutes are shown and seconds of the run time are dropped;
                // e.g. 1 day 2 h 30 min 45 s prints the values 1, 2 and 30.
                string textRunTime = string.Format(Resource.IDS_FMT_SpecifyRunTime, runTime.Days, runTime.Hours, runTime.Minutes);
                obj["停止条件"] = textRunTime;
                string textRunTimeEng = string.Format("Run {0}days {1}hours {2}minutes", runTime.Days, runTime.Hours, runTime.Minutes);
                obj["StopCondition"] = textRunTimeEng;
            }
            else
            {
                // 停止条件(判定条件)
                obj["停止条件"] = ConditionParameterMaker.MakeConditionParameter(testSetting.StopCondition);
                obj["StopCondition"] = ConditionParameterMaker.MakeConditionParameterEng(testSetting.StopCondition);
            }

            // The setting holds seconds while the interval list is keyed by milliseconds, so 0.5
            // becomes 500 before lookup; the cast truncates any fraction of a millisecond.
            var interval = DataConvertor.GetName(sysData.intervalList, (int)(testSetting.Setting.Interval * 1000.0));
            var msecond = Resource.IDS_MSecond;
            var second = Resource.IDS_Second;
            var minute = Resource.IDS_Minute;
            // The looked-up name uses localized unit words; they are swapped for English ones so
            // SampleInterval ends up as English text.
            interval = interval.Replace(msecond, "millisecond");
            interval = interval.Replace(second, "second");
            interval = interval.Replace(minute, "minute");
            obj["SampleInterval"] = interval;

            string groupFormat;
            string yes;
            // UL mode uses fixed English group labels and V as the ambient-channel mark; other
            // modes take both from localized resources.
            if (ConfigurationManager.AppSettings["ProductMode"] == "UL")
            {
                // D02 pads the one-based group number, e.g. index 0 gives Group01.
                groupFormat = "Group{0:D02}";
                yes = "V";
            }
            else
            {
                groupFormat = Resource.IDS_FmtGroupNo;
                yes = Resource.IDS_Yes;
            }
            // By default the range runs from the first stored record to the last one, since NextNo
            // is one past the last.
            var startNo = provider.OriginNo;
            var endNo = provider.NextNo - 1;
            // 设置游标
            if (cursorA >= 0 && cursorB >= 0 && cursorA != cursorB)
            {
                startNo = cursorA < cursorB ? cursorA : cursorB;
                endNo = cursorA < cursorB ? cursorB : cursorA;
            }

            DateTime startDate;
            provider.GetTime(startNo, out startDate);
            DateTime endDate;
            provider.GetTime(endNo, out endDate);
            obj["开始时间"] = startDate.ToString("yyyy/MM/dd HH:mm:ss");
            obj["结束时间"] = endDate.ToString("yyyy/MM/dd HH:mm:ss");
            // The total omits seconds; e.g. 1 day 2 h 5 min 40 s prints 1Day 02h:05m.
            var timeSpan = endDate - startDate;
            obj["总时间"] = string.Format("{0}Day {1:00}h:{2:00}m", timeSpan.Days, timeSpan.Hours, timeSpan.Minutes);

            StatisticResult result;
            // The returned list has one row per channel across all groups in group order, so it is
            // indexed below by the absolute channel index.
            var groupValues = MakeTableData(testSetting, dispSetting, provider, sysData, out result, cursorA, cursorB);

            // Flat table: for every shown group, a header row followed by one row per visible
            // channel.
            JArray groupStatisticValues = new JArray();
            obj["统计数据"] = groupStatisticValues;

            // Group index is applied to both the test settings and the display settings, so the
            // two group lists must line up.
            for (var index = 0; index < testSetting.Setting.Groups.Count; ++index)
            {
                var group = testSetting.Setting.Groups[index];
                var dispGroup = dispSetting.groups[index];
                // A group is shown only if it is enabled for display and has at least one enabled
                // wave.
                bool useGroup = dispGroup.use && dispGroup.waves.Where(w => w.use).Count() > 0;
                // The group name is written for every group, shown or not.
                obj[string.Format("组名{0}", index + 1)] = group.Name;
                if ((group.Channels.Count > 0) & useGroup)
                {
                    JArray tempStatisticValues = new JArray();
                    obj[string.Format("统计组{0}", index + 1)] = tempStatisticValues;

                    JArray groupValueArray = new JArray();
                    groupStatisticValues.Add(groupValueArray);

                    // 总体数值
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add(string.Format(groupFormat, index + 1));
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");
                    groupValueArray.Add("-");

                    // 分组数据
                    int startCh = testSetting.Setting.GetGroupStartChannelIndex(index);
                    int lastCh = startCh + testSetting.Setting.Groups[index].Channels.Count - 1;

                    // Starting at the opposite extremes lets the first parsed value replace them;
                    // if no channel parses, both display strings stay empty.
                    double maxTemperatureRise = double.MinValue;
                    double minTemperatureRise = double.MaxValue;
                    string maxTemperatureRiseDispValue = "";
                    string minTemperatureRiseDispValue = "";
                    for (int ch = startCh; ch <= lastCh; ++ch)
                    {
                        var tempIndex = ch - startCh;
                        if (dispGroup.waves[tempIndex].use == false)
                            continue;
                        JArray tempValueArray = new JArray();
                        groupStatisticValues.Add(tempValueArray);

                        // Column 0 is the channel's one-based position inside its group, not its
                        // absolute index.
                        tempValueArray.Add((tempIndex + 1).ToString());

                        // Packs the wave colour with red in the lowest byte, green next and blue
                        // above, e.g. R=0x12, G=0x34, B=0x56 gives 0x563412.
                        int rgb = dispGroup.waves[tempIndex].color.B;
                        rgb <<= 8;
                        rgb += dispGroup.waves[tempIndex].color.G;
                        rgb <<= 8;
                        rgb += dispGroup.waves[tempIndex].color.R;
                        tempValueArray.Add(rgb);

                        var rowValue = groupValues[ch];

                        // Columns 2 to 26 follow in fixed order; the total row below overwrites
                        // columns 6 and 23 by position, which are MaxTemper and MinTemper here, so
                        // any reordering must keep those positions in step.
                        tempValueArray.Add(rowValue.BenchOrDevice);
                        tempValueArray.Add(rowValue.TerminalOrChannel);
                        tempValueArray.Add(rowValue.Name);
                        if (rowValue.IsAmbientCh) {
                            tempValueArray.Add(yes);
                        } else {
                            tempValueArray.Add("");
                        }
                        tempValueArray.Add(rowValue.MaxTemper);
                        tempValueArray.Add(rowValue.MaxTermperTime);
                        tempValueArray.Add(rowValue.StartAmbientTempers01);
                        tempValueArray.Add(rowValue.StartAmbientTempers02);
                        tempValueArray.Add(rowValue.StartAmbientTempers03);
                        tempValueArray.Add(rowValue.AmbientTempersOnMaxTemper01);
                        tempValueArray.Add(rowValue.AmbientTempersOnMaxTemper02);
                        tempValueArray.Add(rowValue.AmbientTempersOnMaxTemper03);
                        tempValueArray.Add(rowValue.StartTemper);
                        tempValueArray.Add(rowValue.EndTemper);
                        tempValueArray.Add(rowValue.MaxTemperRise);
                        tempValueArray.Add(rowValue.RegressionTemper);
                        tempValueArray.Add(rowValue.RegressionTemper01);
                        tempValueArray.Add(rowValue.UplimitTemper);
                        tempValueArray.Add(rowValue.SteadyStateTemper01);
                        tempValueArray.Add(rowValue.SteadyStateTemper02);
                        tempValueArray.Add(rowValue.SteadyStateTemper03);
                        tempValueArray.Add(rowValue.MinTemper);
                        tempValueArray.Add(rowValue.MinTermperTime);
                        tempValueArray.Add(rowValue.SteadyStateTemper04);
                        tempValueArray.Add(rowValue.SteadyStateTemper05);

                        double maxTr, minTr;
                        // Values are parsed back from their formatted text, so a channel showing
                        // "-" for its max or min fails parsing and is left out; both must parse
                        // for either to count.
                        if (Double.TryParse(rowValue.MaxTemper, out maxTr)
                            && Double.TryParse(rowValue.MinTemper, out minTr)) {
                            // Keeps the largest channel maximum and the smallest channel minimum;
                            // each display string uses the decimal places of the channel that
                            // supplied it.
                            if (!Double.IsNaN(maxTr) && maxTr > maxTemperatureRise) {
                                maxTemperatureRise = maxTr;
                                maxTemperatureRiseDispValue = rowValue.Convert(maxTemperatureRise);
                            }
                            if (!Double.IsNaN(minTr) && minTr < minTemperatureRise) {
                                minTemperatureRise = minTr;
                                minTemperatureRiseDispValue = rowValue.Convert(minTemperatureRise);
                            }
                        }
                        // The per-group table gets its own copy, separate from the row already
                        // added to the flat table.
                        tempStatisticValues.Add(tempValueArray.DeepClone());
                    }
                    // 添加最大温升
                    var totalArray = ((JToken)groupValueArray.DeepClone()) as JArray;
                    totalArray[6] = maxTemperatureRiseDispValue;
                    totalArray[23] = minTemperatureRiseDispValue;
                    tempStatisticValues.Insert(0, totalArray);

                }
                else
                {
                    // Hidden groups and groups without channels still get an empty 统计组 entry, so
                    // every group number has a key.
                    JArray tempStatisticValues = new JArray();
                    obj[string.Format("统计组{0}", index + 1)] = tempStatisticValues;
                }
            }
        }

        // 製作表格輸出資料
        private static List<TempUpTestStatisticValue> MakeTableData(TempUpTestSetting testSetting, DisplaySetting displaySetting, IDataProvider provider, SystemData sysData, out StatisticResult result, long cursorA = -1, long cursorB = -1)
        {
            // Runs a fresh statistics pass over the selected range; the result is also handed back
            // through the out parameter.
            DataStatistics dataStatistics = new DataStatistics(testSetting, displaySetting, provider, cursorA, cursorB);

            StatisticResult rslt = dataStatistics.GenerateStatisticResult();
            result = rslt;

            List<TempUpTestStatisticValue> statisticValues = new List<TempUpTestStatisticValue>();
            // Flattens group by group, then channel by channel, which yields the absolute channel
            // order GenerateReport indexes into.
            for (int groupIndex = 0; groupIndex < rslt.statisticGroups.Length; ++groupIndex)
            {
                for (int statisticChannelIndex = 0; statisticChannelIndex < rslt.statisticGroups[groupIndex].statisticChannels.Length; ++statisticChannelIndex)
                {
                    var statisticValue = new TempUpTestStatisticValue(rslt.statisticGroups[groupIndex].statisticChannels[statisticChannelIndex], sysData);
                    statisticValues.Add(statisticValue);
                }
            }

            return statisticValues;
        }

        /// <summary>
        /// 生成复位测试报告
        /// </summary>
        /// <param name="testSetting"></param>
        /// <param name="dispSetting"></param>
        /// <param name="provider"></param>
        /// <param name="obj"></param>
        public static Dictionary<string, object> GenResetTestReport(TempUpTestSetting testSetting, DisplaySetting dispSetting,
            IDataProvider provider, JToken obj, long cursorA = -1, long cursorB = -1, Boolean cursor = false)
        {
            // Builds its own statistics over the cursor range; the cursor flag is passed through
            // unchanged.
            DataStatistics dataStatistics = new DataStatistics(testSetting, dispSetting, provider, cursorA, cursorB);
            var dic = dataStatistics.GenerateStatisticResetTestResult(cursor);

            foreach (var item in dic)
            {
                // Each value is stored as its text form, with a null value staying null; the
                // dictionary with the typed values is returned as well.
                obj[item.Key] = item.Value?.ToString();
            }
            return dic;
        }

        /// <summary>
        /// 生成尖峰量测报告
        /// </summary>
        /// <param name="testSetting"></param>
        /// <param name="displaySetting"></param>
        /// <param name="provider"></param>
        /// <param name="obj"></param>
        public static Dictionary<string, object> GenSingleActionReport(TempUpTestSetting testSetting, DisplaySetting displaySetting,
            IDataProvider provider, JToken obj, long cursorA = -1, long cursorB = -1, Boolean cursor = false)
        {
            DataStatistics dataStatistics = new DataStatistics(testSetting, displaySetting, provider, cursorA, cursorB);
            // Same copying as GenResetTestReport, but using the single-action statistics.
            var dic = dataStatistics.GenerateStatisticSingleActionResult(cursor);

            foreach (var item in dic)
            {
                obj[item.Key] = item.Value?.ToString();
            }

            return dic;
        }
    }
}

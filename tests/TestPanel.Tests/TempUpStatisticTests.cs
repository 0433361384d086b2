/*
 * Builds a temperature-rise test in memory, records its channels into a MemDataProvider, and
 * checks what TempUpTestReportGenerator and DataStatistics derive from that recording. Report
 * makes a winding and ambient case for the statistics rows: it stores the ambient choice and base
 * temperature through StoreExtData, reads them back in a new TempUpTestSetting, and returns the
 * JObject, whose rows the tests read by column index. Recorded and ResetReport build any number of
 * channels from a value function for the reset and single-action reports, which return
 * dictionaries keyed by text. Each sample is a 2-byte status word followed by a 4-byte float,
 * channel by channel within each scan.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using MelviRix.Test.Condition;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// The temperature-rise report's statistics rows: TempUpTestReportGenerator runs 042's
    /// DataStatistics over a recorded provider and writes each channel through
    /// TempUpTestStatisticValue (one decimal, "-" where a figure does not apply).
    /// </summary>
    public class TempUpStatisticTests
    {
        /// <summary>
        /// Time of scan 0; the expected time of the maximum is built from it, so it must match the
        /// provider's start.
        /// </summary>
        static readonly DateTime Start = new DateTime(2026, 1, 5, 8, 0, 0);

        // One winding channel and one ambient channel, 5 scans a minute apart.
        static readonly float[] Winding = { 20.0f, 45.5f, 80.26f, 78.0f, 75.0f };
        /// <summary>
        /// Ambient at the same scans; 24.94 is what the room reads when the winding peaks.
        /// </summary>
        static readonly float[] Ambient = { 20.0f, 21.0f, 24.94f, 25.0f, 25.5f };

        /// <summary>
        /// A channel with one decimal, unit ℃ and an upper limit of 120, which appears as "120.0"
        /// in column 19; its ID is the value TestChannelSetting.DevChID refers to.
        /// </summary>
        static DeviceChannelSetting Channel(long id, int no, string tag)
        {
            var info = new ChannelInfo { no = no, tagNo = tag, tagComment = tag, unit = "℃", decimalPoint = 1, max = 120 };
            return new DeviceChannelSetting { ID = id, DevID = 1, Channel = info };
        }

        /// <summary>
        /// The provider index is the channel number minus one, so channel 1 lands at index 0.
        /// </summary>
        static TagInfo Tag(DeviceChannelSetting ch)
        {
            return new TagInfo { index = (short)(ch.Channel.no - 1), tagNo = ch.Channel.tagNo, tagComment = ch.Channel.tagNo, decimalPoint = 1, dataType = (int)DataType.Float, channelInfo = ch.Channel };
        }

        static JObject Report(long cursorA, long cursorB)
        {
            // IDs 11 and 12 are the values the group's DevChID entries point at.
            var winding = Channel(11, 1, "Winding");
            var ambient = Channel(12, 2, "Room");
            var test = new TestSetting { Name = "TempUp", Interval = 60 };
            var group = new TestGroupSetting { Name = "Motor" };
            group.Channels.Add(new TestChannelSetting { Name = "Winding", DevID = 1, DevChID = 11, Channel = winding });
            group.Channels.Add(new TestChannelSetting { Name = "Room", DevID = 1, DevChID = 12, Channel = ambient });
            test.Groups.Add(group);

            // As the editor stores it and the runner reads it back from the test.
            var edited = new TempUpTestSetting(test) { UseBaseTemperature = true, BaseTemperature = 40 };
            // Tag index 1, the Room channel, becomes the ambient of the first group.
            edited.GroupAmbients[0].TagIndexList.Add(1);
            // StoreExtData writes the edits into the test, and the fresh TempUpTestSetting below
            // reads them back, so the report sees only what was stored.
            edited.StoreExtData();
            var setting = new TempUpTestSetting(test);

            // Scans are 60 s apart, so scan 2 falls 2 minutes after Start.
            var provider = new MemDataProvider(new List<TagInfo> { Tag(winding), Tag(ambient) }, 0, Start, 60.0, 100);
            var records = new List<byte>();
            for (int i = 0; i < Winding.Length; i++)
            {
                // For each scan: status 0 and the winding value, then the same for the room, in
                // tag-index order.
                records.AddRange(BitConverter.GetBytes((ushort)0));
                records.AddRange(BitConverter.GetBytes(Winding[i]));
                records.AddRange(BitConverter.GetBytes((ushort)0));
                records.AddRange(BitConverter.GetBytes(Ambient[i]));
            }
            provider.AppendData(0, records.ToArray());

            var sysData = new SystemData
            {
                deviceList = new List<NameValueItem> { new NameValueItem("Logger", 1) },
                benchList = new List<NameValueItem>(),
                intervalList = new List<NameValueItem> { new NameValueItem("1min", 60000) },
                timeMode = TrendTimeMode.ElapsedTimeMode,
            };
            var obj = new JObject();
            // With -1 for both cursors the whole recording is used, as the first test below shows.
            TempUpTestReportGenerator.GenerateReport(setting, DisplaySettingHelper.ConstructDisplaySetting(provider), provider, sysData, "", obj, cursorA, cursorB);
            return obj;
        }

        [Fact]
        public void ReportRowsGiveTheRiseOverTheAmbientAtTheMaximum()
        {
            JObject obj = Report(-1, -1);
            // Row 0 is the group line; rows 1 and 2 are the channels in group order.
            var rows = (JArray)obj["统计组1"];
            Assert.Equal(3, rows.Count);

            // Winding: maximum 80.26 at 10:02 -> "80.3"; the room then read 24.94 -> "24.9";
            // rise 80.3 - 24.9 = 55.4; with the base 40: 95.4, rounded 95.
            var winding = (JArray)rows[1];
            Assert.Equal("Winding", (string)winding[4]);
            Assert.Equal("", (string)winding[5]);
            Assert.Equal("80.3", (string)winding[6]);
            Assert.Equal(Start.AddMinutes(2).ToString(), (string)winding[7]);
            Assert.Equal("20.0", (string)winding[8]);
            Assert.Equal("-", (string)winding[9]);
            Assert.Equal("24.9", (string)winding[11]);
            Assert.Equal("20.0", (string)winding[14]);
            Assert.Equal("75.0", (string)winding[15]);
            Assert.Equal("55.4", (string)winding[16]);
            Assert.Equal("95.4", (string)winding[17]);
            Assert.Equal("95", (string)winding[18]);
            Assert.Equal("120.0", (string)winding[19]);
            Assert.Equal("20.0", (string)winding[23]);

            // The ambient channel is marked and has no rise of its own.
            var room = (JArray)rows[2];
            // Column 5 is filled only on the ambient channel.
            Assert.NotEqual("", (string)room[5]);
            Assert.Equal("25.5", (string)room[6]);
            Assert.Equal("-", (string)room[11]);
            Assert.Equal("-", (string)room[16]);
            Assert.Equal("-", (string)room[17]);

            // The group line: highest maximum and lowest minimum of its channels.
            Assert.Equal("80.3", (string)rows[0][6]);
            Assert.Equal("20.0", (string)rows[0][23]);
        }

        [Fact]
        public void CursorsGivenBackwardsLimitTheRangeAndItsEnds()
        {
            // Scans 3 back to 1: the maximum stays 80.26 (scan 2), the start is scan 1, the end scan 3.
            JObject obj = Report(3, 1);
            var winding = (JArray)((JArray)obj["统计组1"])[1];
            Assert.Equal("80.3", (string)winding[6]);
            Assert.Equal("45.5", (string)winding[14]);
            Assert.Equal("21.0", (string)winding[8]);
            Assert.Equal("78.0", (string)winding[15]);
            Assert.Equal("45.5", (string)winding[23]);
        }

        // One group of the named channels, a scan every 10 minutes; value(channel, scan) gives each
        // sample, NaN for a scan without a valid reading.
        static TempUpTestSetting Recorded(int scans, Func<int, int, float> value, out MemDataProvider provider, params string[] names)
        {
            // An interval of 600 s matches the provider below, so six scans make an hour.
            var test = new TestSetting { Name = "Reset", Interval = 600 };
            var group = new TestGroupSetting { Name = "Motor" };
            var tags = new List<TagInfo>();
            for (int c = 0; c < names.Length; c++)
            {
                var ch = Channel(11 + c, c + 1, names[c]);
                group.Channels.Add(new TestChannelSetting { Name = names[c], DevID = 1, DevChID = 11 + c, Channel = ch });
                tags.Add(Tag(ch));
            }
            test.Groups.Add(group);
            provider = new MemDataProvider(tags, 0, Start, 600.0, 1000);
            var records = new List<byte>();
            for (int i = 0; i < scans; i++)
                for (int c = 0; c < names.Length; c++)
                {
                    float v = value(c, i);
                    // NaN samples are written with status word 0x0100, all others with 0.
                    records.AddRange(BitConverter.GetBytes((ushort)(float.IsNaN(v) ? 0x0100 : 0)));
                    records.AddRange(BitConverter.GetBytes(v));
                }
            provider.AppendData(0, records.ToArray());
            // Built after the groups are complete, from the same TestSetting the provider's tags
            // came from.
            return new TempUpTestSetting(test);
        }

        static Dictionary<string, object> ResetReport(int scans, Func<int, int, float> value, params string[] names)
        {
            // Each call records its own provider, so reports never share samples.
            var setting = Recorded(scans, value, out MemDataProvider provider, names);
            return TempUpTestReportGenerator.GenResetTestReport(setting, DisplaySettingHelper.ConstructDisplaySetting(provider), provider, new JObject());
        }

        [Fact]
        public void ResetReportOfARiseWithoutTurningPointsHasNoResetTemperature()
        {
            // 73 hours of a winding that only rises (no protector cycle), a scan every 10 minutes.
            var dic = ResetReport(73 * 6 + 1, (c, i) => 20.0f + i * 0.1f, "Winding");
            // 21.2 comes from scan 12, the end of hour 2; with no turning point the reset
            // temperature is 0.
            Assert.Equal(21.2, (double)dic["1到2小时内最大温度"], 3);
            Assert.Equal("0", dic["1到2小时内最大复位温度"].ToString());
            // 63.2 comes from scan 432, at 72 hours.
            Assert.Equal(63.2, (double)dic["71到72小时内最大温度"], 3);
            Assert.Equal("0", dic["71到72小时内最大复位温度"].ToString());
            Assert.Equal("0", dic["36循环周期中通电的时间"]);
        }

        // A report needs a display setting; with neither providers nor settings there is none.
        [Fact]
        public void NoProvidersAndNoDisplaySettingsLackADisplaySetting()
        {
            Assert.True(DisplaySettingHelper.LackDisplaySetting(null, null));
        }

        [Fact]
        public void ResetReportTwoTo72HourMaximumLeavesOutTheSecondHour()
        {
            // The winding peaks at 100 an hour and a half in, then rises slowly to 63.2 at 72 hours.
            var dic = ResetReport(73 * 6 + 1, (c, i) => i == 9 ? 100f : 20.0f + i * 0.1f, "Winding");
            Assert.Equal(100.0, (double)dic["1到2小时内最大温度"], 3);
            Assert.Equal(63.2, (double)dic["2到72小时内最大温度"], 3);
        }

        // Three hours: the first winding has no valid reading in the first hour, the second none
        // after it.
        static float Broken(int c, int i) { return (c == 0 ? i <= 6 : i >= 6) ? float.NaN : (c == 0 ? 50f : 40f); }

        [Fact]
        public void ResetReportTakesTheMaximumOfTheChannelsThatHaveSamples()
        {
            // Broken makes W1 NaN for scans 0 to 6 and 50 after, and W2 40 for scans 0 to 5 and
            // NaN from 6 on. So the first hour's maximum is W2's 40 and is named W2, and every
            // later window gets W1's 50.
            var dic = ResetReport(19, Broken, "W1", "W2");
            Assert.Equal(40.0, (double)dic["1小时内最大温度"], 3);
            Assert.Equal("W2", dic["1小时内最大温度NO"]);
            Assert.Equal(50.0, (double)dic["1到2小时内最大温度"], 3);
            Assert.Equal(50.0, (double)dic["2到72小时内最大温度"], 3);
        }

        [Fact]
        public void SingleActionReportKeepsAMaximumAfterAChannelWithoutSamples()
        {
            // The same recording as the reset case, read through the single-action report.
            var setting = Recorded(19, Broken, out MemDataProvider provider, "W1", "W2");
            var dic = TempUpTestReportGenerator.GenSingleActionReport(setting, DisplaySettingHelper.ConstructDisplaySetting(provider), provider, new JObject());
            Assert.Equal(40.0, (double)dic["1小时内最大温度"], 3);
            // The maximum after the first hour is W1's 50, even though W2 has no samples there.
            Assert.Equal(50.0, (double)dic["1小时后最大温度"], 3);
        }

        [Fact]
        public void SteadyStateTemperatureOfTheSecondGroupReadsItsOwnChannel()
        {
            // Group 2's only channel is the provider's second; the steady point is the third scan.
            var setting = Recorded(5, (c, i) => c == 0 ? 30f : 60f + i, out MemDataProvider provider, "A", "B");
            var second = new TestGroupSetting { Name = "Second" };
            // B moves into a new second group and leaves the first, so the second group's only
            // channel sits at provider index 1 while being first in its group.
            second.Channels.Add(setting.Setting.Groups[0].Channels[1]);
            setting.Setting.Groups[0].Channels.RemoveAt(1);
            setting.Setting.Groups.Add(second);
            setting.Setting.StartTime = Start;
            setting.Setting.Status = TestRunStatus.StopConditionMatched;
            // The steady time is 20 minutes after the start, which at 10 minutes a scan is scan 2.
            setting.Setting.Ext02 = Start.AddMinutes(20).ToString("yyyy-MM-dd HH:mm:ss");
            setting.StopCondition.Type = ConditionType.TemperTimeRatio;
            // One sample per steady value, so each list below holds a single figure.
            setting.StopCondition.SampleDataNum = 1;

            var rslt = new MelviRix.Test.Logic.DataStatistics(setting, DisplaySettingHelper.ConstructDisplaySetting(provider), provider).GenerateStatisticResult();
            Assert.Equal(new[] { 30.0 }, rslt.statisticGroups[0].statisticChannels[0].SteadyStateTempers);
            // 62 is B's reading at scan 2; A's reading at that scan is 30.
            Assert.Equal(new[] { 62.0 }, rslt.statisticGroups[1].statisticChannels[0].SteadyStateTempers);
        }
    }
}

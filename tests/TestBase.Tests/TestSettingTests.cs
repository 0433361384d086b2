/*
 * Checks that test settings survive a store-then-rebuild round trip through their extended byte
 * data. One test fills a temperature-rise setting, stores it, and has the factory rebuild it from
 * nothing but a class name and the stored ExtSetting. The other rebuilds a trend-wave setting
 * straight from the stored TestSetting. In both, StoreExtData must run after the last change,
 * since the rebuilt object sees only what that call wrote.
 */
using System.Collections.Generic;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Logic;
using Xunit;

namespace TestBase.Tests
{
    public class TestSettingTests
    {
        [Fact]
        public void FactoryCreatesTempUpSettingFromClassNameAndBytes()
        {
            var stored = new TempUpTestSetting();
            stored.UseBaseTemperature = true;
            stored.BaseTemperature = 25.5;
            // Indexing GroupAmbients[1] on a fresh object only works because the setting creates
            // at least two ambient groups itself.
            stored.GroupAmbients[1].TagIndexList.Add(3);
            stored.StopCondition.Type = ConditionType.TempUpWithTime;
            stored.StopCondition.SampleDataNum = 12;
            stored.StoreExtData();

            // The new TestSetting carries only the class name and the bytes, so the factory has to
            // choose the type from the name and fill every field from ExtSetting alone.
            var setting = new TestSetting { ClassName = "TempUpTestSetting", ExtSetting = stored.Setting.ExtSetting };
            // With 'as', a wrong type from the factory becomes null, which the NotNull check
            // catches before the other assertions dereference it.
            var created = TestSettingFactory.CreateTestSetting(setting) as TempUpTestSetting;

            Assert.NotNull(created);
            Assert.True(created.UseBaseTemperature);
            Assert.Equal(25.5, created.BaseTemperature);
            Assert.Equal(new List<short> { 3 }, created.GroupAmbients[1].TagIndexList);
            Assert.Equal(ConditionType.TempUpWithTime, created.StopCondition.Type);
            Assert.Equal(12, created.StopCondition.SampleDataNum);
        }

        [Fact]
        public void OsciDeviceRoundTripsThroughTrendWaveSettingBytes()
        {
            var stored = new TrendWaveStatisticTestSetting(new TestSetting());
            stored.Device.SampleRate = 200000;
            stored.Device.AcquisitionMode = AcquisitionModeType.RECS;
            stored.Device.Wiring = "3P4W";
            stored.Device.Channels.Add(new OsciChannel
            {
                ChNo = 2, SubChNo = 1, ChLabel = "U2", Coupling = CouplingMode.AC, Probe = ProbeType.ATCX10,
                Range = RangeType.RT_50V, Scale = 0.5, SampleRateRatio = 4, AndTrigger = AndTriggerType.eEnable,
            });
            stored.Device.NotAllowedChannels.Add(new OsciChannel { ChNo = 7, Module = "M720281" });
            stored.RecordSplitTime = 30;
            stored.StoreExtData();

            var restored = new TrendWaveStatisticTestSetting(stored.Setting);

            Assert.Equal(30, restored.RecordSplitTime);
            Assert.Equal(200000, restored.Device.SampleRate);
            Assert.Equal(AcquisitionModeType.RECS, restored.Device.AcquisitionMode);
            Assert.Equal("3P4W", restored.Device.Wiring);
            // Assert.Single also fails if the restore adds the channel twice, not just if it loses
            // it.
            OsciChannel ch = Assert.Single(restored.Device.Channels);
            Assert.True(ch.CompareTo(2, 1));
            Assert.Equal("U2", ch.ChLabel);
            Assert.Equal(CouplingMode.AC, ch.Coupling);
            Assert.Equal(ProbeType.ATCX10, ch.Probe);
            Assert.Equal(RangeType.RT_50V, ch.Range);
            Assert.Equal(0.5, ch.Scale);
            Assert.Equal(4, ch.SampleRateRatio);
            Assert.Equal(AndTriggerType.eEnable, ch.AndTrigger);
            Assert.Equal("M720281", Assert.Single(restored.Device.NotAllowedChannels).Module);
        }
    }
}

using System.IO;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using MelviRix.TestServer;
using Server.Tests;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// An offline high-speed test as 045's editor saves it (three empty groups, status STOPPED, its
    /// wave file in Ext04), run by the started server through the calls its runner makes, although
    /// it has no low-speed channel.
    /// </summary>
    public class HighSpeedOfflineRunTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public HighSpeedOfflineRunTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void OfflineTestStartsWithoutChannelsAndGetsTheFolderOfItsWave()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                HighSpeedOfflineManualTestSetting created = new HighSpeedOfflineManualTestSetting();
                TestSetting test = created.Setting;
                test.Type = (long)NodeType.Test;
                test.ParentType = (long)NodeType.Project;
                test.Name = "Offline";
                test.Ext05 = TestSetting.JoinSettingParam("Project", "Offline");
                test.Status = TestRunStatus.STOPPED;
                test.ClassName = "HighSpeedOfflineManualTestSetting";
                test.Ext04 = @"Records\Offline.wvf";
                for (int i = 1; i <= 3; i++)
                {
                    test.Groups.Add(new TestGroupSetting() { Name = "Group0" + i });
                }
                created.StoreExtData();
                long testID;
                Assert.Equal(ErrorCode.NoError, client.AddTest(test, out testID));
                Assert.Equal(ErrorCode.NoError, client.OpenTest(testID, test.Type, out TestSetting opened));
                Assert.False(opened.IsValidLowSpeedChannelExist());

                // The first start leaves the new test finished, and its runner's model then loads the
                // file named in Ext04 into the test's wave path, whose folder the start made.
                Assert.Equal(ErrorCode.NoError, client.StartTest(testID));
                Assert.Equal(ErrorCode.NoError, client.GetTestStatus(testID, out TestRunStatus status));
                Assert.True(TestRunnerStatusHelper.IsTestFinished(status));
                Assert.Equal(ErrorCode.NoError, client.GetOpenedTestSetting(testID, out TestSetting started));
                HighSpeedOfflineManualTestSetting setting = new HighSpeedOfflineManualTestSetting(started);
                Assert.Equal(@"Records\Offline.wvf", setting.Setting.Ext04);
                Assert.Equal(ErrorCode.NoError, client.GetSystemSetting(out SystemSetting system));
                Assert.True(Directory.Exists(Path.GetDirectoryName(system.DataFolder + setting.Setting.MakeWaveDataFilePath(0))));

                // Stop makes it a created test, which the next start runs.
                Assert.Equal(ErrorCode.NoError, client.StopTest(testID));
                Assert.Equal(ErrorCode.NoError, client.GetTestStatus(testID, out status));
                Assert.True(TestRunnerStatusHelper.IsTestCreated(status));
                Assert.Equal(ErrorCode.NoError, client.StartTest(testID));
                Assert.Equal(ErrorCode.NoError, client.GetTestStatus(testID, out status));
                Assert.True(TestRunnerStatusHelper.IsTestRunning(status));
                Assert.Equal(ErrorCode.NoError, client.StopTest(testID));
                Assert.Equal(ErrorCode.NoError, client.CloseTest(testID));
            }
        }

        [Fact]
        public void WaveChannelSpanKeepsTheFractionOfItsRange()
        {
            // A wave tag as the high-speed controller makes it for its provider: the channel's range
            // in millivolts gives its span in volts, times A plus B.
            OsciChannel channel = new OsciChannel() { Range = RangeType.RT_1_5V, A = 2, B = 0.5 };
            TagInfo tag = WaveDataFile.Convert(0, channel);
            Assert.Equal(-2.5, tag.channelInfo.min);
            Assert.Equal(3.5, tag.channelInfo.max);
        }
    }
}

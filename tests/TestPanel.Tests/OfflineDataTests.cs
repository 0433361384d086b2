/*
 * Produces a trend file by running a server test until it holds at least three records, then
 * copies that file to a temporary .ptf. The copy is loaded offline through LowSpeedDataController
 * with the server test already closed. A path that does not exist must then give FILE_NOT_FOUND.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Common;
using MelviRix.TestServer;
using Server.Tests;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// A data file opened offline (File › Open data file...): the runner's LowSpeedDataController,
    /// in offline mode, builds its history from a finished test's trend file taken as a .ptf. The
    /// panel's status change that starts this load is WPF and followed through the code.
    /// </summary>
    public class OfflineDataTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public OfflineDataTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void TrendFileOfAFinishedTestOpensOfflineWithItsChannelsAndData()
        {
            // A fresh GUID in the name keeps runs apart, and File.Copy below would throw if the
            // target already existed.
            string path = Path.Combine(Path.GetTempPath(), "offline-" + Guid.NewGuid().ToString("N") + ".ptf");
            using (TestServiceClient client = server.LoginAdmin())
            {
                long testID = ParallelScriptTests.StartTest(client);
                Stopwatch wait = Stopwatch.StartNew();
                long records = 0;
                // Polls every 500 ms for up to 30 s; on timeout the loop just ends and the
                // record-count assertion further down reports the failure.
                while (records < 3 && wait.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Thread.Sleep(500);
                    // The returned error code is not checked; the last out value is taken as the
                    // record count of data file 0.
                    client.ReadTestDataFileInfo(testID, 0, out _, out _, out _, out _, out int num);
                    records = num;
                }
                Assert.Equal(ErrorCode.NoError, client.StopTest(testID));
                // The setting and data folder are read before CloseTest, since the trend file's
                // path is built from them.
                Assert.Equal(ErrorCode.NoError, client.GetOpenedTestSetting(testID, out TestSetting setting));
                Assert.Equal(ErrorCode.NoError, client.GetSystemSetting(out SystemSetting system));
                Assert.Equal(ErrorCode.NoError, client.CloseTest(testID));
                File.Copy(system.DataFolder + setting.MakeTrendDataFilePath(), path);
            }

            LowSpeedDataController data = new LowSpeedDataController(0, 1000000);
            data.Initialize(8, false, true, path);
            Assert.Equal(ErrorCode.NoError, data.ConstructHistoryDataProvider());
            // Exactly one channel, because StartTest builds the test from the simulator's single
            // Status channel.
            Assert.Equal(new[] { "Status" }, data.GetChannelList());
            Assert.True(data.GetDataNum() >= 3);

            // Reusing the same controller shows that a second Initialize replaces the earlier file
            // path.
            data.Initialize(8, false, true, path + ".missing");
            Assert.Equal(ErrorCode.FILE_NOT_FOUND, data.ConstructHistoryDataProvider());
            File.Delete(path);
        }
    }
}

/*
 * Runs tests on the fixture's server with simulator devices and checks the live scans, data files,
 * marks, stored status and recovery after a restart. Each fact builds a TestSetting with the
 * fixture's helpers, adds and opens it, and starts it. The server then scans once a second on its
 * own, so WaitForData polls GetTestDataRange until the wanted scan number has arrived. Values
 * reads one tag over a range of scan numbers from any IDataProvider. Because it serves both the
 * live data from GetTestData and the file rebuilt by ReadDataFile, the two can be compared scan by
 * scan. One fact restarts the shared server, and the facts after it run on the restarted process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.DriverEx;
using MelviRix.Math;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Tests run by the server (TestService.Run) through TestServiceClient, on devices that are
    /// the 067 simulators: the sine simulator's CH1 and the DC power supply's Status.
    /// </summary>
    public class TestRunTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// The fixture's server and database are the same for every fact of this class.
        /// </summary>
        private readonly ServerFixture server;

        public TestRunTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void TestRunsWithMathChannelAndMark_AndItsDataFileReadsBack()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                // The tags come in device order, CH1 at index 0 and Status at index 1, and the
                // math channel M1 follows at index 2, as the next assertions confirm.
                TestSetting test = ServerFixture.NewTest("Run", ServerFixture.AddDevice(client, "Simulator", "CH1"), ServerFixture.AddDevice(client, "Simulator-DCPower", "Status"));
                MathConfig math = new MathConfig();
                // M1 is CH1 * 2 + 1 for each scan; a CH1 of 12.345 gives 25.690.
                Assert.True(math.LoadMathSetting(new JObject { ["MathSetting"] = new JObject { ["MathChannel"] = new JArray(new JObject
                {
                    ["TagNo"] = "M1", ["TagComment"] = "M1", ["DeciPos"] = 3, ["Min"] = -1000, ["Max"] = 1000, ["Unit"] = "",
                    ["Expression"] = "tag(\"CH1\")*2+1", ["TLOGTime"] = 3600,
                }) } }.ToString()));
                // The math config goes into the test before AddAndOpen, so the server receives it
                // with the test.
                test.SetTestMathConfig(math);
                long testID = ServerFixture.AddAndOpen(client, test);

                Assert.Equal(ErrorCode.NoError, client.StartTest(testID));
                // RunMask strips the other flag bits, so only the run state is compared.
                Assert.Equal(TestRunStatus.Running, StoredStatus(client, testID) & TestRunStatus.RunMask);

                // With start at 0 and end at the last scan number (at least 2), GetTestData asks
                // for every scan so far.
                long start = 0, end = WaitForData(client, testID, 2);
                MemDataProvider data;
                Assert.Equal(ErrorCode.NoError, client.GetTestData(testID, ref start, ref end, out data));
                Assert.Equal(new[] { "CH1", "Status", "M1" }, data.Tags.Select(t => t.tagNo));
                double[] ch1 = Values(data, 0, start, end);
                // A CH1 that never changed would let the math check below pass trivially.
                Assert.True(ch1.Distinct().Count() > 1, "CH1 does not advance");
                Assert.Equal(ch1.Select(v => v * 2 + 1), Values(data, 2, start, end), new Tolerance(0.001));

                // The mark is tied to end, the last scan that was read.
                Assert.Equal(ErrorCode.NoError, client.AppendTestMark(testID, new DataMark() { MarkNo = -1, dataNo = end, label = "mark1", time = DateTime.Now }));
                int startMark = -1, endMark = -1;
                List<DataMark> marks;
                Assert.Equal(ErrorCode.NoError, client.GetTestMark(testID, ref startMark, ref endMark, out marks));
                Assert.Equal(end, Assert.Single(marks, m => m.label == "mark1").dataNo);

                // Paused and resumed, it takes each scan once, in its live data and in its file.
                Assert.Equal(ErrorCode.NoError, client.PauseTest(testID));
                Assert.Equal(ErrorCode.NoError, client.ResumeTest(testID));
                // Waiting for four scans past end gives the resumed run several new scans.
                WaitForData(client, testID, end + 4);
                long resumed, last;
                // After the resume, the range comes from the server, so resumed can start later
                // than 0.
                Assert.Equal(ErrorCode.NoError, client.GetTestDataRange(testID, out resumed, out last));
                MemDataProvider after;
                Assert.Equal(ErrorCode.NoError, client.GetTestData(testID, ref resumed, ref last, out after));
                double[] ch1After = Values(after, 0, resumed, last);
                // The sine never holds one value twice in a row, so two equal neighbours would
                // mean a scan was taken twice.
                Assert.Empty(Enumerable.Range(1, ch1After.Length - 1).Where(i => ch1After[i] == ch1After[i - 1]));
                Assert.Equal(ch1After.Select(v => v * 2 + 1), Values(after, 2, resumed, last), new Tolerance(0.001));

                Assert.Equal(ErrorCode.NoError, client.StopTest(testID));
                Assert.Equal(TestRunStatus.Finished, StoredStatus(client, testID) & TestRunStatus.RunMask);

                // The file holds the scans from before the pause and after it, with the same CH1
                // and M1 values as the live data.
                MemDataProvider file = ReadDataFile(client, testID);
                Assert.Equal(ch1, Values(file, 0, start, end));
                Assert.Equal(Values(data, 2, start, end), Values(file, 2, start, end));
                Assert.Equal(ch1After, Values(file, 0, resumed, last));
                Assert.Equal(ErrorCode.NoError, client.CloseTest(testID));
            }
        }

        [Fact]
        public void TempUpTestStopsItselfWhenItsConditionIsMet()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                TestSetting test = ServerFixture.NewTest("TempUp", ServerFixture.AddDevice(client, "Simulator", "CH1"));
                // ClassName makes the server treat the test as a TempUpTestSetting.
                test.ClassName = "TempUpTestSetting";
                TempUpTestSetting tempUp = new TempUpTestSetting(test);
                tempUp.StopCondition = new ConditionSetting() { Type = ConditionType.TimeSpecified, RunTime = TimeSpan.FromSeconds(2) };
                // StoreExtData writes the stop condition into the wrapped test, so AddAndOpen
                // sends it along.
                tempUp.StoreExtData();
                long testID = ServerFixture.AddAndOpen(client, test);

                Assert.Equal(ErrorCode.NoError, client.StartTest(testID));
                TestRunStatus status = TestRunStatus.Running;
                Stopwatch wait = Stopwatch.StartNew();
                // Polling stops once the status leaves the running states, or after 30 seconds;
                // the 2-second condition should end the run well before then.
                while (TestRunnerStatusHelper.IsTestRunning(status) && wait.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Thread.Sleep(500);
                    Assert.Equal(ErrorCode.NoError, client.GetTestStatus(testID, out status));
                }
                Assert.Equal(TestRunStatus.StoppedByCondition, status);
                // The stop is reported both live and in the stored node.
                Assert.Equal(TestRunStatus.StoppedByCondition, StoredStatus(client, testID));
                Assert.Equal(ErrorCode.NoError, client.CloseTest(testID));
            }
        }

        [Fact]
        public void DeviceCheckRunsWithoutFile_AndExecuteOnDeviceExSetsTheOutput()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                DeviceSetting device = ServerFixture.AddDevice(client, "Simulator-DCPower", "Status");
                TestSetting check = new TestSetting() { Name = device.Name, Type = 17, ParentType = 4, Interval = 1.0, Status = TestRunStatus.Created };
                check.Groups.Add(ServerFixture.Group(device));
                long testID;
                // StartTestDevice starts the check from its settings; AddTest is never called for
                // it.
                Assert.Equal(ErrorCode.NoError, client.StartTestDevice(check, out testID));

                long end = WaitForData(client, testID, 1);
                // The power supply's Status reads 0 before it is switched on.
                Assert.Equal(0, LastValue(client, testID, end));

                // The call as the work panels make it (DeviceTools.GetMethodInfo): the method of
                // the device interface and its arguments, in JSON.
                var method = typeof(IDevDCPower).GetMethod("SetPowerStatus");
                // The method, its parameter types and names come from IDevDCPower by reflection,
                // with StatusMode.On as the only argument.
                var info = new DevExecuteInfo()
                {
                    Method = new Method()
                    {
                        Name = method.Name,
                        ReturnType = method.ReturnType.Name,
                        Parameters = method.GetParameters().Select(p => new Paramter() { IsOut = p.IsOut, IsIn = p.IsIn, ParameterType = p.ParameterType.Name, Type = p.ParameterType }).ToList(),
                    },
                    ParamNames = method.GetParameters().Select(p => p.Name).ToList(),
                    Args = new List<object>() { StatusMode.On },
                };
                string outJson;
                Assert.Equal(ErrorCode.NoError, client.ExecuteOnDeviceEx(testID, device.Name, JsonConvert.SerializeObject(info), out outJson));
                Stopwatch wait = Stopwatch.StartNew();
                // Each pass reads the last scan (at least two past end) until Status shows 1, for
                // up to 20 seconds, since the output change appears in a later scan.
                while (LastValue(client, testID, WaitForData(client, testID, end + 2)) != 1 && wait.Elapsed < TimeSpan.FromSeconds(20))
                {
                    Thread.Sleep(500);
                }
                Assert.Equal(1, LastValue(client, testID, WaitForData(client, testID, end + 2)));

                Assert.Equal(ErrorCode.NoError, client.StopTestDevice(testID));
                // Once stopped, the check has no data range, and no file in the server's folder
                // carries its id.
                Assert.Equal(ErrorCode.NotOpen, client.GetTestDataRange(testID, out long s, out long e));
                Assert.Empty(Directory.GetFiles(server.Folder, "*" + testID + "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void RunningTestIsRecoveredAfterServerRestart()
        {
            // Both values are declared outside the sessions, because the second session runs after
            // the restart.
            long testID, before;
            using (TestServiceClient client = server.LoginAdmin())
            {
                testID = ServerFixture.AddAndOpen(client, ServerFixture.NewTest("Recover", ServerFixture.AddDevice(client, "Simulator", "CH1")));
                Assert.Equal(ErrorCode.NoError, client.StartTest(testID));
                before = WaitForData(client, testID, 2);
            }

            // Restart requires a clean stop, then starts the server again on the same folder and
            // database.
            server.Restart();

            using (TestServiceClient client = server.LoginAdmin())
            {
                TestRunStatus status;
                Assert.Equal(ErrorCode.NoError, client.GetTestStatus(testID, out status));
                // The test runs again after the restart without any new StartTest.
                Assert.Equal(TestRunStatus.Running, status & TestRunStatus.RunMask);
                long after = WaitForData(client, testID, before + 3);

                TestSetting opened;
                // The new session opens the test before it stops the test and reads the file.
                Assert.Equal(ErrorCode.NoError, client.OpenTest(testID, (long)NodeType.Test, out opened));
                Assert.Equal(ErrorCode.NoError, client.StopTest(testID));
                // The data file goes on from the scans written before the restart.
                MemDataProvider file = ReadDataFile(client, testID);
                // The file still begins at scan 0, the first scan written before the restart.
                Assert.Equal(0, file.OriginNo);
                Assert.True(file.NextNo > after, "the recovered test did not go on writing its data file");
                Assert.Equal(ErrorCode.NoError, client.CloseTest(testID));
            }
        }

        #region Helpers

        /// <summary>
        /// The status is the one stored in the test's node, which can differ from the live
        /// GetTestStatus.
        /// </summary>
        private static TestRunStatus StoredStatus(TestServiceClient client, long testID)
        {
            TestNode node;
            Assert.Equal(ErrorCode.NoError, client.GetTestNode(testID, out node));
            return node.Status;
        }

        /// <summary>
        /// Waits until the test has data up to that number; returns its last data number
        /// </summary>
        private static long WaitForData(TestServiceClient client, long testID, long endNo)
        {
            // Starting end at -1 makes the loop poll at least once. Each poll waits half a second
            // first.
            long start = -1, end = -1;
            Stopwatch wait = Stopwatch.StartNew();
            while (end < endNo && wait.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(500);
                Assert.Equal(ErrorCode.NoError, client.GetTestDataRange(testID, out start, out end));
            }
            Assert.True(end >= endNo, "the test's data did not come");
            return end;
        }

        private static double LastValue(TestServiceClient client, long testID, long endNo)
        {
            // A one-scan range, endNo to endNo, returns the first tag's value for that scan alone.
            long start = endNo, end = endNo;
            MemDataProvider data;
            Assert.Equal(ErrorCode.NoError, client.GetTestData(testID, ref start, ref end, out data));
            return Values(data, 0, end, end).Single();
        }

        /// <summary>
        /// One value per scan number, both ends included: start 3 and end 5 give three values. The
        /// status is read but not used.
        /// </summary>
        private static double[] Values(IDataProvider data, int tag, long start, long end)
        {
            List<double> values = new List<double>();
            for (long no = start; no <= end; no++)
            {
                double value;
                ushort status;
                data.GetData(tag, no, out value, out status);
                values.Add(value);
            }
            return values.ToArray();
        }

        /// <summary>
        /// The test's data file, all its scans, as a provider
        /// </summary>
        private static MemDataProvider ReadDataFile(TestServiceClient client, long testID)
        {
            List<TagInfo> tags;
            long originNo;
            DateTime originTime;
            double interval;
            int dataNum;
            Assert.Equal(ErrorCode.NoError, client.ReadTestDataFileInfo(testID, 0, out tags, out originNo, out originTime, out interval, out dataNum));
            // The read covers every scan in the file: an origin of 0 and 12 scans give 0 to 11.
            long start = originNo, end = originNo + dataNum - 1;
            byte[] buffer;
            Assert.Equal(ErrorCode.NoError, client.ReadTestFileScanData(testID, 0, ref start, ref end, out buffer));
            MemDataProvider file = new MemDataProvider(tags, originNo, originTime, interval, dataNum + 1);
            // The data goes in at the start that ReadTestFileScanData returned through its ref
            // argument.
            file.AppendData(start, buffer);
            return file;
        }

        /// <summary>
        /// Treats two doubles as equal when they differ by no more than the tolerance, for
        /// comparing M1 with CH1 * 2 + 1.
        /// </summary>
        private class Tolerance : IEqualityComparer<double>
        {
            private readonly double tolerance;

            public Tolerance(double tolerance)
            {
                this.tolerance = tolerance;
            }

            public bool Equals(double x, double y)
            {
                return System.Math.Abs(x - y) <= tolerance;
            }

            public int GetHashCode(double value)
            {
                // Values within the tolerance may differ, so a constant hash keeps equal values on
                // the same hash.
                return 0;
            }
        }

        #endregion
    }
}

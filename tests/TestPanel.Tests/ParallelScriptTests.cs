/*
 * Compiles a C# source kept in a string and has TestScriptRunner turn it into a parallel script.
 * It then runs that script against a live server test of the DC power simulator. StartTest creates
 * and starts the test, and a LowSpeedDataController is polled until data arrives. The runner then
 * starts the script, while the test thread keeps calling UpdateData and waits on the script's
 * static Done event before reading its static Result. StartTest is shared with OfflineDataTests.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Common;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using Newtonsoft.Json.Linq;
using Server.Tests;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// A test type's parallel script ("并行脚本": an IAutoTestScript only, as 041's editor checks
    /// it), loaded and started by the runners' TestScriptRunner for a test of the 067 DC power
    /// simulator running on the started server.
    /// </summary>
    public class ParallelScriptTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// The script polls up to 60 times at 500 ms until Status holds a 1; the range 0 to
        /// long.MaxValue asks for all data so far. Result joins the channel names with commas, then
        /// the SetPowerStatus result and whether a 1 was seen, separated by '|'. For example,
        /// "Status|True|True" means one channel named Status, the output switched on, and the value
        /// reached 1. Done and Result are static so the test can reach them by reflection, as the
        /// type exists only in the compiled assembly.
        /// </summary>
        private const string Script = @"
using System.Collections.Generic;
using System.Threading;
using MelviRix.DriverEx;
using MelviRix.Test.Script.Parallel;
using MelviRix.Test.Script.Parallel.Toolkits;
public class PowerOn : IAutoTestScript
{
    public static string Result;
    public static ManualResetEvent Done = new ManualResetEvent(false);
    public bool ManualStartOsciRecord { get { return false; } }
    public bool ManualStartTriggerDevice { get { return false; } }
    public bool Run(IDevControllerGetter devControllerGetter, IDialogOperator dialogOperator, ILowSpeedDataVistor lowSpeedDataVistor,
        ILowSpeedMarkOperator lowSpeedMarkOperator, ITriggerDataVistor highSpeedDataVistor, ITriggerMarkOperator highSpeedMarkOperator, IScriptLogWriter scriptLogWriter)
    {
        // The test's DC source turns its output on; the test's Status channel then reads 1.
        bool on = devControllerGetter.GetDeviceController<IDevDCPower>().SetPowerStatus(StatusMode.On);
        List<double> status = new List<double>();
        for (int i = 0; i < 60 && !status.Contains(1); i++)
        {
            Thread.Sleep(500);
            long start = 0, end = long.MaxValue;
            status = lowSpeedDataVistor.GetDataList(""Status"", ref start, ref end);
        }
        scriptLogWriter.WriteLog(LogLevel.Info, ""output on"");
        Result = string.Join("","", lowSpeedDataVistor.GetChannelList()) + ""|"" + on + ""|"" + status.Contains(1);
        Done.Set();
        return true;
    }
}";

        private readonly ServerFixture server;

        public ParallelScriptTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void ParallelScriptControlsTheTestsDeviceAndReadsItsData()
        {
            using (TestServiceClient client = server.LoginAdmin())
            {
                long testID = StartTest(client);
                // DeviceControllerTests makes this same call before device proxies are used; here
                // it comes before the runner hands the script its device getter.
                TestServiceExecutor.Setup(server.Uri, client.SessionID);

                // The runner's data, as its LowSpeedMonitorDataModel sets it up and its timer updates
                // it; the script starts once the first data is there.
                LowSpeedDataController data = new LowSpeedDataController(0, 1000000);
                // Online mode with an empty file path; the data comes from the running test on the
                // server.
                data.Initialize(testID, false, false, "");
                // This stopwatch also bounds the script wait below, so both waits together are
                // capped at 90 s from here.
                Stopwatch wait = Stopwatch.StartNew();
                while (data.GetDataNum() <= 0 && wait.Elapsed < TimeSpan.FromSeconds(30))
                {
                    System.Threading.Thread.Sleep(500);
                    // No timer runs in the test, so each UpdateData call here is what brings in
                    // new data.
                    Assert.Equal(ErrorCode.NoError, data.UpdateData());
                }

                // The type as 041's editor saves a parallel script's type.
                Assembly assembly = RunScriptTool.CompileCode(Script);
                // The JObject mirrors the saved type's initial data with the parallel-script flag
                // set; NotNull fails if MakeScript builds nothing from this assembly and flag.
                ITestScript script = TestScriptRunner.MakeScript(assembly, new JObject { ["初始数据"] = new JObject { ["并行脚本"] = true } });
                Assert.NotNull(script);
                TestScriptRunner runner = new TestScriptRunner(testID, data);
                runner.Setup(script, null, null);
                Assert.True(runner.StartScript());

                Type type = assembly.GetType("PowerOn");
                System.Threading.ManualResetEvent done = (System.Threading.ManualResetEvent)type.GetField("Done").GetValue(null);
                // WaitOne returns true once the script sets Done. Between the waits, the
                // controller handed to the runner is refreshed, because the script's Status
                // polling relies on new data.
                while (!done.WaitOne(500) && wait.Elapsed < TimeSpan.FromSeconds(90))
                {
                    Assert.Equal(ErrorCode.NoError, data.UpdateData());
                }
                // Cast from object because GetValue returns the static field boxed.
                Assert.Equal("Status|True|True", (string)type.GetField("Result").GetValue(null));

                // The script is stopped before the test it controls is stopped and closed.
                runner.StopScript();
                Assert.Equal(ErrorCode.NoError, client.StopTest(testID));
                Assert.Equal(ErrorCode.NoError, client.CloseTest(testID));
            }
        }

        /// <summary>
        /// A test of the DC power simulator's Status channel, one scan a second, started
        /// </summary>
        internal static long StartTest(TestServiceClient client)
        {
            TestSetting test = ServerFixture.NewTest("Parallel", ServerFixture.AddDevice(client, "Simulator-DCPower", "Status"));
            long testID = ServerFixture.AddAndOpen(client, test);
            // Returns as soon as the start succeeds, without waiting for data; each caller polls
            // for data itself.
            Assert.Equal(ErrorCode.NoError, client.StartTest(testID));
            return testID;
        }
    }
}

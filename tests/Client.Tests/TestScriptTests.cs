/*
 * Compiles C# script source at run time and drives the result through the two script interfaces.
 * The step script is called by hand in 0.1 ms steps until it reports finished, and its metric is
 * then computed from the samples it kept in customParam. The auto script runs on the async runner,
 * reports through a callback, and a log writer records what it wrote.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using MelviRix.Test.Script;
using MelviRix.Test.Script.Parallel;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// Test scripts as the client runs them: C# source compiled by RunScriptTool against
    /// LibTestScript and LibTestCalc (found beside LibTestScript.dll), then used through
    /// ITestScript or run by AutoTestScriptRunner.
    /// </summary>
    public class TestScriptTests
    {
        /// <summary>
        /// Doubled quotes are the escape inside the verbatim string. customParam carries the sample
        /// list from Initialize through each Execute into CalcMetrics.
        /// </summary>
        const string StepScript = @"
using System.Collections.Generic;
using MelviRix.Test.Script;
public class StepScript : ITestScript
{
    public void Initialize(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam) { customParam = new List<double>(); }
    public bool Execute(double elapseTime, IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam, ref int stepIndex,
        ref List<int> metricIndexes, ref Message message, ref bool finished)
    {
        ((List<double>)customParam).Add(System.Math.Sin(2 * System.Math.PI * 50 * elapseTime) * testParams[""Peak""]);
        stepIndex++;
        finished = elapseTime >= testParams[""Duration""];
        if (finished) { metricIndexes.Add(0); message = new Message(""done"", true); }
        return true;
    }
    public void CalcMetrics(IVirtualDevice device, IVirtualDevice subDevice, Dictionary<string, double> testParams, ref object customParam,
        List<double> metrics, List<string> levels, List<int> metricIndexes)
    {
        metrics.Add(MathFunctions.CalcRMS((List<double>)customParam));
    }
    public void Finish(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam) { }
}";

        [Fact]
        public void CompiledScriptRunsStepsAndComputesMetricWithLibTestCalc()
        {
            Assembly assembly = RunScriptTool.CompileCode(StepScript);
            Assert.NotNull(assembly);
            ITestScript script = RunScriptTool.MakeTestScriptInterface(assembly);
            Assert.NotNull(script);

            var testParams = new Dictionary<string, double> { { "Peak", 10 }, { "Duration", 0.1 } };
            object custom = null;
            // Must run first, since it replaces the null custom with the List<double> that Execute
            // casts to.
            script.Initialize(null, testParams, ref custom);
            int step = 0;
            bool finished = false;
            var metricIndexes = new List<int>();
            Message message = null;
            // elapseTime reaches 0.1 at i = 1000, so the loop runs 1001 times and step ends at
            // 1001.
            for (int i = 0; !finished; i++)
            {
                Assert.True(script.Execute(i / 10000.0, null, testParams, ref custom, ref step, ref metricIndexes, ref message, ref finished));
            }
            var metrics = new List<double>();
            script.CalcMetrics(null, null, testParams, ref custom, metrics, new List<string>(), metricIndexes);

            Assert.Equal(1001, step);
            Assert.Equal("done", message.content);
            Assert.Equal(new[] { 0 }, metricIndexes);
            // 1001 samples of a 50 Hz sine with peak 10 over five periods give an RMS near 10/√2 ≈
            // 7.07.
            Assert.Equal(10 / System.Math.Sqrt(2), metrics[0], 1);
        }

        [Fact]
        public void AutoScriptRunsAsyncAndReportsItsResult()
        {
            Assembly assembly = RunScriptTool.CompileCode(@"
using MelviRix.Test.Script.Parallel;
public class Auto : IAutoTestScript
{
    public bool ManualStartOsciRecord { get { return false; } }
    public bool ManualStartTriggerDevice { get { return false; } }
    public bool Run(IDevControllerGetter g, IDialogOperator d, ILowSpeedDataVistor l, ILowSpeedMarkOperator lm,
        MelviRix.Test.Script.Parallel.Toolkits.ITriggerDataVistor h, MelviRix.Test.Script.Parallel.Toolkits.ITriggerMarkOperator hm, IScriptLogWriter log)
    {
        log.WriteLog(LogLevel.Info, ""ran"");
        return true;
    }
}");
            IAutoTestScript script = RunScriptTool.MakeAutoTestScriptInterface(assembly);
            var log = new LogWriter();
            bool? result = null;
            var done = new ManualResetEventSlim();
            // The callback stores the result before it sets the event, so once Wait returns the
            // test reads the value that was set.
            new AutoTestScriptRunner().RunAsync(script, null, null, null, null, null, null, log, r => { result = r; done.Set(); });

            // Waits up to 10 s, and false means the callback never ran.
            Assert.True(done.Wait(10000));
            Assert.True(result);
            Assert.Equal("ran", log.Last);
        }

        class LogWriter : IScriptLogWriter
        {
            /// <summary>
            /// Holds only the latest message.
            /// </summary>
            public string Last;
            public void WriteLog(LogLevel level, string message) { Last = message; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using MelviRix.Test.Panel.DeviceController;
using MelviRix.Test.Panel.ParallelScript;
using MelviRix.Test.Script.Parallel;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Script
{
    /// <summary>
    /// Runs a runner's ITestScript over its virtual devices: Initialize on start, Execute on each
    /// data update, CalcMetrics on request and Finish on stop. A script exception is reported
    /// through RunScriptErrorEvent and the call returns false. A script that is also an
    /// IAutoTestScript, or a parallel script, is started beside, on a worker thread, with the
    /// devices and the low-speed data of the runner's test, the panels' dialog operator and the
    /// program log.
    /// </summary>
    public class TestScriptRunner
    {
        private readonly long testId;
        private readonly ILowSpeedDataVistor lowSpeedDataVistor;
        private ITestScript script;
        private IVirtualDevice device;
        private Dictionary<string, double> testParams = new Dictionary<string, double>();
        private object setupParam;
        private object customParam;
        private int stepIndex;
        private bool running;
        private readonly Stopwatch elapse = new Stopwatch();

        public RunScriptMessageEventHandler RunScriptErrorEvent;

        /// <summary>
        /// Second device handed to CalcMetrics (the wave data of a trigger or dual test).
        /// </summary>
        public IVirtualDevice SubVirtualDev { get; set; }

        /// <param name="testId">the runner's test, whose devices the parallel script controls</param>
        /// <param name="lowSpeedDataVistor">the runner's low-speed data (its LowSpeedDataController)</param>
        public TestScriptRunner(long testId, ILowSpeedDataVistor lowSpeedDataVistor)
        {
            this.testId = testId;
            this.lowSpeedDataVistor = lowSpeedDataVistor;
        }

        /// <summary>
        /// The script of a compiled test-type script: with the type's "并行脚本" its IAutoTestScript
        /// (041's editor asks no more of such a script), which takes no steps; else its ITestScript.
        /// </summary>
        public static ITestScript MakeScript(Assembly assembly, JToken test)
        {
            JToken parallel = test["初始数据"]["并行脚本"];
            if (parallel != null && parallel.Value<bool>())
            {
                IAutoTestScript autoScript = RunScriptTool.MakeAutoTestScriptInterface(assembly);
                return autoScript != null ? new ParallelTestScript() { AutoScript = autoScript } : null;
            }
            return RunScriptTool.MakeTestScriptInterface(assembly);
        }

        public void Setup(ITestScript script, IVirtualDevice device, Dictionary<string, double> testParams, object customParam = null)
        {
            this.script = script;
            this.device = device;
            this.testParams = testParams ?? new Dictionary<string, double>();
            this.setupParam = customParam;
        }

        public bool StartScript()
        {
            running = false;
            if (script == null) return false;

            stepIndex = 0;
            customParam = setupParam;
            try
            {
                script.Initialize(device, testParams, ref customParam);
                running = true;
                elapse.Restart();
            }
            catch (Exception e)
            {
                OnError(e);
            }
            // The dialog operator waits for the UI thread, so the script's Run gets it off that thread.
            var autoScript = script as IAutoTestScript ?? (script as ParallelTestScript)?.AutoScript;
            if (running && autoScript != null)
            {
                new AutoTestScriptRunner().RunAsync(autoScript, new DeviceControllerManager(testId), new DialogOperator(),
                    lowSpeedDataVistor, null, null, null, new ScriptLogWriter(testId), null);
            }
            return running;
        }

        public void StopScript()
        {
            if (!running) return;
            running = false;
            elapse.Stop();
            try
            {
                script.Finish(device, testParams, ref customParam);
            }
            catch (Exception e)
            {
                OnError(e);
            }
        }

        /// <summary>
        /// One step of the running script, at the seconds elapsed since StartScript.
        /// </summary>
        public bool ExecuteScript(ref bool finished, ref List<int> metricIndexes, ref Message message)
        {
            if (!running) return false;
            try
            {
                return script.Execute(elapse.Elapsed.TotalSeconds, device, testParams, ref customParam, ref stepIndex,
                    ref metricIndexes, ref message, ref finished);
            }
            catch (Exception e)
            {
                OnError(e);
                return false;
            }
        }

        /// <summary>
        /// Lets the script compute the requested metrics into metrics and levels.
        /// </summary>
        public bool CalcMetrics(List<int> metricIndexes, List<double> metrics, List<string> levels)
        {
            if (script == null) return false;
            try
            {
                script.CalcMetrics(device, SubVirtualDev, testParams, ref customParam, metrics, levels, metricIndexes);
                return true;
            }
            catch (Exception e)
            {
                OnError(e);
                return false;
            }
        }

        private void OnError(Exception e)
        {
            if (RunScriptErrorEvent != null)
            {
                RunScriptErrorEvent(this, e.Message);
            }
        }
    }

    /// <summary>
    /// A parallel script in the runner's place of an ITestScript: its steps do nothing.
    /// </summary>
    internal class ParallelTestScript : ITestScript
    {
        public IAutoTestScript AutoScript;

        public void Initialize(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam)
        {
        }

        public bool Execute(double elapseTime, IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam, ref int stepIndex,
            ref List<int> metricIndexes, ref Message message, ref bool finished)
        {
            return true;
        }

        public void CalcMetrics(IVirtualDevice device, IVirtualDevice subDevice, Dictionary<string, double> testParams, ref object customParam,
            List<double> metrics, List<string> levels, List<int> metricIndexes)
        {
        }

        public void Finish(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam)
        {
        }
    }
}

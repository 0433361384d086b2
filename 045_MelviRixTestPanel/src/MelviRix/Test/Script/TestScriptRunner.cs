using System;
using System.Collections.Generic;
using System.Diagnostics;
using MelviRix.Test.Panel.ParallelScript;
using MelviRix.Test.Script.Parallel;

namespace MelviRix.Test.Script
{
    /// <summary>
    /// Runs a runner's ITestScript over its virtual devices: Initialize on start, Execute on each
    /// data update, CalcMetrics on request and Finish on stop. A script exception is reported
    /// through RunScriptErrorEvent and the call returns false. A script that is also an
    /// IAutoTestScript is started beside, on a worker thread, with the panels' dialog operator.
    /// </summary>
    public class TestScriptRunner
    {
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
            var autoScript = script as IAutoTestScript;
            if (running && autoScript != null)
            {
                new AutoTestScriptRunner().RunAsync(autoScript, null, new DialogOperator(), null, null, null, null, null, null);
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
}

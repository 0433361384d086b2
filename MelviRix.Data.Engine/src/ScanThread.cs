/*
 * Runs OnScan on its own thread at fixed Interval steps counted from the start time, catching up
 * on late ticks and flagging them as skipped. Between scans it polls for an action handed in by
 * SyncExecute and runs it on the same thread, so such actions never overlap a scan. Exceptions
 * from OnScan, the action and OnStop are logged and the loop continues. Stop sets exit; the loop
 * finishes its current step, runs OnStop and then signals stopEvent, which a waiting Stop returns
 * on.
 */
using System;
using System.Threading;

using MelviRix.Log;

namespace MelviRix.Data.Engine
{
/// <summary>
/// Scan thread with TimeSpan cycle
/// </summary>
    public class ScanThread
    {
        public TimeSpan Interval { get; set; }
        public delegate void ScanHandler(DateTime time, bool skip);
        public ScanHandler OnScan;
        public EventHandler OnStop;

        private Thread thread;

        private DateTime startScanTime;
        /// <summary>
        /// Moves forward by exactly Interval per scan however late it runs, so missed ticks are
        /// replayed rather than dropped.
        /// </summary>
        private DateTime nextScanTime;

        private ManualResetEvent startEvent;
        private ManualResetEvent stopEvent;

        private volatile bool exit;
        private object lockObject;

        /// <summary>
        /// Handshake with SyncExecute: newActionEvent hands an action to the loop,
        /// actionFinishedEvent releases the waiting caller.
        /// </summary>
        private AutoResetEvent newActionEvent;
        private AutoResetEvent actionFinishedEvent;
        private Action insertAction;

        public ScanThread()
        {
            this.startEvent = new ManualResetEvent(false);
            this.stopEvent = new ManualResetEvent(false);
            this.Interval = new TimeSpan(0, 0, 1);
            this.lockObject = new object();
            this.newActionEvent = new AutoResetEvent(false);
            this.actionFinishedEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Does nothing while the thread is alive; otherwise it returns only after the new thread
        /// has signalled startEvent.
        /// </summary>
        public void Start()
        {
            lock (lockObject)
            {
                if (this.thread == null || !this.thread.IsAlive)
                {
                    this.startScanTime = DateTime.Now;
                    this.nextScanTime = this.startScanTime;
                    this.startEvent.Reset();
                    this.stopEvent.Reset();
                    this.exit = false;
                    this.thread = new Thread(this.Execute);
                    this.thread.Start();
                    this.startEvent.WaitOne();
                }
            }

        }

        /// <summary>
        /// With wait (the default) it returns once the loop has ended and OnStop has run. Without
        /// wait it only asks the loop to end, which is the form to use from inside OnScan.
        /// </summary>
        public void Stop(bool wait = true)
        {
            lock (this.lockObject)
            {
                if (this.thread != null && this.thread.IsAlive)
                {
                    this.stopEvent.Reset();
                    this.exit = true;
                    // Waits until the loop has finished its current scan and OnStop has run.
                    // Waiting from inside OnScan would deadlock.
                    if (wait)
                    {
                        stopEvent.WaitOne();
                        this.thread = null;
                    }
                }
            }
        }

        /// <summary>
        /// Blocks until the action has run on the scan thread. Callers are serialized by
        /// lockObject. It must only be used while the thread runs: before Start no loop answers,
        /// and a call from inside OnScan waits on itself.
        /// </summary>
        public void SyncExecute(Action action)
        {

            lock (this.lockObject)
            {
                if (!this.exit)
                {
                    insertAction = action;
                    this.newActionEvent.Set();
                    this.actionFinishedEvent.WaitOne();
                    insertAction = null;
                }
            }
        }

        protected void Execute()
        {
            this.startEvent.Set();

            while (!this.exit)
            {
                DateTime now = DateTime.Now;
                bool eventTrigger = false;
                // With Interval 50 ms and a loop 120 ms late, this scans t and t+50 with skipped
                // true and t+100 with skipped false.
                while (!this.exit && now >= this.nextScanTime)
                {
                    bool skipped = now >= this.nextScanTime + Interval;
                    try
                    {
                        OnScan?.Invoke(this.nextScanTime, skipped);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "OnScan got exception.");
                        LogWriter.Instance.WriteToLog(ex);
                    }
                    this.nextScanTime += this.Interval;

                    // check insertAction
                    eventTrigger = this.newActionEvent.WaitOne(0);
                    if (eventTrigger)
                    {
                        break;
                    }
                }

                if (!eventTrigger)
                {
                    // This 1 ms wait also serves as the loop's sleep between ticks.
                    eventTrigger = this.newActionEvent.WaitOne(1);
                }

                if (eventTrigger && this.insertAction != null)
                {
                    try
                    {
                        this.insertAction.Invoke();
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "insertAction got exception.");
                        LogWriter.Instance.WriteToLog(ex);
                    }
                    finally
                    {
                        // Signalled even after an exception, so the SyncExecute caller is always
                        // released.
                        this.actionFinishedEvent.Set();
                    }
                }
            }
            try
            {
                this.OnStop?.Invoke(this, null);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "OnStop got exception.");
                LogWriter.Instance.WriteToLog(ex);
            }

            // Set after OnStop, so Stop with wait returns only once OnStop has finished.
            this.stopEvent.Set();
        }
    }
}

/*
 * Kills Excel processes left in the current Windows session whenever no process with the launch
 * name given to the constructor is running in that session. Start launches a single background
 * task that polls every 100 ms and runs a cleanup pass once more than ten minutes have passed
 * since the last one. Stop cancels that task, waits for it and clears its fields, so Start can be
 * called again. Each pass checks for the launch process and kills Excel while holding
 * CreateReportProcessLock. Every failure is written to the log instead of being thrown.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Test.Base
{
    public class OrphanExcelCleanupTask
    {
        /// <summary>
        /// Captured once in the constructor; only processes whose SessionId equals this value are
        /// checked or killed, so other sessions are untouched.
        /// </summary>
        private int _currentProcessSessionId = 0;
        private Task _cleanupTask;
        private CancellationTokenSource _cancellationTokenSource;
        readonly TimeSpan CheckCleanupInterval = new TimeSpan(0, 10, 0);
        /// <summary>
        /// Time of the last cleanup pass, set just before each pass runs.
        /// </summary>
        private DateTime _preCleanupCheckTime = new DateTime();
        string _launchProcessName = string.Empty;
        const string _officeProcessName = "Excel";
        /// <summary>
        /// Static, so every instance of this class shares it; any code locking the same object
        /// cannot overlap a check-and-kill pass.
        /// </summary>
        public static object CreateReportProcessLock = new object();

        public OrphanExcelCleanupTask(string launchProcessName)
        {
            _launchProcessName = launchProcessName;
            InitCurrentSessionId();
        }

        private void InitCurrentSessionId()
        {
            _currentProcessSessionId = Process.GetCurrentProcess().SessionId;
        }

        public void Start()
        {
            // A second Start while a task already exists does nothing.
            if (_cleanupTask == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = _cancellationTokenSource.Token;

                _cleanupTask = Task.Factory.StartNew(() =>
                {
                    // MinValue makes the first difference far exceed ten minutes, so the first
                    // pass runs as soon as the task starts.
                    _preCleanupCheckTime = DateTime.MinValue;
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // Example: a pass at 09:00:00.0 means the next one runs on the first poll
                        // after 09:10:00.0, at most about 100 ms late.
                        if (DateTime.Now - _preCleanupCheckTime > CheckCleanupInterval)
                        {
                            _preCleanupCheckTime = DateTime.Now;
                            TryCleanupOrphanOffice();
                        }

                        // Waiting on the token's handle instead of sleeping lets cancellation wake
                        // the loop at once; a pass already in progress still runs to its end.
                        cancellationToken.WaitHandle.WaitOne(100);
                    }
                }, cancellationToken);
            }
        }

        public void Stop()
        {
            if (_cleanupTask != null && _cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                try
                {
                    // Exceptions are swallowed; if cancellation came before the task started, Wait
                    // throws because the token was also passed to StartNew.
                    _cleanupTask.Wait();
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Clearing the task in finally lets a later Start create a new one even when
                    // Wait threw.
                    _cleanupTask = null;
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }

        private void TryCleanupOrphanOffice()
        {
            try
            {
                // 避免多线程并发问题
                lock (CreateReportProcessLock)
                {
                    if (!IsAnyReportProcessExist(_currentProcessSessionId))
                    {
                        KillOfficeProcesses(_currentProcessSessionId);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Try cleanup orphan office failed, exception: {0}", ex));
            }
        }

        private bool IsAnyReportProcessExist(int sessionId)
        {
            var processes = Process.GetProcessesByName(_launchProcessName);
            return processes != null && processes.Any(p => p.SessionId == sessionId);
        }

        private void KillOfficeProcesses(int sessionId)
        {
            var processes = Process.GetProcessesByName(_officeProcessName);
            foreach (var process in processes)
            {
                if (process.SessionId == sessionId)
                {
                    // The ID is read before Kill so both log lines can name the process.
                    var id = process.Id;
                    try
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Going to kill orphan office process: {0}, name:{1}", id, _officeProcessName));
                        // Each kill has its own try, so one failure is logged and the loop goes on
                        // to the remaining processes.
                        process.Kill();
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Killed orphan office process: {0}, name:{1}", id, _officeProcessName));
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Kill orphan office process {0} failed, name:{1}, exception: {2}", id, _officeProcessName, ex));
                    }
                }
            }
        }
    }
}

/*
 * Runs a test made of an ordered list of work conditions on one background controller task,
 * layered over the base runner's start, stop, pause, resume, cancel and reset. Start and resume
 * clear any pending pause request and launch the task. The task waits for low-speed data when
 * enabled, calls PrepareStartTest, then for each unexecuted condition calls PrepareWorkCondition
 * and ExecuteWorkCondition, recording timestamps, low-speed data numbers and waveform files around
 * them, and stores the outcome in MultiCondTestSetting. The loop ends on cancellation, a pause
 * request, a failed step, an abort request or when no condition remains; unless it was cancelled,
 * the task then posts a save followed by stop or pause to the UI dispatcher. Stop, pause and
 * cancel cancel and join the task before calling the base, and path helpers lay out per-condition
 * result folders under the data folder.
 */
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Panel;
using MelviRix.Test.Panel.Common;
using MelviRix.Test.Script.Parallel;
using MelviRix.TestServer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Test.Panel.MultiWorkCondition
{
    /// <summary>
    /// Subclasses supply the setting wrapper, the per-condition prepare/execute/cleanup steps, the
    /// oscilloscope configurations that switch on waveform and record-file handling, and the
    /// reactions to result and index changes.
    /// </summary>
    public abstract class WorkPanelMultiWorkConditionTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        /// <summary>
        /// Null while no controller is running; StartWorkConditionControllerTask starts a new task
        /// only when this is null, and StopWorkConditionControllerTask resets it to null.
        /// </summary>
        private Task _workConditionControllTask;
        /// <summary>
        /// Created together with the task and cleared together with it; cancelling it is how Stop,
        /// Pause and Cancel end the controller loop.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// 0 means no pause requested and 1 means pause before the next condition. It is set by
        /// compare-and-swap in PauseAfterCurrentConditionFinish, consumed by the controller loop,
        /// and cleared by start, resume and CancelPauseRequest.
        /// </summary>
        private long _pauseRequireFlag;
        /// <summary>
        /// Stored with an accepted pause request; SaveAndStopTest invokes it on the UI thread after
        /// PauseTest and then clears it.
        /// </summary>
        private Action _pausedAction;

        /// <summary>
        /// Null until Setting is assigned a non-null value; most members check for null and fall
        /// back to 0, -1 or doing nothing.
        /// </summary>
        public MultiWorkConditionBaseTestSetting MultiCondTestSetting { get; private set;}

        /// <summary>
        /// The getter returns the wrapper's inner setting or null. A null assignment is ignored.
        /// Each non-null assignment builds a fresh wrapper, replacing the previous one, and
        /// TestInfo receives the wrapper's Setting only after SetupTestSetting has run.
        /// </summary>
        public override TestSetting Setting { get => MultiCondTestSetting?.Setting; 
            protected set {
                if(value != null)
                {
                    MultiCondTestSetting = CreateTestSettingInstance();
                    MultiCondTestSetting.SetupTestSetting(value);
                    TestInfo.SetSetting(MultiCondTestSetting.Setting);
                    OnPropertyChanged(nameof(TestInfo));
                    // Additional results are loaded only when the subclass's wrapper implements
                    // IAdditionalResultTestSetting; SaveContent applies the same test when saving.
                    if(MultiCondTestSetting is IAdditionalResultTestSetting)
                    {
                        AdditionalResultTestSettingHelper.LoadTestResult(MultiCondTestSetting as IAdditionalResultTestSetting);
                    }
                }
            }
        }

        /// <summary>
        /// -1 means no condition is active. The controller sets the running index and restores -1
        /// when it exits; Cancel, Reset and a full result reset also set -1.
        /// </summary>
        private int _currentWorkConditionIndex = -1;
        public int CurrentWorkConditionIndex {
            get => _currentWorkConditionIndex;
            private set {
                // The field is updated before notifications so handlers read the new value, and
                // assigning the current value raises nothing; for example 2 to 3 calls
                // OnCurrentConditionIndexChanged(2, 3). The controller task assigns this property,
                // so both notifications may run on that task's thread.
                bool isChanged = _currentWorkConditionIndex != value;
                int oldValue = _currentWorkConditionIndex;
                _currentWorkConditionIndex = value;
                if(isChanged)
                {
                    OnPropertyChanged(nameof(CurrentWorkConditionIndex));
                    OnCurrentConditionIndexChanged(oldValue, _currentWorkConditionIndex);
                }
            }
        }
        /// <summary>
        /// Relative (data file, capture picture) pairs handed out by
        /// AllocTriggerWaveformDataFilePath while the current condition runs;
        /// ProcessBeforePrepareCondition empties it and ProcessAfterExecuteCondition turns it into
        /// the condition's file list.
        /// </summary>
        private List<Tuple<string, string>> _currentConditionAllocWaveformRelPathList = new List<Tuple<string, string>>();

        protected WorkPanelMultiWorkConditionTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode) 
            : base(serverDataModel, node, mode)
        {
        }

        /// <summary>
        /// The controller is launched only after the base start succeeds, and the pause flag is
        /// cleared first so an old request cannot halt the first condition.
        /// </summary>
        public override ErrorCode StartTest()
        {
            var ret = base.StartTest();
            if(ret == ErrorCode.kSuccess)
            {
                Interlocked.Exchange(ref _pauseRequireFlag, 0);
                StartWorkConditionControllerTask();
            }
            return ret;
        }

        /// <summary>
        /// The controller is cancelled and joined before the base stop, so no condition step is
        /// still running when the base stops the test.
        /// </summary>
        public override ErrorCode StopTest()
        {
            ErrorCode ret = ErrorCode.TEST_RUNNER_DATA_MODEL_CONTROLLER_CANCLE_FAILED;
            if(StopWorkConditionControllerTask())
            {
                ret = base.StopTest();
            }
            return ret;
        }

        /// <summary>
        /// Resuming relaunches the controller, which starts from GetNextUnexecuteConditionIndex, so
        /// conditions that already have results are not run again.
        /// </summary>
        public override ErrorCode ResumeTest()
        {
            var ret = base.ResumeTest();
            if (ret == ErrorCode.kSuccess)
            {
                Interlocked.Exchange(ref _pauseRequireFlag, 0);
                StartWorkConditionControllerTask();
            }
            return ret;
        }

        /// <summary>
        /// Cancellation is observed only between conditions and during the low-speed wait, so
        /// joining here blocks until the current condition's prepare or execute call returns. A
        /// cancelled controller skips SaveAndStopTest, leaving the pause to the base call below.
        /// </summary>
        public override ErrorCode PauseTest()
        {
            ErrorCode ret = ErrorCode.TEST_RUNNER_DATA_MODEL_CONTROLLER_CANCLE_FAILED;
            if (StopWorkConditionControllerTask())
            {
                ret = base.PauseTest();
            }
            return ret;
        }

        /// <summary>
        /// After the controller is joined, every condition's status is reset and persisted and
        /// subscribers are notified before the base cancel; UpdateTestStatus runs only when the
        /// base cancel succeeds.
        /// </summary>
        public override ErrorCode CancelTest()
        {
            if(_workConditionControllTask != null)
            {
                StopWorkConditionControllerTask();
            }

            if (MultiCondTestSetting != null)
            {
                MultiCondTestSetting.ResetStatusInfo();
                MultiCondTestSetting.StoreExtData();
                OnConditionResultChanged();
            }
            CurrentWorkConditionIndex = -1;
            var ret = base.CancelTest();
            if(ret == ErrorCode.kSuccess)
            {
                UpdateTestStatus();
            }
            return ret;
        }

        /// <summary>
        /// Same reset sequence as CancelTest, but the controller task is not stopped here.
        /// </summary>
        public override ErrorCode ResetTest()
        {
            if(MultiCondTestSetting != null)
            {
                MultiCondTestSetting.ResetStatusInfo();
                MultiCondTestSetting.StoreExtData();
                OnConditionResultChanged();
            }
            CurrentWorkConditionIndex = -1;
            var ret = base.ResetTest();
            if(ret == ErrorCode.kSuccess)
            {
                UpdateTestStatus();
            }
            return ret;
        }

        /// <summary>
        /// Sends the complete setting to the server's CancelPartialTest; the value returned is the
        /// code from TestServiceExecutor.Execute.
        /// </summary>
        public virtual ErrorCode CancelPartialTest()
        {
            ErrorCode ret = TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                ret = client.CancelPartialTest(MultiCondTestSetting.GetCompleteSetting());
            });
            return ret;
        }

        /// <summary>
        /// 0 when no setting has been assigned.
        /// </summary>
        public int GetWorkConditionCount()
        {
            if (MultiCondTestSetting == null)
                return 0;
            return MultiCondTestSetting.GetWorkConditionCount();
        }

        /// <summary>
        /// 0 when no setting has been assigned.
        /// </summary>
        public int GetFinishedWorkConditionCount()
        {
            if (MultiCondTestSetting == null)
                return 0;
            return MultiCondTestSetting.GetFinishedWorkConditionCount();
        }

        /// <summary>
        /// -1 when no setting exists. The controller compares the result with
        /// GetWorkConditionCount() and treats equality as no condition left to run.
        /// </summary>
        protected int GetNextToDoWorkConditionIndex()
        {
            int ret = -1;
            if (MultiCondTestSetting != null)
            {
                ret = MultiCondTestSetting.GetNextUnexecuteConditionIndex();
            }
            return ret;
        }

        /// <summary>
        /// A failure to save additional results is only logged and does not affect the returned
        /// code, which reflects the server update alone; silient selects UpdateTestSilently instead
        /// of UpdateTest.
        /// </summary>
        public ErrorCode SaveContent(bool silient = false)
        {
            if (MultiCondTestSetting is IAdditionalResultTestSetting)
            {
                if(!AdditionalResultTestSettingHelper.SaveTestResult(MultiCondTestSetting as IAdditionalResultTestSetting))
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Save additional result for multi condition test failed.");
                }
            }

            return TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                if (!silient)
                {
                    client.UpdateTest(MultiCondTestSetting.GetCompleteSetting());
                }
                else
                {
                    client.UpdateTestSilently(MultiCondTestSetting.GetCompleteSetting());
                }
            });
        }

        /// <summary>
        /// Accepted only while the test is running and no request is pending; the 0-to-1
        /// compare-and-swap lets only the first caller store its action, and later callers get
        /// false until the request is consumed or withdrawn. The controller checks the flag before
        /// starting each condition, so the condition in progress still completes.
        /// </summary>
        public bool PauseAfterCurrentConditionFinish(Action pausedAction)
        {
            bool ret = false;
            if(TestRunnerStatusHelper.IsTestRunning(TestStatus))
            {
                if(Interlocked.CompareExchange(ref _pauseRequireFlag, 1, 0) == 0)
                {
                    _pausedAction = pausedAction;
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// True from an accepted request until the controller consumes it, it is withdrawn, or the
        /// test is started or resumed.
        /// </summary>
        public bool IsWaitingForPause()
        {
            return Interlocked.Read(ref _pauseRequireFlag) == 1;
        }

        /// <summary>
        /// Withdraws only a still-pending request; once the controller has swapped the flag back to
        /// 0 this returns false and the pause goes ahead with the stored action.
        /// </summary>
        public bool CancelPauseRequest()
        {
            bool ret = Interlocked.CompareExchange(ref _pauseRequireFlag, 0, 1) == 1;
            if(ret)
            {
                _pausedAction = null;
            }
            return ret;
        }

        /// <summary>
        /// Subclasses override this to report whether pausing is allowed; the default allows it.
        /// </summary>
        public virtual bool CanPause()
        {
            return true;
        }

        /// <summary>
        /// Valid indices are 0 to count-1; anything else, such as -1 for no selection, shows a
        /// prompt and returns kSuccess with resetSucceed false. A condition without a valid result
        /// is refused. After the reset, if no finished condition remains, the whole test is
        /// cancelled through base.CancelTest, which does not join the controller. Otherwise the
        /// server is asked to cancel partially. resetSucceed is true once the local reset is done,
        /// even if the server step failed.
        /// </summary>
        public ErrorCode ResetSelectWorkConditionResult(int selectIndex, out bool resetSucceed)
        {
            ErrorCode errorCode = ErrorCode.kSuccess;
            resetSucceed = false;
            if (selectIndex >= 0 && selectIndex < GetWorkConditionCount())
            {
                if (IsConditionResultValid(selectIndex))
                {
                    // The dialog shows selectIndex + 1 so users see one-based numbers. Declining
                    // leaves errorCode as kSuccess and resetSucceed false.
                    if (MessageDialog.ShowMessageWithConfirm(Application.Current.MainWindow, $"是否确认重置工况[{selectIndex + 1}]的结果信息？"))
                    {
                        ResetWorkConditionResult(selectIndex);
                        // Example: with three conditions and only index 0 finished, resetting
                        // index 0 leaves zero finished, so the test goes back to its initial state
                        // instead of a partial cancel.
                        if (GetFinishedWorkConditionCount() <= 0)
                        {
                            MultiCondTestSetting.ResetStatusInfo();
                            MultiCondTestSetting.StoreExtData();
                            CurrentWorkConditionIndex = -1;
                            errorCode = base.CancelTest();
                        }
                        else
                        {
                            errorCode = CancelPartialTest();
                        }
                        if (errorCode == ErrorCode.kSuccess)
                        {
                            UpdateTestStatus();
                        }
                        OnConditionResultChanged();
                        resetSucceed = true;
                    }
                }
                else
                {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, "选择的工况尚未完成。");
                }
            }
            else
            {
                MessageDialog.ShowMessage(Application.Current.MainWindow, "请先选择工况。");
            }
            return errorCode;
        }

        /// <summary>
        /// Called once per controller run with all condition configs before any condition runs.
        /// False or an exception pauses the test without running a condition and also skips
        /// CleanUpBeforeStopTest.
        /// </summary>
        protected abstract bool PrepareStartTest(List<IConditionConfig> allConditionConfigs);

        /// <summary>
        /// False or an exception pauses the test before this condition executes.
        /// </summary>
        protected abstract bool PrepareWorkCondition(int index, IConditionConfig conditionConfig);
        /// <summary>
        /// shouldAbort arrives in the controller as shouldFinishTest and, after a successful
        /// execute, ends the run: a stop if this was the last index, otherwise a pause. A false
        /// return or an exception pauses the test and discards conditionResult.
        /// </summary>
        protected abstract bool ExecuteWorkCondition(int index, IConditionConfig conditionConfig, out IConditionResult conditionResult, out bool shouldAbort);
        /// <summary>
        /// Runs after the loop whenever PrepareStartTest succeeded, including after failures and
        /// cancellation; exceptions are only logged.
        /// </summary>
        protected abstract void CleanUpBeforeStopTest();

        /// <summary>
        /// A non-null device turns on clearing and collecting the per-condition WaveRecord files.
        /// </summary>
        protected abstract OsciDevice GetRecorderOsciloscopeDeviceConfig();
        /// <summary>
        /// A non-null device turns on collecting the trigger waveform file pairs allocated during a
        /// condition.
        /// </summary>
        protected abstract OsciDevice GetTriggerOsciloscopeDeviceConfig();

        /// <summary>
        /// A second start while a task exists only logs a warning. The token is also passed to
        /// StartNew, so if it is cancelled before the task begins, the delegate never runs and the
        /// later Wait throws, which StopWorkConditionControllerTask logs.
        /// </summary>
        private void StartWorkConditionControllerTask()
        {
            if(_workConditionControllTask == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
                _workConditionControllTask = Task.Factory.StartNew(() =>
                {
                    WorkConditionControllProcess(_cancellationTokenSource.Token);
                }, _cancellationTokenSource.Token);
            }
            else
            {
                long testID = Setting?.ID ?? 0;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Test {testID} controll task allready started!");
            }
        }

        /// <summary>
        /// Returns true once the task has ended, whether it completed or faulted. Exceptions from
        /// Wait, with the inner exceptions of an AggregateException, are logged, and both fields
        /// are cleared in finally so a later start can create a new task. Callers on the UI thread
        /// block here until the current step returns.
        /// </summary>
        private bool StopWorkConditionControllerTask()
        {
            bool ret = true;
            if(_workConditionControllTask != null && _cancellationTokenSource != null)
            {
                ret = false;
                _cancellationTokenSource.Cancel();
                try
                {
                    _workConditionControllTask.Wait();
                }
                catch (Exception e)
                {
                    long testID = Setting?.ID ?? 0;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Test {testID}'s work condition controller stop failed.");
                    LogWriter.Instance.WriteToLog(e);
                    if (e is AggregateException)
                    {
                        foreach(var innerE in (e as AggregateException).InnerExceptions)
                        {
                            LogWriter.Instance.WriteToLog(innerE);
                        }
                    }
                }
                finally
                {
                    _workConditionControllTask = null;
                    _cancellationTokenSource = null;
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Runs on the controller task. shouldStopTest and shouldPauseTest decide what
        /// SaveAndStopTest does after the loop.
        /// </summary>
        private void WorkConditionControllProcess(CancellationToken cancellationToken)
        {
            int nextCondition = GetNextToDoWorkConditionIndex();
            int totalConditionCount = GetWorkConditionCount();

            bool lowSpeedDataExist = IsLowSpeedDataEnabled();
            bool shouldStopTest = false;
            bool shouldPauseTest = false;

            long testID = Setting?.ID ?? 0;
            // Every condition already has a result, so the run ends as a stop without preparing
            // anything.
            if (nextCondition == totalConditionCount)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Can't find next condition to execute, test {testID} will be stopped.");
                shouldStopTest = true;
            }

            if(!shouldStopTest && lowSpeedDataExist)
            {
                // Waits up to 60 seconds for fresh low-speed data and ends the run as a stop on
                // timeout or cancellation; when the monitor model is null, the wait is skipped.
                if(lowSpeedMonitorDataModel != null && !WaitForLowSpeedDataUpdate(lowSpeedMonitorDataModel.GetLowSpeedDataVistor(), 60, cancellationToken))
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Low speed data update failed, can't proceed, test {testID} will be stopped.");
                    shouldStopTest = true;
                }
            }

            bool prepareResult = false;
            if(!shouldStopTest)
            {
                List<IConditionConfig> conditionConfigs = MultiCondTestSetting.GetConditionConfigList();
                prepareResult = TryExecuteFunc(() => { return PrepareStartTest(conditionConfigs); });
                if(!prepareResult)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Prepare start test failed, test {testID} will be paused.");
                    shouldPauseTest = true;
                }
            }
            if(prepareResult)
            {
                // prepareResult is true whenever the loop is entered; the loop also ends on
                // cancellation or once nextCondition reaches the count.
                while(nextCondition < totalConditionCount && !cancellationToken.IsCancellationRequested && prepareResult)
                {
                    // Swapping 1 to 0 consumes a pending pause request; in that case no condition
                    // starts and the run ends as a pause.
                    if(Interlocked.CompareExchange(ref _pauseRequireFlag, 0, 1) != 1)
                    {
                        CurrentWorkConditionIndex = nextCondition;
                        // A new common result per condition, so timestamps and file lists never
                        // carry over between conditions.
                        WorkConditionCommonResult commonWorkConditionResult = new WorkConditionCommonResult();
                        ProcessBeforePrepareCondition(CurrentWorkConditionIndex, commonWorkConditionResult, lowSpeedDataExist);

                        bool prepareWorkConditionResult = TryExecuteFunc(() => {
                            return PrepareWorkCondition(CurrentWorkConditionIndex, GetConditionConfig(CurrentWorkConditionIndex));
                        });
                        if (prepareWorkConditionResult)
                        {
                            ProcessBeforeExecuteCondition(CurrentWorkConditionIndex, commonWorkConditionResult, lowSpeedDataExist);

                            bool shouldFinishTest = false;
                            IConditionResult conditionResult = null;

                            bool excuteResult = false;
                            try
                            {
                                // An exception leaves excuteResult false, which pauses the test;
                                // the condition then gets no stored result.
                                excuteResult = ExecuteWorkCondition(CurrentWorkConditionIndex, GetConditionConfig(CurrentWorkConditionIndex), out conditionResult, out shouldFinishTest);
                            }
                            catch (Exception e)
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Work condition execute failed, test id: {testID}, condition: {CurrentWorkConditionIndex}.");
                                LogWriter.Instance.WriteToLog(e);
                            }

                            // This runs even after a failed execute, so the record files and
                            // waveform list are collected and cleared for every attempt, but they
                            // are stored only on success.
                            ProcessAfterExecuteCondition(CurrentWorkConditionIndex, commonWorkConditionResult, lowSpeedDataExist);

                            if (excuteResult)
                            {
                                ApplyConditionResult(MultiCondTestSetting, CurrentWorkConditionIndex, commonWorkConditionResult, conditionResult);
                                OnConditionResultChanged();

                                if (shouldFinishTest)
                                {
                                    // Example with five conditions: an abort request at index 4
                                    // stops the test, while one at index 2 pauses it so the
                                    // remaining conditions can be resumed.
                                    if (CurrentWorkConditionIndex == totalConditionCount - 1)
                                    {
                                        shouldStopTest = true;
                                    }
                                    else
                                    {
                                        shouldPauseTest = true;
                                    }
                                }
                                else
                                {
                                    // The next index comes from the setting rather than index + 1,
                                    // so conditions that already have results are skipped.
                                    nextCondition = GetNextToDoWorkConditionIndex();
                                    if (nextCondition == totalConditionCount)
                                    {
                                        shouldStopTest = true;
                                    }
                                }
                            }
                            else
                            {
                                shouldPauseTest = true;
                            }
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Prepare for test {testID} work condition {CurrentWorkConditionIndex} failed, process stopped.");
                            shouldPauseTest = true;
                        }
                    }
                    else
                    {
                        shouldPauseTest = true;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Handling pause request for test: {testID}.");
                    }

                    if(shouldPauseTest || shouldStopTest)
                    {
                        break;
                    }
                }
            }

            // Cleanup pairs with a successful PrepareStartTest and runs even if the loop ended by
            // cancellation.
            if(prepareResult)
            {
                TryExecuteAction(() => { CleanUpBeforeStopTest(); });
            }

            CurrentWorkConditionIndex = -1;
            // When cancellation was requested, the caller performs the stop or pause itself, so
            // only a self-ending run posts the save and the stop or pause. If neither flag is set,
            // SaveAndStopTest only saves.
            if (!cancellationToken.IsCancellationRequested)
            {
                SaveAndStopTest(shouldStopTest, shouldPauseTest);
            }
        }

        /// <summary>
        /// Exceptions are logged and swallowed, and a null action does nothing.
        /// </summary>
        private void TryExecuteAction(Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
            }
        }

        /// <summary>
        /// An exception counts as false, so a throwing hook is handled like one that reported
        /// failure.
        /// </summary>
        private bool TryExecuteFunc(Func<bool> func)
        {
            bool ret = false;
            try
            {
                ret = func.Invoke();
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
            }
            return ret;
        }

        /// <summary>
        /// Posted asynchronously to the UI dispatcher, so it runs after the controller task has
        /// returned or is about to. If the save fails, neither stop nor pause happens and the save
        /// error is shown. StopTest and PauseTest are this class's overrides, so they join the
        /// ending task. The paused action runs after PauseTest whatever that call returned and is
        /// then cleared.
        /// </summary>
        private void SaveAndStopTest(bool isStop, bool isPause)
        {
            long testId = Setting?.ID ?? 0;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var ret = SaveContent(false);
                if (ret == ErrorCode.kSuccess)
                {
                    (Application.Current.MainWindow as IBusyIndicator)?.HideProgressIndicator();

                    if (isStop)
                    {
                        ret = StopTest();
                    }
                    else if (isPause)
                    {
                        ret = PauseTest();

                        try
                        {
                            _pausedAction?.Invoke();
                        }
                        catch (Exception e)
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Paused action execute failed, test: {testId}");
                            LogWriter.Instance.WriteToLog(e);
                        }
                        _pausedAction = null;
                    }
                }

                if (ret != ErrorCode.kSuccess)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, (int)ret);
                }
            }));
        }

        /// <summary>
        /// Loads only when the test is finished; with no setting, both results stay null and are
        /// passed to the subclass as they are.
        /// </summary>
        public bool LoadConditionResult(int conditionIndex)
        {
            bool ret = false;
            if (TestRunnerStatusHelper.IsTestFinished(TestStatus))
            {
                WorkConditionCommonResult workConditionComonResult = null;
                IConditionResult workConditionResult = null;
                if (MultiCondTestSetting != null)
                {
                    MultiCondTestSetting.GetConditionResult(conditionIndex, out workConditionComonResult, out workConditionResult);
                }
                ret = LoadConditionResult(workConditionComonResult, workConditionResult);
            }
            return ret;
        }

        protected abstract void OnConditionResultChanged();
        protected abstract void OnCurrentConditionIndexChanged(int oldIndex, int newIndex);
        protected abstract bool LoadConditionResult(WorkConditionCommonResult commonResult, IConditionResult conditionResult);
        protected abstract MultiWorkConditionBaseTestSetting CreateTestSettingInstance();

        /// <summary>
        /// A null setting is ignored, so the result is dropped.
        /// </summary>
        private static void ApplyConditionResult(MultiWorkConditionBaseTestSetting multiCondTestSetting, int conditionIndex, 
            WorkConditionCommonResult workConditionCommonResult, IConditionResult conditionResult)
        {
            if (multiCondTestSetting != null)
            {
                multiCondTestSetting.AddOrUpdateConditionResult(conditionIndex, workConditionCommonResult, conditionResult);
            }
        }

        /// <summary>
        /// Uses CurrentWorkConditionIndex, so it is meaningful only while a condition runs; at -1
        /// the folder name becomes Condition-1.
        /// </summary>
        protected string MakeHighSpeedRecordDataFileFolder()
        {
            return MakeHighSpeedRecordDataFileFolder(CurrentWorkConditionIndex);
        }

        /// <summary>
        /// File number 0 is used only to build a path whose directory is then taken, giving the
        /// condition's WaveRecord folder.
        /// </summary>
        protected string MakeHighSpeedRecordDataFileFolder(int conditionIndex)
        {
            string relPath = MakeHighSpeedRecordDataRelFilePath(conditionIndex, 0);
            return Path.GetDirectoryName(MakeAbsoluteFilePath(relPath));
        }

        /// <summary>
        /// Example: with RefID 7, record files are named WaveDataFile_7_&lt;fileNo&gt;.wvf.
        /// </summary>
        protected string MakeHighSpeedRecordDataFilePrefix()
        {
            return $"WaveDataFile_{Setting.RefID}";
        }

        protected string MakeConditionResultFileDir()
        {
            return MakeConditionResultFileDir(CurrentWorkConditionIndex);
        }

        /// <summary>
        /// Absolute form of the per-condition folder: data folder, then the setting's relative
        /// path, then Condition&lt;index&gt;\.
        /// </summary>
        protected string MakeConditionResultFileDir(int conditionIndex)
        {
            string relPath = MakeConditionResultFileRelDir(conditionIndex);
            return MakeAbsoluteFilePath(relPath);
        }

        /// <summary>
        /// Returns absolute paths for the subclass to write to, and records the relative pair so
        /// ProcessAfterExecuteCondition can attach the files that exist to the condition result.
        /// Calling it more than once with the same arguments adds a duplicate pair, which Distinct
        /// removes later.
        /// </summary>
        protected void AllocTriggerWaveformDataFilePath(int conditionIndex, int fileNo, out string waveformDataFilePath, out string waveformCapturePicPath)
        {
            string waveformDataRelFilePath = MakeTriggerWaveformDataRelFilePath(conditionIndex, fileNo);
            string waveformDataFullFilePath = MakeAbsoluteFilePath(waveformDataRelFilePath);
            string waveformCapturePicRelFilePath = MakeTriggerWaveformCapturePicRelFilePath(conditionIndex, fileNo);
            string waveformCapturePicFullFilePath = MakeAbsoluteFilePath(waveformCapturePicRelFilePath);
            _currentConditionAllocWaveformRelPathList.Add(Tuple.Create(waveformDataRelFilePath, waveformCapturePicRelFilePath));
            waveformDataFilePath = waveformDataFullFilePath;
            waveformCapturePicPath = waveformCapturePicFullFilePath;
        }

        private string MakeTriggerWaveformDataRelFileDir(int conditionIndex)
        {
            string jsonFileName = string.Format("{0}TriggerWaveform\\", MakeConditionResultFileRelDir(conditionIndex));
            return jsonFileName;
        }

        private string MakeTriggerWaveformDataRelFilePath(int conditionIndex, int fileNo)
        {
            // Example: condition 2, RefID 7 and fileNo 3 give <setting
            // path>Condition2\TriggerWaveform\Waveform_7_3.wvf, and the picture path below gives
            // Osci_7_3.png in the same folder.
            string jsonFileName = string.Format("{0}{1}_{2}_{3}.wvf", MakeTriggerWaveformDataRelFileDir(conditionIndex), "Waveform", Setting.RefID, fileNo);
            return jsonFileName;
        }

        private string MakeTriggerWaveformCapturePicRelFilePath(int conditionIndex, int fileNo)
        {
            string picFileName = string.Format("{0}{1}_{2}_{3}.png", MakeTriggerWaveformDataRelFileDir(conditionIndex), "Osci", Setting.RefID, fileNo);
            return picFileName;
        }

        private string MakeHighSpeedRecordDataRelFileDir(int conditionIndex)
        {
            string csvFileName = string.Format("{0}WaveRecord\\", MakeConditionResultFileRelDir(conditionIndex));
            return csvFileName;
        }

        private string MakeHighSpeedRecordDataRelFilePath(int conditionIndex, int fileNo)
        {
            // Example: condition 2, RefID 7 and fileNo 0 give <setting
            // path>Condition2\WaveRecord\WaveDataFile_7_0.wvf.
            string csvFileName = $"{MakeHighSpeedRecordDataRelFileDir(conditionIndex)}{MakeHighSpeedRecordDataFilePrefix()}_{fileNo}.wvf";
            return csvFileName;
        }

        private string MakeConditionResultFileRelDir(int conditionIndex)
        {
            // Setting.MakeRelativeFilePath() is concatenated directly, so it must end with a
            // separator for the Condition folder to sit beneath it.
            string relPath = $"{Setting.MakeRelativeFilePath()}Condition{conditionIndex}\\";
            return relPath;
        }

        /// <summary>
        /// Plain concatenation with no separator added, so MakeAbsoluteFilePath("") returns the
        /// data folder itself, which FindHighSpeedRecordDataRelFilePaths uses as the prefix to
        /// strip.
        /// </summary>
        protected string MakeAbsoluteFilePath(string relPath)
        {
            string fullPath = "";
            if (ServerDataModel.IsLocalAccess)
            {
                fullPath = ServerDataModel.SystemSetting.DataFolder + relPath;
            }
            else
            {
                fullPath = ServerDataModel.SystemSetting.DataFolder + relPath;
            }
            return fullPath;
        }

        protected bool IsHighSpeedRecordDataEnabled()
        {
            return GetRecorderOsciloscopeDeviceConfig() != null;
        }

        protected bool IsTriggerWaveformEnabled()
        {
            return GetTriggerOsciloscopeDeviceConfig() != null;
        }

        /// <summary>
        /// Deleting existing record files before a condition is prepared keeps files from an
        /// earlier run of the same condition out of its new result.
        /// </summary>
        private void ProcessBeforePrepareCondition(int conditionIndex, WorkConditionCommonResult workConditionCommonResult, bool lowSpeedDataExist)
        {
            if (IsTriggerWaveformEnabled())
            {
                _currentConditionAllocWaveformRelPathList.Clear();
            }
            if (IsHighSpeedRecordDataEnabled())
            {
                ClearHighSpeedRecordDataDir(conditionIndex);
            }

            workConditionCommonResult.PrepareConditionTime = DateTime.Now;
            workConditionCommonResult.LowSpeedDataExist = lowSpeedDataExist;
            if (lowSpeedDataExist)
            {
                workConditionCommonResult.PrepareLowSpeedDataNo = GetCurrentLowSpeedDataNo();
            }
        }

        /// <summary>
        /// Marks the start of execution, after preparation; the gap from PrepareConditionTime is
        /// the preparation time.
        /// </summary>
        private void ProcessBeforeExecuteCondition(int conditionIndex, WorkConditionCommonResult workConditionCommonResult, bool lowSpeedDataExist)
        {
            workConditionCommonResult.StartConditionTime = DateTime.Now;
            if (lowSpeedDataExist)
            {
                workConditionCommonResult.StartLowSpeedDataNo = GetCurrentLowSpeedDataNo();
            }
        }

        private void ProcessAfterExecuteCondition(int conditionIndex, WorkConditionCommonResult workConditionCommonResult, bool lowSpeedDataExist)
        {
            workConditionCommonResult.FinishedConditionTime = DateTime.Now;
            if (lowSpeedDataExist)
            {
                workConditionCommonResult.FinishedLowSpeedDataNo = GetCurrentLowSpeedDataNo();
            }
            if (IsTriggerWaveformEnabled() && _currentConditionAllocWaveformRelPathList.Any())
            {
                workConditionCommonResult.HighSpeedWaveformDataExist = true;
                // Tuples compare by value, so Distinct removes repeated pairs; a pair is kept when
                // at least one of its two files exists.
                workConditionCommonResult.HighSpeedWaveformDataFileList = _currentConditionAllocWaveformRelPathList.Distinct()
                                                                            .Where(p => p != null && IsConditionWaveformDataValid(p.Item1, p.Item2)).ToList();
                _currentConditionAllocWaveformRelPathList.Clear();
            }
            if (IsHighSpeedRecordDataEnabled())
            {
                // The list is built from the folder's .wvf files, so record files the subclass did
                // not name through these helpers are included too.
                workConditionCommonResult.HighSpeedRecordDataFileList = FindHighSpeedRecordDataRelFilePaths(conditionIndex);
                workConditionCommonResult.HighSpeedRecordDataExist = workConditionCommonResult.HighSpeedRecordDataFileList.Any();
            }
        }

        /// <summary>
        /// A pair counts as valid if either the waveform file or the capture picture exists; null
        /// or empty paths count as missing.
        /// </summary>
        private bool IsConditionWaveformDataValid(string waveformFileRelPath, string waveformCapturePicRelPath)
        {
            bool ret = false;
            if (!string.IsNullOrEmpty(waveformFileRelPath) && File.Exists(MakeAbsoluteFilePath(waveformFileRelPath)))
            {
                ret = true;
            }
            if (!string.IsNullOrEmpty(waveformCapturePicRelPath) && File.Exists(MakeAbsoluteFilePath(waveformCapturePicRelPath)))
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Deletes only files directly in the folder, not subfolders. Any exception is logged and
        /// ends the deletion, leaving the remaining files in place.
        /// </summary>
        private void ClearHighSpeedRecordDataDir(int conditionIndex)
        {
            try
            {
                string dirPath = MakeAbsoluteFilePath(MakeHighSpeedRecordDataRelFileDir(conditionIndex));
                if (Directory.Exists(dirPath))
                {
                    var fileEnumerator = Directory.EnumerateFiles(dirPath);
                    foreach (var path in fileEnumerator)
                    {
                        File.Delete(path);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Clearing record data dir,  {path} is removed.");
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, $"ClearHighSpeedRecordDataDir() failed.");
                LogWriter.Instance.WriteToLog(e);
            }
        }

        /// <summary>
        /// Keeps only names ending in the case-sensitive ".wvf" and converts each to a relative
        /// path by dropping the data-folder prefix length. Returns an empty list if the folder is
        /// missing or enumeration fails.
        /// </summary>
        private List<string> FindHighSpeedRecordDataRelFilePaths(int conditionIndex)
        {
            List<string> result = new List<string>();
            try
            {
                string dirPath = MakeAbsoluteFilePath(MakeHighSpeedRecordDataRelFileDir(conditionIndex));
                if (Directory.Exists(dirPath))
                {
                    var allfileEnumerator = Directory.EnumerateFiles(dirPath);
                    var wvfFiles = allfileEnumerator.Where(f => f.EndsWith(".wvf"));
                    string basePath = MakeAbsoluteFilePath("");

                    foreach (var fileFullPath in wvfFiles)
                    {
                        if(fileFullPath.Contains(basePath))
                        {
                            string relPath = fileFullPath.Substring(basePath.Length);
                            result.Add(relPath);
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Rel path convert failed. Full: {fileFullPath}, Base: {basePath}.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, $"FindHighSpeedRecordDataRelFilePaths() failed.");
                LogWriter.Instance.WriteToLog(e);
            }
            return result;
        }

        private IConditionConfig GetConditionConfig(int index)
        {
            IConditionConfig ret = null;
            if (MultiCondTestSetting != null)
            {
                ret = MultiCondTestSetting.GetConditionConfig(index);
            }
            return ret;
        }

        /// <summary>
        /// Called only when low-speed data is enabled. The prepare, start and finish numbers it
        /// returns bound the low-speed data belonging to a condition.
        /// </summary>
        private long GetCurrentLowSpeedDataNo()
        {
            return lowSpeedMonitorDataModel.GetLastDataNo();
        }

        private bool IsConditionResultValid(int index)
        {
            return MultiCondTestSetting != null && MultiCondTestSetting.IsConditionResultValid(index);
        }

        private void ResetWorkConditionResult(int index)
        {
            if (MultiCondTestSetting != null)
            {
                MultiCondTestSetting.ResetConditionResult(index);
            }
        }

        /// <summary>
        /// Success needs the count to rise above the last seen value on two separate one-second
        /// polls after the first read. Example: a first read of 10 followed by polls of 10, 11, 11
        /// and 12 succeeds on the fourth poll, about 3 seconds in. A count that stays at 0 or stops
        /// rising fails after maxWaitSec, and cancellation also returns false.
        /// </summary>
        private bool WaitForLowSpeedDataUpdate(ILowSpeedDataVistor lowSpeedDataVistor, int maxWaitSec, CancellationToken cancellationToken)
        {
            bool ret = false;
            Stopwatch waitWatch = Stopwatch.StartNew();
            long lastNum = lowSpeedDataVistor.GetDataNum();
            int validCheckCount = 0;
            while (waitWatch.ElapsedMilliseconds < maxWaitSec * 1000 && !cancellationToken.IsCancellationRequested)
            {
                long dataNum = lowSpeedDataVistor.GetDataNum();
                if (dataNum > lastNum && dataNum > 0)
                {
                    ++validCheckCount;
                    lastNum = dataNum;
                }

                if (validCheckCount > 1)
                {
                    ret = true;
                    break;
                }

                Thread.Sleep(1000);
            }
            waitWatch.Stop();
            return ret;
        }
    }
}

/*
 * Runs a DAQ test that can go on writing an existing data file after a restart (Recover) or a
 * pause (Resume), on top of the normal DAQTestBase behaviour. Recover and Resume reopen the file
 * and restart the engine task, then leave recoveredDataNo at 0. The first UpdateData that gets
 * engine data turns the time gap between the file origin and the engine data into a number offset.
 * From then on, AppendFileData adds that offset on the way to the file, while GetData, GetRawData
 * and GetDataRange subtract it from requested numbers and add it back to results. While
 * isRecoverTest is false, all these overrides fall through to the base class.
 */
using System;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.Test.Condition;

namespace MelviRix.Server.Test
{
    /// <summary>
    /// Test which can be recovered or resumed with its existing data file.
    /// </summary>
    public class RecoverableTest : DAQTestBase
    {
        /// <summary>
        /// Offset added to engine data numbers to get file data numbers. A value of 0 or less means
        /// it has not been worked out yet, and IsRecovering then reports the test as still
        /// recovering.
        /// </summary>
        protected long recoveredDataNo = 0;
        /// <summary>
        /// Reported as endNo by GetRawData while recovering; Initialize sets it to -1.
        /// </summary>
        protected long fileEndDataNo = -1;
        /// <summary>
        /// Set only by a Recover or Resume that found its data file. It switches the data overrides
        /// from plain base behaviour to offset mapping.
        /// </summary>
        protected bool isRecoverTest = false;

        public RecoverableTest(DataEngine engine,
            string dataFolder,
            DeviceSetting[] devices = null,
            bool trialMode = false) :
            base(engine, dataFolder, devices, trialMode) 
        {
        }

        /// <summary>
        /// Start to test
        /// </summary>
        /// <returns>Error code</returns>
        public override ErrorCode Start(ConfigdataEntities context)
        {
            // Clears any recovery state left from an earlier run, so a fresh start uses the base
            // class data paths.
            Initialize();

            return base.Start(context);
        }

        /// <summary>
        /// Recover test
        /// </summary>
        /// <returns>Error code</returns>
        public virtual ErrorCode Recover(ConfigdataEntities context)
        {
            Initialize();
            ErrorCode result = ErrorCode.Success;

            // If Setting is null or the status is not running, nothing inside runs and Success is
            // returned.
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                //Test setting was updated.
                if (Setting != null && Status.IsTestRunning())
                {
                    bool isStarted = false;

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Recover to test[{0}].", (Setting as Node).Name));

                    // Passes newSession as false. A result of -1 is reported as ReachMaxDBContext,
                    // and the test is marked StoppedByAbnormal through the shared global context
                    // while its lock is held.
                    long taskID = CreateDAQTask(false);

                    if (taskID == -1)
                    {
                        result = ErrorCode.ReachMaxDBContext;

                        GlobalDBContext.Context.AcquireLock();
                        try
                        {
                            SetTestStatus(GlobalDBContext.Context.DBContext, TestRunStatus.StoppedByAbnormal);
                        }
                        finally
                        {
                            GlobalDBContext.Context.ReleaseLock();
                        }

                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Failed to recover test because reach max test number. Set test to abnormal.");
                    }
                    else
                    {
                        // The engine is started only when the returned task ID matches this test's
                        // ID. Any other ID leaves isStarted false and the result
                        // FailedToStartDAQTest.
                        if (taskID == this.ID)
                        {
                            this.taskID = taskID;
                            isStarted = this.engine.Start(this.ID);
                        }

                        result = isStarted ? ErrorCode.Success : ErrorCode.FailedToStartDAQTest;
                    }

                    if (result == ErrorCode.Success)
                    {
                        //Check math configuration in test setting and math setting
                        CheckMathConfigValid();
                        CheckPredictEnabled();

                        CreateChannelAlarmStatusList();

                        //Recover data provider
                        IsAlarmSetted = Setting.IsAlarmSetted();
                        // Reopens the data file for continued writing. A null result means there
                        // is no usable file, so the task is deleted and the call returns
                        // CanNotFindResumeDataFile.
                        fileDataProvider = RecoverData();

                        if (fileDataProvider != null)
                        {
                            isRecoverTest = true;
                            // Leaving the offset at 0 keeps IsRecovering true until UpdateData
                            // sees the first engine data and computes the offset.
                            recoveredDataNo = 0;

                            scanThread.Start();

                            // Passes the number just before the file's first scan as the start
                            // check number. TempUpTest treats a non-negative value as a
                            // continuation and does not create the data folder again.
                            OnStart(fileDataProvider.OriginNo - 1);
                        }
                        else
                        {
                            DeleteDAQTask();
                            result = ErrorCode.CanNotFindResumeDataFile;
                        }
                    }
                    else
                    {
                        // Any failure after the task was created removes it again, including a
                        // task created with a mismatched ID.
                        DeleteDAQTask();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Pause to test, not DAQ
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public virtual ErrorCode Pause(ConfigdataEntities context)
        {
            // Pausing is a Stop with the PauseByUser status; Resume only acts on statuses that
            // IsTestPausing accepts.
            return Stop(context, TestRunStatus.PauseByUser);
        }

        /// <summary>
        /// Resume to test
        /// </summary>
        /// <returns>Error code</returns>
        public virtual ErrorCode Resume(ConfigdataEntities context)
        {
            // Follows the same sequence as Recover, but for a paused test. Status writes go to the
            // caller's context, and the status is set back to Running once the engine task has
            // started.
            Initialize();
            ErrorCode result = ErrorCode.Success;

            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                //Test setting was updated.
                if (Setting != null && Status.IsTestPausing())
                {
                    bool isStarted = false;

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Resume to test[{0}].", (Setting as Node).Name));

                    long taskID = CreateDAQTask(false);

                    if (taskID == -1)
                    {
                        result = ErrorCode.ReachMaxDBContext;

                        GlobalDBContext.Context.AcquireLock();
                        try
                        {
                            SetTestStatus(context, TestRunStatus.StoppedByAbnormal);
                        }
                        finally
                        {
                            GlobalDBContext.Context.ReleaseLock();
                        }

                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Failed to resume test because reach max test number. Set test to abnormal.");
                    }
                    else
                    {
                        if (taskID == this.ID)
                        {
                            this.taskID = taskID;
                            isStarted = this.engine.Start(this.ID);
                        }

                        result = isStarted ? ErrorCode.Success : ErrorCode.FailedToStartDAQTest;
                    }

                    if (result == ErrorCode.Success)
                    {
                        //Check math configuration in test setting and math setting
                        CheckMathConfigValid();
                        CheckPredictEnabled();

                        SetTestStatus(context, TestRunStatus.Running);

                        CreateChannelAlarmStatusList();

                        //Recover data provider
                        IsAlarmSetted = Setting.IsAlarmSetted();
                        fileDataProvider = RecoverData();

                        if (fileDataProvider != null)
                        {
                            isRecoverTest = true;
                            recoveredDataNo = 0;

                            scanThread.Start();

                            OnStart(fileDataProvider.OriginNo - 1); 
                        }
                        else
                        {
                            DeleteDAQTask();
                            result = ErrorCode.CanNotFindResumeDataFile;
                        }
                    }
                    else
                    {
                        DeleteDAQTask();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Update data
        /// </summary>
        protected override void UpdateData(long counter)
        {
            // A test started normally keeps the base update path.
            if (!isRecoverTest)
            {
                base.UpdateData(counter);

                return;
            }

            // Only a running test reads data. Both the recovery branch and the normal branch below
            // run under the writer lock.
            if ((Status & TestRunStatus.OperateMask) == TestRunStatus.Running)
            {
                bool isContinue = true;

                using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    // This is the first pass after Recover or Resume: wait for engine data, work
                    // out the offset, and line up file and engine numbering.
                    if (IsRecovering())
                    {
                        long startNo = -1;
                        long endNo = -1;
                        IDataProvider data = engine.GetDataProvider(ID, ref startNo, ref endNo, -1);

                        //数据未准备好则下次在回复
                        if (data != null)
                        {
                            SetupMathEngine(data);
                            SetupPredictEngine(data);

                            TimeSpan ts = data.OriginTime - fileDataProvider.OriginTime;
                            // Offset = file origin number plus the whole intervals between the two
                            // origin times. Example: file OriginNo 0, engine data starting 300 s
                            // after the file origin, Interval 2 gives 150, so engine scan 0 is
                            // written as file scan 150. The cast drops any fraction of an
                            // interval.
                            recoveredDataNo = fileDataProvider.OriginNo + (long)(ts.TotalSeconds / fileDataProvider.Interval);

                            // Extends the file provider from the new offset on, sized by
                            // CalcMaxDataNum for the setting's interval.
                            int maxNum = DataProviderHelper.CalcMaxDataNum(Setting.Interval, 10d);
                            ((FileDataProvider)fileDataProvider).ExtendProvider(recoveredDataNo, maxNum);
                            // With math channels SetupMathEngine has taken these scans already:
                            // they go to the file now and reading goes on after them. Without,
                            // reading resumes from the engine's first available number.
                            if (mathEngine != null)
                            {
                                AppendFileData(startNo, endNo, DataProviderHelper.MakeScanData(fullDataProvider, ref startNo, ref endNo, int.MaxValue));
                            }
                            readDataNo = (mathEngine != null) ? endNo + 1 : startNo;

                            // Hook for subclasses, called once the offset is set; the version here
                            // does nothing.
                            OnRecovered(data);
                        }
                    }
                    else
                    {
                        // Normal pass: fetches raw engine scans from readDataNo on, with -1
                        // leaving the end of the range to GetRawData. readDataNo then moves past
                        // the last scan returned.
                        long startNo = this.readDataNo;
                        long endNo = -1;
                        byte[] buffer = null;

                        engine.GetRawData(ID, ref startNo, ref endNo, out buffer);
                        readDataNo = endNo + 1;

                        if (IsAlarmSetted)
                        {
                            alarmHold = engine.GetAlarmHold(ID);
                        }

                        if (buffer != null)
                        {
                            if (measDataProvider != null)
                            {
                                measDataProvider.AppendData(startNo, buffer);
                            }

                            if (fullDataProvider != null && measDataProvider != null)
                            {
                                if (mathEngine != null)
                                {
                                    mathEngine.Execute();

                                    //Calc full data buffer to avoid that outer math scripot changed data.
                                    buffer = DataProviderHelper.MakeScanData(fullDataProvider, ref startNo, ref endNo, int.MaxValue);
                                }
                            }

                            // The AppendFileData override shifts engine numbers to file numbers.
                            AppendFileData(startNo, endNo, buffer);

                            if (isPredictEnabled && (predictEngine != null))
                            {
                                predictEngine.Execute();
                            }

                            OnDataUpdated();
                        }

                        //Auto write data file if required.
                        if (fileDataProvider != null && counter % fileWrittenCounterStep == 0 && isContinue)
                        {
                            // Every fileWrittenCounterStep-th pass, the file is written out if it
                            // holds unsaved data or marks. A failed write, or reaching
                            // 1,000,000,000 scans, ends the test.
                            FileDataProvider fileData = fileDataProvider as FileDataProvider;
                            if (fileData.NewDataOrMarkAdded)
                            {
                                isContinue = WriteDataFile();
                            }

                            if (fileData.NextNo >= 1000000000L)
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit,
                                    string.Format("Test[{0}] stop automatically because dataProvider reached max data num {1} in RecoverableTest", (Setting as Node).Name, fileData.NextNo));

                                isContinue = false;
                            }
                        }
                    }
                }

                if (!isContinue)
                {
                    // Stop runs after the writer lock has been released. It passes a null context
                    // and marks the test StoppedByAbnormal before listeners are notified.
                    Stop(null, TestRunStatus.StoppedByAbnormal);
                    NotifyTBTestChanged();
                }
            }
        }

        /// <summary>
        /// Reports the range in file numbering: -1/-1 while the offset is unknown, otherwise the
        /// base range shifted by the offset. For example, a base range of 0..99 with offset 150
        /// gives 150..249.
        /// </summary>
        public override void GetDataRange(out long startNo, out long endNo)
        {
            if (!isRecoverTest)
            {
                base.GetDataRange(out startNo, out endNo);

                return;
            }

            if (!IsRecovering())
            {
                base.GetDataRange(out startNo, out endNo);

                long recoveredDataNo = GetRecoveredDataNo();
                if (recoveredDataNo > 0)
                {
                    startNo += recoveredDataNo;
                    endNo += recoveredDataNo;
                }
            }
            else
            {
                startNo = -1;
                endNo = -1;
            }
        }

        /// <summary>
        /// Callers ask in file numbering. The request is shifted down by the offset and served by
        /// the base class. The result is then rebuilt in a new MemDataProvider whose origin and
        /// every scan number are shifted back up, so the returned provider holds file numbers.
        /// </summary>
        public override void GetData(ref long startNo, ref long endNo, out IDataProvider data)
        {
            if (!isRecoverTest)
            {
                base.GetData(ref startNo, ref endNo, out data);

                return;
            }

            IDataProvider tempData = null;
            long recoverNo = GetRecoveredDataNo();

            if (recoverNo > 0)
            {
                startNo -= recoverNo;
                endNo -= recoverNo;
            }
            
            base.GetData(ref startNo, ref endNo, out tempData);

            if (tempData != null)
            {
                if (!IsRecovering())
                {
                    data = new MemDataProvider(tempData.Tags, tempData.OriginNo + recoverNo, tempData.OriginTime, tempData.Interval, 100, true, false);

                    for (long index = tempData.OriginNo; index < tempData.NextNo; index++)
                    {
                        byte[] buffer = tempData.GetScanData(index);
                        data.AppendData(index + recoverNo, buffer);
                    }

                    startNo += recoverNo;
                    endNo += recoverNo;
                }
                else
                {
                    // Engine data exists but the offset is still unknown, so it cannot be numbered
                    // yet.
                    data = null;
                    startNo = -1;
                    endNo = -1;
                }
            }
            else
            {
                // When the base class has no data, the answer comes from the file instead.
                using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    //数据无需回复
                    if (fileDataProvider != null)
                    {
                        //文件数据未写入的情况下，通过请求 FileDataProvider 以获取测试数据
                        //文件数据写入开始后，请求内存中的数据来保证数据日期书面间隔是连续和正确的
                        if (fileDataProvider.DataNum > 0)
                        {
                            endNo = fileDataProvider.NextNo - 1;
                            // Returns at most the last 101 scans of the file. For example, NextNo
                            // 500 with OriginNo 0 gives 399..499, and a file starting at 450 gives
                            // 450..499.
                            startNo = endNo - 100;

                            if (startNo < fileDataProvider.OriginNo)
                            {
                                startNo = fileDataProvider.OriginNo;
                            }

                            fileDataProvider.GetData(startNo, endNo, out data);
                        }
                        else
                        {
                            // An empty file yields an empty provider and a range whose endNo is
                            // one below startNo.
                            endNo = fileDataProvider.OriginNo - 1;
                            startNo = fileDataProvider.OriginNo;

                            data = new MemDataProvider(fileDataProvider.Tags, fileDataProvider.OriginNo, fileDataProvider.OriginTime,
                                fileDataProvider.Interval, 10000, true, false);
                        }
                    }
                    else
                    {
                        data = null;
                    }
                } //rwlock
            }
        }

        /// <summary>
        /// Uses the same mapping as GetData, for raw bytes. An endNo of -1 is not shifted, because
        /// it marks an open end rather than a scan number.
        /// </summary>
        public override void GetRawData(ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            if (!isRecoverTest)
            {
                base.GetRawData(ref startNo, ref endNo, out dataBuf);

                return;
            }

            if (!IsRecovering())
            {
                long recoverNo = GetRecoveredDataNo();
                if (recoverNo > 0)
                {
                    startNo -= recoverNo;

                    if (endNo != -1)
                    {
                        endNo -= recoverNo;
                    }
                }

                base.GetRawData(ref startNo, ref endNo, out dataBuf);

                if (recoverNo > 0)
                {
                    startNo += recoverNo;
                    endNo += recoverNo;
                }
            }
            else
            {
                startNo = -1;
                endNo = fileEndDataNo;
                dataBuf = null;
            }
        }

        /// <summary>
        /// Every write to the file passes through here, turning engine numbers into file numbers;
        /// with offset 0 the numbers pass unchanged.
        /// </summary>
        protected override void AppendFileData(long startNo, long endNo, Byte[] buffer)
        {
            long recoverNo = GetRecoveredDataNo();
            if (recoverNo > 0)
            {
                startNo += recoverNo;
                endNo += recoverNo;
            }

            base.AppendFileData(startNo, endNo, buffer);
        }

        /// <summary>
        /// Prepares FileFullPath as the file to continue. A file at the formalized path is moved
        /// there, replacing any file already at FileFullPath; without one, the file already at
        /// FileFullPath is used. A failed move is only logged, and the continue-writer is still
        /// opened on FileFullPath. Returns null when that cannot be opened.
        /// </summary>
        protected IDataProvider RecoverData()
        {
            FileDataProvider testData = new FileDataProvider();

            string formalizeFilePath = MakeFormalizeFilePath();
            string recoverFilePath = formalizeFilePath;

            try
            {
                // curDataFilePath is updated together with the move, under curDataFilePathLock.
                lock (curDataFilePathLock)
                {
                    if (File.Exists(formalizeFilePath))
                    {
                        FileInfo file = new FileInfo(formalizeFilePath);

                        if (File.Exists(FileFullPath))
                        {
                            File.Delete(FileFullPath);
                        }

                        file.MoveTo(FileFullPath);
                    }
                    else
                    {
                        recoverFilePath = FileFullPath;
                    }

                    curDataFilePath = FileFullPath;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Failed to move data file to FileFullPath:" + ex.Message);
            }

            int maxNum = DataProviderHelper.CalcMaxDataNum(Setting.Interval, 10d);
            bool result = testData.OpenContinueWriter(FileFullPath, maxNum);

            if (!result)
            {
                testData = null;
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("RecoverableTest.RecoverData(), recoverFilePath:{0}, result:{1}", recoverFilePath, result));            

            return testData;
        }

        protected virtual void OnRecovered(IDataProvider data)
        {
        }

        protected long GetRecoveredDataNo()
        {
            long temp = 0;

            // Also called from code that holds the writer lock; ReaderWriterLock grants a reader
            // request from the thread that owns the writer lock.
            using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                temp = recoveredDataNo;
            }

            return temp;
        }

        protected bool IsRecovering()
        {
            // True until UpdateData has stored a positive offset after Recover or Resume.
            return GetRecoveredDataNo() <= 0;
        }

        /// <summary>
        /// Restores the state of a test that is not being recovered; called at the start of Start,
        /// Recover and Resume.
        /// </summary>
        protected void Initialize()
        {
            recoveredDataNo = 0;
            fileEndDataNo = -1;
            isRecoverTest = false;
        }
    }
}

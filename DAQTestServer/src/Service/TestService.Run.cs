/*
 * Serves the test-run operations on the tests held open in the shared registry, both stored tests
 * and device checks. Most public methods go through ExecuteOnTest, which checks the session, looks
 * the test up and turns an exception into UnknownError, or through ExecuteOnTestDB, which also
 * runs the action with the database context through ExecuteDB. Because lambdas cannot capture ref
 * or out parameters, each method copies its arguments into locals, lets the lambda fill them, and
 * assigns the parameters after the call returns. A stored test enters the registry through
 * OpenTest or RecoverTests and leaves it through RemoveIfUnused after a close, stop, cancel or
 * automatic stop. A device check enters through StartTestDevice and leaves when it is stopped or
 * when its session's tests are closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;

using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Server.Test;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.TestServer;

namespace MelviRix.Server
{
    /// <summary>
    /// The test-run operations: the open tests (TestRegistry) and what the service does on them
    /// through ITest. A test is loaded from the database and given its class (TestFactory) when a
    /// session opens it, or when the server recovers or starts it; it is dropped again when no
    /// session uses it and it does not run.
    /// </summary>
    public partial class TestService
    {
        /// <summary>
        /// Device checks (StartTestDevice) get ids from here up, apart from the database's test ids
        /// </summary>
        public const long DeviceTestIDBase = 1L << 48;

        /// <summary>
        /// Keyed by test id and shared by every session. It holds stored tests under their database
        /// ids and device checks under ids above DeviceTestIDBase, so the two kinds cannot collide.
        /// </summary>
        private readonly TestRegistry openTests = new TestRegistry();
        /// <summary>
        /// Only StartTestDevice advances this, through Interlocked.Increment, so the first device
        /// check gets 2^48 + 1 = 281474976710657. The counter starts again at the base whenever a
        /// new service object is created.
        /// </summary>
        private long lastDeviceTestID = DeviceTestIDBase;

        #region Helpers

        /// <summary>
        /// A new test object of the stored test: its class from the setting, its devices those its
        /// channels use. Null when the test does not exist.
        /// </summary>
        private ITest LoadTest(ConfigdataEntities context, long testID)
        {
            // A failed read and a null setting are both treated as a missing test.
            TestSetting setting;
            if (!DBTest.GetItem(context, testID, out setting) || setting == null)
            {
                // OpenTest answers a null with NotExist. In RecoverTests a null leaves the result
                // at CanNotFindResumeDataFile, so the test is marked abnormal.
                return null;
            }

            // A recorded test writes its data file under <data folder>/temp/ until it is finished.
            Directory.CreateDirectory(Path.Combine(config.DataFolder, "temp"));
            // TestFactory picks the test class from the setting. The devices are read from the
            // database now, and StartTest reads them again before each start.
            DAQTestBase test = TestFactory.Create(setting, engine, config.DataFolder, GetTestDevices(context, setting));
            // The handler captures testID, so a test that stops by itself is dropped from the
            // registry once no session uses it any more.
            test.TestAutoStopped += (sender, e) => openTests.RemoveIfUnused(testID);
            return test;
        }

        /// <summary>
        /// Used by LoadTest, StartTest and StartTestDevice, so every path gives a test the same
        /// device selection.
        /// </summary>
        private static DeviceSetting[] GetTestDevices(ConfigdataEntities context, TestSetting setting)
        {
            ObservableCollection<DeviceSetting> allDevices;
            // Reads every stored device, and MakeRelatedDeviceList keeps only those that the
            // setting's channels refer to.
            DBDevice.GetItems(context, out allDevices);
            return setting.MakeRelatedDeviceList(allDevices).ToArray();
        }

        /// <summary>
        /// Runs action on the open test after the session (and permission) check; NotOpen when
        /// the test is not open. An exception is logged and answered with UnknownError.
        /// </summary>
        private ErrorCode ExecuteOnTest(Guid sessionID, long testID, PermissionType? permission, Func<ITest, ErrorCode> action)
        {
            Session session;
            // The permission is passed on unchanged. The read-only methods pass null here, while
            // control methods pass the permission they require.
            ErrorCode result = CheckSession(sessionID, out session, permission);
            if (result != ErrorCode.NoError)
            {
                // A session failure is returned before the registry is touched, so a caller cannot
                // tell whether the test is open.
                return result;
            }

            // Only registered tests are found. A stored test must first be opened with OpenTest or
            // recovered, otherwise every call on it answers NotOpen.
            ITest test = openTests.Get(testID);
            if (test == null)
            {
                return ErrorCode.NotOpen;
            }

            // The try covers only the action, so the session check and the lookup above are
            // outside it.
            try
            {
                return action(test);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                // Every exception, including one from the database layer inside ExecuteOnTestDB,
                // ends here as UnknownError after it is logged.
                return ErrorCode.UnknownError;
            }
        }

        /// <summary>
        /// As ExecuteOnTest, with the shared context under its lock
        /// </summary>
        private ErrorCode ExecuteOnTestDB(Guid sessionID, long testID, PermissionType? permission, Func<ITest, ConfigdataEntities, ErrorCode> action)
        {
            // The session check and the registry lookup run before ExecuteDB, so a test that is
            // not open answers NotOpen without taking the context. The action's error code passes
            // through both wrappers unchanged.
            return ExecuteOnTest(sessionID, testID, permission, test => ExecuteDB(context => action(test, context)));
        }

        /// <summary>
        /// The data as the wire type: a provider of another class is copied into a MemDataProvider
        /// </summary>
        private static MemDataProvider ToMemDataProvider(IDataProvider data)
        {
            // The check is on the exact type rather than with is, so a subclass of MemDataProvider
            // is still copied. A null input comes back as null.
            if (data == null || data.GetType() == typeof(MemDataProvider))
            {
                return data as MemDataProvider;
            }

            // The tags, origin number, origin time and interval are kept. The capacity is DataNum
            // raised to at least 1, so an empty provider with DataNum 0 still gets a capacity of
            // 1.
            MemDataProvider copy = new MemDataProvider(data.Tags, data.OriginNo, data.OriginTime, data.Interval,
                (int)System.Math.Max(data.DataNum, 1));
            // The scans themselves are copied into the new provider.
            copy.AppendData(data);
            return copy;
        }

        /// <summary>
        /// Closes the session's tests: it leaves every open test, its device checks stop, and the
        /// tests no session uses any more are dropped.
        /// </summary>
        private void CloseSessionTests(Session session)
        {
            foreach (ITest test in openTests.GetAll())
            {
                // Each test has its own try block, so an exception on one test is logged and the
                // remaining tests are still closed.
                try
                {
                    DeviceTest deviceTest = test as DeviceTest;
                    if (deviceTest != null)
                    {
                        // Only this session's device checks are stopped. They are removed outright
                        // because no other session can use them, and device checks of other
                        // sessions are left running.
                        if (deviceTest.SessionID == session.ID)
                        {
                            // The device check is stopped through ExecuteDB because Stop needs the
                            // database context.
                            ExecuteDB(context => deviceTest.Stop(context, TestRunStatus.TR_FINISHED));
                            openTests.Remove(deviceTest.ID);
                        }
                    }
                    else
                    {
                        // A stored test is only left by this session. Whether it is dropped is
                        // decided by RemoveUnused after the loop.
                        test.Close(session.ID);
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            // Runs once after all sessions have been removed from their tests, so every test this
            // session was the last user of is dropped together.
            openTests.RemoveUnused();
        }

        /// <summary>
        /// Continues the tests the database holds as running (the server stopped while they ran):
        /// each recoverable one is loaded and recovered from its data file, the others are marked
        /// abnormal. Returns how many run again.
        /// </summary>
        public int RecoverTests()
        {
            int recovered = 0;
            // A session of its own, used only to open each test for its recovery. It is closed
            // again at once, so afterwards no client session holds the recovered test.
            Session serverSession = new Session(new User(), null);
            ExecuteDB(context =>
            {
                List<TestNode> running;
                DBTest.GetRunningTestItems(context, out running);
                foreach (TestNode node in running)
                {
                    try
                    {
                        // Loading and recovery use the same context that read the running list.
                        ITest test = LoadTest(context, node.ID);
                        RecoverableTest recoverable = test as RecoverableTest;
                        // This result stays for a test that is missing or that is not a
                        // RecoverableTest, and it appears in the warning logged below.
                        ErrorCode result = ErrorCode.CanNotFindResumeDataFile;
                        if (recoverable != null)
                        {
                            TestSetting setting;
                            // Recover is called only after Open succeeds, and Close is called only
                            // in that case too.
                            result = recoverable.Open(serverSession, context, node.ID, out setting);
                            if (result == ErrorCode.NoError)
                            {
                                result = recoverable.Recover(context);
                                recoverable.Close(serverSession.ID);
                            }
                        }

                        // A successful recovery counts only if the test is running again
                        // afterwards. Otherwise it takes the abnormal path below, like a failure.
                        if (result == ErrorCode.NoError && TestRunnerStatusHelper.IsTestRunning(test.Status))
                        {
                            // The test is registered although no session uses it. It stays
                            // registered because it runs, until it stops or a client opens and
                            // closes it.
                            openTests.Add(node.ID, test);
                            recovered++;
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Test[{0}] recovered.", node.ID));
                        }
                        else
                        {
                            TestRunStatus status;
                            DBTest.GetTestStatus(context, node.ID, out status);
                            // Clears the bits under RunMask and sets Abnormal, keeping every other
                            // status bit. The stored start time is kept and the current time
                            // becomes the end.
                            DBTest.UpdateTestStatus(context, node.ID, (status & ~TestRunStatus.RunMask) | TestRunStatus.Abnormal,
                                node.StartTime, DateTime.Now);
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Test[{0}] could not be recovered: {1}.", node.ID, result));
                        }
                    }
                    catch (Exception ex)
                    {
                        // After an exception the test's stored status is left unchanged, and the
                        // loop goes on with the next running test.
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
                // Errors are reported per test in the log; the caller only learns the count.
                return ErrorCode.NoError;
            });
            return recovered;
        }

        /// <summary>
        /// At server stop: the device checks end; a running test stops its acquisition and closes
        /// its data file, but keeps its running status (a stop to the status Running neither
        /// formalizes the file nor changes the stored status), so that the next start recovers it.
        /// </summary>
        public void CloseAll()
        {
            // Tests are neither removed from the registry nor closed for their sessions; only
            // their acquisition stops.
            foreach (ITest test in openTests.GetAll())
            {
                try
                {
                    // A device check has no stored status to keep, so it is finished normally.
                    if (test is DeviceTest)
                    {
                        ExecuteDB(context => test.Stop(context, TestRunStatus.TR_FINISHED));
                    }
                    else if (TestRunnerStatusHelper.IsTestRunning(test.Status))
                    {
                        ExecuteDB(context => test.Stop(context, TestRunStatus.Running));
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
        }

        #endregion

        #region Test run control

        /// <summary>
        /// The setting comes from the open test object, not from the database, so the test must be
        /// open.
        /// </summary>
        public ErrorCode GetOpenedTestSetting(Guid sessionID, Int64 testID, out TestSetting testSetting)
        {
            TestSetting setting = null;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                setting = test.GetTestSetting();
                return ErrorCode.NoError;
            });
            testSetting = setting;
            return result;
        }

        public ErrorCode OpenTest(Guid sessionID, Int64 testID, Int64 testType, out TestSetting testSetting)
        {
            TestSetting setting = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                // The test is loaded only when it is not already registered, and the load uses
                // this call's context. A second session opening the same test gets the existing
                // object.
                ITest test = openTests.GetOrAdd(testID, () => LoadTest(context, testID));
                if (test == null)
                {
                    return ErrorCode.NotExist;
                }
                // The open is always made for the calling session.
                ErrorCode err = test.Open(session, context, testID, out setting);
                // If Open fails, a test that no session uses is dropped again right away, so a
                // failed open leaves no entry in the registry. On success the session holds it and
                // it stays.
                openTests.RemoveIfUnused(testID);
                return err;
            });
            testSetting = setting;
            return result;
        }

        public ErrorCode CloseTest(Guid sessionID, Int64 testID)
        {
            return ExecuteOnTest(sessionID, testID, null, test =>
            {
                // The session is taken off the test. A running test keeps running and stays
                // registered because it runs.
                ErrorCode err = test.Close(sessionID);
                openTests.RemoveIfUnused(testID);
                return err;
            });
        }

        public ErrorCode StartTest(Guid sessionID, Int64 testID)
        {
            return ExecuteOnTestDB(sessionID, testID, PermissionType.StartStop, (test, context) =>
            {
                // The setting of the open test selects the devices.
                TestSetting setting = test.GetTestSetting();
                if (setting != null)
                {
                    // The devices as they are stored now: they may have changed since the test was
                    // opened.
                    test.Setup(GetTestDevices(context, setting));
                }
                ErrorCode err = test.Start(context);
                if (err == ErrorCode.NoError)
                {
                    // The start message is sent only when the start succeeded.
                    MessageManager.Manager.AppendMessage(testID, InstantMessageCode.IMStartTest, test.Name);
                }
                return err;
            });
        }

        public ErrorCode StopTest(Guid sessionID, Int64 testID)
        {
            return ExecuteOnTestDB(sessionID, testID, PermissionType.StartStop, (test, context) =>
            {
                // A user stop ends the run as finished. Compare CloseAll, which stops to Running
                // so the run can be recovered later.
                ErrorCode err = test.Stop(context, TestRunStatus.TR_FINISHED);
                // A stopped test that no session has open is dropped here.
                openTests.RemoveIfUnused(testID);
                return err;
            });
        }

        public ErrorCode PauseTest(Guid sessionID, Int64 testID)
        {
            return ExecuteOnTestDB(sessionID, testID, PermissionType.StartStop, (test, context) =>
            {
                RecoverableTest recoverable = test as RecoverableTest;
                if (recoverable == null)
                {
                    // Only tests whose class is RecoverableTest can be paused or resumed; the
                    // others answer NotServed.
                    return NotServed;
                }
                ErrorCode err = recoverable.Pause(context);
                if (err == ErrorCode.NoError)
                {
                    MessageManager.Manager.AppendMessage(testID, InstantMessageCode.IMPauseTest, test.Name);
                }
                return err;
            });
        }

        public ErrorCode ResumeTest(Guid sessionID, Int64 testID)
        {
            return ExecuteOnTestDB(sessionID, testID, PermissionType.StartStop, (test, context) =>
            {
                RecoverableTest recoverable = test as RecoverableTest;
                if (recoverable == null)
                {
                    return NotServed;
                }
                ErrorCode err = recoverable.Resume(context);
                if (err == ErrorCode.NoError)
                {
                    MessageManager.Manager.AppendMessage(testID, InstantMessageCode.IMResumeTest, test.Name);
                }
                return err;
            });
        }

        public ErrorCode CancelTest(Guid sessionID, Int64 testID)
        {
            return ExecuteOnTestDB(sessionID, testID, PermissionType.StartStop, (test, context) =>
            {
                // Like StopTest, a cancelled test that no session uses is dropped.
                ErrorCode err = test.Cancel(context);
                openTests.RemoveIfUnused(testID);
                return err;
            });
        }

        public ErrorCode ResetTest(Guid sessionID, TestSetting test)
        {
            // A null setting is rejected before the session is checked, because its ID selects the
            // open test.
            if (test == null)
            {
                return ErrorCode.SettingInvalid;
            }
            // The setting's ID finds the open test, and the same setting is then handed to Reset
            // as the new content.
            return ExecuteOnTestDB(sessionID, test.ID, PermissionType.StartStop, (t, context) => t.Reset(context, test));
        }

        public ErrorCode TriggerTest(Guid sessionID, Int64 testID, int triggerType, object param)
        {
            return ExecuteOnTestDB(sessionID, testID, PermissionType.StartStop, (test, context) =>
            {
                bool testChanged;
                // Only the error code reaches the client; the message is sent on success.
                ErrorCode err = test.TriggerTest(context, triggerType, param, out testChanged);
                if (err == ErrorCode.NoError)
                {
                    MessageManager.Manager.AppendMessage(testID, InstantMessageCode.IMTriggerTest, test.Name);
                }
                return err;
            });
        }

        public ErrorCode CancelPartialTest(Guid sessionID, TestSetting test)
        {
            if (test == null)
            {
                return ErrorCode.SettingInvalid;
            }
            return ExecuteOnTestDB(sessionID, test.ID, PermissionType.StartStop, (t, context) =>
            {
                // The setting both selects the open test and tells the test which partial run to
                // cancel.
                ErrorCode err = t.CancelPartialTest(context, test);
                if (err == ErrorCode.NoError)
                {
                    MessageManager.Manager.AppendMessage(test.ID, InstantMessageCode.IMCancelPartialTest, t.Name);
                }
                return err;
            });
        }

        public ErrorCode GetTestAlarmHold(Guid sessionID, Int64 testID, out bool alarmHold)
        {
            bool hold = false;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                // Reading the alarm hold needs no permission, only a valid session.
                hold = test.AlarmHold;
                return ErrorCode.NoError;
            });
            alarmHold = hold;
            return result;
        }

        public ErrorCode AckTestAlarm(Guid sessionID, Int64 testID)
        {
            // Acknowledging needs the AckAlarm permission. The message is always sent, since
            // AckAlarm returns no error code.
            return ExecuteOnTest(sessionID, testID, PermissionType.AckAlarm, test =>
            {
                test.AckAlarm();
                MessageManager.Manager.AppendMessage(testID, InstantMessageCode.IMAlarmAck, test.Name);
                return ErrorCode.NoError;
            });
        }

        /// <summary>
        /// The status of the open test; of a test not open, the stored one
        /// </summary>
        public ErrorCode GetTestStatus(Guid sessionID, Int64 testID, out TestRunStatus status)
        {
            TestRunStatus found = TestRunStatus.None;
            Session session;
            // Only the session is checked here, with no permission, so any valid session may read
            // any test's status.
            ErrorCode result = CheckSession(sessionID, out session);
            if (result == ErrorCode.NoError)
            {
                ITest test = openTests.Get(testID);
                if (test != null)
                {
                    // An open test answers with its live status, which can differ from the stored
                    // one while it runs. A device check has only this status.
                    found = test.Status;
                }
                else
                {
                    // A test that is not open is read from the database. Result turns a failed
                    // read into NotExist, and status stays None.
                    result = ExecuteDB(context => Result(DBTest.GetTestStatus(context, testID, out found), ErrorCode.NotExist));
                }
            }
            status = found;
            return result;
        }

        public ErrorCode GetTestDevState(Guid sessionID, Int64 testID, out List<DeviceCommStatus> statusList)
        {
            List<DeviceCommStatus> list = null;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                list = test.GetDeviceStatus();
                return ErrorCode.NoError;
            });
            statusList = list;
            return result;
        }

        #endregion

        #region Test data, marks and display

        public ErrorCode GetTestData(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out MemDataProvider data)
        {
            // The ref values are copied because a lambda cannot capture ref parameters. The test
            // may narrow the range, and the adjusted bounds are written back. If the test is not
            // open, the caller's values come back unchanged.
            long start = startNo, end = endNo;
            MemDataProvider found = null;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                IDataProvider dp;
                test.GetData(ref start, ref end, out dp);
                // The data is converted to MemDataProvider before it goes to the client.
                found = ToMemDataProvider(dp);
                return ErrorCode.NoError;
            });
            startNo = start;
            endNo = end;
            data = found;
            return result;
        }

        public ErrorCode GetTestRawData(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            long start = startNo, end = endNo;
            byte[] buffer = null;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                // The raw buffer is passed on unchanged and is not converted.
                test.GetRawData(ref start, ref end, out buffer);
                return ErrorCode.NoError;
            });
            startNo = start;
            endNo = end;
            dataBuf = buffer;
            return result;
        }

        public ErrorCode GetTestAllData(Guid sessionID, Int64 testID, out MemDataProvider data)
        {
            MemDataProvider found = null;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                IDataProvider dp;
                test.GetData(out dp);
                found = ToMemDataProvider(dp);
                return ErrorCode.NoError;
            });
            data = found;
            return result;
        }

        public ErrorCode GetTestDataRange(Guid sessionID, Int64 testID, out long startNo, out long endNo)
        {
            // Both bounds stay -1 when the test is not open or throws.
            long start = -1, end = -1;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                test.GetDataRange(out start, out end);
                return ErrorCode.NoError;
            });
            startNo = start;
            endNo = end;
            return result;
        }

        public ErrorCode GetTestDataWithPredict(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out MemDataProvider data,
            ref long predictDataId, out Dictionary<int, List<double>> predictDatas)
        {
            // predictDataId goes in and out as well. The test reads it and may replace it with the
            // id of the prediction it returns.
            long start = startNo, end = endNo, predictId = predictDataId;
            MemDataProvider found = null;
            Dictionary<int, List<double>> predicts = null;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                IDataProvider dp;
                test.GetDataWithPredict(ref start, ref end, out dp, ref predictId, out predicts);
                found = ToMemDataProvider(dp);
                return ErrorCode.NoError;
            });
            startNo = start;
            endNo = end;
            data = found;
            predictDataId = predictId;
            predictDatas = predicts;
            return result;
        }

        public ErrorCode GetTestRawDataWithPredict(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out byte[] dataBuf,
            ref long predictDataId, out Dictionary<int, List<double>> predictDatas)
        {
            long start = startNo, end = endNo, predictId = predictDataId;
            byte[] buffer = null;
            Dictionary<int, List<double>> predicts = null;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                test.GetRawDataWithPredict(ref start, ref end, out buffer, ref predictId, out predicts);
                return ErrorCode.NoError;
            });
            startNo = start;
            endNo = end;
            dataBuf = buffer;
            predictDataId = predictId;
            predictDatas = predicts;
            return result;
        }

        /// <summary>
        /// The data range, and the id of the latest prediction (-1 without one): the test gives that
        /// id with its data, so the last scan is read with it.
        /// </summary>
        public ErrorCode GetTestDataRangeWithPredict(Guid sessionID, Int64 testID, out long startNo, out long endNo, out long predictDataId)
        {
            long start = -1, end = -1, predictId = -1;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                test.GetDataRange(out start, out end);
                // A negative end means the test has no data yet, and then predictDataId stays -1.
                if (end >= 0)
                {
                    // Only the last scan is read, with start and end both set to the end number.
                    // This gives the latest prediction id at the cost of one scan; the buffer and
                    // predictions are thrown away.
                    long s = end, e = end;
                    byte[] buffer;
                    Dictionary<int, List<double>> predicts;
                    test.GetRawDataWithPredict(ref s, ref e, out buffer, ref predictId, out predicts);
                }
                return ErrorCode.NoError;
            });
            startNo = start;
            endNo = end;
            predictDataId = predictId;
            return result;
        }

        public ErrorCode ReadTestDataFileInfo(Guid sessionID, Int64 testID, int intervalIndex, out List<TagInfo> tags, out long originNo,
            out DateTime originTime, out double interval, out int dataNum)
        {
            // These defaults are returned when the test is not open or throws.
            List<TagInfo> fileTags = null;
            long no = 0;
            DateTime time = DateTime.MinValue;
            double fileInterval = 0;
            int num = 0;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
                test.ReadTestDataFileInfo(intervalIndex, out fileTags, out no, out time, out fileInterval, out num));
            tags = fileTags;
            originNo = no;
            originTime = time;
            interval = fileInterval;
            dataNum = num;
            return result;
        }

        public ErrorCode ReadTestFileScanData(Guid sessionID, Int64 testID, int intervalIndex, ref long startNo, ref long endNo, out byte[] dataBuffer)
        {
            long start = startNo, end = endNo;
            byte[] buffer = null;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
                test.ReadTestFileScanData(intervalIndex, ref start, ref end, out buffer));
            startNo = start;
            endNo = end;
            dataBuffer = buffer;
            return result;
        }

        /// <summary>
        /// Runs action on the open test when it is a dual-interval test; NotServed for another
        /// </summary>
        private ErrorCode ExecuteOnDualTest(Guid sessionID, long testID, Action<DualIntervalTest> action)
        {
            return ExecuteOnTest(sessionID, testID, null, test =>
            {
                // Tests of another class answer NotServed without running the action.
                DualIntervalTest dual = test as DualIntervalTest;
                if (dual == null)
                {
                    return NotServed;
                }
                // The action returns nothing, so the dual-interval methods report no error codes
                // of their own; any failure is an exception, which turns into UnknownError.
                action(dual);
                return ErrorCode.NoError;
            });
        }

        public ErrorCode GetDualTestData(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out MemDataProvider data)
        {
            long start = startNo, end = endNo;
            MemDataProvider found = null;
            ErrorCode result = ExecuteOnDualTest(sessionID, testID, test =>
            {
                IDataProvider dp;
                test.GetDualData(ref start, ref end, out dp);
                found = ToMemDataProvider(dp);
            });
            startNo = start;
            endNo = end;
            data = found;
            return result;
        }

        public ErrorCode GetDualTestRawData(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            long start = startNo, end = endNo;
            byte[] buffer = null;
            ErrorCode result = ExecuteOnDualTest(sessionID, testID, test => test.GetDualRawData(ref start, ref end, out buffer));
            startNo = start;
            endNo = end;
            dataBuf = buffer;
            return result;
        }

        public ErrorCode GetDualTestAllData(Guid sessionID, Int64 testID, out MemDataProvider data)
        {
            MemDataProvider found = null;
            ErrorCode result = ExecuteOnDualTest(sessionID, testID, test =>
            {
                IDataProvider dp;
                test.GetDualData(out dp);
                found = ToMemDataProvider(dp);
            });
            data = found;
            return result;
        }

        public ErrorCode GetDualTestDataRange(Guid sessionID, Int64 testID, out long startNo, out long endNo)
        {
            long start = -1, end = -1;
            ErrorCode result = ExecuteOnDualTest(sessionID, testID, test => test.GetDualDataRange(out start, out end));
            startNo = start;
            endNo = end;
            return result;
        }

        public ErrorCode GetTestMark(Guid sessionID, Int64 testID, ref int startMarkNo, ref int endMarkNo, out List<DataMark> marks)
        {
            // Mark numbers are int, unlike the long scan numbers. The bounds are passed in and out
            // the same way.
            int start = startMarkNo, end = endMarkNo;
            List<DataMark> found = null;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                test.GetMarks(ref start, ref end, out found);
                return ErrorCode.NoError;
            });
            startMarkNo = start;
            endMarkNo = end;
            marks = found;
            return result;
        }

        public ErrorCode AppendTestMark(Guid sessionID, Int64 testID, DataMark mark)
        {
            return ExecuteOnTest(sessionID, testID, PermissionType.AddMark, test =>
                test.AppendMark(mark) ? ErrorCode.NoError : ErrorCode.OPERATION_UPDATE);
        }

        public ErrorCode DeleteTestMark(Guid sessionID, Int64 testID, int monitorGroupNo, Int64 groupMask, Int64 startDataNo, Int64 endDataNo)
        {
            // Deleting marks needs the same AddMark permission as adding them.
            return ExecuteOnTest(sessionID, testID, PermissionType.AddMark, test =>
            {
                test.DeleteMarks(monitorGroupNo, groupMask, startDataNo, endDataNo);
                return ErrorCode.NoError;
            });
        }

        public ErrorCode UpdateTestDisplaySetting(Guid sessionID, Int64 testID, byte[] displaySetting)
        {
            // Display settings can be changed under any valid session; no permission is required.
            return ExecuteOnTest(sessionID, testID, null, test =>
            {
                test.UpdateDisplaySetting(displaySetting);
                return ErrorCode.NoError;
            });
        }

        public ErrorCode GetTestDisplaySetting(Guid sessionID, Int64 testID, out byte[] displaySetting)
        {
            byte[] setting = null;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test =>
            {
                test.GetDisplaySetting(out setting);
                return ErrorCode.NoError;
            });
            displaySetting = setting;
            return result;
        }

        #endregion

        #region Device operations in a test

        public ErrorCode WriteTestData(Guid sessionID, Int64 testID, int tagIndex, double value)
        {
            // Writing to a channel needs the StartStop permission, like starting a test. The
            // test's own error code is returned.
            return ExecuteOnTest(sessionID, testID, PermissionType.StartStop, test => test.WriteData(tagIndex, value));
        }

        public ErrorCode ExecuteOnTag(Guid sessionID, Int64 testID, int tagIndex, string command, out string recvMessage)
        {
            // An empty reply is returned when the test is not open or the call throws.
            string recv = "";
            ErrorCode result = ExecuteOnTest(sessionID, testID, PermissionType.StartStop, test => test.ExecuteOnDevice(tagIndex, command, out recv));
            recvMessage = recv;
            return result;
        }

        public ErrorCode ExecuteOnDevice(Guid sessionID, Int64 testID, string devName, string command, out string recvMessage)
        {
            string recv = "";
            ErrorCode result = ExecuteOnTest(sessionID, testID, PermissionType.StartStop, test => test.ExecuteOnDevice(devName, command, out recv));
            recvMessage = recv;
            return result;
        }

        public ErrorCode ExecuteOnTagEx(Guid sessionID, Int64 testID, int tagIndex, string commandJson, out string outParamJson)
        {
            string outJson = "";
            // The command and the reply are both JSON strings and are passed through unchanged.
            ErrorCode result = ExecuteOnTest(sessionID, testID, PermissionType.StartStop, test => test.ExecuteOnDeviceEx(tagIndex, commandJson, out outJson));
            outParamJson = outJson;
            return result;
        }

        public ErrorCode ExecuteOnDeviceEx(Guid sessionID, Int64 testID, string devName, string commandJson, out string outParamJson)
        {
            string outJson = "";
            ErrorCode result = ExecuteOnTest(sessionID, testID, PermissionType.StartStop, test => test.ExecuteOnDeviceEx(devName, commandJson, out outJson));
            outParamJson = outJson;
            return result;
        }

        public ErrorCode CheckDeviceFunctionType(Guid sessionID, Int64 testID, string devName, string devFuncInterface, out bool isImplemented)
        {
            bool implemented = false;
            // The answer stays false when the test is not open.
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test => test.CheckDeviceFunctionType(devName, devFuncInterface, out implemented));
            isImplemented = implemented;
            return result;
        }

        public ErrorCode GetFunctionTypeDevices(Guid sessionID, Int64 testID, string devFuncInterface, out List<string> devNames)
        {
            List<string> names = null;
            ErrorCode result = ExecuteOnTest(sessionID, testID, null, test => test.GetFunctionTypeDevices(devFuncInterface, out names));
            devNames = names;
            return result;
        }

        /// <summary>
        /// Starts a device check: the setting the client makes for the device (no stored test)
        /// runs as a DeviceTest of this session, live data only, no file. testID is its new id.
        /// </summary>
        public ErrorCode StartTestDevice(Guid sessionID, TestSetting mockSetting, out long testID)
        {
            long id = -1;
            ErrorCode result = Execute(sessionID, PermissionType.ManageDevice, (context, session) =>
            {
                // A setting without groups is refused before an id is taken.
                if (mockSetting == null || mockSetting.Groups == null)
                {
                    return ErrorCode.SettingInvalid;
                }

                // The caller's setting object itself is changed: it gets the new id and the
                // Created status. Interlocked gives concurrent starts distinct ids.
                mockSetting.ID = Interlocked.Increment(ref lastDeviceTestID);
                mockSetting.Status = TestRunStatus.Created;
                // The check is bound to sessionID, so CloseSessionTests stops it when that
                // session's tests are closed.
                DeviceTest test = new DeviceTest(engine, sessionID, mockSetting, GetTestDevices(context, mockSetting));
                // The check is registered before it starts.
                openTests.Add(mockSetting.ID, test);
                ErrorCode err = test.Start(context);
                if (err == ErrorCode.NoError)
                {
                    id = mockSetting.ID;
                }
                else
                {
                    // A failed start is unregistered again, so no entry remains and testID stays
                    // -1.
                    openTests.Remove(mockSetting.ID);
                }
                return err;
            });
            testID = id;
            return result;
        }

        public ErrorCode StopTestDevice(Guid sessionID, long testID)
        {
            return ExecuteOnTestDB(sessionID, testID, PermissionType.ManageDevice, (test, context) =>
            {
                // A stored test under this id is refused with NotOpen, so this path cannot stop or
                // remove a regular test.
                if (!(test is DeviceTest))
                {
                    return ErrorCode.NotOpen;
                }
                ErrorCode err = test.Stop(context, TestRunStatus.TR_FINISHED);
                // The check is removed even if Stop reports an error, because no session reopens a
                // device check.
                openTests.Remove(testID);
                return err;
            });
        }

        #endregion
    }
}

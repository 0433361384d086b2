using System;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.Server.Test
{
    /// <summary>
    /// Test to display data which imported from file.
    /// </summary>
    public class ManualTest : DAQTestBase
    {
        /// <summary>
        /// Runs no acquisition of its own: every data, status and alarm hook is a no-op, so this
        /// type only changes the stored test status.
        /// </summary>
        public ManualTest(DataEngine engine,
            string dataFolder,
            DeviceSetting[] devices = null,
            bool trialMode = false) :
            base(engine, dataFolder, devices, trialMode)
        {
        }

        /// <summary>
        /// The full path of the data file
        /// </summary>
        public override string FileFullPath
        {
            get
            {
                // There is no own data file, so an empty path is returned instead of one built
                // from the setting.
                return string.Empty;
            }
        }

        /// <summary>
        /// Start to test
        /// </summary>
        /// <returns>Error code</returns>
        public override ErrorCode Start(ConfigdataEntities context)
        {
            ErrorCode result = ErrorCode.Success;

            // The writer lock makes status changes serial with other callers on the same test;
            // waiting longer than GlobalSetting.LockTimeout makes the wrapper give up.
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                //Test setting was updated.
                if (Setting != null && (Status & TestRunStatus.OperateMask) != TestRunStatus.Running)
                {
                    // A missing setting or an already running test leaves the status untouched and
                    // still returns Success.
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Start to test.");
                    result = ErrorCode.Success;
                    // The status is written before OnStart so that handlers see the test as
                    // running.
                    SetTestStatus(context, TestRunStatus.Running);

                    OnStart();
                }
            }

            return result;
        }

        /// <summary>
        /// Stop to test
        /// </summary>
        /// <returns>Error code</returns>
        public override ErrorCode Stop(ConfigdataEntities context, TestRunStatus status = TestRunStatus.Normal)
        {
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                // Any requested status is ignored; a manual test always goes back to Normal.
                SetTestStatus(context, TestRunStatus.Normal);
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Cancel to test
        /// </summary>
        /// <returns>Error code</returns>
        public override ErrorCode Cancel(ConfigdataEntities context)
        {
            ErrorCode result = ErrorCode.Success;

            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                if (context != null)
                {
                    // With a null context nothing is written, yet Success is still returned.
                    SetTestStatus(context, TestRunStatus.CanceledBeforeStart);
                }
            }

            return result;
        }

        /// <summary>
        /// Update data
        /// </summary>
        protected override void UpdateData(long counter)
        {
            //Do nothing
        }

        /// <summary>
        /// Update device status
        /// </summary>
        /// <param name="counter">The counter of job runned</param>
        protected override void UpdateDeviceStatus(long counter)
        {
            //Do nothing
        }

        /// <summary>
        /// Update the alarms stores under this Test
        /// </summary>
        /// <param name="data">The measured data</param>
        /// <param name="startNo">The start no of updated data</param>
        /// <param name="endNo">The end no of updated data</param>
        protected override void UpdateAlarmStatus(IDataProvider data, long startNo, long endNo)
        {
            //do nothing
        }

        /// <summary>
        /// Create file data provider
        /// </summary>
        /// <param name="data">Temperature data provider</param>
        /// <returns>File data provider</returns>
        protected override IDataProvider CreateFileDataProvider(IDataProvider data)
        {
            // Null here means nothing is written to a file for this test.
            return null;
        }

        /// <summary>
        /// Create DAQ task of the test and start conversion
        /// </summary>
        /// <returns>The task ID created</returns>
        protected override long CreateDAQTask(bool newSession = true)
        {
            // -1 is the same value the recovery paths treat as "no task could be created".
            return -1;
        }

        /// <summary>
        /// Delete DAQ task of the test
        /// </summary>
        protected override void DeleteDAQTask()
        {
        }

        /// <summary>
        /// Left empty; no stop condition is checked for a manual test.
        /// </summary>
        private void SetConditionMatched(DateTime conditionMatchedTime)
        {
        }
    }
}

/*
 * A default test that can be ended by a trigger. While recording, the trigger finishes the
 * recording with formalization, posts a finished message, stops the engine task and sets
 * isTriggered; when not recording, it cancels the test. While triggered, scans skip data updates,
 * and Stop only sets the status, raises TestAutoStopped for external stops and calls OnStop
 * instead of the base stop.
 */
using System;
using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Driver;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.Test.Logic;

namespace MelviRix.Server.Test
{
    public class InputSpecialityTest : DefaultTest
    {
        /// <summary>
        /// Set by TriggerTest once recording has been stopped; nothing in this class clears it.
        /// </summary>
        private bool isTriggered;

        #region Constructor
        public InputSpecialityTest(DataEngine engine, string dataFolder,
                            DeviceSetting[] devices = null, bool trialMode = false)
            : base(engine, dataFolder, devices, trialMode)
        { 
        }
        #endregion

        #region Override Method

        public override ErrorCode Stop(ConfigdataEntities context, TestRunStatus status = TestRunStatus.DONE)
        {
            ErrorCode result = ErrorCode.SUCCEEDED;
            if (isTriggered)   // 触发测试
            {
                using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    if (context != null)
                    {
                        SetTestStatus(context, status);
                    }
                    else
                    {
                        // With no context, the shared database context is used under its lock,
                        // which finally releases even if SetTestStatus throws.
                        GlobalDBContext.Context.AcquireLock();
                        try
                        {
                            SetTestStatus(GlobalDBContext.Context.DBContext, status);
                        }
                        finally
                        {
                            GlobalDBContext.Context.ReleaseLock();
                        }
                    }
                }
                // 外部停止时调用
                if (context == null && TestAutoStopped != null)
                {
                    TestAutoStopped(this, null);
                }

                OnStop(context);

            }
            else
            {
                result = base.Stop(context, status);
            }
            return result;
        }

        public override ErrorCode TriggerTest(ConfigdataEntities context, int triggerType, Object param, out bool testChanged)
        {
            ErrorCode ret = ErrorCode.SUCCEEDED;
            if (fileDataProvider != null)
            {
                using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    // The finished message is posted only when StopRecord reports success.
                    if (StopRecord(true)) // 已经运行(Record==true)时，停止记录
                    {
                        MessageManager.Manager.AppendMessage(ID, InstantMessageCode.TEST_FINISHED, Name);
                    }
                    engine.Stop(ID);   // 停止数据转发
                }
                isTriggered = true;
            }
            else  //未运行（Record==false）
            {
                ret = Cancel(context);
            }
            // testChanged is false on both paths.
            testChanged = false;
            return ret;
        }

        protected override void UpdateData(long counter)
        {
            // Once triggered, scans still run but pull no data.
            if (isTriggered == false)
            {
                base.UpdateData(counter);
            }
        }

        #endregion
    }
}

/*
 * Runs a recoverable temperature test that watches the judged, non-ambient channels against the
 * configured stop condition. Assigning Setting wraps the test setting and works out those
 * channels. OnStart then builds the checker that matches the stop condition type, and each
 * OnDataUpdated asks it whether the condition is met on the file data. A match is recorded in the
 * database and announced through MessageManager and the log. It stops the test unless the
 * condition is set to notify only.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Logic;

namespace MelviRix.Server.Test
{
    /// <summary>
    /// Test the temperature and calculate the temperature rising or decline.
    /// </summary>
    public class TempUpTest : RecoverableTest
    {
        private TempUpTestSetting setting;
        /// <summary>
        /// Flattened tag indices across all groups, as built by GetNoneAmbientChannels.
        /// </summary>
        private List<short> noneAmbientChannels;
        private ConditionCheckBase conditionChecker;

        public TempUpTest(DataEngine engine,
            string dataFolder,
            DeviceSetting[] devices = null,
            bool trialMode = false) :
            base(engine, dataFolder, devices, trialMode)
        {
            setting = null;
        }

        protected override TestSetting Setting
        {
            get
            {
                TestSetting testSetting = null;

                if (setting != null)
                {
                    testSetting = setting.Setting;
                }

                return testSetting;
            }

            set
            {
                // A null assignment is ignored, keeping the previous setting and channel list.
                if (value != null)
                {
                    setting = new TempUpTestSetting(value);
                    noneAmbientChannels = GetNoneAmbientChannels();
                }
            }
        }

        public override string FileFullPath
        {
            // Data file inside the temp subfolder of DataFolder, named from the setting's trend
            // file name; Setting must be assigned first.
            get
            {
                //Build the file full path from TestSetting
                return this.DataFolder + "/temp/" + Setting.MakeTrendDataFileName();
            }
        }

        /// <summary>
        /// Start test
        /// </summary>
        public override void OnStart(long startCheckNo = -1)
        {
            // Resets the matched flag so that a restarted test evaluates the stop condition again.
            if (setting != null)
            {
                setting.isConditionMeeted = false;

                //Create condition checker.
                switch (setting.StopCondition.Type)
                {
                    case ConditionType.TimeSpecified:
                        conditionChecker = new ConditionCheckTimeSpecified();
                        conditionChecker.Setup(noneAmbientChannels, setting.StopCondition,
                            FileFullPath, startCheckNo);
                        break;

                    case ConditionType.TempUpWithTime:
                        conditionChecker = new ConditionCheckTempUpWithTime();
                        conditionChecker.Setup(noneAmbientChannels, setting.StopCondition, 
                            FileFullPath, startCheckNo);
                        break;

                    case ConditionType.TempUpWithoutTime:
                        conditionChecker = new ConditionCheckTempUpWithoutTime();
                        conditionChecker.Setup(noneAmbientChannels, setting.StopCondition, 
                            FileFullPath, startCheckNo);
                        break;

                    // Other condition types leave conditionChecker as it was.
                    default:
                        break;
                }
            }

            // A negative startCheckNo means a fresh start. Recover and Resume pass the file origin
            // minus one and reuse the existing folder.
            if (startCheckNo < 0)
            {
                CreateDataFolder();
            }
        }

        /// <summary>
        /// Update data done action, Alarm judgment here
        /// </summary>
        public override void OnDataUpdated()
        {
            DateTime conditionMatchedTime;

            // The checks short-circuit: the checker runs only when the test was not already
            // stopped by condition and a stop condition is configured.
            if ((Setting.Status & TestRunStatus.ReasonMask) != TestRunStatus.ByCondition
                && setting.StopCondition.Type != ConditionType.None
                && conditionChecker.MeetCondition(fileDataProvider, out conditionMatchedTime))
            {
                SetConditionMatched(conditionMatchedTime);

                MessageManager.Manager.AppendMessage(Setting.ID,
                    InstantMessageCode.TestCoditionMatched, this.Name);

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                    string.Format("Test: {0}, Stop condition meeted", this.Name));

                // OnlyNotified conditions are recorded and announced but leave the test running.
                if (!setting.StopCondition.OnlyNotified)
                {
                    Stop(null, TestRunStatus.StoppedByCondition);
                }

                NotifyTBTestChanged();
            }

            // Runs on every update, whether or not the condition matched.
            base.OnDataUpdated();
        }

        /// <summary>
        /// A channel is kept only when it is in its group's judge list and not in its ambient list.
        /// Example: group 0 has 3 channels and group 1 has 2, so channel 1 of group 1 gets index 3
        /// + 1 = 4.
        /// </summary>
        private List<short> GetNoneAmbientChannels()
        {
            List<short> list = new List<short>();

            int groupCnt = setting.Setting.Groups.Count;
            int baseTagIndex = 0;

            for (int i = 0; i < groupCnt; i++)
            {
                int chCnt = setting.Setting.Groups[i].Channels.Count;

                for (int j = 0; j < chCnt; j++)
                {
                    if (!setting.GroupAmbients[i].TagIndexList.Contains((short)j)
                        && setting.GroupJudgeChs[i].TagIndexList.Contains((short)j))
                    {
                        list.Add((short)(baseTagIndex + j));
                    }
                }

                baseTagIndex += chCnt;
            }

            return list;
        }

        private void SetConditionMatched(DateTime conditionMatchedTime)
        {
            // Takes the test's lock before the global database lock, the same order Recover uses.
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                GlobalDBContext.Context.AcquireLock();
                try
                {
                    setting.isConditionMeeted = true;
                    SetStopConditionMatched(GlobalDBContext.Context.DBContext, conditionMatchedTime);
                }
                finally
                {
                    GlobalDBContext.Context.ReleaseLock();
                }
            }
        }
    }
}

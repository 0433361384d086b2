/*
 * An abstract contract for a test setting that keeps a list of work conditions addressed by
 * zero-based index. Each condition has a config, a common result and a typed result, and derived
 * classes supply the storage and the validity and reset rules. The constructors ignore their
 * arguments, and the shared setting is attached later through SetupTestSetting. That method
 * assigns the setting before calling RestoreExtData, so the restore step runs against the new
 * setting.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Test.Base;
using System.Collections.Generic;

namespace MelviRix.Test.Panel.MultiWorkCondition
{
    public abstract class MultiWorkConditionBaseTestSetting : CommonTestSettingBase
    {
        public abstract int GetWorkConditionCount();
        public abstract int GetFinishedWorkConditionCount();
        public abstract int GetNextUnexecuteConditionIndex();
        public abstract void AddOrUpdateConditionResult(int index, WorkConditionCommonResult commonResult, IConditionResult conditionResult);
        public abstract IConditionConfig GetConditionConfig(int index);
        /// <summary>
        /// Both parts of a condition's result come back together through out parameters for the
        /// same index.
        /// </summary>
        public abstract void GetConditionResult(int index, out WorkConditionCommonResult commonResult, out IConditionResult conditionResult);
        public abstract bool IsConditionResultValid(int index);
        public abstract void ResetConditionResult(int index);
        public abstract List<IConditionConfig> GetConditionConfigList();
        public abstract List<IConditionResult> GetConditionResultList();
        public abstract List<WorkConditionCommonResult> GetWorkConditionCommonResults();

        public MultiWorkConditionBaseTestSetting() 
        { 
        }

        public MultiWorkConditionBaseTestSetting(TestSetting testSetting)
        {
        }
        public MultiWorkConditionBaseTestSetting(JToken initData, byte[] ext)
        {
        }

        public void SetupTestSetting(TestSetting testSetting)
        {
            base.Setting = testSetting;

            RestoreExtData();
        }

        public override void ResetStatusInfo()
        {
            base.ResetStatusInfo();
        }
    }
}

/*
 * A typed adapter over the multi-condition data model. The base works with IConditionConfig and
 * IConditionResult, and this class seals those overrides, casts with as, and forwards to typed
 * abstract overloads so derived models handle concrete types. A config or result of another type
 * arrives as null rather than throwing. The new() constraint on TestSettingType lets
 * CreateTestSettingInstance build the setting, and TypedSetting reads it back with its concrete
 * type.
 */
using MelviRix.Test.Base;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Test.Panel.MultiWorkCondition
{
    public abstract class WorkPanelMultiWorkConditionTestRunnerDataModelGeneric<ConditionConfigType, ConditionResultType, TestSettingType> : WorkPanelMultiWorkConditionTestRunnerDataModel
        where ConditionConfigType : class, IConditionConfig
        where ConditionResultType : class, IConditionResult
        where TestSettingType : MultiWorkConditionBaseTestSettingGeneric<ConditionConfigType, ConditionResultType>, new()
    {
        /// <summary>
        /// Null when MultiCondTestSetting is null or not a TestSettingType.
        /// </summary>
        public TestSettingType TypedSetting { get { return MultiCondTestSetting as TestSettingType; } }

        protected WorkPanelMultiWorkConditionTestRunnerDataModelGeneric(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
        }
        protected sealed override bool PrepareStartTest(List<IConditionConfig> allConditionConfigs)
        {
            // Each element is cast separately, so the list keeps its length and positions, and
            // mismatched entries become null; a null list returns false without reaching the
            // derived class.
            if (allConditionConfigs != null)
                return PrepareStartTest(allConditionConfigs.Select(c => c as ConditionConfigType).ToList());
            else
                return false;
        }
        protected sealed override bool PrepareWorkCondition(int index, IConditionConfig conditionConfig)
        {
            return PrepareWorkCondition(index, conditionConfig as ConditionConfigType);
        }
        protected sealed override bool ExecuteWorkCondition(int index, IConditionConfig conditionConfig, out IConditionResult conditionResult, out bool shouldAbort)
        {
            conditionResult = null;
            shouldAbort = false;

            // A typed local is needed because an out argument must match the parameter type
            // exactly; the value is widened to the interface afterwards.
            ConditionResultType typedResult = default(ConditionResultType);
            bool ret = ExecuteWorkCondition(index, conditionConfig as ConditionConfigType, out typedResult, out shouldAbort);
            conditionResult = typedResult;
            return ret;
        }

        protected sealed override MultiWorkConditionBaseTestSetting CreateTestSettingInstance()
        {
            // Each call returns a fresh instance with default state.
            return new TestSettingType();
        }
        protected sealed override bool LoadConditionResult(WorkConditionCommonResult commonResult, IConditionResult conditionResult)
        {
            return LoadConditionResult(commonResult, conditionResult as ConditionResultType);
        }

        protected abstract bool PrepareStartTest(List<ConditionConfigType> allConditionConfigs);
        protected abstract bool PrepareWorkCondition(int index, ConditionConfigType conditionConfig);
        protected abstract bool ExecuteWorkCondition(int index, ConditionConfigType conditionConfig, out ConditionResultType conditionResult, out bool shouldAbort);
        protected abstract bool LoadConditionResult(WorkConditionCommonResult commonResult, ConditionResultType conditionResult);
    }
}

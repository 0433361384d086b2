/*
 * Ties a runner panel to a multi-condition data model whose generic arguments must match the
 * panel's own, and forwards the IMultiWorkConditionTest pause, resume and reset requests to that
 * model. SetupDataModel must run before these calls; until it has, the boolean methods return
 * false and the error-code methods return E_API_UNEXEC. Subclasses supply which condition is
 * selected and how its shown result is cleared.
 */
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Properties;
using System;
using System.Runtime.CompilerServices;
using MelviRix.Test.Panel.Utility;
using MelviRix.Data.Core;
using TestPanelWork = System.Windows.Controls.Panel;
using System.Windows;

namespace MelviRix.Test.Panel.MultiWorkCondition
{
    public abstract class MultiWorkConditionTestRunnerPanelBaseGeneric<ConditionConfigType, ConditionResultType, TestSettingType> : CommonTestRunnerPanelBase, IMultiWorkConditionTest
        where ConditionConfigType : class, IConditionConfig
        where ConditionResultType : class, IConditionResult
        where TestSettingType : MultiWorkConditionBaseTestSettingGeneric<ConditionConfigType, ConditionResultType>, new()
    {
        protected WorkPanelMultiWorkConditionTestRunnerDataModelGeneric<ConditionConfigType, ConditionResultType, TestSettingType> _multiConditionDataModel;

        protected MultiWorkConditionTestRunnerPanelBaseGeneric()
            : base(false)
        {
        }

        protected override void SetupDataModel(WorkPanelTestRunnerDataModel dataModel)
        {
            base.SetupDataModel(dataModel);
            // The base setup runs first; a model of any other type, or null, is rejected with
            // InvalidCastException, so the field is never left null after a successful setup.
            _multiConditionDataModel = dataModel as WorkPanelMultiWorkConditionTestRunnerDataModelGeneric<ConditionConfigType, ConditionResultType, TestSettingType>;
            if (_multiConditionDataModel == null)
            {
                throw new InvalidCastException(
                    string.Format("dataModel must be typeof {0}", typeof(WorkPanelMultiWorkConditionTestRunnerDataModelGeneric<ConditionConfigType, ConditionResultType, TestSettingType>)));
            }
        }
        /// <summary>
        /// silient is passed straight through to the data model's SaveContent.
        /// </summary>
        protected MelviRix.Message.ErrorCode SaveContent(bool silient = false)
        {
            return _multiConditionDataModel.SaveContent(silient);
        }
        /// <summary>
        /// Aborting in the middle of a condition is not offered here: the call returns E_API_UNEXEC
        /// without touching the model.
        /// </summary>
        public MelviRix.Message.ErrorCode AbortCurrentConditionAndPause()
        {
            return MelviRix.Message.ErrorCode.E_API_UNEXEC;
        }

        public bool CancelPauseRequest()
        {
            bool ret = false;
            if (_multiConditionDataModel != null)
            {
                ret = _multiConditionDataModel.CancelPauseRequest();
            }
            return ret;
        }

        public bool CanPause()
        {
            bool ret = false;
            if (_multiConditionDataModel != null)
            {
                ret = _multiConditionDataModel.CanPause();
            }
            return ret;
        }

        public bool IsWaitingForPause()
        {
            bool ret = false;
            if (_multiConditionDataModel != null)
            {
                ret = _multiConditionDataModel.IsWaitingForPause();
            }
            return ret;
        }
        /// <summary>
        /// pausedAction is handed to the data model; the return value says only whether the pause
        /// request was accepted.
        /// </summary>
        public bool PauseAfterCurrentConditionFinish(Action pausedAction)
        {
            bool ret = false;
            if (_multiConditionDataModel != null)
            {
                ret = _multiConditionDataModel.PauseAfterCurrentConditionFinish(pausedAction);
            }
            return ret;
        }

        public MelviRix.Message.ErrorCode Resume()
        {
            MelviRix.Message.ErrorCode ret = MelviRix.Message.ErrorCode.E_API_UNEXEC;
            if (_multiConditionDataModel != null)
            {
                ret = _multiConditionDataModel.ResumeTest();
            }
            return ret;
        }

        public  MelviRix.Message.ErrorCode ResetSelectWorkConditionResult()
        {
            MelviRix.Message.ErrorCode ret = MelviRix.Message.ErrorCode.E_API_UNEXEC;
            if (_multiConditionDataModel != null)
            {
                int conditionIndex = GetSelectConditionIndex();
                bool selectionChanged = false;
                // The model reports through selectionChanged whether the selected condition's
                // result was affected; the display is cleared only when that is true and the reset
                // returned E_NONE.
                ret = _multiConditionDataModel.ResetSelectWorkConditionResult(conditionIndex, out selectionChanged);
                if (ret == MelviRix.Message.ErrorCode.E_NONE && selectionChanged)
                {
                    ClearConditionResultDisplay();
                }
            }
            return ret;
        }

        protected abstract int GetSelectConditionIndex();
        protected abstract void ClearConditionResultDisplay();
    }
}

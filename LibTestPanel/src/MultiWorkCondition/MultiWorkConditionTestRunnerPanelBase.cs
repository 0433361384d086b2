/*
 * A base class for WPF test-runner panels that run several work conditions. It forwards the pause
 * and resume interface to a multi-condition data model that is attached in SetupDataModel. While
 * no model is attached, each forwarding method returns a neutral answer: false, or
 * GENERAL_ERROR_CANNOT_DO_IN_CURRENT_STATE. Derived panels report the selected row and clear the
 * result display, and these are used when the selected condition's result is reset. The file also
 * defines WorkConditionCommonResult, the per-condition record of timing and data files.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel.MultiWorkCondition
{
    public abstract class MultiWorkConditionTestRunnerPanelBase : CommonTestRunnerPanelBase, IMultiWorkConditionTest
    {
        #region Customized Abstract methods
        /// <summary>
        /// Set only by SetupDataModel and null before it runs; the interface methods below check
        /// for that.
        /// </summary>
        protected WorkPanelMultiWorkConditionTestRunnerDataModel _multiConditionDataModel = null;

        protected abstract int GetSelectConditionIndex();
        protected abstract void ClearConditionResultDisplay();
        #endregion

        #region IMultiWorkConditionTest
        /// <summary>
        /// 取消之前设置的暂停请求 (例如在等待工作条件执行完毕时想要取消之前设置的暂停请求)
        /// </summary>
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
        /// 请求当前正在执行的工作条件完成后进入等待执行状态, 等待服务器进行后续处理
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
        /// <summary>
        /// 恢复测试
        /// </summary>
        public ErrorCode Resume()
        {
            // This default is returned when no model is attached yet.
            ErrorCode ret = ErrorCode.GENERAL_ERROR_CANNOT_DO_IN_CURRENT_STATE;
            if (_multiConditionDataModel != null)
            {
                ret = _multiConditionDataModel.ResumeTest();
            }
            return ret;
        }

        public ErrorCode AbortCurrentConditionAndPause()
        {
            // Returns E_API_UNEXEC without consulting the data model.
            return ErrorCode.E_API_UNEXEC;
        }
        #endregion

        protected override void SetupDataModel(WorkPanelTestRunnerDataModel dataModel)
        {
            base.SetupDataModel(dataModel);

            // Casting with as and then throwing makes a wrong model type fail at setup, with the
            // required type named, rather than later at first use.
            _multiConditionDataModel = dataModel as WorkPanelMultiWorkConditionTestRunnerDataModel;
            if (_multiConditionDataModel == null)
                throw new InvalidCastException(string.Format("dataModel must be typeof {0}", typeof(WorkPanelMultiWorkConditionTestRunnerDataModel)));
        }
        protected ErrorCode SaveContent(bool silient = false)
        {
            // Uses the model directly, so this must only be called after SetupDataModel has
            // attached one.
            return _multiConditionDataModel.SaveContent(silient);
        }

        public ErrorCode ResetSelectWorkConditionResult()
        {
            ErrorCode ret = ErrorCode.GENERAL_ERROR_CANNOT_DO_IN_CURRENT_STATE;

            if (_multiConditionDataModel != null)
            {
                // The derived panel supplies the index, and the data model decides whether that
                // index can be reset.
                int index = GetSelectConditionIndex();

                bool clearDisplay = false;
                ret = _multiConditionDataModel.ResetSelectWorkConditionResult(index, out clearDisplay);
                // The display is cleared only when the reset succeeded and the model asks for it
                // through clearDisplay.
                if (ret == ErrorCode.SUCCESS && clearDisplay)
                {
                    ClearConditionResultDisplay();
                }
            }

            return ret;
        }
        public override bool CanStop()
        {
            //不支援中止或暫停
            return false;
        }
        public override bool CanCancelWhileRunning()
        {
            //不支援中止或暫停
            return false;
        }

        protected MultiWorkConditionTestRunnerPanelBase()
            : base(false)
        {
        }
    }

    /// <summary>
    /// Per-condition record holding prepare, start and finish times, the low-speed data numbers at
    /// those three points, and high-speed record and waveform file lists with flags saying whether
    /// each kind exists. ConditionResultItemViewBase reads only the start and finish times.
    /// </summary>
    public class WorkConditionCommonResult
    {
        public DateTime PrepareConditionTime { get; set; }
        public DateTime StartConditionTime { get; set; }
        public DateTime FinishedConditionTime { get; set; }

        public bool LowSpeedDataExist { get; set; }
        public long PrepareLowSpeedDataNo { get; set; }
        public long StartLowSpeedDataNo { get; set; }
        public long FinishedLowSpeedDataNo { get; set; }

        public bool HighSpeedRecordDataExist { get; set; }
        public List<string> HighSpeedRecordDataFileList { get; set; }
        public bool HighSpeedWaveformDataExist { get; set; }
        public List<Tuple<string, string>> HighSpeedWaveformDataFileList { get; set; }
    }
}

/*
 * A bindable row model for one work condition. It holds the condition's zero-based position and
 * config, its start and end times, and its running and valid flags, and raises PropertyChanged
 * only when a value really changes. UpdateResult copies the times from a common result and marks
 * it valid, or calls ResetResult when that result is null. StatusImage has no field of its own: it
 * is computed from the two flags, so each flag setter also announces it. The base ignores the
 * typed result argument, and overrides may use it.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace MelviRix.Test.Panel.MultiWorkCondition
{
    public class ConditionResultItemViewBase<ConditionConfigType, ConditionResultType> : INotifyPropertyChanged
    {
        public int Index { get; private set; }
        /// <summary>
        /// One-based display number, e.g. Index 0 shows as No 1.
        /// </summary>
        public int No { get { return Index + 1; } }
        public ConditionConfigType Config { get; private set; }

        public DateTime StartTime
        {
            get { return _startTime; }
            set
            {
                // The old value is compared before it is overwritten so bindings hear nothing when
                // the same time is set again.
                bool changed = _startTime != value;
                _startTime = value;
                if (changed)
                    OnPropertyChanged("StartTime");
            }
        }
        public DateTime EndTime
        {
            get { return _endTime; }
            set
            {
                bool changed = _endTime != value;
                _endTime = value;
                if (changed)
                    OnPropertyChanged("EndTime");
            }
        }

        /// <summary>
        /// MinValue stands for "no time recorded"; ResetResult restores it.
        /// </summary>
        private DateTime _startTime = DateTime.MinValue;
        private DateTime _endTime = DateTime.MinValue;

        public bool IsRunning
        {
            get { return _isRunning; }
            set
            {
                bool changed = _isRunning != value;
                _isRunning = value; //是否正在執行
                if (changed)
                {
                    OnPropertyChanged("IsRunning");
                    // StatusImage depends on this flag and has no setter, so it must be
                    // re-announced here or the icon would stay stale.
                    OnPropertyChanged("StatusImage");
                }
            }
        }
        public bool IsResultValid
        {
            get { return _isResultValid; }
            set
            {
                bool changed = _isResultValid != value;
                _isResultValid = value; //結果數據是否有效

                if (changed)
                {
                    OnPropertyChanged("IsResultValid");
                    OnPropertyChanged("StatusImage");
                }
            }
        }

        private bool _isRunning = false;
        private bool _isResultValid = false;

        /// <summary>
        /// Looks up the icon again on every read; IsRunning takes precedence over a valid result.
        /// </summary>
        public ImageSource StatusImage { get { return ConditionStatusHelper.MakeConditionStatusIcon(IsRunning, _isResultValid); } }

        public WorkConditionCommonResult CommonResult { get; private set; }

        public ConditionResultItemViewBase(int index, ConditionConfigType config)
        {
            // A negative index is rejected so No is always at least 1.
            if (index < 0)
                throw new IndexOutOfRangeException("index");

            Index = index;
            Config = config;
        }

        public virtual void UpdateResult(ConditionResultType result, WorkConditionCommonResult commonResult)
        {
            // Stored even when null, so a null result clears CommonResult as well as the times and
            // validity.
            CommonResult = commonResult;
            if (commonResult != null)
            {
                StartTime = commonResult.StartConditionTime;
                EndTime = commonResult.FinishedConditionTime;
                IsResultValid = true;
            }
            else
            {
                ResetResult();
            }
        }
        public virtual void ResetResult()
        {
            StartTime = DateTime.MinValue;
            EndTime = DateTime.MinValue;
            IsResultValid = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

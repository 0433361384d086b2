/*
 * Holds one row of a manual test (description, standard, measured value and result) as strings,
 * and raises PropertyChanged from each setter so bound views refresh. Each setter stores the value
 * first and then notifies, so handlers already read the new value.
 */
using System;
using System.ComponentModel;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 手动试验数据项
    /// </summary>
    public class ManualTestDataItem : INotifyPropertyChanged
    {
        #region 成员变量
        /// <summary>
        /// 备注
        /// </summary>
        private string testDescription;
        /// <summary>
        /// 规格
        /// </summary>
        private string testStandardValue;
        /// <summary>
        /// 实测值
        /// </summary>
        private string testMeasuredValue;
        /// <summary>
        /// 试验结论
        /// </summary>
        private string testResult;
        #endregion

        /// <summary>
        /// 备注
        /// </summary>
        public string TestDescription
        {
            get { return testDescription; }
            set
            {
                testDescription = value;
                // Raised on every assignment, even when the new value equals the old one; the
                // other setters behave the same way.
                this.OnPropertyChanged("TestDescription");
            }
        }
        /// <summary>
        /// 规格
        /// </summary>
        public string TestStandardValue
        {
            get { return testStandardValue; }
            set
            {
                testStandardValue = value;
                this.OnPropertyChanged("TestStandardValue");
            }
        }
        /// <summary>
        /// 实测值
        /// </summary>
        public string TestMeasuredValue
        {
            get { return testMeasuredValue; }
            set
            {
                testMeasuredValue = value;
                this.OnPropertyChanged("TestMeasuredValue");
            }
        }
        /// <summary>
        /// 试验结论
        /// </summary>
        public string TestResult
        {
            get { return testResult; }
            set
            {
                testResult = value;
                this.OnPropertyChanged("TestResult");
            }
        }

        /// <summary>
        /// Passes the given property name to subscribers; while nobody is subscribed the event is
        /// null and the call does nothing.
        /// </summary>
        protected void OnPropertyChanged(String name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// 实现IChange接口
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}

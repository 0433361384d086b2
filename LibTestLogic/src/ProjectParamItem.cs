/*
 * Describes one listed parameter (its name, value, order and visibility) and notifies bound views
 * through PropertyChanged whenever one of these properties is assigned.
 */
using System;
using System.ComponentModel;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 统计值项目的项
    /// </summary>
    public class ProjectParamItem : INotifyPropertyChanged
    {
        /// <summary>
        /// 列表项名
        /// </summary>
        private string paramName;
        /// <summary>
        /// 列表项值名
        /// </summary>
        private string paramValue;
        /// <summary>
        /// 列表项次序
        /// </summary>
        private int paramOrder;
        /// <summary>
        /// 列表可见
        /// </summary>
        private bool paramVisible;

        /// <summary>
        /// 列表项名
        /// </summary>
        public string ParamName
        {
            get { return paramName; }
            // Raised on every assignment, including when the value is unchanged; the same holds
            // for the other three setters.
            set { paramName = value; this.OnPropertyChanged("ParamName"); }
        }
        /// <summary>
        /// 列表项值名
        /// </summary>
        public string ParamValue
        {
            get { return paramValue; }
            set { paramValue = value; this.OnPropertyChanged("ParamValue"); }
        }
        /// <summary>
        /// 列表项次序
        /// </summary>
        public int ParamOrder
        {
            get { return paramOrder; }
            set { paramOrder = value; this.OnPropertyChanged("ParamOrder"); }
        }
        /// <summary>
        /// 列表可见
        /// </summary>
        public bool ParamVisible
        {
            get { return paramVisible; }
            set { paramVisible = value; this.OnPropertyChanged("ParamVisible"); }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public ProjectParamItem()
        {
            // Defaults are written to the fields directly, so a new item raises no change events:
            // name "name", empty value, order 0, visible.
            this.paramName = "name";
            this.paramValue = "";
            this.paramOrder = 0;
            this.paramVisible = true;
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// 实现IChange接口
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sends the property name to subscribers and does nothing while none are attached.
        /// </summary>
        protected void OnPropertyChanged(String name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}

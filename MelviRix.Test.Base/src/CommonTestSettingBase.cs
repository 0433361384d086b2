/*
 * Base class for wrappers around a shared TestSetting. Subclasses implement the ITestExtendable
 * members to move their extra data into and out of the setting and to produce report data.
 * GetCompleteSetting first calls StoreExtData so that the returned setting carries the subclass
 * data. ResetStatusInfo puts the setting back into a freshly created state.
 */
using Newtonsoft.Json.Linq;
using System;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 共有的测试对象TestSetting的常用操作封装
    /// </summary>
    public abstract class CommonTestSettingBase : ITestExtendable
    {
        #region ITestExtendable 成员

        public abstract bool MakeReportData(string dataFolder, JToken obj, SystemData sysData);

        public abstract void RestoreExtData();

        public abstract void StoreExtData();

        #endregion

        /// <summary>
        /// 获取测试设置对象
        /// </summary>
        public TestSetting Setting { get; set; }

        /// <summary>
        /// 将子类扩展的数据存储到TestSetting的Ext里，然后再返回
        /// </summary>
        /// <returns></returns>
        public TestSetting GetCompleteSetting()
        {
            // This call must come before the return so the subclass data is written into Setting.
            // The same Setting instance is returned, not a copy.
            StoreExtData();
            return Setting;
        }

        /// <summary>
        /// 重设状态、时间、测量者等信息
        /// </summary>
        public virtual void ResetStatusInfo()
        {
            // Setting must be non-null here. Creation and update times both take the current time,
            // while start and end times go back to DateTime.MinValue.
            Setting.Status = TestRunStatus.Created;
            Setting.Confirmor = "";
            Setting.CreateTime = DateTime.Now;
            Setting.UpdateTime = DateTime.Now;
            Setting.StartTime = DateTime.MinValue;
            Setting.EndTime = DateTime.MinValue;
            Setting.Ext02 = "";
            Setting.Ext03 = "";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        protected CommonTestSettingBase()
        {

        }
    }
}

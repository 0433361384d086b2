namespace MelviRix.Test.Logic
{
    /// <summary>
    /// Adds no state; storing and restoring come from MultiIntervalTestSetting, so the record
    /// layout is the same.
    /// </summary>
    public class MultiIntervalManualTestSetting : MultiIntervalTestSetting
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public MultiIntervalManualTestSetting()
            : base()
        {
            // Do nothing
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="setting">设定</param>
        public MultiIntervalManualTestSetting(MelviRix.Test.Base.TestSetting setting)
            : base(setting)
        {
            // Do nothing
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="initData">初始化数据</param>
        /// <param name="ext">扩展数据</param>
        public MultiIntervalManualTestSetting(Newtonsoft.Json.Linq.JToken initData, byte[] ext)
            : base(initData, ext)
        {
            // Do nothing
        }
    }
}

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// Adds no state; all behaviour comes from TrendWaveStatisticTestSetting, and the constructors
    /// only forward.
    /// </summary>
    public class MultiIntervalTestSetting : TrendWaveStatisticTestSetting
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public MultiIntervalTestSetting()
            : base()
        {
            // Do nothing
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="setting">设定</param>
        public MultiIntervalTestSetting(MelviRix.Test.Base.TestSetting setting)
            : base(setting)
        {
            // Do nothing
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="initData">初始化数据</param>
        /// <param name="ext">扩展数据</param>
        public MultiIntervalTestSetting(Newtonsoft.Json.Linq.JToken initData, byte[] ext)
            : base(initData, ext)
        {
            // Do nothing
        }
    }
}

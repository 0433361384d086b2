namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 离线试验设定
    /// </summary>
    public class HighSpeedOfflineManualTestSetting : TrendWaveStatisticTestSetting
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public HighSpeedOfflineManualTestSetting()
            : base()
        {
            // Do nothing
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="setting">设定</param>
        public HighSpeedOfflineManualTestSetting(MelviRix.Test.Base.TestSetting setting)
            : base(setting)
        {
            // Do nothing
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="initData">初始化数据</param>
        /// <param name="ext">扩展数据</param>
        public HighSpeedOfflineManualTestSetting(Newtonsoft.Json.Linq.JToken initData, byte[] ext)
            : base(initData, ext)
        {
            // Do nothing
        }
    }
}

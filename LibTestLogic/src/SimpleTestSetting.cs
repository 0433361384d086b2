using MelviRix.Test.Base;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic {
    /// <summary>
    /// A simple test: a trend of its channels with the script's messages (WorkPanelSimpleTestRunner), with the type's parameters and metrics.
    /// TestSettingFactory creates it by this class name (TestSetting.ClassName).
    /// </summary>
    public class SimpleTestSetting : TrendStatisticTestSetting {
        public SimpleTestSetting(TestSetting setting) : base(setting) {
        }

        public SimpleTestSetting(JToken initData, byte[] ext) : base(initData, ext) {
        }
    }
}

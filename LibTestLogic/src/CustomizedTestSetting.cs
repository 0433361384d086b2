using MelviRix.Test.Base;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic {
    /// <summary>
    /// A test type defined in the test-types file (the type editor names new types so): a trend test with the type's parameters and metrics.
    /// TestSettingFactory creates it by this class name (TestSetting.ClassName).
    /// </summary>
    public class CustomizedTestSetting : TrendStatisticTestSetting {
        public CustomizedTestSetting(TestSetting setting) : base(setting) {
        }

        public CustomizedTestSetting(JToken initData, byte[] ext) : base(initData, ext) {
        }
    }
}

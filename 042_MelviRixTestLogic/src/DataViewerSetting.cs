using MelviRix.Test.Base;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic {
    /// <summary>
    /// A data-viewer test: a recorded data file shown and exported by the data viewer panel, with the type's parameters and metrics.
    /// TestSettingFactory creates it by this class name (TestSetting.ClassName).
    /// </summary>
    public class DataViewerSetting : TrendStatisticTestSetting {
        public DataViewerSetting() {
        }

        public DataViewerSetting(TestSetting setting) : base(setting) {
        }

        public DataViewerSetting(JToken initData, byte[] ext) : base(initData, ext) {
        }
    }
}

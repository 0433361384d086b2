using System.Collections.Generic;
using System.Linq;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClientApp.Tests
{
    /// <summary>
    /// The test types the client ships (DAQTest.json, beside the tests as beside DAQTest.exe),
    /// read as the client reads them (TestConfigFile).
    /// </summary>
    public class TestTypesTests
    {
        [Fact]
        public void EachShippedTypeIsASettingClassTheServerCreates()
        {
            TestConfigFile.LoadConfig();
            List<string> classes = new List<string>();
            for (int i = 0; i < TestConfigFile.GetProjectNum(); i++)
            {
                JToken project = TestConfigFile.GetProject(i);
                for (int j = 0; j < TestConfigFile.GetTestNum(project); j++)
                {
                    JToken test = TestConfigFile.GetTest(project, j);
                    string className = (string)test["类名"];
                    // A new test of the type, as TestConfigFile.CreateTestSetting makes it.
                    ITestExtendable created = TestSettingFactory.CreateTestSetting(className, TestConfigFile.GetTestInitData(test), null);
                    Assert.NotNull(created);
                    Assert.Equal(className, created.GetType().Name);
                    // The stored test, as the server makes its report data from it.
                    TestSetting setting = created.GetCompleteSetting();
                    setting.ClassName = className;
                    Assert.IsType(created.GetType(), TestSettingFactory.CreateTestSetting(setting));
                    classes.Add(className);
                }
            }

            // One type for each setting class that a work panel (045) serves.
            Assert.Equal(new[]
            {
                "CustomizedTestSetting", "DualIntervalTestSetting", "HighSpeedOfflineManualTestSetting", "ManualTestSetting",
                "MultiIntervalTestSetting", "SimpleTestSetting", "TempUpTestSetting", "TrendStatisticTestSetting", "TrendWaveStatisticTestSetting",
            }, classes.OrderBy(c => c, System.StringComparer.Ordinal));
        }
    }
}

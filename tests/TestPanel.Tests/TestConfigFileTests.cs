using System;
using System.IO;
using MelviRix.Test.Panel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// The test-types file (DAQTest.json beside the program, as the type editor writes it) read by
    /// the panels: a runner finds its test type by project and name, and from it the report
    /// template it asks the server to fill.
    /// </summary>
    public class TestConfigFileTests
    {
        static JObject TestType(string name, string className, string template)
        {
            return new JObject
            {
                ["名称"] = name,
                ["类名"] = className,
                ["报表模板"] = template,
                ["初始数据"] = new JObject
                {
                    ["参数"] = new JArray(new JObject { ["名字"] = "Voltage", ["值"] = "230", ["单位"] = "V" }),
                    ["指标"] = new JArray(),
                    ["低速采集设备"] = new JObject { ["采集周期"] = 1.0 },
                },
            };
        }

        [Fact]
        public void LoadedFileGivesTheTestTypeAndItsReportTemplate()
        {
            var config = new JObject
            {
                ["系统设置"] = new JObject { ["配置信息"] = new JObject { ["应用程序"] = new JObject() } },
                ["项目设置"] = new JObject
                {
                    ["Motor"] = new JObject
                    {
                        ["名称"] = "Motor",
                        ["试验"] = new JObject
                        {
                            ["T1"] = TestType("Noload", "TrendStatisticTestSetting", "空载报告.docx"),
                            ["T2"] = TestType("Rise", "CustomizedTestSetting", "温升报告.docx"),
                        },
                    },
                },
            };
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAQTest.json");
            File.WriteAllText(path, config.ToString());
            try
            {
                // As the client does after the type editor saved the file.
                TestConfigFile.LoadConfig();

                JToken test = TestConfigFile.GetTest("Motor", "Rise");
                Assert.NotNull(test);
                Assert.Equal("温升报告.docx", (string)test["报表模板"]);
                Assert.Equal("230", (string)TestConfigFile.GetTestInitData(test)["参数"][0]["值"]);
                Assert.True(TestConfigFile.IsTestHasLowSpeedDevice(test));
                Assert.False(TestConfigFile.IsTestHasHighSpeedDevice(test));

                // The selector's fallback finds a type by its setting class.
                Assert.Equal("Rise", TestConfigFile.GetTestName(TestConfigFile.FindTest("CustomizedTestSetting")));
                Assert.Null(TestConfigFile.GetTest("Motor", "Overload"));
                Assert.Null(TestConfigFile.GetTest("Pump", "Rise"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}

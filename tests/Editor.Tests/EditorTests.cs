using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using MelviRix.DAQTest;
using MelviRix.Math;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Logic;
using MelviRix.Test.Editor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Editor.Tests
{
    public class EditorTests
    {
        // The editor's math settings: saved as JSON, loaded back, and cloned as a deep copy.
        [Fact]
        public void MathSettingSavesLoadsAndClones()
        {
            var setting = new MathSetting();
            Assert.Equal(50, setting.Tags.Count);
            Assert.Equal(64, setting.Values.Count);
            setting.Tags[1].expression = "tag(\"A1\")*2";
            setting.Values[0].Value = 2.5;

            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
            try
            {
                Assert.True(setting.Save(path));
                MathSetting loaded;
                Assert.True(MathSetting.Load(path, out loaded));
                Assert.Equal("tag(\"A1\")*2", loaded.Tags[1].expression);
                Assert.Equal("A2", loaded.Tags[1].tagInfo.tagNo);
                Assert.Equal("K1", loaded.Values[0].Name);
                Assert.Equal(2.5, loaded.Values[0].Value);
            }
            finally
            {
                File.Delete(path);
            }

            var clone = setting.Clone();
            clone.Tags[1].expression = "";
            Assert.Equal("tag(\"A1\")*2", setting.Tags[1].expression);
        }

        // Save's math check: every math channel's expression goes through ValidMathExpression
        // against the measured plus math tags; the bad ones are named by their one-based number.
        [Fact]
        public void CheckMathNamesTheChannelsWithBadExpressions()
        {
            var model = new TestTypeDataModel(NewServerDataModel(), "Project", 4);
            model.Math.Tags[0].expression = "tag(\"A2\")*2+1";
            model.Math.Tags[3].expression = "tag(\"A1\")*";

            string message;
            Assert.False(model.CheckMath(out message));
            Assert.Contains("第4运算", message);

            model.Math.Tags[3].expression = "AVG(tag(\"A1\"), tag(\"A2\"))";
            Assert.True(model.CheckMath(out message));
            Assert.Equal("", message);
        }

        // The saved form of a test type (a DAQTest.json "试验" entry) reads back into the editor:
        // name, parameters, metrics with their pass formula, and math channels.
        [Fact]
        public void TestTypeDataReadsBackIntoTheEditor()
        {
            var model = new TestTypeDataModel(NewServerDataModel(), "Project", 4);
            model.TestTypeName = "Rise";
            model.ParamItems[0] = new TestParamItem() { ParamName = "Voltage", ParamValue = "230", ParamUnit = "V" };
            model.MetricItems[0] = new TestMetricItem()
            {
                Name = "Temp", Comment = "", Unit = "K", DeciPos = 1,
                TestCheckCondition = new FormulaNotGreaterThan() { paramList = new List<double>() { 65 } },
                TestFormula = "≤65"
            };
            model.Math.Tags[0].expression = "tag(\"A2\")*2";

            var token = JObject.FromObject(model.ConvertToData());
            var loaded = new TestTypeDataModel(NewServerDataModel(), "Project", 4);
            loaded.ConvertFromData(token);

            Assert.Equal("Rise", loaded.TestTypeName);
            Assert.Equal("230", loaded.ParamItems[0].ParamValue);
            Assert.Equal("", loaded.ParamItems[1].ParamName);
            Assert.IsType<FormulaNotGreaterThan>(loaded.MetricItems[0].TestCheckCondition);
            Assert.Equal(model.MetricItems[0].TestCheckCondition.FormulaExpression, loaded.MetricItems[0].TestFormula);
            Assert.Equal("tag(\"A2\")*2", loaded.Math.Tags[0].expression);
        }

        /// <summary>
        /// The client's data model before the server's lists are loaded, with the empty device
        /// lists its Load gives on a server that has no devices
        /// </summary>
        private static ServerDataModel NewServerDataModel()
        {
            var session = new ClientSession("net.tcp://127.0.0.1:8732/TestService", "net.tcp://127.0.0.1:8733/FileService");
            return new ServerDataModel(session)
            {
                DeviceList = new ObservableCollection<DeviceSetting>(),
                OsciloscopeDeviceList = new ObservableCollection<DeviceSetting>(),
            };
        }
    }
}

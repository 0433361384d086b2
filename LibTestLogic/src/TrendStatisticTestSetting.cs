/*
 * Holds a trend-statistic test's metrics and parameters and turns them into report data.
 * TrendStatisticTestSetting keeps two observable lists: metric rows with optional formula checks,
 * and named parameter values. It builds them from JSON init data or restores them from the binary
 * blob in Setting.ExtSetting, and StoreExtData writes edits back into that blob.
 * TrendWaveStatisticTestSetting adds an oscilloscope device configuration and a split time to the
 * same blob under a newer version number, and adds wave pictures to the report through
 * WavePictureHelper.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;

namespace MelviRix.Test.Logic {
    public class TrendStatisticTestSetting : CommonTestSettingBase {
        public ObservableCollection<TestMetricItem> dataSource { get; set; }
        public ObservableCollection<TestParamItem> paramSource { get; set; }

        public bool HasFormula { get; set; }

        /// <summary>
        /// Starts with one empty group and empty lists; HasFormula defaults to true here but is
        /// recomputed by the JSON constructor.
        /// </summary>
        public TrendStatisticTestSetting() {
            Setting = new TestSetting();
            Setting.Groups.Add(new TestGroupSetting());
            dataSource = new ObservableCollection<TestMetricItem>();
            paramSource = new ObservableCollection<TestParamItem>();
            HasFormula = true;
        }

        /// <summary>
        /// The lists come only from ExtSetting; if it is null or holds an unknown version,
        /// dataSource and paramSource stay unassigned.
        /// </summary>
        public TrendStatisticTestSetting(TestSetting setting) {
            Setting = setting;
            RestoreExtData();
        }

        /// <summary>
        /// Chains to the parameterless constructor so that Setting and both lists exist, then adds
        /// one metric row per entry of "指标" and one parameter row per entry of "参数".
        /// </summary>
        public TrendStatisticTestSetting(JToken initData, Byte[] ext) : this() {
            JToken[] preMertics = initData["指标"].ToArray();
            JToken[] preParams = initData["参数"].ToArray();
            // HasFormula ends true only if at least one metric yields a formula; for example,
            // three metrics where only the second names a known FormulaType give true.
            HasFormula = false;
            for (int i = 0; i < preMertics.Count(); i++) {
                JToken tokenMetric = preMertics[i];
                IFormula formuleCheck = CustomFormula.FormulaFactory.CreateFormula(tokenMetric);
                List<string> paramIni = new List<string>();
                JToken JToParam = tokenMetric["参数初值"];
                if (JToParam != null) {
                    // Each entry of "参数初值" is kept in order as its string form.
                    foreach (JToken JTotoken in JToParam.ToObject<JArray>()) {
                        paramIni.Add(JTotoken.ToString());
                    }
                }
                if (formuleCheck != null) {
                    HasFormula = true;
                }
                TestMetricItem tmItem = new TestMetricItem() {
                    Name = tokenMetric["名字"].Value<String>(),
                    Comment = tokenMetric["注释"].Value<String>(),
                    Unit = tokenMetric["单位"].Value<String>(),
                    DeciPos = tokenMetric["小数点"].Value<Int16>(),
                    MeasureValue = "",
                    FormulaParamNames = paramIni,
                    TestCheckCondition = formuleCheck,
                    TestFormula = (formuleCheck == null) ? "" : formuleCheck.FormulaExpression
                };
                dataSource.Add(tmItem);
            }
            for (int i = 0; i < preParams.Count(); i++) {
                JToken tokenParam = preParams[i];
                TestParamItem tpItem = new TestParamItem() {
                    ParamName = tokenParam["名字"].Value<String>(),
                    ParamValue = tokenParam["值"].Value<String>(),
                    ParamUnit = tokenParam["单位"].Value<String>()
                };
                paramSource.Add(tpItem);
            }
        }

        /// <summary>
        /// Blob layout for version 0 is an Int32 version, a Boolean HasFormula, then the two lists
        /// as length-prefixed JSON strings; TypeNameHandling.All embeds .NET type names in that
        /// JSON.
        /// </summary>
        public override void StoreExtData() {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            JsonSerializerSettings serializerSettings = new JsonSerializerSettings();
            serializerSettings.TypeNameHandling = TypeNameHandling.All;
            writer.Write(0);
            writer.Write(HasFormula);
            writer.Write(JsonConvert.SerializeObject(dataSource, serializerSettings));
            writer.Write(JsonConvert.SerializeObject(paramSource, serializerSettings));
            // MemoryStream.ToArray still returns the contents after Close, so closing first does
            // not lose the written bytes.
            stream.Close();
            Setting.ExtSetting = (byte[])stream.ToArray();
        }

        public override void RestoreExtData() {
            if (Setting.ExtSetting != null) {
                MemoryStream stream = new MemoryStream(Setting.ExtSetting);
                BinaryReader reader = new BinaryReader(stream);
                // Only version 0 is read here, and the reads must follow the write order in
                // StoreExtData; any other version leaves the current field values as they were.
                int tmpver = reader.ReadInt32();
                if (tmpver == 0) {
                    HasFormula = reader.ReadBoolean();
                    dataSource = SerializerHelper.DeserializeParamList<TestMetricItem>(reader.ReadString());
                    paramSource = SerializerHelper.DeserializeParamList<TestParamItem>(reader.ReadString());
                }
                reader.Close();
                stream.Close();
            }
        }

        /// <summary>
        /// Clears each metric's measured value and result and re-enables it, keeping names,
        /// formulas and levels.
        /// </summary>
        public override void ResetStatusInfo() {
            base.ResetStatusInfo();
            foreach (var ta in dataSource) {
                ta.MeasureValue = string.Empty;
                ta.IsEnabled = true;
                ta.TestResult = "";
            }
        }

        /// <summary>
        /// Fills obj only once the test has finished and returns true in that case; otherwise obj
        /// is left untouched and the result is false.
        /// </summary>
        public override  bool MakeReportData(string dataFolder, JToken obj, SystemData sysData) {
            Boolean needReport = false;
            if (TestRunnerStatusHelper.IsTestFinished(Setting.Status)) {
                obj["项目名称"] = sysData.parentName;
                obj["测试名称"] = Setting.Name;
                obj["测试者"] = DataConvertor.FormatStringForReport(Setting.Tester);
                obj["确认者"] = DataConvertor.FormatStringForReport(Setting.Confirmor);
                obj["拥有者"] = DataConvertor.GetName(sysData.userList, (int)Setting.OwnerID);
                obj["开始时间"] = Setting.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
                obj["结束时间"] = Setting.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
                TimeSpan ts = Setting.EndTime - Setting.StartTime;
                // Example: a run of 1 day, 2 hours and 5 minutes gives "1Day 02h:05m"; seconds are
                // dropped.
                obj["总时间"] = string.Format("{0}Day {1:00}h:{2:00}m", ts.Days, ts.Hours, ts.Minutes);
                obj["创建时间"] = Setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
                obj["备注"] = DataConvertor.FormatStringForReport(Setting.Comment);
                // Interval is converted to milliseconds for the lookup, so 0.5 becomes 500.
                obj["采集周期"] = DataConvertor.GetName(sysData.intervalList, (int)(Setting.Interval * 1000));
                //////////////////////////////// setting param list
                JArray JparamList = new JArray();
                foreach (TestParamItem tpItem in paramSource) {
                    JArray parmJaryy = new JArray();
                    parmJaryy.Add(tpItem.ParamName);
                    parmJaryy.Add(tpItem.ParamValue);
                    parmJaryy.Add(tpItem.ParamUnit);
                    JparamList.Add(parmJaryy);
                }
                obj["参数表"] = JparamList;
                /////////////////////////// setting meterc list
                JArray JmertriList = new JArray();
                Boolean testReport = true;
                foreach (TestMetricItem tpItem in dataSource) {
                    // Each metric row has eight columns: name, comment, unit, an empty column,
                    // formatted value, level, formula text and result.
                    JArray mertricJaryy = new JArray();
                    mertricJaryy.Add(tpItem.Name);
                    mertricJaryy.Add(tpItem.Comment);
                    mertricJaryy.Add(tpItem.Unit);
                    mertricJaryy.Add("");
                    mertricJaryy.Add(DataConvertor.FormatValueForReport(tpItem.MeasureValue, tpItem.DeciPos));
                    mertricJaryy.Add(tpItem.TestLevel);
                    mertricJaryy.Add(tpItem.TestFormula);
                    mertricJaryy.Add(tpItem.TestResult);
                    // The conclusion fails if any metric with a formula has no result yet, or if
                    // any result begins with "不". For example, one metric with a formula and
                    // result "合格" plus one metric without a formula and an empty result gives
                    // "合格".
                    if (tpItem.TestFormula.Length > 0 && tpItem.TestResult.Length <= 0) {
                        testReport = false;
                    }
                    if (tpItem.TestResult.StartsWith("不"))
                    {
                        testReport = false;
                    }
                    JmertriList.Add(mertricJaryy);
                }
                obj["指标表"] = JmertriList;
                if (testReport) {
                    obj["测试结论"] = "合格";
                }
                else {
                    obj["测试结论"] = "不合格";
                }
                // dataFolder is joined to the file name by plain concatenation, so it must end
                // with a path separator.
                if (File.Exists(dataFolder + this.Setting.MakeTrendPicFileName())) {
                    obj["趋势图片"] = Path.GetFileName(Setting.MakeTrendPicFileName());
                }
                needReport = true;
            }
            return needReport;
        }

        /// <summary>
        /// Keeps the first value for each parameter name and skips values that do not parse as
        /// double in the current culture; for example, a=1.5, a=2, b=x gives only a=1.5. Returns an
        /// empty dictionary when paramSource is null.
        /// </summary>
        public Dictionary<String, double> GetDoubleParamDict() {
            Dictionary<String, double> paramDict = new Dictionary<String, double>();
            if (paramSource != null) {
                foreach (TestParamItem pi in paramSource) {
                    if (!paramDict.ContainsKey(pi.ParamName)) {
                        double paramValue;
                        if (double.TryParse(pi.ParamValue, out paramValue)) {
                            paramDict.Add(pi.ParamName, paramValue);
                        }
                    }
                }
            }
            return paramDict;
        }

        /// <summary>
        /// Returns parallel lists in dataSource order, so index i of both metrics and levels refers
        /// to dataSource[i].
        /// </summary>
        public void MakeMetricValueList(out List<double> metrics, out List<string> levels) {
            metrics = new List<double>();
            levels = new List<string>();
            for (int mc = 0; mc < dataSource.Count; mc++) {
                metrics.Add(DataConvertor.StringToDouble(dataSource[mc].MeasureValue));
                levels.Add(dataSource[mc].TestLevel);
            }
        }

        public void UpdateMetricValueList(List<double> metrics, List<string> levels) {
            // Updates only the first min(metrics.Count, dataSource.Count) rows, and levels must
            // have at least that many entries; each value is reformatted with its row's DeciPos.
            for (int mc = 0; mc < metrics.Count && mc < dataSource.Count; mc++) {
                TestMetricItem tmItem = dataSource[mc];
                tmItem.MeasureValue = DataConvertor.DoubleToString(metrics[mc], tmItem.DeciPos);
                tmItem.TestLevel = levels[mc];
            }
        }
    }

    public class TrendWaveStatisticTestSetting : TrendStatisticTestSetting {
        public Osci.OsciDevice Device { get; set; }
        public int RecordSplitTime { get; set; }

        /// <summary>
        /// RecordSplitTime keeps its default of 0 here, unlike the other two constructors, which
        /// start at 600.
        /// </summary>
        public TrendWaveStatisticTestSetting() {
            Device = new Osci.OsciDevice();
        }

        /// <summary>
        /// The implicit base constructor runs first and builds default lists, which RestoreExtData
        /// then replaces. Device is created before the restore because restoring parses into it.
        /// </summary>
        public TrendWaveStatisticTestSetting(TestSetting setting) {
            Device = new MelviRix.Osci.OsciDevice();
            this.Setting = setting;;
            RecordSplitTime = 600;
            RestoreExtData();
        }

        public TrendWaveStatisticTestSetting(JToken initData, Byte[] ext) : base(initData, ext) {
            Device = new MelviRix.Osci.OsciDevice();
            // Device is parsed from ext first and then from initData, so values present in
            // initData are applied last.
            if (ext != null && ext.Length != 0) {
                Device.Parse(ext);
            }
            Device.Parse(initData);
            RecordSplitTime = 600;
            // A value that cannot convert to int is ignored, leaving 600.
            if (initData != null && initData["记录文件分割时长"] != null) {
                try {
                    JToken JTokenSplit = initData["记录文件分割时长"];
                    RecordSplitTime = JTokenSplit.ToObject<int>();
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Version 1 extends the version 0 layout with an Int32 length, the device bytes and an
        /// Int32 RecordSplitTime, in that order.
        /// </summary>
        public override void StoreExtData() {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            JsonSerializerSettings serializerSettings = new JsonSerializerSettings();
            serializerSettings.TypeNameHandling = TypeNameHandling.All;
            writer.Write(1);
            writer.Write(HasFormula);
            writer.Write(JsonConvert.SerializeObject(dataSource, serializerSettings));
            writer.Write(JsonConvert.SerializeObject(paramSource, serializerSettings));
            var devPara = Device.GetBytes();
            writer.Write(devPara.Length);
            writer.Write(devPara);
            writer.Write(RecordSplitTime);
            stream.Close();
            Setting.ExtSetting = (byte[])stream.ToArray();
        }

        public override void RestoreExtData() {
            if (Setting.ExtSetting != null) {
                MemoryStream stream = new MemoryStream(Setting.ExtSetting);
                BinaryReader reader = new BinaryReader(stream);
                int tmpver = reader.ReadInt32();
                // Version 0 blobs use the base class layout and may carry a trailing device block;
                // RecordSplitTime keeps its prior value in this branch.
                if (tmpver == 0) {
                    HasFormula = reader.ReadBoolean();
                    dataSource = SerializerHelper.DeserializeParamList<TestMetricItem>(reader.ReadString());
                    paramSource = SerializerHelper.DeserializeParamList<TestParamItem>(reader.ReadString());
                    // Bytes left after the lists mean a device block follows; without them the
                    // device is reset to defaults.
                    if (reader.BaseStream.Position < reader.BaseStream.Length) {
                        int len = reader.ReadInt32();
                        Byte[] data = reader.ReadBytes(len);
                        Device.Parse(data);
                    } else {
                        Device = new MelviRix.Osci.OsciDevice();
                    }
                }
                else if(tmpver == 1){
                    HasFormula = reader.ReadBoolean();
                    dataSource = SerializerHelper.DeserializeParamList<TestMetricItem>(reader.ReadString());
                    paramSource = SerializerHelper.DeserializeParamList<TestParamItem>(reader.ReadString());
                    if (reader.BaseStream.Position < reader.BaseStream.Length) {
                        int len = reader.ReadInt32();
                        Byte[] data = reader.ReadBytes(len);
                        Device.Parse(data);
                        RecordSplitTime = reader.ReadInt32();
                    }
                    else {
                        Device = new MelviRix.Osci.OsciDevice();
                        // Without the trailing block, the split time falls back to the same 600
                        // that the constructors use.
                        RecordSplitTime = 600;
                    }
                }
                reader.Close();
                stream.Close();
            }
        }
        /// <summary>
        /// Adds wave picture keys on top of the base report once the test has finished; the return
        /// value is the base result.
        /// </summary>
        public override bool MakeReportData(string dataFolder, JToken token, SystemData sysData) {
            bool needReport = base.MakeReportData(dataFolder, token, sysData);
            if (TestRunnerStatusHelper.IsTestFinished(Setting.Status)) {
                WavePictureHelper.ReportWavePicture(dataFolder, Setting, token);
            }
            return needReport;
        }
    }

    public class WavePictureHelper {
        /// <summary>
        /// Adds up to 16 picture entries for indexes 0 to 15 and stops at the first missing file.
        /// For example, if files for 0, 1 and 2 exist but not 3, it writes "波形图片01" to "波形图片03",
        /// and "波形图片", overwritten on each pass, ends with the name for index 2.
        /// </summary>
        public static void ReportWavePicture(string dataFolder, TestSetting setting, JToken obj) {
            for (int i = 0; i < 16; ++i) {
                if (!File.Exists(dataFolder + setting.MakeWavePicFileName(i))) {
                    break;
                }
                string keyName = string.Format("波形图片{0:00}", i + 1);
                obj[keyName] = Path.GetFileName(setting.MakeWavePicFileName(i));
                keyName = "波形图片";
                obj[keyName] = Path.GetFileName(setting.MakeWavePicFileName(i));
            }
        }
    }
}

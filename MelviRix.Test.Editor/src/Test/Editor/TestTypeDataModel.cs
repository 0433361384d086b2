/*
 * Holds the editable definition of one test type for the editor and converts it to and from a test
 * entry in the JSON catalog named by configFileName. ConvertFromData fills the properties from a
 * test's JToken and resolves each stored channel and the high-speed device against the device
 * lists of the server data model. ConvertToData builds a TestTypeData from the properties and
 * copies any referenced report template, monitor or display file into the program folder, because
 * only file names are stored. The parsed catalog is one static object shared by every instance:
 * LoadConfig must succeed before GetProject, GetTest, IsTestExisted, AppendTest or DeleteTestType
 * are used, and SaveConfig writes it back. CheckMath, CheckScript and
 * CheckPredictConfigConsistency check editor input and report problems through a message or an
 * error dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Math;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Logic.CustomFormula;
using MelviRix.Test.Panel;
using MelviRix.Test.Script;

namespace MelviRix.Test.Editor
{
    class TestTypeDataModel : INotifyPropertyChanged
    {
        /// <summary>
        /// ConvertToData compares TestTypeName with this value, so a test type with this exact name
        /// is saved as not deletable.
        /// </summary>
        const string defaultTestTypeName = "自定义试验";

        /// <summary>
        /// File name only; LoadConfig and SaveConfig join it to GetRootPath(). The static
        /// constructor may replace it from the application settings.
        /// </summary>
        static string configFileName = "DAQTest.json";
        /// <summary>
        /// Shared by every instance. It stays null until LoadConfig parses the file, so the static
        /// catalog getters throw a NullReferenceException if they are called first.
        /// </summary>
        static JObject configJObject = null;  //定义目录json的JObject对象

        IServerDataModel serverDataModel;
        string testTypeName = "";
        /// <summary>
        /// Set only by ConvertFromData; on a freshly built instance it is null, and ConvertToData
        /// writes that null into 类名.
        /// </summary>
        string testClassName;

        /// <summary>
        /// Read from 并行脚本 by ConvertFromData and written back by ConvertToData. It also picks the
        /// interface that CheckScript requires.
        /// </summary>
        bool isParallelScript;            //测试脚本是否为并行脚本

        /// <summary>
        /// Runs once before the type is first used. A missing or empty SystemDefineFile setting
        /// leaves the default file name in place.
        /// </summary>
        static TestTypeDataModel()
        {
            string fileName = ConfigurationManager.AppSettings["SystemDefineFile"];
            if (fileName != null && fileName.Length > 0)
            {
                configFileName = fileName;
            }
        }

        #region 功能对象属性

        public string ProjectName { get; private set; }

        #endregion

        #region 显示属性

        //试验类型名
        public string TestTypeName
        {
            get { return testTypeName; }
            // TestScriptName is computed from this value, so the setter raises change events for
            // the dependent names and keeps bound views current.
            set
            {
                testTypeName = value;

                OnPropertyChanged("TestReportName");
                OnPropertyChanged("TestScriptName");
            }
        }

        //提示信息
        public string TestTypeTip { get; set; }

        //UI登录设定页测试报表
        public string TestReportTemplatePath { get; set; } = "";

        //测试脚本名
        public string TestScriptName
        {
            // Relative to the program folder; for a name "Pump" this gives "Script\Pump.cs", and
            // GetScriptPath adds the root in front.
            get { return string.Format("Script\\{0}.cs", TestTypeName); }
        }

        //UI登录设定页特别监视
        public string CustomizedMonitorPath { get; set; } = "";

        //UI监视面板显示设定路径
        public string CustomizedDisplayPath { get; set; } = "";

        //UI登录设定页测试脚本
        public string TestScript { get; set; }

        /// <summary>
        /// The constructor fills both lists with 50 blank rows, and ConvertFromData only replaces
        /// rows by index. JSON entries beyond the list length are therefore dropped, and blank rows
        /// are filtered out on save by IsParamValid and IsMetricValid.
        /// </summary>
        public ObservableCollection<TestParamItem> ParamItems { get; set; }
        public ObservableCollection<TestMetricItem> MetricItems { get; set; }

        //UI测试配置设定页
        public TestSetting Test { get; set; }

        //UI运算通道设定页
        public MathSetting Math { get; set; }

        //测试使用的高速采集设备
        public DeviceSetting OsciDevice { get; set; }  
        #endregion



        #region 方法

        /// <summary>
        /// groupNum sets how many empty acquisition groups exist at the start; with the default of
        /// 4 they are named Group01 to Group04. ConvertFromData can add more groups later.
        /// </summary>
        public TestTypeDataModel(IServerDataModel serverDataModel, string projectName, int groupNum = 4)
        {
            this.serverDataModel = serverDataModel;
            this.ProjectName = projectName;
            TestTypeName = defaultTestTypeName;
            TestTypeTip = "  测试还未执行，请点击工具栏上的开始测试按钮开始测试。";

            //初始化参数、指标列表
            ParamItems = new ObservableCollection<TestParamItem>();
            MetricItems = new ObservableCollection<TestMetricItem>();
            for (int i = 0; i < 50; i++)
            {
                ParamItems.Add(new TestParamItem() { ParamName = "", ParamValue = "", ParamUnit = "" });
                // New metric rows default to 3 decimal places, which is one of the DeciPosItems
                // choices.
                MetricItems.Add(new TestMetricItem() { Name="", DeciPos = 3 });
            }

            //初始化测试设定
            Test = new TestSetting();
            for (int i = 0; i < groupNum; i++)
            {
                Test.Groups.Add(new TestGroupSetting());
                Test.Groups[i].Name = "Group0" + Convert.ToString(i + 1);
            }

            //初始化运算设定
            Math = new MathSetting();
        }

        /// <summary>
        /// Builds the serializable form of the test type. Path properties are reduced to bare file
        /// names, and the matching files are copied to where GetTemplatePath, MakeCustomizedMonitor
        /// and MakeCustomizedDisplay will look for them when the data is loaded again. The copy
        /// results are not checked.
        /// </summary>
        public TestTypeData ConvertToData()
        {
            TestTypeData data = new TestTypeData();
            data.名称 = TestTypeName;
            data.类名 = testClassName;
            data.初始数据.提示信息 = TestTypeTip;

            // Path.GetFileName of an empty path returns an empty string, so an unset path is
            // stored as an empty name.
            data.报表模板 = Path.GetFileName(TestReportTemplatePath);
            data.初始数据.监视面板 = Path.GetFileName(CustomizedMonitorPath);
            data.初始数据.显示设定 = Path.GetFileName(CustomizedDisplayPath);

            // The copy must happen here because the saved data keeps only the file name.
            // ConvertFromData rebuilds the full path from that name and clears the property if no
            // file is found there.
            if (TestReportTemplatePath.Length > 0)
            {
                CopyTemplateFile();
            }
            if (CustomizedMonitorPath.Length > 0)
            {
                CopyCustomizeMonitorFile();
            }
            if (CustomizedDisplayPath.Length > 0)
            {
                CopyCustomizeDisplayFile();
            }

            data.初始数据.脚本路径 = TestScriptName;
            data.初始数据.并行脚本 = isParallelScript;

            // Both branches allow editing; only deletion differs, and only the default test type
            // is protected from it.
            if (this.TestTypeName == defaultTestTypeName)
            {
                data.初始数据.允许编辑 = true;
                data.初始数据.允许删除 = false;
            }
            else
            {
                data.初始数据.允许编辑 = true;
                data.初始数据.允许删除 = true;
            }
            #region 测试设定
            //低速采集设备设置
            data.初始数据.低速采集设备.采集周期 = Test.Interval;

            // Every group is exported, including groups with no channels, which are added with an
            // empty channel list.
            for (int i = 0; i < Test.Groups.Count; i++)
            {
                TestGroupSetting testGroup = Test.Groups[i];
                List<低速采集设备.InitTagInfo> chDatas = new List<低速采集设备.InitTagInfo>();
                List<TagInfo> tagInfos = new List<TagInfo>();
                for (int j = 0; j < testGroup.Channels.Count; j++)
                {
                    TestChannelSetting chSetting = testGroup.Channels[j];
                    DeviceChannelSetting devChSetting = null;
                    // A channel bound to a terminal takes the terminal's device channel in
                    // preference to its own Channel.
                    if (chSetting.Terminal != null)
                    {
                        devChSetting = chSetting.Terminal.Channel;
                    }
                    else
                    {
                        devChSetting = chSetting.Channel;
                    }
                    // Channels whose device ID is not in DeviceList are skipped without notice.
                    // Because the tag index counts only kept channels, indexes stay contiguous: if
                    // the second of three channels is skipped, the others get indexes 0 and 1.
                    DeviceSetting device = serverDataModel.DeviceList.Where(d => d.ID == devChSetting.DevID).FirstOrDefault();
                    if (device != null )
                    {
                        低速采集设备.InitTagInfo chData = new 低速采集设备.InitTagInfo();
                        chData.DevType = "";
                        chData.DevName = device.Name;
                        TagInfo tagInfo = new TagInfo()
                        {
                            index = (short)tagInfos.Count(),
                            tagNo = devChSetting.Channel.tagNo,
                            tagComment = devChSetting.Channel.tagComment,
                            channelInfo = devChSetting.Channel,
                            decimalPoint = (short)devChSetting.Channel.decimalPoint
                        };
                        tagInfos.Add(tagInfo);

                        chData.ChNo = tagInfo.channelInfo.no.ToString();
                        chData.ChName = chSetting.Name;
                        chData.PredictConfig = chSetting.PredictConfig;
                        chData.Unit = devChSetting.Channel.unit;
                        chData.RangeMin = devChSetting.Channel.min;
                        chData.RangeMax = devChSetting.Channel.max;
                        chData.Scaling = chSetting.Scaling;
                        chData.A = chSetting.A;
                        chData.B = chSetting.B;
                        // Only the first two alarm slots are exported, so both alarm arrays need
                        // at least two entries.
                        chData.AlarmType01 = devChSetting.Channel.alarmTypes[0];
                        chData.AlarmValue01 = devChSetting.Channel.alarmValues[0];
                        chData.AlarmType02 = devChSetting.Channel.alarmTypes[1];
                        chData.AlarmValue02 = devChSetting.Channel.alarmValues[1];
                        chDatas.Add(chData);
                    }
                }
                data.初始数据.低速采集设备.AddGroup(testGroup.Name, chDatas);
            }

            //高速采集设备设置
            if(OsciDevice != null )
            {
                int type = 0;
                // DeviceType is stored as a string. A value that is not numeric leaves type at 0,
                // which is then passed to GetDeviceTypeName together with the address.
                int.TryParse(OsciDevice.DeviceType, out type);
                string typeString = DeviceHelper.GetDeviceTypeName(type, OsciDevice.Address);

                data.初始数据.高速采集设备.名字 = OsciDevice.Name;
                data.初始数据.高速采集设备.类型 = typeString;
            }
            else
            {
                data.初始数据.高速采集设备.名字 = "";
                data.初始数据.高速采集设备.类型 = "";
            }
            // The sampling frequency is written as a fixed value, whichever high-speed device is
            // chosen, and even when none is.
            data.初始数据.高速采集设备.采集频率 = 100000;
            #endregion

            #region 运算设定
            MathConfig config = new MathConfig();
            config.TagList = Math.Tags;
            // Only math tags with both an expression and a tag number are serialized; partly
            // filled rows are left out of the JSON.
            data.演算 = config.SaveToJson(tag =>
            {
                return !string.IsNullOrEmpty(tag.expression) && !string.IsNullOrEmpty(tag.tagInfo.tagNo);
            });
            #endregion

            #region 参数
            // Checking for null in the loop condition means a null list simply contributes no
            // entries.
            for (int i = 0; ParamItems != null && i < ParamItems.Count; i++)
            {
                if (IsParamValid(ParamItems[i]))
                {
                    data.初始数据.AddParam(ParamItems[i]);
                }
            }
            #endregion

            #region 指标
            for (int i = 0; MetricItems != null && i < MetricItems.Count; i++)
            {
                if (IsMetricValid(MetricItems[i]))
                {
                    data.初始数据.AddMetric(MetricItems[i]);
                }
            }
            #endregion

            return data;
        }

        /// <summary>
        /// Fills this instance from one test entry of the catalog. 名称, 类名 and 报表模板 are read without
        /// null checks. Channels are appended to the groups already present, so the method expects
        /// the groups as the constructor left them. Device matching needs the server data model's
        /// device lists to be populated first.
        /// </summary>
        public void ConvertFromData(JToken test)
        {
            #region 基本信息
            //试验类型名
            TestTypeName = test["名称"].Value<string>();

            //类名
            testClassName = test["类名"].Value<string>();

            //报表模板路径
            string fileName = test["报表模板"].Value<string>();

            // The full template path is rebuilt from ProjectName and the stored file name. If that
            // file is missing, the property is cleared so that ConvertToData does not try to copy
            // it.
            string path = GetTemplatePath(fileName);
            if ( File.Exists(path) )
            {
                TestReportTemplatePath = path;
            }
            else
            {
                TestReportTemplatePath = "";
            }
            #endregion

            #region 初始数据配置
            // When there is no init data, the script flag, monitor, display, tip, metrics and
            // parameters keep their current values.
            JToken initData = TestConfigFile.GetTestInitData(test);

            if (initData != null)
            {
                //并行脚本标志
                isParallelScript = (initData["并行脚本"] != null && initData["并行脚本"].Value<bool>()) ? true : false;

                //监视面板
                fileName = initData["监视面板"].Value<string>();

                path = MakeCustomizedMonitor(fileName);
                if ( File.Exists(path) )
                {
                    CustomizedMonitorPath = path;
                }
                else
                {
                    CustomizedMonitorPath = "";
                }


                //显示设定界面
                if (initData["显示设定"] != null)
                {
                    fileName = initData["显示设定"].Value<string>();

                    path = MakeCustomizedDisplay(fileName);
                    if (File.Exists(path))
                    {
                        CustomizedDisplayPath = path;
                    }
                    else
                    {
                        CustomizedDisplayPath = "";
                    }
                }
                else
                {
                    CustomizedDisplayPath = "";
                }

                //提示信息
                TestTypeTip = initData["提示信息"].Value<string>();

                //指标
                var metrics = initData["指标"].ToArray();

                //参数
                var paramTitles = initData["参数"].ToArray();

                //指标设定
                for (int i = 0; i < metrics.Count() && i < MetricItems.Count; i++)
                {
                    var m = metrics[i];
                    // One formula object serves as both the check condition and the source of the
                    // formula text. A null formula gives an empty TestFormula, and IsMetricValid
                    // then rejects the row when it is saved.
                    IFormula formula = FormulaFactory.CreateFormula(m);
                    List<string> paramNames = new List<string>();
                    // 参数初值 is optional; each element's string form becomes one parameter name.
                    var paramIniT = m["参数初值"];
                    if (paramIniT != null)
                    {
                        foreach (var item in paramIniT.ToObject<JArray>())
                        {
                            paramNames.Add(item.ToString());
                        }
                    }

                    TestMetricItem metricItem = new TestMetricItem()
                    {
                        Name = m["名字"].Value<string>(),
                        Comment = m["注释"].Value<string>(),
                        Unit = m["单位"].Value<string>(),
                        DeciPos = m["小数点"].Value<short>(),
                        MeasureValue = "",
                        FormulaParamNames = paramNames,
                        TestCheckCondition = formula,
                        TestFormula = formula != null ? formula.FormulaExpression : ""
                    };
                    // Replaces the row in place. Rows past the number of stored metrics keep their
                    // blank placeholders.
                    MetricItems[i] = metricItem;
                }

                //参数设定
                for (int i = 0; i < paramTitles.Count() && i < ParamItems.Count; i++)
                {
                    var p = paramTitles[i];
                    TestParamItem paramItem = new TestParamItem()
                    {
                        ParamName = p["名字"].Value<string>(),
                        ParamValue = p["值"].Value<string>(),
                        ParamUnit = p["单位"].Value<string>()
                    };
                    ParamItems[i] = paramItem;
                }
            }
            #endregion

            #region 测试配置
            //低速采集设备设置

            InitDeviceSetting  lowSpeedDevice = null;
            // The interval and groups change only when the low-speed setting is found and is not
            // null; otherwise the constructor defaults remain.
            if (TestConfigFile.GetTestLowSpeedDeviceSetting(test , out lowSpeedDevice ) )
            {
                if (lowSpeedDevice != null )
                {
                    //测试配置设定
                    Test.Interval = lowSpeedDevice.interval;

                    //分组数据
                    for (int i = 0; i < lowSpeedDevice.groups.Count; i++)
                    {
                        // Adds groups when the JSON holds more than the constructor created. When
                        // it holds fewer, the extra default groups stay in place.
                        if (Test.Groups.Count < i + 1)
                        {
                            Test.Groups.Add(new TestGroupSetting());
                        }

                        InitGroupSetting gourp = lowSpeedDevice.groups[i];
                        // A missing group name falls back to "Group" plus the 1-based position,
                        // for example "Group3", with no zero padding, unlike the constructor's
                        // "Group03".
                        Test.Groups[i].Name = (gourp.groupName == null ? "Group" + (i + 1) : gourp.groupName);

                        //通道设定
                        for (int j = 0; j < gourp.channels.Count; j++)
                        {
                            InitChSetting chSetting = gourp.channels[j];
                            DeviceChannelSetting devCh = null;
                            // 找到对应通道
                            FindDeviceChannel(serverDataModel, chSetting, out devCh);

                            // Channels that FindDeviceChannel cannot match to a device channel are
                            // dropped from the group.
                            if (devCh != null)
                            {
                                TestChannelSetting channel = new TestChannelSetting()
                                {
                                    Name = chSetting.chName,
                                    Channel = devCh,
                                    DevID = devCh.DevID,
                                    DevChID = devCh.ID,
                                    PredictConfig = chSetting.predictConfig,
                                    Scaling = chSetting.scaling,
                                    A = chSetting.A,
                                    B = chSetting.B
                                };
                                // These writes go through channel.Channel, which is the devCh
                                // found in the device's channel list; no copy is made here.
                                channel.Channel.Channel.unit = chSetting.unit;
                                // The stored min and max replace the device channel's range only
                                // when the range flag is set; otherwise the device's own range is
                                // kept.
                                if (chSetting.range)
                                {
                                    channel.Channel.Channel.min = chSetting.min;
                                    channel.Channel.Channel.max = chSetting.max;
                                }
                                channel.Channel.Channel.alarmTypes[0] = (short)chSetting.alarmType01;
                                channel.Channel.Channel.alarmTypes[1] = (short)chSetting.alarmType02;
                                channel.Channel.Channel.alarmValues[0] = chSetting.alarmValue01;
                                channel.Channel.Channel.alarmValues[1] = chSetting.alarmValue02;
                                Test.Groups[i].Channels.Add(channel);
                            }
                        }
                    }
                }
            }

            //高速采集设备设置
            InitDeviceSetting highSpeedDevice = null;
            if (TestConfigFile.GetTestHighSpeedDeviceSetting(test , out highSpeedDevice ) )
            {
                if (highSpeedDevice != null )
                {

                    // Matched by device name. No match sets OsciDevice to null, which
                    // ConvertToData writes as an empty name and type; if the setting lookup fails,
                    // OsciDevice keeps its previous value.
                    OsciDevice = serverDataModel.OsciloscopeDeviceList
                        .Where(d => d.Name == highSpeedDevice.deviceName)
                        .FirstOrDefault();
                }
            }
            #endregion

            #region 运算设定
            var math = test["演算"];
            if (math != null )
            {
                MathConfig config = new MathConfig();

                config.LoadMathSetting(math);

                // Copies tags position by position up to the shorter list; the number of slots in
                // Math.Tags does not change.
                for (int i = 0; i < config.TagList.Count && i < Math.Tags.Count; i++)
                {
                    Math.Tags[i] = config.TagList[i];
                }
            }
            #endregion
        }

        /// <summary>
        /// Builds an in-memory provider of the measured tags, extends it with one tag for each math
        /// channel that has an expression, and validates each non-empty expression against it.
        /// Failing tags are reported by 1-based position: if the tags with indexes 2 and 5 fail,
        /// the message names "3, 5+1" as "3, 6".
        /// </summary>
        public bool CheckMath(out string message)
        {
            MathConfig config = new MathConfig();
            config.TagList = Math.Tags;

            IDataProvider measProvider = CreateMeasDataProvider();
            // The full provider holds at most 10 data points, which is enough for expression
            // checks.
            IDataProvider fullProvider = CreateFullDataProvider(measProvider, config, 10);

            MathCalculation mathCalculation = new MathCalculation(false);
            DataProviderAccess access = new DataProviderAccess(fullProvider);
            mathCalculation.Setup(Math.Tags, access, new TLOGCalculation(), new AlarmCalculator(), measProvider.TagNum);

            List<int> errorIndexList = new List<int>();
            string error = "";
            bool isTLOG = false;
            object obj = null;
            foreach (TagConfig tag in Math.Tags)
            {
                // Empty expressions are treated as unused channels and skipped.
                if (tag.expression.Length > 0)
                {
                    if (!mathCalculation.ValidMathExpression(tag.expression, ref error, ref isTLOG, ref obj))
                    {
                        errorIndexList.Add(tag.tagInfo.index + 1);
                    }
                }
            }
            bool ret = (errorIndexList.Count == 0);
            if (!ret)
            {
                message = string.Format("运算通道设定页里面，第{0}运算的运算式错误，请检查后再试。", string.Join(", ", errorIndexList));
            }
            else
            {
                message = "";
            }
            return ret;
        }

        public List<TagInfo> MakeMeasTagInfos()
        {
            return Test.MakeMeasTagInfos(serverDataModel.DeviceList);
        }

        /// <summary>
        /// A null or empty script counts as valid. Otherwise the script must compile and contain a
        /// type implementing IAutoTestScript when isParallelScript is set, or ITestScript when it
        /// is not. If compilation throws, the exception is shown in an error dialog and false is
        /// returned with an empty message.
        /// </summary>
        public bool CheckScript(string script, out string message)
        {
            bool ret = false;
            message = "";

            try
            {
                if (script != null && script.Length > 0)
                {
                    Assembly assembly = RunScriptTool.CompileCode(new string[] { script });
                    if (assembly != null)
                    {
                        if ( isParallelScript )
                        {
                            ret = RunScriptTool.MakeAutoTestScriptInterface(assembly) != null;
                        }
                        else
                        {
                            ret = RunScriptTool.MakeTestScriptInterface(assembly) != null;
                        }
                        if (!ret)
                        {
                            message = string.Format("未能找到实现接口 {0} 的类型定义。", isParallelScript ? "IAutoTestScript" : "ITestScript");
                        }
                    }
                    else
                    {
                        message = "未能编译生成文件。";
                    }
                }
                else
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ret = false;
                MessageDialog.ShowError(Application.Current.MainWindow, string.Format("测试脚本设定页里面，输入的脚本有错误，请修改后再试。详情：{0}", ex.Message));
            }
            return ret;
        }

        /// <summary>
        /// The settings are consistent when a predict time length above zero comes with predict
        /// enabled, or a length of zero or less comes with it disabled. The two inner branches
        /// cover the only two mismatches, and each shows its own error message.
        /// </summary>
        public bool CheckPredictConfigConsistency()
        {
            double timeLength = 0;
            Test.GetPredictTimeLengthSetting(out timeLength);
            bool isPredictEnabled = Test.IsPredictEnabled();

            bool ret = (timeLength > 0 && isPredictEnabled == true) || (timeLength <= 0 && isPredictEnabled == false);
            if (!ret)
            {
                if (timeLength > 0 && isPredictEnabled == false)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, 3079);
                }
                else if (timeLength <= 0 && isPredictEnabled == true)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, 3080);
                }
            }
            return ret;
        }

        /// <summary>
        /// Searches only the first project in the catalog, matching the test by its 名称 field within
        /// that project.
        /// </summary>
        public bool IsTestExisted(string name)
        {
            bool ret = false;

            JToken project = GetProject(0);
            if (project != null)
            {
                JToken test = GetTest(GetProjectName(project), name);
                if (test != null)
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Adds or replaces the entry keyed by data.名称 in the first project's 试验 object; an
        /// existing test of that name is overwritten. The change stays in memory until SaveConfig
        /// is called.
        /// </summary>
        public void AppendTest(TestTypeData data)
        {
            GetProject(0)["试验"][data.名称] = JObject.FromObject(data);
        }

        private bool IsParamValid(TestParamItem item)
        {
            return !string.IsNullOrEmpty(item.ParamName);
        }

        /// <summary>
        /// A metric is saved only when it has a name, formula text, and a formula with an
        /// expression and at least one parameter.
        /// </summary>
        private bool IsMetricValid(TestMetricItem item)
        {
            IFormula testCheckCondition = item.TestCheckCondition;
            return !string.IsNullOrEmpty(item.Name) &&
                !string.IsNullOrEmpty(item.TestFormula) &&
                testCheckCondition != null &&
                !string.IsNullOrEmpty(testCheckCondition.FormulaExpression) &&
                testCheckCondition.paramList != null &&
                testCheckCondition.paramList.Count > 0;
        }

        /// <summary>
        /// A non-empty device name is matched first; otherwise the device type name is compared,
        /// and int.Parse throws if any device's DeviceType is not numeric. Within the device, the
        /// channel is matched by number when chNo is set, otherwise by tag comment against the
        /// channel name. devCh stays null when nothing matches.
        /// </summary>
        static void FindDeviceChannel(IServerDataModel serverDataModel, InitChSetting chSetting, out DeviceChannelSetting devCh)
        {
            devCh = null;

            DeviceSetting device = null;
            if (chSetting.deviceName.Length > 0)
            {
                device = serverDataModel.DeviceList
                    .Where(d => d.Name == chSetting.deviceName)
                    .FirstOrDefault();
            }
            else
            {
                device = serverDataModel.DeviceList
                    .Where(d => DeviceHelper.GetDeviceTypeName(int.Parse(d.DeviceType)) == chSetting.deviceType)
                    .FirstOrDefault();
            }

            if (device != null)
            {
                if (chSetting.chNo.Length > 0)
                {
                    devCh = device.Channels
                        .Where(c => c.Channel.no.ToString() == chSetting.chNo)
                        .FirstOrDefault();
                }
                else
                {
                    // 兼容1298
                    devCh = device.Channels
                        .Where(c => c.Channel.tagComment == chSetting.chName)
                        .FirstOrDefault();
                }
            }
        }
        #region 测试报表模板文件处理
        /// <summary>
        /// Copies the template into template\&lt;ProjectName&gt;\report under the root, creating
        /// the folder if needed and overwriting any existing file. Nothing is copied when the
        /// source already is the target or does not exist. Exceptions are swallowed and give false.
        /// </summary>
        private bool CopyTemplateFile()
        {
            bool bRet = false;
            string fileName = Path.GetFileName(TestReportTemplatePath);
            string targetPath = GetTemplatePath(fileName);
            string dir = Path.GetDirectoryName(targetPath);

            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                if (TestReportTemplatePath != targetPath && File.Exists(TestReportTemplatePath))
                {
                    File.Copy(TestReportTemplatePath, targetPath, true);
                }
                bRet = true;
            }
            catch
            {
            }

            return bRet;
        }
        #endregion

        #region 监视面板文件处理
        public string MakeCustomizedMonitor(string fileName)
        {
            // Monitor and display files both resolve into the Script folder under the program
            // folder.
            return System.IO.Path.Combine(GetRootPath(), "Script", fileName);
        
        }
        private bool CopyCustomizeMonitorFile()
        {
            bool bRet = false;
            string fileName = Path.GetFileName(CustomizedMonitorPath);
            string targetPath = MakeCustomizedMonitor(fileName);

            try
            {
                // Uses the same guard as CopyTemplateFile: no copy when the file is already in
                // place or the source is missing.
                if (CustomizedMonitorPath != targetPath && File.Exists(CustomizedMonitorPath))
                {
                    File.Copy(CustomizedMonitorPath, targetPath, true);
                }
                bRet = true;
            }
            catch
            {
            }

            return bRet;
        }
        #endregion

        #region 显示设定文件处理
        public string MakeCustomizedDisplay(string fileName)
        {
            return System.IO.Path.Combine(GetRootPath(), "Script", fileName);
        }
        private bool CopyCustomizeDisplayFile()
        {
            bool bRet = false;
            string fileName = Path.GetFileName(CustomizedDisplayPath);
            string targetPath = MakeCustomizedDisplay(fileName);

            try
            {
                if (CustomizedDisplayPath != targetPath && File.Exists(CustomizedDisplayPath))
                {
                    File.Copy(CustomizedDisplayPath, targetPath, true);
                }
                bRet = true;
            }
            catch
            {
            }

            return bRet;
        }
        #endregion

        /// <summary>
        /// An in-memory provider over the measured tags, so that CheckMath can validate expressions
        /// without live acquisition.
        /// </summary>
        IDataProvider CreateMeasDataProvider()
        {
            IDataProvider provider = new MemDataProvider(Test.MakeMeasTagInfos(serverDataModel.DeviceList), 0,
                DateTime.Now, 1.0, 10000, true, false);

            return provider;
        }

        /// <summary>
        /// Measured tags are cloned first, then each math tag that has an expression, with indexes
        /// continuing after the measured ones. With 3 measured tags and 2 such math tags, the math
        /// tags get indexes 3 and 4 and devChNo 0x40000001 and 0x40000002. Cloning keeps Math.Tags
        /// unchanged.
        /// </summary>
        IDataProvider CreateFullDataProvider(IDataProvider provider, MathConfig config, int maxDataNum)
        {
            List<TagInfo> tagInfoList = new List<TagInfo>();
            int index = 0;
            foreach (TagInfo tagInfo in provider.Tags)
            {
                tagInfoList.Add(tagInfo.Clone() as TagInfo);
                index++;
            }

            int channelNo = 0x40000001;
            foreach (TagConfig tag in config.TagList)
            {
                if (tag.expression.Length > 0)
                {
                    TagInfo tagInfo = tag.tagInfo.Clone() as TagInfo;
                    tagInfo.index = (short)index;
                    tagInfo.devChNo = channelNo++;
                    tagInfo.channelInfo.no = tagInfo.devChNo;
                    tagInfoList.Add(tagInfo);

                    index++;
                }
            }

            // The data status flag is taken from the first measured channel; when there are no
            // measured tags it defaults to true.
            bool dataStatus = true;
            if (provider.Tags.Count > 0)
            {
                dataStatus = provider.GetChannel(0).DataStatusExist;
            }
            IDataProvider memProvider = new MemDataProvider(tagInfoList, provider.OriginNo, provider.OriginTime, provider.Interval, maxDataNum, dataStatus, false);

            return memProvider;
        }

        #endregion

        #region 静态工具方法

        /// <summary>
        /// Every path is built from the program's folder (under Mono the process's main module is
        /// the runtime, not the program), not from the working directory.
        /// </summary>
        public string GetRootPath()
        {
            // BaseDirectory ends with a separator, and GetDirectoryName strips it, so "C:\App\"
            // becomes "C:\App" and callers add their own separator.
            return Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
        }

        public string GetScriptPath()
        {
            return GetRootPath() + @"\" + TestScriptName;
        }

        public string GetTemplatePath(string fileName)
        {
            // With ProjectName "P" and fileName "r.xlsx" this gives root\template\P\report\r.xlsx.
            // An empty fileName yields a path ending in a backslash, for which File.Exists returns
            // false.
            return GetRootPath() + @"\template" + @"\" + ProjectName + @"\report" + @"\" + fileName;
        }

        /// <summary>
        /// Replaces the catalog shared by all instances. If reading or parsing throws, the
        /// assignment does not happen, the previous catalog stays, and false is returned.
        /// </summary>
        public bool LoadConfig()
        {
            bool bRet = false;
            try
            {
                //读取目录json文件
                configJObject = JObject.Parse(File.ReadAllText(Path.Combine(GetRootPath(), configFileName)));
                bRet = configJObject != null;
            }
            catch
            {
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Writes the whole shared catalog as UTF-8 text, overwriting the file. Any exception,
        /// including a catalog that was never loaded, gives false.
        /// </summary>
        public bool SaveConfig()
        {
            bool bRet = false;
            try
            {
                string configPath = GetRootPath() + "\\" + configFileName;
                string json = configJObject.ToString();
                File.WriteAllText(configPath, json, Encoding.UTF8);
                bRet = true;
            }
            catch
            {
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// GetTest matches the test by its 名称 field, while the removal looks it up by property key,
        /// so both must equal testName. Parent is the JProperty, so Remove deletes the key and its
        /// value together.
        /// </summary>
        public bool DeleteTestType(string projectName, string testName)
        {
            bool bRet = false;

            JToken project = GetProject(projectName);
            if (project != null)
            {
                JToken test = GetTest(projectName, testName);
                if (test != null)
                {
                    project["试验"][testName].Parent.Remove();
                    bRet = true;
                }
            }

            return bRet;
        }

        public static int GetProjectNum()
        {
            return configJObject["项目设置"].Children().Count();
        }

        public static JToken GetProject(int projectIndex)
        {
            // Takes the property at projectIndex in 项目设置, and .First gives its value, the project
            // object. An index out of range throws.
            return (configJObject["项目设置"] as JObject).ToList<JToken>().ElementAt(projectIndex).First;
        }

        public static JToken GetProject(string projectName)
        {
            return configJObject["项目设置"][projectName];
        }

        public static string GetProjectName(int projectIndex)
        {
            // Returns the property key, whereas GetProjectName(JToken) reads the 名称 field. GetTest
            // matches on the key, so the two must agree for lookups to work.
            return ((JProperty)(configJObject["项目设置"] as JObject).ToList<JToken>().ElementAt(projectIndex)).Name;
        }

        public string GetProjectName(JToken project)
        {
            return (string)project["名称"];
        }

        public static int GetTestNum(JToken project)
        {
            return project["试验"].Children().Count();
        }

        public static JToken GetTest(JToken project, int testIndex)
        {
            return (project["试验"] as JObject).ToList<JToken>().ElementAt(testIndex).First;
        }

        /// <summary>
        /// Linear search: first the project by key, then the test by its 名称 field. Returns null
        /// when either one is not found.
        /// </summary>
        public static JToken GetTest(string projectName, string testName)
        {
            JToken projectSetting = null;
            JToken testTypeSetting = null;

            int projectNum = GetProjectNum();
            for (int i = 0; i < projectNum; i++)
            {
                if (GetProjectName(i) == projectName)
                {
                    projectSetting = GetProject(i);
                    break;
                }
            }
            if (projectSetting != null)
            {
                int testNum = GetTestNum(projectSetting);
                for (int j = 0; j < testNum; j++)
                {
                    if ((string)GetTest(projectSetting, j)["名称"] == testName)
                    {
                        testTypeSetting = GetTest(projectSetting, j);
                        break;
                    }
                }
            }

            return testTypeSetting;
        }

        /// <summary>
        /// Choices offered for a metric's decimal places, from 0 to 6.
        /// </summary>
        public static List<NameValuePair<short>> DeciPosItems = new List<NameValuePair<short>>()
        {
            new NameValuePair<short>("0", 0),
            new NameValuePair<short>("1", 1),
            new NameValuePair<short>("2", 2),
            new NameValuePair<short>("3", 3),
            new NameValuePair<short>("4", 4),
            new NameValuePair<short>("5", 5),
            new NameValuePair<short>("6", 6),
        };

        #endregion

        #region 实现接口 INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised only when a handler is attached; a null event is skipped.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }

        }
        #endregion

    }
}

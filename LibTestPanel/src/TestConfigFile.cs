/*
 * Reads a JSON test-definition file into one shared static JObject and answers lookups on it:
 * system settings, character and channel mapping tables, projects (keyed under "项目设置"), each
 * project's tests (keyed under "试验"), sample and project parameters, and each test's high- and
 * low-speed device blocks. The static constructor loads the file once; LoadServerConfigFile can
 * later replace the whole tree, and every accessor reads whatever tree is current.
 * CreateTestSetting ties the pieces together: it reads a test's init data and device blocks,
 * resolves them against the server's device lists, and builds a TestSetting through
 * TestSettingFactory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Script;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Every member reads the single static configJObject, so a call to LoadServerConfigFile
    /// changes the answers of all later calls, including index-based ones, because projects and
    /// tests are addressed by their position in the current tree.
    /// </summary>
    public class TestConfigFile
    {
        /// <summary>
        /// Default file name, used unless the app setting "SystemDefineFile" names another one; the
        /// name is resolved against the program's base directory in LoadConfig.
        /// </summary>
        private static string configFileName = "DAQTest.json";
        /// <summary>
        /// Holds the parsed tree; it stays null if the first load fails, and then every accessor
        /// that indexes it throws.
        /// </summary>
        private static JObject configJObject = null;

        /// <summary>
        /// Runs once before first use of the class, so the file name must be chosen before
        /// LoadConfig reads it.
        /// </summary>
        static TestConfigFile()
        {
            string loadConfigFile = ConfigurationManager.AppSettings["SystemDefineFile"];
            // A missing or empty app setting keeps the default "DAQTest.json".
            if (loadConfigFile != null && loadConfigFile.Length > 0)
            {
                configFileName = loadConfigFile;
            }

            LoadConfig();
        }

        /// <summary>
        ///     获取应用程序配置
        /// </summary>
        /// <returns></returns>
        public static JToken GetAppSetting()
        {
            // 定义项目表
            JToken appSetting = configJObject["系统设置"]["配置信息"]["应用程序"];

            // Returns null when "应用程序" is absent under "配置信息"; a missing "系统设置" or "配置信息" throws
            // instead, because the next index is applied to null.
            return appSetting;
        }

        /// <summary>
        ///     获取数据映射表
        /// </summary>
        public static void GetDataTransTables(out List<string> transChNameList, out List<string> transTbNameList, out List<NameValueTable> transTables)
        {
            // All three outputs are created up front, so callers get empty lists, never null, when
            // neither mapping section exists.
            transChNameList = new List<string>();
            transTbNameList = new List<string>();
            transTables = new List<NameValueTable>();

            // Each "字符映射表" entry becomes one NameValueTable named by "名字", filled with "字符"→"数值"
            // pairs from its "数据" array.
            if (configJObject["系统设置"]["字符映射表"] != null)
            {
                // 遍历每个数据表
                foreach (JToken tbToken in configJObject["系统设置"]["字符映射表"].ToObject<JArray>())
                {
                    NameValueTable table = new NameValueTable(tbToken["名字"].ToObject<string>());

                    // 遍历每个表的数据
                    foreach (JToken v in tbToken["数据"].ToObject<JArray>())
                    {
                        int val = v["数值"].ToObject<int>();
                        string name = v["字符"].ToObject<string>();
                        table.AddItem(name, val);
                    }
                    transTables.Add(table);
                }
            }

            // The two channel-mapping lists are filled in step, so index i of transChNameList and
            // transTbNameList form one pair: a channel name and the name of the character table it
            // uses, matched by name against transTables.
            if (configJObject["系统设置"]["通道映射表"] != null)
            {
                // 遍历每个数据表
                foreach (JToken tbToken in configJObject["系统设置"]["通道映射表"].ToObject<JArray>())
                {
                    string chName = tbToken["通道"].ToObject<string>();
                    string tableName = tbToken["字符表"].ToObject<string>();
                    transChNameList.Add(chName);
                    transTbNameList.Add(tableName);
                }
            }
        }


        /// <summary>
        ///     获取项目个数
        /// </summary>
        /// <returns></returns>
        public static int GetProjectNum()
        {
            // 定义项目表
            JToken projects = configJObject["项目设置"];

            // 遍历项目
            IEnumerable<JToken> pts = projects.Children();

            // Counts the properties of the "项目设置" object, i.e. the number of projects; the index
            // range for GetProject(int) and GetProjectName(int) is 0 to this count minus one.
            return pts.Count();
        }

        /// <summary>
        ///     根据项目序号获取项目
        /// </summary>
        /// <param name="projectIndex"></param>
        /// <returns></returns>
        public static JToken GetProject(int projectIndex)
        {
            // 定义项目表
            JToken projects = configJObject["项目设置"];

            // Each child of "项目设置" is a JProperty (project name → project object); .First returns
            // the property's value, the project object itself, in file order.
            return (projects.ToList())[projectIndex].First;
        }

        /// <summary>
        ///     根据项目名获取项目
        /// </summary>
        /// <param name="projectName"></param>
        /// <returns></returns>
        public static JToken GetProject(string projectName)
        {
            // Returns null when no project has that key.
            return configJObject["项目设置"][projectName];
        }
        /// <summary>
        ///     获取项目名字
        /// </summary>
        /// <param name="projectIndex"></param>
        /// <returns></returns>
        public static string GetProjectName(int projectIndex)
        {
            // 定义项目表
            JToken projects = configJObject["项目设置"];

            // The same positional lookup as GetProject(int), but returns the property key, which
            // is the name GetTest(string, string) matches against.
            return ((JProperty)((projects.ToList())[projectIndex])).Name;
        }

        /// <summary>
        ///     获取项目名字
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public string GetProjectName(JToken project)
        {
            // Reads the project object's own "名称" field, which can differ from the key
            // GetProjectName(int) returns.
            return (string)project["名称"];
        }

        /// <summary>
        ///     获取项目试验个数
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public static int GetTestNum(JToken project)
        {
            // 定义试验参数表
            JToken tests = project["试验"];

            // 遍历试验参数
            return tests.Children().Count();
        }

        /// <summary>
        ///     根据试验序号获取试验
        /// </summary>
        /// <param name="project">项目</param>
        /// <param name="testIndex">试验序号</param>
        /// <returns></returns>
        public static JToken GetTest(JToken project, int testIndex)
        {
            // 定义试验参数表
            JToken tests = project["试验"];

            // 获取当前试验
            JToken test = (tests.ToList())[testIndex].First;

            // As with projects, each child of "试验" is a JProperty and .First yields the test
            // object; tests are numbered in file order.
            return test;
        }

        /// <summary>
        ///     获取试验名字
        /// </summary>
        /// <param name="test">试验</param>
        /// <returns></returns>
        public static string GetTestName(JToken test)
        {
            // Reads the test object's "名称" field, the same value GetTest(string, string) compares
            // with testName.
            return test["名称"].Value<string>();
        }

        /// <summary>
        ///     获取试验所在项目的名字
        /// </summary>
        /// <param name="test">试验 (of GetTest or FindTest)</param>
        /// <returns>the project's key, as GetProjectName gives it and GetTest(projectName, testName) takes it</returns>
        public static string GetTestProjectName(JToken test)
        {
            // The test is the value of its entry under the project's "试验", the project the value of its entry under "项目设置".
            return ((JProperty)test.Parent.Parent.Parent.Parent.Parent).Name;
        }

        /// <summary>
        ///     获取样品参数表
        /// </summary>
        /// <param name="project"></param>
        /// <param name="sampleLevel"></param>
        /// <returns></returns>
        public static ObservableCollection<TestParamItem> GetSampleLevelTable(JToken project, int sampleLevel)
        {
            // 定义参数项
            ObservableCollection<TestParamItem> levelTable = new ObservableCollection<TestParamItem>();

            // 获取指定级别参数
            JToken jParamGroup = project["样品参数"]["参数组"].ToObject<JArray>()
                                   .Where(p => { return (p.Value<int>("样品级别")) == sampleLevel; }).FirstOrDefault();
            // Stays null unless a parameter group matched, so an unmatched level gives an empty
            // collection.
            JArray jParams = null;

            // FirstOrDefault takes the first group whose "样品级别" equals sampleLevel; later groups
            // with the same level are ignored.
            if (jParamGroup != null)
            {
                jParams = (jParamGroup["参数"]).ToObject<JArray>();
                if (jParams != null)
                {
                    // 转换到输出变量中
                    foreach (JToken token in jParams)
                    {
                        // Each parameter maps "名字", "值" and "单位" to one TestParamItem; absent keys
                        // give null strings.
                        levelTable.Add(new TestParamItem() { ParamName = token.Value<string>("名字"), ParamValue = token.Value<string>("值"), ParamUnit = token.Value<string>("单位") });
                    }
                }
            }

            return levelTable;
        }

        /// <summary>
        ///     获取产品参数表
        /// </summary>
        /// <param name="project">项目JSON对象</param>
        /// <returns></returns>
        public static ObservableCollection<ProjectParamItem> GetProjectParamTable(JToken project)
        {
            // 定义参数项
            ObservableCollection<ProjectParamItem> ProjectParameterTable = new ObservableCollection<ProjectParamItem>();

            // 获取指定级别参数
            if (project["项目参数"] != null)
            {
                // A project without "项目参数" returns an empty collection rather than null.
                JArray jParams = (project["项目参数"]).ToObject<JArray>();
                if (jParams != null)
                {
                    // 转换到输出变量中
                    foreach (JToken token in jParams)
                    {
                        // "顺序" and "显示" are read as int and bool, so an absent key yields 0 and
                        // false.
                        ProjectParameterTable.Add(new ProjectParamItem()
                        {
                            ParamName = token.Value<string>("名字"),
                            ParamValue = token.Value<string>("值"),
                            ParamOrder = token.Value<int>("顺序"),
                            ParamVisible = token.Value<bool>("显示")
                        });
                    }
                }
            }

            return ProjectParameterTable;
        }

        /// <summary>
        ///     获取样品级别
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public static List<string> GetSampleLevels(JToken project)
        {
            // Each level is converted with ToString, so a numeric level such as 2 comes out as
            // "2".
            JArray jSampleLevels = project["样品参数"]["样品级别"].ToObject<JArray>();

            List<string> strLevels = new List<string>();
            foreach (JToken jLevel in jSampleLevels)
            {
                strLevels.Add(jLevel.ToString());
            }

            return strLevels;
        }

        /// <summary>
        ///     获取样品类别
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public static List<string> GetSampleTypes(JToken project)
        {
            // Same conversion as GetSampleLevels, over the "样品类型" array.
            JArray jSampleTyps = project["样品参数"]["样品类型"].ToObject<JArray>();

            List<string> strLevels = new List<string>();
            foreach (JToken jType in jSampleTyps)
            {
                strLevels.Add(jType.ToString());
            }

            return strLevels;
        }

        /// <summary>
        ///     是否隐藏样品参数
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public static bool HideSampleParameters(JToken project)
        {
            // A project without "隐藏样品参数" shows its sample parameters (false).
            bool hideParameters = false;
            JToken hideParaToken = project["隐藏样品参数"];
            if (hideParaToken != null)
            {
                hideParameters = hideParaToken.Value<bool>();
            }

            return hideParameters;
        }

        /// <summary>
        ///     根据试验的项目名和试验名获取试验JSON对象
        /// </summary>
        /// <param name="projectName">指定的项目名</param>
        /// <param name="testName">指定的试验名</param>
        /// <returns></returns>
        public static JToken GetTest(string projectName, string testName)
        {
            // Linear search: the first project whose key equals projectName, then the first test
            // in it whose "名称" equals testName; the loops stop as soon as a match is set.
            int projectNum = TestConfigFile.GetProjectNum();
            JToken targetProject = null;
            JToken targetTest = null;

            for (int imporj = 0; imporj < projectNum && targetProject == null; imporj++)
            {
                if (TestConfigFile.GetProjectName(imporj) == projectName)
                {
                    targetProject = TestConfigFile.GetProject(imporj);
                }
            }

            if (targetProject != null)
            {
                int testNum = TestConfigFile.GetTestNum(targetProject);
                for (int j = 0; j < testNum && targetTest == null; j++)
                {
                    if ((string)TestConfigFile.GetTest(targetProject, j)["名称"] == testName)
                    {
                        targetTest = TestConfigFile.GetTest(targetProject, j);
                    }
                }
            }

            // Null when either the project or the test is not found.
            return targetTest;
        }

        /// <summary>
        ///     获取试验初始化数据
        /// </summary>
        /// <param name="project">项目JSON对象</param>
        /// <param name="testIndex">指定的试验序数</param>
        /// <returns></returns>
        public static JToken GetTestInitData(JToken project, int testIndex)
        {
            // 获取指定试验
            JToken test = GetTest(project, testIndex);

            // Resolves the test by position, then defers to the overload that takes the test
            // object.
            return GetTestInitData(test);
        }

        /// <summary>
        ///     获取试验初始化数据
        /// </summary>
        /// <param name="test">试验JSON对象</param>
        /// <returns></returns>
        public static JToken GetTestInitData(JToken test)
        {
            // Returns the live "初始数据" node, not a copy; CreateTestSetting clones it before
            // editing.
            return test["初始数据"];
        }

        /// <summary>
        ///     找到试验
        /// </summary>
        /// <param name="className">类名</param>
        /// <returns></returns>
        public static JToken FindTest(string className)
        {
            // Walks every project and every test in file order and returns the first test whose
            // "类名" equals className; null if none matches.
            JToken findTest = null;
            int projNum = TestConfigFile.GetProjectNum();
            for (int projIndex = 0; findTest == null && projIndex < projNum; projIndex++)
            {
                JToken project = TestConfigFile.GetProject(projIndex);
                int testNum = TestConfigFile.GetTestNum(project);

                for (int testIndex = 0; findTest == null && testIndex < testNum; testIndex++)
                {
                    JToken test = TestConfigFile.GetTest(project, testIndex);
                    // A test without "类名" throws here, since Value<string> is applied to a null
                    // token.
                    if (test["类名"].Value<string>() == className)
                    {
                        findTest = test;
                    }
                }
            }

            return findTest;
        }

        /// <summary>
        ///     试验是否有低速设备配制
        /// </summary>
        /// <param name="test"></param>
        /// <returns></returns>
        public static bool IsTestHasLowSpeedDevice(JToken test)
        {
            // Only presence is checked; the block's contents are read by
            // GetTestLowSpeedDeviceSetting.
            return test["初始数据"]["低速采集设备"] != null;
        }

        /// <summary>
        ///     试验是否有高速设备配制
        /// </summary>
        /// <param name="test"></param>
        /// <returns></returns>
        public static bool IsTestHasHighSpeedDevice(JToken test)
        {
            return test["初始数据"]["高速采集设备"] != null;
        }

        /// <summary>
        ///     找到试验(示波器)
        /// </summary>
        /// <param name="test">试验</param>
        /// <param name="device">设备设置</param>
        /// <returns></returns>
        public static bool GetTestHighSpeedDeviceSetting(JToken test, out InitDeviceSetting device)
        {
            // True only when the "高速采集设备" block exists; its "类型" and "名字" are optional and stay ""
            // when absent.
            bool ret = false;
            device = null;

            JToken devicesVal = test["初始数据"]["高速采集设备"];
            if (devicesVal != null)
            {
                device = new InitDeviceSetting();

                JToken devicetTypeVal = devicesVal["类型"];
                if (devicetTypeVal != null)
                {
                    device.deviceType = devicetTypeVal.Value<string>();
                }

                JToken devicetNameVal = devicesVal["名字"];
                if (devicetNameVal != null)
                {
                    device.deviceName = devicetNameVal.Value<string>();
                }

                ret = true;
            }

            return ret;
        }

        /// <summary>
        ///     找到试验（数据采集）
        /// </summary>
        /// <param name="test"></param>
        /// <returns></returns>
        public static bool GetTestLowSpeedDeviceSetting(JToken test, out InitDeviceSetting device)
        {
            // True only when the "低速采集设备" block exists; the device then carries the sampling
            // interval and the channel groups read below.
            bool ret = false;
            device = null;

            JToken devicesVal = test["初始数据"]["低速采集设备"];
            if (devicesVal != null)
            {
                device = new InitDeviceSetting();

                JToken devicetTimeVal = devicesVal["采集周期"];
                if (devicetTimeVal != null)
                {
                    // Without "采集周期" the interval keeps its field default of 1.
                    device.interval = devicetTimeVal.Value<double>();
                }

                // 从配置文件中提取采集组数据
                JArray groupNamesVal = (JArray)devicesVal["采集组名"];
                // "采集组" is an array of groups, each an array of channel arrays; "采集组名" optionally
                // gives one name per group by the same index.
                JArray chGroupsVal = (JArray)devicesVal["采集组"];

                for (int iCollectionGroups = 0; chGroupsVal != null && iCollectionGroups < chGroupsVal.Count; iCollectionGroups++)
                {
                    InitGroupSetting groupSetting = new InitGroupSetting();

                    // 取组名
                    if (groupNamesVal != null && iCollectionGroups < groupNamesVal.Count)
                    {
                        groupSetting.groupName = groupNamesVal[iCollectionGroups].Value<string>();
                    }
                    else
                    {
                        // Groups without a name get a two-digit, one-based default: index 0
                        // becomes "Group01", index 11 becomes "Group12".
                        groupSetting.groupName = string.Format("Group{0:00}", iCollectionGroups + 1);
                    }

                    // 取组里的通道
                    JArray chListVal = (JArray)chGroupsVal[iCollectionGroups];
                    for (int ich = 0; chListVal != null && ich < chListVal.Count; ich++)
                    {
                        // Each channel is a positional array: type, device name, channel number
                        // and channel name are required (indices 0–3); indices 4–15 are optional
                        // and fall back to the values shown when the array is shorter, e.g. a
                        // 6-element array sets predictConfig and range but keeps min 1.0, max 0, A
                        // 1.0, B 0 and no alarms.
                        JArray chValue = (JArray)chListVal[ich];
                        InitChSetting ch = new InitChSetting()
                        {
                            deviceType = (string)chValue[0],
                            deviceName = (string)chValue[1],
                            chNo = (string)chValue[2],
                            chName = (string)chValue[3],
                            predictConfig = chValue.Count > 4 ? (string)chValue[4] : "",
                            range = chValue.Count > 5 ? (bool)chValue[5] : false,
                            min = chValue.Count > 6 ? (double)chValue[6] : 1.0,
                            max = chValue.Count > 7 ? (double)chValue[7] : 0,
                            scaling = chValue.Count > 8 ? (bool)chValue[8] : false,
                            A = chValue.Count > 9 ? (double)chValue[9] : 1.0,
                            B = chValue.Count > 10 ? (double)chValue[10] : 0,
                            alarmType01 = chValue.Count > 11 ? (int)chValue[11] : 0,
                            alarmValue01 = chValue.Count > 12 ? (double)chValue[12] : 0,
                            alarmType02 = chValue.Count > 13 ? (int)chValue[13] : 0,
                            alarmValue02 = chValue.Count > 14 ? (double)chValue[14] : 0,
                            unit = chValue.Count > 15 ? (string)chValue[15] : string.Empty
                        };

                        groupSetting.channels.Add(ch);
                    }

                    device.groups.Add(groupSetting);
                }

                ret = true;
            }

            return ret;
        }

        /// <summary>
        ///     创建试验设置
        /// </summary>
        /// <param name="serverDataModel"></param>
        /// <param name="projectNode"></param>
        /// <param name="projectSetting"></param>
        /// <param name="node"></param>
        /// <param name="testJObject"></param>
        /// <param name="orderNo"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        public static bool CreateTestSetting(IServerDataModel serverDataModel, TestNode projectNode, TestSetting projectSetting, Node node, JToken testJObject, long orderNo, out TestSetting setting)
        {
            // Overload without sample-level data, so no "$name$" placeholders in the test's
            // parameters are replaced.
            return CreateTestSetting(serverDataModel, projectNode, projectSetting, node, testJObject, orderNo, null, out setting);
        }

        /// <summary>
        ///     创建试验设置
        /// </summary>
        /// <param name="serverDataModel"></param>
        /// <param name="projectNode"></param>
        /// <param name="projectSetting"></param>
        /// <param name="node"></param>
        /// <param name="testJObject"></param>
        /// <param name="orderNo"></param>
        /// <param name="sampleLevelData"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        public static bool CreateTestSetting(IServerDataModel serverDataModel, TestNode projectNode, TestSetting projectSetting, Node node, JToken testJObject, long orderNo, ObservableCollection<TestParamItem> sampleLevelData, out TestSetting setting)
        {
            // setting stays null and the method returns false when TestSettingFactory does not
            // create a test.
            setting = null;
            bool ret = false;

            // 提取试验名称
            string testName = ((JToken)testJObject["名称"]).ToString();

            // 提取试验类型
            string classname = ((JToken)testJObject["类名"]).ToString();

            // 提取试验初始化
            JToken test = GetTestInitData(testJObject).DeepClone();

            // 获取高速设备信息
            InitDeviceSetting osciDevice;
            bool osciDeviceOK = GetTestHighSpeedDeviceSetting(testJObject, out osciDevice);

            // ext and the first ID in devIdList come only from a matched oscilloscope device;
            // otherwise ext stays null for the factory.
            byte[] ext = null;
            List<long> devIdList = new List<long>();
            if (osciDeviceOK && osciDevice != null)
            {
                // A block with both type and name empty is skipped, since FindOsciDevice would
                // compare against an empty type name.
                if (osciDevice.deviceName.Length > 0 || osciDevice.deviceType.Length > 0)
                {
                    DeviceSetting device = null;
                    FindOsciDevice(serverDataModel, osciDevice.deviceType, osciDevice.deviceName, out device);
                    if (device != null)
                    {
                        ext = device.ext;
                        devIdList.Add(device.ID);
                    }
                }
            }

            // 获取低速设备信息
            InitDeviceSetting lowDevice;
            bool lowDeviceOK = GetTestLowSpeedDeviceSetting(testJObject, out lowDevice);

            // 将样品参数替换参数
            if (sampleLevelData != null && test["参数"] != null)
            {
                JArray jParams = (test["参数"]).ToObject<JArray>();
                foreach (JToken token in jParams)
                {
                    string paraVal = token.Value<string>("值");
                    // A value written as "$name$" is a placeholder: e.g. "$电压$" is trimmed to "电压"
                    // and replaced by that sample parameter's value, or by an empty string when no
                    // parameter has that name; other values are kept.
                    if ((paraVal.IndexOf("$") == 0) && (paraVal.LastIndexOf("$") == (paraVal.Length - 1)))
                    {
                        paraVal = paraVal.TrimStart(new char[] { '$' });
                        paraVal = paraVal.TrimEnd(new char[] { '$' });
                        TestParamItem param = sampleLevelData.Where(p => { return p.ParamName.Equals(paraVal); }).FirstOrDefault();

                        if (param != null)
                        {
                            token["值"] = param.ParamValue;
                        }
                        else
                        {
                            token["值"] = String.Empty;
                        }
                    }
                }

                // Writes the edited array back into the cloned init data so the substitutions
                // reach the factory call.
                test["参数"] = jParams;
            }

            // 创建试验对象
            ITestExtendable testExt = TestSettingFactory.CreateTestSetting(classname, test, ext);

            if (testExt != null)
            {
                // The base temperature is set before GetCompleteSetting so it is part of the
                // setting that call produces.
                if (testExt is TempUpTestSetting)
                {
                    ((TempUpTestSetting)testExt).BaseTemperature = serverDataModel.SystemSetting.DefaultBaseTemperature;
                }

                // 获取完整的试验设置
                setting = testExt.GetCompleteSetting();

                // 设置全局信息
                setting.ID = node.ID;
                // Identity and tree position come from the node, not from the JSON, so the same
                // test definition can back several nodes.
                setting.Type = node.Type;
                setting.ParentID = node.ParentID;
                setting.ParentType = node.ParentType;
                setting.DisplayName = node.DisplayName;
                setting.Name = node.Name;
                setting.CreateTime = node.CreateTime;
                setting.UpdateTime = node.UpdateTime;
                setting.OwnerID = node.OwnerID;
                setting.AccessableUserIDs.Add(User.AllUserID);
                setting.ClassName = classname;
                // The inner name combines the project's inner name with this test's "名称".
                setting.InnerName = TestSetting.MakeInnerName(projectSetting.InnerName, testName);
                setting.OrderNo = orderNo;
                if (testJObject["演算"] != null)
                {
                    // The optional "演算" block is stored compactly as JSON text in Ext01.
                    setting.Ext01 = testJObject["演算"].ToString(Formatting.None);
                }

                // Ext05 extends the project's Ext05 with this node's name.
                setting.Ext05 = TestSetting.JoinSettingParam(projectSetting.Ext05, node.Name);

                // 其他状态信息
                setting.Status = TestRunStatus.BEFORETEST;

                if (testExt is TempUpTestSetting)
                {
                    // Default interval: the system default for temperature-rise tests, 0 for
                    // others; a low-speed device block overrides it just below.
                    setting.Interval = serverDataModel.SystemSetting.DefaultInterval;
                }
                else
                {
                    setting.Interval = 0;
                }

                // Sample number and product type are inherited from the project node.
                setting.SampleNo = projectNode.TestSampleNo;
                setting.ProductType = projectNode.TestProductType;

                // 如果有低速采集设备
                if (lowDeviceOK && lowDevice != null)
                {
                    // 采集时间间隔
                    setting.Interval = lowDevice.interval;

                    // 创建分组
                    for (int i = 0; i < lowDevice.groups.Count; i++)
                    {
                        // Groups created by GetCompleteSetting are reused and renamed; new ones
                        // are appended only when the configuration lists more groups than already
                        // exist.
                        if (setting.Groups.Count < (i + 1))
                        {
                            setting.Groups.Add(new TestGroupSetting());
                        }

                        // 设置组属性
                        InitGroupSetting groupSetting = lowDevice.groups[i];
                        setting.Groups[i].Name = groupSetting.groupName;

                        // 增加通道
                        for (int k = 0; k < groupSetting.channels.Count; k++)
                        {
                            InitChSetting chSetting = groupSetting.channels[k];
                            DeviceChannelSetting devCh;
                            // Channels that cannot be matched to a server device channel are
                            // skipped silently, so a group can end up with fewer channels than
                            // configured.
                            FindDeviceChannel(serverDataModel, chSetting, out devCh);
                            if (devCh != null)
                            {
                                setting.Groups[i].Channels.Add(new TestChannelSetting()
                                { Name = chSetting.chName, Channel = devCh, DevID = devCh.DevID, DevChID = devCh.ID, PredictConfig = chSetting.predictConfig, Scaling = chSetting.scaling, A = chSetting.A, B = chSetting.B });

                                // 如果需要设置量程
                                if (chSetting.range)
                                {
                                    // 设置通道量程
                                    devCh.Channel.min = chSetting.min;
                                    // The configured range is written into the shared device
                                    // channel object found in the server model, not into a copy
                                    // held by this setting.
                                    devCh.Channel.rangeMin = chSetting.min;
                                    devCh.Channel.origMin = chSetting.min;
                                    devCh.Channel.max = chSetting.max;
                                    devCh.Channel.rangeMax = chSetting.max;
                                    devCh.Channel.origMax = chSetting.max;
                                }

                                // 设置通道报警
                                if (chSetting.alarmType01 > 0)
                                {
                                    // An alarm type of 0 or below leaves the channel's existing
                                    // alarm slot as it is; slots 0 and 1 map to the first and
                                    // second configured alarm.
                                    devCh.Channel.alarmTypes[0] = (short)chSetting.alarmType01;
                                    devCh.Channel.alarmValues[0] = chSetting.alarmValue01;
                                }
                                if (chSetting.alarmType02 > 0)
                                {
                                    devCh.Channel.alarmTypes[1] = (short)chSetting.alarmType02;
                                    devCh.Channel.alarmValues[1] = chSetting.alarmValue02;
                                }

                                if (!string.IsNullOrEmpty(chSetting.unit))
                                {
                                    devCh.Channel.unit = chSetting.unit;
                                }

                                // Each device ID is recorded once, after the oscilloscope's ID
                                // when one was found.
                                if (!devIdList.Contains(devCh.DevID))
                                {
                                    devIdList.Add(devCh.DevID);
                                }
                            }
                        }
                    }
                }

                // 更新使用到的设备ID列表
                setting.UpdateDeviceIdList(devIdList);

                // Reported true once a setting is built, even when some channels or devices could
                // not be matched.
                ret = true;
            }

            return ret;
        }

        /// <summary>
        ///     加载服务器配置文件
        /// </summary>
        /// <param name="json"></param>
        public static void LoadServerConfigFile(string json)
        {
            // A parse failure is swallowed and the previous configuration stays in place; only a
            // successfully parsed object replaces configJObject.
            JObject newObj = null;

            try
            {
                newObj = JObject.Parse(json);
            }
            catch
            {
            }
            finally
            {
                if (newObj != null)
                {
                    configJObject = newObj;
                }
            }
        }

        /// <summary>
        ///     获取本地配置文件
        /// </summary>
        /// <returns></returns>
        public static string GetLocalConfigFile()
        {
            // Serialises the current tree, which after LoadServerConfigFile is the server's
            // configuration, not the file on disk.
            return configJObject.ToString();
        }

        /// <summary>
        ///     加载初始化配置文件
        /// </summary>
        public static void LoadConfig()
        {
            // Any read or parse failure is swallowed, leaving configJObject at its previous value
            // (null on the first load from the static constructor).
            try
            {
                // The file is resolved against the program's folder (under Mono the process's
                // main module is the runtime, not the program), not the working directory.
                configJObject = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFileName)));
            }
            catch
            {
            }
        }

        /// <summary>
        ///     查找通道
        /// </summary>
        /// <param name="serverDataModel"></param>
        /// <param name="chSetting"></param>
        /// <param name="devCh"></param>
        private static void FindDeviceChannel(IServerDataModel serverDataModel, InitChSetting chSetting, out DeviceChannelSetting devCh)
        {
            // devCh stays null when no device or channel matches.
            devCh = null;

            DeviceSetting dev = null;
            // A non-empty device name wins; otherwise the first device whose numeric DeviceType
            // maps to the configured type name is taken.
            if (chSetting.deviceName.Length > 0)
            {
                dev = serverDataModel.DeviceList.Where(d => { return d.Name == chSetting.deviceName; }).FirstOrDefault();
            }
            else
            {
                // DeviceType is parsed with int.Parse, so a non-numeric type in the device list
                // throws here.
                dev = serverDataModel.DeviceList.Where(d => { return (DeviceHelper.GetDeviceTypeName(int.Parse(d.DeviceType)) == chSetting.deviceType); }).FirstOrDefault();
            }

            if (dev != null)
            {
                // Channels are matched by number, compared as text, when a number is configured,
                // else by their tagComment against the channel name.
                if (chSetting.chNo.Length > 0)
                {
                    // 查找通道号
                    devCh = dev.Channels.Where(c => { return c.Channel.no.ToString() == chSetting.chNo; }).FirstOrDefault();
                }
                else
                {
                    // 查找通道名
                    devCh = dev.Channels.Where(c => { return c.Channel.tagComment == chSetting.chName; }).FirstOrDefault();
                }
            }
        }

        /// <summary>
        ///     查找设备(示波器)
        /// </summary>
        /// <param name="serverDataModel"></param>
        /// <param name="devType"></param>
        /// <param name="devName"></param>
        /// <param name="dev"></param>
        private static void FindOsciDevice(IServerDataModel serverDataModel, string devType, string devName, out DeviceSetting dev)
        {
            // Same name-first, type-second rule as FindDeviceChannel, applied to the oscilloscope
            // list.
            dev = null;

            if (devName.Length > 0)
            {
                dev = serverDataModel.OsciloscopeDeviceList.Where(d => { return d.Name == devName; }).FirstOrDefault();
            }
            else
            {
                dev = serverDataModel.OsciloscopeDeviceList.Where(d => { return (DeviceHelper.GetDeviceTypeName(int.Parse(d.DeviceType)) == devType); }).FirstOrDefault();
            }
        }
    }

    /// <summary>
    ///     试验设备设置
    /// </summary>
    public class InitDeviceSetting
    {
        /// <summary>
        /// Filled by GetTestHighSpeedDeviceSetting (type and name) or GetTestLowSpeedDeviceSetting
        /// (interval and groups); interval defaults to 1 when "采集周期" is absent.
        /// </summary>
        public string deviceType = "";
        public string deviceName = "";
        public double interval = 1;
        public List<InitGroupSetting> groups = new List<InitGroupSetting>();
    }

    /// <summary>
    ///     试验分组设置
    /// </summary>
    public class InitGroupSetting
    {
        /// <summary>
        /// One acquisition group: its name and the channels read from one "采集组" entry, in order.
        /// </summary>
        public string groupName = "";
        public List<InitChSetting> channels = new List<InitChSetting>();
    }

    /// <summary>
    ///     试验通道设置
    /// </summary>
    public class InitChSetting
    {
        /// <summary>
        /// The object initializer in GetTestLowSpeedDeviceSetting assigns every field, with its own
        /// fallbacks, so these field initializers do not apply to channels read there.
        /// </summary>
        public string deviceType = "";
        public string deviceName = "";
        public string chNo = "";
        public string chName = "";
        public string predictConfig = "";
        /// <summary>
        /// When range is true, CreateTestSetting copies min and max into the device channel's range
        /// fields.
        /// </summary>
        public bool range;
        public double min;
        public double max = 100;
        /// <summary>
        /// scaling, A and B are passed to TestChannelSetting unchanged.
        /// </summary>
        public bool scaling;
        public double A = 1.0;
        public double B;
        /// <summary>
        /// An alarm type above 0 makes CreateTestSetting write the matching value into that alarm
        /// slot of the device channel.
        /// </summary>
        public int alarmType01;
        public double alarmValue01;
        public int alarmType02;
        public double alarmValue02;
        public string unit;
    }
}

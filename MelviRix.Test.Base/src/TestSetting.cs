/*
 * Holds the full description of one test run (product and sample metadata, timing, status, channel
 * groups and extension fields) and turns it into and out of a flat binary record.
 * GetTestSettingBytes and ParseTestSetting define that record, and file save, file load and
 * CloneTest all go through this pair, so a field added to one must be added to the other at the
 * same position. Measurement channels are reached through Groups, while math channels live as a
 * serialized MathConfig in Ext01 and are numbered after all measurement channels. Further helpers
 * build storage paths and file names from RefID, ParentID, Ext05 and StartTime, match test
 * channels to device lists, and read or rewrite per-channel prediction settings. BenchSetting is a
 * small separate Node with a comment and a terminal list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.IO;
using System.Configuration;

using MelviRix.Math;
using MelviRix.Data;
using MelviRix.Data.Core;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// The constructor keeps every string property non-null because the binary writer writes most
    /// of them directly; when saving, only Ext01 to Ext05 are checked for null.
    /// </summary>
    public class TestSetting : Node
    {
        public string Category {get;set;}
        public string ProductName { get; set; }
        public string ProductType { get; set; }
        public string ProductCategory { get; set; }
        public string SampleNo { get; set; }
        public string ProductNo { get; set; }
        public string FileNo { get; set; }
        public string ProjectNo { get; set; }
        public string Tester { get; set; }
        public string Confirmor { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Stores the serialized math-channel configuration. GetTestMathConfig parses it afresh on
        /// every call and SetTestMathConfig replaces it, so editing a returned MathConfig has no
        /// effect until it is written back.
        /// </summary>
        public string Ext01 { get; set; }
        public string Ext02 { get; set; }
        public string Ext03 { get; set; }
        public string Ext04 { get; set; }
        /// <summary>
        /// MakeRelativeFilePath reads this as at least two '|'-separated segments that name two
        /// directory levels, except for Type 4, where the whole string is used.
        /// </summary>
        public string Ext05 { get; set; }
        /// <summary>
        /// Holds either "project|test" or a bare project type name; MakeInnerName builds it and
        /// GetTestTypeInfo takes it apart.
        /// </summary>
        public string InnerName { get; set; }
        public string ClassName { get; set; }
        [Obsolete("Direct parse/format DeviceIDs is obsolete(2024.6.19). Use GetDeviceIdList() and UpdateDeviceIdList() instead.")]
        public string DeviceIDs { get; set; }
        public string ProductMark { get; set; }
        public string ClientCompanyName { get; set; }
        public string MakerName { get; set; }
        public string TestCategory { get; set; }
        public string SampleSource { get; set; }
        public string SampleNum { get; set; }
        public DateTime SampleDate { get; set; }
        public DateTime ProductDate { get; set; }
        public DateTime SampleGotDate { get; set; }
        public string SampleStatus { get; set; }
        public string SamplePlan { get; set; }
        public string TestRule { get; set; }
        public string TestLocation { get; set; }
        public string ReportNo { get; set; }
        public string AmbientTemperture { get; set; }
        public string AmbientHumidity { get; set; }
        /// <summary>
        /// Saved as its Int32 value, so renumbering TestRunStatus members changes how existing
        /// saved records are read.
        /// </summary>
        public TestRunStatus Status { get; set; }
        /// <summary>
        /// Defaults to 5 and is saved as a double; no unit is applied anywhere in this class.
        /// </summary>
        public double Interval { get; set; }
        /// <summary>
        /// The order of groups, and of channels inside each group, fixes every measurement
        /// channel's global index. GetGroupStartChannelIndex, GetMeasChNum and the math-tag
        /// numbering all depend on that order.
        /// </summary>
        public ObservableCollection<TestGroupSetting> Groups { get; set; }
        /// <summary>
        /// Written as the very last bytes of the binary record with no length, so the parser takes
        /// whatever follows the user ID list. A null value comes back from a round trip as an empty
        /// array.
        /// </summary>
        public byte[] ExtSetting { get; set; }

        /// <summary>
        /// Empty strings rather than null matter here, because BinaryWriter.Write(string) throws on
        /// null and GetTestSettingBytes writes every string except the Ext fields without a check.
        /// Dates start at DateTime.MinValue, which the writer formats as text and
        /// Convert.ToDateTime reads back.
        /// </summary>
        public TestSetting() : base()
        {
            Name = "Test";
            Category = "";
            ProductName = "";
            ProductType = "";
            ProductCategory = "";
            SampleNo = "";
            ProductNo = "";
            FileNo = "";
            ProjectNo = "";
            Tester = "";
            Confirmor = "";
            StartTime = DateTime.MinValue;
            EndTime = DateTime.MinValue;
            Comment = "";
            Ext01 = "";
            Ext02 = "";
            Ext03 = "";
            Ext04 = "";
            Ext05 = "";
            InnerName = "";
            ClassName = "";
            DeviceIDs = "";
            ProductMark = "";
            ClientCompanyName = "";
            MakerName = "";
            TestCategory = "";
            SampleSource = "";
            SampleNum = "";
            SampleDate = DateTime.MinValue;
            ProductDate = DateTime.MinValue;
            SampleGotDate = DateTime.MinValue;
            SampleStatus = "";
            SamplePlan = "";
            TestRule = "";
            TestLocation = "";
            ReportNo = "";
            AmbientTemperture = "";
            AmbientHumidity = "";
            Status = TestRunStatus.None;
            Interval = 5;
            Groups = new ObservableCollection<TestGroupSetting>();
            ExtSetting = null;
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file. The record is written as raw bytes with no
        /// extra length prefix, so LoadFromBinaryFile can treat the whole file as one record.
        /// </summary>
        public void SaveToBinaryFile(string path)
        {
            FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8);

            bw.Write(GetTestSettingBytes());

            // Closing the writer first flushes its buffered bytes into the stream before the
            // stream itself is closed.
            bw.Close();
            fs.Close();
        }
        /// <summary>
        /// Reads the whole file into memory and hands it to ParseTestSetting. A record whose
        /// leading version tag is not 0 yields a default-constructed TestSetting rather than an
        /// error.
        /// </summary>
        public static TestSetting LoadFromBinaryFile(string path)
        {
            TestSetting testSetting = null;

            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);

            // The int cast limits a readable file to int.MaxValue bytes.
            byte[] testBytes = br.ReadBytes((int)fs.Length);
            fs.Close();
            testSetting = ParseTestSetting(testBytes);

            return testSetting;
        }

        /// <summary>
        /// Identical to CloneTest; a project and a test are copied the same way.
        /// </summary>
        public TestSetting CloneProject()
        {
            return CloneTest();
        }
        /// <summary>
        /// Makes a deep copy by serializing to bytes and parsing them back, so groups and channels
        /// become new objects. The copy follows the format's rules: empty Ext01 to Ext05 come back
        /// as null, a null ExtSetting comes back as an empty array, and times written with six
        /// fractional digits lose the seventh tick digit.
        /// </summary>
        public TestSetting CloneTest()
        {
            TestSetting t = this;
            byte[] bytes = t.GetTestSettingBytes();
            TestSetting newTest = ParseTestSetting(bytes);
            return newTest;
        }

        /// <summary>
        /// Sums the channel counts of all earlier groups. Example: groups with 3, 5 and 2 channels
        /// give 0 for group 0, 3 for group 1 and 8 for group 2. An index below 0, or at or above
        /// Groups.Count, gives -1.
        /// </summary>
        public int GetGroupStartChannelIndex(int groupIndex)
        {
            int chIndex = 0;
            if (groupIndex < 0 || groupIndex >= Groups.Count)
                chIndex = -1;
            else
            {
                for (int i = 0; i < groupIndex; i++)
                {
                    chIndex += Groups[i].Channels.Count;
                }
            }

            return chIndex;
        }

        /// <summary>
        /// Splits on '|' with no options, so empty segments are kept: "a||b" gives three parts.
        /// param must not be null.
        /// </summary>
        public static string[] SplitSettingParam(string param)
        {
            return param.Split('|');
        }
        /// <summary>
        /// Acts as the inverse of SplitSettingParam only when no part already contains '|'.
        /// </summary>
        public static string JoinSettingParam(params string[] paramList)
        {
            return string.Join("|", paramList);
        }
        /// <summary>
        /// Example: "Proj" and "Temp" give "Proj|Temp", which GetTestTypeInfo splits back into the
        /// two names.
        /// </summary>
        public static string MakeInnerName(string projectTypeName, string testTypeName)
        {
            return JoinSettingParam(projectTypeName, testTypeName);
        }
        /// <summary>
        /// 获取测试工程的试验信息
        /// </summary>
        /// <param name="projectTypeName">测试工程类型名</param>
        /// <param name="testTypeName">测试类型名</param>
        /// <returns>布尔值，解析出类型信息返回 true，否则返回 false</returns>
        public bool GetTestTypeInfo(out string projectTypeName, out string testTypeName)
        {
            // Applies the static parser to this test's own InnerName.
            return GetTestTypeInfo(this.InnerName, out  projectTypeName, out  testTypeName);
        }
        /// <summary>
        /// Two segments fill both names, and one segment is taken as a test project and fills only
        /// projectTypeName. Any other count, or a null or empty name, returns false with both
        /// outputs null. Example: "A|B|C" gives three parts and returns false, while "A|" gives "A"
        /// and an empty test name and returns true.
        /// </summary>
        public static bool GetTestTypeInfo(string testInnerName, out string projectTypeName, out string testTypeName)
        {
            bool hasTestType = false;
            projectTypeName = null;
            testTypeName = null;
            if (!string.IsNullOrEmpty(testInnerName))
            {
                //记录字符串的个数
                string[] innerNameSegs = TestSetting.SplitSettingParam(testInnerName);
                if (innerNameSegs.Length == 2)
                {
                    projectTypeName = innerNameSegs[0];
                    testTypeName = innerNameSegs[1];
                    hasTestType = true;
                }
                else
                {
                    //如果是单个，说明是测试工程
                    if (innerNameSegs.Length == 1)
                    {
                        projectTypeName = innerNameSegs[0];
                        hasTestType = true;
                    }
                }
            }

            return hasTestType;
        }

        //获取文件相对路径
        public string MakeRelativeFilePath()
        {
            // Read from the application configuration on every call; a missing key gives null,
            // which falls through to the non-UL layout.
            string productMode = ConfigurationManager.AppSettings["ProductMode"];
            string absPath = "";
            if (Type == 4)//简易测试
                absPath = string.Format("/{0}_{1}/", this.Ext05, this.RefID);
            else
            {
                // In the UL layout the same folders are nested under StartTime's year, padded to
                // four digits, and month, padded to two, such as "/YYYY/MM/P_12/T_34/".
                if (productMode == "UL")
                {
                    string[] segs = SplitSettingParam(this.Ext05);
                    absPath = string.Format("/{0:D04}/{1:D02}/{2}_{3}/{4}_{5}/",
                        this.StartTime .Year ,
        this .StartTime.Month ,
                        segs[0], System.Math.Abs(this.ParentID), segs[1], this.RefID);
                }
                else
                {
                    string[] segs = SplitSettingParam(this.Ext05);
                    absPath = string.Format("/{0}_{1}/{2}_{3}/", segs[0], System.Math.Abs(this.ParentID), segs[1], this.RefID);
                }
            }

            return absPath;
        }

        //趋势文件
        public string MakeTrendDataFileName()
        {
            // RefID 34 gives "TrendDataFile_34_" followed by StartTime as yyyyMMddHHmmss and
            // ".ptf". Because the start time is part of the name, changing StartTime after files
            // are written changes which file these methods point to.
            return string.Format("{0}_{1}_{2}.ptf", "TrendDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"));
        }
        public string MakeTrendDataFilePath()
        {
            // Same name as MakeTrendDataFileName, placed after MakeRelativeFilePath.
            return string.Format("{0}{1}_{2}_{3}.ptf", this.MakeRelativeFilePath(), "TrendDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"));
        }
        public string MakeDualTrendDataFileName()
        {
            // The second trend file of a pair; it differs from the first only by "-2" before the
            // extension.
            return string.Format("{0}_{1}_{2}-2.ptf", "TrendDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"));
        }
        public string MakeDualTrendDataFilePath()
        {
            return string.Format("{0}{1}_{2}_{3}-2.ptf", this.MakeRelativeFilePath(), "TrendDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"));
        }
        /// <summary>
        /// Numbered wave file: no 3 with RefID 34 gives "WaveDataFile_34_&lt;time&gt;_3.wvf".
        /// </summary>
        public string MakeWaveDataFileName(int no)
        {
            return string.Format("{0}_{1}_{2}_{3}.wvf", "WaveDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"), no);
        }
        /// <summary>
        /// Unnumbered wave file name, with the same stem as the numbered form but without the
        /// trailing number.
        /// </summary>
        public string MakeWaveDataFileName()
        {
            return string.Format("{0}_{1}_{2}.wvf", "WaveDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"));
        }
        /// <summary>
        /// Numbered wave file name placed under the relative folder path.
        /// </summary>
        public string MakeWaveDataFilePath(int no)
        {
            return string.Format("{0}{1}_{2}_{3}_{4}.wvf", this.MakeRelativeFilePath(), "WaveDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"), no);
        }
        public string MakeWaveDataFilePath()
        {
            return string.Format("{0}{1}_{2}_{3}.wvf", this.MakeRelativeFilePath(), "WaveDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"));
        }
        /// <summary>
        /// The trend picture shares the "TrendDataFile" stem with the data file and differs only by
        /// its .jpg extension.
        /// </summary>
        public string MakeTrendPicFileName()
        {
            return string.Format("{0}_{1}_{2}.jpg", "TrendDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"));
        }
        public string MakeTrendPicFilePath()
        {
            return string.Format("{0}{1}_{2}_{3}.jpg", this.MakeRelativeFilePath(), "TrendDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"));
        }
        /// <summary>
        /// Numbered wave picture that pairs with the numbered wave data file of the same no.
        /// </summary>
        public string MakeWavePicFileName(int no)
        {
            return string.Format("{0}_{1}_{2}_{3}.jpg", "WaveDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"), no);
        }
        public string MakeWavePicFilePath(int no)
        {
            return string.Format("{0}{1}_{2}_{3}_{4}.jpg", this.MakeRelativeFilePath(), "WaveDataFile", this.RefID, this.StartTime.ToString("yyyyMMddHHmmss"), no);
        }

        /// <summary>
        /// 检查设置的通道是否包含报警设置
        /// </summary>
        /// <returns>表示是否包含报警设置信息</returns>
        public bool IsAlarmSetted()
        {
            bool hasAlarmSetting = false;
            for (int gi = 0; gi < this.Groups.Count && hasAlarmSetting == false; gi++)
            {
                if (this.Groups[gi] != null && this.Groups[gi].Channels != null)
                {
                    for (int ci = 0; ci < this.Groups[gi].Channels.Count && hasAlarmSetting == false; ci++)
                    {
                        DeviceChannelSetting ch = null;
                        if (this.Groups[gi].Channels[ci].Channel != null)
                        {
                            ch = this.Groups[gi].Channels[ci].Channel;
                        }
                        else
                        {
                            ch = this.Groups[gi].Channels[ci].Terminal.Channel;
                        }
                        for (int ai = 0; ai < 4 && ai < ch.Channel.alarmTypes.Length && hasAlarmSetting == false; ai++)
                        {
                            hasAlarmSetting = (ch.Channel.alarmTypes[ai] != 0);
                        }
                    }
                }
            }

            return hasAlarmSetting;
        }

        /// <summary>
        /// Becomes true once any group has a non-null, non-empty channel list; null Groups, or only
        /// empty groups, give false.
        /// </summary>
        public bool IsValidLowSpeedChannelExist()
        {
            bool valid = false;
            if (this.Groups != null)
            {
                foreach (TestGroupSetting item in this.Groups)
                {
                    if (item.Channels != null && item.Channels.Any())
                    {
                        valid = true;
                        break;
                    }
                }
            }

            return valid;
        }
        /// <summary>
        /// A math tag counts only if both its expression and its tag number are non-empty. Text in
        /// Ext01 that cannot be parsed gives false.
        /// </summary>
        public bool IsValidMathChannelExist()
        {
            bool valid = false;
            var mathConf = this.GetTestMathConfig();
            if (mathConf != null && mathConf.TagList != null)
            {
                valid = mathConf.TagList.Any(t => {
                    return !string.IsNullOrEmpty(t.expression) && !string.IsNullOrEmpty(t.tagInfo.tagNo);
                });
            }

            return valid;
        }
        /// <summary>
        /// 获取测量通道的通道信息
        /// </summary>
        /// <param name="deviceSettings"></param>
        /// <returns>返回通道 TagInfo 的列表</returns>
        public List<TagInfo> MakeMeasTagInfos(IEnumerable<DeviceSetting> deviceSettings)
        {
            List<int> channelIndexInAll;
            return MakeMeasTagInfos(
                deviceSettings.ToList(), out channelIndexInAll
                );
        }
        /// <summary>
        /// Produces one TagInfo for each test channel whose device is in deviceSettings and whose
        /// channel ID appears in that device's channel dictionary, in group-then-channel order.
        /// channelIndexInAll holds, at the same position, that channel's index counted across all
        /// devices. Channels that do not match are skipped and use no tag index.
        /// </summary>
        public List<TagInfo> MakeMeasTagInfos(List<DeviceSetting> deviceSettings, out List<int> channelIndexInAll)
        {
            List<TagInfo> tagInfoList = new List<TagInfo>();
            channelIndexInAll = new List<int>();

            DeviceSetting devSetting;
            DeviceChannelSetting chSetting;
            // Prefix sums of the device channel counts: devices with 4 and 8 channels start at 0
            // and 4.
            int[] devChStartIndexList = new int[deviceSettings.Count];
            //计算每个设备的开始通道号
            int devIndex = 0;
            for (int i = 0; i < deviceSettings.Count; i++)
            {
                devChStartIndexList[i] = devIndex;
                devIndex += deviceSettings[i].Channels.Count;
            }
            // Caches each device's channel dictionary under its device ID, so MakeDeviceChDict
            // runs once per device.
            var dev2ChDict = new Dictionary<long, Dictionary<long, Tuple<int, DeviceChannelSetting>>>();

            Dictionary<long, Tuple<int,DeviceChannelSetting>> devChDict;
            Tuple<int, DeviceChannelSetting> selectedDevCh;

            foreach (var gSetting in this.Groups)
            {
                foreach (var chSetting0 in gSetting.Channels)
                {
                    // In this method the terminal's channel takes precedence over the test
                    // channel's own Channel.
                    if (chSetting0.Terminal != null)
                    {
                        chSetting = chSetting0.Terminal.Channel;
                    }
                    else
                    {
                        chSetting = chSetting0.Channel;
                    }

                    // Takes the first device with a matching ID; any later device with the same ID
                    // is ignored.
                    devSetting = deviceSettings.Where(dev => dev.ID == chSetting.DevID).FirstOrDefault();
                    if (devSetting != null)
                    {

                        //在设备表中没有找到通道对应的设备id，应该是位于其他设备中，需要跳过
                        if (dev2ChDict.TryGetValue(devSetting.ID, out devChDict) == false)
                        {
                            devChDict = devSetting.MakeDeviceChDict();
                            dev2ChDict[devSetting.ID] = devChDict;
                        }
                        if (devChDict.TryGetValue(chSetting.ID, out selectedDevCh) && selectedDevCh != null)
                        {

                            // The device's list position selects its start offset. Example: a
                            // channel at local index 3 in the second device above gives 4 + 3 = 7.
                            int devIndex2 = deviceSettings.IndexOf(devSetting);
                            // Item1 serves as the channel's position inside its own device.
                            int chIndex2 = selectedDevCh.Item1;

                            channelIndexInAll.Add(devChStartIndexList[devIndex2] + chIndex2);

                            // set channel data type
                            int dataType = 0;
                            // The type code comes from the resolved channel setting, while
                            // channelInfo and decimalPoint below come from the device's copy found
                            // in the dictionary.
                            ChannelTypeConvertor.ConvertChTypeToDataType(chSetting.Channel.type, out dataType);
                            
                            // index counts the tags already produced, so tags are numbered 0, 1, 2
                            // with no gaps even when channels are skipped; devIndex and devChNo
                            // stay 0.
                            TagInfo tag = new TagInfo()
                            {
                                index = (short)(tagInfoList.Count),
                                tagComment = chSetting0.Name,
                                channelInfo = selectedDevCh.Item2.Channel,
                                decimalPoint = (short)selectedDevCh.Item2.Channel.decimalPoint,
                                devIndex = 0,
                                devChNo = 0,
                                dataType = (short)dataType,
                                tagNo = (chSetting.Channel.tagNo)
                            };
                            tagInfoList.Add(tag);
                        }

                    }
                }
            }

            return tagInfoList;
        }

        /// <summary>
        /// 获取当前测试所涉及的设备数组
        /// </summary>
        /// <param name="allDevices">当前测试涉及的设备列表</param>
        /// <returns>返回被配置使用的设备列表</returns>
        public List<DeviceSetting> MakeRelatedDeviceList(IEnumerable<DeviceSetting> allDevices)
        {
            List<DeviceSetting> devList = new List<DeviceSetting>();
            if (allDevices != null) //这允许传入空串（要求不生成设备数据库）
            {
                foreach (TestGroupSetting group in this.Groups)
                {
                    foreach (TestChannelSetting chSetting0 in group.Channels)
                    {
                        // As in MakeMeasTagInfos, the terminal's channel takes precedence over the
                        // test channel's own Channel.
                        DeviceChannelSetting chSetting = null;
                        if (chSetting0.Terminal != null)
                            chSetting = chSetting0.Terminal.Channel;
                        else
                            chSetting = chSetting0.Channel;

                        DeviceSetting selectedDev = allDevices.Where(d => d.ID == chSetting.DevID).FirstOrDefault();
                        // Contains uses the device type's equality, so the same device is added
                        // only once.
                        if (selectedDev != null && devList.Contains(selectedDev) == false)
                            devList.Add(selectedDev);
                    }
                }
            }

            return devList;
        }

        /// <summary>
        /// Returns one entry for each measurement channel that resolves to a device and a channel
        /// in deviceSettings, then one entry for each math tag. Math tags are added without any
        /// device check. Each entry is what ChannelPredictConfig.LoadConfigStr makes of the stored
        /// string.
        /// </summary>
        public List<ChannelPredictConfig> MakePredictConfigs(IEnumerable<DeviceSetting> deviceSettings)
        {
            List<ChannelPredictConfig> configList = new List<ChannelPredictConfig>();

            foreach (TestGroupSetting group in this.Groups)
            {
                foreach (TestChannelSetting chSetting0 in group.Channels)
                {
                    DeviceChannelSetting chSetting = null;
                    if (chSetting0.Terminal != null)
                        chSetting = chSetting0.Terminal.Channel;
                    else
                        chSetting = chSetting0.Channel;

                    var selectedDev = deviceSettings.Where(dev => dev.ID == chSetting.DevID).FirstOrDefault();

                    //在设备表中没有找到通道对应的设备id，应该是位于其他设备中，需要跳过
                    Dictionary<long, Dictionary<long, Tuple<int, DeviceChannelSetting>>> dev2ChDict = 
                        new Dictionary<long, Dictionary<long, Tuple<int, DeviceChannelSetting>>>();
                    if (selectedDev != null)
                    {
                        Dictionary<long, Tuple<int, DeviceChannelSetting>> devChDict;
                        if (dev2ChDict.TryGetValue(selectedDev.ID, out devChDict) == false)
                        {
                            devChDict = selectedDev.MakeDeviceChDict();
                            dev2ChDict[selectedDev.ID] = devChDict;
                        }
                        Tuple<int, DeviceChannelSetting> devCh;
                        if (devChDict.TryGetValue(chSetting.ID, out devCh) && devCh != null)
                        {
                            var predictConfig = ChannelPredictConfig.LoadConfigStr(chSetting0.PredictConfig);
                            configList.Add(predictConfig);
                        }
                    }
                }
            }

            // Math tags follow the measurement channels, which matches the order in which
            // GetTestMathConfig numbers them.
            var mathConfig = this.GetTestMathConfig();
            if (mathConfig != null && mathConfig.TagList != null)
            {
                foreach (var item in mathConfig.TagList)
                {
                    var predictConfig = ChannelPredictConfig.LoadConfigStr(item.predictConfig);
                    configList.Add(predictConfig);
                }
            }
            return configList;
        } 

        /// <summary>
        /// 检查配置设置是否只能使用预测功能
        /// </summary>
        /// <returns></returns>
        public bool IsPredictEnabled()
        {
            bool enablePredict = false;
            foreach (TestGroupSetting group in this.Groups)
            {
                foreach (TestChannelSetting chSetting in group.Channels)
                {
                    var predictConfig = ChannelPredictConfig.LoadConfigStr(chSetting.PredictConfig);
                    if (predictConfig != null && predictConfig.EnablePredict)
                    {
                        enablePredict = true;
                        break;
                    }
                }
                // The inner break leaves only the channel loop; this one also leaves the group
                // loop.
                if (enablePredict) break;
            }
            //检查math channel
            if (enablePredict == false)
            {
                var mathConfig = this.GetTestMathConfig();
                if (mathConfig != null && mathConfig.TagList != null)
                {
                    foreach (var item in mathConfig.TagList)
                    {
                        var predictConfig = ChannelPredictConfig.LoadConfigStr(item.predictConfig);
                        if (predictConfig != null && predictConfig.EnablePredict)
                        {
                            enablePredict = true;
                            break;
                        }
                    }
                }
            }
            return enablePredict;
        }

        /// <summary>
        /// 获取预测时间长度设置
        /// </summary>
        /// <param name="timeLen"></param>
        /// <returns></returns>
        public bool GetPredictTimeLengthSetting(out double timeLen)
        {
            timeLen = 0;
            ChannelPredictConfig validConfig = null;

            foreach (TestGroupSetting group in this.Groups)
            {
                foreach (TestChannelSetting chSetting in group.Channels)
                {
                    var predictConfig = ChannelPredictConfig.LoadConfigStr(chSetting.PredictConfig);
                    if (predictConfig != null)
                    {
                        validConfig = predictConfig;
                        break;
                    }
                }
                if (validConfig != null) break;
            }

            //检查math channel
            if (validConfig == null)
            {
                var mathConfig = this.GetTestMathConfig();
                if (mathConfig != null && mathConfig.TagList != null)
                {
                    foreach (var item in mathConfig.TagList)
                    {
                        var predictConfig = ChannelPredictConfig.LoadConfigStr(item.predictConfig);
                        if (predictConfig != null)
                        {
                            validConfig = predictConfig;
                            break;
                        }
                    }
                }
            }
            if (validConfig != null)
            {
                timeLen = validConfig.PredictTimeLen;
            }

            return true;
        }

        /// <summary>
        /// Writes timeLen into every config that parses. Channel strings are updated in place, and
        /// math tags are updated through a freshly parsed MathConfig that is then stored back into
        /// Ext01. Configs that do not parse keep their old text.
        /// </summary>
        public void UpdatePredictTimeLengthSetting(double timeLen)
        {
            foreach (TestGroupSetting group in this.Groups)
            {
                foreach (TestChannelSetting chSetting in group.Channels)
                {
                    var predictConfig = ChannelPredictConfig.LoadConfigStr(chSetting.PredictConfig);
                    if (predictConfig != null)
                    {
                        predictConfig.PredictTimeLen = timeLen;
                        chSetting.PredictConfig = predictConfig.MakeConfigStr();
                    }
                }
            }

            //检查math channel
            var mathConfig = this.GetTestMathConfig();
            if (mathConfig != null && mathConfig.TagList != null)
            {
                foreach (var item in mathConfig.TagList)
                {
                    var predictConfig = ChannelPredictConfig.LoadConfigStr(item.predictConfig);
                    if (predictConfig != null)
                    {
                        predictConfig.PredictTimeLen = timeLen;
                        item.predictConfig = predictConfig.MakeConfigStr();
                    }
                }
            }
            // Needed because GetTestMathConfig parses a new object from Ext01, so changes to its
            // tags are lost unless stored here.
            this.SetTestMathConfig(mathConfig);
        }

        /// <summary>
        /// Compares structure only: the number of groups, each group's channel count, and whether
        /// any alarm is set at all. Example: if both have groups of 3 and 5 channels but only src
        /// has an alarm, the result is true. Replacing a channel with one in the same alarm state
        /// still gives false.
        /// </summary>
        public static bool IsTestSettingChannelChanged(TestSetting src, TestSetting dst)
        {
            bool chNumBeingEqual = (src.Groups.Count == dst.Groups.Count);
            for (int i = 0; chNumBeingEqual && i < src.Groups.Count; i++)
            {
                chNumBeingEqual = (src.Groups[i].Channels.Count == dst.Groups[i].Channels.Count);
            }
            //检查报警通道是否未变
            if (chNumBeingEqual)
            {
                bool srcAlarmSetted = src.IsAlarmSetted();
                bool dstAlarmSetted = dst.IsAlarmSetted();
                // True when both sides agree on whether any alarm is set.
                chNumBeingEqual = (srcAlarmSetted && dstAlarmSetted) || (!srcAlarmSetted && !dstAlarmSetted);
            }

            return !chNumBeingEqual;
        }

        /// <summary>
        /// Counts as unchanged only when both configs are null, or when both have tag lists of
        /// equal length that agree on whether any tag has a nonzero alarm type. Every other case,
        /// including exactly one null config, reports a change. An empty Ext01 gives a non-null
        /// config, so null here comes only from a failed parse.
        /// </summary>
        public static bool IsMathChannelChanged(TestSetting src, TestSetting dst)
        {
            MathConfig srcMathConfig = src.GetTestMathConfig();
            MathConfig dstMathConfig = dst.GetTestMathConfig();
            bool mathUnchanged = false;
            if (srcMathConfig == null && dstMathConfig == null)
                mathUnchanged = true;
            else if (srcMathConfig != null && dstMathConfig != null && srcMathConfig.TagList != null && dstMathConfig.TagList!= null)
            {
                mathUnchanged = (srcMathConfig.TagList.Count == dstMathConfig.TagList.Count);

                if (mathUnchanged)
                {
                    bool srcAlarmSetted = srcMathConfig.TagList.Any(t => t.alarmTypes.Any(at => at != 0));
                    bool dstAlarmSetted = dstMathConfig.TagList.Any(t => t.alarmTypes.Any(at => at != 0));
                    mathUnchanged = ((srcAlarmSetted && dstAlarmSetted) || (!srcAlarmSetted && !dstAlarmSetted));
                }
            }


            return !mathUnchanged;
        }

        /// <summary>
        /// Example: "12,,x,34" gives [12, 34]. Empty entries are dropped, and segments that do not
        /// parse as long are skipped without error. A null DeviceIDs gives an empty list.
        /// </summary>
        public List<long> GetDeviceIdList()
        {
            List<long> deviceIdList = new List<long>();

            if (this.DeviceIDs != null)
            {
                var idSegs = DeviceIDs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string idSeg in idSegs)
                {
                    long devId = 0;
                    if (!string.IsNullOrEmpty(idSeg) && long.TryParse(idSeg, out devId))
                    {
                        deviceIdList.Add(devId);
                    }
                }
            }

            return deviceIdList;
        }

        /// <summary>
        /// Replaces the whole stored list; a null or empty list stores "".
        /// </summary>
        public void UpdateDeviceIdList(List<long> deviceIds)
        {
            this.DeviceIDs = FormatDeviceIdsStr(deviceIds);
        }
        /// <summary>
        /// Example: [12, 34] gives "12,34", which GetDeviceIdList parses back to the same values.
        /// </summary>
        public static string FormatDeviceIdsStr(List<long> deviceIds)
        {
            string strDevId = "";
            if (deviceIds != null)
            {
                strDevId = string.Join(",", deviceIds.Select(id => id.ToString()));
            }

            return strDevId;
        }

        /// <summary>
        /// Returns the distinct DevID values of all test channels in first-seen order. It reads
        /// DevID from the test channel itself, not from its Channel or Terminal as the
        /// device-matching methods do.
        /// </summary>
        public List<long> ExtractUsedSlowDeviceIdList()
        {
            List<long> slowDevIdList = new List<long>();

            foreach (var group in this.Groups)
            {
                if (group.Channels != null && group.Channels.Count > 0)
                {
                    foreach (TestChannelSetting ch in group.Channels)
                    {
                        if (!slowDevIdList.Contains(ch.DevID))
                        {
                            slowDevIdList.Add(ch.DevID);
                        }
                    }
                }
            }

            return slowDevIdList;
        }

        /// <summary>
        /// Returns a new object on every call. A null or empty Ext01 gives a default MathConfig,
        /// and text that LoadMathSetting rejects gives null. The tags are then numbered to continue
        /// after the measurement channels: with 10 measurement channels, three tags get index and
        /// channel number 10, 11 and 12.
        /// </summary>
        public MathConfig GetTestMathConfig()
        {
            MathConfig mathConfig = new MathConfig();
            string mathStr = this.Ext01;

            if (mathStr != null && mathStr.Length > 0)
            {
                if (!mathConfig.LoadMathSetting(mathStr))
                {
                    mathConfig = null;
                }
            }

            //update tag start index
            if (mathConfig != null && mathConfig.TagList != null)
            {
                // Numbering is recomputed from the current Groups on every call, so adding or
                // removing measurement channels shifts every math tag's index.
                int currChGlobalIndex = GetMeasChNum();
                foreach (var item in mathConfig.TagList)
                {
                    // The index is cast to short, so a count above short.MaxValue would wrap to a
                    // negative value.
                    item.tagInfo.index = (short)currChGlobalIndex;
                    item.tagInfo.channelInfo.no = currChGlobalIndex;

                    currChGlobalIndex += 1;
                }
            }

            return mathConfig;
        }
        /// <summary>
        /// A null config clears the stored text to ""; otherwise the serialized text replaces Ext01
        /// entirely.
        /// </summary>
        public void SetTestMathConfig(MathConfig mathConfig)
        {
            if (mathConfig != null)
            {
                this.Ext01 = mathConfig.SaveToJsonString(null);
            }
            else
            {
                this.Ext01 = "";
            }
        }

        /// <summary>
        /// Total of all groups' channel counts, which is the first global index a math tag
        /// receives; null Groups gives 0.
        /// </summary>
        private int GetMeasChNum()
        {
            int meaChNum = 0;
            if (this.Groups != null)
            {
                for (int i = 0; i < this.Groups.Count; i++)
                {
                    meaChNum += this.Groups[i].Channels.Count;
                }
            }

            return meaChNum;
        }


        /// <summary>
        /// Writes, in order: version int 0, the Node header, the TestSetting strings, dates, status
        /// and interval, then the group blob with an Int32 length prefix, the user ID count and the
        /// IDs, and finally ExtSetting as raw bytes. ParseTestSetting reads fields in exactly this
        /// order, so reordering or inserting a field on one side alone corrupts every field after
        /// it.
        /// </summary>
        private byte[] GetTestSettingBytes()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            // Format version tag; ParseTestSetting reads the body only when this is 0.
            bw.Write((int)0);
            bw.Write(ID);
            bw.Write(ParentID);
            bw.Write(Type);
            bw.Write(ParentType);
            // Dates are stored as text. These use six fractional digits, while the sample dates
            // below use seven.
            bw.Write(CreateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            bw.Write(UpdateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            bw.Write(OwnerID);
            bw.Write(RefID);
            bw.Write(OrderNo);

            // Each string gets BinaryWriter's length-prefixed encoding and must not be null; only
            // the Ext fields below are guarded.
            bw.Write(Name);
            bw.Write(Category);
            bw.Write(ProductName);
            bw.Write(ProductType);
            bw.Write(ProductCategory);
            bw.Write(SampleNo);
            bw.Write(ProductNo);
            bw.Write(FileNo);
            bw.Write(ProjectNo);
            bw.Write(Tester);
            bw.Write(Confirmor);
            bw.Write(StartTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            bw.Write(EndTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            bw.Write(Comment);
            // A null Ext field is written as "", and the parser turns "" back into null.
            if (Ext01 != null)
            {
                bw.Write(Ext01);
            }
            else
            {
                bw.Write("");
            }
            if (Ext02 != null)
            {
                bw.Write(Ext02);
            }
            else
            {
                bw.Write("");
            }
            if (Ext03 != null)
            {
                bw.Write(Ext03);
            }
            else
            {
                bw.Write("");
            }
            if (Ext04 != null)
            {
                bw.Write(Ext04);
            }
            else
            {
                bw.Write("");
            }
            if (Ext05 != null)
            {
                bw.Write(Ext05);
            }
            else
            {
                bw.Write("");
            }
            bw.Write(InnerName);
            bw.Write(ClassName);
            bw.Write(DeviceIDs);
            bw.Write(ProductMark);
            bw.Write(ClientCompanyName);
            bw.Write(MakerName);
            bw.Write(TestCategory);
            bw.Write(SampleSource);
            bw.Write(SampleNum);
            bw.Write(SampleDate.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
            bw.Write(ProductDate.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
            bw.Write(SampleGotDate.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
            bw.Write(SampleStatus);
            bw.Write(SamplePlan);
            bw.Write(TestRule);
            bw.Write(TestLocation);
            bw.Write(ReportNo);
            bw.Write(AmbientTemperture);
            bw.Write(AmbientHumidity);
            bw.Write((int)this.Status);
            bw.Write(Interval);

            // The group blob is given an explicit length so the reader knows where the user ID
            // list begins.
            var groupBytes = TestGroupSetting.GetBytes(this.Groups);
            bw.Write(groupBytes.Length);
            bw.Write(groupBytes);
            // The count comes first, so the reader knows how many Int64 IDs follow.
            int userNum = AccessableUserIDs.Count;
            bw.Write(userNum);
            for (int i = 0; i < userNum; i++)
            {
                bw.Write(AccessableUserIDs[i]);
            }
            // No length is written for ExtSetting. The reader takes everything after the user IDs
            // as this field, so nothing may be written after it.
            if (this.ExtSetting != null)
            {
                bw.Write(this.ExtSetting);
            }

            // MemoryStream.ToArray still returns the full contents after the stream is closed.
            ms.Close();
            return ms.ToArray();
        }
        /// <summary>
        /// Mirrors GetTestSettingBytes field for field. Any version other than 0 returns the
        /// default-constructed setting unchanged. Input cut short makes BinaryReader throw
        /// EndOfStreamException, and dates go through Convert.ToDateTime, which parses using the
        /// current culture.
        /// </summary>
        private static TestSetting ParseTestSetting(byte[] testSettingBytes)
        {
            TestSetting setting = new TestSetting();

            BinaryReader br = new BinaryReader(new MemoryStream(testSettingBytes));
            int structVersion = br.ReadInt32();
            if (structVersion == 0)
            {
                // The Node header fields are read as Int64, so the writer must have written them
                // as 64-bit values.
                setting.ID = br.ReadInt64();
                setting.ParentID = br.ReadInt64();
                setting.Type = br.ReadInt64();
                setting.ParentType = br.ReadInt64();
                setting.CreateTime = Convert.ToDateTime(br.ReadString());
                setting.UpdateTime = Convert.ToDateTime(br.ReadString());
                setting.OwnerID = br.ReadInt64();
                setting.RefID = br.ReadInt64();
                setting.OrderNo = br.ReadInt64();

                setting.Name  = br.ReadString();
                setting.Category  = br.ReadString();
                setting.ProductName  = br.ReadString();
                setting.ProductType  = br.ReadString();
                setting.ProductCategory  = br.ReadString();
                setting.SampleNo  = br.ReadString();
                setting.ProductNo  = br.ReadString();
                setting.FileNo  = br.ReadString();
                setting.ProjectNo  = br.ReadString();
                setting.Tester  = br.ReadString();
                setting.Confirmor  = br.ReadString();
                setting.StartTime  = Convert.ToDateTime(br.ReadString());
                setting.EndTime  = Convert.ToDateTime(br.ReadString());
                setting.Comment  = br.ReadString();
                string str = br.ReadString();
                // Reverses the writer's null-to-empty step, so an empty Ext field becomes null.
                setting.Ext01 = str == "" ? null : str;
                str = br.ReadString();
                setting.Ext02 = str == "" ? null : str;
                str = br.ReadString();
                setting.Ext03 = str == "" ? null : str;
                str = br.ReadString();
                setting.Ext04 = str == "" ? null : str;
                str = br.ReadString();                
                setting.Ext05 = str == "" ? null : str;
                setting.InnerName = br.ReadString();
                setting.ClassName = br.ReadString();
                setting.DeviceIDs = br.ReadString();
                setting.ProductMark = br.ReadString();
                setting.ClientCompanyName = br.ReadString();
                setting.MakerName = br.ReadString();
                setting.TestCategory = br.ReadString();
                setting.SampleSource = br.ReadString();
                setting.SampleNum = br.ReadString();
                setting.SampleDate = Convert.ToDateTime(br.ReadString());
                setting.ProductDate = Convert.ToDateTime(br.ReadString());
                setting.SampleGotDate = Convert.ToDateTime(br.ReadString());
                setting.SampleStatus = br.ReadString();
                setting.SamplePlan = br.ReadString();
                setting.TestRule = br.ReadString();
                setting.TestLocation = br.ReadString();
                setting.ReportNo = br.ReadString();
                setting.AmbientTemperture = br.ReadString();
                setting.AmbientHumidity = br.ReadString();
                setting.Status =(TestRunStatus)br.ReadInt32();
                setting.Interval = br.ReadDouble();

                // Reads the length first, then exactly that many bytes, which go to
                // TestGroupSetting.ToObject.
                int lenNum = br.ReadInt32();
                setting.Groups = TestGroupSetting.ToObject(br.ReadBytes(lenNum));

                int userNum = br.ReadInt32();
                // Replaces any list that the constructor created.
                setting.AccessableUserIDs = new List<long>();
                for (int i = 0; i < userNum; i++)
                {
                    setting.AccessableUserIDs.Add(br.ReadInt64());
                }

                // BinaryReader.ReadBytes returns only the bytes that remain, so ExtSetting
                // receives exactly the tail of the record, which may be empty.
                long lenRest = br.BaseStream.Length - br.BaseStream.Position + 1;
                setting.ExtSetting = br.ReadBytes((int)lenRest);
            }

            return setting;
        }
    }

    /// <summary>
    /// A Node that holds a comment and a terminal list; unlike TestSetting it has no binary record
    /// of its own in this class.
    /// </summary>
    public class BenchSetting : Node
    {
        public string Comment { get; set; }
        public ObservableCollection<BenchTerminalSetting> Terminals { get; set; }

        /// <summary>
        /// Terminals starts as null rather than an empty collection, so callers must create it
        /// before adding terminals. CreateTime is set to the local time at construction.
        /// </summary>
        public BenchSetting():base()
        {
            Comment="";
            Terminals=null;
            CreateTime=DateTime.Now;
        }
    }
}

/*
 * A WPF work panel that creates, edits or views a multi-interval test setting of node type 17.
 * Setup must run before Open, because Open reads the data model that Setup builds. Open either
 * builds a fresh setting from defaults and a JSON template, or loads an existing one, and then
 * hands it to the basic, channel, high-speed recorder and parameter sub-panels. OnSave collects
 * values back from those sub-panels and picks the class name by whether a valid low-speed channel
 * exists. It then adds or updates the test through the test service and raises a panel event on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Message;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelMultiIntervalTest.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelMultiIntervalTest : CommonTestWorkPanelBase, IWorkPanel
    {
        private const long MultiIntervalTestNodeType = 17;
        private const string MultiIntervalTestClassName = "MultiIntervalTestSetting";
        private const string MultiIntervalManualTestClassName = "MultiIntervalManualTestSetting";

        private WorkPanelMultiIntervalTestDataModel dataModel;
        private TestSetting setting;
        private MultiIntervalTestSetting tsSetting;

        public WorkPanelMultiIntervalTest()
        {
            InitializeComponent();
            // A missing or non-numeric HighSpeedMode app setting leaves mode at 0.
            int mode = 0;
            int value = 0;
            if (Int32.TryParse(ConfigurationManager.AppSettings["HighSpeedMode"], out value))
            {
                mode = value;
            }

            // Mode 0 drops the first six intervals (0.0001 to 0.05), so the smallest offered is
            // 0.1. Any other mode drops two, so the smallest offered is 0.001.
            int discardNum = mode == 0 ? 6 : 2;
            // The same count is removed from the combo box so that a combo box index still maps to
            // the same position in intervalList, which Open and OnSave rely on.
            intervalList.RemoveRange(0, discardNum);
            for (int i = 0; i < discardNum; i++)
                LSComoboxInterval.Items.RemoveAt(0);
            // The OK button stays enabled only while the basic panel reports a valid test name.
            basicSettingPanel.TestNameValidChangedEvent += delegate (bool valid)
            {
                btnOK.IsEnabled = valid;
            };
        }

        #region ICommonTestControl implementation
        public void Open()
        {
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {
                // In Create mode nothing is loaded; the setting is built from defaults and the
                // template.
                tsSetting = CreateSetting(dataModel.Node);
            }
            else
            {
                // Loading fails when LoadSetting fails, returns null, or returns a class name
                // other than the two multi-interval ones. In that case the host is asked to close
                // and the sub-panels are never set up.
                if (!LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out setting) || setting == null || (setting.ClassName != MultiIntervalTestClassName && setting.ClassName != MultiIntervalManualTestClassName))
                {
                    if (panelEvent != null)
                        panelEvent.Invoke(this, WorkPanelEventType.Close);
                    return;
                }

                tsSetting = new MultiIntervalTestSetting(setting);
            }

            ObservableCollection<TestParamItem> paramSource = null;

            paramSource = tsSetting.paramSource;

            // setting is reassigned to the object tsSetting wraps, so later edits and OnSave act
            // on that same object.
            setting = tsSetting.Setting;
            basicSettingPanel.Setup(dataModel.ServerDataModel,
                    setting,
                    dataModel.PanelMode,
                    dataModel.Node.OrderNo);
            channelSettingPanel.Setup(setting.Groups.Count, dataModel.ServerDataModel, setting, dataModel.PanelMode);
            // This picks the list entry nearest to the stored interval, starting from a 10000
            // bound; the strict comparison keeps the first entry on ties. Example: an interval of
            // 0.3 with the mode-0 list 0.1, 0.2, 0.5… gives distances 0.2, 0.1, 0.2, so 0.2 is
            // selected. If no entry is within 10000, index 0 is used.
            double t = 10000;
            int index = 0;
            for (int i = 0; i < intervalList.Count; i++)
            {
                if (System.Math.Abs(intervalList[i] - setting.Interval) < t)
                {
                    t = System.Math.Abs(intervalList[i] - setting.Interval);
                    index = i;
                }
            }
            LSComoboxInterval.SelectedIndex = index;

            long deviceId = GetRecorderOsciloscopeDeviceId(dataModel, setting);

            highSpeedRecorderPanel.Setup(dataModel.ServerDataModel,
                                        deviceId,
                                        tsSetting.Device,
                                        tsSetting.RecordSplitTime,
                                        dataModel.PanelMode);

            // The parameter tab is shown only when the setting has at least one parameter.
            if (paramSource != null)
            {
                paramGrid.ItemsSource = paramSource;
                tabItemTestParam.Visibility = paramSource.Count > 0 ?
                                                Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                tabItemTestParam.Visibility = Visibility.Collapsed;
            }

            tabCtrlItem.SelectedIndex = 0;
            // Called last so that the enable state applies to sub-panels that are already set up.
            SetFrameEnable(dataModel.PanelMode);
        }

        public void Close()
        {
            CloseTest(dataModel);
        }

        public void Setup(IServerDataModel serverDataModel,
                        Node node,
                        List<Node> subNodes,
                        WorkPanelMode mode,
                        PanelEventHandler panelEvent = null)
        {
            // The owner name is looked up only for a TestNode; any other node gets an empty name.
            string ownerName = "";
            if (node is TestNode)
            {
                long ownerId = ((TestNode)node).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerId);
            }
            dataModel = new WorkPanelMultiIntervalTestDataModel(serverDataModel,
                        node,
                        subNodes,
                        mode,
                        ownerName);
            this.panelEvent = panelEvent;
            // The XAML bindings read from this data model.
            DataContext = dataModel;
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            return nodeType == MultiIntervalTestNodeType;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            // Only Create, Edit and View are accepted; every other mode returns false.
            switch (mode)
            {
                case WorkPanelMode.Create:
                case WorkPanelMode.Edit:
                case WorkPanelMode.View:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsSupportedSubType(string subType)
        {
            return subType == MultiIntervalTestClassName || subType == MultiIntervalManualTestClassName;
        }

        public bool CanClose()
        {
            return true;
        }
        #endregion

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null)
                panelEvent.Invoke(this, WorkPanelEventType.Close);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Sub-panels are finished and the grid edit is committed first, so pending edits land
            // in setting before anything is read or sent.
            basicSettingPanel.Finish();
            channelSettingPanel.Finish();
            paramGrid.CommitEdit();
            long highSpeedDeviceId;
            OsciDevice highSpeedDevice;
            int recordSplitTime; //记时长度
            highSpeedRecorderPanel.GetSelectedDevice(out highSpeedDeviceId, out highSpeedDevice, out recordSplitTime);
            tsSetting.Device = highSpeedDevice;
            tsSetting.RecordSplitTime = recordSplitTime;
            // The device ID list is rebuilt from the slow devices in use, with the high-speed
            // device put first when it qualifies.
            setting.UpdateDeviceIdList(MakeUsedDeviceIDList(highSpeedDeviceId));
            // The interval is read back by combo box index, which depends on the two lists trimmed
            // in step in the constructor.
            setting.Interval = intervalList[LSComoboxInterval.SelectedIndex];
            if (tsSetting != null)
            {
                // This runs after Device and RecordSplitTime are assigned, so those values are in
                // place when it runs.
                tsSetting.StoreExtData();
            }
            // A setting with no valid low-speed channel is saved under the manual class name;
            // otherwise it gets the regular one.
            if (!setting.IsValidLowSpeedChannelExist())
            {
                setting.ClassName = MultiIntervalManualTestClassName; // 手动间隔多温升试验
            }
            else
            {
                setting.ClassName = MultiIntervalTestClassName;
            }
            long testID = -1;
            // The returned ErrorCode, not any single client call inside the lambda, decides
            // whether the save counts as successful.
            ErrorCode ec = TestServiceExecutor.Execute(client =>
                {
                    if (dataModel.PanelMode == WorkPanelMode.Create)
                    {
                        // On create, the name is joined into Ext05 before the add, and the node
                        // takes the ID the server assigns.
                        setting.Ext05 = TestSetting.JoinSettingParam(setting.Ext05, setting.Name);
                        client.AddTest(setting, out testID);
                        dataModel.Node.ID = testID;
                    }
                    else if (dataModel.PanelMode == WorkPanelMode.Edit)
                    {
                        TestSetting oldSetting;
                        // If the stored copy can't be fetched, an empty TestSetting stands in for
                        // the comparison.
                        if (client.GetProject(setting.ID, out oldSetting) != ErrorCode.Success || oldSetting == null)
                        {
                            oldSetting = new TestSetting();
                        }
                        // The local display setting file is deleted only when the update succeeds
                        // and the channels differ from the stored copy.
                        if (client.UpdateTest(setting) == ErrorCode.Success && TestSetting.IsTestSettingChannelChanged(oldSetting, setting))
                        {
                            TryToDeleteLocalDisplaySettingFile(dataModel, setting);
                        }
                    }
                });

            if (ec == ErrorCode.Success)
            {
                // Success tells the host whether an item was created or updated and passes along
                // the node, which now carries the new ID on create.
                if (panelEvent != null)
                    panelEvent.Invoke(this,
                                    dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.ItemCreated : WorkPanelEventType.ItemUpdated,
                                    dataModel.Node);
            }
            else
            {
                // On failure the error dialog gets the numeric code and this panel's Name.
                MessageDialog.ShowError(Application.Current.MainWindow, (int)ec, Name);
            }
        }

        private MultiIntervalTestSetting CreateSetting(Node node)
        {
            // The node is cast to TestNode. Its InnerName parts feed the new setting: part 0 goes
            // into Ext05, and parts 1 and 2 form InnerName only when there are at least three
            // parts.
            string[] innerNames = TestSetting.SplitSettingParam(((TestNode)node).InnerName);

            MultiIntervalTestSetting setting = new MultiIntervalTestSetting();
            setting.Setting.Type = MultiIntervalTestNodeType;
            setting.Setting.ParentID = node.ParentID;
            setting.Setting.ParentType = node.ParentType;
            setting.Setting.DisplayName = "";
            setting.Setting.Name = node.Name;
            setting.Setting.CreateTime = DateTime.Now;
            setting.Setting.UpdateTime = DateTime.Now;
            // Owner and tester come from the current user; start and end times use
            // DateTime.MinValue.
            setting.Setting.OwnerID = dataModel.ServerDataModel.CurrentUser.ID;
            setting.Setting.Category = "";
            setting.Setting.ProductName = "";
            setting.Setting.ProductType = "";
            setting.Setting.ProductCategory = "";
            setting.Setting.SampleNo = "";
            setting.Setting.ProductNo = "";
            setting.Setting.FileNo = "";
            setting.Setting.ProjectNo = "";
            setting.Setting.Tester = dataModel.ServerDataModel.CurrentUser.Name;
            setting.Setting.Confirmor = "";
            setting.Setting.StartTime = DateTime.MinValue;
            setting.Setting.EndTime = DateTime.MinValue;
            setting.Setting.Comment = "";
            setting.Setting.Interval = SystemSetting.Setting.DefaultInterval;
            setting.Setting.Status = TestRunStatus.Idle;
            setting.Setting.ClassName = MultiIntervalTestClassName;
            setting.Setting.InnerName = innerNames.Length > 2 ? TestSetting.MakeInnerName(innerNames[1], innerNames[2]) : "";
            // Access is granted to User.AllUserID.
            setting.Setting.AccessableUserIDs.Add(User.AllUserID);
            setting.Setting.Ext05 = innerNames.Length > 0 ? innerNames[0] : "";
            // The setting always starts with three groups; the D02 format names them Group01,
            // Group02 and Group03.
            setting.Setting.Groups.Add(new TestGroupSetting());
            setting.Setting.Groups.Add(new TestGroupSetting());
            setting.Setting.Groups.Add(new TestGroupSetting());

            for (int i = 0; i < setting.Setting.Groups.Count; i++)
            {
                setting.Setting.Groups[i].Name = string.Format("Group{0:D02}", i + 1);
            }
            // If the template or its init data is missing, the setting keeps empty metric and
            // parameter lists.
            JToken templateJson = TestConfigFile.GetTest("温升项目", "数据采集试验");
            if (templateJson != null)
            {

                JToken _initData = TestConfigFile.GetTestInitData(templateJson);
                if (_initData != null)
                {

                    // The init data's metric array and parameter array are read into arrays before
                    // the loops.
                    JToken[] indexToken = (from c in _initData["指标"]
                                           select c).ToArray<JToken>();
                    JToken[] paramToken = (from c in _initData["参数"]
                                           select c).ToArray<JToken>();
                    for (int i = 0; i < indexToken.Count(); i++)
                    {
                        JToken jtoken = indexToken[i];
                        // The factory may return null; the formula text is then left empty.
                        var metricItem = MelviRix.Test.Logic.CustomFormula.FormulaFactory.CreateFormula(jtoken);
                        List<string> paramNames = new List<string>();
                        // The optional array of initial parameter names becomes FormulaParamNames;
                        // when it is absent, the list stays empty.
                        var jarray = jtoken["参数初值"];
                        if (jarray != null)
                        {
                            foreach (var jt in jarray.ToObject<JArray>())
                            {
                                paramNames.Add(jt.ToString());
                            }

                        }
                        TestMetricItem _item = new TestMetricItem()
                        {
                            Name = jtoken["名字"].Value<string>(),
                            Comment = jtoken["注释"].Value<string>(),
                            Unit = jtoken["单位"].Value<string>(),
                            DeciPos = jtoken["小数点"].Value<short>(),
                            MeasureValue = "",
                            FormulaParamNames = paramNames,
                            TestCheckCondition = metricItem,
                            TestFormula = metricItem == null ? "" : metricItem.FormulaExpression
                        };
                        setting.dataSource.Add(_item);
                    }

                    for (int pi = 0; pi < paramToken.Count(); pi++)
                    {
                        JToken jtoken = paramToken[pi];
                        // Each parameter entry supplies name, value and unit strings to the grid
                        // shown on the parameter tab.
                        TestParamItem _item = new TestParamItem()
                        {
                            ParamName = jtoken["名字"].Value<string>(),
                            ParamValue = jtoken["值"].Value<string>(),
                            ParamUnit = jtoken["单位"].Value<string>()

                        };
                        setting.paramSource.Add(_item);
                    }
                }

            }
            return setting;
        }

        private long GetHSDeviceID()
        {
            // Returns the first device ID in the setting, or -1 when the list is null or empty.
            Int64 testId = -1;
            List<Int64> deviceIDList = setting.GetDeviceIdList();
            if (deviceIDList != null && deviceIDList.Any())
                testId = deviceIDList.First();
            return testId;
        }

        private List<Int64> MakeUsedDeviceIDList(Int64 highSpeedDeviceId)
        {
            // The high-speed ID is inserted at position 0 only when the wave device has at least
            // one channel and the ID is not negative; otherwise the list holds only the slow
            // devices.
            List<Int64> list = setting.ExtractUsedSlowDeviceIdList();
            if (IsWaveDeviceValid(tsSetting) && highSpeedDeviceId >= 0)
                list.Insert(0, highSpeedDeviceId);
            return list;
        }

        private static bool IsWaveDeviceValid(MultiIntervalTestSetting setting)
        {
            // A device counts only when it exists and has at least one channel.
            return setting.Device != null && setting.Device.Channels.Count > 0;
        }

        private void SetFrameEnable(WorkPanelMode panelMode)
        {
            // Controls are editable only in Create or Edit mode and only while the test is not
            // finished; View mode is always read-only.
            bool b = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && !TestRunnerStatusHelper.IsTestFinished(setting.Status);
            highSpeedRecorderPanel.EnablePanel(b);
            LSComoboxInterval.IsEnabled = b;
            paramGrid.IsReadOnly = !b;
        }

        /// <summary>
        /// The order matters: the constructor trims from the front, Open searches for the nearest
        /// value, and OnSave indexes by combo box position.
        /// </summary>
        private List<double> intervalList = new List<double> { 0.0001, 0.0005, 0.001, 0.005, 0.01, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 30, 60, 120, 300, 600 };
    }

    internal class WorkPanelMultiIntervalTestDataModel : WorkPanelDataModel
    {
        public TestSetting Setting
        {
            get
            {
                // Returns null when Node is not a TestSetting.
                return Node as TestSetting; ;
            }
        }

        public string OwnerName { get; private set; }

        public WorkPanelMultiIntervalTestDataModel(IServerDataModel serverDataModel,
                                    Node node,
                                    List<Node> subNodes,
                                    WorkPanelMode mode,
                                    string ownerName)
            : base(serverDataModel, node, mode)
        {
            // OwnerName is set once here and is read-only outside the class.
            OwnerName = ownerName;
        }
    }
}

/*
 * Edits a dual-interval test setting in a work panel. Setup stores the server model, node, mode
 * and owner name in a data model that becomes the DataContext. Open must be called after Setup: it
 * builds or loads the setting and passes it to the basic, channel and parameter child panels. In
 * Create mode a new setting is filled from the node's inner name and from metric and parameter
 * templates in the test config file; in other modes it is loaded from storage. Saving commits each
 * child panel's edits into the setting, then hands the complete setting to the base class to
 * create or update it.
 */
namespace MelviRix.Test.Panel
{
    using Newtonsoft.Json.Linq;
    using MelviRix.Test.Base;
    using MelviRix.Test.Logic;
    using CustomFormula = MelviRix.Test.Logic.CustomFormula;
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    public partial class WorkPanelDualIntervalTest : CommonTestWorkPanelBase, IWorkPanel
    {
        /// <summary>
        /// Node type code this panel accepts. CreateSetting also stamps it on new settings, so they
        /// match IsSupportedNodeType.
        /// </summary>
        private const long DualIntervalTestNodeType = 17L;

        private WorkPanelDualIntervalTestDataModel dataModel;
        private DualIntervalTestSetting tsSetting;

        public WorkPanelDualIntervalTest() {
            this.InitializeComponent();
            // The OK button follows the basic panel's test-name validity, so an invalid name
            // blocks saving.
            this.basicSettingPanel.TestNameValidChangedEvent += ( valid) => {
                this.btnOK.IsEnabled = valid;
            };
        }

        public void Open() {
            // Depends on Setup having run first, because dataModel is only assigned there.
            if (this.dataModel.PanelMode == WorkPanelMode.Create) {
                this.tsSetting = this.CreateSetting(this.dataModel.Node);
            } else {
                TestSetting setting = null;
                // Loading is rejected if the load call fails, returns null, or returns a record of
                // another setting class. In each case the panel asks its host to close instead of
                // showing an empty form.
                if (!base.LoadSetting(this.dataModel.Node.ID, this.dataModel.Node.Type, out setting) || ((setting == null) || !(setting.ClassName == "DualIntervalTestSetting"))) {
                    if (base.panelEvent != null) {
                        base.panelEvent(this, WorkPanelEventType.Close, null);
                    }
                    return;
                }
                this.tsSetting = new DualIntervalTestSetting(setting);
            }
            this.basicSettingPanel.Setup(this.dataModel.ServerDataModel, this.tsSetting, this.dataModel.PanelMode, this.dataModel.Node.OrderNo);
            // The channel panel gets a count of 2 and the same group-name prefix that
            // CreateSetting uses for group names.
            this.channelSettingPanel.Setup(2, this.dataModel.ServerDataModel, this.tsSetting.Setting, this.dataModel.PanelMode, "测量组");
            var paramSource = this.tsSetting.paramSource;
            if (paramSource != null) {
                this.paramGrid.ItemsSource = paramSource;
                // The parameter tab is hidden when the list is empty, for example when the config
                // file supplied no parameter templates.
                this.tabItemTestParam.Visibility = (paramSource.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            } else {
                this.tabItemTestParam.Visibility = Visibility.Collapsed;
            }
            // The panel always reopens on the first tab.
            this.tabCtrlItem.SelectedIndex = 0;
            this.SetFrameEnable(this.dataModel.PanelMode, this.tsSetting.Setting);
        }

        public void Close() {
            base.CloseTest(this.dataModel);
        }

        public void Setup(IServerDataModel serverDataModel, Node node, System.Collections.Generic.List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null) {
            var creator = "";
            var testNode = node as TestNode;
            if (testNode != null) {
                var creatorId = testNode.OwnerID;
                // The creator name is looked up only for test nodes; any other node leaves the
                // owner name empty.
                creator = serverDataModel.GetUserName(creatorId);
            }
            this.dataModel = new WorkPanelDualIntervalTestDataModel(serverDataModel, node, subNodes, mode, creator);
            this.panelEvent = panelEvent;
            this.DataContext = this.dataModel;
        }

        public bool IsSupportedNodeType(long nodeType) {
            return nodeType == DualIntervalTestNodeType;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode) {
            return ((mode == WorkPanelMode.Create) || (mode == WorkPanelMode.Edit) || (mode == WorkPanelMode.View));
        }

        public bool IsSupportedSubType(string subType) {
            return (subType == "DualIntervalTestSetting");
        }

        public bool CanClose() {
            return true;
        }

        private void OnClose(object sender, RoutedEventArgs e) {
            if (base.panelEvent != null) {
                base.panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        private void OnSave(object sender, RoutedEventArgs e) {
            // The child panels and the grid must commit pending edits before StoreExtData runs, or
            // the last edits would not reach the saved setting.
            this.basicSettingPanel.Finish();
            this.channelSettingPanel.Finish();
            this.paramGrid.CommitEdit();
            if (this.tsSetting != null) {
                this.tsSetting.StoreExtData();
            }
            TestSetting completeSetting = null;
            if (this.dataModel.PanelMode == WorkPanelMode.Create) {
                // On create, the setting name is joined onto the Ext05 value taken from the node's
                // inner name.
                this.tsSetting.Setting.Ext05 = TestSetting.JoinSettingParam(new string[] { this.tsSetting.Setting.Ext05, this.tsSetting.Setting.Name });
                completeSetting = this.tsSetting.GetCompleteSetting();
            } else if (this.dataModel.PanelMode == WorkPanelMode.Edit) {
                completeSetting = this.tsSetting.GetCompleteSetting();
                // On edit, the device id list is replaced with an empty list before the update is
                // sent.
                completeSetting.UpdateDeviceIdList(new System.Collections.Generic.List<long>());
            }
            base.CreateOrUpdateTestSetting(this.dataModel, completeSetting);
        }

        private DualIntervalTestSetting CreateSetting(Node node) {
            // The node's inner name is split into parts. Part 0 becomes Ext05, and parts 1 and 2
            // together form InnerName. For example, with only two parts InnerName stays empty, and
            // with no parts Ext05 is empty too.
            var parts = TestSetting.SplitSettingParam(((TestNode)node).InnerName);
            var dualIntervalTestSetting = new DualIntervalTestSetting();
            dualIntervalTestSetting.Setting.Type = DualIntervalTestNodeType;
            dualIntervalTestSetting.Setting.ParentID = node.ParentID;
            dualIntervalTestSetting.Setting.ParentType = node.ParentType;
            dualIntervalTestSetting.Setting.DisplayName = "";
            dualIntervalTestSetting.Setting.Name = node.Name;
            dualIntervalTestSetting.Setting.CreateTime = DateTime.Now;
            dualIntervalTestSetting.Setting.UpdateTime = DateTime.Now;
            dualIntervalTestSetting.Setting.OwnerID = this.dataModel.ServerDataModel.CurrentUser.ID;
            dualIntervalTestSetting.Setting.Category = "";
            dualIntervalTestSetting.Setting.ProductName = "";
            dualIntervalTestSetting.Setting.ProductType = "";
            dualIntervalTestSetting.Setting.ProductCategory = "";
            dualIntervalTestSetting.Setting.SampleNo = "";
            dualIntervalTestSetting.Setting.ProductNo = "";
            dualIntervalTestSetting.Setting.FileNo = "";
            dualIntervalTestSetting.Setting.ProjectNo = "";
            dualIntervalTestSetting.Setting.Tester = this.dataModel.ServerDataModel.CurrentUser.Name;
            dualIntervalTestSetting.Setting.Confirmor = "";
            dualIntervalTestSetting.Setting.StartTime = DateTime.MinValue;
            dualIntervalTestSetting.Setting.EndTime = DateTime.MinValue;
            dualIntervalTestSetting.Setting.Comment = "";
            dualIntervalTestSetting.Setting.Interval = SystemSetting.Setting.DefaultInterval;
            dualIntervalTestSetting.Setting.Status = TestRunStatus.Created;
            dualIntervalTestSetting.Setting.ClassName = "DualIntervalTestSetting";
            dualIntervalTestSetting.Setting.InnerName = (parts.Length > 2) ? TestSetting.MakeInnerName(parts[1], parts[2]) : "";
            // New settings are readable by all users by default.
            dualIntervalTestSetting.Setting.AccessableUserIDs.Add(User.AllUserID);
            dualIntervalTestSetting.Setting.Ext05 = (parts.Length > 0) ? parts[0] : "";
            // Exactly one group is added here. The loop names groups by 1-based index, so this
            // group gets the prefix followed by 1.
            dualIntervalTestSetting.Setting.Groups.Add(new TestGroupSetting());
            for (int i = 0; i < dualIntervalTestSetting.Setting.Groups.Count; i++) {
                dualIntervalTestSetting.Setting.Groups[i].Name = $"测量组{i + 1}";
            }
            // Metric and parameter templates come from the test config file. If the test entry or
            // its init data is absent, the setting starts with no metrics and no parameters.
            var testToken = TestConfigFile.GetTest("温升项目", "双周期采集试验");
            if (testToken != null) {
                var initDataToken = TestConfigFile.GetTestInitData(testToken);
                if (initDataToken != null) {
                    var metrics = initDataToken["指标"].ToArray();
                    var parameters = initDataToken["参数"].ToArray();
                    for (int i = 0; i < metrics.Count(); i++) {
                        var token = metrics[i];
                        // The formula may be null, in which case TestFormula is stored as an empty
                        // string.
                        var f = CustomFormula.FormulaFactory.CreateFormula(token);
                        var paramList = new System.Collections.Generic.List<string>();
                        // Initial parameter values are optional; each array element is stored in
                        // its string form.
                        var paramValues = token["参数初值"];
                        if (paramValues != null) {
                            var array = paramValues.ToObject<Newtonsoft.Json.Linq.JArray>();
                            foreach (var item in array) {
                                paramList.Add(item.ToString());
                            }
                        }
                        var metricItem = new TestMetricItem {
                            Name = token["名字"].Value<string>(),
                            Comment = token["注释"].Value<string>(),
                            Unit = token["单位"].Value<string>(),
                            DeciPos = token["小数点"].Value<short>(),
                            MeasureValue = "",
                            FormulaParamNames = paramList,
                            TestCheckCondition = f,
                            TestFormula = (f != null) ? f.FormulaExpression : ""
                        };
                        dualIntervalTestSetting.dataSource.Add(metricItem);
                    }
                    for (int i = 0; i < parameters.Count(); i++) {
                        var token = parameters[i];
                        var paramItem = new TestParamItem {
                            ParamName = token["名字"].Value<string>(),
                            ParamValue = token["值"].Value<string>(),
                            ParamUnit = token["单位"].Value<string>()
                        };
                        dualIntervalTestSetting.paramSource.Add(paramItem);
                    }
                }
            }
            // New settings start with a dual interval of 1.0.
            dualIntervalTestSetting.DualInterval = 1.0;
            return dualIntervalTestSetting;
        }

        private void SetFrameEnable(WorkPanelMode panelMode, TestSetting setting) {
            // The parameter grid is editable only in Create or Edit mode, and only while the test
            // is not finished. View mode or a finished test makes it read-only.
            bool flag = ((panelMode == WorkPanelMode.Create) || (panelMode == WorkPanelMode.Edit)) && !TestRunnerStatusHelper.IsTestFinished(setting.Status);
            this.paramGrid.IsReadOnly = !flag;
        }
    }
}

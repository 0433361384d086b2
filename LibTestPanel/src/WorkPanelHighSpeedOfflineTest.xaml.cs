/*
 * WPF work panel for creating, editing and viewing a high-speed offline manual test. Setup must
 * run first, because it builds the data model and makes it the DataContext. Open then either
 * builds a new setting from defaults and a test configuration file (Create mode) or loads one from
 * the test server, wraps it in a HighSpeedOfflineManualTestSetting, and hands it to
 * basicSettingPanel for editing. OnSave writes the edits back, refuses to save without Ext04, adds
 * or updates the test on the server, and raises a Create or Edit panel event. Close releases the
 * server-side test outside Create mode.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using MelviRix.Data.Provider;
using MelviRix.Test.Logic.CustomFormula;

namespace MelviRix.Test.Panel
{
    public partial class WorkPanelHighSpeedOfflineTest : UserControl, IWorkPanel
    {
        private WorkPanelHighSpeedOfflineTestDataModel dataModel;
        private PanelEventHandler panelEvent;
        private TestSetting setting;
        private HighSpeedOfflineManualTestSetting hsSetting;
        private ObservableCollection<User> userList = new ObservableCollection<User>();
        private string oldDataFilePath = "";

        public WorkPanelHighSpeedOfflineTest()
        {
            InitializeComponent();

            // The OK button follows the validity of the test name that the basic settings panel
            // reports.
            basicSettingPanel.TestNameValidChangedEvent += (valid) =>
            {
                btnOK.IsEnabled = valid;
            };
        }

        public void Open()
        {
            // Relies on Setup having set dataModel; in Create mode nothing is read from the
            // server.
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {
                hsSetting = CreateSetting(dataModel.Node);
            }
            else
            {
                var ret = LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out setting);
                // If loading fails, the panel asks its host to close it and stops; LoadSetting has
                // already shown the error.
                if (ret == false || setting == null)
                {
                    if (panelEvent != null)
                    {
                        panelEvent(this, WorkPanelEventType.Close, null);
                    }
                    return;
                }
                hsSetting = new HighSpeedOfflineManualTestSetting(setting);
            }

            ObservableCollection<TestParamItem> dataSourceForCustomChannel = null;
            dataSourceForCustomChannel = hsSetting.paramSource;

            // From here on the setting field refers to hsSetting.Setting, so the object the basic
            // panel edits is the one OnSave sends to the server.
            setting = hsSetting.Setting;
            tabCtrlItem.SelectedIndex = 0;
            // Keeps the Ext04 value the panel opened with.
            oldDataFilePath = hsSetting.Setting.Ext04;

            basicSettingPanel.Setup(dataModel.ServerDataModel, setting, dataModel.PanelMode, dataSourceForCustomChannel);
        }

        /// <summary>
        /// A test in Create mode was never opened on the server, so only Edit and View sessions are
        /// closed there.
        /// </summary>
        public void Close()
        {
            if (dataModel.PanelMode != WorkPanelMode.Create)
            {
                TestServiceExecutor.Execute((client) =>
                {
                    client.CloseTest(dataModel.Node.ID);
                });
            }
        }

        /// <summary>
        /// The owner name is looked up only for TestNode instances; other nodes get an empty name.
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string ownerName = "";
            {
                if (node is TestNode)
                {
                    var nu = ((TestNode)node).OwnerID;
                    ownerName = serverDataModel.GetUserName(nu);
                }
            }

            dataModel = new WorkPanelHighSpeedOfflineTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;
            this.DataContext = dataModel;
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            return nodeType == (long)NodeType.Test;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Create || mode == WorkPanelMode.Edit || mode == WorkPanelMode.View;
        }

        public bool IsSupportedSubType(string subType)
        {
            // Matches the ClassName that CreateSetting stamps on new settings.
            return subType == "HighSpeedOfflineManualTestSetting";
        }

        public bool CanClose()
        {
            return true;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null)
            {
                panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Finish must come first so that the panel's edits are in the setting before
            // StoreExtData and the Ext04 check read it.
            basicSettingPanel.Finish();

            if (hsSetting != null)
            {
                hsSetting.StoreExtData();
            }

            ErrorCode errCode = 0;
            // An empty Ext04 blocks saving entirely: only an error message is shown and nothing is
            // sent to the server.
            if (!String.IsNullOrEmpty(hsSetting.Setting.Ext04))
            {
                errCode = TestServiceExecutor.Execute((client) =>
                {
                    if (dataModel.PanelMode == WorkPanelMode.Create)
                    {
                        long testID = -1;

                        // Before the add, Ext05 is combined with the test name by
                        // JoinSettingParam.
                        setting.Ext05 = TestSetting.JoinSettingParam(
setting.Ext05, setting.Name
                            );

                        client.AddTest(setting, out testID);
                        // The ID the server assigns is written into the node, so the Create event
                        // below carries it.
                        dataModel.Node.ID = testID;
                    }
                    else if (dataModel.PanelMode == WorkPanelMode.Edit)
                    {
                        client.UpdateTest(setting);
                    }
                });

                if (errCode == ErrorCode.AllRight)
                {
                    if (panelEvent != null)
                    {
                        // The host is told only after the server call succeeds.
                        var panelEventType = dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.Create : WorkPanelEventType.Edit;
                        panelEvent(this, panelEventType, dataModel.Node);
                    }
                }
                else
                {
                    // The error dialog receives the numeric error code and this control's Name.
                    MessageDialog.ShowError(Application.Current.MainWindow, (int)errCode, Name);
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "请给试验指定离线的数据文件位置。");
            }
            
        }

        /// <summary>
        /// Builds a fresh setting for Create mode. The node's InnerName is split by
        /// SplitSettingParam: part 0 becomes Ext05, and parts 1 and 2 form the inner name when
        /// there are more than two parts; otherwise the inner name is empty. The current user is
        /// owner and tester, both times are DateTime.MinValue, and the status is STOPPED.
        /// </summary>
        private HighSpeedOfflineManualTestSetting CreateSetting(Node node)
        {
            var tparam = TestSetting.SplitSettingParam(((TestNode)node).InnerName);
            var ret = new HighSpeedOfflineManualTestSetting();
            ret.Setting.Type = (long)NodeType.Test;
            ret.Setting.ParentID = node.ParentID;
            ret.Setting.ParentType = node.ParentType;
            ret.Setting.DisplayName = "";
            ret.Setting.Name = node.Name;
            ret.Setting.CreateTime = DateTime.Now;
            ret.Setting.UpdateTime = DateTime.Now;
            ret.Setting.OwnerID = dataModel.ServerDataModel.CurrentUser.ID;
            ret.Setting.Category = "";
            ret.Setting.ProductName = "";
            ret.Setting.ProductType = "";
            ret.Setting.ProductCategory = "";
            ret.Setting.SampleNo = "";
            ret.Setting.ProductNo = "";
            ret.Setting.FileNo = "";
            ret.Setting.ProjectNo = "";
            ret.Setting.Tester = dataModel.ServerDataModel.CurrentUser.Name;
            ret.Setting.Confirmor = "";
            ret.Setting.StartTime = DateTime.MinValue;
            ret.Setting.EndTime = DateTime.MinValue;
            ret.Setting.Comment = "";
            ret.Setting.Interval = SystemSetting.Setting.DefaultInterval;
            ret.Setting.Status = TestRunStatus.STOPPED;
            ret.Setting.ClassName = "HighSpeedOfflineManualTestSetting";
            ret.Setting.InnerName = tparam.Length > 2
                ? TestSetting.MakeInnerName(tparam[1], tparam[2])
                : "";
            // 必须加上可以看到这个试验的用户ID！
            ret.Setting.AccessableUserIDs.Add(User.AllUserID);

            ret.Setting.Ext05 = tparam.Length > 0 ? tparam[0] : "";

            // Three groups are added and named by position: index 0 gives Group01 and index 2
            // gives Group03.
            ret.Setting.Groups.Add(new TestGroupSetting());
            ret.Setting.Groups.Add(new TestGroupSetting());
            ret.Setting.Groups.Add(new TestGroupSetting());
            for (int i = 0; i < ret.Setting.Groups.Count; i++)
            {
                ret.Setting.Groups[i].Name = $"Group{i + 1:D2}";
            }

            // Metrics and parameters come from a named entry of the test configuration file. If
            // the entry or its init data is missing, the setting is returned without any.
            var tcfg = TestConfigFile.GetTest("温升项目", "数据采集试验");
            if (tcfg != null)
            {
                var tinit = TestConfigFile.GetTestInitData(tcfg);
                if (tinit != null)
                {
                    var metrics = tinit["指标"].ToArray();
                    var parameters = tinit["参数"].ToArray();
                    for (int i = 0; i < metrics.Count(); i++)
                    {
                        var tmetric = metrics[i];
                        var tcond = FormulaFactory.CreateFormula(tmetric);

                        var pnames = new List<string>();
                        // Initial parameter names are optional, and each array element is turned
                        // into a string.
                        var pni = tmetric["参数初值"];
                        if (pni != null)
                        {
                            var pniarr = pni.ToObject<JArray>();
                            foreach (var pn in pniarr)
                            {
                                pnames.Add($"{pn}");
                            }
                        }

                        // TestFormula is empty when FormulaFactory returns no condition.
                        var metricitem = new TestMetricItem()
                        {
                            Name = tmetric["名字"].Value<string>(),
                            Comment = tmetric["注释"].Value<string>(),
                            Unit = tmetric["单位"].Value<string>(),
                            DeciPos = tmetric["小数点"].Value<short>(),
                            MeasureValue = "",
                            FormulaParamNames = pnames,
                            TestCheckCondition = tcond,
                            TestFormula = tcond != null ? tcond.FormulaExpression : ""
                        };

                        ret.dataSource.Add(metricitem);
                    }

                    // Parameters go into paramSource, which Open passes to basicSettingPanel as
                    // the data source for custom channels.
                    for (int i = 0; i < parameters.Count(); i++)
                    {
                        var tparam1 = parameters[i];
                        var item = new TestParamItem()
                        {
                            ParamName = tparam1["名字"].Value<string>(),
                            ParamValue = tparam1["值"].Value<string>(),
                            ParamUnit = tparam1["单位"].Value<string>()
                        };
                        ret.paramSource.Add(item);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Opens the test on the server by ID and type. On failure it shows the error itself, sets
        /// the out value to null and returns false.
        /// </summary>
        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;
            ErrorCode errCode = TestServiceExecutor.Execute((client) =>
            {
                client.OpenTest(testID, testType, out setting);
            });
            if (errCode == ErrorCode.AllRight)
            {
                testSetting = setting;
            }
            else
            {
                testSetting = null;
                MessageDialog.ShowError(Application.Current.MainWindow, (int)errCode);
            }
            return errCode == ErrorCode.AllRight;
        }
    }

    /// <summary>
    /// Setting is the node seen as a TestSetting, or null when the node is of another type.
    /// OwnerName is fixed at construction.
    /// </summary>
    class WorkPanelHighSpeedOfflineTestDataModel : WorkPanelDataModel
    {
        public TestSetting Setting => Node as TestSetting;
        public string OwnerName { get; private set; }

        public WorkPanelHighSpeedOfflineTestDataModel(
            IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            OwnerName = ownerName;
        }
    }
}

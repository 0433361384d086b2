/*
 * Drives a WPF panel that creates, loads, edits or views a temperature-rise test setting of node
 * type 17. Setup must run first, because it builds the data model that Open and CreateSetting
 * read. Open then creates a fresh TempUpTestSetting or loads one from the test server, checks
 * terminal assignments, prepares the channel panel and stop condition, copies the setting into the
 * controls with ConvertDataToFrame, and sets which controls are enabled. While the panel is open,
 * event handlers keep the controls and the shared tempUpTestSetting in step. OnSave copies the
 * controls back with ConvertFrameToData, lets the channel panel finish, may store extended info as
 * JSON, builds the complete setting and hands it to CreateOrUpdateTestSetting.
 */
using Newtonsoft.Json;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using MelviRix.WPF.Controls.Monitor;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelTempUpTest.xaml の相互作用ロジック
    /// </summary>
    public partial class WorkPanelTempUpTest : CommonTestWorkPanelBase, IWorkPanel
    {
        /// <summary>
        /// Built in Setup from the server model, node, mode and owner name, and also used as the
        /// DataContext; it stays null until Setup runs, so Open and CreateSetting require Setup
        /// first.
        /// </summary>
        private WorkPanelTempUpTestDataModel dataModel;

        /// <summary>
        /// 温度上昇試験手順
        /// </summary>
        public ObservableCollection<ConditionSetting> conditionSettings;

        /// <summary>
        /// 試験間隔リスト
        /// </summary>
        private List<double> intervalList = new List<double>() { 0.0001, 0.0005, 0.001, 0.005, 0.01, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 30, 60, 120, 300, 600 };

        /// <summary>
        /// Copies of the server users without the AllUserID entry; it is the ItemsSource of both
        /// cbTester and cbConfirmor, so their SelectedIndex values index this list directly.
        /// </summary>
        ObservableCollection<User> userList = new ObservableCollection<User>();

        /// <summary>
        /// Replaced in Setup by the server model's DeviceList.
        /// </summary>
        ObservableCollection<DeviceSetting> deviceSettings = new ObservableCollection<DeviceSetting>();

        DeviceSetting deviceSetting = new DeviceSetting();

        ObservableCollection<ChannelListViewItem> channelListForView = new ObservableCollection<ChannelListViewItem>();

        /// <summary>
        /// 槽最大数
        /// </summary>
        private const int maxChannelOrTerminalCount = 50;

        /// <summary>
        /// The same object passed to Setup and also reachable as dataModel.ServerDataModel; used
        /// here for ProductMode, DeviceList and the stop condition dialog.
        /// </summary>
        private IServerDataModel serverDataModel;

        /// <summary>
        /// 登録系ベンチリスト
        /// </summary>
        private ObservableCollection<BenchSetting> benchSettings = new ObservableCollection<BenchSetting>();

        /// <summary>
        /// 登録系ベンチ
        /// </summary>
        private BenchSetting benchSetting = new BenchSetting();

        /// <summary>
        /// The setting being edited, assigned only in Open (created or loaded); handlers that read
        /// it depend on Open having completed.
        /// </summary>
        private TempUpTestSetting tempUpTestSetting;

        /// <summary>
        /// Adds 19 interval labels in the same order as intervalList, then trims both by the same
        /// count so a combo box index always selects the matching interval in seconds.
        /// </summary>
        public WorkPanelTempUpTest()
        {
            InitializeComponent();

            string min = MelviRix.Test.Panel.Resource.IDS_MSecond;
            string sec = MelviRix.Test.Panel.Resource.IDS_Second;
            string minute = MelviRix.Test.Panel.Resource.IDS_Minute;
            comoboxInterval.Items.Add("0.1 " + min);
            comoboxInterval.Items.Add("0.5 " + min);
            comoboxInterval.Items.Add("1 " + min);
            comoboxInterval.Items.Add("5 " + min);
            comoboxInterval.Items.Add("10 " + min);
            comoboxInterval.Items.Add("50 " + min);
            comoboxInterval.Items.Add("100 " + min);
            comoboxInterval.Items.Add("200 " + min);
            comoboxInterval.Items.Add("500 " + min);
            comoboxInterval.Items.Add("1 " + sec);
            comoboxInterval.Items.Add("2 " + sec);
            comoboxInterval.Items.Add("5 " + sec);
            comoboxInterval.Items.Add("10 " + sec);
            comoboxInterval.Items.Add("20 " + sec);
            comoboxInterval.Items.Add("30 " + sec);
            comoboxInterval.Items.Add("1 " + minute);
            comoboxInterval.Items.Add("2 " + minute);
            comoboxInterval.Items.Add("5 " + minute);
            comoboxInterval.Items.Add("10 " + minute);
            // A missing or non-numeric HighSpeedMode setting leaves the mode at 0.
            int mode = 0;
            if (int.TryParse(ConfigurationManager.AppSettings["HighSpeedMode"], out int temp))
            {
                mode = temp;
            }
            // Mode 0 drops the first six entries, so the list starts at 0.1 s ("100" ms label);
            // any other mode drops two, so it starts at 0.001 s ("1" ms label).
            int itemRemoveCounts = mode == 0 ? 6 : 2;
            // Both lists lose the same leading entries to keep their indexes aligned, which
            // ConvertDataToFrame and ConvertFrameToData rely on.
            intervalList.RemoveRange(0, itemRemoveCounts);
            for (var i = 0; i < itemRemoveCounts; i++)
            {
                comoboxInterval.Items.RemoveAt(0);
            }

            //予想時間ComboBoxのアイテム追加
            string hour = MelviRix.Test.Panel.Resource.IDS_Hour;
            // Unit order seconds, minutes, hours gives indexes 0, 1 and 2, which the
            // predicted-time conversion in both directions assumes.
            comoboxPredictTimeUnit.Items.Add(sec);
            comoboxPredictTimeUnit.Items.Add(minute);
            comoboxPredictTimeUnit.Items.Add(hour);
        }

        /// <summary>
        /// Prepares the panel after Setup; any failure asks the host to close the panel through
        /// panelEvent and returns early.
        /// </summary>
        public void Open()
        {
            // 試験の読み込み、または試験の作成
            if (this.dataModel.PanelMode == WorkPanelMode.Create)
            {
                // Create mode builds a new setting from the node instead of reading the server.
                this.tempUpTestSetting = CreateSetting(this.dataModel.Node);
            }
            else
            {
                // LoadSetting has already shown the server error when it returns false.
                if (!LoadSetting(this.dataModel.Node.ID, this.dataModel.Node.Type, out this.tempUpTestSetting))
                {
                    this.panelEvent?.Invoke(this, WorkPanelEventType.Close, null);
                    return;
                }
            }

            // In terminal identification mode each channel of groups 0 to 3 must have a terminal;
            // the first channel without one shows error 3032 and closes the panel. The loop
            // indexes four groups, so the setting must have at least four.
            if (SystemSetting.Setting.ChIdentifier == ChannelIdentifiers.Terminal)
            {
                for (int iGroupIndex = 0; iGroupIndex < 4; iGroupIndex++)
                {
                    for (int iChannelIndex = 0; iChannelIndex < this.tempUpTestSetting.Setting.Groups[iGroupIndex].Channels.Count; iChannelIndex++)
                    {
                        if (this.tempUpTestSetting.Setting.Groups[iGroupIndex].Channels[iChannelIndex].Terminal == null)
                        {
                            MessageDialog.ShowError(Application.Current.MainWindow, 3032);
                            this.panelEvent?.Invoke(this, WorkPanelEventType.Close, null);
                            return;
                        }
                    }
                }
            }

            // The channel panel receives the group count, server model, setting and mode before
            // the frame is filled.
            this.channelSettingPanel.Setup(this.tempUpTestSetting.Setting.Groups.Count,
                this.dataModel.ServerDataModel,
                this.tempUpTestSetting,
                this.dataModel.PanelMode);
            // チャネル設定画面
            if (this.tempUpTestSetting.StopCondition.ID != -1)
            {
                // An ID other than -1 refers to a registered condition; its current name and
                // criterion are copied in, and if the ID is no longer registered the stored values
                // are kept.
                ConditionSetting first = this.dataModel.ServerDataModel.ConditionList.Where(v => v.ID == this.tempUpTestSetting.StopCondition.ID).FirstOrDefault();
                if (first != null)
                {
                    this.tempUpTestSetting.StopCondition.Name = first.Name;
                    this.tempUpTestSetting.StopCondition.ReferCriterion = first.ReferCriterion;
                }
            }
            else
            {
                // ID -1 marks a user-defined condition, whose name comes from the localized
                // resource.
                ResourceManager rm = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                this.tempUpTestSetting.StopCondition.Name = rm.GetString("IDS_UserDefined");
            }
            // The parameter string is regenerated from the stop condition so it matches the name
            // and criterion just set.
            this.tempUpTestSetting.StopCondition.Parameter = this.GetConditionParameters();

            // フレーム設定
            this.ConvertDataToFrame();

            // 常にチャンネルリストを表示する
            this.tabCtrlItem.SelectedIndex = 0;

            // The only-notified option has no use for a manual stop, so it is enabled just when
            // manual is not selected.
            this.cbOnlyNotified.IsEnabled = !this.rbManual.IsChecked.Value;

            // データグリッドの編集可能
            this.SetFrameEnable();
        }

        /// <summary>
        /// Delegates to the base class with this panel's data model.
        /// </summary>
        public void Close()
        {
            this.CloseTest(this.dataModel);
        }

        /// <summary>
        /// Must be called before Open. The owner name is looked up only for a TestNode and is empty
        /// otherwise; the device and bench lists are replaced by the server model's collections.
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string ownerName = "";
            if (node is TestNode)
            {
                long ownerID = ((TestNode)node).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }
            this.serverDataModel = serverDataModel;
            this.dataModel = new WorkPanelTempUpTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;
            this.deviceSettings = this.dataModel.ServerDataModel.DeviceList;
            this.benchSettings = this.dataModel.ServerDataModel.BencheList;

            this.DataContext = this.dataModel;
        }

        /// <summary>
        /// 指定したノードタイプが対象ならtrueを返す
        /// </summary>
        /// <param name="nodeType">ノードタイプ</param>
        /// <returns>指定したノードタイプが対象ならtrue</returns>
        public bool IsSupportedNodeType(long nodeType)
        {
            // Type 17 is the same value CreateSetting writes into Setting.Type.
            return nodeType == 17;
        }

        /// <summary>
        /// 指定したモードが対象ならtrueを返す
        /// </summary>
        /// <param name="mode">動作モード</param>
        /// <returns>指定したモードが対象ならtrue</returns>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            // Every mode but those three is rejected.
            return mode == WorkPanelMode.Create || mode == WorkPanelMode.Edit || mode == WorkPanelMode.View;
        }

        public bool IsSupportedSubType(string subType)
        {
            // Matches the ClassName that CreateSetting assigns.
            return subType == "TempUpTestSetting";
        }

        /// <summary>
        /// This panel never blocks closing.
        /// </summary>
        public bool CanClose()
        {
            return true;
        }

        /// <summary>
        /// Raises the Close event only when a handler was given to Setup.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (this.panelEvent != null)
            {
                this.panelEvent(
                    this,
                    WorkPanelEventType.Close,
                    null);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Copies the controls into the setting, validates the channel panel, builds the complete
        /// setting for the current mode and saves it only if the predicted-time check passes.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Panel values are copied into the setting first, because SaveBellevanExtInfo and
            // GetCompleteSetting read the setting and not the controls.
            this.ConvertFrameToData();

            // When the channel panel reports it cannot finish, nothing is saved.
            if (this.channelSettingPanel.Finish())
            {
                // ULモードの場合、試験条件の説明を拡張情報に保存する必要がある
                if (this.serverDataModel.ProductMode == "UL")
                {
                    // Runs before GetCompleteSetting so the JSON written to Ext04 is part of the
                    // completed setting.
                    this.SaveBellevanExtInfo();
                }

                // Stays null in modes other than Create and Edit.
                TestSetting newSetting = null;
                // In Create mode Ext05 holds the first part of the node's inner name (see
                // CreateSetting) and is joined with the test name before the complete setting is
                // built.
                if (this.dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // 作成モードの場合
                    // 設定ｸﾗｽ作成
                    tempUpTestSetting.Setting.Ext05 = TestSetting.JoinSettingParam(
                        this.tempUpTestSetting.Setting.Ext05,
                        this.tempUpTestSetting.Setting.Name);
                    newSetting = this.tempUpTestSetting.GetCompleteSetting();
                }
                else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    // 編集モード
                    // 設定ｸﾗｽ作成
                    TestSetting editSetting = this.tempUpTestSetting.GetCompleteSetting();
                    // An edited setting gets an empty device ID list.
                    editSetting.UpdateDeviceIdList(new List<long>());
                    newSetting = editSetting;
                }

                // CreateOrUpdateTestSetting runs only when the predicted-time settings are
                // consistent with newSetting.
                if (this.CheckPredictConfigConsistency(newSetting))
                {
                    this.CreateOrUpdateTestSetting(this.dataModel, newSetting);
                }
            }
        }
        /// <summary>
        /// Builds the extended info record from the setting and stores it in Ext04 as JSON. The
        /// tester's full name is the first userList entry whose Name equals Setting.Tester, or null
        /// if none does.
        /// </summary>
        public void SaveBellevanExtInfo()
        {
            var exInfo = new BellevanExtInfoDataModel();

            // 試験実施者
            exInfo.TesterEmployeeID = this.userList.Where(user => user.Name == this.tempUpTestSetting.Setting.Tester).Select(user => user.FullName).FirstOrDefault();

            // 停止条件
            if ((this.tempUpTestSetting.StopCondition.Type == ConditionType.Manual) || (this.tempUpTestSetting.StopCondition.Type == ConditionType.Timer))
            {
                // Manual and timer stops are both recorded as "Manual"; every other type records
                // the condition's referenced criterion.
                exInfo.StopCond = "Manual";
            }
            else
            {
                exInfo.StopCond = this.tempUpTestSetting.StopCondition.ReferCriterion;
            }

            // 装置構成
            List<long> devIdList = this.tempUpTestSetting.Setting.ExtractUsedSlowDeviceIdList();
            // Each used slow device adds "comment|name," so two devices give "c1|n1,c2|n2," with a
            // trailing comma; no devices leave it empty.
            exInfo.InstrumentSetup = "";
            foreach (var devId in devIdList)
            {
                DeviceSetting deviceSetting = this.serverDataModel.DeviceList.Where(c => c.ID == devId).FirstOrDefault();
                exInfo.InstrumentSetup += deviceSetting.Comment + "|" + deviceSetting.Name + ",";
            }

            // Overwrites any earlier Ext04 content.
            this.tempUpTestSetting.Setting.Ext04 = JsonConvert.SerializeObject(exInfo);
        }

        /// <summary>
        /// The day, hour and minute inputs are active only while the time-specified stop is
        /// selected.
        /// </summary>
        private void rbTimeSpecifiedCheckChanged(object sender, RoutedEventArgs e)
        {
            this.nudRunDay.IsEnabled = this.rbTimeSpecified.IsChecked.Value;
            this.nudRunHour.IsEnabled = this.rbTimeSpecified.IsChecked.Value;
            this.nudRunMinute.IsEnabled = this.rbTimeSpecified.IsChecked.Value;
        }

        /// <summary>
        /// Selecting the complex stop enables the condition dialog and shows its description;
        /// leaving it clears the description.
        /// </summary>
        private void rbComplicatedCheckChanged(object sender, RoutedEventArgs e)
        {
            this.btnSettings.IsEnabled = this.rbComplicated.IsChecked.Value;
            if (this.rbComplicated.IsChecked.Value)
            {
                this.SetSettingTextBox();
            }
            else
            {
                this.tbSettings.Text = "";
            }
        }

        private void datagridLostFocus(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The base temperature can be typed only while its checkbox is ticked.
        /// </summary>
        private void cbUseBaseTemperature_Click(object sender, RoutedEventArgs e)
        {
            this.tbBaseTemperature.IsEnabled = (bool)this.cbUseBaseTemperature.IsChecked;
        }

        /// <summary>
        /// Opens the stop condition dialog over the main window; only an OK result commits the
        /// dialog's condition and refreshes the description text.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            ResourceManager rm = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            string title = rm.GetString("IDS_StopConditionDialog");
            StopConditionPanel scPanel = new StopConditionPanel(this.serverDataModel, this.tempUpTestSetting.StopCondition, true, this.dataModel.ServerDataModel.ConditionList);
            scPanel.conditionList = this.dataModel.ServerDataModel.ConditionList;
            // The OK callback runs scPanel.OnOk; the dialog is fixed at 950 by 360.
            CustomWindow.CustomDialog dialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, title, true, scPanel, o => scPanel.OnOk()) { Width = 950, Height = 360 };
            bool? result = dialog.ShowDialog();
            this.dataModel.ServerDataModel.ConditionList.RemoveAt(0);
            if (result != null && result == true)
            {
                this.tempUpTestSetting.StopCondition = scPanel.StopCondition;
                this.SetSettingTextBox();
            }
        }
        private void tbBaseTemperature_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                this.tempUpTestSetting.BaseTemperature = System.Convert.ToDouble(tbBaseTemperature.Text);
            }
            catch (Exception)
            {
                tbBaseTemperature.Text = this.tempUpTestSetting.BaseTemperature.ToString();
            }
        }

        /// <summary>
        /// Keeps the test name a valid file name; e.g. a typed character that GetSafeFilename
        /// removes is stripped again at the caret position.
        /// </summary>
        private void tbTestName_TextChanged(object sender, TextChangedEventArgs e)
        {
            string validName = FileHelper.GetSafeFilename(this.tbTestName.Text);
            if (validName != this.tbTestName.Text)
            {
                int oldSelectionStart = this.tbTestName.SelectionStart;
                // The replacement is queued at ContextIdle instead of set inside this TextChanged
                // call; the resulting second call sees an already-safe name and queues nothing
                // more.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.tbTestName.Text = validName;
                    this.tbTestName.SelectionStart = oldSelectionStart;
                }), DispatcherPriority.ContextIdle, null);
            }

            // Saving is allowed only while the sanitized name is non-empty.
            this.btnOK.IsEnabled = validName.Length > 0;
        }

        /// <summary>
        /// Same rule as in Open: only-notified is disabled for a manual stop.
        /// </summary>
        private void OnRbManualStatusChanged(object sender, RoutedEventArgs e)
        {
            this.cbOnlyNotified.IsEnabled = !this.rbManual.IsChecked.Value;
        }

        /// <summary>
        /// データモデルの作成
        /// </summary>
        /// <param name="node"></param>
        private TempUpTestSetting CreateSetting(Node node)
        {
            // 名前から試験区分、品名、品番を決定する
            string[] NameArray = TestSetting.SplitSettingParam(((TestNode)node).InnerName);

            // Fills a new setting with empty texts and defaults; the node must be a TestNode, and
            // dataModel must exist because the current user becomes owner and tester.
            TempUpTestSetting tempUpTest = new TempUpTestSetting();

            // Type 17 and ClassName "TempUpTestSetting" are the values the IsSupported checks
            // accept.
            tempUpTest.Setting.Type = 17;
            tempUpTest.Setting.ParentID = node.ParentID;
            tempUpTest.Setting.ParentType = node.ParentType;
            tempUpTest.Setting.DisplayName = "";
            tempUpTest.Setting.Name = node.Name;
            tempUpTest.Setting.CreateTime = DateTime.Now;
            tempUpTest.Setting.UpdateTime = DateTime.Now;
            tempUpTest.Setting.OwnerID = (this.dataModel.ServerDataModel.CurrentUser).ID;
            tempUpTest.Setting.Category = "";
            tempUpTest.Setting.ProductName = "";
            tempUpTest.Setting.ProductType = "";
            tempUpTest.Setting.ProductCategory = "";
            tempUpTest.Setting.SampleNo = "";
            tempUpTest.Setting.ProductNo = "";
            tempUpTest.Setting.FileNo = "";
            tempUpTest.Setting.ProjectNo = "";
            tempUpTest.Setting.Tester = (this.dataModel.ServerDataModel.CurrentUser).Name;
            tempUpTest.Setting.Confirmor = "";
            // DateTime.MinValue means "not run yet"; ConvertDataToFrame shows it as empty text.
            tempUpTest.Setting.StartTime = DateTime.MinValue;
            tempUpTest.Setting.EndTime = DateTime.MinValue;
            tempUpTest.Setting.Comment = "";
            tempUpTest.Setting.Interval = SystemSetting.Setting.DefaultInterval;
            tempUpTest.Setting.Status = TestRunStatus.Create;
            tempUpTest.Setting.ClassName = "TempUpTestSetting";

            // The inner name is built from parts 1 and 2 only when the split name has at least
            // three parts; part 0 goes to Ext05 below, and an empty array yields empty strings for
            // both.
            tempUpTest.Setting.InnerName = NameArray.Length > 2 ? TestSetting.MakeInnerName(NameArray[1], NameArray[2]) : "";

            // Access is granted to the all-users ID.
            tempUpTest.Setting.AccessableUserIDs.Add(User.AllUserID);
            tempUpTest.Setting.Ext05 = NameArray.Length > 0 ? NameArray[0] : "";

            tempUpTest.BaseTemperature = SystemSetting.Setting.DefaultBaseTemperature;
            return tempUpTest;
        }

        /// <summary>
        /// 試験設定をサーバから読み込む
        /// </summary>
        /// <param name="testID"></param>
        /// <returns></returns>
        private bool LoadSetting(long testID, long testType, out TempUpTestSetting tempUpTestSetting)
        {
            // Opens the test through TestServiceExecutor; on success the returned setting is
            // wrapped, otherwise the out value is null and the error code is shown as a message
            // number.
            TestSetting complete = null;
            ErrorCode errorCode = TestServiceExecutor.Execute(delegate (TestServiceClient client)
            {
                client.OpenTest(testID, testType, out complete);
            });

            if (errorCode == ErrorCode.ERROR_0_NOERROR)
            {
                //データの復活
                tempUpTestSetting = new TempUpTestSetting(complete);
            }
            else
            {
                tempUpTestSetting = null;
                MessageDialog.ShowError(Application.Current.MainWindow, (int)errorCode);
            }

            return (errorCode == ErrorCode.ERROR_0_NOERROR);
        }

        private void ConvertDataToFrame()
        {
            // 基本情報
            this.tbTestName.Text = this.tempUpTestSetting.Setting.Name;
            // Copies every stored value into its control, then selects the combo boxes and radio
            // buttons that match the setting.
            this.tbTestCategory.Text = this.tempUpTestSetting.Setting.Category;
            this.tbProductName.Text = this.tempUpTestSetting.Setting.ProductName;
            this.tbProductCategory.Text = this.tempUpTestSetting.Setting.ProductCategory;
            this.tbProductType.Text = this.tempUpTestSetting.Setting.ProductType;
            this.tbSampleNo.Text = this.tempUpTestSetting.Setting.SampleNo;
            this.tbProjectNo.Text = this.tempUpTestSetting.Setting.ProjectNo;
            this.tbfileNo.Text = this.tempUpTestSetting.Setting.FileNo;
            this.tbBaseTemperature.Text = this.tempUpTestSetting.BaseTemperature.ToString();
            this.cbUseBaseTemperature.IsChecked = this.tempUpTestSetting.UseBaseTemperature;
            tbBaseTemperature.IsEnabled = this.tempUpTestSetting.UseBaseTemperature;

            // The owner is looked up in the full server user list, and an unknown owner ID leaves
            // the text empty.
            this.tbOwner.Text = this.dataModel.ServerDataModel.UserList.Where(user => user.ID == this.tempUpTestSetting.Setting.OwnerID).Select(user => user.Name).FirstOrDefault();

            // Unset start and end times show as empty instead of year 0001.
            if (this.tempUpTestSetting.Setting.StartTime != DateTime.MinValue)
            {
                this.tbStartTime.Text = this.tempUpTestSetting.Setting.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
            {
                this.tbStartTime.Text = "";
            }

            if (this.tempUpTestSetting.Setting.EndTime != DateTime.MinValue)
            {
                this.tbEndTime.Text = this.tempUpTestSetting.Setting.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
            {
                this.tbEndTime.Text = "";
            }

            this.tbCreateTime.Text = this.tempUpTestSetting.Setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            this.tbComment.Text = this.tempUpTestSetting.Setting.Comment;

            // The run time is split into days, hours and minutes; seconds are not shown.
            this.nudRunDay.Value = this.tempUpTestSetting.StopCondition.RunTime.Days;
            this.nudRunHour.Value = this.tempUpTestSetting.StopCondition.RunTime.Hours;
            this.nudRunMinute.Value = this.tempUpTestSetting.StopCondition.RunTime.Minutes;
            this.cbOnlyNotified.IsChecked = this.tempUpTestSetting.StopCondition.OnlyNotified;
            // Simple and complex conditions share one radio button; any other type leaves the
            // radios as they are.
            switch (this.tempUpTestSetting.StopCondition.Type)
            {
                case ConditionType.Manual:
                    this.rbManual.IsChecked = true;
                    break;
                case ConditionType.Timer:
                    this.rbTimeSpecified.IsChecked = true;
                    break;
                case ConditionType.Complex:
                case ConditionType.Simple:
                    this.rbComplicated.IsChecked = true;
                    break;
            }

            // 担当者・試験者
            this.userList.Clear();
            // Fresh User copies are made with ID, Name and FullName only, so edits here do not
            // touch the server list.
            foreach (User user in this.dataModel.ServerDataModel.UserList)
            {
                this.userList.Add(new User
                {
                    ID = user.ID,
                    Name = user.Name,
                    FullName = user.FullName
                });
            }
            // Removing the all-users entry keeps it out of the tester and confirmor choices; if
            // absent, Remove gets null and removes nothing.
            this.userList.Remove(this.userList.Where(u => u.ID == User.AllUserID).FirstOrDefault());
            this.cbTester.ItemsSource = this.userList;
            this.cbConfirmor.ItemsSource = this.userList;

            // Both selections start at -1 and take the first user whose Name matches, so with
            // duplicate names the earlier user wins and no match stays unselected.
            this.cbTester.SelectedIndex = -1;
            this.cbConfirmor.SelectedIndex = -1;
            for (int i = 0; i < this.userList.Count; i++)
            {
                if (this.userList[i].Name == this.tempUpTestSetting.Setting.Tester)
                {
                    this.cbTester.SelectedIndex = i;
                    break;
                }
            }

            for (int i = 0; i < this.userList.Count; i++)
            {
                if (this.userList[i].Name == this.tempUpTestSetting.Setting.Confirmor)
                {
                    this.cbConfirmor.SelectedIndex = i;
                    break;
                }
            }

            // 試験間隔
            double diffMin = 10000;
            // Picks the listed interval closest to the stored one; ties keep the earlier entry
            // because the test is strict. E.g. in mode 0, a stored 0.3 s gives differences 0.2,
            // 0.1, 0.2 against 0.1, 0.2, 0.5, so 0.2 s is chosen.
            int minIndex = 0;
            for (int i = 0; i < this.intervalList.Count; i++)
            {
                if (System.Math.Abs(this.intervalList[i] - this.tempUpTestSetting.Setting.Interval) < diffMin)
                {
                    diffMin = System.Math.Abs(this.intervalList[i] - this.tempUpTestSetting.Setting.Interval);
                    minIndex = i;
                }
            }
            this.comoboxInterval.SelectedIndex = minIndex;

            //予想時間設定に従ってフレームに反映する
            double testTimeLength = 0;
            // The predicted test length is read in seconds and rounded to whole seconds below.
            this.tempUpTestSetting.Setting.GetPredictTimeLengthSetting(out testTimeLength);

            long tempTestTimeLength = (long)(System.Math.Round(testTimeLength));
            // The largest unit that divides the length exactly is used: 7200 s shows 2 hours, 180
            // s shows 3 minutes, 90 s shows 90 seconds, and 0 shows 0 seconds.
            if (tempTestTimeLength > 0 && tempTestTimeLength % 3600 == 0)
            {
                //完全に時間なら
                comoboxPredictTimeUnit.SelectedIndex = 2;   //単位：時
                tbPredictTime.Text = (tempTestTimeLength / 3600).ToString();
            }
            else if (tempTestTimeLength > 0 && tempTestTimeLength % 60 == 0)
            {
                //完全に分なら
                comoboxPredictTimeUnit.SelectedIndex = 1;   //単位：分
                tbPredictTime.Text = (tempTestTimeLength / 60).ToString();
            }
            else
            {
                //完全に秒なら
                comoboxPredictTimeUnit.SelectedIndex = 0;   //単位：秒
                tbPredictTime.Text = tempTestTimeLength.ToString();
            }

            // Refreshes the stop condition description from the setting.
            this.SetSettingTextBox();
        }

        /// <summary>
        /// Reverses ConvertDataToFrame before saving; the values read here are what
        /// SaveBellevanExtInfo and GetCompleteSetting later use.
        /// </summary>
        private void ConvertFrameToData()
        {
            // 基本情報
            this.tempUpTestSetting.Setting.Name = this.tbTestName.Text;
            this.tempUpTestSetting.Setting.Category = this.tbTestCategory.Text;
            this.tempUpTestSetting.Setting.ProductName = this.tbProductName.Text;
            this.tempUpTestSetting.Setting.ProductCategory = this.tbProductCategory.Text;
            this.tempUpTestSetting.Setting.ProductType = this.tbProductType.Text;
            this.tempUpTestSetting.Setting.SampleNo = this.tbSampleNo.Text;
            this.tempUpTestSetting.Setting.ProjectNo = this.tbProjectNo.Text;
            this.tempUpTestSetting.Setting.FileNo = this.tbfileNo.Text;
            // The order number comes from the node, not from a control.
            this.tempUpTestSetting.Setting.OrderNo = this.dataModel.Node.OrderNo;
            this.tempUpTestSetting.BaseTemperature = System.Convert.ToDouble(this.tbBaseTemperature.Text);
            this.tempUpTestSetting.UseBaseTemperature = (bool)this.cbUseBaseTemperature.IsChecked;
            // With no selection the stored tester is kept; a selection indexes userList directly.
            if (this.cbTester.SelectedIndex != -1)
            {
                this.tempUpTestSetting.Setting.Tester = this.userList[this.cbTester.SelectedIndex].Name;
            }

            if (this.cbConfirmor.SelectedIndex != -1)
            {
                this.tempUpTestSetting.Setting.Confirmor = this.userList[this.cbConfirmor.SelectedIndex].Name;
            }

            // The owner ID is found by the owner's displayed name in userList, giving 0 when no
            // user has that name.
            this.tempUpTestSetting.Setting.OwnerID = (long)this.userList.Where(user => user.Name == this.tbOwner.Text).Select(user => user.ID).FirstOrDefault();

            this.tempUpTestSetting.Setting.Comment = this.tbComment.Text;
            // The combo index selects the interval in seconds from the list trimmed in the
            // constructor.
            this.tempUpTestSetting.Setting.Interval = this.intervalList[this.comoboxInterval.SelectedIndex];

            this.tempUpTestSetting.StopCondition.OnlyNotified = (bool)this.cbOnlyNotified.IsChecked;
            if (this.rbTimeSpecified.IsChecked.Value)
            {
                this.tempUpTestSetting.StopCondition.Type = ConditionType.Timer;
                // A zero timer is raised to one minute, and the control is updated too so the
                // panel shows what is saved.
                if ((int)this.nudRunDay.Value == 0)
                {
                    if ((int)this.nudRunHour.Value == 0)
                    {
                        if ((int)this.nudRunMinute.Value == 0)
                        {
                            this.nudRunMinute.Value = 1;
                        }
                    }
                }
                this.tempUpTestSetting.StopCondition.RunTime = new TimeSpan((int)this.nudRunDay.Value, (int)this.nudRunHour.Value, (int)this.nudRunMinute.Value, 0);
            }
            // The radio buttons set the type; with the complex option selected, the type set by
            // the stop condition dialog stays.
            if (this.rbManual.IsChecked.Value)
            {
                this.tempUpTestSetting.StopCondition.Type = ConditionType.Manual;
            }
            if (this.rbTimeSpecified.IsChecked.Value)
            {
                this.tempUpTestSetting.StopCondition.Type = ConditionType.Timer;
            }

            //予想時間の設定に従って、試験設定に反映する　単位：秒
            int predictTime = 0;
            //可入チェック
            //入力が異常値ならできるだけ修正する
            int predictTimeValue = 0;
            // Empty text or text TryParse rejects gives 0, and negative values are clamped to 0.
            if (!string.IsNullOrEmpty(this.tbPredictTime.Text))
            {
                int.TryParse(this.tbPredictTime.Text, out predictTimeValue);
                if (predictTimeValue < 0)
                {
                    predictTimeValue = 0;
                }
            }

            //単位換算を行う
            int timeUnitScale = 1;
            // Index 2 means hours and 1 minutes; anything else is taken as seconds.
            if (this.comoboxPredictTimeUnit.SelectedIndex == 2)
            {
                timeUnitScale = 3600;   //1時間
            }
            else if (this.comoboxPredictTimeUnit.SelectedIndex == 1)
            {
                timeUnitScale = 60; //1分
            }

            // E.g. 3 with the minutes unit becomes 180 seconds.
            predictTime = predictTimeValue * timeUnitScale; //秒に換算

            //試験設定に反映
            this.tempUpTestSetting.Setting.UpdatePredictTimeLengthSetting(predictTime);
        }

        /// <summary>
        /// Shows a readable description of the current stop condition.
        /// </summary>
        private void SetSettingTextBox()
        {
            this.tbSettings.Text = ConditionParameterMaker.GetCompleteConditionDecsription(this.tempUpTestSetting.StopCondition);
        }

        /// <summary>
        /// Builds the parameter string stored in StopCondition.Parameter.
        /// </summary>
        private string GetConditionParameters()
        {
            return ConditionParameterMaker.MakeConditionParameter(this.tempUpTestSetting.StopCondition);
        }

        /// <summary>
        /// Enables controls by mode, edit right and run status. The test name is editable outside
        /// View mode; test parameters need edit rights, an unfinished test and a non-View mode;
        /// external channel settings need a created or finished test outside View mode.
        /// </summary>
        private void SetFrameEnable()
        {
            #region GeneralInfo
            // 基本情報
            this.tbTestName.IsEnabled = this.dataModel.PanelMode != WorkPanelMode.View;

            // The combined flag that every test-parameter control below depends on.
            bool parameterEditable = this.dataModel.IsEditable
                && !TestRunnerStatusHelper.IsTestFinished(this.tempUpTestSetting.Setting.Status)
                && (this.dataModel.PanelMode != WorkPanelMode.View);

            // 試験間隔
            this.comoboxInterval.IsEnabled = parameterEditable;

            // 試験終了の設定
            this.rbManual.IsEnabled = parameterEditable;
            this.rbTimeSpecified.IsEnabled = parameterEditable;
            this.rbComplicated.IsEnabled = parameterEditable;
            // The dialog button and the run time inputs also need their own stop type selected.
            this.btnSettings.IsEnabled = parameterEditable && this.rbComplicated.IsChecked.Value;
            this.nudRunDay.IsEnabled = parameterEditable && this.rbTimeSpecified.IsChecked.Value;
            this.nudRunHour.IsEnabled = parameterEditable && this.rbTimeSpecified.IsChecked.Value;
            this.nudRunMinute.IsEnabled = parameterEditable && this.rbTimeSpecified.IsChecked.Value;
            this.cbOnlyNotified.IsEnabled = parameterEditable;

            #endregion

            #region Channel Setting

            // チャネル設定画面
            this.channelSettingPanel.EnablePanel(parameterEditable);

            // 外部設定
            this.channelSettingPanel.EnablePanelExt((TestRunnerStatusHelper.IsTestCreated(this.tempUpTestSetting.Setting.Status)
                || TestRunnerStatusHelper.IsTestFinished(this.tempUpTestSetting.Setting.Status))
                && (this.dataModel.PanelMode != WorkPanelMode.View));

            #endregion

            // The confirmor can be chosen only after the test has finished, with edit rights and
            // outside View mode.
            this.cbConfirmor.IsEnabled = this.dataModel.IsEditable
                && TestRunnerStatusHelper.IsTestFinished(this.tempUpTestSetting.Setting.Status)
                && (this.dataModel.PanelMode != WorkPanelMode.View);
        }
    }
}

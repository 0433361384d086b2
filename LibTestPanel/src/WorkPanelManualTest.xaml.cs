/*
 * Lets the user create, edit or view the settings of a manual test inside a work panel. Setup must
 * run first: it builds the data model from the node and mode and binds it as the DataContext. Open
 * then gets a setting, either built locally for Create mode or fetched from the server, and copies
 * it into the controls. OnSave copies the edited fields back, adds or updates the test on the
 * server, and reports Created or Updated through the panel event handler. Close releases the
 * server-side test in every mode except Create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MelviRix.Test.Logic;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.ManualTest;
using MelviRix.Log;
using MelviRix.TestServer;
using System.Collections.ObjectModel;

namespace MelviRix.Test.Panel
{
    /// <summary>
    ///   WorkPanelManualTest の相互作用ロジック
    /// </summary>
    public partial class WorkPanelManualTest : UserControl, IWorkPanel
    {
        /// <summary>
        /// Assigned only by Setup, so Open, Close and OnSave all dereference it and need Setup to
        /// have run first.
        /// </summary>
        private WorkPanelManualTestDataModel dataModel;
        /// <summary>
        /// Optional host callback; it may be null, so every raise below is guarded.
        /// </summary>
        private PanelEventHandler panelEvent;
        /// <summary>
        /// One collection feeds both the tester and confirmor combo boxes, and ConvertDataToFrame
        /// rebuilds it on each call.
        /// </summary>
        private ObservableCollection<User> userList = new ObservableCollection<User>(); // 選択できるユーザーのリスト
        /// <summary>
        /// The setting being edited, shared by Open, OnSave and both conversion methods; it stays
        /// null when loading fails.
        /// </summary>
        private ManualTestSetting manualTestSetting;

        public WorkPanelManualTest()
        {
            InitializeComponent();
        }

        /// <summary>
        ///   Workパネルを開いた時の初期化処理
        /// </summary>
        public void Open()
        {
            // A new test has no server record yet, so its setting is built from the node instead
            // of being loaded.
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {
                manualTestSetting = CreateSetting(dataModel.Node);
            }
            else
            {
                // LoadSetting has already shown the error; the panel asks its host to close and
                // skips filling the controls, because the setting is null.
                if (!LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out manualTestSetting))
                {
                    if (panelEvent != null)
                    {
                        panelEvent(this, WorkPanelEventType.Close, null); //作業パネルを閉じる
                    }
                    return; // 設定の読み込みに失敗した
                }
            }

            ConvertDataToFrame();// データを作業パネルに表示する
        }

        /// <summary>
        ///   Workパネルを閉じた時の後処理
        /// </summary>
        public void Close()
        {
            // Edit and View panels opened the test through OpenTest in LoadSetting, so only they
            // send the matching CloseTest.
            if (dataModel.PanelMode != WorkPanelMode.Create)
            {
                TestServiceExecutor.Execute(client => client.CloseTest(dataModel.Node.ID));
            }
        }

        /// <summary>
        ///   作業パネルをセットアップする
        /// </summary>
        /// <param name="serverDataModel">データモデル</param>
        /// <param name="node">作業対象ノード</param>
        /// <param name="subNodes">作業対象ノードに属するサブノードのリスト</param>
        /// <param name="mode">作業パネルの起動モード</param>
        /// <param name="panelEvent">作業パネルのイベントハンドラ</param>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Stays empty when the node is not a TestNode.
            string ownerName = "";
            if (node is TestNode)
            {
                long ownerID = (node as TestNode).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }
            dataModel = new WorkPanelManualTestDataModel(serverDataModel, node, subNodes, mode, ownerName);// データモデルの作成
            this.panelEvent = panelEvent;
            this.DataContext = dataModel;// データコンテキストにデータモデルを割り当てる
        }

        /// <summary>
        /// サポートしているノードタイプのチェック
        /// </summary>
        /// <param name="nodeType">ノードタイプ</param>
        /// <returns></returns>
        public bool IsSupportedNodeType(long nodeType)
        {
            // Only the Test node type is accepted.
            return nodeType == (long)NodeType.Test;
        }

        /// <summary>
        ///   サポートしている作業パネルモードかどうかをチェックする
        /// </summary>
        /// <param name="mode">作業パネルモード</param>
        /// <returns>指定している作業パネルの起動モードをサポートしているかどうか</returns>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            // Create, Edit and View return true; any other mode returns false.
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

        /// <summary>
        /// サポートしているサブタイプかどうかをチェックする
        /// </summary>
        /// <param name="subType">サブタイプ名</param>
        /// <returns>該当するサブタイプをサポートしているかどうか</returns>
        public bool IsSupportedSubType(string subType)
        {
            // Exact, case-sensitive comparison.
            return (subType == "ManualTestSetting");
        }

        /// <summary>
        /// 作業パネルを閉じてもよいか判断する
        /// </summary>
        /// <returns>作業パネルを閉じてもよいかどうか</returns>
        public bool CanClose()
        {
            // Always allows closing; unsaved edits are not checked.
            return true;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null)
            {
                // The Close event carries no node.
                panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Runs before the server call, so the setting already holds the current name, comment,
            // tester and confirmor.
            ConvertFrameToData(); // 作業パネルの状態をデータに変換する
            // Stays -1 unless AddTest assigns the new ID.
            long testID = -1;
            ErrorCode errCode = TestServiceExecutor.Execute(client =>
            {
                // View mode matches neither branch, so nothing is sent; if the executor still
                // reports OK, an Updated event is raised.
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // 設定の拡張情報に設定名をつなぎ足してサーバーデータベースに登録する
                    manualTestSetting.Setting.Ext05 = manualTestSetting.Setting.Ext05 + TestSetting.JoinSettingParam(manualTestSetting.Setting.Ext05, manualTestSetting.Setting.Name);
                    client.AddTest(manualTestSetting.GetCompleteSetting(), out testID);
                    // Writing the server-assigned ID into the node means the Created event hands
                    // the host a node that carries its real ID.
                    this.dataModel.Node.ID = testID;
                }
                else if (dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    client.UpdateTest(manualTestSetting.GetCompleteSetting());
                }
            });
            // On failure, no event is raised and the panel stays open, showing the error code
            // together with this control's Name.
            if (errCode == ErrorCode.OK)
            {
                if (panelEvent != null)
                {
                    panelEvent(this, dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.Created : WorkPanelEventType.Updated, dataModel.Node);
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, (int)errCode, this.Name);
            }
            }

            /// <summary>
        /// 作業パネルの状態をデータに変換する
        /// </summary>
        private void ConvertFrameToData()
        {
            // Only these four fields are copied back; the start, end and create times shown in the
            // date controls are not read here.
            TestSetting setting = manualTestSetting.Setting;
            setting.Name = tbTestName.Text;
            setting.Comment = tbComment.Text;
            // The combo boxes' Text is stored, so a typed name that is not in the list is saved as
            // it stands.
            setting.Tester = cbTester.Text;
            setting.Confirmor = cbConfirmor.Text;

        }

        /// <summary>
        /// データを作業パネルに表示する
        /// </summary>
        private void ConvertDataToFrame()
        {
            TestSetting setting = manualTestSetting.Setting;

            tbTestName.Text = setting.Name;
            // DisplayDate only positions the calendar view; the Text lines below set the shown
            // value. For a new test, StartTime is DateTime.MinValue, so it shows 0001/01/01
            // 00:00:00.
            tbStartTime.DisplayDate = setting.StartTime;// 作業パネルカレンダーの検索開始位置を指定する
            tbEndTime.DisplayDate = setting.EndTime;
            tbCreateTime.DisplayDate = setting.CreateTime;
            // In this custom format, "/" and ":" are culture-dependent date and time separators,
            // not literal characters.
            tbStartTime.Text = setting.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbEndTime.Text = setting.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbCreateTime.Text = setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            tbComment.Text = setting.Comment;

            // Clearing first keeps repeated calls from adding the users twice.
            userList.Clear();
            foreach (User user in dataModel.ServerDataModel.UserList)
            {
                // Only the ID and Name are copied into new objects, so removing an entry here
                // leaves the server model's list untouched.
                userList.Add(new User() { ID = user.ID, Name = user.Name });// ユーザーをコンボボックスのリストに登録する
            }
            // If there is no all-users entry, FirstOrDefault returns null and Remove(null) just
            // returns false.
            userList.Remove(userList.Where(u => u.ID == User.AllUserID).FirstOrDefault());// 全ユーザーを表示しないようにする
            cbTester.ItemsSource = userList;
            cbConfirmor.ItemsSource = userList;
            cbTester.Text = setting.Tester;
            cbConfirmor.Text = setting.Confirmor;

            // Reads the server list, not userList, and uses the setting's OwnerID; if no user
            // matches, FirstOrDefault gives null and the box is empty.
            tbOwner.Text = dataModel.ServerDataModel.UserList
                .Where(p => p.ID == setting.OwnerID)
                .Select(p => p.Name)
                .FirstOrDefault(); // テストの作業者名を設定する
        }

        /// <summary>
        /// サーバーに登録する作業パネルの設定を作成する
        /// </summary>
        /// <param name="node">新規作成テストのノード</param>
        /// <returns>作業パネルの設定</returns>
        private ManualTestSetting CreateSetting(Node node)
        {
            // The node must be a TestNode; otherwise the as-cast yields null and reading InnerName
            // throws.
            string[] stringArray = TestSetting.SplitSettingParam((node as TestNode).InnerName);

            ManualTestSetting setting = new ManualTestSetting();
            setting.Setting.Type = (long)NodeType.Test;
            setting.Setting.ParentID = node.ParentID;//新規テストの親テストIDに元々のテストの親テストIDを登録する
            setting.Setting.ParentType = node.ParentType;//新規テストの親テスト種別に元々のテストの親テスト種別を登録する
            setting.Setting.DisplayName = ""; // ツリー表示には不要
            setting.Setting.Name = node.Name;
            setting.Setting.CreateTime = DateTime.Now;
            setting.Setting.UpdateTime = DateTime.Now;
            setting.Setting.OwnerID = dataModel.ServerDataModel.CurrentUser.ID;
            setting.Setting.Category = "";
            setting.Setting.ProductName = "";
            setting.Setting.ProductType = "";
            setting.Setting.ProductCategory = "";
            setting.Setting.SampleNo = "";
            setting.Setting.ProductNo = "";
            setting.Setting.FileNo = "";
            setting.Setting.ProjectNo = "";
            setting.Setting.Tester = dataModel.ServerDataModel.CurrentUser.Name; // 作業者名只今ログインしているユーザーの名前を入力する
            setting.Setting.Confirmor = "";
            // MinValue marks times for a test that has not run.
            setting.Setting.StartTime = DateTime.MinValue;
            setting.Setting.EndTime = DateTime.MinValue;
            setting.Setting.Comment = "";
            setting.Setting.Interval = SystemSetting.Setting.DefaultInterval;
            setting.Setting.Status = TestRunStatus.Idle;
            // With three or more parts, parts 1 and 2 build InnerName and part 0 goes to Ext05.
            // For example, with parts "a", "b" and "c", InnerName is MakeInnerName("b", "c") and
            // Ext05 is "a". With one or two parts, InnerName is empty; with none, both are empty.
            setting.Setting.InnerName = stringArray.Length > 2 ? TestSetting.MakeInnerName(stringArray[1], stringArray[2]) : "";
            setting.Setting.Ext05 = stringArray.Length > 0 ? stringArray[0] : "";
            setting.Setting.ClassName = "ManualTestSetting";

            //公開設定
            setting.Setting.AccessableUserIDs.Add(User.AllUserID);
            return setting;
        }

        /// <summary>
        /// サーバーからパネルの設定を読み込む
        /// </summary>
        /// <param name="testID">読み込むテストのID</param>
        /// <param name="testType">読み込むテストの種別</param>
        /// <param name="satTestSetting">読み込んだパネルの設定</param>
        /// <returns>パネルの設定を読み込めたかどうか</returns>
        private bool LoadSetting(long testID, long testType, out ManualTestSetting satTestSetting)
        {
            // Stays null unless OpenTest fills it.
            TestSetting setting = null;
            ErrorCode errCode = TestServiceExecutor.Execute(client =>
            {
                client.OpenTest(testID, testType, out setting);
            });
            if (errCode == ErrorCode.OK)
            {
                satTestSetting = new ManualTestSetting(setting);
            }
            else
            {
                satTestSetting = null;
                // Unlike OnSave, the dialog is shown without the panel's Name.
                MessageDialog.ShowError(Application.Current.MainWindow, (int)errCode);
            }
            return errCode == ErrorCode.OK;
        }

        /// <summary>
        /// テスト名に保存できない文字を削除する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tbTestName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Filters every edit of the test name.
            string validName = FileHelper.GetSafeFilename(tbTestName.Text);// 保存できない文字を削除する
            if (validName != tbTestName.Text)
            {
                // The caret position is captured now, because replacing the text later resets it.
                int oldSelectionStart = tbTestName.SelectionStart;
                // Setting Text again fires this handler once more, but the text is then already
                // valid, so validName matches it and no further update is queued.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    tbTestName.Text = validName;
                    tbTestName.SelectionStart = oldSelectionStart;
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);// ここではテキストを変更できないので、ディスパッチャキューに入れて次のチャンスで変更する
            }
            // Uses the cleaned name, so an empty name or one made only of removed characters
            // disables saving, even before the deferred update runs.
            btnOK.IsEnabled = validName.Length > 0; // 名前が有効になったら保存可能スイッチを入れる
        }
    }
}

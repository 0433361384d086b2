using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CustomWindow;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Editor;
using MelviRix.Test.Navigation;
using MelviRix.Test.Panel;
using MelviRix.TestServer;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace MelviRix.DAQTest
{
    /// <summary>
    /// The shell: the navigation tree over the server's nodes, the work panel of the selected
    /// node (WorkPanelSelector) and the toolbar that drives it; the owner of every dialog and the
    /// program's one IBusyIndicator.
    /// </summary>
    public partial class MainWindow : Window, IBusyIndicator
    {
        private readonly ServerDataModel serverDataModel;
        private readonly ObservableCollection<NavigationItemDataModel> roots = new ObservableCollection<NavigationItemDataModel>();
        private SearchItemDataModel searchItem;
        private NavigationItemDataModel currentItem;

        public MainWindow(ServerDataModel serverDataModel)
        {
            InitializeComponent();
            // The owner of the dialogs, also of those the panels show while they are set up here.
            Application.Current.MainWindow = this;
            this.serverDataModel = serverDataModel;
            tbStatus.Text = serverDataModel.CurrentUser?.Name + " @ " + serverDataModel.HostName;
            selector.PanelEvent = OnPanelEvent;
            selector.CreatePluginPanels(serverDataModel.SvrInfo);
            LoadTree();
            FillNewMenu();
            // The start picture (MainBackGround.jpg) shows on the root node.
            selector.ShowPanel(serverDataModel, new Node() { Type = (long)NodeType.Root }, new List<Node>(), WorkPanelMode.Work);
            UpdateToolbar();
        }

        #region Navigation

        /// <summary>
        /// The root folders of the server (their node id is their type) and the search results
        /// </summary>
        private void LoadTree()
        {
            long lcid = SystemSetting.Setting.GetSystemLCID();
            foreach (NodeType type in new[] { NodeType.ProjectFolder, NodeType.DeviceFolder, NodeType.BenchFolder, NodeType.UserFolder, NodeType.RoleFolder })
            {
                Node node = null;
                if (TestServiceExecutor.Execute(c => c.GetNode((long)type, out node, lcid)) != ErrorCode.NoError || node == null)
                {
                    continue;
                }
                switch (type)
                {
                    case NodeType.ProjectFolder: roots.Add(new TestManagerItemDataModel(node, null, true, lcid)); break;
                    case NodeType.DeviceFolder: roots.Add(new DevicesItemDataModel(node, null, true, lcid)); break;
                    case NodeType.BenchFolder: roots.Add(new BenchesItemDataModel(node, null, true, lcid)); break;
                    case NodeType.UserFolder: roots.Add(new UsersItemDataModel(node, serverDataModel.CurrentUser, null, false, lcid)); break;
                    default: roots.Add(new RolesItemDataModel(node, null, false, lcid)); break;
                }
            }
            long search = (long)NodeType.SearchFolder;
            searchItem = new SearchItemDataModel(new TestDirectory() { ID = search, RefID = search, Type = search, Name = serverDataModel.GetStringRes((int)search, (int)lcid) }, null, true, lcid);
            roots.Add(searchItem);
            tvNodes.ItemsSource = roots;
        }

        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            NavigationItemDataModel item = e.NewValue as NavigationItemDataModel;
            if (item == null || item == currentItem || item.Node == null)
            {
                return;
            }
            // A node opens in its work panel where there is one (runners, user list...), else for viewing.
            WorkPanelMode mode = selector.FindWorkPanel(item.Node.Type, WorkPanelMode.Work, SubType(item.Node)) != null ? WorkPanelMode.Work : WorkPanelMode.View;
            if (!ShowItem(item, item.Node, mode) && currentItem != null)
            {
                NavigationItemDataModel keep = currentItem;
                Dispatcher.BeginInvoke(new Action(() => keep.IsSelected = true));
            }
        }

        private static string SubType(Node node)
        {
            TestNode test = node as TestNode;
            return test != null && test.ClassName != null ? test.ClassName : "";
        }

        /// <summary>
        /// Shows node (the item's own, or a new one under it in Create mode) in the panel of that
        /// mode, unless the active panel may not close; the runner's events come to the toolbar.
        /// </summary>
        private bool ShowItem(NavigationItemDataModel item, Node node, WorkPanelMode mode)
        {
            if (selector.ActivePanel != null && !selector.ActivePanel.CanClose())
            {
                return false;
            }
            currentItem = item;
            // The sub-nodes are the item's children, loaded on expanding; the tree holds no users, so
            // the user list gets the server's.
            item.IsExpanded = true;
            List<Node> subNodes = item.Children.Where(c => c.Node != null).Select(c => c.Node).ToList();
            if (item is UsersItemDataModel)
            {
                ObservableCollection<User> users = null;
                if (TestServiceExecutor.Execute(c => c.GetUserList(out users)) == ErrorCode.NoError)
                {
                    serverDataModel.UserList = users;
                }
                subNodes = serverDataModel.UserList.Cast<Node>().ToList();
            }
            serverDataModel.SelectedNodeName = node.Name;
            serverDataModel.SelectedParentNodeName = item.Parent?.Name;
            // The handlers are set on the shared panel before its Setup and Open read them.
            AttachRunner(selector.FindWorkPanel(node.Type, mode, SubType(node)) as ITestRunner);
            AttachRunner(selector.ShowPanel(serverDataModel, node, subNodes, mode) as ITestRunner);
            UpdateToolbar();
            return true;
        }

        private void AttachRunner(ITestRunner runner)
        {
            if (runner != null)
            {
                runner.StatusChanged = (s, e) => Dispatcher.BeginInvoke(new Action(OnRunnerStatusChanged));
                runner.AutoStartNext = (s, e) => Dispatcher.BeginInvoke(new Action(StartNext));
            }
        }

        private void OnRunnerStatusChanged()
        {
            UpdateToolbar();
            if (currentItem == null)
            {
                return;
            }
            foreach (NavigationItemDataModel root in roots)
            {
                root.ReloadDataModel(currentItem.Node.Type, currentItem.Node.ID);
            }
        }

        /// <summary>
        /// A runner that stopped by itself asks for the next test of its project: it opens and starts.
        /// </summary>
        private void StartNext()
        {
            NavigationItemDataModel parent = currentItem?.Parent;
            if (parent == null)
            {
                return;
            }
            NavigationItemDataModel next = parent.Children.Skip(parent.Children.IndexOf(currentItem) + 1).FirstOrDefault(c => c is TestItemDataModel);
            if (next != null && ShowItem(next, next.Node, WorkPanelMode.Work))
            {
                next.IsSelected = true;
                RunOnActive(r => r.Start());
            }
        }

        /// <summary>
        /// The panels' events: Close closes the panel, a saved node refreshes the tree (the new
        /// node's parent, or the node itself), an opened, searched or traversed node is selected (or
        /// opened); a row selected in a panel's list stays in that panel.
        /// </summary>
        private void OnPanelEvent(object sender, WorkPanelEventType eventType, object param)
        {
            Node node = param as Node;
            switch (eventType)
            {
                case WorkPanelEventType.Close:
                    selector.ResetPanel();
                    UpdateToolbar();
                    break;
                case WorkPanelEventType.CreateSave:
                    if (currentItem != null)
                    {
                        currentItem.UpdateDataModel(currentItem.Node.Type, currentItem.Node.ID);
                    }
                    SelectNode(node);
                    break;
                case WorkPanelEventType.EditSave:
                    if (node == null)
                    {
                        break;
                    }
                    foreach (NavigationItemDataModel root in roots.ToList())
                    {
                        root.UpdateDataModel(node.Type, node.ID, true);
                    }
                    break;
                case WorkPanelEventType.OpenNode:
                    if (node != null && currentItem != null && FindItem(roots, node) == null)
                    {
                        // A node the tree does not show (a user of the user list) opens in place.
                        ShowItem(currentItem, node, selector.FindWorkPanel(node.Type, WorkPanelMode.Edit, SubType(node)) != null ? WorkPanelMode.Edit : WorkPanelMode.View);
                        break;
                    }
                    SelectNode(node);
                    break;
                case WorkPanelEventType.TraversalNode:
                case WorkPanelEventType.SearchedNode:
                    SelectNode(node);
                    break;
            }
        }

        /// <summary>
        /// Selects the loaded item of node; a test found by a search that is not loaded is shown
        /// under the search item.
        /// </summary>
        private void SelectNode(Node node)
        {
            if (node == null)
            {
                return;
            }
            NavigationItemDataModel item = FindItem(roots, node);
            if (item == null && node is TestNode)
            {
                searchItem.AddChildTestNode(searchItem.Node.RefID, (TestNode)node);
                item = FindItem(searchItem.Children, node);
            }
            if (item != null)
            {
                // Expanding the parent expands its own parents.
                if (item.Parent != null)
                {
                    item.Parent.IsExpanded = true;
                }
                item.IsSelected = true;
            }
        }

        private static NavigationItemDataModel FindItem(IEnumerable<NavigationItemDataModel> items, Node node)
        {
            foreach (NavigationItemDataModel item in items.Where(i => i.Node != null))
            {
                if (item.Node.ID == node.ID && item.Node.Type == node.Type)
                {
                    return item;
                }
                NavigationItemDataModel found = FindItem(item.Children, node);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        #endregion

        #region Menu

        /// <summary>
        /// New: a folder or a project under the selected folder, a test of each type of
        /// DAQTest.json under the selected project, a user under the users; each type can also be
        /// deleted.
        /// </summary>
        private void FillNewMenu()
        {
            miNew.Items.Clear();
            miDeleteTestType.Items.Clear();
            NodeType[] folders = { NodeType.ProjectFolder, NodeType.TestSubFolder };
            AddNewItem("Folder", folders, () => CreateFolderOrProject(new TestDirectory() { Type = (long)NodeType.TestSubFolder }));
            AddNewItem("Project", folders, () => CreateFolderOrProject(new TestSetting() { Type = (long)NodeType.Project, Status = TestRunStatus.Created }));
            for (int i = 0; i < TestConfigFile.GetProjectNum(); i++)
            {
                JToken project = TestConfigFile.GetProject(i);
                for (int j = 0; j < TestConfigFile.GetTestNum(project); j++)
                {
                    JToken test = TestConfigFile.GetTest(project, j);
                    AddNewItem(TestConfigFile.GetTestName(test), new[] { NodeType.Project }, () => CreateTest(test));
                    MenuItem delete = new MenuItem() { Header = TestConfigFile.GetTestName(test) };
                    delete.Click += (s, e) => DeleteTestType(test);
                    miDeleteTestType.Items.Add(delete);
                }
            }
            AddNewItem("User", new[] { NodeType.UserFolder }, () => CreateNode(new User() { Type = (long)NodeType.User }));
        }

        private void AddNewItem(string header, NodeType[] parentTypes, Action create)
        {
            MenuItem item = new MenuItem() { Header = header, Tag = parentTypes };
            item.Click += (s, e) => create();
            miNew.Items.Add(item);
        }

        /// <summary>
        /// New offers what may go under the selected node.
        /// </summary>
        private void OnNewOpened(object sender, RoutedEventArgs e)
        {
            foreach (MenuItem item in miNew.Items)
            {
                item.IsEnabled = currentItem != null && ((NodeType[])item.Tag).Contains((NodeType)currentItem.Node.Type);
            }
        }

        /// <summary>
        /// A folder or a project (AddTest), named in a dialog, under the selected folder; the tree
        /// reloads and selects it as after a panel's save.
        /// </summary>
        private void CreateFolderOrProject(Node node)
        {
            TextBox name = new TextBox() { Margin = new Thickness(12), Width = 240 };
            node.ParentID = currentItem.Node.RefID;
            node.ParentType = currentItem.Node.Type;
            node.AccessableUserIDs.Add(User.AllUserID);
            long id = 0;
            if (new CustomDialog(this, "Name", true, name, dialog =>
            {
                node.Name = name.Text;
                TestSetting project = node as TestSetting;
                ErrorCode result = TestServiceExecutor.Execute(c =>
                {
                    if (project != null)
                    {
                        // The prefix of its tests' Ext05: their data go under "<Ext05>_<project>" as the project's own.
                        project.Ext05 = project.Name;
                        c.AddTest(project, out id);
                    }
                    else
                    {
                        c.AddDirectory((TestDirectory)node, out id);
                    }
                });
                if (result != ErrorCode.NoError)
                {
                    MessageDialog.ShowError((Window)dialog, (int)result);
                }
                return result == ErrorCode.NoError;
            }).ShowDialog() == true)
            {
                node.ID = id;
                OnPanelEvent(this, WorkPanelEventType.CreateSave, node);
            }
        }

        /// <summary>
        /// A test of a DAQTest.json type under the selected project. Its inner name is "project
        /// prefix|project type|test type": the editors' CreateSetting keeps the types as the test's
        /// inner name (by which the runners and the report find the type) and starts Ext05 with the
        /// prefix. A type without a Create panel of its own (one made in the test-type editor) is
        /// made from its DAQTest.json entry and opens in Edit.
        /// </summary>
        private void CreateTest(JToken test)
        {
            TestSetting project = null;
            ErrorCode result = TestServiceExecutor.Execute(c => c.GetProject(currentItem.Node.ID, out project));
            if (result != ErrorCode.NoError)
            {
                MessageDialog.ShowError(this, (int)result);
                return;
            }
            string projectType = TestConfigFile.GetTestProjectName(test);
            string className = (string)test["类名"];
            string name = TestConfigFile.GetTestName(test);
            TestNode node = new TestNode() { Type = (long)NodeType.Test, ClassName = className, Name = name, InnerName = TestSetting.JoinSettingParam(project.Ext05, projectType, name) };
            if (selector.FindWorkPanel(node.Type, WorkPanelMode.Create, className) != null)
            {
                CreateNode(node);
                return;
            }
            // CreateTestSetting joins the project setting's inner name (here the type's project type) and the type's name.
            project.InnerName = projectType;
            node.ParentID = currentItem.Node.RefID;
            node.ParentType = currentItem.Node.Type;
            node.CreateTime = node.UpdateTime = DateTime.Now;
            TestSetting setting;
            long id = 0;
            TestConfigFile.CreateTestSetting(serverDataModel, (TestNode)currentItem.Node, project, node, test, currentItem.Children.Count, out setting);
            result = TestServiceExecutor.Execute(c => c.AddTest(setting, out id));
            if (result != ErrorCode.NoError)
            {
                MessageDialog.ShowError(this, (int)result);
                return;
            }
            currentItem.UpdateDataModel(currentItem.Node.Type, currentItem.Node.ID);
            NavigationItemDataModel item = FindItem(currentItem.Children, new Node() { ID = id, Type = node.Type });
            if (item != null && ShowItem(item, item.Node, WorkPanelMode.Edit))
            {
                item.IsSelected = true;
            }
        }

        private void CreateNode(Node node)
        {
            if (currentItem != null)
            {
                node.ParentID = currentItem.Node.RefID;
                node.ParentType = currentItem.Node.Type;
                ShowItem(currentItem, node, WorkPanelMode.Create);
            }
        }

        private void OnShowNode(object sender, RoutedEventArgs e)
        {
            if (currentItem != null)
            {
                ShowItem(currentItem, currentItem.Node, (WorkPanelMode)((MenuItem)sender).Tag);
            }
        }

        /// <summary>
        /// 041's test-type editor, on the type of the selected test (else the customized one)
        /// </summary>
        private void OnEditTestType(object sender, RoutedEventArgs e)
        {
            string className = SubType(currentItem?.Node ?? new Node());
            JToken test = TestConfigFile.FindTest(className) ?? TestConfigFile.FindTest("CustomizedTestSetting");
            WTestTypeEditor editor = new WTestTypeEditor();
            editor.Setup(serverDataModel, TestConfigFile.GetTestProjectName(test), TestConfigFile.GetTestName(test), test);
            if (new CustomResizableDialog(this, "Test types", true, editor, o => editor.Save()).ShowDialog() == true)
            {
                // The editor wrote DAQTest.json: the panels read the new types.
                TestConfigFile.LoadConfig();
                FillNewMenu();
            }
        }

        /// <summary>
        /// Deletes a test type from DAQTest.json through 041's editor; New is rebuilt as after a save.
        /// </summary>
        private void DeleteTestType(JToken test)
        {
            string projectType = TestConfigFile.GetTestProjectName(test);
            string name = TestConfigFile.GetTestName(test);
            if (MessageDialog.ShowWarning(this, "Delete the test type [" + name + "]?"))
            {
                WTestTypeEditor editor = new WTestTypeEditor();
                editor.Setup(serverDataModel, projectType, name, test);
                if (editor.DeleteTestType(projectType, name))
                {
                    TestConfigFile.LoadConfig();
                    FillNewMenu();
                }
            }
        }

        /// <summary>
        /// The logged-in user's own password
        /// </summary>
        private void OnChangePassword(object sender, RoutedEventArgs e)
        {
            PasswordBox[] boxes = { new PasswordBox(), new PasswordBox(), new PasswordBox() };
            string[] labels = { "Old password", "New password", "Confirm new password" };
            StackPanel content = new StackPanel() { Margin = new Thickness(12), Width = 240 };
            for (int i = 0; i < boxes.Length; i++)
            {
                content.Children.Add(new Label() { Content = labels[i] });
                content.Children.Add(boxes[i]);
            }
            new CustomDialog(this, "Change password", true, content, dialog =>
            {
                ErrorCode result = serverDataModel.ChangePassword(boxes[0].Password, boxes[1].Password, boxes[2].Password);
                if (result != ErrorCode.NoError)
                {
                    MessageDialog.ShowError((Window)dialog, (int)result);
                }
                return result == ErrorCode.NoError;
            }).ShowDialog();
        }

        private void OnExit(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (selector.ActivePanel != null && !selector.ActivePanel.CanClose())
            {
                e.Cancel = true;
                return;
            }
            selector.ResetPanel();
        }

        #endregion

        #region Toolbar

        private void UpdateToolbar()
        {
            ITestRunner runner = selector.ActivePanel as ITestRunner;
            ITestRecoverable recoverable = selector.ActivePanel as ITestRecoverable;
            TestRunStatus status = runner != null ? runner.GetStatus() : TestRunStatus.None;
            bool running = (status & TestRunStatus.RunMask) == TestRunStatus.Running;
            bool pausing = (status & TestRunStatus.TestPausing) == TestRunStatus.TestPausing;
            btnStart.IsEnabled = runner != null && !running;
            btnStop.IsEnabled = runner != null && runner.CanStop();
            btnCancel.IsEnabled = runner != null && running && runner.CanCancelWhileRunning();
            btnPause.IsEnabled = recoverable != null && running && !pausing && recoverable.CanPause();
            btnResume.IsEnabled = recoverable != null && pausing;
            btnStatistic.IsEnabled = runner != null && runner.CanMakeStatistic();
            btnRangeMath.IsEnabled = runner != null && runner.CanMakeRangeMath();
            btnReport.IsEnabled = runner != null && runner.CanMakeReport();
            btnExportCSV.IsEnabled = runner != null && runner.CanExportCSV();
            btnExportBinary.IsEnabled = runner != null && runner.CanExportBinary();
            btnExportImage.IsEnabled = runner != null;
            btnExportTrendImage.IsEnabled = selector.ActivePanel is IExportTrendImage;
        }

        /// <summary>
        /// Runs a call on the active runner; a refusal is shown with its code
        /// </summary>
        private void RunOnActive(Func<ITestRunner, ErrorCode> call)
        {
            ITestRunner runner = selector.ActivePanel as ITestRunner;
            if (runner != null)
            {
                ErrorCode result = call(runner);
                if (result != ErrorCode.NoError)
                {
                    MessageDialog.ShowError(this, (int)result);
                }
            }
            OnRunnerStatusChanged();
        }

        private void OnStart(object sender, RoutedEventArgs e) { RunOnActive(r => r.Start()); }
        private void OnStop(object sender, RoutedEventArgs e) { RunOnActive(r => r.Stop()); }
        private void OnCancel(object sender, RoutedEventArgs e) { RunOnActive(r => r.Cancel()); }
        private void OnPause(object sender, RoutedEventArgs e) { RunOnActive(r => ((ITestRecoverable)r).Pause()); }
        private void OnResume(object sender, RoutedEventArgs e) { RunOnActive(r => ((ITestRecoverable)r).Resume()); }
        private void OnStatistic(object sender, RoutedEventArgs e) { RunOnActive(r => { r.MakeStatistic(); return ErrorCode.NoError; }); }
        private void OnRangeMath(object sender, RoutedEventArgs e) { RunOnActive(r => { r.MakeRangeMath(); return ErrorCode.NoError; }); }

        private void OnExportCSV(object sender, RoutedEventArgs e)
        {
            string path = AskSavePath("CSV|*.csv");
            if (path != null)
            {
                RunOnActive(r => { r.ExportCSV(new CSVExportSetting() { exportPath = path, exportFileHeader = true, stepDataNum = 1 }); return ErrorCode.NoError; });
            }
        }

        private void OnExportBinary(object sender, RoutedEventArgs e)
        {
            // The test's setting goes to the file named, its data (.ptf) and display (.pts) beside it.
            string path = AskSavePath("Test data|*.pti");
            if (path != null)
            {
                RunOnActive(r => { r.ExportBinary(path); return ErrorCode.NoError; });
            }
        }

        private void OnExportImage(object sender, RoutedEventArgs e)
        {
            string path = AskSavePath("PNG|*.png");
            if (path != null)
            {
                RunOnActive(r => { r.ExportImage(path); return ErrorCode.NoError; });
            }
        }

        private void OnExportTrendImage(object sender, RoutedEventArgs e)
        {
            string path = AskSavePath("PNG|*.png");
            if (path != null)
            {
                ((IExportTrendImage)selector.ActivePanel).ExportTrendImage(path, false);
            }
        }

        /// <summary>
        /// The test's report, as a runner makes it when given no system data: the temperature-rise
        /// runner has the server fill the test type's template (kind Report), then downloads and
        /// opens it.
        /// </summary>
        private void OnReport(object sender, RoutedEventArgs e)
        {
            RunOnActive(r => { r.MakeReportData(new JObject() { ["kind"] = (int)TemplateKind.Report }, null); return ErrorCode.NoError; });
        }

        /// <summary>
        /// Offline data: a test's data file (.ptf) with its setting in the .pti beside it (as Export
        /// data writes them) opens as the offline node (id 8 under 0), whose setting and data the
        /// runners take from here: in the data viewer, or in its own runner where its class has
        /// offline files of its own beside it (dual-interval "-2.ptf", multi-interval "-wave").
        /// </summary>
        private void OnOpenDataFile(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog() { Filter = "Trend data|*.ptf" };
            if (dialog.ShowDialog(this) != true || (selector.ActivePanel != null && !selector.ActivePanel.CanClose()))
            {
                return;
            }
            string settingPath = Path.ChangeExtension(dialog.FileName, "pti");
            if (!File.Exists(settingPath))
            {
                MessageDialog.ShowError(this, (int)ErrorCode.SpecifiedFileNotExists);
                return;
            }
            TestSetting setting = TestSetting.LoadFromBinaryFile(settingPath);
            serverDataModel.OfflineTestSetting = setting;
            serverDataModel.OfflineTestDataPath = dialog.FileName;
            string className = new[] { "DualIntervalTestSetting", "MultiIntervalTestSetting", "MultiIntervalManualTestSetting" }.Contains(setting.ClassName) ? setting.ClassName : "DataViewerSetting";
            TestNode node = new TestNode() { ID = WorkPanelTestRunnerDataModel.offlineDataNodeID, ParentID = 0, Type = (long)NodeType.Test, ClassName = className, Name = setting.Name };
            AttachRunner(selector.FindWorkPanel(node.Type, WorkPanelMode.Work, node.ClassName) as ITestRunner);
            AttachRunner(selector.ShowPanel(serverDataModel, node, new List<Node>(), WorkPanelMode.Work) as ITestRunner);
            UpdateToolbar();
        }

        private string AskSavePath(string filter)
        {
            SaveFileDialog dialog = new SaveFileDialog() { Filter = filter };
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }

        #endregion

        #region IBusyIndicator

        public void ShowBusyIndicator()
        {
            Dispatcher.Invoke(() => { busyText.Text = ""; busyProgress.IsIndeterminate = true; busyOverlay.Visibility = Visibility.Visible; });
        }

        public void HideBusyIndicator()
        {
            Dispatcher.Invoke(() => busyOverlay.Visibility = Visibility.Collapsed);
        }

        public void ShowProgressIndicator(string tip)
        {
            Dispatcher.Invoke(() => { busyText.Text = tip; busyProgress.IsIndeterminate = false; busyProgress.Value = 0; busyOverlay.Visibility = Visibility.Visible; });
        }

        public void HideProgressIndicator()
        {
            HideBusyIndicator();
        }

        public void UpdateProgressIndicator(int progress, string tip = "")
        {
            Dispatcher.Invoke(() => { busyProgress.Value = progress; busyText.Text = tip != "" ? tip : busyText.Text; });
        }

        #endregion
    }
}

/*
 * Implements a paged search panel. Setup builds a WorkPanelSearchDataModel and fills the device
 * combo. Each search, page change or page-size change then goes through SearchTest, which asks the
 * data model for one page of results from the test service. The static SearchUnit, shared by every
 * panel of this type, decides whether the data model calls SearchTest or SearchProject. For
 * non-admin users each result row is checked against the access lists of its parent settings and
 * directories, and only rows found accessible get the resource text marking them visitable.
 * Selecting or double-clicking a row raises panel events through the handler passed to Setup.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Resources;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelSearch.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelSearch : UserControl, IWorkPanel
    {
        /// <summary>
        /// Forwards to the data model's static property, so the choice is shared by all panels of
        /// this type and can be set before Setup has run.
        /// </summary>
        public static MelviRix.Test.Panel.Common.SearchUnit SearchUnit
        {
            get
            {
                return WorkPanelSearchDataModel.SearchUnit;
            }
            set
            {
                WorkPanelSearchDataModel.SearchUnit = value;
            }
        }
        /// <summary>
        /// Bound to the search group box in Setup. SearchTest normalises its dates and
        /// cbDeviceName_SelectionChanged writes its DeviceID.
        /// </summary>
        SearchSetting searchingSetting = new Base.SearchSetting();
        /// <summary>
        /// Rows shown in the grid, refilled on each successful search from the data model's
        /// NodeListView.
        /// </summary>
        ObservableCollection<TestInfo> nodeForDisp = new ObservableCollection<TestInfo>();
        /// <summary>
        /// Items of the device combo. After LoadAllDevices the first entry is the all-devices
        /// placeholder with ID -1.
        /// </summary>
        ObservableCollection<DeviceSetting> deviceList = new ObservableCollection<DeviceSetting>();
        private int numPerPage = 10;
        private int currentPage = 1;
        /// <summary>
        /// Page count from the last successful search. It starts at 1 and becomes 0 when a search
        /// finds nothing.
        /// </summary>
        private int allPageNum = 1;

        private WorkPanelSearchDataModel dataModel;
        private PanelEventHandler panelEvent;

        public WorkPanelSearch()
        {
            InitializeComponent();
        }

        #region IWorkPanel 实现


        public void Open()
        {

        }

        public void Close()
        {

        }

        public void Setup(IServerDataModel serverDataModel, MelviRix.Test.Base.Node node, List<MelviRix.Test.Base.Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            #region "多用户用"
            long userId;
            if (node is Base.SearchSetting)
            {
                userId = ((Base.SearchSetting)node).OwnerID;
                String userName = serverDataModel.GetUserName(userId);
            }
            #endregion

            // Must exist before LoadAllDevices, which reads the device list through
            // dataModel.ServerDataModel.
            dataModel = new WorkPanelSearchDataModel(serverDataModel, node, subNodes, mode);

            // Read before LoadAllDevices clears the list, because on a later Setup that list is
            // already bound and clearing it resets the combo's selection.
            var selectItem = cbDeviceName.SelectedIndex;
            LoadAllDevices();

            this.groupBoxSearch.DataContext = searchingSetting;
            this.dgFolderList.ItemsSource = nodeForDisp;
            this.cbDeviceName.ItemsSource = deviceList;
            DataContext = this;
            this.panelEvent = panelEvent;
            // Restores the earlier index only if the reloaded list still has that many entries.
            // Otherwise it selects the first entry, or nothing when the list is empty.
            if (selectItem != -1 && deviceList.Count > selectItem)
            {
                cbDeviceName.SelectedIndex = selectItem;
            }
            else
            {
                if (deviceList.Count > 0)
                {
                    this.cbDeviceName.SelectedIndex = 0;
                }
                else
                {
                    this.cbDeviceName.SelectedIndex = -1;
                }
            }
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            if (nodeType == 15)
            {
                return true;
            }
            return false;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            switch (mode)
            {
                case WorkPanelMode.View:
                case WorkPanelMode.Edit:
                case WorkPanelMode.Create:
                    return true;
            }

            return false;
        }
        public bool IsSupportedSubType(string subType)
        {
            return true;
        }

        public bool CanClose()
        {
            return true;
        }

        #endregion

        /// <summary>
        /// The Search button always restarts at page 1 with the current criteria.
        /// </summary>
        private void OnSearch(object sender, RoutedEventArgs e)
        {
            SearchTest(1);
        }

        private void Row_DoubleClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var selectedItem = this.dgFolderList.SelectedItem as TestInfo;
            if (this.panelEvent != null)
            {
                // Rows whose Visitable text is the empty string are not opened.
                if (selectedItem.Visitable == "")
                {
                    return;
                }
                TestNode node = null;
                // Fetches the test node from the service by the row's node ID.
                ErrorCode error = TestServiceExecutor.Execute(client =>
                {
                    client.GetTestNode(selectedItem.Node.ID, out node);
                });
                if (error == ErrorCode.Success && node != null)
                {
                    Node projectNode = node;

                    // Climbs the parents until a node of type 4 is reached, stopping early if a
                    // lookup fails or returns nothing. projectNode then holds the highest ancestor
                    // reached.
                    while (projectNode.Type != 4)
                    {
                        Node foundNode = null;
                        error = TestServiceExecutor.Execute(client =>
                        {
                            client.GetNode(projectNode.ParentID, out foundNode, 2052);
                        });

                        if (error != ErrorCode.Success || foundNode == null)
                        {
                            break;
                        }
                        else
                        {
                            projectNode = foundNode;
                            // Because projectNode and foundNode are the same object here, this
                            // overwrites the found node's ID with its RefID. The next lookup uses
                            // its ParentID.
                            projectNode.ID = foundNode.RefID;
                        }
                    }

                    // Both the test node and the top ancestor must have a positive ParentID for a
                    // TraversalNode event; otherwise the handler gets SearchedNode.
                    if (node.ParentID > 0 && projectNode.ParentID > 0)
                    {
                        this.panelEvent.Invoke(this, WorkPanelEventType.TraversalNode, node);
                    }
                    else
                    {
                        this.panelEvent.Invoke(this, WorkPanelEventType.SearchedNode, node);
                    }
                }
            }
        }

        private void dgFolderList_SelectionChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            var selectedItem = this.dgFolderList.SelectedItem as TestInfo;
            if (this.panelEvent != null && selectedItem != null)
            {
                this.panelEvent.Invoke(this, WorkPanelEventType.SelectNode, selectedItem.Node);
            }
        }

        /// <summary>
        /// Acts only once Setup has created the data model. It parses the selected item's text as
        /// the page size and reruns the current page, so page 3 changing from 10 to 20 per page
        /// requests rows from offset 40.
        /// </summary>
        private void cbNumPerPage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dataModel != null && cbNumPerPage.SelectedIndex >= 0)
            {
                ComboBoxItem item = cbNumPerPage.SelectedItem as ComboBoxItem;
                string txt = item.Content.ToString();
                numPerPage = Convert.ToInt32(txt);
                
                SearchTest(currentPage);
            }
        }

        private void OnPageFirst(object sender, RoutedEventArgs e)
        {
            SearchTest(1);
        }
        private void OnPagePre(object sender, RoutedEventArgs e)
        {
            if (currentPage > 1)
            {
                SearchTest(currentPage - 1);
            }
        }
        /// <summary>
        /// Only advances while below the page count of the last successful search.
        /// </summary>
        private void OnPageNext(object sender, RoutedEventArgs e)
        {
            if (currentPage < allPageNum)
            {
                SearchTest(currentPage + 1);
            }
        }
        private void OnPageLast(object sender, RoutedEventArgs e)
        {
            SearchTest(allPageNum);
        }

        /// <summary>
        /// Stores the selected item's value as the search DeviceID; the cast requires the combo's
        /// selected value to be a long.
        /// </summary>
        void cbDeviceName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbDeviceName.SelectedIndex >= 0)
            {
                searchingSetting.DeviceID = (long)this.cbDeviceName.SelectedValue;
            }
        }

        void SearchTest(int pageNo)
        {
            ResourceManager resourceManager = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);

            // Zero-based offset of the page's first row: page 3 with 10 per page gives 20.
            int startNo = (pageNo - 1) * numPerPage;
            int totalNum = 0;
            // Drops the time of day from both dates and writes them back into the bound setting
            // before the search is sent.
            searchingSetting.StartTime = searchingSetting.StartTime.Date;
            searchingSetting.EndTime = searchingSetting.EndTime.Date;
            var error = dataModel.Search(searchingSetting, startNo, numPerPage, out totalNum);
            if (error == ErrorCode.Success)
            {
                // The grid is cleared and refilled only on success. On failure the previous rows
                // stay and an error dialog is shown.
                this.nodeForDisp.Clear();
                for (int i = 0; i < dataModel.NodeListView.Count; i++)
                {
                    this.nodeForDisp.Add(dataModel.NodeListView[i]);
                    // Indexing nodeForDisp by i works because it was cleared above, so row i is
                    // the item just added.
                    if (ConfigTestVisitable(nodeForDisp[i].Node))
                    {
                        nodeForDisp[i].Visitable = resourceManager.GetString("IDS_CanBeVisited");
                    }
                }

                // Rounds up: 25 results at 10 per page give 2, plus 1 for the remainder of 5, so 3
                // pages. 0 results give 0 pages.
                allPageNum = totalNum / numPerPage;
                if ((totalNum % numPerPage) > 0)
                {
                    allPageNum = allPageNum + 1;
                }

                // Caps the requested page at one past the page count before it becomes
                // currentPage, which the labels and paging buttons then use.
                if (pageNo > allPageNum + 1)
                {
                    pageNo = allPageNum + 1;
                }

                currentPage = pageNo;
                lbFoundNum.Content = totalNum.ToString();
                lbCurrentPage.Content = currentPage.ToString();
                lbAllPageNum.Content = allPageNum.ToString();
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, (int)(error));
            }
        }

        private void LoadAllDevices()
        {
            // Rebuilds the combo list: first a localized all-devices entry with ID -1, then a copy
            // of each server device's name and ID.
            deviceList.Clear();

            ResourceManager resourceManager = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            deviceList.Add(new DeviceSetting()
            {
                Name = resourceManager.GetString("IDS_ChineseAllDevice"),
                ID = -1
            });
            foreach (DeviceSetting deviceSetting in this.dataModel.ServerDataModel.DeviceList)
            {

                deviceList.Add(new DeviceSetting()
                {
                    Name = deviceSetting.Name,
                    ID = deviceSetting.ID,
                });
            }
        }

        /// <summary>
        /// Admins always get true. For other users it climbs from the node through parent test
        /// settings, then parent directories. It returns false as soon as one level's
        /// AccessableUserIDs contains neither User.AllUserID nor the current user's ID. A lookup
        /// that returns nothing ends that climb and leaves the result true.
        /// </summary>
        private bool ConfigTestVisitable(Node node)
        {
            bool visitable = true;
            TestSetting testSetting = null;
            TestDirectory dir = null;
            if (dataModel.ServerDataModel.CurrentUser.IsAdmin == false) //如果当前用户不是管理员
            {
                while (node.Type != (long)NodeType.ProjectFolder && node.Type != (long)NodeType.ProjectSubFolder)
                {
                    TestServiceExecutor.Execute(client =>
                    {
                        client.GetItemByRefID(node.ParentID, out testSetting);

                    });
                    // A parent setting is only followed when its type matches the node's
                    // ParentType. Otherwise the settings climb stops and the directory climb
                    // starts from the current node.
                    if (testSetting != null && node.ParentType == testSetting.Type)
                    {
                        node = testSetting;
                        if (!testSetting.AccessableUserIDs.Contains(User.AllUserID) && !testSetting.AccessableUserIDs.Contains(dataModel.ServerDataModel.CurrentUser.ID))
                        {
                            visitable = false;
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                // After the test-setting levels, walks the parent directories up to the project folder
                // with the same access rule.
                while (node.Type != (long)NodeType.ProjectFolder)
                {
                    // Reset on each pass so a lookup that yields nothing is seen as null and ends
                    // the loop instead of reusing the previous directory.
                    dir = null;
                    TestServiceExecutor.Execute(client =>
                    {
                        client.GetDirectoryByNodeID(node.ParentID, out dir);
                    });

                    if (dir != null)
                    {
                        node = dir;
                        if (!dir.AccessableUserIDs.Contains(User.AllUserID) && !dir.AccessableUserIDs.Contains(dataModel.ServerDataModel.CurrentUser.ID))
                        {
                            visitable = false;
                            break;
                        }
                    }
                    else
                        break;
                }
            }
            return visitable;
        }

    }


    /// <summary>
    /// Runs the service query for the panel and holds the current page of results. SearchUnit is
    /// static and so shared across instances.
    /// </summary>
    class WorkPanelSearchDataModel : WorkPanelDataModel
    {

        #region 公共拓展接口

        public static MelviRix.Test.Panel.Common.SearchUnit SearchUnit { get; set; }

        public long ParentID { get; set; }

        public ObservableCollection<TestInfo> NodeListView { get; private set; }

        /// <summary>
        /// On success it replaces NodeListView with one TestInfo per returned node and sets
        /// totalNum to the service's total count, where a null list counts as empty. On failure
        /// NodeListView is left as it was and totalNum stays 0.
        /// </summary>
        public ErrorCode Search(SearchSetting searchSetting, int startNo, int reqNum, out int totalNum)
        {
            List<TestNode> testList = null;
            totalNum = 0;
            int num = 0;

            ErrorCode error = ErrorCode.Success;
            if (SearchUnit == MelviRix.Test.Panel.Common.SearchUnit.SearchedTest)
            {
                error = TestServiceExecutor.Execute(client =>
                {
                    client.SearchTest(searchSetting, startNo, reqNum, out testList, out num);
                });
            }
            else
            {
                error = TestServiceExecutor.Execute(client =>
                {
                    client.SearchProject(searchSetting, startNo, reqNum, out testList, out num);
                });
            }


            //result
            if (error == ErrorCode.Success)
            {
                NodeListView.Clear();
                if (testList != null)
                {
                    foreach (TestNode testNode in testList)
                    {
                        NodeListView.Add(new TestInfo(testNode, ServerDataModel));
                    }
                }

                totalNum = num;
            }


            return error;
        }

        #endregion

        #region 构造函数

        public WorkPanelSearchDataModel(IServerDataModel serverDataModel, MelviRix.Test.Base.Node node, List<MelviRix.Test.Base.Node> subNodes, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            // Created here so Search can clear and fill it. The node must be non-null since its
            // ParentID is read.
            NodeListView = new ObservableCollection<TestInfo>();

            ParentID = node.ParentID;
        }

        #endregion
    }
}

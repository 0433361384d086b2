/*
 * Lists the users under a user-folder node in a grid, in Work mode only. Setup wraps each sub-node
 * in a UserInfo row, which carries a full name taken from the cached user list, localized type
 * text and an online icon. Selecting a row or double-clicking it passes that row's node to the
 * panel event callback as SelectNode or OpenNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelUserList.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelUserList : UserControl, IWorkPanel
    {
        #region Member
        
        private PanelEventHandler panelEvent;

        private WorkPanelUserListDataModel dataModel;
        #endregion

        #region IWorkPanel implementation

        public WorkPanelUserList()
        {
            InitializeComponent();
        }

        public void Open()
        {
        }

        public void Close()
        {
        }

        /// <summary>
        /// Rows are built only here, since Open does nothing, so they reflect subNodes as given at
        /// Setup.
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            this.dataModel = new WorkPanelUserListDataModel(serverDataModel, node, subNodes, mode);

            this.panelEvent = panelEvent;

            this.DataContext = dataModel;
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            return (nodeType == (int)NodeType.UserFolder);
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return (mode == WorkPanelMode.Work);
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

        #region Sub action

        /// <summary>
        /// Forwards the selected node only when both a callback and a selection exist, and also
        /// writes its node type to the console.
        /// </summary>
        private void dgUserList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UserInfo itemSelected = dgUserList.SelectedItem as UserInfo;
            if (panelEvent != null && itemSelected != null)
            {
                panelEvent(this, WorkPanelEventType.SelectNode, itemSelected.Node);
                
                System.Console.WriteLine((NodeType)itemSelected.Node.Type);
            }
        }

        /// <summary>
        /// Passes the currently selected row's node on as OpenNode.
        /// </summary>
        private void Row_DoubleClick(object sender, RoutedEventArgs e)
        {
            UserInfo itemSelected = dgUserList.SelectedItem as UserInfo;
            if (panelEvent != null)
            {
                panelEvent(this, WorkPanelEventType.OpenNode, itemSelected.Node);
            }
        }

        #endregion
    }

    /// <summary>
    /// Holds one UserInfo per sub-node, in the same order as subNodes.
    /// </summary>
    internal class WorkPanelUserListDataModel : WorkPanelDataModel
    {
        public ObservableCollection<UserInfo> NodeListView { get; private set; }
        
        public WorkPanelUserListDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            NodeListView = new ObservableCollection<UserInfo>();

            foreach(Node item in subNodes)
            {
                NodeListView.Add(new UserInfo(serverDataModel, item));
            }
        }
        
    }

    public class UserInfo
    {
        IServerDataModel serverDataModel;

        public Node Node { get; set; }

        /// <summary>
        /// Resolved on every read, as the string resource for the node type in the system's LCID.
        /// </summary>
        public string UserType
        {
            get
            {
                return serverDataModel.GetStringRes((int)Node.Type, SystemSetting.Setting.GetSystemLCID());
            }
        }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string ExtData { get; set; }

        /// <summary>
        /// An ExtData containing "Online" selects user_online_16; otherwise user_16 is used. Both
        /// come from the first merged resource dictionary. ExtData is set only for User nodes.
        /// </summary>
        public ImageSource NodeImage
        {
            get
            {
                ImageSource imageBrush;
                if (ExtData.Contains("Online"))
                {
                    imageBrush = ((System.Windows.Media.ImageBrush)Application.Current.Resources.MergedDictionaries[0]["user_online_16"]).ImageSource;
                }
                else
                {
                    imageBrush = ((System.Windows.Media.ImageBrush)Application.Current.Resources.MergedDictionaries[0]["user_16"]).ImageSource;
                }

                return imageBrush;
            }
        }

        public UserInfo(IServerDataModel serverDataModel, Node node)
        {
            this.serverDataModel = serverDataModel;
            this.Name = node.Name;
            // Matched by name rather than ID; the first match wins, and the result is null when no
            // cached user has that name.
            this.FullName = serverDataModel.UserList.Where(u => u.Name == node.Name).Select(u => u.FullName).FirstOrDefault();
            this.Node = node;

            if (node is User)
            {
                this.ExtData = ((User)node).ExtData;
            }
        }
    }
}

/*
 * Edits a single user node. Setup builds the data model and resolves the owner's name. Open, which
 * needs Setup first, either makes a default user (Create mode) or finds the user by node ID in the
 * server model's cached list. It then builds the role list and fills the text boxes. OnSave copies
 * the edits back and calls AddUser or UpdateUser through the test service. Success raises
 * CreateNode or EditNode; failure in Edit mode reloads the cached user list and shows the error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MelviRix.Test.Base;
using MelviRix.Message;
using MelviRix.TestServer;

using System.Configuration;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelUser.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelUser : UserControl, IWorkPanel
    {
        #region Member
        
        private WorkPanelUserDataModel dataModel;

        private ObservableCollection<RoleListBinding> roleListBinding = new ObservableCollection<RoleListBinding>();

        private User userEditing = new User();

        private PanelEventHandler panelEvent;

        /// <summary>
        /// Read once per panel from the MultiAuth app setting and copied into each role's Status.
        /// "1" shows radio buttons; any other value, including a missing setting, shows check
        /// boxes.
        /// </summary>
        private string multiAuth = ConfigurationManager.AppSettings["MultiAuth"];
        #endregion

        #region IWorkPanel implementation
        public WorkPanelUser()
        {
            InitializeComponent();
        }

        /// <summary>
        /// dataModel.UserProperty still refers to the User object that existed at Setup, not to the
        /// one assigned here.
        /// </summary>
        public void Open()
        {
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {
                userEditing = CreateUser(dataModel.Node);
            }
            else
            {
                // When the node ID is not in the cached user list, an empty user is shown instead.
                if (!LoadUser(dataModel.Node.ID, out userEditing))
                {
                    userEditing = new User();
                }
            }

            // Cleared so that reopening the panel does not append the roles a second time.
            roleListBinding.Clear();

            foreach (Role role in dataModel.ServerDataModel.RoleList)
            {
                // Roles are matched by ID rather than by reference, because the user's roles and
                // RoleList are separate objects.
                bool bSelect = userEditing.Roles.Where(r => r.ID == role.ID).FirstOrDefault() != null;

                roleListBinding.Add(new RoleListBinding
                {
                    DispName = role.DisplayName,
                    IsSelected = bSelect,
                    RoleForStore = role,
                    Status = multiAuth
                });
            }

            RestoreData();

            lbRoleList.ItemsSource = roleListBinding;

            // Password reset is offered only when an existing user is being edited.
            btnResetPassword.Visibility = (dataModel.PanelMode == WorkPanelMode.Edit) ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Close()
        {
        }

        /// <summary>
        /// An owner name is looked up only when the node is a User; for other nodes it stays empty.
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string owner = "";
            if (node is User)
            {
                long ownerId = ((User)node).OwnerID;
                owner = serverDataModel.GetUserName(ownerId);
            }

            this.dataModel = new WorkPanelUserDataModel(serverDataModel, node, subNodes, mode, this.userEditing, owner);

            this.panelEvent = panelEvent;

            this.DataContext = dataModel;
        }

        /// <summary>
        /// Only user nodes open in this panel.
        /// </summary>
        public bool IsSupportedNodeType(long nodeType)
        {
            return (nodeType == (int)NodeType.User);
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            // Accepts Create, Edit, View and Work modes.
            return (mode == WorkPanelMode.Create || mode == WorkPanelMode.Edit || mode == WorkPanelMode.View || mode == WorkPanelMode.Work);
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

        #region Events

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null)
            {
                panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        /// <summary>
        /// StoreData runs first so the service receives the current text and role choices. In
        /// Create mode, the new ID is written into dataModel.Node so the CreateNode event carries
        /// it. In View or Work mode, the lambda calls nothing.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            StoreData();

            ErrorCode error = TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                if (this.dataModel.PanelMode == WorkPanelMode.Create)
                {
                    long id;
                    client.AddUser(this.userEditing, out id);
                    this.dataModel.Node.ID = id;
                }
                else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    client.UpdateUser(this.userEditing);
                }
            });

            if (error == ErrorCode.OK)
            {
                if (panelEvent != null)
                {
                    panelEvent(this, dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateNode : WorkPanelEventType.EditNode, dataModel.Node);
                }
            }
            else
            {
                // After a failed edit, the cached list is reloaded so local data matches the
                // server. It is replaced only when the reload returns OK and a non-null list.
                if (dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    ObservableCollection<User> userList = null;
                    if (TestServiceExecutor.Execute((TestServiceClient client) =>
                    {
                        client.GetUserList(out userList);
                    }) == ErrorCode.OK && userList != null)
                    {
                        this.dataModel.ServerDataModel.UserList = userList;
                    }
                }
                MessageDialog.ShowError(Application.Current.MainWindow, (int)error);
            }
        }

        #endregion

        #region Sub method

        /// <summary>
        /// Takes type and parent from the node and fills placeholder name, full name and current
        /// times for the user to overwrite.
        /// </summary>
        private User CreateUser(Node node)
        {
            User user = new User();
            user.Type = node.Type;
            user.ParentID = node.ParentID;
            user.ParentType = node.ParentType;
            
            user.Name = "User01";
            user.FullName = "Full Name01";
            user.CreateTime = DateTime.Now;
            user.UpdateTime = DateTime.Now;
            return user;
        }

        private void RestoreData()
        {
            tbUserName.Text = userEditing.Name;
            tbFullName.Text = userEditing.FullName;
        }

        /// <summary>
        /// Roles are rebuilt from scratch in roleListBinding order, which follows the server
        /// RoleList, keeping only the selected entries.
        /// </summary>
        private void StoreData()
        {
            userEditing.Name = tbUserName.Text;
            userEditing.FullName = tbFullName.Text;
            userEditing.Roles.Clear();
            foreach (RoleListBinding roleBindItem in roleListBinding)
            {
                if (roleBindItem.IsSelected)
                {
                    userEditing.Roles.Add(roleBindItem.RoleForStore);
                }
            }
        }

        /// <summary>
        /// Returns the first cached user with this ID, or false when none exists.
        /// </summary>
        private bool LoadUser(long nodeID, out User user)
        {
            user = dataModel.ServerDataModel.UserList.Where(u => u.ID == nodeID).FirstOrDefault();

            return user != null;
        }

        private ErrorCode ResetPassword()
        {
            return dataModel.ServerDataModel.ResetPassword(userEditing);
        }

        #endregion

        /// <summary>
        /// Save is enabled only while the user name is non-empty.
        /// </summary>
        private void tbUserName_TextChanged(object sender, TextChangedEventArgs e)
        {
            btnOK.IsEnabled = tbUserName.Text.Length > 0;
        }

        /// <summary>
        /// Resets only after the warning naming the user is confirmed; errors are shown in a
        /// dialog.
        /// </summary>
        private void OnResetPassword( object sender, RoutedEventArgs e )
        {
            if ( MessageDialog.ShowWarning( Application.Current.MainWindow, (int)ErrorCode.TestServer_User_Reset_Password_Warning, new object[] { this.userEditing.Name } ) )
            {
                ErrorCode error = ResetPassword();
                if ( error != ErrorCode.OK )
                {
                    MessageDialog.ShowError( Application.Current.MainWindow, (int)error );
                }
            }
        }
    }

    /// <summary>
    /// Picks the role item template from RoleListBinding.Status.
    /// </summary>
    public class UserRoleControlTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CheckBoxTemplate
        {
            get;
            set;
        }

        public DataTemplate RadioButtonTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// "1" gives a radio button; "0" or any other text gives a check box. Items that are not
        /// RoleListBinding go to the base selector.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            RoleListBinding roleBindItem = item as RoleListBinding;
            if (roleBindItem != null)
            {
                if (roleBindItem.Status == "0")
                {
                    return CheckBoxTemplate;
                }
                else if (roleBindItem.Status == "1")
                {
                    return RadioButtonTemplate;
                }
                else
                {
                    return CheckBoxTemplate;
                }
            }

            return base.SelectTemplate(item, container);
        }
    }

    /// <summary>
    /// Its properties are plain auto-properties, so changing them in code does not refresh bound
    /// controls. StoreData reads IsSelected back when saving.
    /// </summary>
    public class RoleListBinding : System.ComponentModel.INotifyPropertyChanged
    {
        public string DispName
        {
            get;
            set;
        }

        public Role RoleForStore
        {
            get;
            set;
        }

        public bool IsSelected
        {
            get;
            set;
        }


        public string Status
        {
            get;
            set;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void Changed( string PropertyName )
        {
            if ( this.PropertyChanged != null )
            {
                this.PropertyChanged( this, new System.ComponentModel.PropertyChangedEventArgs( PropertyName ) );
            }
        }
    }
}

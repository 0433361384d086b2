/*
 * Shows annexes of one type in a drop-down and opens the list panel in a dialog to edit them.
 * AnnexType must be set before Setup, which loads that type from the server and selects the entry
 * whose ID matches the given value. The edit dialog shares this control's DataModel. The list is
 * saved when the panel unloads, after which the drop-down is rebound and its selection restored.
 */
namespace MelviRix.Test.Panel
{
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows;
    using CustomWindow;
    using MelviRix.Message;
    using MelviRix.Test.Logic;
    using MelviRix.Test.Base;
    using MelviRix.TestServer;

    /// <summary>
    /// WCustomFileCombobox.xaml 的交互逻辑
    /// </summary>
    public partial class WCustomFileCombobox : UserControl,INotifyPropertyChanged
    {
        private AnnexTypes type;

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        
        public ObservableCollection<ExtAnnexFileInfo> DataModel { get; set; }
        
        /// <summary>
        /// 标题 
        /// </summary>
        public string Title { get; set; }

        public AnnexTypes AnnexType
        {
            get { return type; }
            set 
            {
                type = value;
                OnPropertyChanged("AnnexType");
            }
        }

        /// <summary>
        /// 设置当前值
        /// </summary>
        /// <param name="val"></param>
        private void SetVal(ExtAnnexFileInfo val)
        {
            // Matching by ID lets a value from elsewhere select its counterpart in the freshly
            // loaded list. A null value, an empty list or no match clears the selection.
            if(val != null && this.DataModel !=null && this.DataModel.Count >0)
                this.cbxList.SelectedItem = this.DataModel.Where(c => c.ID == val.ID).FirstOrDefault();
            else
                this.cbxList.SelectedItem = null;
        }

        /// <summary>
        /// 搜索当前选中的基本条目
        /// </summary>
        public ExtAnnexFileInfo SelectedItem
        {
            get
            {
                if (this.cbxList.SelectedItem == null)
                    return null;
                else
                    return (ExtAnnexFileInfo)this.cbxList.SelectedItem;
            }
        }

        public WCustomFileCombobox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 设置下拉框的Tab INdex
        /// </summary>
        /// <param name="tabIndex"></param>
        public void SetTabIndex(int tabIndex)
        {
            cbxList.TabIndex = tabIndex;
        }

        public void Setup(ExtAnnexFileInfo val)
        {
            this.DataModel = new ObservableCollection<ExtAnnexFileInfo>();
            ObservableCollection<AnnexFileInfo> list = new ObservableCollection<AnnexFileInfo>();
            // If the request fails, the list stays empty and nothing is selected.
            if (TestServiceExecutor.Execute(delegate(TestServiceClient client)
                { client.GetAnnexs(this.AnnexType, out list, true); }) == ErrorCode.SUCCESS)
            {
                foreach (var info in list)
                {
                    var node = new ExtAnnexFileInfo(info);
                    this.DataModel.Add(node);
                }
            }
            // Points the DataContext at this control, so bindings in its markup resolve against
            // its own properties.
            this.DataContext = this;
            this.cbxList.ItemsSource = this.DataModel;
            this.SetVal(val);
        }
        
        private void btnEditTestItem_Click(object sender, RoutedEventArgs e)
        {
            // Without a Title nothing opens; the list panel's second Setup also builds its grid
            // headers from this title.
            if (string.IsNullOrWhiteSpace(Title))
                return;
            // Starts as the current choice, so closing the dialog without a double-click keeps
            // that choice.
            ExtAnnexFileInfo selItem = this.SelectedItem;
            WCommonFileListPanel panel = new WCommonFileListPanel();
            CustomDialog dialog = new CustomDialog(Application.Current.MainWindow, 
                Title, false, panel) 
            { 
                Width = 600,
                Height =800
            };
            panel.Setup(this.AnnexType, this.Title, this.DataModel, this.SelectedItem);
            // Double-clicking a row closes the dialog by setting DialogResult and records that row
            // as the new choice.
            panel.GridMouseDoubleClick += (btn, btne) => 
            { 
                dialog.DialogResult = true; 
                selItem = panel.SelectedItem;
            };
            // Saving and refreshing happen when the panel is unloaded, not after ShowDialog
            // returns. Because the list is shared, the saved rows are the same objects the
            // drop-down shows.
            panel.Unloaded += (wnd, wnde) => 
            {
                panel.OnSave();
                // Setting ItemsSource to null before assigning it again makes the drop-down
                // rebuild its items from the edited list.
                this.cbxList.ItemsSource = null;
                this.cbxList.ItemsSource = this.DataModel;
                //销毁窗口前保存当前选中项
                if (selItem != null)
                    this.cbxList.SelectedItem = this.DataModel.Where(c => c.ID == selItem.ID).FirstOrDefault();
                else
                    this.cbxList.SelectedItem = null;
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// 委托
        /// </summary>
        /// <param name="name"></param>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

/*
 * Shows a grid of annexes of one type. Rows can be added, removed, reordered, given an image from
 * disk, viewed full size and saved to the server. One Setup overload fetches the annexes into a
 * new collection; the other binds a collection supplied by the caller, so edits show up in the
 * caller's list too. Edits stay local until OnSave, which sends the whole list in grid order and
 * copies the server's file names, paths and IDs back onto rows whose image changed. The AddClicked
 * and GridMouseDoubleClick hooks let a host replace the default add and react to a row being
 * chosen.
 */
namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WCommonFileListPanel.xaml 的交互逻辑
    /// </summary>
    
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;

    using System.Windows;

    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    
    using System.Windows.Input;
    using System.Windows.Media;
    using CustomWindow;
    using MelviRix.Message;
    using MelviRix.Test.Logic;
    using MelviRix.Test.Base;
    using MelviRix.TestServer;

    public partial class WCommonFileListPanel : UserControl
    {
        public EventHandler<ExtAnnexFileInfo> AddEvent;
        public EventHandler<ExtAnnexFileInfo> DeleteEvent;
        public EventHandler<ExtAnnexFileInfo> ViewEvent;
        public EventHandler<ExtAnnexFileInfo> EditEvent;
        public EventHandler<List<ExtAnnexFileInfo>> SortEvent;
        
        /// <summary>
        /// 双击事件
        /// </summary>
        public EventHandler GridMouseDoubleClick;

        /// <summary>
        /// 添加事件
        /// </summary>
        public EventHandler AddClicked;
        
        /// <summary>
        /// 表格标题
        /// </summary>
        public string NameTitle { get; set; }

        /// <summary>
        /// 内容标题
        /// </summary>
        public string ContentTitle { get; set; }

        /// <summary>
        /// 内容过滤器
        /// </summary>
        public string FileFilter { get; set; }

        /// <summary>
        /// 文件类型
        /// </summary>
        public AnnexTypes FileType { get; set; }

        /// <summary>
        /// 是否允许编辑
        /// </summary>
        public bool EnableEdit
        {
            get
            {
                return !this.dataGrid.IsReadOnly;
            }
            set
            {
                this.dataGrid.IsReadOnly = !value;
            }
        }

        /// <summary>
        /// 数据模块
        /// </summary>
        public ObservableCollection<ExtAnnexFileInfo> DataModel { get; set; }

        /// <summary>
        /// 搜索当前选中的基本条目
        /// </summary>
        public ExtAnnexFileInfo SelectedItem
        {
            get
            {
                if (this.dataGrid.SelectedItem == null)
                    return null;
                else
                    return (ExtAnnexFileInfo)this.dataGrid.SelectedItem;
            }
        }

        public WCommonFileListPanel()
        {
            InitializeComponent();

            this.DataModel = new ObservableCollection<ExtAnnexFileInfo>();
            this.GridMouseDoubleClick = null;
            this.AddClicked = null;
        }

        /// <summary>
        /// Replaces DataModel with server data for the given type; if the request fails, the grid
        /// is bound to an empty list. Empty title arguments leave the earlier header text in place.
        /// </summary>
        public void Setup(AnnexTypes type, string name, string content)
        {
            this.DataModel = new ObservableCollection<ExtAnnexFileInfo>();
            this.FileType = type;

            if (!string.IsNullOrEmpty(name))
                this.NameTitle = name;
            if (!string.IsNullOrEmpty(content))
                this.ContentTitle = content;

            // Assumes the grid defines at least two columns, with the name first and the image
            // second.
            this.dataGrid.Columns[0].Header = this.NameTitle;
            this.dataGrid.Columns[1].Header = this.ContentTitle;

            ObservableCollection<AnnexFileInfo> list = new ObservableCollection<AnnexFileInfo>();
            if (TestServiceExecutor.Execute(delegate(TestServiceClient client)
                { client.GetAnnexs(FileType, out list, true); }) == ErrorCode.SUCCESS)
            {
                foreach (var info in list)
                {
                    var node = new ExtAnnexFileInfo(info);
                    this.DataModel.Add(node);
                }
            }
            this.dataGrid.ItemsSource = this.DataModel;
        }

        public void Setup(AnnexTypes type, string title, ObservableCollection<ExtAnnexFileInfo> content, ExtAnnexFileInfo selectedItem)
        {
            this.FileType = type;

            // Both headers are the same title with a different resource suffix; an empty title
            // keeps the earlier headers.
            if (!string.IsNullOrEmpty(title))
                this.NameTitle = title + Resource.IDS_Name2;
            if (!string.IsNullOrEmpty(title))
                this.ContentTitle = title + Resource.IDS_Image;

            this.dataGrid.Columns[0].Header = this.NameTitle;
            this.dataGrid.Columns[1].Header = this.ContentTitle;

            // Binds the caller's collection itself, so rows added, removed or reordered here
            // change that collection.
            this.DataModel = content;
            this.dataGrid.ItemsSource = this.DataModel;
            if (selectedItem != null)
                this.dataGrid.SelectedItem =this.DataModel.Where(c => c.ID == selectedItem.ID).FirstOrDefault();
        }


        #region 按键事件
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // With no AddClicked handler, a blank row of the panel's type is appended, with ID -1
            // from the default constructor. Otherwise the host decides what adding means.
            if (AddClicked == null)
            {
                ExtAnnexFileInfo info = new ExtAnnexFileInfo() 
                {
                    AnnexType = this.FileType,
                };

                this.DataModel.Add(info);
                this.dataGrid.ItemsSource = this.DataModel;
            }
            else
            {
                this.AddClicked(this, null);
            }
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // The step expression leaves i at 0, so each pass takes whichever item is first in
            // SelectedItems at that moment. The loop stops once SelectedItems.Count is 0.
            for (int i = 0; i < this.dataGrid.SelectedItems.Count; i--, i++)
            {
                ExtAnnexFileInfo info = (ExtAnnexFileInfo)this.dataGrid.SelectedItems[i];
                this.DataModel.Remove(info);
            }
            this.dataGrid.ItemsSource = this.DataModel;
        }

        public bool OnSave()
        {
            ObservableCollection<AnnexFileInfo> list = new ObservableCollection<AnnexFileInfo>();
            foreach (var item in this.DataModel)
            {
               AnnexFileInfo info = item.GetMainInfo();
               // Content is sent only for rows whose image was replaced. It is the copy's Content
               // that is set to null, so the row keeps its own image.
               if (!item.IsAnnexFileChanged)
                   info.Content = null;
                list.Add(info);
            }
            // The service receives the full list in grid order and returns it by ref, possibly
            // with new IDs and stored file names.
            ErrorCode ec= TestServiceExecutor.Execute(delegate(TestServiceClient client)
            { client.UpdateAnnexs(FileType, ref list); });


            // Reads list[i] for DataModel[i], which relies on the returned list keeping the order
            // and count it was sent with. A row is updated only when the call succeeded and its
            // image had changed. Its flag is then cleared, so the next save does not send the
            // image again.
            for (int i = 0; i < this.DataModel.Count;i++ )
            {
                ExtAnnexFileInfo info = this.DataModel[i];
                if (ec == ErrorCode.SUCCESS && info.IsAnnexFileChanged)
                {
                    info.FileName = list[i].FileName;
                    info.FolderPath = list[i].FolderPath;
                    info.ID = list[i].ID;
                    info.IsAnnexFileChanged = false;
                }
            }
           
            return ec == ErrorCode.SUCCESS;
        }

        private void buttonMove_Click(object sender, RoutedEventArgs e)
        {
            if (this.dataGrid.SelectedItem == null)
                return;

            ExtAnnexFileInfo info =(ExtAnnexFileInfo) this.dataGrid.SelectedItem;
            // The clone keeps every field and the change flag. It takes the original's place, so
            // afterwards the grid holds a different object.
            ExtAnnexFileInfo newInfo = info.Clone();

            // At the top or bottom edge the index does not change, so the row is removed and put
            // back where it was. Example: the row at index 3 of 5 moving up lands at index 2.
            int index = this.dataGrid.SelectedIndex;
            if (sender == btnUp)
            {
                if (this.dataGrid.SelectedIndex > 0)
	            {
                    index = this.dataGrid.SelectedIndex - 1;
	            }
            }
            else
            {
                if (this.dataGrid.SelectedIndex < this.DataModel.Count - 1)
	            {
                      index = this.dataGrid.SelectedIndex + 1;
	            }
            }
            
            this.DataModel.Remove(info);
            this.DataModel.Insert(index, newInfo);
            this.dataGrid.SelectedIndex = index;
            this.dataGrid.ScrollIntoView(newInfo);
        } 
        #endregion

        void dataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks on headers, scroll bars, thumbs or a cell's text box are ignored, so
            // only a click on a row counts as choosing it.
            if (e.Device.Target is DataGridColumnHeader ||
                e.Device.Target is ScrollViewer ||
                e.Device.Target is Thumb ||
                e.Device.Target is TextBox)
            {
                return;
            }

            if (GridMouseDoubleClick != null)
            {
                // The selection is captured before focus moves off the grid and set again
                // afterwards, so the handler sees the clicked row.
                ExtAnnexFileInfo select = (ExtAnnexFileInfo)dataGrid.SelectedItem;
                btnRemove.Focus();

                if (select != null)
                {
                    this.dataGrid.SelectedItem = select;
                    GridMouseDoubleClick(this, null);
                }
            }
        }

        private void btnView_OnClick(object sender, RoutedEventArgs e)
        {
            if (SelectedItem == null)
                return;
            // AnnexImg decodes the bytes anew on each read; a row with no Content gives an empty
            // detail view.
            ShowDetail.Source = SelectedItem.AnnexImg;
            // Swaps the list area for the detail area; ButtonClose_Click swaps them back.
            gdList.Visibility = Visibility.Hidden;
            spDetail.Visibility = Visibility.Visible;
        }

        private void btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem == null)
                return;
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Filter = "图片文件 (*.JPG;*.PNG;*.BMP;*.ICO;*.GIF)|*.JPG;*.PNG;*.BMP;*.ICO;*.GIF;*.JPEG";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var img = System.Drawing.Image.FromFile(openFileDialog.FileName);
                if (img != null)
                {
                    byte[] info = SerializerHelper.StoreImage(img);
                    // Images whose stored bytes exceed 6291456 are rejected with message 3086, and
                    // the row is left unchanged.
                    if(info.Length <= 6291456)
                    {
                        // The flag makes OnSave upload this Content. Only the bare file name is
                        // kept, not its folder.
                        SelectedItem.Content = info;
                        SelectedItem.IsAnnexFileChanged = true;
                        SelectedItem.OldFileName = System.IO.Path.GetFileName(openFileDialog.FileName);
                        // Assigning Content raises no notice by itself, so the image column is
                        // told to read AnnexImg again.
                        SelectedItem.OnPropertyChanged("AnnexImg");
                    }
                    else
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, 3086);
                    }
 

                    // The image has already been turned into bytes, so the Image object loaded
                    // from the file is released here.
                    img.Dispose();
                    img = null;
                }
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            gdList.Visibility = Visibility.Visible;
            spDetail.Visibility = Visibility.Hidden;
        }
    }
}

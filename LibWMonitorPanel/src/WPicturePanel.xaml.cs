/*
 * Shows a list of pictures as tabs, each tab hosting a WinForms panel that draws its image zoomed,
 * and links each picture to a data file that can be opened in an external viewer. Open builds the
 * tabs and four lists that share the tab index: the picture descriptions, their local paths, and
 * the last seen write times of the image and of its ".pts" companion. A one-second timer then
 * reloads the focused image when its file gets a newer write time, and in remote mode also uploads
 * the changed image and ".pts" file through the upload event. Buttons open the image in a paint
 * program, open the data file in the configured viewer (downloading it first in remote mode), and
 * capture the viewer's window back into the image file. Close only stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Graph.Trend;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Drawing;
using System.Drawing.Imaging;
using MelviRix.Log;

namespace MelviRix.Monitor
{
    /// <summary>
    /// WPicturePanel.xaml の相互作用ロジック
    /// </summary>
    public partial class WPicturePanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Shown as the panel's title through the DataContext binding set in the constructor.
        /// </summary>
        public string PanelTitle { get; set; }
        /// <summary>
        /// Window title searched by OnBtnGetPicture to find the viewer window to capture.
        /// </summary>
        public string AppDataWindowTitle { get; set; }
        /// <summary>
        /// Pixels cut from each edge of the captured window before it is saved as the picture.
        /// </summary>
        public Padding AppDataMargin { get; set; }
        /// <summary>
        /// Viewer executable used by OpenDataFile; its name also selects how the data file is
        /// passed to it.
        /// </summary>
        public string AppDataExeFile { get; set; }
        public bool IsAppDataPicture { get; set; }

        /// <summary>
        /// Caller's list from Open; its paths are remote or relative to the base path and are used
        /// as the upload and download targets.
        /// </summary>
        private List<PictureInfo> pictures = null;
        /// <summary>
        /// Local paths at the same index as pictures and as the tabs; entries keep empty strings
        /// where no local path is known yet.
        /// </summary>
        private List<PictureLocalInfo> pictureLocalInfos = null;
        private System.Windows.Forms.Timer picUpdateTimer;

        /// <summary>
        /// Last loaded image write time per tab; DateTime.MinValue means nothing loaded yet, so the
        /// first write time seen counts as newer.
        /// </summary>
        private List<DateTime> picModifiedTime = new List<DateTime>();
        /// <summary>
        /// Last known write time of each local ".pts" file, used by UpdatePtsFile to upload only
        /// after a change.
        /// </summary>
        private List<DateTime> ptsModifiedTime = new List<DateTime>();
        private bool remoteAccessMode = false;

        public PicturePanelErrorHappendHandler PanelErrorEvent = null;
        public DownloadFileHandler DownloadFileEvent = null;
        public DownloadAsyncFileHandler DownloadAsyncFileEvent = null;
        public UploadFileHandler UploadFileEvent = null;

        /// <summary>
        /// Read by the XAML binding; these plain properties raise no change notification, so the
        /// value is read when the binding resolves.
        /// </summary>
        public System.Windows.Visibility OpenFileVisibility
        {
            get
            {
                if (IsAppDataPicture == false)
                    return System.Windows.Visibility.Collapsed;
                
                return System.Windows.Visibility.Visible;
            }

        }

        #region ユーザーコントロールコンストラクタ
        //
        //-------------------------------------------------------
        // ユーザーコントロールコンストラクタ
        //-------------------------------------------------------
        //
        public WPicturePanel()
        {
            // Defaults are set before InitializeComponent so no bound property is null when the
            // XAML loads.
            this.PanelTitle = "Picture Panel";
            this.AppDataWindowTitle = "";
            this.AppDataMargin = new Padding();
            this.AppDataExeFile = "";
            this.IsAppDataPicture = false;
            
            this.InitializeComponent(); // XMLへ記述の視覚表現部初期化
            this.DataContext = this;    // データバインドのソースを自分自身に（Button.Contentなど自作プロパティ用）
           
            this.tabControlPicture.SizeChanged += this.tabControlPicture_SizeChanged;
            // A WinForms timer raises Tick on the thread that created it, so the handler can touch
            // the tab control and panels directly.
            this.picUpdateTimer = new System.Windows.Forms.Timer();
            this.picUpdateTimer.Interval = 1000; //1sec
            this.picUpdateTimer.Tick += (sender, args) =>
                {
                    this.UpdatePicture();
                    if (this.remoteAccessMode == true)
                    {
                        // Uploads the .pts file only in remote mode; in local mode the paths
                        // already point at the shared files.
                        this.UpdatePtsFile();
                    }
                };
        }
        #endregion

        protected IntPtr appWindowHandle = IntPtr.Zero;

        #region 表示データリスト設定
        //
        //-------------------------------------------------------
        // 表示データリスト設定
        //-------------------------------------------------------
        public void Open(List<PictureInfo> pictures, string remoteBasePath, bool remoteAccess = false)
        {
            // All four per-picture lists are rebuilt here, so calling Open again replaces the
            // previous set of tabs completely.
            this.pictures = pictures;
            this.pictureLocalInfos = new List<PictureLocalInfo>();
            this.remoteAccessMode = remoteAccess;
            this.picModifiedTime.Clear();
            this.ptsModifiedTime.Clear();

            this.ClearGroupPicture();

            foreach (PictureInfo info in pictures)
            {
                WindowsFormsHost whost = new WindowsFormsHost();
                whost.Margin = new Thickness(20.0);

                System.Windows.Forms.Panel panelPicture = new System.Windows.Forms.Panel();
                panelPicture.Dock = DockStyle.Fill;
                DateTime picModified = DateTime.MinValue;

                PictureLocalInfo localInfo = new PictureLocalInfo();
                // In remote mode only the image is downloaded now; dataPath stays empty until
                // OnBtnOpenFile fetches the data file.
                if (remoteAccess == true)
                {
                    string localPicturePath = "";
                    if (this.DownloadFileEvent != null)
                    {
                        // When the download fails or no handler is set, picPath stays empty, so
                        // the tab shows no image and the timer skips it.
                        if (this.DownloadFileEvent(this, info.picPath, out localPicturePath) == true)
                        {
                            localInfo.picPath = localPicturePath;
                        }
                    }
                }
                else
                {
                    // Plain string concatenation adds no separator: base "C:\data\" and "a.png"
                    // give "C:\data\a.png".
                    localInfo.picPath = remoteBasePath + info.picPath; //ローカルパスの設定
                    localInfo.dataPath = remoteBasePath + info.dataPath; //ローカルパスの設定
                }

                this.pictureLocalInfos.Add(localInfo);
                // One entry is added per picture even in local mode, keeping this list aligned
                // with the tab index used by UpdatePtsFile.
                this.ptsModifiedTime.Add(DateTime.MinValue); //初期化

                if (File.Exists(localInfo.picPath))
                {
                    // LoadBitmap returns null on a read error, which leaves the panel blank while
                    // the write time below is still recorded.
                    panelPicture.BackgroundImage = LoadBitmap(localInfo.picPath);
                    panelPicture.BackgroundImageLayout = ImageLayout.Zoom;

                    FileInfo fileinfo = new FileInfo(localInfo.picPath);
                    picModified = fileinfo.LastWriteTime;
                    
                }

                panelPicture.DoubleClick += (sender, args) =>
                {
                    // Uses the selected tab rather than a captured loop variable, so every panel's
                    // handler opens the picture currently in focus.
                    int index = GetFocusPictureIndex();
                    PictureLocalInfo localinfo = this.pictureLocalInfos[index];
                    if (localinfo != null)
                    {
                        OpenBitmap(localinfo.picPath);
                    }
                };

                whost.Child = panelPicture;

                TabItem tabItem = new TabItem();
                tabItem.Content = whost;

                if (info.title != null && info.title.Length > 0)
                {
                    tabItem.Header = info.title;
                }
                else
                {
                    // Without a title the header falls back to the local file name, so
                    // "C:\data\a.png" shows "a"; an empty path gives an empty header.
                    tabItem.Header = Path.GetFileNameWithoutExtension(localInfo.picPath);
                }

                this.tabControlPicture.Items.Add(tabItem);

                picModifiedTime.Add(picModified);
            }

            if (this.tabControlPicture.Items.Count > 0)
            {
                this.tabControlPicture.SelectedIndex = 0;
            }

            // Capture stays off until OpenDataFile has started the viewer whose window it
            // captures.
            this.btnGetPicture.IsEnabled = false;
            // The first tick happens about a second later; the picture loaded above sets the write
            // time it compares against.
            this.picUpdateTimer.Start();
        }
        #endregion

        #region Close
        //
        //-------------------------------------------------------
        // 表示データの終了
        //-------------------------------------------------------
        public void Close()
        {
            // Only the timer stops; the tabs and lists stay as they are until the next Open.
            this.picUpdateTimer.Stop();
        }
        #endregion

        #region イベントハンドラ

        private void tabControlPicture_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Runs for every tab, including hidden ones, so switching tabs shows a host that
            // already has the right size.
            foreach (var item in this.tabControlPicture.Items)
            {
                TabItem tabItem = item as TabItem;
                WindowsFormsHost whost = tabItem.Content as WindowsFormsHost;
                if (whost != null)
                {
                    // The 40 offsets the 20-pixel host margin on each side, so the host fits the
                    // tab area. Below 40 pixels the size is held at zero.
                    whost.Width = System.Math.Max(0, this.tabControlPicture.ActualWidth - 40.0);
                    whost.Height = System.Math.Max(0, this.tabControlPicture.ActualHeight - 40.0);
                }
            }
        }

        private void OnBtnEditPicture(object sender, RoutedEventArgs e)
        {
            int index = GetFocusPictureIndex();

            // Only the upper bound is checked here; GetFocusPictureIndex never returns a negative
            // index.
            if (index < this.pictureLocalInfos.Count)
            {
                PictureLocalInfo localinfo = this.pictureLocalInfos[index];
                if (localinfo != null)
                {
                    OpenBitmap(localinfo.picPath);
                }
            }
        }

        private void OnBtnOpenFile(object sender, RoutedEventArgs e)
        {
            int index = GetFocusPictureIndex();

            if (index < this.pictures.Count && index < this.pictureLocalInfos.Count)
            {
                PictureInfo pictureInfo = this.pictures[index];
                PictureLocalInfo localInfo = this.pictureLocalInfos[index];
                // In remote mode dataPath is empty until the asynchronous download below fills it,
                // so the first click always downloads.
                if (localInfo.dataPath.Length > 0 && File.Exists(localInfo.dataPath))
                {
                    OpenDataFile(localInfo.dataPath);
                }
                else if (this.remoteAccessMode == true && this.DownloadFileEvent != null && this.DownloadAsyncFileEvent != null)
                {
                    //Ptsファイルのダウンロード
                    string ptsfile = MakePtsFilePath(pictureInfo.dataPath);
                    string localPath = "";
                    if (this.DownloadFileEvent(this, ptsfile, out localPath) == true)
                    {
                        if (File.Exists(localPath))
                        {
                            System.IO.FileInfo fileinfo = new System.IO.FileInfo(localPath);
                            ptsModifiedTime[index] = fileinfo.LastWriteTime;
                        }
                    }
                    //画像データファイル読出
                    this.DownloadAsyncFileEvent(this, pictureInfo.dataPath, out localInfo.dataPath, OpenDataFile);
                }
            }
        }

        private void OnBtnGetPicture(object sender, RoutedEventArgs e)
        {
            int index = GetFocusPictureIndex();

            PictureLocalInfo localInfo = this.pictureLocalInfos[index];
            if (localInfo != null)
            {
                // A zero handle means no window with that title was found, which is reported as
                // the viewer not running.
                IntPtr handle = WindowHelper.FindWindow(this.AppDataWindowTitle);
                if (handle != IntPtr.Zero)
                {
                    Bitmap bmp = this.PrintWindow(handle, this.AppDataMargin);
                    if (bmp != null)
                    {
                        if (localInfo.picPath.Length > 0)
                        {
                            // The capture overwrites the shown image file; LoadBitmap keeps no
                            // file handle open, so the file can be replaced while it is displayed.
                            bmp.Save(localInfo.picPath);
                            // The new write time is later than the stored one, so this call
                            // reloads the panel and, in remote mode, uploads the image.
                            this.UpdatePicture();
                        }
                        
                    } 
                }
                else
                {
                    if (this.PanelErrorEvent != null)
                    {
                        this.PanelErrorEvent(this, PicturePanelError.DataViewNotRun);
                    }
                }
            }
        }

        private DateTime GetFocusPictureModifiedTime()
        {
            // Indexes by the tab's selected index directly, relying on picModifiedTime having one
            // entry per tab in the same order.
            return this.picModifiedTime[this.tabControlPicture.SelectedIndex];
        }
        #endregion



        #region 内部メソッド: ビットマップ表示
        //
        //-------------------------------------------------------
        // ビットマップ表示のクリア
        //-------------------------------------------------------
        //
        private void ClearGroupPicture()
        {
            this.tabControlPicture.Items.Clear();
        }

        /// <summary>
        /// Reloads the focused picture only when its file's write time is later than the stored
        /// one, so unchanged files cost one file-info lookup per tick.
        /// </summary>
        private void UpdatePicture()
        {
            int index = GetFocusPictureIndex();
            if (index >= 0 && index < this.pictureLocalInfos.Count && index < this.pictures.Count)
            {
                PictureLocalInfo localinfo = this.pictureLocalInfos[index];
                PictureInfo info = this.pictures[index];
                // Requires more than four characters, so "a.png" passes but an empty path left by
                // a failed download does not.
                if (localinfo != null && localinfo.picPath.Length > 4) 
                {
                    DateTime modifiedTimeBackup = this.GetFocusPictureModifiedTime();
                    System.IO.FileInfo fileinfo = new System.IO.FileInfo(localinfo.picPath);
                    if (fileinfo.LastWriteTime > modifiedTimeBackup)
                    {
                        //WindowsFormsの Panelで表示
                        WindowsFormsHost whost = (this.tabControlPicture.SelectedItem as TabItem).Content as WindowsFormsHost;
                        System.Windows.Forms.Panel panelPicture = whost.Child as System.Windows.Forms.Panel;

                        panelPicture.BackgroundImage = LoadBitmap(localinfo.picPath);
                        panelPicture.BackgroundImageLayout = ImageLayout.Zoom;

                        //ファイル更新日付更新
                        this.picModifiedTime[this.tabControlPicture.SelectedIndex] = fileinfo.LastWriteTime;

                        if (this.remoteAccessMode == true && this.UploadFileEvent != null)
                        {
                            this.UploadFileEvent(this, info.picPath, localinfo.picPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each tick checks only the focused tab's ".pts" file, so a file edited while another tab
        /// is selected uploads once its tab is focused.
        /// </summary>
        private void UpdatePtsFile()
        {
            int index = GetFocusPictureIndex();
            if (index >= 0 && index < this.pictureLocalInfos.Count && index < this.pictures.Count)
            {
                PictureLocalInfo localInfo = this.pictureLocalInfos[index];
                if (localInfo != null && localInfo.dataPath.Length > 4)
                {
                    // The local .pts path comes from the local data path and the upload target
                    // from the remote data path, both with the last three characters changed.
                    string localPath = MakePtsFilePath(localInfo.dataPath);
                    if (File.Exists(localPath)) //ptsファイルが存在サレテいればアップロード
                    {
                        DateTime modifiedTimeBackup = this.ptsModifiedTime[index];//ファイル更新日付の比較
                        System.IO.FileInfo fileinfo = new System.IO.FileInfo(localPath);
                        if (fileinfo.LastWriteTime > modifiedTimeBackup)
                        {
                            this.ptsModifiedTime[index] = fileinfo.LastWriteTime; //ファイル更新日付の保存

                            PictureInfo pictureInfo = this.pictures[index];
                            string remotePath = MakePtsFilePath(pictureInfo.dataPath);
                            if (this.UploadFileEvent != null)
                            {
                                this.UploadFileEvent(this, remotePath, localPath);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole file into memory and builds the bitmap from a memory stream, so the file
        /// is released at once and an editor or a capture can overwrite it.
        /// </summary>
        private static Bitmap LoadBitmap(string path)
        {
            Bitmap bitmap = null;

            if(File.Exists(path))
            {
                try
                {
                    //排他なしで読めるように
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        using (BinaryReader binReader = new BinaryReader(stream))
                        {
                            // The memory stream is not disposed because a GDI+ bitmap needs its
                            // source stream for as long as the bitmap is used.
                            bitmap = new Bitmap(new System.IO.MemoryStream(binReader.ReadBytes((int)stream.Length)));
                        }
                    }
                }
                catch(Exception expt)
                {
                    // Read and decode errors are logged and yield null instead of an exception.
                    MelviRix.Log.LogWriter.Instance.WriteToLog(expt);
                }
            }



            return bitmap;
        }

        private void OpenBitmap(string imageFile)
        {
            // Delay 0 skips the extra wait, and the quotes keep a path with spaces as a single
            // argument.
            bool bRet = this.StartApp("mspaint.exe", "\"" + imageFile + "\"", 0);
            if (!bRet)
            {
                if (PanelErrorEvent != null)
                {
                    PanelErrorEvent(this, PicturePanelError.OpenBimapFileError);
                }
            }
        }
        #endregion

        #region アプリ起動
        /// <summary>
        /// Blocks the UI thread: up to 5 s for input idle, then delay ms, then 200 ms polls until
        /// the process shows a main window or exits; it returns false when the process exits
        /// without one. The handle is kept in appWindowHandle for the file drop that follows.
        /// </summary>
        private bool StartApp(string fileName, string arguments, int delay = 1000)
        {
            // Any exception from starting or waiting on the process is logged and the method
            // returns false.
            bool bRet = false;
            try
            {
                // Start the child process.
                Process p = Process.Start(new ProcessStartInfo(fileName, arguments)
                { WorkingDirectory = Path.GetDirectoryName(fileName) });

                if (p != null)
                {
                    // Wait for Idle
                    p.WaitForInputIdle(5000);
                    // Sleep additional time
                    System.Threading.Thread.Sleep(delay);

                    do
                    {
                        // Polled every 200 ms, since the main window handle reads zero until the
                        // process has created its window.
                        appWindowHandle = p.MainWindowHandle;
                        System.Threading.Thread.Sleep(200);
                    } while (appWindowHandle == System.IntPtr.Zero && !p.HasExited);

                    bRet = (appWindowHandle != System.IntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
            }

            return bRet;
        }
        #endregion

        #region PrintWindow
        /// <summary>
        /// Captures the whole window, then crops the margin: an 800x600 window with margin Left 10,
        /// Right 10, Top 30, Bottom 10 gives a 780x560 image from (10,30).
        /// </summary>
        private Bitmap PrintWindow(IntPtr hwnd, Padding margin)
        {
            Win32API.RECT rc = new Win32API.RECT();

            // The window rectangle sets the size of the bitmap that PrintWindow draws into.
            Win32API.GetWindowRect(hwnd, ref rc);

            Bitmap bmp = new Bitmap(rc.right - rc.left, rc.bottom - rc.top,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            Graphics gfxBmp = Graphics.FromImage(bmp);
            IntPtr hdcBitmap = gfxBmp.GetHdc();

            Win32API.PrintWindow(hwnd, hdcBitmap, 0);

            // The device context is released before the Graphics object is disposed, and both
            // happen before the bitmap is cloned.
            gfxBmp.ReleaseHdc(hdcBitmap);
            gfxBmp.Dispose();

            int bodyWidth = bmp.Width - margin.Horizontal;
            int bodyHeight = bmp.Height - margin.Vertical;

            Bitmap body = null;

            // A body of 100 pixels or less in either direction is treated as a window size error
            // and returns null, so nothing is saved.
            if (bodyWidth > 100 && bodyHeight > 100)
	        {
                body = bmp.Clone(new Rectangle(margin.Left, margin.Top, bodyWidth, bodyHeight), //指定フォーマットで切り取り
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb); 
	        }
            else
            {
                if (this.PanelErrorEvent != null)
                {
                    this.PanelErrorEvent(this, PicturePanelError.DataViewWindowSizeError);
                }
            }

            return body;
        }
        #endregion

        #region ユーテリティー
        //
        //-------------------------------------------------------
        // 現在表示されているタブ番号の画像（Pic）データ番号取得
        //-------------------------------------------------------
        //
        private int GetFocusPictureIndex()
        {
            // Falls back to 0 when no pictures are loaded or the selected index is out of range,
            // so callers still have to check the lists' counts.
            int ret = 0;
            if (this.pictures != null &&
                this.pictures.Count > 0 &&
                this.tabControlPicture.SelectedIndex >= 0 &&
                this.tabControlPicture.SelectedIndex < this.pictures.Count)
            {
                ret = this.tabControlPicture.SelectedIndex;
            }

            return ret;
        }

        /// <summary>
        /// Ptsファイルパス作成
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string MakePtsFilePath(string path)
        {
            // Replaces the last three characters: "run01.dat" becomes "run01.pts"; a path shorter
            // than three characters throws.
            return path.Substring(0, path.Length - 3) + "pts";
        }

        /// <summary>
        /// Picks one of three launch modes from AppDataExeFile, and the capture button is enabled
        /// only after the viewer has started.
        /// </summary>
        private void OpenDataFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                bool bRet = false;

                // This name is matched anywhere in the setting and resolved next to the running
                // program's own executable, with the file given in an "/OPEN=" option.
                if (this.AppDataExeFile.Contains("DAQDataViewer.exe") == true)
                {
                    string appPath = Process.GetCurrentProcess().MainModule.FileName;

                    bRet = this.StartApp(Path.GetDirectoryName(appPath) + "\\" + this.AppDataExeFile, "/EXP " + "/OPEN=\"" + filePath + "\"");
                }
                else if (System.IO.Path.GetFileName(this.AppDataExeFile) == "x701992.exe")
                {
                    // This viewer is started without arguments and gets the file dropped onto the
                    // window handle that StartApp stored.
                    bRet = this.StartApp(this.AppDataExeFile, "");
                    if (bRet == true)
                    {
                        DragDropAPI.DropFile(this.appWindowHandle, filePath);
                    }
                }
                else
                {
                    // Any other viewer gets the data file path as one quoted argument.
                    bRet = this.StartApp(this.AppDataExeFile, "\"" + filePath +  "\"");
                }
                if (bRet == false)
                {
                    if (this.PanelErrorEvent != null)
                    {
                        this.PanelErrorEvent(this, PicturePanelError.OpenDataFileError);
                    }
                }
                else
                {
                    this.btnGetPicture.IsEnabled = true;
                }
            }
            else
            {
                if (this.PanelErrorEvent != null)
                {
                    this.PanelErrorEvent(this, PicturePanelError.DataFileNotExist);
                }
            }
        }


        #endregion
    }

    /// <summary>
    /// Describes one picture as the caller gives it: image path, data file path and optional tab
    /// title.
    /// </summary>
    public class PictureInfo
    {
        public string picPath;
        public string dataPath;
        public string title;
        public PictureInfo()
        {
        }
    }

    /// <summary>
    /// Local counterparts of PictureInfo's paths; the fields start empty so the Length checks
    /// elsewhere do not meet null.
    /// </summary>
    public class PictureLocalInfo
    {
        public string picPath;
        public string dataPath;
        public PictureLocalInfo()
        {
            this.picPath = "";
            this.dataPath = "";
        }
    }
}

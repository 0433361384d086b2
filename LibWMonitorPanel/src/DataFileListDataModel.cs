/*
 * Keeps the bindable list of data files found in a folder and tracks which of them are being
 * recorded. Setting DataFolder rescans it: .ptf and .wvf files are sorted by last write time and
 * read on a BackgroundWorker. Entries already listed with an end time are reused unless they are
 * active recording files, and the list is replaced when the worker completes. ActiveFiles stores
 * the active folder and names on every item. When given null names, it first re-reads the items
 * still marked active through the LoadDataFileInfo delegate, which the owner supplies to read file
 * headers.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace MelviRix.Monitor {
    public class DataFileListDataModel : INotifyPropertyChanged {

        public bool InitLoadFtpData { get; set; }

        public string DataFolder {
            get { return this.dataFolder; }
            // Assigning a value rescans the folder at once, even when the value is unchanged.
            set {
                this.dataFolder = value;
                this.RefreshFolder();
                this.OnPropertyChanged("DataFolder");
            }
        }
        private string dataFolder = "";

        public ObservableCollection<DataFileListItem> DataFileItemView { get; set; }
        public ObservableCollection<DataFileListItem> FTPDataFileItemView { get; set; }
        public bool OpenAll { get; set; }
        /// <summary>
        /// Folder of the files being recorded. It is copied onto each list item so IsActiveItem can
        /// compare against it, and loading uses it to force a re-read of those files.
        /// </summary>
        private string activeDataFolder = "";
        private List<string> activeDataFiles;
        /// <summary>
        /// Reads a file's sample count, interval and time span, and returns false when it cannot.
        /// If it is null, .ptf files not already listed are left out when loading.
        /// </summary>
        public LoadDataFileInfoDelegate LoadDataFileInfo;

        public DataFileListDataModel() {
            // Default folder. No scan runs until DataFolder is set or RefreshFolder is called.
            this.dataFolder = "c:\\SMARTDAC_Data";
            this.DataFileItemView = new ObservableCollection<DataFileListItem>();
            this.FTPDataFileItemView = new ObservableCollection<DataFileListItem>();
            this.activeDataFiles = new List<string>();
            this.OpenAll = true;
        }

        public void RefreshFolder() {
            if (Directory.Exists(this.dataFolder)) {
                // Only .ptf and .wvf are listed, matched case-insensitively. A missing folder or
                // no matches empties the list right away, without loading.
                var allFiles = Directory.GetFiles(this.dataFolder + "\\", "*.*")
                    .Where(t => t.ToLower().EndsWith(".ptf") || t.ToLower().EndsWith(".wvf")).ToArray();
                if (allFiles.Length > 0) {
                    List<FileInfo> infoList = new List<FileInfo>();
                    foreach (var filename in allFiles) {
                        FileInfo info = new FileInfo(filename);
                        infoList.Add(info);
                    }
                    // Sorted oldest first. The loader walks the list backwards, so the resulting
                    // list is newest first.
                    infoList.Sort(CompareFileInfo);

                    // The list is replaced only when the worker completes, so the old items stay
                    // visible in the meantime.
                    LoadFilesAsync(infoList, this.UpdateDataFileList);
                }
                else {
                    this.DataFileItemView.Clear();
                }
            }
            else {
                this.DataFileItemView.Clear();
            }
        }

        public void SetActiveDataFolder(string folder) {
            this.activeDataFolder = folder;
        }
        public void SetActiveFiles(List<string> activeFiles) {
            this.activeDataFiles = activeFiles;
        }

        public void ActiveFiles(string folder, List<string> fileNames) {
            // With null names, items still marked active under the old settings are re-read before
            // the active set is replaced.
            if (fileNames == null) {
                this.UpdateAcitiveItem();
            }
            this.activeDataFolder = folder;
            this.activeDataFiles = fileNames;

            // Every item gets the same list instance. EndTimeStr is raised because active items
            // show recording text in its place.
            foreach (var item in this.DataFileItemView) {
                item.ActiveDirectoryName = folder;
                item.ActiveFileNames = fileNames;
                item.OnPropertyChanged("EndTimeStr");
            }
        }


        public bool DeleteFile(DataFileListItem item) {
            bool ret = false;
            // delete the data file from disk
            try {
                // The path is built from the current DataFolder, not from the item's own folder.
                // Any exception is logged and false is returned, and the item stays listed.
                File.Delete(this.dataFolder + "\\" + item.ItemInfo.FileName);

                // also delete remark file if it exists
                var remarkFileName = item.ItemInfo.FileName.Substring(0, item.ItemInfo.FileName.Length - 3) + "pts";
                if (File.Exists(this.dataFolder + "\\" + remarkFileName)) {
                    File.Delete(this.dataFolder + "\\" + remarkFileName);
                }

                this.DataFileItemView.Remove(item);

                ret = true;
            }
            catch (Exception ex) {
                LogWriter.Instance.WriteToLog(ex);
            }

            return ret;
        }

        /// <summary>
        /// Get all the active items
        /// </summary>
        /// <returns></returns>
        public List<DataFileListItem> GetActiveItems() {
            // Returns null, not an empty list, when no item is active.
            List<DataFileListItem> retList = null;
            for (int i = 0; i < this.DataFileItemView.Count; i++) {
                if (this.DataFileItemView[i].IsActiveItem) {
                    if (retList == null) {
                        retList = new List<DataFileListItem>();
                    }
                    retList.Add(this.DataFileItemView[i]);
                }
            }
            return retList;
        }

        /// <summary>
        /// Update the information of the data file items for recording
        /// </summary>
        private void UpdateAcitiveItem() {
            var activeItems = this.GetActiveItems();
            if (activeItems != null) {
                for (int i = 0; i < activeItems.Count; i++) {
                    var item = activeItems[i];
                    int dataNum = 0;
                    double interval = 0;
                    DateTime startTime = DateTime.MinValue;
                    DateTime endTime = DateTime.MinValue;

                    var filePath = item.ItemInfo.FolderName + "\\" + item.ItemInfo.FileName;
                    // Missing or unreadable files keep their old figures. Only size, sample count
                    // and end time are updated.
                    if (File.Exists(filePath)) {
                        FileInfo info = new FileInfo(filePath);
                        if (this.LoadDataFileInfo != null && this.LoadDataFileInfo(filePath, out dataNum, out interval, out startTime, out endTime)) {
                            item.UpdateInfo(info.Length, dataNum, endTime);
                        }
                    }
                }
            }
        }

        private void UpdateDataFileList(List<DataFileInfo> fileInfoList) {
            // The list is rebuilt from scratch each time, and every new item takes the current
            // active folder and names.
            this.DataFileItemView.Clear();

            for (int i = 0; i < fileInfoList.Count; i++) {
                var listItem = new DataFileListItem(fileInfoList[i]);
                listItem.ActiveDirectoryName = this.activeDataFolder;
                listItem.ActiveFileNames = this.activeDataFiles;
                this.DataFileItemView.Add(listItem);
            }
        }
        /// <summary>
        /// Finds a listed entry with the same folder and name whose end time is set. Entries still
        /// at DateTime.MinValue count as not found, so they are read again.
        /// </summary>
        bool FindDataFileInfo(FileInfo info, out DataFileInfo dataFileInfo) {
            bool ret = false;
            dataFileInfo = default(DataFileInfo);

            for (int i = 0; !ret && i < this.DataFileItemView.Count; i++) {
                if (info.DirectoryName == this.DataFileItemView[i].ItemInfo.FolderName) {
                    if (info.Name == this.DataFileItemView[i].ItemInfo.FileName) {
                        if (this.DataFileItemView[i].ItemInfo.EndTime != DateTime.MinValue)
                        {
                            dataFileInfo = this.DataFileItemView[i].ItemInfo;
                            ret = true;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Loads the files async. by creating a child task thread
        /// </summary>
        /// <param name="fileInfoList">The file info list.</param>
        /// <param name="postLoadAction">The post load action.</param>
        /// <returns></returns>
        private void LoadFilesAsync(List<FileInfo> fileInfoList, Action<List<DataFileInfo>> postLoadAction) {
            string title = Resource.IDS_LoadFolder;
            var work = new BackgroundWorker();
            work.WorkerReportsProgress = true;
            var busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            var readDataInfoList = new List<DataFileInfo>();
            work.DoWork += new DoWorkEventHandler((s, args) => {
                int dataNum = 0;
                double interval = 1;
                DateTime startTime = DateTime.MinValue;
                DateTime endTime = DateTime.MinValue;
                // Runs on a worker thread and visits files newest to oldest. Each file that is
                // read or added as hardware reports (Count - i) * 100 / Count percent, so with 4
                // files index 3 reports 25.
                for (int i = fileInfoList.Count - 1; i >= 0; i--) {
                    FileInfo info = fileInfoList[i];
                    DataFileInfo dataFileInfo;
                    bool isFileFind = this.FindDataFileInfo(info, out dataFileInfo);
                    // Hardware-type files that are not already listed are added with size only,
                    // without being read.
                    if ((!isFileFind) && DataFileListItem.IsHardwareFile(info.Name)) {
                        DataFileInfo item = new DataFileInfo {
                            FileName = info.Name, FolderName = info.DirectoryName,
                            DataNum = 0, FileSize = info.Length
                            , Interval = 0
                        };
                        readDataInfoList.Add(item);
                        work.ReportProgress((int)((fileInfoList.Count - i) * 100.0 / fileInfoList.Count));
                    }
                    else if ((!isFileFind) || (info.DirectoryName == this.activeDataFolder && this.activeDataFiles != null && this.activeDataFiles.Contains(info.Name))) {
                        // If the read fails or the delegate is missing, .ptf files are dropped
                        // while other types are still listed.
                        if ((this.LoadDataFileInfo != null && this.LoadDataFileInfo(info.FullName, out dataNum, out interval, out startTime, out endTime))
                            || Path.GetExtension(info.Name).ToLower() != ".ptf") {
                            DataFileInfo item = new DataFileInfo {
                                FileName = info.Name, FolderName = info.DirectoryName,
                                DataNum = dataNum, StartTime = startTime, EndTime = endTime,
                                FileSize = info.Length
                                , Interval = interval
                            };

                            readDataInfoList.Add(item);
                        }

                        work.ReportProgress((int)((fileInfoList.Count - i) * 100.0 / fileInfoList.Count));
                    }
                    else {
                        readDataInfoList.Add(dataFileInfo);
                    }
                }
            });
            // BackgroundWorker raises progress and completion on the thread that started it when
            // that is the UI thread, so the indicator and the list can be updated there.
            work.ProgressChanged += new ProgressChangedEventHandler((sender, e) => {
                if (busyIndicator != null) {
                    busyIndicator.UpdateProgressIndicator(e.ProgressPercentage, "");
                }
            });
            work.RunWorkerCompleted += new RunWorkerCompletedEventHandler((s, args) => {
                if (postLoadAction != null) {
                    postLoadAction(readDataInfoList);
                }
                if (busyIndicator != null) {
                    busyIndicator.HideProgressIndicator();
                }
            });
            // The indicator is the main window only if that window implements IBusyIndicator;
            // otherwise loading runs without one.
            if (busyIndicator != null) {
                busyIndicator.ShowProgressIndicator(title);
            }
            work.RunWorkerAsync();
        }

        /// <summary>
        /// Orders by last write time, ascending. Equal times compare as 0, so files with the same
        /// time have no set order.
        /// </summary>
        static int CompareFileInfo(FileInfo a, FileInfo b) {
            int ret = 0;
            if (a.LastWriteTime > b.LastWriteTime) {
                ret = 1;
            }
            else if(a.LastWriteTime < b.LastWriteTime) {
                ret = -1;
            }
            else {
                ret = 0;
            }
            return ret;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name) {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

/*
 * Wraps one DataFileInfo as a bindable list row and formats its size, sample count, interval and
 * times as text. A row counts as active, meaning it is being recorded, when its folder and file
 * name match the active folder and names pushed in by the list model. Active rows show recording
 * text in place of an end time and accept info updates. Hardware-type files show dashes for the
 * figures they do not carry.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace MelviRix.Monitor {
    public class DataFileListItem : INotifyPropertyChanged {
        public DataFileInfo ItemInfo { get; private set; }

        public string ActiveDirectoryName { get; set; }

        private List<string> activeFileNames;
        public List<string> ActiveFileNames {
            get { return this.activeFileNames; }
            set { 
                this.activeFileNames = value; 
            } 
        }

        /// <summary>
        /// The folder matches with or without a trailing backslash, so an active folder C:\data
        /// matches C:\data\. A null name list makes nothing active.
        /// </summary>
        public bool IsActiveItem {
            get {
                bool ret = false;
                if (this.ActiveDirectoryName == this.ItemInfo.FolderName 
                    || this.ActiveDirectoryName + "\\" == this.ItemInfo.FolderName) {
                    if(this.ActiveFileNames != null) {
                        ret = this.ActiveFileNames.Contains(this.ItemInfo.FileName);
                    }
                }
                return ret; 
            }
        }

        public string FileSizeStr { get { return GetFileSizeStr(this.ItemInfo.FileSize, this.ItemInfo.Type); } }
        public string DataNumStr { get { 
            string ret = "";
            // Hardware files show a dash in place of a sample count.
            if (this.IsHardwareFile()) ret = "-";
            else ret = ItemInfo.DataNum.ToString(); 
            return ret;
        } }
        public string IntervalStr { get {
                string ret = "";
                if (this.IsHardwareFile()) ret = "-";
                else ret = DataUtility.GetIntervalStr(ItemInfo.Interval);
                return ret;
            } }
        public string StartTimeStr {
            get {
                string ret = "";
                if (this.IsHardwareFile()) ret = "-";
                else ret = this.ItemInfo.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
                return ret;
            }
        }
        public string TypeStr { get {
                string ret = "";
                if (this.ItemInfo.Type == FileItemType.Directory) {
                    ret = Resource.IDS_Folder;
                }
                else if(this.ItemInfo.Type == FileItemType.File) {
                    ret = Resource.IDS_FILE;
                }
                else {
                    ret = "";
                }
                    return ret;
            } }
        /// <summary>
        /// Local hardware files show a dash, but remote ones fall through to the recording text or
        /// the end time.
        /// </summary>
        public string EndTimeStr {
            get {
                if (this.IsHardwareFile()) {
                    if (!this.ItemInfo.IsRemoteFile) {
                        return "-";
                    }
                }
                string endTimeStr = "";
                if (this.IsActiveItem) {
                    endTimeStr = Resource.IDS_Recording;
                }
                else {
                    endTimeStr = this.ItemInfo.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
                }
                return endTimeStr;
            }
        }

        public bool IsHardwareFile() {
            return IsHardwareFile(this.ItemInfo.FileName);
        }

        public static bool IsHardwareFile(string fileName) {
            string ext = Path.GetExtension(fileName).ToLower();
            // The extension check ignores case, so A.GEV counts.
            return (ext == ".gev" || ext == ".gds" || ext == ".gte");
        }

        public static bool IsSoftwareFile(string fileName) {
            string ext = Path.GetExtension(fileName).ToLower();
            return (ext == ".ptf" || ext == ".wvf" || ext == ".wdf");
        }

        public DataFileListItem(DataFileInfo info) {
            this.ItemInfo = info;
        }

        /// <summary>
        /// Ignored unless the row is active. It rebuilds the struct with the new size, count and
        /// end time while keeping name, folder, start time and interval, then raises the dependent
        /// text properties.
        /// </summary>
        public void UpdateInfo(long fileSize, int dataNum, DateTime endTime) {
            if (this.IsActiveItem) {
                DataFileInfo tmp = this.ItemInfo;
                this.ItemInfo = new DataFileInfo { FileName = tmp.FileName, FolderName = tmp.FolderName, DataNum = dataNum
                    , StartTime = tmp.StartTime, EndTime = endTime, FileSize = fileSize, Interval = tmp.Interval };
                this.OnPropertyChanged("FileSizeStr");
                this.OnPropertyChanged("DataNumStr");
                this.OnPropertyChanged("EndTimeStr");
                this.OnPropertyChanged("StartTimeStr");
                this.OnPropertyChanged("ItemInfo");
            }
        }

        static string GetFileSizeStr(long fileSize, FileItemType type) {
            string result = "";
            // Uses binary units with three decimals and strict thresholds: 1536 bytes gives
            // 1.500K, while exactly 1024 gives 1024.
            if (fileSize > 1073741824) {
                result = (fileSize * 1.0 / 1024.0 / 1024 / 1024).ToString("F3") + "G";
            }
            else if (fileSize > 1048576) {
                result = (fileSize * 1.0 / 1024.0 / 1024).ToString("F3") + "M";
            }
            else if (fileSize > 1024) {
                result = (fileSize * 1.0 / 1024.0).ToString("F3") + "K";
            }
            else {
                result = fileSize.ToString();
            }

            // Anything other than a file, such as a folder, shows an empty size.
            if (type != FileItemType.File) {
                result = "";
            }
            return result;
        }
        
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name) {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// A value type, so ItemInfo returns copies, and UpdateInfo replaces the whole struct rather
    /// than editing it.
    /// </summary>
    public struct DataFileInfo {
        public string FileName { get; set; }
        public string FolderName { get; set; }
        public long FileSize { get; set; }
        public int DataNum { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public double Interval { get; set; }
        public bool IsRemoteFile { get; set; }
        public FileItemType Type { get; set; }
    }
}

/*
 * Side panel with five tab pages built in order: instant, output, device, data file and cursor.
 * The output, device and data-file pages start collapsed until their Show methods reveal them.
 * Display-setting and channel-selection events from the child controls are raised again with this
 * panel as sender. Each Setup method hands a provider, setting and group to one control, and
 * UpdateValue and UpdateCursor refresh the values. The data-file grid binds to the item view of a
 * DataFileListDataModel. Double-clicking a row passes the file's full path to the open function
 * set by the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Script;
using MelviRix.WPF.Controls.Monitor;
using DeviceStatus = MelviRix.WPF.Controls.Monitor.DeviceStatus;

namespace MelviRix.Monitor
{
    /// <summary>
    /// Side panel of the monitor screens, one tab per page: instant values, output channels,
    /// device status, data files and values at the cursors.
    /// </summary>
    public class WStatusPanel : UserControl
    {
        /// <summary>
        /// Each page's Tag holds its StatusPageType, which is read back when the selected page
        /// changes.
        /// </summary>
        private readonly TabControl tabControl = new TabControl();
        private readonly TabItem instantPage, outputPage, devicePage, dataFilePage, cursorPage;
        private readonly WChannelMinMaxValueControl instantCtrl = new WChannelMinMaxValueControl();
        private readonly WCtrlChannelValueControl outputCtrl = new WCtrlChannelValueControl();
        private readonly WDeviceMonitorControl deviceCtrl = new WDeviceMonitorControl();
        private readonly WChannelMinMaxValueControl cursorCtrl = new WChannelMinMaxValueControl();
        /// <summary>
        /// Rows of the data-file grid. Its folder, its active files and the function that loads
        /// file info are set through this panel's methods.
        /// </summary>
        private readonly DataFileListDataModel dataFileModel = new DataFileListDataModel();
        /// <summary>
        /// Columns are declared in the constructor, not generated.
        /// </summary>
        private readonly DataGrid dataFileGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true };
        /// <summary>
        /// Set by SetOpenDataFileFunc; while it is null, a double-click does nothing.
        /// </summary>
        private DataFileEventHandler openDataFileFunc;

        /// <summary>
        /// Public delegate fields for callers to assign; each is invoked only when set.
        /// </summary>
        public EventHandler DisplaySettingChanged;
        public SelectedChannelChangedEventHandler SelectChannelChanged;
        public TrendCursorChangedEvent CursorChanged;
        public StatusPageChangedEventHandler StatusPageChanged;

        public WStatusPanel()
        {
            instantPage = AddPage("Instant", instantCtrl, StatusPageType.Instant);
            outputPage = AddPage("Output", outputCtrl, StatusPageType.Output);
            devicePage = AddPage("Device", deviceCtrl, StatusPageType.Device);
            dataFilePage = AddPage("Data file", dataFileGrid, StatusPageType.DataFile);
            cursorPage = AddPage("Cursor", cursorCtrl, StatusPageType.Cursor);
            // These pages stay hidden until the matching Show method is called with true.
            outputPage.Visibility = Visibility.Collapsed;
            devicePage.Visibility = Visibility.Collapsed;
            dataFilePage.Visibility = Visibility.Collapsed;

            // The wrappers replace the child control's sender with this panel. The output control
            // gets only the setting wrapper, because no channel-selection handler is set on it.
            EventHandler settingChanged = (s, e) => DisplaySettingChanged?.Invoke(this, e);
            SelectedChannelChangedEventHandler channelChanged = (s, g, w) => SelectChannelChanged?.Invoke(this, g, w);
            instantCtrl.DisplaySettingChanged = settingChanged;
            instantCtrl.SelectChannelChanged = channelChanged;
            cursorCtrl.DisplaySettingChanged = settingChanged;
            cursorCtrl.SelectChannelChanged = channelChanged;
            outputCtrl.DisplaySettingChanged = settingChanged;

            dataFileGrid.ItemsSource = dataFileModel.DataFileItemView;
            // Binding paths are read from each DataFileListItem row.
            dataFileGrid.Columns.Add(new DataGridTextColumn { Header = "File", Binding = new System.Windows.Data.Binding("ItemInfo.FileName") });
            dataFileGrid.Columns.Add(new DataGridTextColumn { Header = "Data", Binding = new System.Windows.Data.Binding("DataNumStr") });
            dataFileGrid.Columns.Add(new DataGridTextColumn { Header = "Start", Binding = new System.Windows.Data.Binding("StartTimeStr") });
            dataFileGrid.Columns.Add(new DataGridTextColumn { Header = "End", Binding = new System.Windows.Data.Binding("EndTimeStr") });
            dataFileGrid.MouseDoubleClick += OnDataFileDoubleClick;

            // SelectionChanged also bubbles up from child selectors such as the data grid. The
            // OriginalSource check keeps only the tab control's own changes.
            tabControl.SelectionChanged += (s, e) =>
            {
                // The pattern also skips a cleared selection, where SelectedItem is null.
                // SetMode's page selection raises StatusPageChanged as well.
                if (e.OriginalSource == tabControl && tabControl.SelectedItem is TabItem page)
                    StatusPageChanged?.Invoke(this, (StatusPageType)page.Tag);
            };
            Content = tabControl;
        }

        private TabItem AddPage(string header, UIElement content, StatusPageType type)
        {
            var page = new TabItem { Header = header, Content = content, Tag = type };
            tabControl.Items.Add(page);
            return page;
        }

        public void Setup(IDataProvider dataProvider, DisplaySetting setting, int groupNo)
        {
            // Sets up only the instant page; the cursor and output pages have their own setup
            // methods.
            instantCtrl.Setup(dataProvider, setting, groupNo);
        }

        public void SetupCursor(IDataProvider dataProvider, DisplaySetting setting, int groupNo)
        {
            cursorCtrl.Setup(dataProvider, setting, groupNo);
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            cursorCtrl.UpdateCursor(cursorA, cursorB);
        }

        public void SetupOutput(IDataProvider dataProvider, DisplaySetting setting, int groupNo, IVirtualDevice dev,
            List<string> transChNameList, List<string> transTbNameList, List<NameValueTable> transTables)
        {
            // The device and translation tables are assigned before Setup is called on the output
            // control.
            outputCtrl.Device = dev;
            outputCtrl.SetValueTransTables(transChNameList, transTbNameList, transTables);
            outputCtrl.Setup(dataProvider, setting, groupNo);
        }

        public void ShowOutputChannelValuePage(bool visible)
        {
            outputPage.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ShowDeviceStatusPage(bool visible)
        {
            devicePage.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ShowDataFilePage(bool visible)
        {
            dataFilePage.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Realtime shows the instant values; history shows the values at the cursors.
        /// </summary>
        public void SetMode(bool isRealtime)
        {
            // The cursor page stays visible in both modes. History mode hides the instant page and
            // selects the cursor page instead.
            instantPage.Visibility = isRealtime ? Visibility.Visible : Visibility.Collapsed;
            tabControl.SelectedItem = isRealtime ? instantPage : cursorPage;
        }

        public void UpdateValue()
        {
            // Output values refresh only while their page is visible, so a hidden output page
            // keeps older values until it is shown and updated again.
            instantCtrl.UpdateData(true);
            if (outputPage.Visibility == Visibility.Visible) outputCtrl.UpdateData(true);
        }

        public void SetupDeviceStatus(List<DeviceInfo> deviceInfos)
        {
            deviceCtrl.Setup(deviceInfos);
        }

        public void UpdateDeviceStatus(List<DeviceStatus> statusList)
        {
            deviceCtrl.UpdateData(statusList);
        }

        public void Reset()
        {
            // Clears the value controls only; the device status and the data-file list are kept.
            instantCtrl.Reset();
            cursorCtrl.Reset();
            outputCtrl.Reset();
        }

        public void SetLoadDataFileInfoFunc(LoadDataFileInfoDelegate func)
        {
            // The model uses this function to read each file's info.
            dataFileModel.LoadDataFileInfo = func;
        }

        public void SetOpenDataFileFunc(DataFileEventHandler func)
        {
            openDataFileFunc = func;
        }

        /// <summary>
        /// Lists the data files of the folder. Files are opened through the open function; this
        /// panel offers no choice of an external program.
        /// </summary>
        public void RefreshDataFileFolder(string dataFolder, List<string> activeFiles, bool useExtProgramOpen, bool allowSelectExtProgramOpen)
        {
            // The two external-program flags are not used by this panel.
            dataFileModel.SetActiveFiles(activeFiles);
            dataFileModel.DataFolder = dataFolder;
        }

        public void ActiveDataFileFiles(string folder, List<string> fileNames)
        {
            dataFileModel.ActiveFiles(folder, fileNames);
        }

        /// <summary>
        /// A file being written reports its new data count; its size is read again and its end time
        /// follows from the start time and the interval.
        /// </summary>
        public void UpdateDataFileData(string fileName, int dataNum)
        {
            // Matches on file name only, case-insensitively, so a full path reported by the caller
            // still finds its row.
            DataFileListItem item = dataFileModel.DataFileItemView.FirstOrDefault(
                t => string.Equals(t.ItemInfo.FileName, Path.GetFileName(fileName), StringComparison.OrdinalIgnoreCase));
            if (item == null) return;
            var file = new FileInfo(Path.Combine(item.ItemInfo.FolderName ?? "", item.ItemInfo.FileName));
            // When the file is missing on disk, the size known before is kept.
            long size = file.Exists ? file.Length : item.ItemInfo.FileSize;
            // The end time is the start plus Interval × dataNum seconds. For example, Interval
            // 0.01 and 500 samples give the start plus 5 s.
            item.UpdateInfo(size, dataNum, item.ItemInfo.StartTime.AddSeconds(item.ItemInfo.Interval * dataNum));
        }

        private void OnDataFileDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Uses the grid's selected row and builds the path from FolderName (empty when null)
            // and FileName.
            if (dataFileGrid.SelectedItem is DataFileListItem item && openDataFileFunc != null)
                openDataFileFunc(this, Path.Combine(item.ItemInfo.FolderName ?? "", item.ItemInfo.FileName));
        }
    }
}

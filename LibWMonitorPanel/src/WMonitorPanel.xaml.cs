/*
 * Joins a trend view (trendMonitor) and a status view (statusMonitor) into one monitor panel. The
 * constructor wires the two children together: a cursor move in the trend updates the status view,
 * and a status-side change redraws the trend, moves its cursors or sets its active axis. Child
 * events are passed out through the public delegate properties that the host assigns. Setup stores
 * the data provider and display setting that later calls share. The status view is set up only
 * when the provider has tags. Most other methods forward to one or both children; others compute
 * selected data ranges or render the panel as an image.
 */
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Script;
using MelviRix.WPF.Controls.Monitor;
using DeviceStatus = MelviRix.WPF.Controls.Monitor.DeviceStatus;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Drawing.Image;

namespace MelviRix.Monitor
{
    /// <summary>
    /// WMonitorPanel.xaml 的交互逻辑
    /// </summary>
    public partial class WMonitorPanel : UserControl, ITrendMonitorPanel
    {
        /// <summary>
        /// Kept from Setup; read by the focus and range relays and by the range helpers, which
        /// treat null or missing Tags as no data.
        /// </summary>
        private IDataProvider dataProvider;
        private DisplaySetting displaySetting;

        /// <summary>
        /// The host assigns these relay targets; every relay in the constructor checks for null, so
        /// any of them may stay unset.
        /// </summary>
        public AppendMarkEventHandler AppendMarkEvent { get; set; }

        public DeleteMarkEventHandler DeleteMarkEvent { get; set; }

        public EventHandler MarkValueChanged { get; set; }

        public MultiViewRangeChangedHandler RangeChangedEvent { get; set; }

        public EventHandler AlarmAckEvent { get; set; }

        public EventHandler TrendFocusChanged { get; set; }

        public EventHandler DetailSettingEvent { get; set; }

        public EventHandler ShowTrendEvent { get; set; }

        public TrendCursorChangedEvent CursorChangedEvent { get; set; }

        public StatusPageChangedEventHandler StatusPageChanged { get; set; }

        /// <summary>
        /// While unset, the trend gets null for a requested image, and SaveImageFunc reports false.
        /// </summary>
        public Func<string, Image> ReqImageFunc { get; set; }

        public Func<string, string, bool> SaveImageFunc { get; set; }

        public Action<string> DeleteImageFunc { get; set; }

        public int FocusTrendIndex { get => trendMonitor.FocusTrendIndex; }

        /// <summary>
        /// Copied to the trend only inside Setup, so a change made after Setup doesn't reach the
        /// trend view.
        /// </summary>
        public bool ShowDetailSettingTool { get; set; } = true;

        public bool IsGroupNameVisible
        {
            get => trendMonitor.IsGroupNameVisible;
            set => trendMonitor.IsGroupNameVisible = value;
        }

        public WMonitorPanel()
        {
            InitializeComponent();

            // Redraws the trend with the setting object kept from Setup, so it sees any changes
            // the status view made to that same object.
            statusMonitor.DisplaySettingChanged = delegate (object s, EventArgs args)
            {
                trendMonitor.UpdateSetting(this.displaySetting);
            };
            // Selecting a channel in the status view makes that group's and wave's Y axis the
            // active one in the trend.
            statusMonitor.SelectChannelChanged = (object s, int groupNo, int waveNo)=>
            {
                trendMonitor.SetActiveYAxisNo(groupNo, waveNo);
            };

            statusMonitor.CursorChanged = (object s, long cursorA, long cursorB) =>
            {
                trendMonitor.UpdateCursor(cursorA, cursorB);
            };

            statusMonitor.StatusPageChanged = (object s, StatusPageType pageType) =>
            {
                StatusPageChanged?.Invoke(s, pageType);
            };

            // A trend cursor move updates the status view and is raised outward with this panel as
            // sender; a status-side cursor move goes only to the trend and isn't raised outward
            // here.
            trendMonitor.CursorChangedEvent = (object s, long cursorA, long cursorB) =>
            {
                statusMonitor.UpdateCursor(cursorA, cursorB);
                CursorChangedEvent?.Invoke(this, cursorA, cursorB);
            };

            trendMonitor.AppendMarkEvent = (object s, int monitorGroupNo, long dataNo, long groupMask, string mark) =>
            {
                AppendMarkEvent?.Invoke(s, monitorGroupNo, dataNo, groupMask, mark);
            };

            trendMonitor.DeleteMarkEvent = (object s, int monitorGroupNo, int groupNo, long start, long end) =>
            {
                DeleteMarkEvent?.Invoke(s, monitorGroupNo, groupNo, start, end);
            };

            trendMonitor.MarkValueChanged = (object s, EventArgs e) =>
            {
                MarkValueChanged?.Invoke(s, e);
            };

            trendMonitor.AlarmAckEvent = delegate (object s, EventArgs args)
            {
                AlarmAckEvent?.Invoke(s, args);
            };

            // Auto-zoom is handled inside the panel and never raised to the host.
            trendMonitor.AutoZoomEvent = (object s, bool useCurosr) =>
            {
                trendMonitor.ZoomXAuto(useCurosr);
            };

            // Minimize brings the status view back and maximize collapses it, so the trend takes
            // the freed space; both then re-run the trend layout.
            trendMonitor.MinimizePanelEvent = delegate (object s, EventArgs args)
            {
                statusMonitor.Visibility = Visibility.Visible;
                LayoutMonitorPanel();
            };

            trendMonitor.MaximizePanelEvent = delegate (object s, EventArgs args)
            {
                statusMonitor.Visibility = Visibility.Collapsed;
                LayoutMonitorPanel();
            };

            // When the provider has tags, the status cursor view is rebuilt for the newly focused
            // trend; then the trend's cursors are copied to the status view. The event is raised
            // with the 1-based trend index as sender and null args, e.g. focus index 0 gives
            // sender 1.
            trendMonitor.TrendFocusChanged = delegate (object s, EventArgs args)
            {
                if (dataProvider != null && dataProvider.Tags != null)
                {
                    statusMonitor.SetupCursor(this.dataProvider, this.displaySetting, this.trendMonitor.FocusTrendIndex);
                }
                trendMonitor.GetCursor(out long cursorA, out long cursorB);
                statusMonitor.UpdateCursor(cursorA, cursorB);
                TrendFocusChanged?.Invoke(this.trendMonitor.FocusTrendIndex + 1, null);
            };

            this.trendMonitor.DetailSettingEvent = (object s, EventArgs args)=>
            {
                DetailSettingEvent?.Invoke(s, args);
            };

            // Raised only when the provider has tags, and queued through the Dispatcher, so host
            // handlers run later on the UI thread and not inside the trend's own range-change
            // call.
            trendMonitor.RangeChangedEvent = (object sender, long rangeA, long rangeB, int trendIndex) =>
            {
                if (dataProvider.Tags != null)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        RangeChangedEvent?.Invoke(sender, rangeA, rangeB, trendIndex);
                    }));
                }
            };

            trendMonitor.ShowTrendEvent = (object s, EventArgs args)=>
            {
                ShowTrendEvent?.Invoke(s, args);
            };

            // Returns null to the trend when the host has set no image source.
            trendMonitor.ReqImageFunc = (file) =>
            {
                return ReqImageFunc?.Invoke(file);
            };

            trendMonitor.SaveImageFunc = (src, dst) =>
            {
                if (SaveImageFunc != null)
                {
                    return SaveImageFunc(src, dst);
                }
                return false;
            };

            trendMonitor.DeleteImageFunc = (file) =>
            {
                DeleteImageFunc?.Invoke(file);
            };
        }

        /// <summary>
        /// Order matters: the display setting is checked against the provider's tags first, then
        /// ShowDetailSettingTool is copied, so the trend's Setup sees both. The status view is set
        /// up for group 0 only when tags exist.
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting setting, bool showDigital, bool historyMode = false, int monitorType = 1)
        {
            this.dataProvider = dataProvider;
            displaySetting = setting;

            if (dataProvider.Tags != null)
            {
                DisplaySettingHelper.CheckDisplaySetting(dataProvider, setting);
            }

            trendMonitor.ShowDetailSettingTool = ShowDetailSettingTool;
            trendMonitor.Setup(dataProvider, setting, showDigital, historyMode);

            if (dataProvider.Tags != null)
            {
                statusMonitor.Setup(dataProvider, setting, 0);
            }

        }

        /// <summary>
        /// The output value page is set up and shown only for a real-time run with output enabled;
        /// in every other case it is hidden. The group number passed in is -1.
        /// </summary>
        public void SetupOutput(IDataProvider provider, DisplaySetting setting, IVirtualDevice dev, List<string> transChNameList, List<string> transTbNameList, List<NameValueTable> transTables, bool enableOutput, bool isRealtime)
        {
            if (enableOutput && isRealtime)
            {
                statusMonitor.SetupOutput(provider, setting, -1, dev, transChNameList, transTbNameList, transTables);
                statusMonitor.ShowOutputChannelValuePage(true);
            }
            else
            {
                statusMonitor.ShowOutputChannelValuePage(false);
            }
        }

        public bool SavePrintTrendImages(string path, int width = 1280, int height = 600)
        {
            return trendMonitor.SavePrintTrendImages(path, width, height);
        }

        public int GetActiveGroupNo()
        {
            return trendMonitor.GetActiveGroupNo();
        }

        private void LayoutMonitorPanel()
        {
            this.trendMonitor.AutoLayout();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            LayoutMonitorPanel();
        }

        public void Start()
        {
            this.trendMonitor.Start();
        }

        public void Stop()
        {
            this.trendMonitor.Stop();
        }

        public IDataProvider GetDataProvider()
        {
            return this.dataProvider;
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            this.trendMonitor.SetUpdateMode(mode);
        }

        public void AutoLayout()
        {
            trendMonitor.AutoLayout();
        }

        /// <summary>
        /// Refreshes the trend first and then the status values, so both views reflect the same
        /// data update.
        /// </summary>
        public void UpdateData()
        {
            this.trendMonitor.UpdateData();
            this.statusMonitor.UpdateValue();
        }

        public void UpdateDeviceStatus(List<DeviceStatus> statusList)
        {
            this.statusMonitor.UpdateDeviceStatus(statusList);
        }

        public void DrawAlarmAndData(WTrendControl trend, long startNo, long endNo)
        {
            trend.DrawAlarmAndData(startNo, endNo);
        }

        public void OnTrendDataUpdated(WTrendControl trend, long rangeA, long rangeB)
        {
            this.trendMonitor.OnTrendDataUpdated(trend, rangeA, rangeB);
        }

        public int GetVisibleTrendNum()
        {
            return trendMonitor.GetVisibleTrendNum();
        }

        public void AppendMark(DataMark mark)
        {
            this.trendMonitor.AppendMark(mark);
        }

        public void DeleteMark(int monitorGroupNo, int groupNo, long start, long end)
        {
            this.trendMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
        }

        public void SetAlarmAckEnable(bool enable)
        {
            this.trendMonitor.SetAlarmAckEnable(enable);
        }

        public void PlayAlarmSound()
        {
            this.trendMonitor.PlayAlarmSound();
        }

        public void StopAlarmSound()
        {
            this.trendMonitor.StopAlarmSound();
        }

        public void SetAppendMarkEnable(bool enable)
        {
            this.trendMonitor.SetAppendMarkEnable(enable);
        }

        public void SetDeleteMarkEnable(bool enable)
        {
            this.trendMonitor.SetDeleteMarkEnable(enable);
        }

        public void SetupDeviceStatus(List<DeviceInfo> deviceInfos)
        {
            this.statusMonitor.SetupDeviceStatus(deviceInfos);
        }

        /// <summary>
        /// The trend gets the inverse flag, since it takes a history-mode flag while the status
        /// view takes the real-time flag.
        /// </summary>
        public void SetMode(bool isRealtime)
        {
            this.trendMonitor.SetHistoryMode(!isRealtime);
            this.statusMonitor.SetMode(isRealtime);
        }

        public void SetMaxScale(int scale)
        {
            trendMonitor.SetMaxScale(scale);
        }

        public void SetMinScale(int scale)
        {
            trendMonitor.SetMinScale(scale);
        }

        public void Reset()
        {
            this.statusMonitor.Reset();
            this.trendMonitor.Reset();
        }

        public void GetCursor(out long cursorA, out long cursorB)
        {
            trendMonitor.GetCursor(out cursorA, out cursorB);
        }

        /// <summary>
        /// Besides moving both views' cursors, this resets the trend's update mode to Default.
        /// </summary>
        public void UpdateCursor(long cursorA, long cursorB)
        {
            this.trendMonitor.UpdateCursor(cursorA, cursorB);
            trendMonitor.SetUpdateMode(UpdateMode.Default);
            this.statusMonitor.UpdateCursor(cursorA, cursorB);
        }

        public void UpdateStatusCursor(long cursorA, long cursorB)
        {
            statusMonitor.UpdateCursor(cursorA, cursorB);
        }

        /// <summary>
        /// Cursors that are negative or equal count as "no selection" and widen to all data, from
        /// OriginNo to NextNo - 1; for example, OriginNo 100 and NextNo 500 give 100..499.
        /// CheckCursor then adjusts the pair according to compareAB.
        /// </summary>
        public void GetSelectedDataRange(out long cursorA, out long cursorB, bool compareAB)
        {
            trendMonitor.GetCursor(out cursorA, out cursorB);
            if (cursorA < 0 || cursorB < 0 || cursorA == cursorB)
            {
                if (dataProvider != null)
                {
                    cursorA = dataProvider.OriginNo;
                    cursorB = dataProvider.NextNo - 1;
                }
            }
            CursorHelper.CheckCursor(dataProvider, ref cursorA, ref cursorB, compareAB);
        }

        /// <summary>
        /// Works only when the provider has at least one tag; otherwise both cursors are -1 and the
        /// result is true. With extendMissingCursor false, a missing selection is passed to
        /// CheckCursor unchanged and not widened.
        /// </summary>
        public bool GetSelectedDataRange(out long cursorA, out long cursorB, int maxDataNum, bool compareAB = true, bool extendMissingCursor = true)
        {
            bool success = true;
            if (dataProvider != null && dataProvider.Tags != null && dataProvider.Tags.Count > 0)
            {
                trendMonitor.GetCursor(out cursorA, out cursorB);
                if (extendMissingCursor)
                {
                    if (cursorA < 0 || cursorB < 0 || cursorA == cursorB)
                    {
                        cursorA = dataProvider.OriginNo;
                        cursorB = dataProvider.NextNo - 1;
                    }
                }
                CursorHelper.CheckCursor(dataProvider, ref cursorA, ref cursorB, compareAB);
                // Divides the total data budget among tags with integer division; for example,
                // maxDataNum 100000 with 8 tags allows 12500 data numbers per tag.
                int maxTrendNum = maxDataNum / dataProvider.TagNum;

                // When LimitCursor returns false, the answer to the warning dialog becomes the
                // return value, so the user can decide whether the call counts as a success.
                if (!CursorHelper.LimitCursor(ref cursorA, ref cursorB, maxTrendNum))
                {
                    success = MessageDialog.ShowWarning(Application.Current.MainWindow, 2015, maxTrendNum);
                }
            }
            else
            {
                cursorA = -1;
                cursorB = -1;
            }
            return success;
        }

        public bool SaveTrendImages(string path, int width = 1280, int height = 600)
        {
            return trendMonitor.SaveTrendImages(path, width, height);
        }

        public void ShowDeviceStatusPage(bool visible)
        {
            statusMonitor.ShowDeviceStatusPage(visible);
        }

        public void ShowDataFilePage(bool visible)
        {
            statusMonitor.ShowDataFilePage(visible);
        }

        public void SetLoadDataFileInfoFunc(LoadDataFileInfoDelegate func)
        {
            statusMonitor.SetLoadDataFileInfoFunc(func);
        }

        public void SetOpenDataFileFunc(DataFileEventHandler func)
        {
            statusMonitor.SetOpenDataFileFunc(func);
        }

        public void RefreshDataFileFolder(string dataFolder, List<string> activeFiles, bool useExtProgramOpen = false, bool allowSelectExtProgramOpen = true)
        {
            statusMonitor.RefreshDataFileFolder(dataFolder, activeFiles, useExtProgramOpen, allowSelectExtProgramOpen);
        }

        public void ActiveDataFileFiles(string folder, List<string> fileNames)
        {
            statusMonitor.ActiveDataFileFiles(folder, fileNames);
        }

        public void UpdateDataFileData(string fileName, int dataNum)
        {
            statusMonitor.UpdateDataFileData(fileName, dataNum);
        }

        /// <summary>
        /// Saves the trend's image to fullPath; any exception is logged and gives false instead of
        /// being thrown.
        /// </summary>
        public bool ExportBmp(string fullPath, int width, int height)
        {
            bool success = false;
            try
            {
                Image image = this.trendMonitor.GetImage(width, height);
                image.Save(fullPath);
                success = true;
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
            }
            return success;
        }

        /// <summary>
        /// Renders the whole panel at 96 DPI, runs it through a PNG in memory to get a GDI+ bitmap,
        /// then draws a freshly made trend image (cursor range or full) over it at (3, 24). On an
        /// exception the message goes to the console, and img is null if the failure came before
        /// the bitmap copy.
        /// </summary>
        public Image MakeTrendBmp(bool cursorRange, double trendX = 0, double trendY = 0)
        {
            Image img = null;
            try
            {
                // A positive offset in either direction means the panel is first arranged at the
                // origin, so the capture starts at 0,0; afterwards it is arranged at the given
                // offset.
                var needArrange = trendX > 0 || trendY > 0;
                RenderTargetBitmap rtBitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
                if (needArrange)
                {
                    Arrange(new Rect(0, 0, ActualWidth, ActualHeight));
                }
                rtBitmap.Render(this);

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtBitmap));

                if (needArrange && trendX > 0 || trendY > 0)
                {
                    Arrange(new Rect(trendX, trendY, ActualWidth, ActualHeight));
                }

                using (Stream stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    using (Image streamImg = Image.FromStream(stream))
                    {
                        // The copy keeps the image valid after the memory stream is disposed,
                        // which Image.FromStream alone would not do.
                        Bitmap copy = new Bitmap(streamImg);
                        copy.SetResolution(streamImg.HorizontalResolution, streamImg.VerticalResolution);
                        img = copy;
                    }
                    using (Graphics graph = Graphics.FromImage(img))
                    {
                        var trendW = (int)trendMonitor.ActualWidth;
                        // Takes 24 pixels off the height to match the 24-pixel vertical offset in
                        // DrawImage; for example, an 800x400 trend is drawn as 800x376 at y = 24.
                        var trendH = (int)trendMonitor.ActualHeight - 24;
                        var trendImg = cursorRange ? trendMonitor.MakeRangeImage(trendW, trendH) : trendMonitor.MakeImage(trendW, trendH);
                        ((Bitmap)trendImg).SetResolution(96, 96);
                        graph.DrawImage(trendImg, 3, 24);
                    }
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
            }
            return img;
        }
    }
}

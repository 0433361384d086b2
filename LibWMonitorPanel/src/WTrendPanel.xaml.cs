/*
 * Combines a group trend monitor (groupMonitor) and a status panel (statusPanel) into one WPF
 * control and serves the trend monitor panel interface, mostly by passing calls on to those two
 * children. The constructor links them so that cursor, focus and display-setting changes made in
 * one are reflected in the other, and re-raises child events through this control's public handler
 * properties. The control owns one DisplaySetting: it is created in the constructor, then replaced
 * or checked by Setup, the edit dialog or a file load, and handed to both children by PSetup.
 * Setup must run before the data-dependent members, because dataProvider is assigned only there.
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
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CustomWindow;

namespace MelviRix.Monitor
{
    public partial class WTrendPanel : UserControl, ITrendMonitorPanel
    {
        /// <summary>
        /// Outer handlers read by the constructor's forwarding lambdas at the moment a child event
        /// fires, so they can be assigned or replaced at any time after construction; a null
        /// handler means the event is dropped.
        /// </summary>
        public EventHandler AlarmAckEvent { get; set; }
        public AppendMarkEventHandler AppendMarkEvent { get; set; }
        public DeleteMarkEventHandler DeleteMarkEvent { get; set; }
        public EventHandler MarkValueChanged { get; set; }
        public MultiViewRangeChangedHandler RangeChangedEvent { get; set; }
        public EventHandler DetailSettingEvent { get; set; }
        public EventHandler ShowTrendEvent { get; set; }
        public TrendCursorChangedEvent CursorChangedEvent { get; set; }
        public StatusPageChangedEventHandler StatusPageChanged { get; set; }
        public EventHandler MaxWindowEvent { get; set; }
        public EventHandler RestoreWindowEvent { get; set; }
        /// <summary>
        /// When these are null, the forwarding lambdas return null, return false or do nothing, and
        /// Setup hides image marks if SaveImageFunc is missing.
        /// </summary>
        public Func<string, System.Drawing.Image> ReqImageFunc { get; set; }
        public Func<string, string, bool> SaveImageFunc { get; set; }
        public Action<string> DeleteImageFunc { get; set; }

        /// <summary>
        /// Detail setting tool visibility.
        /// </summary>
        public bool ShowDetailSettingTool { get; set; }

        /// <summary>
        /// Max/min window tool visibility.
        /// </summary>
        public bool ShowMaxMinWindowTool { get; set; }

        /// <summary>
        /// Stored by SetDisplayParam; used when Setup has to build a new display setting from the
        /// provider, where timeMode is passed as the flag timeMode == 1.
        /// </summary>
        private LabelMode labelMode = LabelMode.Name;
        /// <summary>
        /// While true, a Setup call without a setting builds a fresh one from the provider instead
        /// of checking the existing one against it.
        /// </summary>
        private bool isDisplaySettingEmpty = true;

        private const int statusPanelWidth = 432;
        private IDataProvider dataProvider;
        private DisplaySetting displaySetting;
        private int timeMode = 0; // 0 - Relative 1 - Absolute

        public WTrendPanel()
        {
            InitializeComponent();

            // This default setting is flagged as empty, so the first Setup call without an
            // explicit setting replaces it with one built from the provider.
            displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            displaySetting.Initialize(0);
            isDisplaySettingEmpty = true;

            // Maximizing the trend area hides the status panel and minimizing shows it again.
            groupMonitor.MaximizePanelEvent += (object sender, EventArgs args) =>
            {
                statusPanel.Visibility = Visibility.Collapsed;
            };

            groupMonitor.MinimizePanelEvent += (object sender, EventArgs args) =>
            {
                statusPanel.Visibility = Visibility.Visible;
            };

            // When the sender is a single-group panel, the status panel is first switched to that
            // group so the new cursor values are read against the right channels; in every case
            // the cursors are then passed on with this control as sender.
            groupMonitor.CursorChangedEvent += (object sender, long cursorA, long cursorB) =>
            {
                WSingleGroupMonitorPanel mg = sender as WSingleGroupMonitorPanel;
                if (mg != null)
                {
                    statusPanel.SetupCursor(dataProvider, displaySetting, mg.GroupNo);
                }

                statusPanel.UpdateCursor(cursorA, cursorB);
                if (CursorChangedEvent != null)
                {
                    CursorChangedEvent(this, cursorA, cursorB);
                }
            };

            // A change of focused trend copies that trend's cursor pair into the status panel, so
            // it shows the values of the newly focused group.
            groupMonitor.TrendFocusChanged += (sender, args) =>
            {
                var trendPanel = (sender as WMultiGroupMonitorPanel).GetFocusMonitor();
                if (trendPanel != null)
                {
                    long cursorA, cursorB;
                    trendPanel.GetCursor(out cursorA, out cursorB);
                    statusPanel.SetupCursor(dataProvider, displaySetting, trendPanel.GroupNo);
                    statusPanel.UpdateCursor(cursorA, cursorB);
                }
            };

            // Re-raised with this control as sender and null arguments, so listeners do not see
            // the inner panel.
            groupMonitor.AlarmAckEvent += (object sender, EventArgs args) =>
            {
                if (AlarmAckEvent != null)
                {
                    AlarmAckEvent(this, null);
                }
            };

            // Runs after the maximize and minimize handlers above are attached, so if it raises
            // MaximizePanelEvent the status panel starts collapsed.
            groupMonitor.MaximizePanel();
            groupMonitor.DetailSettingEvent += (object sender, EventArgs args) =>
            {
                if (DetailSettingEvent != null)
                {
                    DetailSettingEvent(this, null);
                }
            };

            // Unlike the events above, these child delegates are assigned with = and replace any
            // earlier value; they pass the child's own sender on unchanged.
            groupMonitor.AppendMarkEvent = (s, monitorGroupNo, dataNo, groupMask, mark) =>
            {
                if (AppendMarkEvent != null)
                {
                    AppendMarkEvent(s, monitorGroupNo, dataNo, groupMask, mark);
                }
            };

            groupMonitor.DeleteMarkEvent = (s, monitorGroupNo, groupNo, start, end) =>
            {
                if (DeleteMarkEvent != null)
                {
                    DeleteMarkEvent(s, monitorGroupNo, groupNo, start, end);
                }
            };

            groupMonitor.MarkValueChanged = (s, e) =>
            {
                if (MarkValueChanged != null)
                {
                    MarkValueChanged(s, e);
                }
            };

            // Forwarded only when the provider has tags, and deferred with BeginInvoke at Normal
            // priority, so listeners run after the current dispatcher work instead of inside the
            // group monitor's call; this needs Setup to have set dataProvider.
            groupMonitor.RangeChangedEvent = (sender, rangeA, rangeB, trendIndex) =>
            {
                if (dataProvider.Tags != null)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (RangeChangedEvent != null)
                        {
                            RangeChangedEvent(sender, rangeA, rangeB, trendIndex);
                        }
                    }), DispatcherPriority.Normal, null);
                }
            };

            groupMonitor.MaxWindowEvent = (s, e) =>
            {
                if (MaxWindowEvent != null)
                {
                    MaxWindowEvent(s, e);
                }
            };

            groupMonitor.RestoreWindowEvent = (s, e) =>
            {
                if (RestoreWindowEvent != null)
                {
                    RestoreWindowEvent(s, e);
                }
            };

            groupMonitor.ReqImageFunc = (file) =>
            {
                return ReqImageFunc != null ? ReqImageFunc.Invoke(file) : null;
            };

            groupMonitor.SaveImageFunc = (src, dst) =>
            {
                return SaveImageFunc != null && SaveImageFunc.Invoke(src, dst);
            };

            groupMonitor.DeleteImageFunc = (file) =>
            {
                if (DeleteImageFunc != null)
                {
                    DeleteImageFunc(file);
                }
            };

            statusPanel.StatusPageChanged = (s, pageType) =>
            {
                if (StatusPageChanged != null)
                {
                    StatusPageChanged(s, pageType);
                }
            };

            // The status panel has changed the shared displaySetting, so the trend side is redrawn
            // from the same object.
            statusPanel.DisplaySettingChanged += (object sender, EventArgs args) =>
            {
                groupMonitor.UpdateSetting(displaySetting);
            };

            // Cursor moves made in the status panel are pushed back to the trends, the reverse
            // path of the handler above.
            statusPanel.CursorChanged += (object sender, long cursorA, long cursorB) =>
            {
                groupMonitor.UpdateCursor(cursorA, cursorB);
            };

            // Selecting a channel in the status panel makes its wave the active Y axis of the
            // focused trend; the group number is not used.
            statusPanel.SelectChannelChanged += (object sender, int groupNo, int waveNo) =>
            {
                groupMonitor.SetFocusMonitorActiveYAxisNo(waveNo);
            };
        }

        /// <summary>
        /// Setup.
        /// </summary>
        /// <param name="monitorType">1 - Multigroup 2 - Singlegroup 3 - Single graph</param>
        public void Setup(IDataProvider provider, DisplaySetting setting = null, bool showDigital = false, bool historyMode = false, int monitorType = 1)
        {
            dataProvider = provider;

            // An explicit setting always wins. Without one, a setting is built once from the
            // provider (1000, 50, the stored label mode and absolute-time flag), and later calls
            // only check the existing setting against the provider.
            if (setting != null)
            {
                displaySetting = setting;
                isDisplaySettingEmpty = false;
            }
            else
            {
                if (isDisplaySettingEmpty)
                {
                    displaySetting = DisplaySettingHelper.ConstructDisplaySetting(dataProvider, 1000, 50, labelMode, timeMode == 1, true);
                    isDisplaySettingEmpty = false;
                }
                else
                {
                    DisplaySettingHelper.CheckDisplaySetting(provider, displaySetting);
                }
            }

            groupMonitor.IsHistoryWave = historyMode;
            groupMonitor.ShowDigitalMonitor = showDigital;
            groupMonitor.ShowDetailSettingTool = ShowDetailSettingTool;
            groupMonitor.ShowMaxMinWindowTool = ShowMaxMinWindowTool;
            // Image marks are offered only when the host can save images.
            groupMonitor.ShowImageMark = SaveImageFunc != null;

            // Tells bindings to reread the tool visibilities after the flags above have been set.
            groupMonitor.OnPropertyChanged("MaxWindowToolVisibility");
            groupMonitor.OnPropertyChanged("RestoreWindowToolVisibility");
            groupMonitor.OnPropertyChanged("DetailSettingToolVisibility");

            // In live mode every group's cursors are reset to -1 so positions from an earlier
            // session are not reused; history mode keeps them.
            if (!historyMode)
            {
                ClearCursor(displaySetting);
            }
            PSetup(dataProvider, displaySetting, monitorType);
        }

        public void SetupOutput(IDataProvider provider, DisplaySetting setting,
         IVirtualDevice dev, List<string> transChNameList, List<string> transTbNameList, List<NameValueTable> transTables,
         bool enableOutput, bool isRealtime)
        {
            // The output-value page is shown only when output is enabled and the panel is
            // realtime; otherwise it is hidden and not set up.
            if (enableOutput && isRealtime)
            {
                statusPanel.SetupOutput(provider, setting, -1, dev, transChNameList, transTbNameList, transTables);
                statusPanel.ShowOutputChannelValuePage(true);
            }
            else
            {
                statusPanel.ShowOutputChannelValuePage(false);
            }
        }

        public void SetupDeviceStatus(List<DeviceInfo> deviceInfos)
        {
            statusPanel.SetupDeviceStatus(deviceInfos);
        }

        public void UpdateData()
        {
            // The trends are refreshed before the status values.
            groupMonitor.UpdateData();
            statusPanel.UpdateValue();
        }

        public void UpdateDeviceStatus(List<DeviceStatus> statusList)
        {
            statusPanel.UpdateDeviceStatus(statusList);
        }

        public void SetMode(bool isRealtime)
        {
            // Realtime means a live wave with the digital monitor shown; otherwise the history
            // wave without it.
            groupMonitor.IsHistoryWave = !isRealtime;
            groupMonitor.ShowDigitalMonitor = isRealtime;
            statusPanel.SetMode(isRealtime);
        }

        public void SetAlarmAckEnable(bool enable)
        {
            groupMonitor.SetAlarmAckEnable(enable);
        }

        public void SetAppendMarkEnable(bool enable)
        {
            groupMonitor.SetAppendMarkEnable(enable);
        }

        public void SetDeleteMarkEnable(bool enable)
        {
            groupMonitor.SetDeleteMarkEnable(enable);
        }

        public void SetDisplayParam(LabelMode labelMode, int timeMode)
        {
            // The values are always stored, so a later Setup that builds a setting uses them.
            this.labelMode = labelMode;
            this.timeMode = timeMode;

            // Before Setup there is nothing to apply to; after it, the current setting is changed
            // in place and both children are rebuilt.
            if (dataProvider != null && displaySetting != null)
            {
                displaySetting.labelMode = labelMode;
                displaySetting.timeMode = timeMode;

                // After Setup, the monitor can be updated
                PSetup(dataProvider, displaySetting, -1);
            }
        }

        public int GetActiveGroupNo()
        {
            return groupMonitor.GetActiveGroupNo();
        }

        public bool EditDisplaySetting()
        {
            bool changed = false;
            if (dataProvider != null && displaySetting != null)
            {
                int activeGroupNo = groupMonitor.GetActiveGroupNo();
                // The dialog edits a clone, so a cancel leaves the live setting untouched; on OK
                // the clone replaces it.
                var setting = DisplaySettingHelper.Clone(displaySetting);

                var setter = new DisplaySettingPanel(20, 1000, 1);
                List<IDataProvider> pl = new List<IDataProvider>();
                pl.Add(dataProvider);
                setter.Setup(pl, setting, displaySetting.labelMode, activeGroupNo, true, null);
                // The validation callback accepts every result.
                CustomDialog dlg = new CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, setter, (s) =>
                    {
                        return true;
                    });

                dlg.Width = 1000;
                dlg.Height = 530;
                var ret = dlg.ShowDialog();
                // Only OK applies the change: the children are rebuilt, the dialog's active group
                // is restored, and the cursor panel is set to that group. Any other result, or a
                // call before Setup, returns false.
                if (ret.HasValue && ret.Value == true)
                {
                    activeGroupNo = setter.ActiveGroupNo;
                    displaySetting = setting;
                    PSetup(dataProvider, displaySetting, -1);
                    groupMonitor.SetActiveGroupNo(activeGroupNo);
                    statusPanel.SetupCursor(dataProvider, setting, groupMonitor.GetActiveGroupNo());
                    changed = true;
                }
            }

            return changed;
        }

        public DisplaySetting GetMonitorDisplaySetting()
        {
            return displaySetting;
        }

        public bool LoadDisplaySetting(string path)
        {
            bool ret = false;
            // A missing file returns false without touching the current setting.
            if (File.Exists(path))
            {
                // Loads into the existing object; the children are not rebuilt here and keep what
                // they last received.
                ret = displaySetting.Load(path);
            }
            if (ret)
            {
                // Recomputed after a successful load, so a file with no used group makes the next
                // Setup without a setting build a new one.
                isDisplaySettingEmpty = IsDisplaySettingEmpty(displaySetting);
            }

            return ret;
        }

        public bool SaveDisplaySetting(string path)
        {
            bool ret = false;
            if (displaySetting != null)
            {
                ret = displaySetting.Save(path);
            }

            return ret;
        }

        public bool ExportBmp(string fullPath)
        {
            bool ret = false;
            try
            {
                // Renders the whole control at 96 DPI into a PNG in memory, then reloads it as a
                // GDI image so the separately produced trend and digital images can be drawn onto
                // it.
                RenderTargetBitmap rt = new RenderTargetBitmap((int)this.ActualWidth, (int)this.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rt.Render(this);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rt));
                using (Stream stream = new MemoryStream())
                {
                    encoder.Save(stream);

                    // These two images come from the group monitor itself, not from the WPF render
                    // above.
                    System.Drawing.Image graph1 = groupMonitor.GetTrendImage();
                    System.Drawing.Image graph2 = groupMonitor.GetDigitalImage();
                    // Image.FromStream needs its stream open for the image's lifetime, which is
                    // why the stream's using block encloses this one.
                    using (System.Drawing.Image screenImg = System.Drawing.Image.FromStream(stream))
                    {
                        using (Graphics g = Graphics.FromImage(screenImg))
                        {
                            // The overlays go side by side from (0, 25): for example, a trend
                            // image 800 pixels wide places the digital image at x = 800.
                            int x = 0;
                            int y = 25;
                            if (graph1 != null)
                            {
                                g.DrawImage(graph1, x, y);
                                x += graph1.Width;
                            }

                            if (graph2 != null)
                            {
                                g.DrawImage(graph2, x, y);
                            }
                        }

                        // Image.Save with only a path keeps the image's raw format, which here is
                        // the PNG it was decoded from.
                        screenImg.Save(fullPath);
                    }
                }
                ret = true;
            }
            catch (Exception ex)
            {
                // Any error in rendering, drawing or saving is logged and reported as false.
                LogWriter.Instance.WriteToLog(ex);
            }

            return ret;
        }

        public void Start()
        {
            groupMonitor.Start();
        }

        public void Stop()
        {
            groupMonitor.Stop();
        }

        public void Reset()
        {
            statusPanel.Reset();
            groupMonitor.Reset();
        }

        public void AutoLayout()
        {
        }

        public void SetMaxScale(int scale)
        {
            groupMonitor.SetMaxScale(scale);
        }

        public void SetMinScale(int scale)
        {
            groupMonitor.SetMinScale(scale);
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            groupMonitor.SetUpdateMode(mode);
        }

        public void DeleteMark(int monitorGroupNo, int groupNo, long start, long end)
        {
            groupMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
        }

        public void DrawAlarmAndData(WTrendControl trend, long startNo, long endNo)
        {
            groupMonitor.DrawAlarmAndData(startNo, endNo);
        }

        public void GetCursor(out long cursorA, out long cursorB)
        {
            groupMonitor.GetCursor(out cursorA, out cursorB);
        }

        public void UpdateStatusCursor(long cursorA, long cursorB)
        {
            statusPanel.UpdateCursor(cursorA, cursorB);
        }

        public IDataProvider GetDataProvider()
        {
            return dataProvider;
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            // After the trends are moved to the given cursors, the update mode is set to None, and
            // then the status panel shows the values at those cursors.
            groupMonitor.UpdateCursor(cursorA, cursorB);
            groupMonitor.SetUpdateMode(UpdateMode.None);
            statusPanel.UpdateCursor(cursorA, cursorB);
        }

        public void AppendMark(DataMark mark)
        {
            groupMonitor.AppendMark(mark);
        }

        public void PlayAlarmSound()
        {
            groupMonitor.PlayAlarmSound();
        }

        public void StopAlarmSound()
        {
            groupMonitor.StopAlarmSound();
        }

        public bool SaveTrendImages(string path, int width = 1280, int height = 600)
        {
            return groupMonitor.SaveTrendImages(path, width, height);
        }

        public bool SavePrintTrendImages(string path, int width = 1280, int height = 600)
        {
            return groupMonitor.SavePrintTrendImages(path, width, height);
        }

        public void GetSelectedDataRange(out long cursorA, out long cursorB, bool compareAB = true)
        {
            groupMonitor.GetCursor(out cursorA, out cursorB);
            // A negative cursor or two equal cursors mean no range is selected, so the whole data
            // span is used: with OriginNo 100 and NextNo 600 the range is 100 to 599. With no
            // provider, the raw cursors go to CheckCursor as they are.
            if (cursorA < 0 || cursorB < 0 || cursorA == cursorB)
            {
                // Use all
                if (dataProvider != null)
                {
                    cursorA = dataProvider.OriginNo;
                    cursorB = dataProvider.NextNo - 1;
                }
            }

            // CursorHelper adjusts the pair against the provider; compareAB is passed through to
            // it.
            CursorHelper.CheckCursor(dataProvider, ref cursorA, ref cursorB, compareAB);
         }

        public bool GetSelectedDataRange(out long cursorA, out long cursorB,
            int maxDataNum, bool compareAB = true, bool extendMissingCursor = true)
        {
            bool ret = true;
            // With no provider or no tags, both cursors come back as -1 and the result is true.
            if (dataProvider != null && dataProvider.Tags != null && dataProvider.Tags.Count > 0)
            {
                groupMonitor.GetCursor(out cursorA, out cursorB);
                // When extendMissingCursor is false, an unset or empty cursor pair is not widened
                // to the whole span.
                if (extendMissingCursor)
                {
                    if (cursorA < 0 || cursorB < 0 || cursorA == cursorB)
                    {
                        // Use all
                        cursorA = dataProvider.OriginNo;
                        cursorB = dataProvider.NextNo - 1;
                    }
                }

                CursorHelper.CheckCursor(dataProvider, ref cursorA, ref cursorB, compareAB);

                // The total limit is shared across tags: maxDataNum 100000 with 8 tags allows
                // 12500 points per group.
                int maxGrpDataNum = maxDataNum / dataProvider.TagNum;
                if (!CursorHelper.LimitCursor(ref cursorA, ref cursorB, maxGrpDataNum))
                {
                    // When the range had to be cut to fit, the result is the answer to the warning
                    // dialog instead of true.
                    ret = MessageDialog.ShowWarning(Application.Current.MainWindow, 2015, maxGrpDataNum);
                }
            }
            else
            {
                cursorA = -1;
                cursorB = -1;
            }

            return ret;
        }

        private void PSetup(IDataProvider provider, DisplaySetting setting, int monitorType = 1)
        {
            // The group monitor is set up first because the status panel's cursor target is the
            // active group it reports afterwards.
            groupMonitor.Setup(provider, setting, monitorType);
            if (dataProvider.Tags != null)
            {
                // The status panel is set up only when the provider has tags; it is given the
                // field, which every caller passes as the setting argument.
                statusPanel.Setup(provider, displaySetting, 0);
                statusPanel.SetupCursor(provider, setting, groupMonitor.GetActiveGroupNo());
            }
        }

        /// <summary>
        /// Counts as empty when no group has its use flag set, including a setting with no groups
        /// at all.
        /// </summary>
        private static bool IsDisplaySettingEmpty(DisplaySetting setting)
        {
            GroupSetting firstGroup = null;
            for (int i = 0; i < setting.groups.Length; i++)
            {
                if (setting.groups[i].use)
                {
                    firstGroup = setting.groups[i];
                    break;
                }
            }

            return firstGroup == null;
        }

        /// <summary>
        /// -1 is the unset-cursor value that GetSelectedDataRange treats as no selection.
        /// </summary>
        private static void ClearCursor(DisplaySetting setting)
        {
            foreach (GroupSetting grp in setting.groups)
            {
                grp.cursorA = -1;
                grp.cursorB = -1;
            }
        }

        public int GetVisibleTrendNum()
        {
            // This panel always reports one visible trend.
            return 1;
        }

        public void OnTrendDataUpdated(WTrendControl trend, long rangeA, long rangeB)
        {
        }
    }
}

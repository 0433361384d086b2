/*
 * Hosts a trend monitor built on Windows Forms inside a WPF user control and forwards nearly every
 * call to it. The constructor creates the monitor, places it in windowsFormsHost and relays the
 * monitor's callbacks through public delegate fields, so subscribers attach to this control rather
 * than to the monitor. Setup stores the data providers, display setting and group number.
 * CheckYAxis and UpdateSetting read that stored state later. When Y auto-zoom is on, UpdateData
 * and SetYZoomAutoMode recompute each wave's Y scale from the data in the current view range
 * before the monitor redraws. FinalizeControl destroys the monitor first and then disposes the
 * host.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.Windows.Controls;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// WTBTrendControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WTBTrendControl : UserControl, IMonitor
    {
        /// <summary>
        /// Runs on every ContextActivated from the monitor and builds a new menu each time, based
        /// on the sender's type. Marks other than TBMarkLabel get Edit and optional Delete items. A
        /// TrendCursor gets zoom and cursor items. Any other sender gets no menu.
        /// </summary>
        public void OnTrendContextMenu (object sender, EventArgs args)
        {
            if (sender is MarkBase && !(sender is TBMarkLabel))
            {
                // Stays empty for a MarkBase subtype not listed below, so the headers then read
                // only the Edit or Delete text followed by a space.
                string markType = "";
                // 마크. 그룹타입
                if (sender is Mark)
                {
                    markType = Resource.IDS_GroupMark;
                }
                // 노트 : 단일타입
                else if (sender is MarkNote)
                {
                    markType = Resource.IDS_SingleMark;
                }
                // 체널 : 젠바꾸기
                else if (sender is MarkChannel)
                {
                    markType = Resource.IDS_ChannelMark;
                }
                // 버티컬 : 버티컬
                else if (sender is MarkVertical)
                {
                    markType = Resource.IDS_VerticalMark;
                }
                // 커서레인지 : Range
                else if (sender is MarkCursor)
                {
                    markType = Resource.IDS_RangeMark;
                }
                // 룰트 : Ride Throw
                else if (sender is MarkLVRT)
                {
                    markType = Resource.IDS_LVRTMark;
                }
                // 룰트통계 : 항상편집만 가능
                else if (sender is MarkLVRTStatistics)
                {
                    markType = Resource.IDS_LVRTStatisticMark;
                }
                ContextMenu ctxMenu = new ContextMenu();
                MenuItem editMenu = new MenuItem()
                {
                    Header = Resource.IDS_Edit + " " + markType
                };
                // Raises MarkActivated with the captured mark and the original args, not the menu
                // item and click args, so handlers receive the mark to edit.
                editMenu.Click += (s, e) =>
                {
                    MarkActivated?.Invoke(sender, args);
                };
                ctxMenu.Items.Add(editMenu);

                // Only a group Mark can be locked. Every other mark type always gets a Delete
                // item, and a locked Mark gets none.
                bool bLockDelete = true;
                if (sender is Mark)
                {
                    bLockDelete = !((Mark)sender).GetDataMark().label.IsMarkLocked();
                }
                if (bLockDelete)
                {
                    MenuItem delMenu = new MenuItem()
                    {
                        Header = Resource.IDS_Delete + " " + markType
                    };
                    delMenu.Click += (s, e) =>
                    {
                        // Like Edit, this passes the mark as sender, so the MarkDeleted subscriber
                        // decides how the deletion is carried out.
                        MarkDeleted?.Invoke(sender, args);
                    };

                    ctxMenu.Items.Add(delMenu);
                }
                // The menu is opened directly through IsOpen and is not attached to any element's
                // ContextMenu property.
                ctxMenu.IsOpen = true;
            }
            else if (sender is TrendCursor)
            {
                // Cursor menu with five items: zoom in, zoom out, fit to full range, fit to
                // cursors, and hide the cursor.
                ContextMenu ctxMenu = new ContextMenu();
                MenuItem zoomInMenu = new MenuItem()
                {
                    Header = Resource.IDS_XAxisZoomIn
                };
                zoomInMenu.Click += (s, e) => { ZoomIn(); };
                ctxMenu.Items.Add(zoomInMenu);
                MenuItem zoomOutMenu = new MenuItem()
                {
                    Header = Resource.IDS_XAixsZoomOut
                };
                zoomOutMenu.Click += (s, e) => { ZoomOut(); };
                ctxMenu.Items.Add(zoomOutMenu);
                MenuItem fitMenu = new MenuItem()
                {
                    Header = Resource.IDS_XAxisZoomFull
                };
                // The two fit items differ only in the useCursor flag passed to AutoZoomXAxis.
                // False fits the full data and true fits the cursor range.
                fitMenu.Click += (s, e) => { AutoZoomXAxis(false); };
                ctxMenu.Items.Add(fitMenu);
                MenuItem cusorFitMenu = new MenuItem()
                {
                    Header = Resource.IDS_XAxisZoomCursor
                };
                cusorFitMenu.Click += (s, e) => { AutoZoomXAxis(true); };
                ctxMenu.Items.Add(cusorFitMenu);
                MenuItem hideMenu = new MenuItem()
                {
                    Header = Resource.IDS_HideCurosr
                };
                hideMenu.Click += (s, e) => { HideCursor(); };
                ctxMenu.Items.Add(hideMenu);

                ctxMenu.IsOpen = true;
            }
        }
        /// <summary>
        /// Pass-through to the monitor. While monitor is null, get returns false and set is
        /// ignored.
        /// </summary>
        public bool IsHistoryWave
        {
            get
            {
                bool bIsHistoryWave = false;
                if (monitor != null)
                {
                    bIsHistoryWave = monitor.IsHistoryWave;
                }
                return bIsHistoryWave;
            }
            set
            {
                if (monitor != null)
                {
                    monitor.IsHistoryWave = value;
                }
            }
        }

        /// <summary>
        /// Holds this control's group index. AppendMark tests it as a bit position, and CheckYAxis
        /// uses it as an index into dispSetting.groups.
        /// </summary>
        private int groupNo = 0;

        /// <summary>
        /// Created in the constructor and shared by every method of the control. It is also the
        /// Windows Forms child of windowsFormsHost.
        /// </summary>
        protected TBTrendMonitor monitor;

        /// <summary>
        /// When true, UpdateData and UpdateSetting rescale Y axes from visible data through
        /// CheckYAxis.
        /// </summary>
        private bool yZoomAuto = false;

        /// <summary>
        /// Both stay null until Setup runs. CheckYAxis dereferences dispSetting once a view range
        /// exists, and it reads providers from dataProviderList.
        /// </summary>
        private DisplaySetting dispSetting = null;
        private List<IDataProvider> dataProviderList = null;

        /// <summary>
        /// These are plain delegate fields, not events. The relay lambdas in the constructor read
        /// each field when the monitor fires, so assigning or replacing a handler at any time takes
        /// effect. A null field means the notification is dropped.
        /// </summary>
        public TBTrendCursorChangedEvent CursorChangedEvent = null;

        public EventHandler PauseOnEvent = null;
        public EventHandler PauseOffEvent = null;
        public TBRangeChangedHandler RangeChangedEvent = null;

        public TBRangeChangedHandler ViewRangeChangedEvent = null;
        public EventHandler DataOutOfView = null;
        public UpdateModeChangedHander UpdateModeChangedEvent = null;
        public EventHandler ZoneTypeChanged = null;
        public System.Windows.Input.MouseEventHandler MouseDownEventHandler = null;
        public EventHandler MarkActivated = null;
        public EventHandler MarkValueChanged = null;
        public EventHandler MarkDeleted = null;
        public EventHandler TBMarkLabelLegendActivated = null;
        public EventHandler TBMarkColorLegendActivated = null;
        /// <summary>
        /// Create is called before any handler is wired. RangeChangedEvent and the two legend
        /// callbacks are assigned with =, which replaces whatever the monitor held. The others are
        /// added with +=.
        /// </summary>
        public WTBTrendControl ()
        {
            InitializeComponent();
            monitor = new TBTrendMonitor();
            monitor.Create();
            monitor.CursorChangedEvent += OnCursorChangedEvent;
            monitor.PauseOnEvent += (sender, args) =>
            {
                if (PauseOnEvent != null)
                    PauseOnEvent(sender, args);
            };
            monitor.PauseOffEvent += (sender, args) =>
            {
                if (PauseOffEvent != null)
                    PauseOffEvent(sender, args);
            };
            monitor.RangeChangedEvent = (rangeA, rangeB) => RangeChangedEvent?.Invoke(rangeA, rangeB);

            monitor.ViewRangeChangedEvent += (rangeA, rangeB) => ViewRangeChangedEvent?.Invoke(rangeA, rangeB);
            monitor.DataOutOfView += (sender, args) =>
            {
                if (DataOutOfView != null)
                    DataOutOfView(sender, args);
            };
            monitor.UpdateModeChangedEvent += (newMode) =>
            {
                if (UpdateModeChangedEvent != null)
                    UpdateModeChangedEvent(newMode);
            };
            monitor.ZoneTypeChanged += (s, args) =>
            {
                if (ZoneTypeChanged != null)
                    ZoneTypeChanged(s, args);
            };
            // The mouse-down relay passes null as the event args, so subscribers get only the
            // sender.
            monitor.MouseDownEventHandler += (s, e) =>
            {
                if (MouseDownEventHandler != null)
                    MouseDownEventHandler(s, null);
            };
            monitor.MarkActivated += (s, e) =>
            {
                if (MarkActivated != null)
                    MarkActivated(s, e);
            };
            monitor.MarkValueChanged += (s, e) =>
            {
                if (MarkValueChanged != null)
                    MarkValueChanged(s, e);
            };
            // Context requests are not relayed. They are handled here by building the menu.
            monitor.ContextActivated += OnTrendContextMenu;
            monitor.TBMarkColorLegendActivated = (sender, args) => TBMarkColorLegendActivated?.Invoke(sender, args);
            monitor.TBMarkLabelLegendActivated = (sender, args) => TBMarkLabelLegendActivated?.Invoke(sender, args);
            // Placing the monitor in the host is what makes it appear in the WPF visual tree.
            windowsFormsHost.Child = monitor;
        }

        /// <summary>
        /// Stores groupNo before monitor.Setup. Colors and font size come from the static
        /// TrendDrawingConfig, and the scrollbar size is fixed at 12.
        /// </summary>
        public void Setup(List<IDataProvider> dataProviderList, DisplaySetting dispSetting, int groupNo, bool showMarkLegend = false)
        {
            this.groupNo = groupNo;
            monitor.Setup(dataProviderList, dispSetting, groupNo);
            this.dataProviderList = dataProviderList;
            this.dispSetting = dispSetting;
            monitor.SetColor(TrendDrawingConfig.Back,
                    TrendDrawingConfig.Fore,
                    TrendDrawingConfig.Grid,
                    TrendDrawingConfig.Cursor,
                    TrendDrawingConfig.Splitter,
                    TrendDrawingConfig.Scroll,
                    TrendDrawingConfig.mark,
                    TrendDrawingConfig.Predict);

            monitor.SetFontSize(TrendDrawingConfig.FontSize);
            monitor.SetScrollbarSize(12);
            monitor.ShowMarkLegend(showMarkLegend);
        }

        public void FinalizeControl()
        {
            // The monitor is destroyed before the host that contains it is disposed.
            monitor.Destroy();
            windowsFormsHost.DisposeManually();
        }
        // 그래프를 확대
        public void ZoomIn()
        {
            // The zoom step is decided by the monitor. SetZoom sets the scale directly, and
            // GetScale reads it back.
            monitor.ZoomIn();
        }
        public void ZoomOut()
        {
            monitor.ZoomOut();
        }
        public void SetZoom(int scale)
        {
            monitor.SetZoom(scale);
        }
        /// <summary>
        /// In auto mode the X axis zooms out every time data runs past the view. The monitor's
        /// DataOutOfView handler is replaced in both modes and still relays to DataOutOfView.
        /// </summary>
        public void SetZoomAutoMode (bool auto)
        {
            if(auto == false)
            {
                // Assigning with = replaces the relay the constructor added with +=, so
                // DataOutOfView is still raised exactly once per occurrence.
                monitor.DataOutOfView = (sender, args) => DataOutOfView?.Invoke(sender, args);
            }
            else
            {
                monitor.DataOutOfView = (sender, args) =>
                    {
                        // Zooms out before relaying, so DataOutOfView subscribers already see the
                        // widened view.
                        monitor.ZoomOut();
                        DataOutOfView?.Invoke(sender, args);
                    };
            }
        }
        // 마크 추가
        public void AppendMark(int markNo, long group, string mark, bool flush = true)
        {
            // The group argument is a bit mask of groups, and -1 means every group. Example: with
            // groupNo 2, v is 4. Group 5 (binary 101) gives 5 & 4 = 4, so the mark is appended.
            // Group 3 gives 0, so the mark is skipped.
            long v = 1 << groupNo;
            if ((group == -1) ||
                ((group & v) > 0x0))
            {
                monitor.AppendMark(markNo, group, mark, flush);
            }
        }
        /// <summary>
        /// Applies the same group-mask filter as the overload above. monitorGroupNo is passed on
        /// separately from the mask.
        /// </summary>
        public void AppendMark(int markNo, long group, long dataNo, string mark, int monitorGroupNo, bool flush = true)
        {
            long v = 1 << groupNo;
            if ((group == -1) ||
                ((group & v) > 0x0))
            {
                monitor.AppendMark(markNo, group, dataNo, mark, monitorGroupNo, flush);
            }
        }

        /// <summary>
        /// Deletes only marks of this control's group between start and end.
        /// </summary>
        public void DeleteMark(DateTime start, DateTime end)
        {
            monitor.DeleteMark(groupNo, start, end);
        }

        public void ClearMark()
        {
            monitor.ClearMark();
        }

        public void UpdateMark(MarkBase mark, long dataNo, string param, int monitorGroupNo)
        {
            monitor.UpdateMark(mark, dataNo, param, monitorGroupNo);
        }

        /// <summary>
        /// The cast converts by numeric value, so TrendZone and ZoneType must keep matching
        /// underlying values.
        /// </summary>
        public void SetYAxisZone(TrendZone zoneType)
        {
            monitor.SetYAxisZone((ZoneType)zoneType);
        }
        public void ZoomInYAxis()
        {
            monitor.ZoomInYAxis();
        }
        public void ZoomOutYAxis()
        {
            monitor.ZoomOutYAxis();
        }
        /// <summary>
        /// Enabling rescales at once and pushes settings only when CheckYAxis changed a scale.
        /// Disabling leaves the current scales in place.
        /// </summary>
        public void SetYZoomAutoMode(bool auto)
        {
            yZoomAuto = auto;
            if (yZoomAuto == true)
            {
                if (CheckYAxis() == true)
                {
                    UpdateSetting(dispSetting, groupNo);
                }
            }
        }
        public void SetLimitMode(bool limit)
        {
            monitor.SetLimitMode(limit);
        }
        public void AutoZoomXAxis(bool useCursor = true)
        {
            monitor.AutoZoomXAxis(useCursor);
        }
        public void GetCursor(out long cursorA, out long cursorB)
        {
            monitor.GetCursor(out cursorA, out cursorB);
        }
        public void GetCursor(out DateTime cursorA, out DateTime cursorB)
        {
            monitor.GetCursor(out cursorA, out cursorB);
        }
        // 커서 업데이트 
        public void UpdateCursor(DateTime cursorA, DateTime cursorB, bool scroll = true)
        {
            monitor.UpdateCursor(cursorA, cursorB, scroll);
        }
        public void HideCursor()
        {
            monitor.HideCursor();
        }
        /// <summary>
        /// The enum's numeric value is passed as the line width.
        /// </summary>
        public void SetLineWidth(TrendLineSize lineSize)
        {
            monitor.SetLineWidth((int)lineSize);
        }

        public System.Drawing.Image GetImage()
        {
            return monitor.GetImage();
        }

        /// <summary>
        /// Returns false when GetImage yields null or Save throws. The exception message is written
        /// to the console and not rethrown.
        /// </summary>
        public bool SaveImage(string path)
        {
            bool bSaveSucceeded = false;
            System.Drawing.Image img = GetImage();
            if (img != null)
            {
                try
                {
                    img.Save(path);
                    bSaveSucceeded = true;
                }
                catch (System.Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            return bSaveSucceeded;
        }

        public void Reset()
        {
            monitor.Reset();
        }
        public void SetActiveWaveNo(int waveNo)
        {
            monitor.SetActiveWaveNo(waveNo);
        }
        public void SetMaxScale(int scale)
        {
            monitor.SetMaxScale(scale);
        }
        public void SetMinScale(int scale)
        {
            monitor.SetMinScale(scale);
        }
        public void ShowAlarm(bool show)
        {
            monitor.ShowAlarm(show);
        }
        public void ShowCursorValue(bool visible)
        {
            monitor.ShowCursorValue(visible);
        }

        public int GetScale()
        {
            return monitor.GetScale();
        }

        public void UpdateRangePos(long rangeA, long rangeB)
        {
            monitor.UpdateRangePos(rangeA, rangeB);
        }
        public void SetViewStartDataNo(long dataNo)
        {
            monitor.SetViewStartDataNo(dataNo);
        }

        public void GetViewRange(out DateTime rangeA, out DateTime rangeB)
        {
            monitor.GetViewRange(out rangeA, out rangeB);
        }

        public System.Drawing.Bitmap PrintToImage(int bmWidth=0, int bmHeight=0)
        {
            return this.monitor.PrintToImage(bmWidth, bmHeight);
        }

        /// <summary>
        /// The monitor fills pageEndDataNo. A caller can use it to find where the next page starts.
        /// </summary>
        public void Print(System.Drawing.Graphics gr,
            float xScale, float yScale,
            int x, int y, int width, int height,
            DateTime startTime, DateTime endTime,
            double gridTime, out long pageEndDataNo,bool printOut=true)
        {
            monitor.Print(gr, xScale, yScale, x, y, width, height, startTime, endTime, gridTime, out pageEndDataNo,printOut);
        }

        public void GetYAxisDisplayRange(int waveNo, out double yMin, out double yMax)
        {
            monitor.GetYAxisDisplayRange(waveNo, out yMin, out yMax);
        }
        public void DeleteMark(MarkBase mark)
        {
            monitor.DeleteMark(mark);
        }
        #region Abstract Interface 사용하지 않음
        /// <summary>
        /// Does nothing. Calling it instead of the list overload leaves the providers, the setting
        /// and groupNo unset.
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting setting, int groupNo)
        {
        }

        #endregion Abstract Interface  사용하지 않음
        #region IMonitor 인터페이스 (부분)
        public void Start()
        {
            monitor.Start();
        }

        public void Stop()
        {
            monitor.Stop();
        }

        /// <summary>
        /// Y rescaling runs before monitor.UpdateData, so the redraw uses the new scales. The
        /// stored dispSetting is pushed back with the same flush flag.
        /// </summary>
        public void UpdateData(bool flush = true)
        {

            if (yZoomAuto == true)
            {
                if (CheckYAxis() == true)
                {
                    UpdateSetting(dispSetting, groupNo, flush);
                }
            }
            monitor.UpdateData(flush);
        }

        /// <summary>
        /// The field is updated before CheckYAxis, because CheckYAxis reads dispSetting, not the
        /// parameter. Here its result is ignored and the setting is passed on either way. When
        /// called from UpdateData, CheckYAxis runs a second time.
        /// </summary>
        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
            dispSetting = setting;
            if (yZoomAuto == true)
            {
                CheckYAxis();
            }
            monitor.UpdateSetting(setting, groupNo, flush);
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            monitor.UpdateCursor(cursorA, cursorB);
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            monitor.SetUpdateMode(mode);
        }

        public UpdateMode GetUpdateMode()
        {
            return monitor.GetUpdateMode();
        }
        public void DrawAlarmAndData(long startNo, long endNo)
        {
            monitor.DrawAlarmAndData(startNo, endNo);
        }
        #endregion IMonitor 인터페이스 (부분)
        #region 내부 함수

        /// <summary>
        /// Re-raises cursor changes with this control as sender.
        /// </summary>
        protected void OnCursorChangedEvent(DateTime cursorA, DateTime cursorB)
        {
            if (CursorChangedEvent != null)
            {
                CursorChangedEvent(this, cursorA, cursorB);
            }
        }

        /// <summary>
        /// Collects the lowest and highest Normal values per Y-axis number across waves that share
        /// that axis, over the visible data range. Each wave that owns its axis then gets a scale
        /// with a 10% margin. Example: min 20 and max 70 give a size of 50, so the scale becomes 15
        /// to 75. Returns true if any scale was assigned.
        /// </summary>
        private bool CheckYAxis()
        {
            bool bUpateApplied = false;
            DateTime rangeA, rangeB;
            GetViewRange(out rangeA, out rangeB);

            // A MinValue bound means the monitor has no view range yet, so nothing is rescaled and
            // false is returned.
            if (rangeA != DateTime.MinValue && rangeB != DateTime.MinValue)
            {
                GroupSetting group = dispSetting.groups[groupNo];
                double[] yMins = new double[group.waves.Length];
                double[] yMaxes = new double[group.waves.Length];

                for (int waveNo = 0; waveNo < group.waves.Length; waveNo++)
                {
                    // Sentinels that any real value replaces. An axis still holding them
                    // afterwards had no usable data and is skipped below.
                    yMins[waveNo] = double.MaxValue;
                    yMaxes[waveNo] = double.MinValue;
                }
                for (int waveNo = 0; waveNo < group.waves.Length; waveNo++)
                {
                    IChannel channel = null;
                    WaveSetting wave = group.waves[waveNo];
                    // A channel is looked up only for waves in use whose provider exists. Other
                    // waves leave the sentinels untouched.
                    IDataProvider provider = DataHelper.GetProvider(dataProviderList, wave.monitorGroupNo);
                    if (wave.use && provider != null)
                        channel = DataHelper.GetProviderChannel(dataProviderList,wave.monitorGroupNo, wave.logicalChNo, wave.tagID);

                    if (channel != null)
                    {
                        long startNo, endNo;
                        double min, max;
                        DataStatus status;
                        byte markNo;
                        startNo = provider.GetDataNo(rangeA);
                        endNo = provider.GetDataNo(rangeB);
                        // A negative data number is clamped to the stored data: the start to
                        // OriginNo and the end to the last sample, NextNo - 1.
                        if (startNo < 0)
                            startNo = provider.OriginNo;
                        if (endNo < 0)
                            endNo = provider.NextNo - 1;

                        channel.GetNormalMinMax(startNo, endNo, out min, out max, out status, out markNo);
                        // The status byte packs the min status in the high nibble and the max
                        // status in the low nibble. Example: 0x21 gives a min status of 2 and a
                        // max status of 1.
                        DataStatus _minStatus = (DataStatus)((((byte)status & 0xf0) >> 4));
                        DataStatus _maxStatus = (DataStatus)(((byte)status & 0x0f));
                        // The arrays are sized by wave count, so an axis number outside that range
                        // is ignored.
                        if (wave.yAxis.no >= 0 && wave.yAxis.no < group.waves.Length)
                        {

                            // A minimum counts only when its status is Normal and the value is
                            // finite and not a sentinel extreme.
                            if ((_minStatus == DataStatus.Normal &&
                                (min < yMins[wave.yAxis.no]) &&
                                (double.IsNaN(min) == false) &&
                                (min != double.MinValue) && (min != double.MaxValue) && (double.IsInfinity(min) == false)))
                            {
                                yMins[wave.yAxis.no] = min;
                            }
                            if ((_maxStatus == DataStatus.Normal &&
                                (max > yMaxes[wave.yAxis.no])
                                && (double.IsNaN(max) == false) &&
                                (max != double.MinValue) && (max != double.MaxValue) && (double.IsInfinity(max) == false)))
                            {
                                yMaxes[wave.yAxis.no] = max;
                            }
                        }
                    }
                }
                // 10% 마진
                double margin = 0.10;
                for (int waveNo = 0; waveNo < group.waves.Length; waveNo++)
                {
                    WaveSetting wave = group.waves[waveNo];

                    {
                        double minValue = yMins[waveNo]; // 표시축 설정 최소값
                        double maxValue = yMaxes[waveNo]; // 표시축 설정 최대값
                        // Only a wave whose index equals its axis number is rescaled, and only
                        // when both a minimum and a maximum were found.
                        if (wave.yAxis.no == wave.index && minValue != double.MaxValue && maxValue != double.MinValue)
                        {
                            double originalSize = Math.Abs(wave.scaleMax - wave.scaleMin);
                            double dataSize = Math.Abs(maxValue - minValue);
                            // For flat data with a zero size, the margin would be zero, so this
                            // branch is skipped. Example: a constant 30 with a current scale of 0
                            // to 10 becomes 25 to 35. A constant 5 inside 0 to 10 leaves the scale
                            // unchanged.
                            if (minValue != maxValue)
                            {
                                wave.scaleMin = minValue - (dataSize * margin);
                                wave.scaleMax = maxValue + (dataSize * margin);
                                bUpateApplied = true;
                            }
                            else if ((minValue < wave.scaleMin) ||
                                     (maxValue > wave.scaleMax))
                            {
                                wave.scaleMax = maxValue + 5;
                                wave.scaleMin = minValue - 5;
                                bUpateApplied = true;
                            }

                        }
                    }
                        
                }
            }
            return bUpateApplied;
        }

        #endregion 내부 함수
    }
}

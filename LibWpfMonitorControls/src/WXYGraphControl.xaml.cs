/*
 * Hosts a Windows Forms XYMonitor inside a WindowsFormsHost and exposes it as a WPF IMonitor. Most
 * methods pass straight through to the monitor, and several properties fall back to defaults when
 * the monitor is null. Setup must come first: it stores the provider, setting and group number,
 * sizes the per-axis min/max arrays, and fills XAxisWaveItems with the enabled, valid waves for
 * the X-axis selector. With automatic Y zoom on, UpdateData and UpdateSetting call CheckYAxis.
 * CheckYAxis scans the visible data range and widens or narrows each axis-owning wave's scale with
 * a 10% margin. Context menus for marks and the cursor are built on demand from the monitor's
 * ContextActivated event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;

using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.Windows.Controls;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// WXYGraphControl.xaml 的交互逻辑
    /// </summary>
    public partial class WXYGraphControl : System.Windows.Controls.UserControl, IMonitor
    {
        /// <summary>
        /// X轴设置
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ComboBoxNameValue> XAxisWaveItems { get; set; } = new System.Collections.ObjectModel.ObservableCollection<ComboBoxNameValue>();
        /// <summary>
        /// Set from the monitor in Setup and pushed back to it by OnXAxisChanged. It raises no
        /// change notification of its own.
        /// </summary>
        public int XAxisWaveIndex { get; set; }

        /// <summary>
        /// 是否历史波形
        /// </summary>
        public bool IsHistoryWave {
            // With no monitor, the getter returns false and the setter is ignored.
            get{
                bool ret = false;
                if(this.monitor != null)
                {
                    ret = this.monitor.IsHistoryWave;
                }
                return ret;
            }

            set{
                if(this.monitor != null)
                {
                    this.monitor.IsHistoryWave = value;
                }
            }
        }

        /// <summary>
        /// Y轴对齐设置
        /// </summary>
        public HorizontalAlignType YAxisAlign {
            get{
                // Left is the value returned when there is no monitor.
                HorizontalAlignType ret = HorizontalAlignType.Left;
                if(this.monitor != null)
                {
                    ret = this.monitor.YAxisAlign;
                }
                return ret;
            }

            set{
                if(this.monitor != null)
                {
                    this.monitor.YAxisAlign = value;
                }
            }
        }

        /// <summary>
        /// 组号
        /// </summary>
        public int GroupNo {
            get{
                return this.groupNo;
            }
        }

        /// <summary>
        /// 组名称是否显示
        /// </summary>
        public bool IsGroupNameVisible {
            get{
                bool ret = false;
                if(this.monitor != null)
                {
                    ret = this.monitor.IsGroupNameVisible;
                }
                return ret;
            }
            set
            {
                if(this.monitor != null)
                {
                    this.monitor.IsGroupNameVisible = value;
                }
            }
        }

        /// <summary>
        /// Created together with the control; FinalizeControl destroys it before the host is
        /// disposed.
        /// </summary>
        private MelviRix.Windows.Controls.XYMonitor monitor = new MelviRix.Windows.Controls.XYMonitor();

        private int groupNo;
        private bool yZoomAuto;

        private DisplaySetting dispSetting;
        /// <summary>
        /// The view range that CheckYAxis last scanned, where -1 means none. Setup resets both to
        /// -1 so the next check does a full scan.
        /// </summary>
        private long viewRangeA = -1;
        private long viewRangeB = -1;
        private IDataProvider dataProvider;

        public TrendCursorChangedEvent CursorChangedEvent;
        public EventHandler PauseOnEvent;
        public EventHandler PauseOffEvent;

        #region YZoomAuto

        /// <summary>
        /// Running minimum and maximum per Y-axis number, sized to the group's wave count in Setup.
        /// They carry over between calls when only new data at the end of the view is scanned.
        /// </summary>
        private double[] minArray;
        private double[] maxArray;

        #endregion

        public EventHandler DispSettingChanged;
        public RangeChangedHandler RangeChangedEvent;
        public RangeChangedHandler ViewRangeChangedEvent;
        public EventHandler DataOutOfView;
        public UpdateModeChangedHander UpdateModeChangedEvent;
        public EventHandler ZoneTypeChanged;
        public System.Windows.Input.MouseEventHandler MouseDownEventHandler;
        public EventHandler MarkActivated;
        public EventHandler MarkValueChanged;
        public EventHandler MarkDeleted;
        public Func<string, System.Drawing.Image> ReqImageFunc;
        public Action<string> DeleteImageFunc;

        public WXYGraphControl()
        {
            InitializeComponent();

            // 标尺颜色
            monitor.SetColor(TrendDrawingConfig.Back,
                    TrendDrawingConfig.Fore,
                    TrendDrawingConfig.Grid,
                    TrendDrawingConfig.Cursor,
                    TrendDrawingConfig.Splitter,
                    TrendDrawingConfig.Scroll,
                    TrendDrawingConfig.mark,
                    TrendDrawingConfig.Predict);

            // 字体大小
            monitor.SetFontSize(TrendDrawingConfig.FontSize);

            // 滚动条大小
            monitor.SetScrollbarSize(12);

            // The outer event is read when the monitor fires, so handlers attached after
            // construction are still reached.
            monitor.ZoneTypeChanged += (s, args) => { 
                if(ZoneTypeChanged!=null)ZoneTypeChanged(s, args);
            };

            monitor.MouseDownEventHandler += (s, e) =>
            {
                // The original mouse event args are dropped; subscribers always receive null.
                if (MouseDownEventHandler != null)MouseDownEventHandler(s, null);
            } ;

            monitor.ContextActivated += OnTrendContextMenu;

            // The monitor becomes the host's child only after its colors, font and scrollbar are
            // configured.
            this.windowsFormsHost.Child = monitor;            
        }

        /// <summary>
        /// 取得游标的日期时间
        /// </summary>
        /// <param name="cursor">游标</param>
        /// <returns>游标的日期时间</returns>
        public DateTime GetCursorTime(long cursor)
        {
            DateTime cursorTime = DateTime.MinValue;
            // The boolean result of GetTime is ignored, so the returned value is whatever GetTime
            // wrote to its out parameter. Setup must have run first, because dataProvider is null
            // before then.
            dataProvider.GetTime(cursor, out cursorTime);
            return cursorTime;
        }

        #region IMonitoer 成员

        public void FinalizeControl()
        {            
            monitor.Destroy();
            this.windowsFormsHost.DisposeManually();
        }

        public void ZoomIn()
        {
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

        public void AppendMark(int markNo, long group, string mark, bool flush = true)
        {
            // A group value of -1 accepts the mark for any group. Otherwise bit groupNo must be
            // set: with groupNo 1 the mask is 2, so group 10 (binary 1010) passes and group 5
            // (binary 101) is skipped.
            long groupMask = 1 << this.groupNo;
            if (group == -1 || (group & groupMask) > 0)
            {
                monitor.AppendMark(markNo, group, mark, flush);
            }
        }

        public void AppendMark(int markNo, long group, long dataNo, string mark, bool flush = true)
        {
            long groupMask = 1 << this.groupNo;
            if (group == -1 || (group & groupMask) > 0)
            {
                monitor.AppendMark(markNo, group, dataNo, mark, flush);
            }
        }

        public void DeleteMark(long start, long end)
        {
            // Only marks of this control's group between start and end are removed.
            monitor.DeleteMark(groupNo, start, end);
        }

        public void UpdateMark(MarkBase mark, long dataNo, string param)
        {
            monitor.UpdateMark(mark, dataNo, param);
        }

        public void SetYAxisZone(TrendZone zoneType)
        {
            // TrendZone is cast to ZoneType by numeric value, so the two enums must keep matching
            // numbers.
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

        public void SetYZoomAutoMode(bool auto)
        {
            // Turning auto mode on runs a full scan and reapplies the settings only if a scale
            // changed. Turning it off leaves the current scales as they are.
            this.yZoomAuto = auto;
            if (yZoomAuto && CheckYAxis())
            {
                UpdateSetting(this.dispSetting, this.groupNo);
            }
        }

        public void SetLimitMode(bool limit)
        {
            this.monitor.SetLimitMode(limit);
        }

        public void AutoZoomXAxis(bool useCursor=true)
        {
            monitor.AutoZoomXAxis(useCursor);
        }

        public void GetCursor(out long cursorA, out long cursorB)
        {
            monitor.GetCursor(out cursorA, out cursorB);
        }

        public void HideCursor()
        {
            this.monitor.HideCursor();
        }

        public void SetLineWidth(TrendLineSize lineSize)
        {
            // The numeric value of TrendLineSize is passed on as the line width.
            monitor.SetLineWidth((int)lineSize);
        }

        public System.Drawing.Image GetImage()
        {
            return monitor.GetImage();
        }

        public bool SaveImage(string path)
        {
            // Returns false when no image is available or saving throws; the exception message
            // goes to the console.
            bool ret = false;

            System.Drawing.Image image = GetImage();
            if (image != null)
            {
                try
                {
                    image.Save(path);
                    ret = true;
                }
                catch (System.Exception e)
                {
                    System.Console.WriteLine(e.Message);
                }
            }

            return ret;
        }

        public void Reset()
        {
            monitor.Reset();
        }

        public void SetActiveWaveNo(int waveNo)
        {
            monitor.SetActiveWaveNo(waveNo);
        }

        public void SetMinScale(int scale)
        {
            monitor.SetMinScale(scale);
        }

        public void SetMaxScale(int scale)
        {
            monitor.SetMaxScale(scale);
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

        public void GetViewRange(out long rangeA, out long rangeB)
        {
            monitor.GetViewRange(out rangeA, out rangeB);
        }

        public System.Drawing.Bitmap PrintToImage(int bmWidth = 0, int bmHeight = 0)
        {
            // PrintToImage and PrintToRangeImage both return the monitor's range image for the
            // same size arguments.
            return monitor.PrintToRangeImage(bmWidth, bmHeight);
        }

        public System.Drawing.Bitmap PrintToRangeImage(int bmWidth=0, int bmHeight=0)
        {
            return monitor.PrintToRangeImage(bmWidth, bmHeight);
        }

        public void Print(
            System.Drawing.Graphics gr,
            float xScale,
            float yScale,
            int x,
            int y,
            int width,
            int height,
            long startNo,
            long endNo,
            double gridTime,
            out long pageEndDataNo,
            bool printOut = true)
        {
            monitor.PrintRange(gr, xScale, yScale, x, y, width, height, startNo, endNo, gridTime, out pageEndDataNo, printOut);
        }

        public void GetYAxisDisplayRange(int waveNo, out double yMin, out double yMax)
        {
            monitor.GetYAxisDisplayRange(waveNo, out yMin, out yMax);
        }

        /// <summary>
        /// Mark senders get Edit and, unless locked, Delete entries, labelled by mark type. A
        /// MarkBase of any other type gets an empty type label. Cursor senders get zoom and
        /// hide-cursor entries. Any other sender gets no menu.
        /// </summary>
        public void OnTrendContextMenu(object sender, EventArgs args)
        {
            if (sender is MarkBase)
            {
                string markType = "";
                if (sender is Mark)
                {
                    markType = Resource.IDS_GroupMark;
                }
                else if (sender is MarkNote)
                {
                    markType = Resource.IDS_SingleMark;
                }
                else if (sender is MarkChannel)
                {
                    markType = Resource.IDS_ChannelMark;
                }
                else if (sender is MarkVertical)
                {
                    markType = Resource.IDS_VerticalMark;
                }
                else if (sender is MarkCursor)
                {
                    markType = Resource.IDS_RangeMark;
                }
                else if (sender is MarkLVRT)
                {
                    markType = Resource.IDS_LVRTMark;
                }else if (sender is MarkLVRTStatistics)
                {
                    markType = Resource.IDS_LVRTStatisticMark;
                }
                ContextMenu menu = new ContextMenu();

                MenuItem miEdit = new MenuItem() { Header = Resource.IDS_Edit + " " + markType };
                miEdit.Click += (s, e) =>
                    {
                        // The lambda captures the mark and the original args, so MarkActivated
                        // receives the mark as sender, not the menu item.
                        if (MarkActivated != null)MarkActivated(sender, args);
                    };
                menu.Items.Add(miEdit);

                bool showDeleteMenu = true;
                // ロックマークはメニュー項目として表示しない
                // これは、「プロパティ」だったら消せるかというと、プロパティのときも
                // 消し方がわからないという理由による。
                // これがないと、消し方がわからないものが発生して探しに行くはめになる。
                if (sender is Mark)
                {
                    // Only Mark instances are checked for a lock; every other mark type always
                    // gets a Delete entry.
                    showDeleteMenu = !DataMarkHelper.IsMarkLocked(((Mark)sender).GetDataMark().label);
                }

                if (showDeleteMenu)
                {
                    MenuItem miDelete = new MenuItem() { Header = Resource.IDS_Delete + " " + markType };
                    miDelete.Click += (s, e) =>
                        {
                            if (MarkDeleted != null) MarkDeleted(sender, args);
                        };
                    menu.Items.Add(miDelete);
                }
                // Opened directly without a placement target; a WPF ContextMenu places itself at
                // the mouse point by default.
                menu.IsOpen = true;
            }
            else if (sender is TrendCursor)
            {
                ContextMenu menu = new ContextMenu();
                MenuItem miZoomIn = new MenuItem() { Header = Resource.IDS_XAxisZoomIn };
                miZoomIn.Click += (s, e) =>
                {
                    ZoomIn();
                };
                menu.Items.Add(miZoomIn);

                MenuItem miZoomOut = new MenuItem() { Header = Resource.IDS_XAixsZoomOut };
                miZoomOut.Click += (s, e) =>
                {
                    ZoomOut();
                };
                menu.Items.Add(miZoomOut);

                MenuItem miZoomFull = new MenuItem() { Header = Resource.IDS_XAxisZoomFull };
                miZoomFull.Click += (s, e) =>
                {
                    // Full zoom passes false so the cursor is not used; the zoom-to-cursor item
                    // below uses the default true.
                    AutoZoomXAxis(false);
                };
                menu.Items.Add(miZoomFull);

                MenuItem miZoomCursor = new MenuItem() { Header = Resource.IDS_XAxisZoomCursor };
                miZoomCursor.Click += (s, e) =>
                {
                    AutoZoomXAxis();
                };
                menu.Items.Add(miZoomCursor);

                MenuItem miHideCursor = new MenuItem() { Header = Resource.IDS_HideCurosr };
                miHideCursor.Click += (s, e) =>
                {
                    HideCursor();
                };
                menu.Items.Add(miHideCursor);

                menu.IsOpen = true;
            }
        }

        // Note:指定したマークを削除する。
        // 主に、ロックマーク作成後に前に書いたロックマークを消去するときに使う。
        public void DeleteMark(MarkBase mark)
        {
            monitor.DeleteMark(mark);
        }

        #endregion

        #region IMonitor 成员

        public void Setup(IDataProvider dataProvider, DisplaySetting setting, int groupNo)
        {
            // Stored before the monitor is set up, so AppendMark and DeleteMark filter by the new
            // group from here on.
            this.groupNo = groupNo;            

            monitor.Setup(dataProvider, setting, groupNo);
            this.dataProvider = dataProvider;

            this.dispSetting = setting;
            // A new setup invalidates the last scanned range, which forces the next CheckYAxis to
            // do a full rescan.
            this.viewRangeA = -1;
            this.viewRangeB = -1;

            // The arrays have one slot per wave. CheckYAxis indexes them by Y-axis number and
            // bounds that number by this same length.
            int waveNum = setting.groups[groupNo].waves.Length;
            this.minArray = new double[waveNum];
            this.maxArray = new double[waveNum];
            
            XAxisWaveItems.Clear();
            for (int i = 0; i < setting.groups[groupNo].waves.Length; i++)
            {
                WaveSetting waveSetting = setting.groups[groupNo].waves[i];
                if (waveSetting.use && waveSetting.IsValid())
                {
                    // Each item pairs the tag comment with the wave position i, so the selector
                    // maps back to wave positions even when some waves are skipped.
                    TagInfo ti = DataHelper.GetProviderTag(dataProvider, waveSetting.logicalChNo, waveSetting.tagID);
                    if (ti != null)
                        XAxisWaveItems.Add(new ComboBoxNameValue(ti.tagComment, i));
                }
            }
            this.XAxisWaveIndex = this.monitor.GetXAxisWaveIndex();
            // The control is its own binding source, exposing XAxisWaveItems and XAxisWaveIndex to
            // the XAML.
            this.DataContext = this;
        }

        public void Start()
        {
            monitor.Start();
        }

        public void Stop()
        {
            monitor.Stop();
        }

        public void UpdateData(bool flush = true)
        {
            if (yZoomAuto)
            {
                // Passing false makes CheckYAxis act only when the view range moved. When a scale
                // changed, the settings are reapplied and DispSettingChanged is raised with the
                // setting as sender. That UpdateSetting call runs a full CheckYAxis again before
                // the monitor gets the data update.
                if (CheckYAxis(false))
                {
                    UpdateSetting(dispSetting, groupNo, flush);
                    if (DispSettingChanged != null)
                    {
                        DispSettingChanged(this.dispSetting, null);
                    }
                }
            }
            monitor.UpdateData(flush);
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush=true)
        {
            this.dispSetting = setting;

            if (yZoomAuto)
            {
                // Runs on the newly stored setting before it is passed to the monitor; the
                // returned flag is not used here.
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

        #endregion

        /// <summary>
        /// Raises CursorChangedEvent with this control as sender, and does nothing when no handler
        /// is attached.
        /// </summary>
        private void OnCursorChangedEvent(long cursorA, long cursorB){
            if (CursorChangedEvent != null)
            {
                CursorChangedEvent(this, cursorA, cursorB);
            }
        }

        /// <summary>
        /// Returns true only when some wave's scale was changed. It does nothing unless the
        /// provider has an origin at or above zero, holds data, and both view ends are at or above
        /// zero. With skipCheckViewRange true it always rescans; with false it rescans only when
        /// the view range differs from the last one scanned.
        /// </summary>
        private bool CheckYAxis(bool skipCheckViewRange=true)
        {
            bool isRefresh = false;

            long rangeA, rangeB;
            GetViewRange(out rangeA, out rangeB);

            if ((dataProvider.OriginNo >= 0) && (dataProvider.DataNum > 0) && rangeA >= 0 && rangeB >= 0)
            {
                if (skipCheckViewRange || viewRangeA != rangeA || viewRangeB != rangeB)
                {
                    // This is true when the view keeps its start and only its end grew. Then just
                    // the new part is scanned and the old extremes are kept: a previous view of
                    // 0..999 that is now 0..1199 scans only 1000..1199.
                    bool appendDataRange = (!skipCheckViewRange && viewRangeA == rangeA && viewRangeB < rangeB);

                    GroupSetting group = dispSetting.groups[groupNo];

                    for (int i = 0; i < group.waves.Length; i++)
                    {
                        if (!appendDataRange)
                        {
                            // Sentinels chosen so that any real value replaces them. A slot still
                            // holding a sentinel later means no usable value was found.
                            minArray[i] = double.MaxValue;
                            maxArray[i] = double.MinValue;
                        }
                    }


                    for (int wi = 0; wi < group.waves.Length; wi++)
                    {
                        IChannel channel = null;
                        WaveSetting ws = group.waves[wi];
                        if (ws.use)
                        {
                            for (int i = 0; i < this.dataProvider.TagNum && channel == null; i++)
                            {
                                IChannel ch = dataProvider.GetChannel(i);
                                // Only the logical channel number is compared; the first matching
                                // provider channel is used, and unused waves get no channel.
                                if (ch != null && ch.GetTagInfo().channelInfo.no == ((int)ws.logicalChNo))
                                {
                                    channel = ch;
                                }
                            }
                        }

                        if (channel != null)
                        {
                            double minVal = double.MaxValue, maxVal = double.MinValue;
                            DataStatus status = DataStatus.Normal;
                            byte alarmLevel = (byte)EnumAlarmStatus.Normal;

                            if (!appendDataRange) {
                                channel.GetNormalMinMax(rangeA, rangeB, out minVal, out maxVal, out status, out alarmLevel);
                            }
                            else {
                                channel.GetNormalMinMax(viewRangeB + 1, rangeB, out minVal, out maxVal, out status, out alarmLevel);
                            }
                            // The status packs the start-of-range status in the high nibble and
                            // the end status in the low nibble. For example, 0x21 gives a start
                            // status of 2 and an end status of 1.
                            DataStatus startStatus = (DataStatus)((((int)status) & 0xF0) >> 4);
                            DataStatus endStatus = (DataStatus)(((int)status) & 0x0F);

                            // Extremes are stored under the wave's Y-axis number, so waves sharing
                            // an axis merge into that axis's slot. Axis numbers outside the wave
                            // count are ignored.
                            if (ws.yAxis.no >= 0 && ws.yAxis.no < group.waves.Length)
                            {
                                // A minimum counts only when the start status is Normal and the
                                // value is finite and not a sentinel; the maximum check below uses
                                // the end status the same way.
                                if (startStatus == DataStatus.Normal && minVal < minArray[(int)ws.yAxis.no]
                                    && !double.IsNaN(minVal) && minVal != double.MinValue && minVal != double.MaxValue && !double.IsInfinity(minVal))
                                {
                                    minArray[(int)ws.yAxis.no] = minVal;
                                }

                                if (endStatus == DataStatus.Normal && maxVal > maxArray[(int)ws.yAxis.no]
                                    && !double.IsNaN(maxVal) && maxVal != double.MinValue && maxVal != double.MaxValue && !double.IsInfinity(maxVal))
                                {
                                    maxArray[(int)ws.yAxis.no] = maxVal;
                                }
                            }
                        }
                    }

                    // The margin is 10% of the wave's current scale span, not of the data range.
                    double margin = 0.1;
                    for (int i = 0; i < group.waves.Length; i++)
                    {
                        WaveSetting waveSetting = group.waves[i];
                        {
                            double min = minArray[i];
                            double max = maxArray[i];

                            // Only waves that own their axis (yAxis.no equals the wave's index)
                            // are rescaled, and only when both a minimum and a maximum were found.
                            if (waveSetting.yAxis.no == waveSetting.index && min != double.MaxValue && max != double.MinValue)
                            {
                                double scale = Math.Abs(waveSetting.scaleMax - waveSetting.scaleMin);
                                double range = Math.Abs(max - min);
                                // A scale bound moves when the data reaches or passes it, or when
                                // the data falls more than one margin inside it. With scale 0..100
                                // the margin is 10. Data of 5..50 keeps the minimum at 0 (5 is
                                // within 10 of it) and sets the maximum to 50+10=60. Data with a
                                // minimum of -3 sets the minimum to -13.
                                if (min != max)
                                {
                                    if (min <= waveSetting.scaleMin)
                                    {
                                        waveSetting.scaleMin = min - scale * margin;
                                        isRefresh = true;
                                    }
                                    else if (min > waveSetting.scaleMin + scale * margin)
                                    {
                                        // 有効最小の1/10以上だったら調整
                                        waveSetting.scaleMin = min - scale * margin;
                                        isRefresh = true;
                                    }
                                    if (max >= waveSetting.scaleMax)
                                    {
                                        waveSetting.scaleMax = max + scale * margin;
                                        isRefresh = true;
                                    }
                                    else if (max < waveSetting.scaleMax - scale * margin)
                                    {
                                        // 有効最大の1/10以上だったら調整
                                        waveSetting.scaleMax = max + scale * margin;
                                        isRefresh = true;
                                    }
                                }
                                else if (min < waveSetting.scaleMin || max > waveSetting.scaleMax)
                                {
                                    // Flat data outside the scale gets a fixed window of 5 either
                                    // side: a constant 120 against scale 0..100 becomes 115..125.
                                    // Flat data inside the scale leaves the scale unchanged.
                                    waveSetting.scaleMax = max + 5;
                                    waveSetting.scaleMin = min - 5;
                                    isRefresh = true;
                                }
                            }
                        }
                    }


                    // Stored only after a scan, so the next incremental check compares against the
                    // range actually scanned.
                    viewRangeA = rangeA;
                    viewRangeB = rangeB;
                }
            }

            return isRefresh;
        }

        private void OnXAxisChanged(object sender, SelectionChangedEventArgs e)
        {
            // Passes the current XAxisWaveIndex to the monitor and marks the event handled so it
            // does not bubble to parent selectors.
            this.monitor.SetXAxisWaveIndex(this.XAxisWaveIndex);
            e.Handled = true;
        }
    }
}

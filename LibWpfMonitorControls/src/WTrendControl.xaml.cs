/*
 * Hosts a Windows Forms TrendMonitor inside a WPF user control. Most public methods pass straight
 * through to that monitor, and each monitor event is relayed to a public delegate field of the
 * same name. Setup must run before UpdateData, UpdateSetting, GetCursorTime or the auto Y zoom,
 * because they use the data provider, display setting and min/max arrays it stores. With auto Y
 * zoom on, UpdateData first calls CheckYAxis. CheckYAxis gathers per-axis extremes from the
 * channels over the visible range and adjusts wave scales, and any change is pushed back through
 * UpdateSetting and DispSettingChanged.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Drawing;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.Windows.Controls;
using Newtonsoft.Json;
using MelviRix.WPF.Controls.Monitor;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Static drawing defaults. The WTrendControl constructor reads them once and passes them to
    /// SetColor and SetFontSize, so they must be set before a control is created.
    /// </summary>
    public class TrendDrawingConfig
    {
        public static System.Drawing.Color Back = System.Drawing.Color.FromArgb(34, 34, 34);
        public static System.Drawing.Color Fore = System.Drawing.Color.FromArgb(136, 136, 136);
        public static System.Drawing.Color Grid = System.Drawing.Color.FromArgb(160, 160, 160 );// Gray
        public static System.Drawing.Color Cursor = System.Drawing.Color.Yellow;
        public static System.Drawing.Color Splitter = System.Drawing.Color.FromArgb(85, 85, 85);
        public static System.Drawing.Color Scroll = System.Drawing.Color.FromArgb(44, 44, 44);
        public static System.Drawing.Color mark = System.Drawing.Color.FromArgb(0, 255, 0);
        /// <summary>
        /// FromArgb with four arguments takes alpha first, so this color is drawn half transparent.
        /// </summary>
        public static System.Drawing.Color Predict = System.Drawing.Color.FromArgb(127, 127, 127, 127);
        public static int FontSize = 12;
    }

    public partial class WTrendControl : UserControl, IMonitor
    {
        /// <summary>
        /// Reads fall back to false and writes are dropped when monitor is null; monitor is
        /// assigned at its declaration.
        /// </summary>
        public bool IsHistoryWave {
            get {
                return monitor != null ? monitor.IsHistoryWave : false;
            }
            set {
                if (monitor != null) {
                    monitor.IsHistoryWave = value;
                }
            }
        }
        public HorizontalAlignType YAxisAlign {
            get {
                return monitor != null ? monitor.YAxisAlign : default(HorizontalAlignType);
            }
            set {
                if (monitor != null) {
                    monitor.YAxisAlign = value;
                }
            }
        }
        /// <summary>
        /// Holds the value last passed to Setup, and 0 before that.
        /// </summary>
        public int GroupNo { get { return groupNo; } }
        public bool IsGroupNameVisible {
            get {
                return monitor != null ? monitor.IsGroupNameVisible : false;
            }
            set {
                if (monitor != null) {
                    monitor.IsGroupNameVisible = value;
                }
            }
        }

        /// <summary>
        /// Windows Forms control that does all drawing and input; the constructor places it in
        /// windowsFormsHost.
        /// </summary>
        TrendMonitor monitor = new TrendMonitor();
        int groupNo;
        /// <summary>
        /// The view range CheckYAxis last measured. -1 means none yet; Setup resets both so the
        /// next check rescans everything.
        /// </summary>
        long viewRangeA = -1;
        long viewRangeB = -1;
        /// <summary>
        /// Set by SetYZoomAutoMode; makes UpdateData and UpdateSetting run CheckYAxis.
        /// </summary>
        bool yZoomAuto = false;

        public WTrendControl()
        {
            InitializeComponent();
            // Colors and font size are applied before the monitor is hosted, using the
            // TrendDrawingConfig values at this moment.
            monitor.SetColor(TrendDrawingConfig.Back, TrendDrawingConfig.Fore, TrendDrawingConfig.Grid,
                TrendDrawingConfig.Cursor, TrendDrawingConfig.Splitter, TrendDrawingConfig.Scroll, 
                TrendDrawingConfig.mark, TrendDrawingConfig.Predict);
            monitor.SetFontSize(TrendDrawingConfig.FontSize);
            monitor.SetScrollbarSize(12);
            monitor.CursorChangedEvent += OnCursorChangedEvent;
            // Each relay reads the public field when the event fires, so handlers can be attached
            // any time after construction, and a null field just drops the event.
            monitor.PauseOnEvent += (sender, args) => { if(PauseOnEvent != null) PauseOnEvent(sender, args); };
            monitor.PauseOffEvent += (sender, args) => { if(PauseOffEvent != null) PauseOffEvent(sender, args); };
            monitor.RangeChangedEvent += (rangeA, rangeB) => { if(RangeChangedEvent != null) RangeChangedEvent(rangeA, rangeB); };
            monitor.ViewRangeChangedEvent += (rangeA, rangeB) => { if(ViewRangeChangedEvent != null) ViewRangeChangedEvent(rangeA, rangeB); };
            monitor.DataOutOfView += (object sender, EventArgs args) => { if(DataOutOfView != null) DataOutOfView(sender, args); };
            monitor.UpdateModeChangedEvent += (UpdateMode newMode) => { if(UpdateModeChangedEvent != null) UpdateModeChangedEvent(newMode); };
            monitor.ZoneTypeChanged += (s, args) => { if(ZoneTypeChanged != null) ZoneTypeChanged(s, args); };
            // The mouse arguments are not forwarded; subscribers always receive null as the second
            // argument.
            monitor.MouseDownEventHandler += (s, e) => { if(MouseDownEventHandler != null) MouseDownEventHandler(s, null);};
            monitor.MarkActivated += (s, e) => { if (MarkActivated != null) MarkActivated(s, e); };
            monitor.MarkValueChanged += (s, e) => { if (MarkValueChanged != null) MarkValueChanged(s, e); };
            monitor.ContextActivated += OnTrendContextMenu;

            // The lambdas look up ReqImageFunc and DeleteImageFunc on each call, so they may be
            // assigned later; an unset ReqImageFunc yields null.
            monitor.ReqImageFunc = (file) => { return ReqImageFunc?.Invoke(file); };
            monitor.DeleteImageFunc = (file) => { DeleteImageFunc?.Invoke(file); };
            this.windowsFormsHost.Child = monitor;
        }

        /// <summary>
        /// Requires Setup, since dataProvider is only assigned there. The result is whatever
        /// GetTime writes to its out argument.
        /// </summary>
        public DateTime GetCursorTime(long cursor)
        {
            DateTime time = DateTime.MinValue;
            dataProvider.GetTime(cursor, out time);
            return time;
        }

        /// <summary>
        /// The monitor is destroyed before the host that contains it is disposed.
        /// </summary>
        public void FinalizeControl()
        {
            monitor.Destroy();
            windowsFormsHost.DisposeManually();
        }
        
        /// <summary>
        /// Public delegate fields rather than events, so outside code can also replace or invoke
        /// them.
        /// </summary>
        public TrendCursorChangedEvent CursorChangedEvent;
        public EventHandler PauseOnEvent;
        public EventHandler PauseOffEvent;
        public void ZoomIn() { monitor.ZoomIn(); }
        public void ZoomOut() { monitor.ZoomOut(); }
        public void SetZoom(int scale) { monitor.SetZoom(scale); }
        /// <summary>
        /// In auto mode, data leaving the view zooms the X axis out. The monitor's DataOutOfView
        /// handler is replaced in both modes and still relays to DataOutOfView.
        /// </summary>
        public void SetZoomAutoMode(bool auto)
        {
            if (auto)
            {
                // Assigning replaces the relay set in the constructor instead of adding a second
                // handler, so DataOutOfView fires once per notification.
                monitor.DataOutOfView = (object sender, EventArgs args) =>
                {
                    monitor.ZoomOut();
                    DataOutOfView?.Invoke(sender, args);
                };
            }
            else monitor.DataOutOfView = (object sender, EventArgs args) => DataOutOfView?.Invoke(sender, args);
        }
        /// <summary>
        /// group is a bit mask of group numbers, and -1 passes the filter for every group. Example:
        /// with groupNo 2, appendGroup is 4; group 5 (binary 101) gives 5 &amp; 4 = 4 &gt; 0, so
        /// the mark is appended, while group 3 gives 0 and is ignored.
        /// </summary>
        public void AppendMark(int markNo, long group, string mark, bool flush = true)
        {
            long appendGroup = 1 << groupNo;
            if (group == -1 || ((group & appendGroup) > 0))
                monitor.AppendMark(markNo, group, mark, flush);
        }
        /// <summary>
        /// Same group-mask filter as the overload above, with an explicit data number passed
        /// through.
        /// </summary>
        public void AppendMark(int markNo, long group, long dataNo, string mark, bool flush = true)
        {
            long appendGroup = 1 << groupNo;
            if (group == -1 || ((group & appendGroup) > 0))
                monitor.AppendMark(markNo, group, dataNo, mark, flush);
        }
        /// <summary>
        /// Deletes in this control's own group number, not a mask.
        /// </summary>
        public void DeleteMark(long start, long end) { monitor.DeleteMark(groupNo, start, end); }
        public void UpdateMark(MarkBase mark, long dataNo, string param) { monitor.UpdateMark(mark, dataNo, param); }
        /// <summary>
        /// The cast maps TrendZone to ZoneType by underlying value.
        /// </summary>
        public void SetYAxisZone(TrendZone zoneType) { monitor.SetYAxisZone((ZoneType)zoneType); }
        public void ZoomInYAxis() { monitor.ZoomInYAxis(); }
        public void ZoomOutYAxis() { monitor.ZoomOutYAxis(); }
        /// <summary>
        /// Turning auto mode on forces a full rescan that ignores the cached view range, and pushes
        /// the setting only if some scale changed. Turning it off only clears the flag and leaves
        /// the current scales.
        /// </summary>
        public void SetYZoomAutoMode(bool auto)
        {
            yZoomAuto = auto;
            if (yZoomAuto)
			{
                if(CheckYAxis(true)) 
                    UpdateSetting(dispSetting, groupNo);
            }
        }
        public void SetLimitMode(bool limit) { monitor.SetLimitMode(limit); }
        public void AutoZoomXAxis(bool useCursor = true) { monitor.AutoZoomXAxis(useCursor); }
        public  void GetCursor(out long cursorA, out long cursorB) { monitor.GetCursor(out cursorA, out cursorB); }
        public void HideCursor() { monitor.HideCursor(); }
        public void SetLineWidth(TrendLineSize lineSize) { monitor.SetLineWidth((int)lineSize); }
        public System.Drawing.Image GetImage()
        {
            return monitor.GetImage();
        }

        /// <summary>
        /// Returns false when there is no image or when Save throws; the exception message goes to
        /// the console instead of propagating.
        /// </summary>
        public bool SaveImage(string path)
        {
            bool result = false;
            System.Drawing.Image image = this.GetImage();
            if(image != null)
			{
                try
				{
                    image.Save(path);
                    result = true;
                }
                catch(Exception e)
				{
                    Console.WriteLine(e.Message);
                }
			}
            return result;
        }

        public void Reset() { monitor.Reset(); }
        public void SetActiveWaveNo(int waveNo) { monitor.SetActiveWaveNo(waveNo); }
        public void SetMinScale(int scale) { monitor.SetMinScale(scale); }
        public void SetMaxScale(int scale) { monitor.SetMaxScale(scale); }
        public void ShowAlarm(bool show) { monitor.ShowAlarm(show); }
        public void ShowCursorValue(bool visible) { monitor.ShowCursorValue(visible); }
        public int GetScale() { return monitor.GetScale(); }
        public void UpdateRangePos(long rangeA, long rangeB) { monitor.UpdateRangePos(rangeA, rangeB); }
        public void SetViewStartDataNo(long dataNo) { monitor.SetViewStartDataNo(dataNo); }
        public void GetViewRange(out long rangeA, out long rangeB) { monitor.GetViewRange(out rangeA, out rangeB); }
        public Bitmap PrintToImage(int bmWidth = 0, int bmHeight = 0) { return monitor.PrintToImage(bmWidth, bmHeight); }
        public Bitmap PrintToRangeImage(int bmWidth = 0, int bmHeight = 0) { return monitor.PrintToRangeImage(bmWidth, bmHeight); }
        /// <summary>
        /// pageEndDataNo reports where the monitor stopped for this page, so a caller printing
        /// several pages can start the next one from it.
        /// </summary>
        public void Print(Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo, double gridTime, out long pageEndDataNo, bool printOut = true) { monitor.Print(gr, xScale, yScale, x, y, width, height, startNo, endNo, gridTime, out pageEndDataNo, printOut); }
        public void GetYAxisDisplayRange(int waveNo, out double yMin, out double yMax) { monitor.GetYAxisDisplayRange(waveNo, out yMin, out yMax); }

        /// <summary>
        /// Invoked through the wrapper set on monitor.ReqImageFunc in the constructor.
        /// </summary>
        public Func<string, System.Drawing.Image> ReqImageFunc;
        public Action<string> DeleteImageFunc;

        /// <summary>
        /// Handles the monitor's ContextActivated and builds a WPF menu based on the sender's type.
        /// Mark senders get Edit, which raises MarkActivated, and usually Delete, which raises
        /// MarkDeleted; both forward the original sender and args. A TrendCursor sender gets X zoom
        /// and hide-cursor items. Any other sender opens nothing.
        /// </summary>
        public void OnTrendContextMenu(object sender, EventArgs args)
		{
            if (sender is MarkBase)
            {
                // The first matching type sets the label; a MarkBase subtype matching none keeps
                // the empty text, so the headers end with a trailing space.
                string text = "";
                if (sender is Mark)
                {
                    text = Resource.IDS_GroupMark;
                }
                else if(sender is MarkNote)
				{
                    text = Resource.IDS_SingleMark;
				}
                else if(sender is MarkChannel)
				{
                    text = Resource.IDS_ChannelMark;
				}
                else if(sender is MarkVertical)
				{
                    text = Resource.IDS_VerticalMark;
				}
                else if(sender is MarkCursor)
				{
                    text = Resource.IDS_RangeMark;
				}
                else if(sender is MarkLVRT)
				{
                    text = Resource.IDS_LVRTMark;
				}
                else if(sender is MarkLVRTStatistics)
				{
                    text = Resource.IDS_LVRTStatisticMark;
				}
                ContextMenu menu = new ContextMenu();
                MenuItem editItem = new MenuItem()
                {
                    Header = Resource.IDS_Edit + " " + text
                };
                editItem.Click += (s, e) =>
                {
                    MarkActivated?.Invoke(sender, args);
                };
                menu.Items.Add(editItem);
                bool isShowDeleteMenu = true;
                // Only a Mark whose label IsMarkLocked reports as true loses the Delete item;
                // other mark types always show it.
                if(sender is Mark) 
                    isShowDeleteMenu = 
                    (DataMarkHelper.IsMarkLocked((((Mark)sender).GetDataMark()).label) != true);
                if (isShowDeleteMenu)
                { 
                    MenuItem deleteItem = new MenuItem()
                    {
                        Header = Resource.IDS_Delete + " " + text
                    };
                    deleteItem.Click += (s, e) =>
                    {
                        MarkDeleted?.Invoke(sender, args);
                    };
                    menu.Items.Add(deleteItem);
                }
                // Menu items call back into this control, and each click closure keeps the sender
                // and args captured when the menu opened.
                menu.IsOpen = true;
            }
            else if(sender is TrendCursor)
            {
                ContextMenu menu = new ContextMenu();
                MenuItem xZoomIn = new MenuItem()
                {
                    Header = Resource.IDS_XAxisZoomIn
                };
                xZoomIn.Click += (s, e) =>
                {
                    ZoomIn();
                };
                menu.Items.Add(xZoomIn);

                MenuItem xZoomOut = new MenuItem()
                {
                    Header = Resource.IDS_XAixsZoomOut
                };
                xZoomOut.Click += (s, e) =>
                {
                    ZoomOut();
                };
                menu.Items.Add(xZoomOut);

                MenuItem xZoomFull = new MenuItem()
                {
                    Header = Resource.IDS_XAxisZoomFull
                };
                // Full zoom passes false so the cursors are ignored, while the next item uses the
                // default true to fit the cursor range.
                xZoomFull.Click += (s, e) =>
                {
                    this.AutoZoomXAxis(false);
                };
                menu.Items.Add(xZoomFull);

                MenuItem xFitCursor = new MenuItem()
                {
                    Header = Resource.IDS_XAxisZoomCursor
                };
                xFitCursor.Click += (s, e) =>
                {
                    this.AutoZoomXAxis();
                };
                menu.Items.Add(xFitCursor);

                MenuItem hideCursor = new MenuItem()
                {
                    Header = Resource.IDS_HideCurosr
                };
                hideCursor.Click += (s, e) =>
                {
                    HideCursor();
                };
                menu.Items.Add(hideCursor);
                menu.IsOpen = true;
            }
        }

        public void DeleteMark(MarkBase mark)
		{
            monitor.DeleteMark(mark);
        }

        /// <summary>
        /// groupNo must index setting.groups, or the wave count lookup throws. The min/max arrays
        /// get one slot per wave because CheckYAxis indexes them by Y-axis number, which it keeps
        /// below the wave count.
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting setting, int groupNo)
        {
            this.groupNo = groupNo;
            monitor.Setup(dataProvider, setting, groupNo);
            this.dataProvider = dataProvider;
            this.dispSetting = setting;
		    // Clearing the cached view range makes the next non-forced CheckYAxis treat the view
		    // as changed and scan the whole range.
		    viewRangeA = -1;
		    viewRangeB = -1;
            int waveCnt = setting.groups[groupNo].waves.Length;
            minArray = new double[waveCnt];
            maxArray = new double[waveCnt];
        }

        public void Start()
        {
            monitor.Start();
        }

        public void Stop()
        {
            monitor.Stop();
        }

        /// <summary>
        /// In auto mode the check only runs when the view range has moved since the last check.
        /// When scales change, the setting is pushed with the same flush flag and
        /// DispSettingChanged is raised with the setting as sender and null args, before the
        /// monitor refreshes its data.
        /// </summary>
        public void UpdateData(bool flush = true)
        {
            if(yZoomAuto)
            {
                if(CheckYAxis(false))
				{
                    UpdateSetting(this.dispSetting, this.groupNo, flush);
                    DispSettingChanged?.Invoke(this.dispSetting, null);
                }
            }
            monitor.UpdateData(flush);
        }

        /// <summary>
        /// With auto zoom on, this runs a full CheckYAxis before forwarding, even when it is called
        /// from UpdateData or SetYZoomAutoMode after a check. CheckYAxis uses the stored groupNo
        /// from Setup, not this argument.
        /// </summary>
        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
            this.dispSetting = setting;
            if (yZoomAuto)
            {
                CheckYAxis(true);
            }
            monitor.UpdateSetting(setting, groupNo, flush);
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            monitor.UpdateCursor(cursorA, cursorB);
        }

        public void SetUpdateMode(UpdateMode mode) { monitor.SetUpdateMode(mode); }
        public UpdateMode GetUpdateMode() { return monitor.GetUpdateMode(); }

        public void DrawAlarmAndData(long startNo, long endNo)
        {
            monitor.DrawAlarmAndData(startNo, endNo);
        }

        /// <summary>
        /// Adds this control as the sender when relaying the monitor's cursor change.
        /// </summary>
        void OnCursorChangedEvent(long cursorA, long cursorB)
        {
            if(CursorChangedEvent != null) CursorChangedEvent(this, cursorA, cursorB);
        }

        /// <summary>
        /// Returns true when any wave's scaleMin or scaleMax was set. It does nothing unless the
        /// provider has data (OriginNo &gt;= 0, DataNum &gt; 0) and the view range is valid. When
        /// true, skipCheckViewRange forces a full scan; otherwise the scan runs only if the view
        /// moved since the last check.
        /// </summary>
        private bool CheckYAxis(bool skipCheckViewRange = true)
		{
            bool result = false;
            long viewA;
            long viewB;
            GetViewRange(out viewA, out viewB);
            if (dataProvider.OriginNo >= 0 && dataProvider.DataNum > 0 && viewA >= 0 && viewB >= 0)
            {
                if (skipCheckViewRange || (viewRangeA != viewA || viewRangeB != viewB))
                {
                    // Append case: the start is unchanged and the end grew, so only new data is
                    // scanned and merged into the previous extremes. Example: cached 0..99, now
                    // 0..149, so only 100..149 is read and minArray/maxArray are not reset.
                    bool isAppend = (!skipCheckViewRange && viewRangeA == viewA && viewRangeB < viewB);
                    GroupSetting group = this.dispSetting.groups[groupNo];
                    for (int i = 0; i < group.waves.Length; i++)
                    {
                        if (!isAppend)
						{
                            minArray[i] = double.MaxValue;
                            maxArray[i] = double.MinValue;
                        }
                    }
                    // Each used wave finds its channel by a linear search over TagNum for a
                    // matching logical channel number, and the first match wins. Unused or
                    // unmatched waves add nothing.
                    for (int i = 0; i < group.waves.Length; i++)
                    {
                        IChannel channel = null;
                        WaveSetting wave = group.waves[i];
                        if (wave.use == true)
                        {
                            for (int j = 0; j < this.dataProvider.TagNum && channel == null; j++)
                            {
                                IChannel tmp = this.dataProvider.GetChannel(j);
                                if (tmp != null && tmp.GetTagInfo().channelInfo.no == (int)wave.logicalChNo)
                                {
                                    channel = tmp;
                                }
                            }
                        }
                        if (channel != null)
                        {
                            double thisMin;
                            double thisMax;

                            DataStatus thisMinStatus;
                            DataStatus thisMaxStatus;
                            byte dummy = 0;

                            if (!isAppend)
                                channel.GetNormalMinMax(viewA, viewB, out thisMin, out thisMax, out thisMinStatus, out dummy);
                            else
                                channel.GetNormalMinMax(viewRangeB + 1, viewB, out thisMin, out thisMax, out thisMinStatus, out dummy);
                            // GetNormalMinMax packs both statuses into one byte: the high nibble
                            // is the max status and the low nibble the min status. Example: 0x21
                            // splits into max status 2 and min status 1.
                            thisMaxStatus = (DataStatus)(((byte)(((byte)thisMinStatus & 0xf0) >> 4)));
                            thisMinStatus = (DataStatus)(((byte)((byte)thisMinStatus & 0x0f)));
                            // Extremes are stored under the wave's Y-axis number, so waves sharing
                            // an axis pool their min and max in one slot.
                            if (wave.yAxis.no >= 0 && wave.yAxis.no < group.waves.Length)
                            {
                                if (thisMinStatus == DataStatus.Normal && thisMin < minArray[wave.yAxis.no])
                                {
                                    // NaN, infinities and the double.MinValue/MaxValue sentinels
                                    // are rejected so they cannot become a scale bound.
                                    if (!double.IsNaN(thisMin) && thisMin != double.MinValue &&
                                        thisMin != double.MaxValue && !double.IsInfinity(thisMin))
                                    {
                                        minArray[wave.yAxis.no] = thisMin;
                                    }
                                }
                                if (thisMaxStatus == DataStatus.Normal && thisMax > maxArray[wave.yAxis.no])
                                {
                                    if (!double.IsNaN(thisMax) && thisMax != double.MinValue &&
                                        thisMax != double.MaxValue && !double.IsInfinity(thisMax))
                                    {
                                        maxArray[wave.yAxis.no] = thisMax;
                                    }
                                }
                            }
                        }
                        
                    }
                    // The margin is 10% of the current scale span, not of the data span.
                    const double YMarginRatio = 0.1;
                    for (int i = 0; i < group.waves.Length; i++)
                    {
                        WaveSetting wave = group.waves[i];
                        double minValue = minArray[i];
                        double maxValue = maxArray[i];
                        // Only the wave that owns its axis (yAxis.no equals its index) is
                        // rescaled, and only if that axis got at least one valid min and max.
                        if (wave.yAxis.no == wave.index && minValue != double.MaxValue && maxValue != double.MinValue)
                        {
                            double tempViewRange = Math.Abs(wave.scaleMax - wave.scaleMin);
                            double tempDataRange = Math.Abs(maxValue - minValue);
                            if (minValue != maxValue)
                            {
                                // Each bound moves out when data reaches it, and moves in when
                                // data sits more than one margin inside it. Example: scale 0..100
                                // gives a margin of 10. With data 5..50, the min stays at 0
                                // because 5 is not above 10, and the max becomes 60 because 50 <
                                // 90.
                                if (minValue <= wave.scaleMin)
                                {
                                    wave.scaleMin = minValue - tempViewRange * YMarginRatio;
                                    result = true;
                                }
                                else if (minValue > wave.scaleMin + tempViewRange * YMarginRatio)
                                {
                                    wave.scaleMin = minValue - tempViewRange * YMarginRatio;
                                    result = true;
                                }
                                if (maxValue >= wave.scaleMax)
                                {
                                    wave.scaleMax = maxValue + tempViewRange * YMarginRatio;
                                    result = true;
                                }
                                else if (maxValue < wave.scaleMax - tempViewRange * YMarginRatio)
                                {
                                    wave.scaleMax = maxValue + tempViewRange * YMarginRatio;
                                    result = true;
                                }
                            }
                            else if (minValue < wave.scaleMin || maxValue > wave.scaleMax)
                            {
                                wave.scaleMax = maxValue + 5;
                                wave.scaleMin = minValue - 5;
                                result = true;
                            }
                        }
                    }
                    // Cached after every scan, even one that changed nothing, so an unchanged view
                    // is skipped next time.
                    viewRangeA = viewA;
                    viewRangeB = viewB;
                }
            }
            return result;
        }

        private IDataProvider dataProvider;
        /// <summary>
        /// Per-Y-axis running extremes. double.MaxValue and double.MinValue mark an axis with no
        /// valid data yet.
        /// </summary>
        private double[] minArray;
		private double[] maxArray;

        /// <summary>
        /// Raised from UpdateData with the changed DisplaySetting as sender.
        /// </summary>
        public EventHandler DispSettingChanged;
        public RangeChangedHandler RangeChangedEvent; // 전체 데이터 범위 변경. 외부에서 UpdateRangePos()를 실행시켜 스크롤 바 범위를 변경시켜야 한다.
        public RangeChangedHandler ViewRangeChangedEvent; // 스크롤로 범위 변경. 외부에서 SetViewStartDataNo()를 실행시켜 범위를 이동시켜야 한다.
        public EventHandler DataOutOfView;
        public UpdateModeChangedHander UpdateModeChangedEvent;
        public EventHandler ZoneTypeChanged;
        public MouseEventHandler MouseDownEventHandler;
        public EventHandler MarkActivated;
        public EventHandler MarkValueChanged;
        /// <summary>
        /// Raised only from the Delete item of the mark context menu.
        /// </summary>
        public EventHandler MarkDeleted;
		/// <summary>
		/// The setting whose wave scales CheckYAxis reads and adjusts, and which UpdateSetting
		/// forwards to the monitor.
		/// </summary>
		private DisplaySetting dispSetting;
	}
}

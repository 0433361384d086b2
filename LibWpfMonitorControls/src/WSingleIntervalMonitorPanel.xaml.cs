/*
 * Wraps the group monitor (monitor) and the cursor table (statusPanel) of one monitor group and
 * forwards most calls to them, so the owning tab can treat every group alike. Setup stores the
 * provider and display setting, and it must come before the cursor, data and mark calls, which
 * rely on them. Events of the inner controls are re-raised through this panel's public handlers,
 * mostly with the panel as sender. Display choices such as monitor type, zone, line size and auto
 * zoom are kept in fields as they are set, so the getters answer without asking the monitor.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// One monitor group's panel in a tab of WMultiIntervalMonitorPanel: a header (the group's name and the minimize
    /// and maximize buttons), the group's trend and digital views (a WSingleGroupMonitorPanel) and the cursor/value
    /// table (a WTBStatusPanel, shown as the data block view). Cursors are exchanged as times, since the monitor groups
    /// of a tab have different sample intervals.
    /// </summary>
    public partial class WSingleIntervalMonitorPanel : UserControl
    {
        private IDataProvider dataProvider;
        private DisplaySetting setting;
        /// <summary>
        /// These defaults are what the getters report until the matching setter is called; they are
        /// never read back from the monitor.
        /// </summary>
        private GroupMonitorType monitorType = GroupMonitorType.Trend;
        private TrendZone zoneType = TrendZone.Full;
        private TrendLineSize lineSize = TrendLineSize.Normal;
        private bool autoZoomX;
        private bool autoZoomY;
        private bool minimized;
        /// <summary>
        /// Counter that numbers the marks added through AddMark; Setup does not reset it.
        /// </summary>
        private int markCount;

        public int MonitorGroupNo { get; private set; }
        public int GroupNo { get; private set; }
        public bool ShowCursor { get; private set; }

        /// <summary>Only the first panel of a tab shows the minimize and maximize buttons.</summary>
        public bool IsFirstPanel
        {
            // Only the minimize button is read, since the setter always gives both buttons the
            // same visibility.
            get { return btnMinimizePanel.Visibility == Visibility.Visible; }
            // Hidden rather than Collapsed, so the title keeps its place in the header when the
            // buttons are absent.
            set { btnMinimizePanel.Visibility = btnMaximizePanel.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        public bool IsHistoryWave
        {
            get { return monitor.IsHistoryWave; }
            set { monitor.IsHistoryWave = value; }
        }

        public TrendCursorChangedEvent CursorChangedEvent;
        public UpdateModeChangedEventHandler UpdateModeChanged;
        public MouseEventHandler MouseDownEventHandler;
        public EventHandler ZoneTypeChanged;
        public EventHandler MarkActivated;
        public EventHandler MarkValueChanged;
        public EventHandler MarkDeleted;
        public EventHandler<TrendStatusPanelChangedArgs> StatusPanelChangedEvent;
        public Func<string, System.Drawing.Image> ReqImageFunc;
        public Action<string> DeleteImageFunc;

        public WSingleIntervalMonitorPanel()
        {
            InitializeComponent();
            // The handlers go out with this panel as sender: the tab finds the panel by it.
            monitor.CursorChangedEvent += (s, a, b) =>
            {
                // The monitor reports data numbers of this group; the table gets them as times,
                // while the event passes the raw numbers on.
                statusPanel.UpdateCursor(GetCursorTime(a), GetCursorTime(b));
                CursorChangedEvent?.Invoke(this, a, b);
            };
            monitor.UpdateModeChanged += mode => UpdateModeChanged?.Invoke(this, mode);
            monitor.MouseDownEventHandler += (s, e) => MouseDownEventHandler?.Invoke(this, e);
            // These four keep the monitor's own sender rather than this panel.
            monitor.ZoneTypeChanged += (s, e) => ZoneTypeChanged?.Invoke(s, e);
            monitor.MarkActivated += (s, e) => MarkActivated?.Invoke(s, e);
            monitor.MarkValueChanged += (s, e) => MarkValueChanged?.Invoke(s, e);
            monitor.MarkDeleted += (s, e) => MarkDeleted?.Invoke(s, e);
            // Without a subscriber the request gives null.
            monitor.ReqImageFunc = file => ReqImageFunc?.Invoke(file);
            monitor.DeleteImageFunc = file => DeleteImageFunc?.Invoke(file);
            statusPanel.SelectedTabPageChanged += (s, e) =>
                StatusPanelChangedEvent?.Invoke(this, new TrendStatusPanelChangedArgs(statusPanel.SelectedTabPage));
            // The buttons start hidden; the tab marks its first panel afterwards.
            IsFirstPanel = false;
        }

        public void Setup(int monitorGroupNo, IDataProvider dataProvider, DisplaySetting setting, int groupNo)
        {
            MonitorGroupNo = monitorGroupNo;
            GroupNo = groupNo;
            this.dataProvider = dataProvider;
            this.setting = setting;
            // groups is indexed directly, so groupNo must be a valid group of the setting.
            txtTitle.Text = setting.groups[groupNo].groupName;
            monitor.Setup(dataProvider, setting, groupNo);
            // The table is built for a single provider, the one of this group.
            statusPanel.Setup(new List<IDataProvider> { dataProvider }, setting, groupNo);
        }

        public void UpdateData(bool flush = true)
        {
            monitor.UpdateData(flush);
            // The table is refreshed only while it is shown; ShowDataBlockView(false) collapses
            // it.
            if (statusPanel.Visibility == Visibility.Visible)
                statusPanel.UpdateValue();
        }

        /// <summary>Draws the views again (after a tab change).</summary>
        public void Update()
        {
            UpdateData(true);
        }

        public void UpdateDisplaySetting(DisplaySetting setting, bool flush = true)
        {
            // Stored so that GetDataModel later builds its model with the current setting.
            this.setting = setting;
            monitor.UpdateSetting(setting, flush);
            statusPanel.UpdateDisplaySetting(setting);
        }

        public bool GetAlarmHold()
        {
            // False before Setup, when there is no provider.
            return dataProvider != null && dataProvider.GetAlarmHold();
        }

        #region Cursors
        public DateTime GetCursorTime(long cursor)
        {
            return monitor.GetCursorTime(cursor);
        }

        public void GetCursor(out long cursorA, out long cursorB)
        {
            monitor.GetCursor(out cursorA, out cursorB);
        }

        /// <summary>An unset cursor (negative) gives DateTime.MinValue.</summary>
        public void GetCursor(out DateTime cursorA, out DateTime cursorB)
        {
            long a, b;
            monitor.GetCursor(out a, out b);
            // Each number is converted only when it is zero or more, so cursor numbers 120 and -1
            // give the time of sample 120 and MinValue.
            cursorA = a >= 0 ? GetCursorTime(a) : DateTime.MinValue;
            cursorB = b >= 0 ? GetCursorTime(b) : DateTime.MinValue;
        }

        /// <summary>Places the cursors at the samples of this group at the given times.</summary>
        public void UpdateCursor(DateTime cursorA, DateTime cursorB)
        {
            // Before Setup there is no provider to map the times to sample numbers, so the call is
            // ignored.
            if (dataProvider == null)
                return;
            // GetDataNo turns each time into this group's own sample number; the table takes the
            // times as they are.
            monitor.UpdateCursor(dataProvider.GetDataNo(cursorA), dataProvider.GetDataNo(cursorB));
            statusPanel.UpdateCursor(cursorA, cursorB);
        }

        public void HideCursor()
        {
            monitor.HideCursor();
        }

        public void ShowCursorValue(bool visible)
        {
            ShowCursor = visible;
            monitor.ShowCursorValue(visible);
        }

        /// <summary>The channels' values at the two times, as the cursor table shows them.</summary>
        public ChannelCursorDataModel GetDataModel(DateTime cursorA, DateTime cursorB)
        {
            // A fresh model, separate from the shown table, so the caller can read values at other
            // times without moving this panel's cursors.
            ChannelCursorDataModel model = new ChannelCursorDataModel();
            model.Setup(new List<IDataProvider> { dataProvider }, setting, GroupNo);
            model.UpdateCursor(cursorA, cursorB);
            return model;
        }
        #endregion

        #region Views
        public void SetMonitorType(GroupMonitorType type)
        {
            monitorType = type;
            // Only BothH lays the views side by side; every other type stacks them vertically.
            monitor.SetOritation(type == GroupMonitorType.BothH ? Orientation.Horizontal : Orientation.Vertical);
            // Shows the views at once with the new type's choice of trend and digital.
            SetItemVisibility(Visibility.Visible);
        }

        public GroupMonitorType GetMonitorType()
        {
            return monitorType;
        }

        /// <summary>Visible shows (and runs) the views of the monitor type; Collapsed hides and stops them.</summary>
        public void SetItemVisibility(Visibility visibility)
        {
            bool show = visibility == Visibility.Visible;
            // Trend is shown for every type but Digital, and digital for every type but Trend; for
            // example Trend gives (show, true, false) and BothH gives (show, true, true). Any
            // visibility other than Visible counts as hidden.
            SetVisible(show, monitorType != GroupMonitorType.Digital, monitorType != GroupMonitorType.Trend);
        }

        public void SetVisible(bool monitorVisible, bool trendVisible, bool digitalVisible)
        {
            monitor.SetVisible(monitorVisible, trendVisible, digitalVisible);
        }

        public void SetBorder(Brush borderBrush)
        {
            border.BorderBrush = borderBrush;
        }

        /// <summary>Shows or hides the cursor/value table beside the views.</summary>
        public void ShowDataBlockView(bool show = true)
        {
            statusPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The cursor/value table while it is shown, else null.</summary>
        public WTBStatusPanel GetStatusPanel()
        {
            // Callers get null while the table is collapsed, so they must check the result before
            // use.
            return statusPanel.Visibility == Visibility.Visible ? statusPanel : null;
        }

        public void SetStatusPanel(int selectIndex)
        {
            // Selects the given tab page of the table, for example to match a selection another
            // panel reported through StatusPanelChangedEvent.
            statusPanel.SyncSelectedIndex(selectIndex);
        }

        /// <summary>Minimized, the panel shows its header only.</summary>
        public void OnMinimize()
        {
            minimized = true;
            body.Visibility = Visibility.Collapsed;
            // The row is set to zero height so the header alone takes the panel's space;
            // OnMaximize gives the body its star share back.
            bodyRow.Height = new GridLength(0);
        }

        public void OnMaximize()
        {
            minimized = false;
            body.Visibility = Visibility.Visible;
            bodyRow.Height = new GridLength(1, GridUnitType.Star);
        }

        public bool IsMinized()
        {
            return minimized;
        }

        public int GetTrendImageWidth()
        {
            // The monitor's width, truncated to whole pixels.
            return (int)monitor.ActualWidth;
        }

        public void FinalizePanel()
        {
            // Only the monitor is finalized; the cursor table is left as it is.
            monitor.FinalizePanel();
        }
        #endregion

        #region Zoom, zone and line
        public void SetMinScale(int scale) { monitor.SetMinScale(scale); }
        public void SetMaxScale(int scale) { monitor.SetMaxScale(scale); }
        public void ZoomIn() { monitor.ZoomIn(); }
        public void ZoomOut() { monitor.ZoomOut(); }
        public void ZoomInYAxis() { monitor.ZoomInYAxis(); }
        public void ZoomOutYAxis() { monitor.ZoomOutYAxis(); }
        public void AutoZoomXAxis(bool useCursor = true) { monitor.AutoZoomXAxis(useCursor); }
        public void ZoomAuto(bool useCursor = true) { monitor.ZoomAuto(useCursor); }

        public void SetZoomAutoMode(bool auto)
        {
            // Kept for GetAutoZoomX; the monitor receives the same value.
            autoZoomX = auto;
            monitor.SetZoomAutoMode(auto);
        }

        public void SetYZoomAutoMode(bool auto)
        {
            autoZoomY = auto;
            monitor.SetYZoomAutoMode(auto);
        }

        public bool GetAutoZoomX() { return autoZoomX; }
        public bool GetAutoZoomY() { return autoZoomY; }

        public void UpdateZoneType(TrendZone zone)
        {
            // Kept for GetSelectedZoneType, since the monitor is only told the zone.
            zoneType = zone;
            monitor.SetYAxisZone(zone);
        }

        public TrendZone GetSelectedZoneType() { return zoneType; }

        public void UpdateLineSize(TrendLineSize size)
        {
            lineSize = size;
            // Kept so that GetTrendLineSize can report it.
            monitor.SetLineWidth(size);
        }

        public TrendLineSize GetTrendLineSize() { return lineSize; }

        public void GetYAxisDisplayRange(int waveNo, out double yMin, out double yMax)
        {
            monitor.GetYAxisDisplayRange(waveNo, out yMin, out yMax);
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            monitor.SetUpdateMode(mode);
        }
        #endregion

        #region Marks
        /// <summary>Marks added here are numbered in the order they come.</summary>
        public void AddMark(long dataNo, long groupMask, string mark, bool flush = true)
        {
            // Post-increment, so the first mark added gets number 0, the next 1, and so on.
            monitor.AppendMark(markCount++, dataNo, groupMask, mark, flush);
        }

        public void DeleteMark(int groupNo, long start, long end)
        {
            monitor.DeleteMark(start, end);
        }

        public void DeleteMark(MarkBase mark)
        {
            monitor.DeleteMark(mark);
        }

        public void UpdateMark(MarkBase mark, long dataNo, string param)
        {
            monitor.UpdateMark(mark, dataNo, param);
        }
        #endregion

        #region Images and printing
        public System.Drawing.Image GetImage()
        {
            return monitor.GetImage();
        }

        public System.Drawing.Bitmap PrintToImage(double ratio = 1.0)
        {
            return monitor.PrintToImage(ratio);
        }

        public System.Drawing.Bitmap PrintToRangeImage(int bmWidth = 0, int bmHeight = 0, double ratio = 1.0)
        {
            return monitor.PrintToRangeImage(bmWidth, bmHeight, ratio);
        }

        public void Print(System.Drawing.Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo, double gridTime, out long pageEndDataNo, bool printOut = true)
        {
            // All parameters pass through unchanged; pageEndDataNo is set by the monitor.
            monitor.Print(gr, xScale, yScale, x, y, width, height, startNo, endNo, gridTime, out pageEndDataNo, printOut);
        }
        #endregion
    }
}

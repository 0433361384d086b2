/*
 * Hosts four trend views with one shared toolbar, and sends each monitor-level command to those
 * views, mostly only to the ones that are visible. Setup decides which views show. It packs every
 * group enabled in a DisplaySetting into the first slots, collapses the rest, and lays the visible
 * slots out in one, two, three or four cells. A focus index picks the view that cursor, zoom and
 * query calls act on, and the views' mouse, mark, cursor and range events are passed on through
 * this control's own delegate fields. Toolbar handlers write their choices back into the stored
 * DisplaySetting, so Setup must run before any toolbar button is used.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Collections.Generic;

using System.Windows.Forms.Integration;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;


namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// WTBDualTrendGroupMonitor.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WTBDualTrendGroupMonitor : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed slots filled from the XAML views trend01 to trend04 in the constructor; slot order
        /// is the layout and bit order used elsewhere.
        /// </summary>
        private WTBTrendControl[] trends;
        /// <summary>
        /// Slot index of the focused view, or -1 when none is focused; every focused-only command
        /// checks this range before indexing.
        /// </summary>
        private int focusTrendIndex;

        /// <summary>
        /// Providers handed to each view in Setup; an empty list keeps IsToolbarEnabled false.
        /// </summary>
        private List<IDataProvider> dataProviderList;
        /// <summary>
        /// Setting passed to Setup and edited in place by the toolbar handlers; it stays null until
        /// Setup runs.
        /// </summary>
        private DisplaySetting displaySetting;

        /// <summary>
        /// Outward event delegates, raised from the lambdas and handlers below with the sending
        /// view or this control as sender.
        /// </summary>
        public TBTrendCursorChangedEvent CursorChangedEvent;
        public AutoZoomEventHandler AutoZoomEvent;
        public System.EventHandler TrendFocusChanged;
        public System.EventHandler DetailSettingEvent;
        public TBViewRangeChangedHandler RangeChangedEvent;
        public TBViewRangeChangedHandler ViewRangeChangedEvent;
        public System.EventHandler TBMarkLabelLegendActivated;
        public System.EventHandler TBMarkColorLegendActivated;


        /// <summary>
        /// Read-only for callers; it changes only through OnTrendFocused and Setup.
        /// </summary>
        public int FocusTrendIndex
        {
            get { return focusTrendIndex; }
        } 

        /// <summary>
        /// These auto-properties raise no change notification themselves, so every place that sets
        /// them calls OnPropertyChanged by name afterwards.
        /// </summary>
        public bool IsHistoryMode { get; private set; }
        public bool IsZoomXEnable { get; private set; }
        public bool IsZoomYEnable { get; private set; }

        /// <summary>
        /// The two visibility properties are opposites derived from IsHistoryMode, so each mode
        /// switch must raise both names.
        /// </summary>
        public Visibility RealTimeModeToolVisibility
        {
            get
            {
                return IsHistoryMode ? Visibility.Collapsed : Visibility.Visible; ;
            }
        }

        public Visibility HistoryModeToolVisibility
        {
            get
            {
                return IsHistoryMode ? Visibility.Visible  : Visibility.Collapsed ;
            }
        }


        /// <summary>
        /// Bound to enable the toolbar; it is true only after Setup has stored a non-empty provider
        /// list and a setting.
        /// </summary>
        public bool IsToolbarEnabled
        {
            get
            {
                return (dataProviderList != null) && (dataProviderList.Count > 0)
                        && (displaySetting != null);
            }
        }


        /// <summary>
        /// Wires every XAML view to this control's relays, then builds the slot array and the
        /// default state: no focus, no setting, real-time mode, and both zoom axes enabled.
        /// </summary>
        public WTBDualTrendGroupMonitor() : base()
        {
            InitializeComponent();
            
            // Mark activation from any view is passed on through MarkActivated by OnSettingMark.
            trend01.MarkActivated += OnSettingMark;
            trend02.MarkActivated += OnSettingMark;
            trend03.MarkActivated += OnSettingMark;
            trend04.MarkActivated += OnSettingMark;

            // A mouse press on a view makes it the focused slot, because OnTrendFocused matches
            // the view object against the slot array.
            trend01.MouseDownEventHandler += (sender, args) => { OnTrendFocused(trend01, null); };
            trend02.MouseDownEventHandler += (sender, args) => { OnTrendFocused(trend02, null); };
            trend03.MouseDownEventHandler += (sender, args) => { OnTrendFocused(trend03, null); };
            trend04.MouseDownEventHandler += (sender, args) => { OnTrendFocused(trend04, null); };

            // These assignments replace any delegate the view already held, and the legend events
            // are passed on with the view's own sender and args.
            trend01.TBMarkColorLegendActivated = (sender, args) => 
            {
                TBMarkColorLegendActivated?.Invoke(sender, args);
            };

            trend02.TBMarkColorLegendActivated = (sender, args) =>
            {
                TBMarkColorLegendActivated?.Invoke(sender, args);
            };
            trend03.TBMarkColorLegendActivated = (sender, args) =>
            {
                TBMarkColorLegendActivated?.Invoke(sender, args);
            };

            trend04.TBMarkColorLegendActivated = (sender, args) =>
            {
                TBMarkColorLegendActivated?.Invoke(sender, args);
            };

            
            trend01.TBMarkLabelLegendActivated = (sender, args) => 
            {
                TBMarkLabelLegendActivated?.Invoke(sender, args);
            };

            trend02.TBMarkLabelLegendActivated = (sender, args) =>
            {
                TBMarkLabelLegendActivated?.Invoke(sender, args);
            };

            trend03.TBMarkLabelLegendActivated = (sender, args) =>
            {
                TBMarkLabelLegendActivated?.Invoke(sender, args);
            };

            trend04.TBMarkLabelLegendActivated = (sender, args) =>
            {
                TBMarkLabelLegendActivated?.Invoke(sender, args);
            };



            // Slot index equals view number minus one, the same order ShowFocusTrendBorder uses
            // for border01 to border04.
            this.trends = new WTBTrendControl[4];
            this.trends[0] = trend01;
            this.trends[1] = trend02;
            this.trends[2] = trend03;
            this.trends[3] = trend04;


            this.focusTrendIndex = -1;
            this.dataProviderList = new List<IDataProvider>();
            this.displaySetting = null;

            this.IsZoomXEnable = true;
            this.IsZoomYEnable = true;
            this.IsHistoryMode = false;
            // Bindings in the XAML resolve against this control's own properties.
            this.DataContext = this;


            // One shared handler for every view, which passes the cursor change on through
            // CursorChangedEvent with the originating view as sender.
            var trendCourserChangedEvent = new TBTrendCursorChangedEvent(
                (s, cursorA, cursorB) =>
                {
                    foreach (var t in trends)
                    {
                        if (this.CursorChangedEvent != null)
                        {
                            this.CursorChangedEvent(s, cursorA, cursorB);
                        }
                    }
                });


            // Each lambda captures its own loop variable, so the range events report the view that
            // raised them.
            foreach (var trend in trends)
            {
                trend.CursorChangedEvent += trendCourserChangedEvent;
                trend.ViewRangeChangedEvent = new TBRangeChangedHandler(
                    (rangeA, rangeB) =>
                    {
                        ViewRangeChangedEvent?.Invoke(trend, rangeA, rangeB);
                    });

                trend.RangeChangedEvent = new TBRangeChangedHandler(
                    (rangeA, rangeB) =>
                    {
                        RangeChangedEvent?.Invoke(trend, rangeA, rangeB);
                    });
            }
        }





        /// <summary>
        /// Turns the monitor on for a data set and always sets history mode. Example: if
        /// groups[].use is false, true, true, slot 0 shows group 1, slot 1 shows group 2, and slots
        /// 2 and 3 are collapsed. Focus is reset to slot 0, and the bound properties and toolbar
        /// checks are refreshed from the setting.
        /// </summary>
        public void Setup(List<IDataProvider> dataProviders, DisplaySetting setting, bool showMarkLegend = false)
        {
            this.dataProviderList = dataProviders;
            this.displaySetting = setting;
            this.IsHistoryMode = true;

            // Toolbar checks and the zoom-enable flags mirror the stored auto modes; an axis in
            // auto mode disables its manual zoom buttons.
            this.btnAutoX.IsChecked = setting.autoX;
            this.btnAutoY.IsChecked = setting.autoY;
            this.IsZoomXEnable = !setting.autoX;
            this.IsZoomYEnable = !setting.autoY;
            this.btnLinkCursor.IsChecked = setting.isLink;


            //모니터 정보를 가지고 trend를 설정한다.
            int j = 0;
            // i walks the setting's groups while j counts the filled slots, so any enabled group
            // past the fourth is not shown.
            for (int i = 0; i < setting.groups.Length && j < trends.Length; i++)
            {
                if (setting.groups[i].use)
                {
                    this.trends[j].Visibility = Visibility.Visible;
                    // The view gets the group index i, not the slot index, so a slot can show a
                    // group with a different number.
                    this.trends[j].Setup(this.dataProviderList, setting, i, showMarkLegend);
                    this.trends[j].IsHistoryWave = true;
                    this.trends[j].SetZoomAutoMode(setting.autoX);
                    this.trends[j].SetYZoomAutoMode(setting.autoY);
                    j++;
                }
            }

            // Slots from j onward are collapsed; the visible-only loops below skip them.
            for(int i = j; i< trends.Length; i++) { this.trends[i].Visibility = Visibility.Collapsed; }
            for (int i = j; i < trends.Length; i++)
            {
                ((WTBDualTrendControl)this.trends[i]).SetSyncXAxis(setting.isLink);
            }


            // Sizes the views at once from the new visible count instead of waiting for a size
            // change.
            this.AutoLayout();

            // Clearing focus first makes OnTrendFocused see a change, so the border is redrawn and
            // TrendFocusChanged is raised even when slot 0 was already focused.
            this.focusTrendIndex = -1;
            OnTrendFocused(trends[0], null);


            // Every property changed above is announced, because none of them notify on their own.
            OnPropertyChanged("IsToolbarEnabled");
            OnPropertyChanged("IsHistoryMode");
            OnPropertyChanged("RealTimeModeToolVisibility");
            OnPropertyChanged("HistoryModeToolVisibility");
            OnPropertyChanged("IsZoomXEnable");
            OnPropertyChanged("IsZoomYEnable");


            // Sets the zone and line-width radio buttons from group 0 of the stored setting.
            UpdateToolBar();
        }


        /// <summary>
        /// Passes FinalizeControl to all four views, collapsed ones included.
        /// </summary>
        public void FinalizeMonitor()
        {
            foreach (var t in trends)
            {
                t.FinalizeControl();
            }
        }

        /// <summary>
        /// Start, Stop and Reset go to every slot whatever its visibility.
        /// </summary>
        public void Start()
        {
            for (int i = 0; i < trends.Length; i++)
            {
                trends[i].Start();
            }
        }

        public void Stop()
        {
            for (int i = 0; i < trends.Length; i++)
            {
                trends[i].Stop();
            }
        }

        public void Reset()
        {
            foreach (var trend in trends)
            {
                trend.Reset();
            }
        }

        /// <summary>
        /// Only visible slots are updated. Each one's group index is looked up with
        /// WTBTrendGroupMonitor.GetGroupIndexOfSlot, using the setting stored by Setup rather than
        /// the one passed in.
        /// </summary>
        public void UpdateSetting(DisplaySetting setting)
        {
            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].UpdateSetting(setting, WTBTrendGroupMonitor.GetGroupIndexOfSlot(this.displaySetting, i));
                }
            }
        }

        /// <summary>
        /// Asks each visible view to refresh from its providers.
        /// </summary>
        public void UpdateData()
        {
            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].UpdateData();
                }
            }
        }

        /// <summary>
        /// Switches every view between history and real-time display and updates the mode-dependent
        /// toolbars through the bound visibility properties.
        /// </summary>
        public void SetHistoryMode(bool history)
        {
            this.IsHistoryMode = history;
            OnPropertyChanged("IsHistoryMode");
            OnPropertyChanged("RealTimeModeToolVisibility");
            OnPropertyChanged("HistoryModeToolVisibility");
            
            if (history)
            {
                // In history mode auto X is turned off and hidden. OnAutoX then pushes the
                // unchecked state to the visible views and to the stored setting, so Setup must
                // have run first.
                this.btnAutoX.IsChecked = false;
                this.btnAutoX.Visibility = Visibility.Collapsed;
                OnAutoX(this, null);
            }
            else
            {
                this.btnAutoX.Visibility = Visibility.Visible;
            }

            // All slots get the flag, collapsed ones included, so views shown later by Setup
            // already match the mode.
            for (int i = 0; i < trends.Length; i++)
            {
                trends[i].IsHistoryWave = history;
            }
        }

        /// <summary>
        /// Both overloads move the cursor only on the focused view and do nothing while no view has
        /// focus.
        /// </summary>
        public void UpdateCursor(long cursorA, long cursorB)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < 4)
            {
                trends[focusTrendIndex].UpdateCursor(cursorA, cursorB);
            }
        }

        public void UpdateCursor(DateTime cursorA, DateTime cursorB, bool scroll = true)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < 4)
            {
                trends[focusTrendIndex].UpdateCursor(cursorA, cursorB, scroll);
            }
        }

        public void SetUpdateMode(UpdateMode mode)
        {
            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].SetUpdateMode(mode);
                }
            }
        }
        

        /// <summary>
        /// Draws the same data-number range on every visible view.
        /// </summary>
        public void DrawAlarmAndData(int trendIndex, long startNo, long endNo)
        {
            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].DrawAlarmAndData(startNo, endNo);
                }
            }         
        }


        /// <summary>
        /// Same behaviour as the index overload: every visible view draws the range.
        /// </summary>
        public void DrawAlarmAndData(WTrendControl trend, long startNo, long endNo)
        {
            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].DrawAlarmAndData(startNo, endNo);
                }
            }
        }

        /// <summary>
        /// A mask of -1 sends the mark to every visible slot, each with its own single-bit group
        /// number; any other mask is read as a bitfield of slot indexes.
        /// </summary>
        public void AppendMark(DataMark mark)
        {
            if (mark.groupMask == -1)
            {
                // The loop stops at the first collapsed slot. Setup fills the visible slots first,
                // so this covers exactly the visible run.
                for (int i = 0; i < trends.Length && trends[i].Visibility == Visibility.Visible; i++)
                {
                    // Example: slot 2 gets group number 1L << 2 = 4.
                    long groupNo = 1L << i;
                    this.trends[i].AppendMark(mark.MarkNo, groupNo, mark.dataNo,
                        mark.label, mark.monitorGroupNo);
                }
            }
            else
            {
                for (int i = 0; i < trends.Length; i++)
                {
                    // Example: mask 5 (binary 101) marks slots 0 and 2, and both receive the whole
                    // mask rather than a single bit.
                    if (((1 << i) & mark.groupMask) > 0)
                    {
                        this.trends[i].AppendMark(mark.MarkNo, mark.groupMask, mark.dataNo,
                            mark.label, mark.monitorGroupNo);
                    }
                }
            }
        }

        /// <summary>
        /// groupNo is used here as a slot index; monitorGroupNo is accepted but not used.
        /// Out-of-range or collapsed slots are ignored.
        /// </summary>
        public void DeleteMark(int monitorGroupNo, int groupNo, DateTime start, DateTime end)
        {
            if (groupNo >= 0 && groupNo < trends.Length && trends[groupNo].Visibility == Visibility.Visible)
            {
                trends[groupNo].DeleteMark(start, end);
            }
        }

        public void ClearMark()
        {
            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    this.trends[i].ClearMark();
                }
            }
        }

        /// <summary>
        /// Both outputs default to DateTime.MinValue, which is what the caller gets when no view
        /// has focus.
        /// </summary>
        public void GetCursor(out DateTime cursorA, out DateTime cursorB)
        {
            cursorA = DateTime.MinValue;
            cursorB = DateTime.MinValue;

            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].GetCursor(out cursorA, out cursorB);
            }
        }

        /// <summary>
        /// Auto-zooms the X axis of the focused view only.
        /// </summary>
        public void ZoomXAuto(bool useCursor)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].AutoZoomXAxis(useCursor);
            }
        }

        /// <summary>
        /// trendNo is a slot index; out-of-range values are ignored.
        /// </summary>
        public void SetActiveYAxisNo(int trendNo, int waveNo)
        {
            if (trendNo >= 0 && trendNo < trends.Length)
            {
                trends[trendNo].SetActiveWaveNo(waveNo);
            }
        }

        /// <summary>
        /// Any existing file is deleted, then the composite image is written. On any exception the
        /// message goes to the console and false is returned, so an old file may already be gone
        /// when false comes back.
        /// </summary>
        public bool SaveTrendImages(string path, int width = 1280, int height = 600)
        {
            bool ret = false;
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                // The using block disposes the composite bitmap after saving.
                using (System.Drawing.Image image = this.GetImage(width, height))
                {
                    image.Save(path);
                }

                ret = true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return ret;
        }

        /// <summary>
        /// Reuses the size-change handler; the null args are never read there.
        /// </summary>
        public void AutoLayout()
        {
            this.UserControl_SizeChanged(this, null);
        }

        #region 다이얼로그/팝업 이벤트 핸들러
        /// <summary>
        /// Stacks the visible views one above another in a new bitmap, each rendered at full width
        /// and an equal share of the height. Example: 1280x600 with three visible views gives three
        /// 1280x200 strips at y = 0, 200 and 400. The caller owns and must dispose the returned
        /// image.
        /// </summary>
        public System.Drawing.Image GetImage(int bmWidth, int bmHeight)
        {
            int visibleCount = 0;

            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    visibleCount++;
                }
            }

            int width = bmWidth;
            // Integer division, so up to visibleCount-1 pixel rows at the bottom stay blank.
            int height = bmHeight / visibleCount;

            System.Drawing.Image image = new System.Drawing.Bitmap(bmWidth, bmHeight);
            using (System.Drawing.Graphics graph = System.Drawing.Graphics.FromImage(image))
            {
                int y = 0;
                for (int i = 0; i < trends.Length; i++)
                {
                    if (trends[i].Visibility == Visibility.Visible)
                    {
                        System.Drawing.Image panelImage = trends[i].PrintToImage(width, height);
                        // height * y is the top of the y-th visible strip; collapsed slots do not
                        // advance y.
                        graph.DrawImage(panelImage, 0, height * y, width, height);
                        y++;
                    }
                }
            }

            return image;
        }

        /// <summary>
        /// Scale and alarm display go to every slot, collapsed ones included.
        /// </summary>
        public void SetMaxScale(int scale)
        {
            for (int i = 0; i < trends.Length; i++)
            {
                trends[i].SetMaxScale(scale);
            }
        }

        public void ShowAlarm(bool show)
        {
            for (int i = 0; i < trends.Length; i++)
            {
                trends[i].ShowAlarm(show);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Splits the area below the toolbar by the number of visible views: one fills it, two or
        /// three share the full width with half or a third of the height each, and four form a 2x2
        /// grid. Example: 800x600 with a 40 px toolbar and four visible views gives 400x280 cells
        /// and views sized 396x278.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            int visibleCount = 0;

            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible) { visibleCount++; }
            }


            // Nothing is resized until the control has been measured and is taller than the
            // toolbar.
            if (this.ActualWidth > 0 && this.ActualHeight - panelToolbar01.ActualHeight > 0)
            {
                int width = (int)this.ActualWidth;
                int height = (int)(this.ActualHeight - panelToolbar01.ActualHeight);

                this.trendPanel.Width = width;
                this.trendPanel.Height =height;

                // Only four views split the width; two views stack vertically at full width.
                if (visibleCount == 4) { width /= 2; }
                if (visibleCount == 2 || visibleCount == 4) { height /= 2; }
                else if (visibleCount == 3) { height /= 3; }

                //left-top, right-top, left-bottom, right-bottom

                if (width > 0 && height > 0)
                {
                    // Every slot is sized, collapsed ones too, so a slot shown later already fits
                    // its cell.
                    for (int i = 0; i < trends.Length; i++)
                    {
                        if (visibleCount == 4)
                        {
                            // Four views lose 4 px of width and the other layouts 2 px, leaving
                            // room for the focus borders.
                            trends[i].Width = width - 4;
                        }
                        else
                        {
                            trends[i].Width = width - 2;
                        }

                        trends[i].Height = height - 2;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the clicked line size to the visible views and records it in the stored setting.
        /// An unknown source falls back to Small.
        /// </summary>
        private void OnSelectLineSize(object sender, RoutedEventArgs e)
        {
            TrendLineSize size = TrendLineSize.Normal;
            if (e.Source == btnLineSmall)
                size = TrendLineSize.Small;
            else if (e.Source == btnLineNormal)
                size = TrendLineSize.Normal;
            else if (e.Source == btnLineBig)
                size = TrendLineSize.Big;
            else
                size = TrendLineSize.Small;


            for(int i=0; i< trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].SetLineWidth(size);
                    // The setting is indexed by slot number, so this entry matches the group only
                    // when the enabled groups start at index 0 with no gaps.
                    this.displaySetting.groups[i].lineWidth = (int)size;
                }
            }
            UpdateLineWidthTool(size);
        }


        /// <summary>
        /// Applies the clicked Y zone mode to the visible views and stores it in the setting by
        /// slot index. An unknown source falls back to Full.
        /// </summary>
        private void OnSelectZone(object sender, RoutedEventArgs e)
        {
            TrendZone zone = TrendZone.Full;
            if (e.Source == btnZoneFull)
                zone = TrendZone.Full;
            else if (e.Source == btnZoneSlide)
                zone = TrendZone.Slide;
            else if (e.Source == btnZoneAuto)
                zone = TrendZone.Auto;
            else if (e.Source == btnZoneUser)
                zone = TrendZone.User;
            else
                zone = TrendZone.Full;


            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].SetYAxisZone(zone);
                    this.displaySetting.groups[i].zoneMode = (int)zone;
                }
            }
            // The focused view gets the zone as well, even if it is collapsed.
            if (this.focusTrendIndex >= 0  && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].SetYAxisZone(zone);
            }
            UpdateZoneTypeTool(zone);
        }

        private void OnZoomIn(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].ZoomIn();
            }
        }

        private void OnZoomOut(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].ZoomOut();
            }
        }



        /// <summary>
        /// Both auto-zoom buttons only raise AutoZoomEvent: true for the Auto button, false for the
        /// Full button. The handler decides what zooming happens.
        /// </summary>
        private void OnZoomAuto(object sender, RoutedEventArgs e)
        {
            this.AutoZoomEvent?.Invoke(sender, true);
        }

        private void OnZoomAutoFull(object sender, RoutedEventArgs e)
        {
            this.AutoZoomEvent?.Invoke(sender, false);
        }

        /// <summary>
        /// Y-axis zoom steps act on the focused view only.
        /// </summary>
        private void OnZoomInY(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].ZoomInYAxis();
            }
        }

        private void OnZoomOutY(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].ZoomOutYAxis();
            }
        }


        /// <summary>
        /// Finds the provider whose nearest data number maps back to exactly dataTime. The result
        /// is that number with a 1-based group (provider index + 1); if none matches exactly,
        /// dataNo is -1 and the group is 1. DateTime.MinValue instead picks the newest number of
        /// the first provider, NextNo - 1, which needs at least one provider.
        /// </summary>
        private void GetDataNoOnTime(DateTime dataTime,
                            out long dataNo, out int monitorGroupNo)
        {
            monitorGroupNo = 1;
            dataNo = -1;
            if (dataTime != DateTime.MinValue)
            {
                for (int i = 0; i < dataProviderList.Count; i++)
                {
                    long no = dataProviderList[i].GetDataNo(dataTime);

                    DateTime time;
                    // Equality to the stored time is required, so a nearby sample found by
                    // GetDataNo does not count as a match.
                    if (dataProviderList[i].GetTime(no, out time))
                    {
                        if (time == dataTime)
                        {
                            monitorGroupNo = i + 1;
                            dataNo = no;
                            break;
                        }
                    }
                }
            }
            else
            {
                monitorGroupNo = 1;
                dataNo = dataProviderList[0].NextNo - 1;
            }
        }

        /// <summary>
        /// Maps the sending view to its slot. A sender that is not in the array leaves the focus
        /// unchanged. The border is redrawn and TrendFocusChanged is raised only when the index
        /// actually changes.
        /// </summary>
        private void OnTrendFocused(object sender, RoutedEventArgs e)
        {
            int oldFocusIndex = focusTrendIndex;

            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i] == sender)
                {
                    focusTrendIndex = i;
                    break;
                }
            }

            if (focusTrendIndex != oldFocusIndex)
            {
                ShowFocusTrendBorder();

                if (this.TrendFocusChanged != null)
                {
                    this.TrendFocusChanged(this, null);
                }
            }
        }



        /// <summary>
        /// Hides the cursor on the focused view and reports MinValue for both cursors, which
        /// GetCursor also uses to mean no cursor.
        /// </summary>
        private void OnEraseCursor(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0  && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].HideCursor();

                if (this.CursorChangedEvent != null)
                {
                    this.CursorChangedEvent(trends[focusTrendIndex], DateTime.MinValue, DateTime.MinValue);
                }
            }
        }


        /// <summary>
        /// Passes the Auto X state to the visible views and, when it is on, fits their X axes to
        /// the full data once. It then saves the state to the setting and disables or enables
        /// manual X zoom.
        /// </summary>
        private void OnAutoX(object sender, RoutedEventArgs e)
        {
            for(int i=0; i<trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].SetZoomAutoMode(btnAutoX.IsChecked.Value);
                    if (btnAutoX.IsChecked.Value == true)
                    {
                        trends[i].AutoZoomXAxis(false);
                    }
                }
            }
            this.displaySetting.autoX = btnAutoX.IsChecked.Value;
            this.IsZoomXEnable = !btnAutoX.IsChecked.Value;
            OnPropertyChanged("IsZoomXEnable");
        }

        /// <summary>
        /// Same as OnAutoX for the Y axis, but no one-off fit is triggered here.
        /// </summary>
        private void OnAutoY(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].SetYZoomAutoMode(btnAutoY.IsChecked.Value);
                }
            }
            this.displaySetting.autoY = btnAutoY.IsChecked.Value;
            this.IsZoomYEnable = !btnAutoY.IsChecked.Value;
            OnPropertyChanged("IsZoomYEnable");
        }

        /// <summary>
        /// Writes the cursor-value flag into every group of the setting, shown or not, but applies
        /// it only to the visible views.
        /// </summary>
        private void OnCursorValue(object sender, RoutedEventArgs e)
        {
            bool show = btnCursorValue.IsChecked.Value;

            for (int i = 0; i < displaySetting.groups.Length; i++)
            {
                this.displaySetting.groups[i].showCursorValue = show;
            }

            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].ShowCursorValue(show);
                }
            }
        }

        /// <summary>
        /// Passes the Clip Y state to each visible view as its limit mode; it is not saved in the
        /// setting.
        /// </summary>
        private void OnTrendClipY(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    this.trends[i].SetLimitMode(btnClipY.IsChecked.Value);
                }
            }
        }

        /// <summary>
        /// The detail setting dialog is left to whoever handles DetailSettingEvent.
        /// </summary>
        private void OnSettingClicked(object sender, RoutedEventArgs e)
        {
            if (this.DetailSettingEvent != null)
            {
                this.DetailSettingEvent(sender, e);
            }
        }

        /// <summary>
        /// Relies on every slot being a WTBDualTrendControl, because the cast throws otherwise. The
        /// link state goes to all four slots and is saved in the setting.
        /// </summary>
        private void OnTrendLinkCursor(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < trends.Length; i++)
            {
                ((WTBDualTrendControl)this.trends[i]).SetSyncXAxis(btnLinkCursor.IsChecked.Value);
            }
            this.displaySetting.isLink = btnLinkCursor.IsChecked.Value;
        }

        /// <summary>
        /// Raised by OnSettingMark with the originating view as sender.
        /// </summary>
        public System.EventHandler MarkActivated;
        
        private void OnSettingMark(object sender, EventArgs e)
        {
            this.MarkActivated?.Invoke(sender, e);
        }


        /// <summary>
        /// Aligns time on each visible view, with the same cast as OnTrendLinkCursor.
        /// </summary>
        private void OnTrendAlignTime(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < trends.Length; i++)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    ((WTBDualTrendControl)trends[i]).AlignTime();
                }
            }
        }



        #endregion 


        #region ## public method

        /// <summary>
        /// Both getters read group 0 of the stored setting as the toolbar's single state, so they
        /// need Setup to have run and at least one group to exist.
        /// </summary>
        public TrendLineSize GetTrendLineSize()
        {
            return (TrendLineSize)this.displaySetting.groups[0].lineWidth;
        }

        public TrendZone GetSelectedZoneType()
        {
            return (TrendZone)this.displaySetting.groups[0].zoneMode;
        }

        #endregion


        #region INotifyPropertyChanged 멤버

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public so callers can force bound properties to refresh; the name must match the
        /// property exactly.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        /// <summary>
        /// Clears all four borders, then colours the one matching the focus index, so a focus of -1
        /// leaves every border transparent.
        /// </summary>
        private void ShowFocusTrendBorder()
        {
            border01.BorderBrush = Brushes.Transparent;
            border02.BorderBrush = Brushes.Transparent;
            border03.BorderBrush = Brushes.Transparent;
            border04.BorderBrush = Brushes.Transparent;

            Brush brush = new SolidColorBrush(Color.FromRgb(102, 204, 255));
            if (focusTrendIndex == 0) { border01.BorderBrush = brush; }
            if (focusTrendIndex == 1) { border02.BorderBrush = brush; }
            if (focusTrendIndex == 2) { border03.BorderBrush = brush; }
            if (focusTrendIndex == 3) { border04.BorderBrush = brush; }
        }

        /// <summary>
        /// Sets the zone and line-width radio buttons from the stored setting without applying
        /// anything to the views.
        /// </summary>
        private void UpdateToolBar()
        {
            this.UpdateZoneTypeTool(this.GetSelectedZoneType());
            this.UpdateLineWidthTool(this.GetTrendLineSize());
        }

        /// <summary>
        /// Exactly one zone button ends up checked for a valid zone value.
        /// </summary>
        private void UpdateZoneTypeTool(TrendZone zone)
        {
            btnZoneFull.IsChecked = (zone == TrendZone.Full);
            btnZoneSlide.IsChecked = (zone == TrendZone.Slide);
            btnZoneAuto.IsChecked = (zone == TrendZone.Auto);
            btnZoneUser.IsChecked = (zone == TrendZone.User);
        }

        private void UpdateLineWidthTool(TrendLineSize size)
        {
            this.btnLineSmall.IsChecked = (size == TrendLineSize.Small);
            this.btnLineNormal.IsChecked = (size == TrendLineSize.Normal);
            this.btnLineBig.IsChecked = (size == TrendLineSize.Big);
        }

        /// <summary>
        /// Sets the auto-zoom checks and their zoom-enable flags together. Setting IsChecked here
        /// does not call OnAutoX or OnAutoY directly, so the views and the stored setting are left
        /// as they were.
        /// </summary>
        private void UpdateAutoZoomButtons(bool autoZoomX, bool autoZoomY)
        {
            this.btnAutoX.IsChecked = autoZoomX;
            this.btnAutoY.IsChecked = autoZoomY;
            this.IsZoomXEnable = !autoZoomX;
            this.IsZoomYEnable = !autoZoomY;
            OnPropertyChanged("IsZoomXEnable");
            OnPropertyChanged("IsZoomYEnable");
        }
    }
}

/*
 * Hosts eight trend panels and eight matching digital panels for one display setting, shows only
 * the groups marked in use, and routes toolbar actions to them. Setup must run before the toolbar
 * handlers, because they read dataProvider and displaySetting; Setup shows the in-use groups,
 * focuses the first one and syncs the toggle buttons. One focus index picks the trend that
 * receives zoom, cursor, mark and print actions. Line size, zone, auto-zoom, clip and cursor-value
 * toggles go to every visible trend, and most are also written back into the shared
 * DisplaySetting. Mark buttons only raise AppendMarkEvent or DeleteMarkEvent; drawing happens when
 * the host calls AppendMark or DeleteMark.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelviRix.Graph.Trend;
using MelviRix.Data.Core;
using System.Resources;
using MelviRix.Platform;
using Image = System.Drawing.Image;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;

/// <summary>
/// WTrendGroupMonitor.xaml에 대한 상호 작용 논리
/// </summary>

namespace MelviRix.WPF.Controls.Monitor
{
    public partial class WTrendGroupMonitor : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The eight trend panels from the XAML, in order. Index p is paired with borders[p],
        /// digitals[p] and displaySetting.groups[p], and with bit p of a mark group mask.
        /// </summary>
        WTrendControl[] trends;
        /// <summary>
        /// The frame around each trend. ShowFocusTrendBorder colours only the focused one.
        /// </summary>
        Border[] borders;
        /// <summary>
        /// -1 means no trend has focus. Every method that acts on the focused trend first checks
        /// that this lies in 0..trends.Length-1, and does nothing otherwise.
        /// </summary>
        int focusTrendIndex;
        /// <summary>
        /// Created on the first PlayAlarmSound call and reused after that.
        /// </summary>
        MediaPlayer alarmSoundPlayer;

        /// <summary>
        /// Both stay null until Setup. IsToolbarEnabled becomes true only once both are set.
        /// </summary>
        IDataProvider dataProvider;
        DisplaySetting displaySetting;
        
        /// <summary>
        /// Read-only from outside. It changes only through OnTrendFocused and is reset to -1 by
        /// Setup.
        /// </summary>
        public int FocusTrendIndex {
            get { return focusTrendIndex; }
        }

        /// <summary>
        /// These are public delegate fields rather than events. Each raise checks for null first,
        /// so a hook left unset just skips that notification.
        /// </summary>
        public TrendCursorChangedEvent CursorChangedEvent;
        public AppendMarkEventHandler AppendMarkEvent;
        public DeleteMarkEventHandler DeleteMarkEvent;
        public EventHandler MarkValueChanged;
        public EventHandler AlarmAckEvent;
        public AutoZoomEventHandler AutoZoomEvent;
        public EventHandler MinimizePanelEvent;
        public EventHandler MaximizePanelEvent;
        public EventHandler TrendFocusChanged;
        public EventHandler ShowTrendEvent;
        public EventHandler ShowDigitalEvent;
        public EventHandler DetailSettingEvent;
        public MultiViewRangeChangedHandler RangeChangedEvent;
        /// <summary>
        /// Image hooks supplied by the host. The constructor wires each trend to lambdas that read
        /// these fields at call time, so assigning them after construction still takes effect.
        /// </summary>
        public Func<string, Image> ReqImageFunc;
        /// <summary>
        /// OnAddMarkImage calls this with the chosen file and a generated name. The image mark is
        /// requested only when it returns true.
        /// </summary>
        public Func<string, string, bool> SaveImageFunc;
        public Action<string> DeleteImageFunc;


        /// <summary>
        /// These setters are private. After each change the code calls OnPropertyChanged with the
        /// exact property name so the XAML bindings refresh.
        /// </summary>
        public bool IsHistoryMode { get; private set; }
        public bool IsZoomXEnable { get; private set; }
        public bool IsZoomYEnable { get; private set; }
        /// <summary>
        /// Derived from IsHistoryMode, which is why SetHistoryMode raises change notices for both
        /// visibility properties as well.
        /// </summary>
        public Visibility RealTimeModeToolVisibility {
            get { return IsHistoryMode ? Visibility.Collapsed: Visibility.Visible; }
        }
        public Visibility HistoryModeToolVisibility {
            get { return IsHistoryMode ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// The toolbar bindings stay disabled until Setup has supplied both a provider and a
        /// setting.
        /// </summary>
        public bool IsToolbarEnabled {
            get { return dataProvider != null && displaySetting != null; }
        }

        /// <summary>
        /// Turns ShowDetailSettingTool, which defaults to true, into a Visibility for the XAML
        /// binding.
        /// </summary>
        public Visibility DetailSettingToolVisibility
        {
            get { return ShowDetailSettingTool ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool ShowDetailSettingTool { get; set; } = true;
        /// <summary>
        /// Copied to each in-use trend during Setup, so it must be set before Setup to have an
        /// effect.
        /// </summary>
        public bool IsGroupNameVisible { get; set; }

        public WTrendGroupMonitor()
        {
            InitializeComponent();
            
            // The order of these arrays fixes the index used everywhere else: the border, trend
            // and digital at the same index form one group.
            borders = new Border[] { border01, border02, border03, border04, border05, border06, border07, border08 };
            trends = new WTrendControl[] { trend01, trend02, trend03, trend04, trend05, trend06, trend07, trend08 };
            // Starting at -1 means the first OnTrendFocused call in Setup counts as a change, so
            // the border is drawn.
            focusTrendIndex = -1;

            digitals = new WDigitalControl[] { digital01, digital02, digital03, digital04, digital05, digital06, digital07, digital08 };
            focusDigitalIndex = -1;

            alarmSoundPlayer = null;
            dataProvider = null;
            displaySetting = null;
            IsZoomXEnable = true;
            IsZoomYEnable = true;
            IsHistoryMode = false;

            // The XAML bindings resolve against this control's own properties; that is what the
            // INotifyPropertyChanged implementation serves.
            this.DataContext = this;
            
            // Shared handler that copies a cursor move from the source trend onto every other
            // visible trend, but only while the link-cursor toggle is checked. The source trend is
            // skipped because it already holds the new cursors.
            var cursorChangedEvent = new TrendCursorChangedEvent((s,cursorA,cursorB)=>
            {
                foreach (var trend in trends)
                {
                    if (trend != s && trend.Visibility == Visibility.Visible)
                    {
                        if (btnLinkCursor.IsChecked.Value)
                        {
                            trend.UpdateCursor(cursorA, cursorB);
                        }
                    }
                }
            });

            // Second handler. It forwards every trend's cursor change to the host's
            // CursorChangedEvent whether or not cursors are linked, and checks for null at each
            // call.
            var delegateCursor = new TrendCursorChangedEvent((s, cursorA, cursorB) =>
            {
                if (CursorChangedEvent != null)
                {
                    CursorChangedEvent(s, cursorA, cursorB);
                }
            });

            // Since C# 5, foreach gives each iteration a fresh variable, so every lambda below
            // captures its own trend.
            foreach (var trend in trends)
            {
                trend.MarkActivated += OnSettingMark;
                trend.MarkValueChanged += OnMarkValueChanged;
                // Clicking a trend makes it the focused one.
                trend.MouseDownEventHandler += (sender, args) => { OnTrendFocused(trend, null); };
                // When a trend's display setting changes, the digital panel at the same index is
                // updated with it. IndexOf finds the index at call time; for example, trend03
                // gives 2, so digital03 is updated.
                trend.DispSettingChanged = (sender, args) => {
                    var index = trends.ToList().IndexOf(trend);
                    digitals[index].UpdateSetting(sender as DisplaySetting, index, false);
                };
                // Both handlers are attached to every trend. One cursor move therefore updates the
                // linked trends and also notifies the host.
                trend.CursorChangedEvent += cursorChangedEvent;
                trend.CursorChangedEvent += delegateCursor;
                // View range changes are raised again with the trend's own index, so the host
                // knows which group moved.
                trend.ViewRangeChangedEvent += (rangeA,rangeB)=> { OnViewRangeChanged(trend, rangeA, rangeB, trends.ToList().IndexOf(trend)); };
                // The ?. operator yields null when the host has set no ReqImageFunc.
                trend.ReqImageFunc = (file) => {
                    return ReqImageFunc?.Invoke(file);
                };
                trend.DeleteImageFunc = (file) => {
                    DeleteImageFunc?.Invoke(file);
                };
            }
        }

        /// <summary>
        /// True while the trend panel is in view. ShowTrend and ShowDigital flip it, and UpdateData
        /// uses it to refresh only the panel being shown.
        /// </summary>
        private bool IsTrend = true;

        /// <summary>
        /// Groups beyond eight in setting.groups are ignored. Trends past setting.groups.Length
        /// keep whatever visibility they already had.
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting setting, bool showDigital, bool historyMode = false)
        {
            this.dataProvider = dataProvider;
            this.displaySetting = setting;

            // Auto X or Y on means manual zoom on that axis is off, so the zoom enable flags are
            // the inverse of the auto flags.
            IsHistoryMode = historyMode;
            btnAutoX.IsChecked = setting.autoX;
            btnAutoY.IsChecked = setting.autoY;
            IsZoomXEnable = !setting.autoX;
            IsZoomYEnable = !setting.autoY;
            btnLinkCursor.IsChecked = setting.isLink;
            // ShowTrend is called directly with null event args, so Setup always leaves the
            // control on the trend view.
            ShowDigitalMonitor(showDigital);
            ShowTrend(this, null);

            var firstGroupNo = -1;
            // Example: with use flags {false, true, true}, trend 0 is collapsed, trends 1 and 2
            // are shown, and firstGroupNo becomes 1.
            for (int p = 0; p < setting.groups.Length && p < trends.Length; p++)
            {
                if (setting.groups[p].use)
                {
                    trends[p].IsGroupNameVisible = this.IsGroupNameVisible;
                    trends[p].Visibility = Visibility.Visible;
                    trends[p].Setup(dataProvider, setting, p);
                    trends[p].IsHistoryWave = historyMode;
                    // Each in-use trend gets history mode and both auto-zoom modes right after its
                    // own Setup.
                    trends[p].SetZoomAutoMode(setting.autoX);
                    trends[p].SetYZoomAutoMode(setting.autoY);
                    if (firstGroupNo < 0)
                    {
                        firstGroupNo = p;
                    }
                }
                else
                {
                    trends[p].Visibility = Visibility.Collapsed;
                }
            }
            // Layout runs after visibility is decided, because AutoLayoutTrends sizes only the
            // visible trends.
            AutoLayout();

            // Resetting to -1 makes OnTrendFocused see a change even when the first group was
            // already focused. That redraws the border and raises TrendFocusChanged.
            focusTrendIndex = -1;
            if (firstGroupNo >= 0)
            {
                OnTrendFocused(trends[firstGroupNo], null);
            }

            // The bindings for toolbar, mode and zoom state are refreshed only after all the
            // fields above are set.
            OnPropertyChanged("IsToolbarEnabled");
            OnPropertyChanged("IsHistoryMode");
            OnPropertyChanged("IsZoomXEnable");
            OnPropertyChanged("IsZoomYEnable");


            // The same pass for the digital panels; firstGroupNo is reused to find the first
            // in-use digital.
            firstGroupNo = -1;
            for (int p = 0; p < setting.groups.Length && p < trends.Length; p++)
            {
                if (setting.groups[p].use)
                {
                    digitals[p].Visibility = Visibility.Visible;
                    digitals[p].Setup(dataProvider, setting, p);
                    if (firstGroupNo < 0)
                    {
                        firstGroupNo = p;
                    }
                }
                else
                {
                    digitals[p].Visibility = Visibility.Collapsed;
                }
            }

            // Reset so the first in-use digital is recorded as focused.
            focusDigitalIndex = -1;
            if (firstGroupNo >= 0)
            {
                OnDigitalFocused(digitals[firstGroupNo], null);
            }

            // The zone and line-size toggles take their checked state from group 0 of the setting.
            UpdateToolBar();
        }

        /// <summary>
        /// Finalizes all eight trends and all eight digitals, whether visible or not.
        /// </summary>
        public void FinalizeMonitor()
        {
            foreach (var trend in trends)
            {
                trend.FinalizeControl();
                
            }
            foreach (var digital in digitals)
            {
                digital.FinalizeControl();
            }
        }

        /// <summary>
        /// Starts every panel, regardless of its visibility or which view is shown.
        /// </summary>
        public void Start()
        {
            for (int m = 0; m < trends.Length; m++)
            {
                trends[m].Start();
            }
            for (int d = 0; d < digitals.Length; d++)
            {
                digitals[d].Start();
            }
        }

        public void Stop()
        {
            for (int m = 0; m < trends.Length; m++)
            {
                trends[m].Stop();
            }
            for (int d = 0; d < digitals.Length; d++)
            {
                digitals[d].Stop();
            }
        }

        /// <summary>
        /// Disables the alarm-ack button and stops any alarm sound before resetting the trends.
        /// Digital panels are not reset here.
        /// </summary>
        public void Reset()
        {
            SetAlarmAckEnable(false);
            StopAlarmSound();

            foreach (var trend in trends)
            {
                trend.Reset();
            }
        }

        /// <summary>
        /// Gives visible trends and visible digitals the same setting together with their own
        /// index. Hidden panels keep their previous setting.
        /// </summary>
        public void UpdateSetting(DisplaySetting setting)
        {
            for (int p = 0; p < trends.Length; p++)
            {
                if (trends[p].Visibility == Visibility.Visible)
                {
                    trends[p].UpdateSetting(setting, p, true);
                }
                if (digitals[p].Visibility == Visibility.Visible)
                {
                    digitals[p].UpdateSetting(setting, p, true);
                }
            }
        }

        /// <summary>
        /// Refreshes only the panels in the current view: the trends while IsTrend is true,
        /// otherwise the digitals. Hidden panels in either set are skipped.
        /// </summary>
        public void UpdateData()
        {
            if (IsTrend)
            {
                for (int p = 0; p < trends.Length; p++)
                {
                    if (trends[p].Visibility == Visibility.Visible)
                    {
                        trends[p].UpdateData(true);
                    }
                }
            }
            else 
            {
                for (int p = 0; p < digitals.Length; p++)
                {
                    if (digitals[p].Visibility == Visibility.Visible)
                    {
                        digitals[p].UpdateData(true);
                    }
                }
            }
        }

        /// <summary>
        /// Needs Setup first, because OnAutoX writes displaySetting.autoX. History mode unchecks
        /// and hides the auto-X toggle, then calls OnAutoX directly. Every visible trend leaves X
        /// auto-zoom and the manual X zoom buttons become enabled.
        /// </summary>
        public void SetHistoryMode(bool history)
        {
            IsHistoryMode = history;
            OnPropertyChanged("IsHistoryMode");
            OnPropertyChanged("RealTimeModeToolVisibility");
            OnPropertyChanged("HistoryModeToolVisibility");

            if (history)
            {
                btnAutoX.IsChecked = false;
                btnAutoX.Visibility = Visibility.Collapsed;
                OnAutoX(this, null);
            }
            else
            {
                // Leaving history mode shows the toggle again but does not restore its earlier
                // checked state.
                btnAutoX.Visibility = Visibility.Visible;
            }

            // All eight trends get the flag, hidden ones included.
            for (int p = 0; p < trends.Length; p++)
            {
                trends[p].IsHistoryWave = history;
            }
        }

        /// <summary>
        /// Applies only to the focused trend and does nothing when no trend has focus.
        /// </summary>
        public void UpdateCursor(long cursorA, long cursorB)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].UpdateCursor(cursorA, cursorB);
            }
        }

        /// <summary>
        /// Only visible trends receive the new update mode.
        /// </summary>
        public void SetUpdateMode(UpdateMode mode)
        {
            for (int p = 0; p < trends.Length; p++)
            {
                if (trends[p].Visibility == Visibility.Visible)
                {
                    trends[p].SetUpdateMode(mode);
                }
            }
        }
        
        /// <summary>
        /// Redraws alarms and data over startNo..endNo on every visible trend.
        /// </summary>
        public void DrawAlarmAndData(int trendIndex, long startNo, long endNo)
        {
            for (int m = 0; m < trends.Length; m++)
            {
                if (trends[m].Visibility == Visibility.Visible) 
                {
                    trends[m].DrawAlarmAndData(startNo, endNo);
                }
            }
        }

        /// <summary>
        /// Redraws alarms and data over startNo..endNo on every visible trend, for callers that
        /// hold a trend reference.
        /// </summary>
        public void DrawAlarmAndData(WTrendControl trend, long startNo, long endNo)
        {
            for (int m = 0; m < trends.Length; m++)
            {
                if (trends[m].Visibility == Visibility.Visible)
                {
                    trends[m].DrawAlarmAndData(startNo, endNo);
                }
            }
        }


        /// <summary>
        /// Forwards a trend's new view range, with its index, to the host's RangeChangedEvent.
        /// Nothing happens when no handler is set.
        /// </summary>
        public void OnViewRangeChanged(object sender, long rangeA, long rangeB, int trendIndex)
        {
            if (RangeChangedEvent != null)
            {
                RangeChangedEvent(sender, rangeA, rangeB, trendIndex);
            }
        }

        public void AppendMark(DataMark mark)
        {
            // 무조건 표시
            if (mark.groupMask == -1)
            {
                int i = 0;
                // With groupMask -1, the mark is added to every Visible trend from index 0 upward.
                // Each trend gets its own single-bit mask.
                // For example, if trends 0, 1 and 3 are visible, trends 0, 1 and 3 receive the
                // mark.
                while (i < trends.Length)
                {
                    if (trends[i].Visibility == Visibility.Visible)
                    {
                        var groupMask = ((long)1) << i;
                        trends[i].AppendMark(mark.MarkNo, groupMask, mark.dataNo, mark.label, true);
                    }
                    i++;
                }
            }
            else 
            {
                // Here the mark's own mask is passed on unchanged and visibility is not checked.
                // Example: groupMask 5 (binary 101) has bits 0 and 2, so trends 0 and 2 receive
                // the mark.
                for (int p = 0; p < trends.Length; p++)
                {
                    // Shift binds tighter than &, so this tests (1L << p) & groupMask.
                    if ((((long)1) << p & mark.groupMask) > 0)
                    {
                        trends[p].AppendMark(mark.MarkNo, mark.groupMask, mark.dataNo, mark.label, true);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes marks in start..end from trend groupNo, but only when that index is in range and
        /// the trend is visible.
        /// </summary>
        public void DeleteMark(int monitorGroupNo, int groupNo, long start, long end)
        {
            if (groupNo >= 0 && groupNo < trends.Length && trends[groupNo].Visibility == Visibility.Visible)
            {
                trends[groupNo].DeleteMark(start, end);
            }
        }

        public void SetAlarmAckEnable(bool enable)
        {
            btnAlarmAck.IsEnabled = enable;
        }

        public void SetAppendMarkEnable(bool enable)
        {
            // The add-mark button and its type selector are enabled or disabled together.
            btnAddMark.IsEnabled = enable;
            btnSelectMarkType.IsEnabled= enable;
        }

        public void SetDeleteMarkEnable(bool enable)
        {
            btnDeleteMark.IsEnabled = enable;
        }

        /// <summary>
        /// Both outputs are -1 when no trend has focus. Callers treat a negative cursor A as "no
        /// cursor" and fall back to the latest data number.
        /// </summary>
        public void GetCursor(out long cursorA, out long cursorB)
        {
            cursorA = -1;
            cursorB = -1;
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].GetCursor(out cursorA, out cursorB);
            }
        }

        /// <summary>
        /// The first call creates and opens the player. Later calls stop it first; in WPF, Stop
        /// resets the position to the start, so each call plays the sound from the beginning.
        /// </summary>
        public void PlayAlarmSound()
        {
            if (alarmSoundPlayer == null)
            {
                CreateAlarmSoundPlayer();
            }
            else
            {
                alarmSoundPlayer.Stop();
            }
            alarmSoundPlayer.Play();
        }

        public void StopAlarmSound()
        {
            if (alarmSoundPlayer != null)
            {
                alarmSoundPlayer.Stop();
            }
        }

        /// <summary>
        /// Runs X auto-zoom on the focused trend only, passing useCursor through.
        /// </summary>
        public void ZoomXAuto(bool useCursor)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].AutoZoomXAxis(useCursor);
            }
        }

        /// <summary>
        /// An out-of-range trendNo is ignored.
        /// </summary>
        public void SetActiveYAxisNo(int trendNo, int waveNo)
        {
            if (trendNo >= 0 && trendNo < trends.Length)
            {
                trends[trendNo].SetActiveWaveNo(waveNo);
            }
        }

        /// <summary>
        /// Deletes any existing file, renders the stacked image from GetImage, and saves it. Any
        /// exception is written to the console and reported as false. Image.Save with only a path
        /// does not choose the format from the extension.
        /// </summary>
        public bool SaveTrendImages(string path, int width = 1280, int height = 600)
        {
            var ret = false;
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                using (var bitmap = GetImage(width, height))
                {
                    bitmap.Save(path);
                }
                ret = true;
            }
            catch (Exception e)
            {                
                Console.WriteLine(e.Message);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Deletes any existing file, then saves the focused trend's print image to path.
        /// Exceptions are written to the console and give false.
        /// </summary>
        public bool SavePrintTrendImages(string path, int width = 1280, int height = 600)
        {
            var ret = false;
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                if(focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
                {
                    using (var bitmap = trends[focusTrendIndex].PrintToImage(0, 0))
                    {
                        bitmap.Save(path);
                    }
                }
                ret = true;
            }
            catch (Exception e)
            {                
                Console.WriteLine(e.Message);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Returns the focused trend's GroupNo, or 0 when no trend has focus.
        /// </summary>
        public int GetActiveGroupNo()
        {
            var groupNo = 0;
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                groupNo = trends[focusTrendIndex].GroupNo;
            }
            return groupNo;
        }

        #region 내부 함수

        /// <summary>
        /// Collects the visible trends in index order and sizes them for the given area.
        /// </summary>
        private void AutoLayoutTrends(int width, int height) 
        {
            var used = new List<UserControl>();
            for (var p = 0; p < trends.Length; p++)
            {
                if (trends[p].Visibility == Visibility.Visible)
                {
                    used.Add(trends[p]);
                }
            }
            AutoLayoutPanels(used.ToArray(), width, height);
        }

        /// <summary>
        /// Same as AutoLayoutTrends, but for the digital panels.
        /// </summary>
        private void AutoLayoutDigitals(int width, int height)
        {
            var used = new List<UserControl>();
            for (var p = 0; p < digitals.Length; p++)
            {
                if (digitals[p].Visibility == Visibility.Visible)
                {
                    used.Add(digitals[p]);
                }
            }
            AutoLayoutPanels(used.ToArray(), width, height);
        }

        /// <summary>
        /// Sizes panels in index order. One to three panels get full width and share the height;
        /// four, six or eight get half width in count/2 rows. Five and seven get half width with
        /// shorter first rows. Sizes are applied only when both are positive.
        /// </summary>
        private void AutoLayoutPanels(UserControl[] panels, int width, int height) 
        {
            var margin = 2;
            if (panels.Length == 5)
            {
                // Five panels: the first three take height/3 and the last two take height/2.
                // Example in 800x600: three panels of 398x198, then two of 398x298.
                var nWidth = width / 2 - margin;
                var nHeight = height / 3 - margin;
                if (nWidth > 0 && nHeight > 0)
                {
                    for (int p = 0; p < 3; p++)
                    { 
                        panels[p].Width = nWidth;
                        panels[p].Height = nHeight;
                    }
                }
                nHeight = height / 2 - margin;
                if (nWidth > 0 && nHeight > 0)
                {
                    for (int p = 3; p < 5; p++)
                    {
                        panels[p].Width = nWidth;
                        panels[p].Height = nHeight;
                    }
                }
            }
            else if (panels.Length == 7)
            {
                // Seven panels: the first four take height/4 and the last three take height/3.
                // Example in 800x600: four panels of 398x148, then three of 398x198.
                var nWidth = width / 2 - margin;
                var nHeight = height / 4 - margin;
                if (nWidth > 0 && nHeight > 0)
                {
                    for (int p = 0; p < 4; p++)
                    {
                        panels[p].Width = nWidth;
                        panels[p].Height = nHeight;
                    }
                }
                nHeight = height / 3 - margin;
                if (nWidth > 0 && nHeight > 0)
                {
                    for (int p = 4; p < 7; p++)
                    {
                        panels[p].Width = nWidth;
                        panels[p].Height = nHeight;
                    }
                }
            }
            else
            {
                // Example in 800x600: two panels give 798x298 each, and six panels give 398x198
                // each (600/3 - 2). Any other count, such as 0, leaves nHeight at 0, so the guard
                // below sets nothing.
                var nWidth = width - margin;
                var nHeight = 0;

                if (panels.Length == 1 || panels.Length ==2 || panels.Length==3)
                {
                    nHeight = height / panels.Length - margin;
                }
                else if (panels.Length == 4 || panels.Length == 6 || panels.Length == 8)
                {
                    nWidth = width / 2 - margin;
                    nHeight = height / (panels.Length / 2) - margin;
                }

                // Integer division in a small control can make a size zero or negative. In that
                // case the panels keep their old sizes.
                if (nWidth > 0 && nHeight > 0)
                {
                    foreach (var panel in panels)
                    { 
                        panel.Width = nWidth;
                        panel.Height = nHeight;
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the size-changed handler with null args. That handler only reads ActualWidth and
        /// ActualHeight, so this can force a layout after visibility changes.
        /// </summary>
        public void AutoLayout()
        {
            UserControl_SizeChanged(this, null);
        }

        /// <summary>
        /// Stacks the visible trends vertically. Each is printed at full width and at bmHeight
        /// divided by the number of visible trends. Example: 1280x600 with three visible trends
        /// gives 1280x200 strips at y 0, 200 and 400. Rows left over by integer division stay
        /// unpainted at the bottom. The caller owns the returned bitmap.
        /// </summary>
        public Image GetImage(int bmWidth, int bmHeight)
        {
            var count = 0;
            for (int p = 0; p < trends.Length; p++)
            {
                if (trends[p].Visibility == Visibility.Visible) count++;
            }

            var imgWidth = bmWidth;
            var imgHeight = bmHeight / count;


            Image bitmap = new System.Drawing.Bitmap(bmWidth, bmHeight);
            using (System.Drawing.Graphics gc = System.Drawing.Graphics.FromImage(bitmap))
            {
                var index = 0;
                for (int p = 0; p < trends.Length; p++)
                {
                    if (trends[p].Visibility == Visibility.Visible)
                    {
                        var image = trends[p].PrintToImage(imgWidth, imgHeight);
                        gc.DrawImage(image, 0, imgHeight * index, imgWidth, imgHeight);
                        index++;
                    }
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Composes the trends at their on-screen positions. Each trend's GetImage is drawn at its
        /// offset inside trendPanel and scaled to its actual size, so the bitmap needs trendPanel's
        /// size to hold them all.
        /// </summary>
        public Image MakeImage(int bmWidth, int bmHeight)
        {
            Image bitmap = new System.Drawing.Bitmap(bmWidth, bmHeight);
            using (System.Drawing.Graphics gc = System.Drawing.Graphics.FromImage(bitmap))
            {
                for (int p = 0; p < trends.Length; p++)
                {
                    if (trends[p].Visibility == Visibility.Visible)
                    {
                        var trend = trends[p];
                        var image = trend.GetImage();
                        var pt = trend.TranslatePoint(new Point(0, 0), trendPanel);
                        var width = (int) trend.ActualWidth;
                        var height = (int) trend.ActualHeight;
                        gc.DrawImage(image, (float) pt.X, (float)pt.Y, (float)width, (float)height);
                    }
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Like MakeImage, but each trend renders a range image at its actual size before it is
        /// drawn at its offset within trendPanel.
        /// </summary>
        public Image MakeRangeImage(int bmWidth, int bmHeight)
        {
            Image bitmap = new System.Drawing.Bitmap(bmWidth, bmHeight);
            using (System.Drawing.Graphics gc = System.Drawing.Graphics.FromImage(bitmap))
            {
                for (int p = 0; p < trends.Length; p++)
                {
                    if (trends[p].Visibility == Visibility.Visible)
                    {
                        var trend = trends[p];
                        var pt = trend.TranslatePoint(new Point(0, 0), trendPanel);
                        var width = (int)trend.ActualWidth;
                        var height = (int)trend.ActualHeight;
                        var image = trend.PrintToRangeImage(width, height);
                        gc.DrawImage(image, (float)pt.X, (float)pt.Y, width, height);
                    }
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Applied to all eight trends, hidden ones included; the same holds for SetMaxScale and
        /// ShowAlarm.
        /// </summary>
        public void SetMinScale(int scale)
        {
            for (int p = 0; p < trends.Length; p++)
            {
                trends[p].SetMinScale(scale);
            }
        }

        public void SetMaxScale(int scale)
        {
            for (int p = 0; p < trends.Length; p++)
            {
                trends[p].SetMaxScale(scale);
            }
        }

        public void ShowAlarm(bool show)
        {
            for (int p = 0; p < trends.Length; p++)
            {
                trends[p].ShowAlarm(show);
            }
        }

        /// <summary>
        /// Only shows or hides the two view-switch buttons; the panel in view does not change.
        /// </summary>
        public void ShowDigitalMonitor(bool show)
        {
            if (show)
            {
                btnShowDigital.Visibility = Visibility.Visible;
                btnShowTrend.Visibility = Visibility.Visible;
            }
            else 
            {
                btnShowDigital.Visibility = Visibility.Collapsed;
                btnShowTrend.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Forces the trend view and shows all trend tools the way ShowTrend does. It also hides
        /// both switch buttons and the minimize button and shows maximize. Unlike ShowTrend, it
        /// leaves IsTrend and the switch buttons' checked state as they were and raises no
        /// ShowTrendEvent.
        /// </summary>
        public void DisableDigitalMonitor()
        {
            this.trendPanel.Visibility = Visibility.Visible;
            this.digitalPanel.Visibility = Visibility.Collapsed;
            
            this.btnLinkCursor.Visibility = Visibility.Visible;
            this.btnZoomIn.Visibility = Visibility.Visible;
            this.btnZoomOut.Visibility = Visibility.Visible;
            this.btnZoomAuto.Visibility = Visibility.Visible;
            this.btnZoomAutoFull.Visibility = Visibility.Visible;
            this.btnAutoX.Visibility = Visibility.Visible;
            this.btnZoomInY.Visibility = Visibility.Visible;
            this.btnZoomOutY.Visibility = Visibility.Visible;
            this.btnAutoY.Visibility = Visibility.Visible;
            this.btnZoneFull.Visibility = Visibility.Visible;
            this.btnZoneSlide.Visibility = Visibility.Visible;
            this.btnZoneAuto.Visibility = Visibility.Visible;
            this.btnZoneUser.Visibility = Visibility.Visible;
            this.btnLineSmall.Visibility = Visibility.Visible;
            this.btnLineNormal.Visibility = Visibility.Visible;
            this.btnLineBig.Visibility = Visibility.Visible;
            this.btnEraseCursor.Visibility = Visibility.Visible;
            this.btnCursorValue.Visibility = Visibility.Visible;
            this.btnClipY.Visibility = Visibility.Visible;
            this.btnAddMark.Visibility = Visibility.Visible;
            this.btnSelectMarkType.Visibility = Visibility.Visible;
            this.btnDeleteMark.Visibility = Visibility.Visible;
            this.tbMark.Visibility = Visibility.Visible;

            this.btnShowDigital.Visibility = Visibility.Collapsed;
            this.btnShowTrend.Visibility = Visibility.Collapsed;
            this.btnMinimizePanel.Visibility = Visibility.Collapsed;
            this.btnMaximizePanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Counts the trends whose Visibility is Visible; collapsed and hidden ones are excluded.
        /// </summary>
        public int GetVisibleTrendNum()
        {
            return trends.ToList().FindAll(t=> t.Visibility == Visibility.Visible ).Count;
        }

        /// <summary>
        /// For every other visible trend whose view range overlaps rangeA..rangeB, redraws that
        /// trend's whole view range. The test is an inclusive overlap: a view of 100..200 overlaps
        /// an update of 200..300 but not one of 201..300.
        /// </summary>
        public void OnTrendDataUpdated(WTrendControl trend, long rangeA, long rangeB)
        {
            foreach (var w in this.trends)
            {
                if (w != trend && w.Visibility == Visibility.Visible)
                {
                    long start, end;
                    w.GetViewRange(out start, out end);
                    if (start <= rangeB && end >= rangeA)
                    {
                        w.DrawAlarmAndData(start, end);
                    }
                }
            }
        }

        #endregion

        #region 이벤트 함수
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The layout height excludes the toolbar. Trends and digitals are both laid out each time,
        /// whichever is in view, so switching views needs no new layout. The args are never read,
        /// which lets AutoLayout pass null.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (ActualWidth > 0 && ActualHeight - panelToolbar01.ActualHeight > 0)
            {
                var width = (int)ActualWidth;
                var height = (int)(ActualHeight - panelToolbar01.ActualHeight);
                AutoLayoutTrends(width, height);
                AutoLayoutDigitals(width, height);
            }
        }

        // 이벤트
        private void OnSelectLineSize(object sender, RoutedEventArgs e)
        {
            // Maps the clicked button to a line size. An unknown source falls back to Small;
            // Normal here is only the starting value.
            TrendLineSize size = TrendLineSize.Normal;

            if (e.Source == btnLineSmall)
            {
                size = TrendLineSize.Small;
            }
            else if (e.Source == btnLineNormal)
            {
                size = TrendLineSize.Normal;
            }
            else if (e.Source == btnLineBig)
            {
                size = TrendLineSize.Big;
            }
            else
            {
                size = TrendLineSize.Small;
            }

            // Applies the size to the visible trends and stores it as an int in the matching group
            // of the shared setting. GetTrendLineSize later reads it from group 0.
            for (int p = 0; p < trends.Length; p++)
            {
                if (trends[p].Visibility == Visibility.Visible)
                {
                    trends[p].SetLineWidth(size);
                    displaySetting.groups[p].lineWidth = (int)size;
                }
            }
            
            // The toggles are set afterwards so exactly one line-size button is checked.
            UpdateLineWidthTool(size);
        }

        private void OnSelectZone(object sender, RoutedEventArgs e)
        {
            // An unknown source falls back to Full.
            TrendZone zone = TrendZone.Full;

            if (e.Source == btnZoneFull)
            {
                zone = TrendZone.Full;
            }
            else if (e.Source == btnZoneSlide)
            {
                zone = TrendZone.Slide;
            }
            else if (e.Source == btnZoneAuto)
            {
                zone = TrendZone.Auto;
            }
            else if (e.Source == btnZoneUser)
            {
                zone = TrendZone.User;
            }
            else
            {
                zone = TrendZone.Full;
            }

            // Visible trends get the zone, and it is stored as an int in their group of the shared
            // setting.
            for (int p = 0; p < trends.Length; p++)
            {
                if (trends[p].Visibility == Visibility.Visible)
                {
                    trends[p].SetYAxisZone(zone);
                    displaySetting.groups[p].zoneMode = (int)zone;
                }
            }
            // The focused trend is given the zone even when it is not visible.
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].SetYAxisZone(zone);
            }

            UpdateZoneTypeTool(zone);
        }

        private void OnZoomIn(object sender, RoutedEventArgs e)
        {
            // Zooming in and out acts on the focused trend only.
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
        /// Not handled here: this raises AutoZoomEvent with true, while OnZoomAutoFull raises it
        /// with false. The host decides what each flag does.
        /// </summary>
        private void OnZoomAuto(object sender, RoutedEventArgs e)
        {
            if (AutoZoomEvent != null)
            {
                AutoZoomEvent(sender, true);
            }
        }

        private void OnZoomAutoFull(object sender, RoutedEventArgs e)
        {
            if (AutoZoomEvent != null)
            {
                AutoZoomEvent(sender, false);
            }
        }

        private void OnZoomInY(object sender, RoutedEventArgs e)
        {
            // Y zoom in and out also act on the focused trend only.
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

        // 마크 AppendMark 버튼 추가 시
        private void OnSelectMarkType(object sender, RoutedEventArgs e)
        {
            // Opens the popup of mark types; OnSelectMarkClick closes it again.
            popupMarkType.IsOpen = true;
        }

        /// <summary>
        /// Clones the clicked popup button through a XAML save and parse, so its content can move
        /// to btnAddMark without leaving the popup; a WPF element can have only one parent. The tag
        /// and tooltip are copied so the add-mark button repeats this mark type, and a mark is
        /// added at once.
        /// </summary>
        private void OnSelectMarkClick(object sender, RoutedEventArgs e)
        {
            var xaml = System.Windows.Markup.XamlWriter.Save(sender as Button);
            var button = System.Windows.Markup.XamlReader.Parse(xaml) as Button;
            btnAddMark.ToolTip = button.ToolTip;
            btnAddMark.Tag = button.Tag;
            var content = button.Content;
            // Clearing the clone's content detaches it from the clone before btnAddMark takes it.
            button.SetValue(ContentPresenter.ContentProperty, null);
            btnAddMark.Content = content;
            OnAddSelectedTypeMark(btnAddMark, e);
            popupMarkType.IsOpen = false;
            // Marks the click as handled so it stops bubbling.
            e.Handled = true;
        }


        /// <summary>
        /// Dispatches on the Tag string that OnSelectMarkClick copied. A null Tag means a plain
        /// text mark, and an unknown Tag does nothing.
        /// </summary>
        private void OnAddSelectedTypeMark(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button.Tag != null)
            {
                if (button.Tag.ToString() == "OnAddMark")
                {
                    OnAddMark(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkAll")
                {
                    OnAddMarkAll(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkSingle")
                {
                    OnAddMarkSingle(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkRange")
                {
                    OnAddMarkRange(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkVertical")
                {
                    OnAddMarkVertical(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkChannel")
                {
                    OnAddMarkChannel(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkImage")
                {
                    OnAddMarkImage(sender, e);
                }
            }
            else
            {
                OnAddMark(sender, e);
            }
        }


        /// <summary>
        /// Needs a focused trend and non-empty text. With no cursor A, the mark goes at
        /// dataProvider.NextNo - 1; for example, NextNo 500 places it at data number 499. This only
        /// raises AppendMarkEvent and draws nothing itself.
        /// </summary>
        private void OnAddMark(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length && tbMark.Text.Length > 0)
            {
                // The mask selects only the focused trend; for example, focus 3 gives 8 (binary
                // 1000).
                var groupMask = ((long)1) << focusTrendIndex;
                GetCursor(out long cursorA, out long cursorB);
                if (cursorA < 0)
                {
                    cursorA = dataProvider.NextNo - 1;
                }

                if (AppendMarkEvent != null)
                {
                    AppendMarkEvent(this, 0, cursorA, groupMask, tbMark.Text);
                }
            }
        }

        /// <summary>
        /// Sends one request per visible trend, each with that trend's own cursor A (or NextNo - 1)
        /// and a single-bit mask. Marks on different trends may therefore land on different data
        /// numbers.
        /// </summary>
        private void OnAddMarkAll(object sender, RoutedEventArgs e)
        {
            if (tbMark.Text.Length > 0)
            {
                for (int trendIndex = 0; trendIndex < trends.Length; trendIndex++)
                {
                    if (trends[trendIndex].Visibility == Visibility.Visible)
                    {
                        trends[trendIndex].GetCursor(out long cursorA, out long cursorB);
                        if (cursorA < 0)
                        {
                            cursorA = dataProvider.NextNo - 1;
                        }

                        var groupMask = ((long)1) << trendIndex;

                        if (AppendMarkEvent != null)
                        {
                            AppendMarkEvent(this, 0, cursorA, groupMask, tbMark.Text);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// If the focused group does not use the remembered static wave number, it is replaced by
        /// the group's first in-use wave, or by 0 when none is in use. Example: in-use waves 2 and
        /// 5 with stcWaveNo 0 give wave 2. Unlike OnAddMark, empty text is allowed here.
        /// </summary>
        private void OnAddMarkSingle(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                var availableWaves = displaySetting.groups[focusTrendIndex].waves.ToList().FindAll(item => item.use).Select(item => item.index).ToList();
                if( !availableWaves.Exists(item => item == MarkNoteSettingPanel.stcWaveNo))
                {
                    MarkNoteSettingPanel.stcWaveNo = availableWaves.Count > 0 ? availableWaves[0] : 0;
                }

                var waveNo = MarkNoteSettingPanel.stcWaveNo;
                // Both base values start at 10 and are carried inside the note parameters.
                var baseXaml = 10;
                var baseYaml = 10;
                var text = tbMark.Text;
                // The display flags come from the static defaults that OnChangeMarkNote updates
                // after an edit.
                var showChNo = MarkNoteSettingPanel.stcShowChNo;
                var showChName = MarkNoteSettingPanel.stcShowChName;
                var showValue = MarkNoteSettingPanel.stcShowValue;
                var showTime = MarkNoteSettingPanel.stcShowTime;

                var groupMask = ((long)1) << focusTrendIndex;
                GetCursor(out long cursorA, out long cursorB);
                if (cursorA < 0)
                {
                    cursorA = dataProvider.NextNo - 1;
                }
                
                var markNoteParam = DataMarkHelper.MakeMarkNoteParam(waveNo, baseXaml, baseYaml, text, showChNo, showChName, showValue, showTime);
                if (AppendMarkEvent != null)
                {
                    AppendMarkEvent(this, 0, cursorA, groupMask, markNoteParam);
                }
            }
        }

        /// <summary>
        /// Needs both cursors. Cursor A is passed as the data number and cursor B goes inside the
        /// parameter string, so nothing happens when either is missing. The thickness of 0.5 and
        /// both diff flags are fixed.
        /// </summary>
        private void OnAddMarkRange(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length )
            {
                var text = tbMark.Text;
                var thick = 0.5;
                var showDiffInfo = true;
                var showDiffTime = true;

                var groupMask = ((long)1) << focusTrendIndex;
                GetCursor(out long cursorA, out long cursorB);
                if (cursorA >= 0 && cursorB >= 0)
                {
                    var markCursorParam = DataMarkHelper.MakeMarkCursorParam(cursorB, text, thick, showDiffInfo, showDiffTime);
                    if (AppendMarkEvent != null)
                    {
                        AppendMarkEvent(this, 0, cursorA, groupMask, markCursorParam);
                    }
                }
            }
        }

        /// <summary>
        /// Receives MarkActivated from every trend and opens the settings dialog that matches the
        /// mark's runtime type. A null sender or any other type does nothing.
        /// </summary>
        private void OnSettingMark(object sender, EventArgs e)
        {
            if (sender != null)
            {
                if(sender is Mark)
                {
                    OnChangeMark(sender as Mark);
                }
                else if(sender is MarkNote)
                {
                    OnChangeMarkNote(sender as MarkNote);
                }
                else if(sender is MarkCursor)
                {
                    OnChangeMarkCursor(sender as MarkCursor);
                }
                else if(sender is MarkVertical)
                {
                    OnChangeMarkVertical(sender as MarkVertical);
                }
                else if (sender is MarkChannel)
                {
                    OnChangeMarkChannel(sender as MarkChannel);
                }
                else if (sender is MarkImage)
                {
                    OnChangeMarkImage(sender as MarkImage);
                }
            }
            
        }
        /// <summary>
        /// If the stored parameter does not parse, the raw string is used as the text, with time
        /// and lock off. The dialog callback copies the panel values into locals. The mark is
        /// rebuilt and sent to the trends only when OK is pressed and some value differs.
        /// </summary>
        private void OnChangeMark(Mark mark)
        {
            var markParam = string.Empty;
            var changeText = "";
            var showTime = false;
            var changeShowTime = false;
            var lockMark = false;
            var changeLockMark = false;

            if (!DataMarkHelper.TryParseMarkParam( mark.Param, out markParam, out showTime, out lockMark))
            {
                markParam = mark.Param;
                showTime = false;
                lockMark = false;
            }

            var panel = new MarkSettingPanel(markParam, showTime, lockMark);
            var dialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, Properties.Resource.IDS_MarkSetting, true, panel
                , (sender0) => {
                changeText = panel.text;
                changeShowTime = panel.showTime;
                changeLockMark = panel.lockMark;
                return true;
            })
            {
                Width = 500, Height = 160,   
            };
            var result = dialog.ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                if (markParam != changeText || showTime != changeShowTime || lockMark != changeLockMark )
                {
                    var markNoteParam = DataMarkHelper.MakeMarkParam(changeText, changeShowTime, changeLockMark);
                    // Passes the mark's own data number, so an edit never moves the mark.
                    UpdateMark(mark, mark.DataNo, markNoteParam);
                }
            }

        }

        /// <summary>
        /// A parameter that does not parse opens no dialog. The wave choices come from the in-use
        /// waves of the currently focused group, so a valid focus index is needed here.
        /// </summary>
        private void OnChangeMarkNote(MarkNote markNote)
        {
            var changeWaveNo = 0;
            var waveNo = 0;
            var baseXaml = 0;
            var baseYaml = 0;
            var changeText = "";      
            var changeShowChNo = true;
            var changeShowChName = true;
            var changeShowValue = true;
            var changeShowTime = true;
            string text = null;
            bool showChNo = false, showChName = false, showValue = false, showTime = false;
            
            if (DataMarkHelper.TryParseMarkNoteParam( markNote.Param, out waveNo, out baseXaml, out baseYaml, out text
                , out showChNo, out showChName, out showValue , out showTime ))
            {
                var waves = displaySetting.groups[focusTrendIndex].waves.ToList().FindAll(item => item.use);

                var panel = new MarkNoteSettingPanel(dataProvider.Tags, waves, waveNo, text, showChNo, showChName, showValue, showTime);
                var dialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, Properties.Resource.IDS_SingleMarkSetting, true, panel
                    , (sender0) =>
                    {
                        changeWaveNo = panel.waveSettingDisp.index;
                        changeText = panel.text;
                        changeShowChNo = panel.showChNo;
                        changeShowChName = panel.showChName;
                        changeShowValue = panel.showValue;
                        changeShowTime = panel.showTime;
                        return true;
                    })
                {
                    Width = 500,
                    Height = 280,   
                };
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value == true)
                {
                    // When something changed, the chosen wave and flags also become the static
                    // defaults for the next new single mark.
                    if (waveNo != changeWaveNo || text != changeText || showChNo != changeShowChNo || showChName != changeShowChName || showValue != changeShowValue || showTime != changeShowTime)
                    {
                        MarkNoteSettingPanel.stcWaveNo = changeWaveNo;
                        MarkNoteSettingPanel.stcShowChNo = changeShowChNo;
                        MarkNoteSettingPanel.stcShowChName = changeShowChName;
                        MarkNoteSettingPanel.stcShowValue = changeShowValue;
                        MarkNoteSettingPanel.stcShowTime = changeShowTime;

                        // The base offsets are written back as parsed, so editing does not move
                        // the note.
                        var markNoteParam = DataMarkHelper.MakeMarkNoteParam(changeWaveNo, baseXaml, baseYaml, changeText, changeShowChNo, changeShowChName, changeShowValue, changeShowTime);
                        UpdateMark(markNote, markNote.DataNo, markNoteParam);
                    }
                }

            }
        }

        /// <summary>
        /// The first parsed value and the thickness are written back unchanged; only the text and
        /// the two diff flags can be edited.
        /// </summary>
        private void OnChangeMarkCursor(MarkCursor markCursor)
        {
            var changeText = "";
            var changeShowDiffInfo = true;
            var changeShowDiffTime = true;
            if (DataMarkHelper.TryParseMarkCursorParam( markCursor.Param, out var showTime, out var text, out var thick, out var showDiffInfo, out var showDiffTime))
            {
                var panel = new MarkCursorSettingPanel(text, showDiffInfo, showDiffTime);
                var dialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, Properties.Resource.IDS_RangeMarkSetting, true, panel
                    , (sender0) => {
                        changeText = panel.text;
                        changeShowDiffInfo = panel.showDiffInfo;
                        changeShowDiffTime = panel.showDiffTime;
                        return true;
                    })
                {
                    Width = 500, Height = 200,   
                };
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value == true)
                {
                    if (text != changeText || showDiffInfo != changeShowDiffInfo || showDiffTime != changeShowDiffTime)
                    {
                        var markCursorParam = DataMarkHelper.MakeMarkCursorParam(showTime, changeText, thick, changeShowDiffInfo, changeShowDiffTime);
                        UpdateMark(markCursor, markCursor.DataNo, markCursorParam);
                    }
                }

            }
        }

        /// <summary>
        /// Chooses the wave the same way as OnAddMarkSingle. yMin and yMax start from the focused
        /// trend's displayed Y range for that wave. Unlike most other add paths, focusTrendIndex
        /// rather than 0 is passed as the second event argument.
        /// </summary>
        private void OnAddMarkVertical(object sender, RoutedEventArgs e)
        {
            if(focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                var availableWaves = displaySetting.groups[focusTrendIndex].waves.ToList().FindAll(item => item.use).Select(item => item.index).ToList();
                if (!availableWaves.Exists(item => item == MarkVerticalSettingPanel.stcWaveNo))
                {
                    MarkVerticalSettingPanel.stcWaveNo = availableWaves.Count > 0 ? availableWaves[0] : 0;
                }

                var waveNo = MarkVerticalSettingPanel.stcWaveNo;
                var yMin = 0.0;
                var yMax = 0.0;
                var text = tbMark.Text;
                var showDiffInfo = true;

                var groupMask = ((long)1) << focusTrendIndex;
                GetCursor(out long cursorA, out long cursorB);
                if (cursorA < 0)
                {
                    cursorA = dataProvider.NextNo - 1;
                }

                GetMarkVerticalInitValue(trends[focusTrendIndex], waveNo, out yMin, out yMax);

                var markVerticalParam = DataMarkHelper.MakeMarkVerticalParam(waveNo, yMin, yMax, text, showDiffInfo);
                if (AppendMarkEvent != null)
                {
                    AppendMarkEvent(this, focusTrendIndex, cursorA, groupMask, markVerticalParam);
                }
            }
        }

        /// <summary>
        /// Reads the wave's displayed Y range and lets DataMarkHelper derive the mark's range from
        /// it.
        /// </summary>
        private void GetMarkVerticalInitValue(WTrendControl trend, int waveNo, out double yMin, out double yMax) 
        {
            trend.GetYAxisDisplayRange(waveNo, out double yDispMin, out double yDispMax);
            DataMarkHelper.CalcMarkVerticalValueRange(yDispMin, yDispMax, out yMin, out yMax);
        }

        /// <summary>
        /// yMin and yMax are kept as parsed; only the wave, text and diff flag can change. A
        /// changed wave also becomes the default for new vertical marks. The wave list comes from
        /// the focused group.
        /// </summary>
        private void OnChangeMarkVertical(MarkVertical markVertical)
        {
            if ( DataMarkHelper.TryParseMarkVerticalParam( markVertical.Param, out var waveNo, out var yMin, out var yMax, out var text, out var showDiffInfo))
            {
                var waves = displaySetting.groups[focusTrendIndex].waves.ToList().FindAll(item => item.use);

                var panel = new MarkVerticalSettingPanel(dataProvider.Tags, waves, waveNo, text, showDiffInfo);
                var changeText = "";
                var changeShowDiff = true;
                var changeWaveNo = 0;
                
                var dialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, Properties.Resource.IDS_VerticalMarkSetting, true, panel
                    , (sender0) => {
                        changeWaveNo = panel.waveSettingDisp.index;
                        changeText = panel.text;
                        changeShowDiff = panel.showDiffInfo;
                        return true;
                    })
                {
                    Width = 500, Height = 200,   
                };
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value == true)
                {
                    if (waveNo != changeWaveNo || text != changeText || showDiffInfo != changeShowDiff)
                    {
                        MarkVerticalSettingPanel.stcWaveNo = changeWaveNo;

                        var markVerticalParam = DataMarkHelper.MakeMarkVerticalParam(changeWaveNo, yMin, yMax, changeText, changeShowDiff);
                        UpdateMark(markVertical, markVertical.DataNo, markVerticalParam);
                    }
                }

            }
        }

        /// <summary>
        /// Needs cursor A, with no fallback to the latest data. Starts with empty channel and
        /// colour lists, and only the first show flag turned on.
        /// </summary>
        private void OnAddMarkChannel(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                var groupMask = ((long)1) << focusTrendIndex;
                GetCursor(out long cursorA, out long cursorB);
                if (cursorA >= 0)
                {
                    var chNos = new List<int>();
                    var colors = new List<int>();
                    var markChannelParam = DataMarkHelper.MakeMarkChannelParam(chNos, colors, true, false, false);
                    if (AppendMarkEvent != null)
                    {
                        AppendMarkEvent(this, 0, cursorA, groupMask, markChannelParam);
                    }
                }
            }
        }

        /// <summary>
        /// The channel and colour lists pass through unchanged. Only the three show flags are
        /// edited, and changed flags become the static defaults on MarkChannelSettingPanel.
        /// </summary>
        private void OnChangeMarkChannel(MarkChannel markChannel)
        {
            var changeShowChNo = true;
            var changeShowChName = true;
            var changeShowValue = true;
            List<int> chNos = null, colors = null; bool showChNo = false, showChName = false, showValue = false;
            if ( DataMarkHelper.TryParseMarkChannelParam( markChannel.Param, ref chNos, ref colors, ref showChNo, ref showChName, ref showValue ))
            {
                var panel = new MarkChannelSettingPanel(showChNo, showChName, showValue);
                var dialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, Properties.Resource.IDS_ChannelMarkSetting, true, panel
                    , (sender0) => {
                        changeShowChNo = panel.showChNo;
                        changeShowChName = panel.showChName;
                        changeShowValue = panel.showValue;
                        return true;
                    })
                {
                    Width = 550, Height = 160,   
                };
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value == true)
                {
                    if (showChNo != changeShowChNo || showChName != changeShowChName || showValue != changeShowValue )
                    {
                        MarkChannelSettingPanel.stcShowChNo = changeShowChNo;
                        MarkChannelSettingPanel.stcShowChName = changeShowChName;
                        MarkChannelSettingPanel.stcShowValue = changeShowValue;

                        var markChannelParam = DataMarkHelper.MakeMarkChannelParam(chNos, colors, changeShowChNo, changeShowChName, changeShowValue);
                        UpdateMark(markChannel, markChannel.DataNo, markChannelParam);
                    }
                }

            }
        }


        /// <summary>
        /// Forwards a trend's mark value change to the host unchanged.
        /// </summary>
        private void OnMarkValueChanged(object sender, EventArgs e)
        {
            if (MarkValueChanged != null)
            {
                MarkValueChanged(sender, e);
            }
        }

        /// <summary>
        /// Asks for an image file, then has the host save it under a name built from cursor A,
        /// focusTrendIndex + 1 (focus 0 gives 1) and the data provider. The mark is requested only
        /// when saving returns true; otherwise a failure message is shown. A missing SaveImageFunc
        /// counts as failure, because null == true is false.
        /// </summary>
        private void OnAddMarkImage(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                var openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = Properties.Resource.IDS_ImageFileFilter;
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var text = tbMark.Text;
                    var groupMask = ((long)1) << focusTrendIndex;
                    GetCursor(out long cursorA, out long cursorB);
                    if (cursorA < 0)
                    {
                        cursorA = dataProvider.NextNo - 1;
                    }
                    var markImageParam = DataMarkHelper.MakeMarkImageParam(text, 1, 0, 0, 0, 0, lockRatio: true);
                    var saveFileName = DataMarkHelper.MakeMarkImageFileSuffixName(cursorA, 0, focusTrendIndex + 1, dataProvider);
                    if( SaveImageFunc?.Invoke(openFileDialog.FileName, saveFileName) == true)
                    {
                        AppendMarkEvent?.Invoke(this, focusTrendIndex, cursorA, groupMask, markImageParam);
                    }
                    else
                    {
                        MessageBox.Show(MelviRix.Platform.Properties.Resource.IDS_SaveImageFileFailed);
                    }
                }
            }
        }

        /// <summary>
        /// Returns without a dialog when the mark has no image. A stored width and height that are
        /// both above zero mean a custom size; otherwise the panel starts at the image's own size.
        /// </summary>
        private void OnChangeMarkImage(MarkImage markImage)
        {
            var img = markImage.GetImage();
            if (img != null)
            {
                var panel = new WImagePanel(img);

                {
                    panel.IsLockRatio = markImage.ShowBmpRatio;
                }
                
                {
                    panel.IsCustomSize = markImage.ShowBmpWidth > 0 && markImage.ShowBmpHeight > 0? true: false;
                }

                panel.BmpX = markImage.ShowBmpX;
                panel.BmpY = markImage.ShowBmpY;
                if (panel.IsCustomSize)
                {
                    panel.BmpWidth = markImage.ShowBmpWidth;
                    panel.BmpHeight = markImage.ShowBmpHeight;
                }
                else
                {
                    panel.BmpWidth = img.Width;
                    panel.BmpHeight = img.Height;
                }

                // No callback is passed; the panel's properties are read after the dialog closes.
                // Unlike the other edit dialogs, OK updates the mark even when nothing changed.
                var dialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, Properties.Resource.IDS_ImageMark, true, panel, null)
                {
                    Width = 620, Height = 582,   
                };
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value == true)
                {
                    // Width and height are saved only when a custom size is on and positive,
                    // otherwise 0 and 0. When read again, 0 and 0 turn custom size off. The text
                    // and display mode are kept.
                    var bmpWidth = 0;
                    var bmpHeigh = 0;
                    if (panel.IsCustomSize && panel.BmpWidth > 0 && panel.BmpHeight > 0)
                    {
                        bmpWidth = panel.BmpWidth;
                        bmpHeigh = panel.BmpHeight;
                    }
                    
                    var markImageParam = DataMarkHelper.MakeMarkImageParam(markImage.ShowText, markImage.ShowBmpMode, panel.BmpX, panel.BmpY, bmpWidth, bmpHeigh, lockRatio: panel.IsLockRatio);

                    UpdateMark(markImage, markImage.DataNo, markImageParam);
                }
            }
        }

        /// <summary>
        /// Orders the focused trend's two cursors so that start &lt;= end; for example, A 300 and B
        /// 120 give 120..300. The host is then asked to delete marks in that range for the focused
        /// group.
        /// </summary>
        private void OnDeleteMark(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].GetCursor(out long cursorA, out long cursorB);

                long start;
                long end;
                if (cursorA < cursorB)
                {
                    start = cursorA;
                    end = cursorB;
                }
                else
                {
                    start = cursorB;
                    end = cursorA;
                }

                if (DeleteMarkEvent != null)
                {
                    DeleteMarkEvent(this, 0, focusTrendIndex, start, end);
                }
            }
        }

        /// <summary>
        /// Forwards the alarm-ack click to the host.
        /// </summary>
        private void OnAlarmAck(object sender, RoutedEventArgs e)
        {
            if (AlarmAckEvent != null)
            {
                AlarmAckEvent(sender, e);
            }
        }

        /// <summary>
        /// Swaps which of the two panel-size buttons is shown, then notifies the host;
        /// OnMaximizePanel is the mirror image.
        /// </summary>
        private void OnMinimizePanel(object sender, RoutedEventArgs e)
        {
            btnMinimizePanel.Visibility = Visibility.Collapsed;
            btnMaximizePanel.Visibility = Visibility.Visible;

            if (MinimizePanelEvent != null)
            {
                MinimizePanelEvent(sender, e);
            }
        }

        private void OnMaximizePanel(object sender, RoutedEventArgs e)
        {
            btnMinimizePanel.Visibility = Visibility.Visible;
            btnMaximizePanel.Visibility = Visibility.Collapsed;

            if (MaximizePanelEvent != null)
            {
                MaximizePanelEvent(sender, e);
            }
        }

        /// <summary>
        /// Finds the sender's index. A sender that is not one of the trends leaves focus as it was.
        /// The border and TrendFocusChanged update only when the index actually changes.
        /// </summary>
        private void OnTrendFocused(object sender, RoutedEventArgs e)
        {
            var oldIndex = focusTrendIndex;
            for (int p = 0; p < trends.Length; p++)
            {
                if (trends[p] == sender)
                {
                    focusTrendIndex = p;
                    break;
                }
            }

            if (focusTrendIndex != oldIndex)
            {
                ShowFocusTrendBorder();
                if (TrendFocusChanged != null)
                {
                    TrendFocusChanged(this, null);
                }
            }
        }

        /// <summary>
        /// Hides the focused trend's cursors, then raises the host's CursorChangedEvent directly
        /// with -1 for both, the same value GetCursor returns for "none".
        /// </summary>
        private void OnEraseCursor(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                this.trends[focusTrendIndex].HideCursor();

                if (this.CursorChangedEvent != null)
                {
                    CursorChangedEvent(this.trends[focusTrendIndex], -1, -1);
                }
            }
        }

        /// <summary>
        /// Applies the toggle to the visible trends and, when auto is turned on, runs an X
        /// auto-zoom on each at once. The state is stored in the shared setting, and the manual X
        /// zoom buttons are disabled while auto is on.
        /// </summary>
        private void OnAutoX(object sender, RoutedEventArgs e)
        {
            bool isChecked = btnAutoX.IsChecked.Value;
            for (int index = 0; index < trends.Length; index++)
            {
                if (trends[index].Visibility == Visibility.Visible)
                {
                    trends[index].SetZoomAutoMode(isChecked);
                    if (isChecked)
                    {
                        trends[index].AutoZoomXAxis(false);
                    }
                }
            }
            displaySetting.autoX = isChecked;

            IsZoomXEnable = !isChecked;
            OnPropertyChanged("IsZoomXEnable");
        }

        /// <summary>
        /// Like OnAutoX, but only switches the Y auto mode and runs no immediate zoom.
        /// </summary>
        private void OnAutoY(object sender, RoutedEventArgs e)
        {
            bool isChecked = btnAutoY.IsChecked.Value;
            for (int index = 0; index < trends.Length; index++)
            {
                if (trends[index].Visibility == Visibility.Visible)
                {
                    trends[index].SetYZoomAutoMode(isChecked);
                }
            }
            displaySetting.autoY = isChecked;

            IsZoomYEnable = !isChecked;
            OnPropertyChanged("IsZoomYEnable");
        }

        /// <summary>
        /// Writes the flag to every group of the setting, unused groups included, but applies it
        /// only to visible trends.
        /// </summary>
        private void OnCursorValue(object sender, RoutedEventArgs e)
        {
            bool isChecked = btnCursorValue.IsChecked.Value;

            for (int p = 0; p < displaySetting.groups.Length; p++)
            {
                displaySetting.groups[p].showCursorValue = isChecked;
            }
            for (int p = 0; p < trends.Length; p++)
            {
                if (trends[p].Visibility == Visibility.Visible)
                {
                    trends[p].ShowCursorValue(isChecked);
                }
            }
        }

        /// <summary>
        /// Applies the Y clip toggle to the visible trends only; unlike the other toggles, it is
        /// not stored in displaySetting.
        /// </summary>
        private void OnTrendClipY(object sender, RoutedEventArgs e)
        {
            bool isChecked = btnClipY.IsChecked.Value;
            for (int p = 0; p < trends.Length; p++)
            {
                if (trends[p].Visibility == Visibility.Visible)
                {
                    trends[p].SetLimitMode(isChecked);
                }
            }
        }

        /// <summary>
        /// Forwards the detail-settings click to the host.
        /// </summary>
        private void OnSettingClicked(object sender, RoutedEventArgs e)
        {
            if (DetailSettingEvent != null)
            {
                DetailSettingEvent(sender, e);
            }
        }

        /// <summary>
        /// The digital panel becomes Hidden rather than Collapsed, so it keeps its layout space.
        /// IsTrend is set so UpdateData refreshes the trends; all trend tools are shown, the host
        /// is notified, and only the trend switch button is checked.
        /// </summary>
        private void ShowTrend(object sender, RoutedEventArgs e)
        {
            this.trendPanel.Visibility = Visibility.Visible;
            this.digitalPanel.Visibility = Visibility.Hidden;
            IsTrend = true;

            this.btnLinkCursor.Visibility = Visibility.Visible;
            this.btnZoomIn.Visibility = Visibility.Visible;
            this.btnZoomOut.Visibility = Visibility.Visible;
            this.btnZoomAuto.Visibility = Visibility.Visible;
            this.btnZoomAutoFull.Visibility = Visibility.Visible;
            this.btnAutoX.Visibility = Visibility.Visible;
            this.btnZoomInY.Visibility = Visibility.Visible;
            this.btnZoomOutY.Visibility = Visibility.Visible;
            this.btnAutoY.Visibility = Visibility.Visible;
            this.btnZoneFull.Visibility = Visibility.Visible;
            this.btnZoneSlide.Visibility = Visibility.Visible;
            this.btnZoneAuto.Visibility = Visibility.Visible;
            this.btnZoneUser.Visibility = Visibility.Visible;
            this.btnLineSmall.Visibility = Visibility.Visible;
            this.btnLineNormal.Visibility = Visibility.Visible;
            this.btnLineBig.Visibility = Visibility.Visible;
            this.btnEraseCursor.Visibility = Visibility.Visible;
            this.btnCursorValue.Visibility = Visibility.Visible;
            this.btnClipY.Visibility = Visibility.Visible;
            this.btnAddMark.Visibility = Visibility.Visible;
            this.btnSelectMarkType.Visibility = Visibility.Visible;
            this.btnDeleteMark.Visibility = Visibility.Visible;
            this.tbMark.Visibility = Visibility.Visible;

            if (ShowTrendEvent != null)
            {
                ShowTrendEvent(this, null);
            }
            UpdateMonitorTypeButtons(GroupMonitorType.Trend);
        }

        /// <summary>
        /// The mirror of ShowTrend: the trend panel is hidden, IsTrend becomes false, and every
        /// trend tool (zoom, cursor, zone, line and mark controls) is collapsed. Then the host is
        /// notified and only the digital switch button is checked.
        /// </summary>
        public void ShowDigital(object sender, RoutedEventArgs e)
        {
            this.trendPanel.Visibility = Visibility.Hidden;
            this.digitalPanel.Visibility = Visibility.Visible;
            IsTrend = false;

            this.btnLinkCursor.Visibility = Visibility.Collapsed;
            this.btnZoomIn.Visibility = Visibility.Collapsed;
            this.btnZoomOut.Visibility = Visibility.Collapsed;
            this.btnZoomAuto.Visibility = Visibility.Collapsed;
            this.btnZoomAutoFull.Visibility = Visibility.Collapsed;
            this.btnAutoX.Visibility = Visibility.Collapsed;
            this.btnZoomInY.Visibility = Visibility.Collapsed;
            this.btnZoomOutY.Visibility = Visibility.Collapsed;
            this.btnAutoY.Visibility = Visibility.Collapsed;
            this.btnZoneFull.Visibility = Visibility.Collapsed;
            this.btnZoneSlide.Visibility = Visibility.Collapsed;
            this.btnZoneAuto.Visibility = Visibility.Collapsed;
            this.btnZoneUser.Visibility = Visibility.Collapsed;
            this.btnLineSmall.Visibility = Visibility.Collapsed;
            this.btnLineNormal.Visibility = Visibility.Collapsed;
            this.btnLineBig.Visibility = Visibility.Collapsed;
            this.btnEraseCursor.Visibility = Visibility.Collapsed;
            this.btnCursorValue.Visibility = Visibility.Collapsed;
            this.btnClipY.Visibility = Visibility.Collapsed;
            this.btnAddMark.Visibility = Visibility.Collapsed;
            this.btnSelectMarkType.Visibility = Visibility.Collapsed;
            this.btnDeleteMark.Visibility = Visibility.Collapsed;
            this.tbMark.Visibility = Visibility.Collapsed;

            if (ShowDigitalEvent != null)
            {
                ShowDigitalEvent(this, null);
            }
            UpdateMonitorTypeButtons(GroupMonitorType.Digital);
        }
        /// <summary>
        /// Only records the index; a sender that is not found leaves it as it was. No border or
        /// event is used for digital focus.
        /// </summary>
        private void OnDigitalFocused(object sender, RoutedEventArgs e)
        {
            for (int p = 0; p < digitals.Length; p++)
            {
                if (digitals[p] == sender)
                {
                    focusDigitalIndex = p;
                    break;
                }
            }
        }


        /// <summary>
        /// Only stores the state. The linked-cursor handler reads btnLinkCursor directly at each
        /// cursor move.
        /// </summary>
        private void OnTrendLinkCursor(object sender, RoutedEventArgs e)
        {
            displaySetting.isLink = btnLinkCursor.IsChecked.Value;
        }
        #endregion

        #region 내부 함수

        /// <summary>
        /// Clears all eight borders, then colours the focused one with RGB 102, 204, 255. With no
        /// focus, all borders stay transparent.
        /// </summary>
        private void ShowFocusTrendBorder()
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 204, 255));
            foreach (var border in borders)
            {
                border.BorderBrush = Brushes.Transparent;
            }
            if (focusTrendIndex >= 0 && focusTrendIndex < borders.Length)
            {
                borders[focusTrendIndex].BorderBrush = brush;
            }
        }

        /// <summary>
        /// Loads alarm.wav from the application's base directory. When playback ends, the handler
        /// sets the position to 1 ms.
        /// </summary>
        private void CreateAlarmSoundPlayer()
        {
            alarmSoundPlayer = new MediaPlayer();
            string alarmSoundPath = AppDomain.CurrentDomain.BaseDirectory + "alarm.wav";

            alarmSoundPlayer.IsMuted = true;
            alarmSoundPlayer.Open(new Uri(alarmSoundPath));
            alarmSoundPlayer.IsMuted = false;
            alarmSoundPlayer.MediaEnded += (sender, e) =>
            {
                alarmSoundPlayer.Position = TimeSpan.FromMilliseconds(1);
            };
        }

        private void UpdateMark(MarkBase mark, long dataNo, string param)
        {
            // This walks all the trends from index 0. Among the visible trends, only those whose
            // bit is set in mark.Group are updated.
            for (int i = 0; i < trends.Length; i++)
            {
                var groupMask = ((long)1) << i;
                // Example: a mark.Group of 6 (binary 110) updates trends 1 and 2, as long as they
                // are visible.
                if ((mark.Group & groupMask) > 0 && trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].UpdateMark(mark, dataNo, param);
                }
            }
        }

        /// <summary>
        /// Reads group 0 of displaySetting, so it needs the setting from Setup with at least one
        /// group.
        /// </summary>
        private void UpdateToolBar()
        {
            UpdateZoneTypeTool(GetSelectedZoneType());

            UpdateLineWidthTool(GetTrendLineSize());
        }

        private void UpdateZoneTypeTool(TrendZone zone)
        {
            // For the four known zones, exactly one zone toggle ends up checked.
            this.btnZoneFull.IsChecked = (zone == TrendZone.Full);
            this.btnZoneSlide.IsChecked = (zone == TrendZone.Slide);
            this.btnZoneAuto.IsChecked = (zone == TrendZone.Auto);
            this.btnZoneUser.IsChecked = (zone == TrendZone.User);
        }

        private void UpdateLineWidthTool(TrendLineSize size)
        {
            this.btnLineSmall.IsChecked = (size == TrendLineSize.Small);
            this.btnLineNormal.IsChecked = (size == TrendLineSize.Normal);
            this.btnLineBig.IsChecked = (size == TrendLineSize.Big);
        }

        /// <summary>
        /// Sets the toggles and the zoom-enable flags without running OnAutoX, so the trends
        /// themselves are not changed.
        /// </summary>
        private void UpdateAutoZoomButtons(bool autoZoomX, bool autoZoomY)
        {
            this.btnAutoX.IsChecked = autoZoomX;
            this.btnAutoY.IsChecked = autoZoomY;
            IsZoomXEnable = !autoZoomX;
            IsZoomYEnable = !autoZoomY;
            OnPropertyChanged("IsZoomXEnable");
            OnPropertyChanged("IsZoomYEnable");
        }
        private void UpdateMonitorTypeButtons(GroupMonitorType monitorType)
        {
            // Keeps exactly one of the two view-switch toggles checked.
            this.btnShowTrend.IsChecked = (monitorType == GroupMonitorType.Trend);
            this.btnShowDigital.IsChecked = (monitorType == GroupMonitorType.Digital);
        }

        /// <summary>
        /// Casts the stored int back to a size. Only group 0 is read, while OnSelectLineSize writes
        /// every visible group.
        /// </summary>
        public TrendLineSize GetTrendLineSize()
        {
            return (TrendLineSize)displaySetting.groups[0].lineWidth;
        }

        public TrendZone GetSelectedZoneType()
        {
            return (TrendZone)displaySetting.groups[0].zoneMode;
        }

        #endregion

        #region Digital

        /// <summary>
        /// Parallel to trends and created in the constructor with it. Index p is the digital view
        /// of group p.
        /// </summary>
        WDigitalControl[] digitals;
        /// <summary>
        /// -1 until a digital gets focus; Setup sets it to the first in-use group.
        /// </summary>
        int focusDigitalIndex;

        #endregion


        #region PropertyChanged event handler
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name. The name must match a property exactly, as
        /// the string literals above do, or the binding will not refresh.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion

    }
}

/*
 * Hosts up to four trend-chart slots and four digital-readout slots in one control, with a shared
 * toolbar that acts on the focused trend or on every visible trend. Setup must run first. It fills
 * the slots in order from the groups marked in use, lays them out and focuses slot 0, and it
 * stores the provider list and display setting that most handlers read later. Toolbar clicks
 * either call into the trend controls directly or build a mark parameter string and raise
 * AppendMarkEvent, so the host decides how the mark is stored and sends it back through
 * AppendMark. Events raised by the child trends (cursor moves, mark edits, deletions, focus
 * clicks, view range changes) are relayed through the public delegate fields. Slot position
 * doubles as a bit position in mark group masks, so slot i always corresponds to bit 1 << i.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.ComponentModel;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms.Integration;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using CustomWindow;
using System.Windows.Input;
using System.Windows.Markup;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// WTBTrendGroupMonitor.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WTBTrendGroupMonitor : UserControl, INotifyPropertyChanged
    {
        #region Event
        /// <summary>
        /// Public delegate fields that the host assigns or combines. The control raises each one
        /// either from a toolbar handler or by relaying an event from one of the child trend
        /// controls, and invokes it with a null check, so an unassigned field just means nobody is
        /// notified.
        /// </summary>
        public TBTrendCursorChangedEvent CursorChangedEvent;
        public AppendMarkEventHandler AppendMarkEvent;
        public TBDeleteMarkEventHandler DeleteMarkEvent;
        public TBDeleteSingleMarkEventHandler DeleteSingleMarkEvent;
        public EventHandler MarkValueChanged;
        public EventHandler MarkActivated;
        public EventHandler AlarmAckEvent;
        public AutoZoomEventHandler AutoZoomEvent;
        public EventHandler MinimizePanelEvent;
        public EventHandler MaximizePanelEvent;
        public EventHandler TrendFocusChanged;
        public EventHandler ShowTrendEvent;
        public EventHandler ShowDigitalEvent;
        public EventHandler DetailSettingEvent;
        public TBMultiViewRangeChangedHandler ViewRangeChangedEvent;
        public EventHandler TBMarkLabelLegendActivated;
        public EventHandler TBMarkColorLegendActivated;

        /// <summary>
        /// Raised by hand because the Visibility and IsToolbarEnabled properties are computed from
        /// other state and have no setters of their own to announce a change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        /// <summary>
        /// The four trend slots in fixed order. Their array position is the slot number used for
        /// focus, layout, border highlighting and the mark group bit (1 &lt;&lt; slot). Setup
        /// decides which display group each visible slot shows.
        /// </summary>
        private WTBTrendControl[] trends;
        /// <summary>
        /// 0~3, 선택된 Trend
        /// </summary>
        private int focusTrendIndex;
        /// <summary>
        /// Stays -1 until a trend is focused, and Setup resets it to -1 before focusing slot 0.
        /// Every handler that acts on the focused trend checks the 0..Length-1 range first, so with
        /// -1 those commands do nothing.
        /// </summary>
        public int FocusTrendIndex { get => focusTrendIndex; }

        /// <summary>
        /// Created on the first PlayAlarmSound call and then reused, so StopAlarmSound and Reset
        /// must tolerate it still being null.
        /// </summary>
        private MediaPlayer alarmSoundPlayer;

        /// <summary>
        /// Position i in this list is treated as monitor group number i + 1 by GetDataNoOnTime, and
        /// element 0 is used alone by the digital slots, range marks and the "latest sample"
        /// fallback.
        /// </summary>
        private List<IDataProvider> dataProviderList;
        private DisplaySetting displaySetting;

        /// <summary>
        /// The digital slots mirror the trend slots: same count, same fill order in Setup and the
        /// same layout rules, but with separate focus tracking.
        /// </summary>
        private WDigitalControl[] digitals;
        private int focusDigitalIndex;

        /// <summary>
        /// Records which panel is showing. UpdateData refreshes only the visible slots of that
        /// panel.
        /// </summary>
        private bool IsTrend = true;

        /// <summary>
        /// Bound by the toolbar to enable manual zoom. Each is kept as the inverse of the matching
        /// auto-zoom toggle wherever that toggle changes.
        /// </summary>
        public bool IsZoomXEnable { get; private set; }
        public bool IsZoomYEnable { get; private set; }
        public bool IsExtendMarkEnable { get; private set; }

        /// <summary>
        /// These three are computed from other properties and cannot announce their own changes, so
        /// Setup and SetHistoryMode raise PropertyChanged for them by name.
        /// </summary>
        public Visibility ExtendMarkVisibility { get => IsExtendMarkEnable ? Visibility.Visible : Visibility.Collapsed; }
        public Visibility RealTimeModeToolVisibility { get => IsHistoryMode ? Visibility.Collapsed : Visibility.Visible; }
        public Visibility HistoryModeToolVisibility { get => IsHistoryMode ? Visibility.Visible : Visibility.Collapsed; }

        /// <summary>
        /// False until Setup has supplied a non-null setting and at least one provider, so bound
        /// toolbar items stay disabled before configuration.
        /// </summary>
        public bool IsToolbarEnabled
        {
            get => dataProviderList != null && dataProviderList.Count > 0 && displaySetting != null;
        }

        public WTBTrendGroupMonitor()
        {
            InitializeComponent();

            // When a mark is activated in any slot, OnSettingMark opens the editing dialog that
            // fits the mark's type.
            trend01.MarkActivated += OnSettingMark;
            trend02.MarkActivated += OnSettingMark;
            trend03.MarkActivated += OnSettingMark;
            trend04.MarkActivated += OnSettingMark;

            trend01.MarkValueChanged += OnMarkValueChanged;
            trend02.MarkValueChanged += OnMarkValueChanged;
            trend03.MarkValueChanged += OnMarkValueChanged;
            trend04.MarkValueChanged += OnMarkValueChanged;

            // Deletion of one mark inside a trend is relayed with 0 as the first number and the
            // slot index as the second, the same argument shape that DeleteMark(monitorGroupNo,
            // groupNo, mark) receives.
            trend01.MarkDeleted += (object sender, EventArgs args) => { DeleteSingleMarkEvent?.Invoke(this, 0, 0, (MarkBase)sender); };
            trend02.MarkDeleted += (object sender, EventArgs args) => { DeleteSingleMarkEvent?.Invoke(this, 0, 1, (MarkBase)sender); };
            trend03.MarkDeleted += (object sender, EventArgs args) => { DeleteSingleMarkEvent?.Invoke(this, 0, 2, (MarkBase)sender); };
            trend04.MarkDeleted += (object sender, EventArgs args) => { DeleteSingleMarkEvent?.Invoke(this, 0, 3, (MarkBase)sender); };

            // A mouse press inside a trend moves the focus to that slot. The lambdas pass the
            // trend itself because OnTrendFocused finds the slot by comparing references.
            trend01.MouseDownEventHandler += (object sender, MouseEventArgs args) => { OnTrendFocused(trend01, null); };
            trend02.MouseDownEventHandler += (object sender, MouseEventArgs args) => { OnTrendFocused(trend02, null); };
            trend03.MouseDownEventHandler += (object sender, MouseEventArgs args) => { OnTrendFocused(trend03, null); };
            trend04.MouseDownEventHandler += (object sender, MouseEventArgs args) => { OnTrendFocused(trend04, null); };

            // These are plain assignments, not +=, so any handler already on the child is
            // replaced. The original sender and args pass through to this control's own legend
            // events.
            trend01.TBMarkColorLegendActivated = (object sender, EventArgs args) => { TBMarkColorLegendActivated?.Invoke(sender, args); };
            trend02.TBMarkColorLegendActivated = (object sender, EventArgs args) => { TBMarkColorLegendActivated?.Invoke(sender, args); };
            trend03.TBMarkColorLegendActivated = (object sender, EventArgs args) => { TBMarkColorLegendActivated?.Invoke(sender, args); };
            trend04.TBMarkColorLegendActivated = (object sender, EventArgs args) => { TBMarkColorLegendActivated?.Invoke(sender, args); };

            trend01.TBMarkLabelLegendActivated = (object sender, EventArgs args) => { TBMarkLabelLegendActivated?.Invoke(sender, args); };
            trend02.TBMarkLabelLegendActivated = (object sender, EventArgs args) => { TBMarkLabelLegendActivated?.Invoke(sender, args); };
            trend03.TBMarkLabelLegendActivated = (object sender, EventArgs args) => { TBMarkLabelLegendActivated?.Invoke(sender, args); };
            trend04.TBMarkLabelLegendActivated = (object sender, EventArgs args) => { TBMarkLabelLegendActivated?.Invoke(sender, args); };


            // The order here defines the slot numbers. It must match border01..border04 in
            // ShowFocusTrendBorder and the bit positions in mark group masks.
            trends = new WTBTrendControl[] { trend01, trend02, trend03, trend04 };
            focusTrendIndex = -1;

            alarmSoundPlayer = null;

            dataProviderList = new List<IDataProvider>();
            displaySetting = null;
            IsZoomXEnable = true;
            IsZoomYEnable = true;
            IsHistoryMode = false;

            // Binding the control to itself lets the XAML toolbar bind to IsToolbarEnabled, the
            // zoom flags and the visibility properties.
            DataContext = this;

            //2개이상의 Cursor Event
            TBTrendCursorChangedEvent cursorChanged =
                new TBTrendCursorChangedEvent(delegate (object s, DateTime cursorA, DateTime cursorB)
                {
                    // Cursor linking: when one trend's cursors move, each other visible trend gets
                    // the same two times with scrolling on, but only while the link button is
                    // checked. Skipping the sender keeps a trend from updating itself.
                    foreach (WTBTrendControl trend in trends)
                    {
                        if (trend != (WTBTrendControl)s && trend.Visibility == Visibility.Visible)
                        {
                            if (btnLinkCursor.IsChecked.Value)
                            {
                                trend.UpdateCursor(cursorA, cursorB, true);
                            }
                        }
                    }
                });

            //다른 컨제어와 연동하기 위한 Cursor Event
            TBTrendCursorChangedEvent cursorChanged2 =
                new TBTrendCursorChangedEvent(delegate (object s, DateTime cursorA, DateTime cursorB)
                {
                    // Relays the moving trend's cursor times to the host's CursorChangedEvent,
                    // with that trend as sender, so controls outside this group can follow.
                    foreach (WTBTrendControl trend in trends)
                    {
                        if (CursorChangedEvent != null)
                        {
                            CursorChangedEvent(s, cursorA, cursorB);
                        }
                    }
                });

            //모든 Trend에 Event 연결
            foreach (WTBTrendControl trend in trends)
            {
                // Both handlers go on every slot, including slots that are hidden at construction,
                // so slots that become visible later in Setup already have them.
                trend.CursorChangedEvent += cursorChanged;
                trend.CursorChangedEvent += cursorChanged2;
                trend.ViewRangeChangedEvent = delegate (DateTime rangeA, DateTime rangeB)
                {
                    // Reports the view range together with the slot's index in trends, found by
                    // reference, so the host knows which slot scrolled or zoomed.
                    ViewRangeChangedEvent?.Invoke(trend, rangeA, rangeB, trends.ToList().IndexOf(trend));
                };
            }

            // Digital focus starts at -1 like trend focus and is set to slot 0 when Setup runs.
            digitals = new WDigitalControl[] { digital01, digital02, digital03, digital04 };
            focusDigitalIndex = -1;
        }

        /// <summary>
        /// Digital Monitor 이용가능시 Control Visible 모드를 설정함
        /// </summary>
        /// <param name="show"></param>
        public void ShowDigitalMonitor(bool show)
        {
            // Shows or hides only the two buttons that switch between the trend and digital
            // panels. The panels themselves are switched by ShowTrend and ShowDigital.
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
        /// DataProvider 지정과 Display 설정값을 입력한다.
        /// </summary>
        /// <param name="dataProviders">Valid인 경우만 Trend는 화면 표시됨</param>
        /// <param name="setting">Display 설정값</param>
        public void Setup(List<IDataProvider> dataProviders, DisplaySetting setting, bool showDigital, bool historyMode = false, bool showMarkLegend = false, bool extendMarkEnable = false)
        {
            // Stores the providers and setting first, because the toolbar sync, the slot setup and
            // UpdateToolBar below all read these fields.
            dataProviderList = dataProviders;
            displaySetting = setting;
            IsHistoryMode = historyMode;

            // The auto toggles and the zoom enable flags are set as a pair, so with autoX true the
            // manual X zoom buttons come out disabled.
            btnAutoX.IsChecked = setting.autoX;
            btnAutoY.IsChecked = setting.autoY;
            IsZoomXEnable = !setting.autoX;
            IsZoomYEnable = !setting.autoY;

            btnLinkCursor.IsChecked = setting.isLink;

            IsExtendMarkEnable = extendMarkEnable;
            // The single-mark button's tooltip depends on extended mark mode. The add button
            // copies it only when no mark type has been picked yet or when its tag is the same
            // object as the single-mark button's tag, so a different chosen type keeps its own
            // tooltip.
            btnSingleMark.ToolTip = extendMarkEnable ? Resource.IDS_GroupMark : Resource.IDS_TimeMark;
            if (btnAddMark.Tag == null || btnAddMark.Tag == btnSingleMark.Tag)
                btnAddMark.ToolTip = extendMarkEnable ? Resource.IDS_GroupMark : Resource.IDS_TimeMark;

            // Setup always returns to the trend panel, whatever panel was showing before.
            ShowDigitalMonitor(showDigital);
            ShowTrend(this, null);

            // Slots are filled in group order, skipping groups whose use flag is false. For
            // example, with use = [true, false, true, true, true, true], slots 0..3 show groups 0,
            // 2, 3, 4 and group 5 gets no slot. GetGroupIndexOfSlot repeats this same walk later.
            int count = 0;
            //Analog Group이 Use=true 개수가 4(TBTrendGroupMonitor.Length)보다 많아도 4를 넘지 않도록
            for (int i = 0; i < setting.groups.Length && count < trends.Length; ++i)
            {
                if (setting.groups[i].use)
                {
                    trends[count].Visibility = Visibility.Visible;
                    trends[count].Setup(dataProviderList, setting, i, showMarkLegend);
                    trends[count].IsHistoryWave = historyMode;
                    trends[count].SetZoomAutoMode(setting.autoX);
                    trends[count].SetYZoomAutoMode(setting.autoY);

                    ++count;
                }
            }
            //사용하지 않은 Analog Group을 숨김
            for (int i = count; i < trends.Length; ++i)
            {
                // Slots beyond the last used group are collapsed. Later code relies on visible
                // slots always being a run that starts at 0.
                trends[i].Visibility = Visibility.Collapsed;
            }

            //Trend 2개 이상이면 Link Cursor Button을 Collapse를 Visible로 보여줌
            btnLinkCursor.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;

            // Layout must follow the visibility changes, because the slot size depends on how many
            // slots are visible.
            AutoLayout();

            //1. 첫번째 Analog Group을 Focus함
            focusTrendIndex = -1;
            // Resetting to -1 first makes OnTrendFocused see a change, so the border highlight and
            // TrendFocusChanged fire even when slot 0 already had the focus.
            OnTrendFocused(trends[0], null);

            // Each property that depends on the newly stored fields is announced here, so bindings
            // pick up the new setting.
            OnPropertyChanged("IsToolbarEnabled");
            OnPropertyChanged("RealTimeModeToolVisibility");
            OnPropertyChanged("HistoryModeToolVisibility");
            OnPropertyChanged("ExtendMarkVisibility");
            OnPropertyChanged("IsHistoryMode");
            OnPropertyChanged("IsZoomXEnable");
            OnPropertyChanged("IsZoomYEnable");

            // The digital slots follow the same fill order as the trends, but each one gets only
            // the first provider in the list.
            int digitalCount = 0;
            for (int i = 0; i < setting.groups.Length && digitalCount < digitals.Length; ++i)
            {
                if (setting.groups[i].use)
                {
                    digitals[digitalCount].Visibility = Visibility.Visible;
                    digitals[digitalCount].Setup(dataProviderList[0], setting, i);

                    ++digitalCount;
                }
            }
            for (int i = digitalCount; i < digitals.Length; ++i)
            {
                digitals[i].Visibility = Visibility.Collapsed;
            }

            focusDigitalIndex = -1;
            // Digital focus gets the same reset-then-focus step. OnDigitalFocused has no change
            // check, so it simply records slot 0.
            OnDigitalFocused(digitals[0], null);

            // Brings the zone and line-width toggles in line with the stored setting. Both values
            // are read from group 0 only.
            UpdateToolBar();
        }

        /// <summary>
        /// 툴바를 추가, 다른툴바를 우측;
        /// </summary>
        /// <param name="toolbar"></param>
        public void InsertCustomizedToolbar(FrameworkElement toolbar)
        {
            // The new toolbar goes in at child position 2 of dpTool and docks right. Inserting at
            // index 2 needs at least two children already present, otherwise the collection
            // throws.
            dpTool.Children.Insert(2, toolbar);
            DockPanel.SetDock(toolbar, Dock.Right);
        }

        /// <summary>
        /// 프로그램 종료
        /// </summary>
        public void FinalizeMonitor()
        {
            // Finalizes every slot, hidden or not, because each slot was wired up in the
            // constructor whether or not it was ever used.
            foreach (var t in trends)
            {
                t.FinalizeControl();
            }

            foreach (var d in digitals)
            {
                d.FinalizeControl();
            }
        }

        /// <summary>
        /// Analog Trend Start
        /// </summary>
        public void Start()
        {
            // Starts every slot, including collapsed ones, and starts the digital slots as well as
            // the trends.
            for (int i = 0; i < trends.Length; ++i)
            {
                trends[i].Start();
            }

            for (int i = 0; i < digitals.Length; ++i)
            {
                digitals[i].Start();
            }
        }

        /// <summary>
        /// Analog Trend Stop
        /// </summary>
        public void Stop()
        {
            for (int i = 0; i < trends.Length; ++i)
            {
                trends[i].Stop();
            }

            for (int i = 0; i < digitals.Length; ++i)
            {
                digitals[i].Stop();
            }
        }

        /// <summary>
        /// Alarm Reset
        /// </summary>
        public void Reset()
        {
            // The acknowledge button is disabled and the looping sound is stopped before each
            // trend clears its own alarm state.
            SetAlarmAckEnable(false);
            StopAlarmSound();
            foreach (WTBTrendControl trend in trends)
                trend.Reset();
        }

        /// <summary>
        /// Setting을 갱신
        /// </summary>
        /// <param name="setting"></param>
        public void UpdateSetting(DisplaySetting setting)
        {
            // Trend slot i and digital slot i are updated with the group that slot shows, found by
            // repeating Setup's fill walk. Hidden slots are skipped.
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].UpdateSetting(setting, GetGroupIndexOfSlot(setting, i), true);
                }
                if (digitals[i].Visibility == Visibility.Visible)
                {
                    digitals[i].UpdateSetting(setting, GetGroupIndexOfSlot(setting, i), true);
                }
            }
        }

        /// <summary>
        /// 표시할 때 데이터와 ALARM을 갱신
        /// </summary>
        public void UpdateData()
        {
            // Only the panel currently showing is refreshed. The hidden panel's slots are not
            // touched until the user switches back.
            if (IsTrend)
            {
                for (int i = 0; i < trends.Length; ++i)
                {
                    if (trends[i].Visibility == Visibility.Visible)
                    {
                        trends[i].UpdateData(true);
                    }
                }
            }
            else
            {
                for (int i = 0; i < digitals.Length; ++i)
                {
                    if (digitals[i].Visibility == Visibility.Visible)
                    {
                        digitals[i].UpdateData(true);
                    }
                }
            }
        }

        /// <summary>
        /// Also set by Setup. SetHistoryMode raises the related change notifications.
        /// </summary>
        public bool IsHistoryMode { get; private set; }
        public void SetHistoryMode(bool history)
        {
            IsHistoryMode = history;
            OnPropertyChanged("IsHistoryMode");
            OnPropertyChanged("RealTimeModeToolVisibility");
            OnPropertyChanged("HistoryModeToolVisibility");
            // History mode forces manual X zoom. It unchecks and hides the auto-X toggle, hides
            // the alarm acknowledge button by setting its width to 0, and runs OnAutoX so every
            // trend and the zoom-enable flag follow. OnAutoX writes to displaySetting, so Setup
            // must have run first.
            if (history)
            {
                btnAutoX.IsChecked = false;
                btnAutoX.Visibility = Visibility.Collapsed;
                btnAlarmAck.Width = 0;
                OnAutoX(this, null);
            }
            else
            {
                btnAutoX.Visibility = Visibility.Visible;
                btnAlarmAck.Width = 40;
            }

            // The wave mode is pushed to all four slots, visible or not, so a slot shown later
            // already matches.
            for (int i = 0; i < trends.Length; ++i)
            {
                trends[i].IsHistoryWave = history;
            }
        }

        /// <summary>
        /// Cursor 갱신
        /// </summary>
        /// <param name="cursorA">Cursor 위치값</param>
        /// <param name="cursorB">Cursor 위치값</param>
        public void UpdateCursor(long cursorA, long cursorB)
        {
            // Moves the cursors of the focused trend only. Other slots follow only if the focused
            // trend raises its cursor event and the link button is checked.
            if (focusTrendIndex >= 0 && focusTrendIndex < 4)
            {
                trends[focusTrendIndex].UpdateCursor(cursorA, cursorB);
            }
        }

        /// <summary>
        /// The DateTime overload does the same, and its scroll flag lets callers move the cursors
        /// without scrolling the view.
        /// </summary>
        public void UpdateCursor(DateTime cursorA, DateTime cursorB, bool scroll = true)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < 4)
            {
                trends[focusTrendIndex].UpdateCursor(cursorA, cursorB, scroll);
            }
        }

        /// <summary>
        /// 모든 Trend Update Mode를 설정함.
        /// </summary>
        /// <param name="mode"></param>
        public void SetUpdateMode(UpdateMode mode)
        {
            // Applied only to visible slots.
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].SetUpdateMode(mode);
                }
            }
        }

        /// <summary>
        /// 모든 Trend의 Alarm을 그림
        /// </summary>
        public void DrawAlarmAndData(int trendIndex, long startNo, long endNo)
        {
            // Redraws alarms and data for the data-number range startNo..endNo on every visible
            // slot.
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].DrawAlarmAndData(startNo, endNo);
                }
            }
        }

        /// <summary>
        /// 모든 Trend의 Alarm을 그림
        /// </summary>
        public void DrawAlarmAndData(WTrendControl trend, long startNo, long endNo)
        {
            // Same redraw over every visible slot for the given data-number range.
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].DrawAlarmAndData(startNo, endNo);
                }
            }
        }

        /// <summary>
        /// 모든 Trend에 Mark를 추가
        /// </summary>
        /// <param name="mark"></param>
        public void AppendMark(DataMark mark, bool flush = true)
        {
            // A groupMask of -1 means "every visible slot". Each slot then gets the mark with its
            // own single-bit ID, 1 << i, instead of the -1 mask.
            if (mark.groupMask == -1)
            {
                for (int i = 0; i < trends.Length; ++i)
                {
                    if (trends[i].Visibility == Visibility.Visible)
                    {
                        // For example, slot 2 gets trendID 4 (binary 100).
                        long trendID = 1L << i;
                        trends[i].AppendMark(mark.MarkNo, trendID, mark.dataNo, mark.label, mark.monitorGroupNo, flush);
                    }
                    else
                    {
                        // Stopping at the first hidden slot is enough because Setup always makes
                        // the visible slots a run that starts at slot 0.
                        break;
                    }
                }
            }
            else
            {
                for (int i = 0; i < trends.Length; ++i)
                {
                    // Any other mask is read bit by bit: mask 5 (binary 101) puts the mark on
                    // slots 0 and 2. Each of those slots receives the full mask, not its own bit.
                    if ((mark.groupMask & (1L << i)) > 0)
                    {
                        trends[i].AppendMark(mark.MarkNo, mark.groupMask, mark.dataNo, mark.label, mark.monitorGroupNo, flush);
                    }
                }
            }
        }

        public void AppendMarks(List<DataMark> marks, bool flush = true)
        {
            // Each mark is added without flushing. Each visible slot then gets one UpdateData call
            // with the caller's flush flag, instead of one redraw per mark.
            marks.ForEach(m => AppendMark(m, false));

            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].UpdateData(flush);
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// 지정한 Trend에 Mark를 삭제함
        /// </summary>
        /// <param name="groupNo"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public void DeleteMark(int monitorGroupNo, int groupNo, DateTime start, DateTime end)
        {
            // Despite its name, groupNo is a slot index, matching the slot number sent out in
            // DeleteMarkEvent. Out-of-range or hidden slots are ignored, and monitorGroupNo is not
            // used.
            if (groupNo >= 0 && groupNo < trends.Length)
            {
                if (trends[groupNo].Visibility == Visibility.Visible)
                {
                    trends[groupNo].DeleteMark(start, end);
                }
            }
        }
        /// <summary>
        /// Removes one specific mark from the given slot, under the same slot and visibility checks
        /// as the range overload.
        /// </summary>
        public void DeleteMark(int monitorGroupNo, int groupNo, MarkBase mark)
        {
            if (groupNo >= 0 && groupNo < trends.Length)
            {
                if (trends[groupNo].Visibility == Visibility.Visible)
                {
                    trends[groupNo].DeleteMark(mark);
                }
            }
        }

        /// <summary>
        /// 모든 Trend의 Mark를 삭제
        /// </summary>
        public void ClearMark()
        {
            // Clears marks only on visible slots.
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].ClearMark();
                }
            }
        }

        /// <summary>
        /// 알람 확인 버튼 활성화 상태를 설정한다
        /// </summary>
        /// <param name="enable"></param>
        public void SetAlarmAckEnable(bool enable)
        {
            // Reset also calls this with false.
            btnAlarmAck.IsEnabled = enable;
        }

        /// <summary>
        /// Mark를 추가하는 버튼 활성화 상태를 설정한다
        /// </summary>
        /// <param name="enable"></param>
        public void SetAppendMarkEnable(bool enable)
        {
            // The add button and the mark-type picker are enabled and disabled together, so a type
            // can't be chosen while adding is off.
            btnAddMark.IsEnabled = enable;
            btnSelectMarkType.IsEnabled = enable;
        }

        /// <summary>
        /// Mark 삭제 버튼 활성화 상태를 설정한다
        /// </summary>
        /// <param name="enable"></param>
        public void SetDeleteMarkEnable(bool enable)
        {
            // Enables or disables only the delete button, with no check on focus or cursors.
            btnDeleteMark.IsEnabled = enable;
        }

        /// <summary>
        /// Trend의 Cursor 정보를 반환한다.
        /// </summary>
        /// <param name="cursorA"></param>
        /// <param name="cursorB"></param>
        public void GetCursor(out DateTime cursorA, out DateTime cursorB)
        {
            // Both outputs stay DateTime.MinValue when no slot is focused. Callers elsewhere in
            // this control also read MinValue as "no cursor".
            cursorA = DateTime.MinValue;
            cursorB = DateTime.MinValue;

            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].GetCursor(out cursorA, out cursorB);
            }
        }

        /// <summary>
        /// AlarmSound를 재생
        /// </summary>
        public void PlayAlarmSound()
        {
            // On the first call the player is created and opened. On later calls Stop rewinds it
            // first, so each Play starts the sound from the beginning.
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

        /// <summary>
        /// AlarmSound 재생을 중지
        /// </summary>
        public void StopAlarmSound()
        {
            // Does nothing if the sound has never been played.
            if (alarmSoundPlayer != null)
            {
                alarmSoundPlayer.Stop();
            }
        }

        /// <summary>
        /// 현재 포커스 된 Trend의 X축 최대 범위로 Zoom함
        /// </summary>
        /// <param name="useCursor"></param>
        public void ZoomXAuto(bool useCursor)
        {
            // useCursor is passed straight to the focused trend's auto zoom, and nothing happens
            // when no slot is focused.
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].AutoZoomXAxis(useCursor);
            }
        }

        /// <summary>
        /// 지정한 Trend의 Y축 Display를 지정한 Wave Index로 설정함
        /// </summary>
        /// <param name="trendNo"></param>
        /// <param name="waveNo"></param>
        public void SetActiveYAxisNo(int trendNo, int waveNo)
        {
            // trendNo is a slot index here. Out-of-range values are ignored.
            if (trendNo >= 0 && trendNo < trends.Length)
            {
                trends[trendNo].SetActiveWaveNo(waveNo);
            }
        }

        /// <summary>
        /// 모든 Trend를 이미지로 Width, Height의 크기로 지정된 경로에 파일로 저장함
        /// </summary>
        /// <param name="path"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public bool SaveTrendImages(string path, int width = 1280, int height = 600)
        {
            // Any existing file at path is deleted first. Any exception from deleting, rendering
            // or saving is caught, its message written to the console, and false returned, so the
            // caller sees only the success flag.
            bool bSuccess = false;
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                using (var bm = GetImage(width, height))
                {
                    bm.Save(path);
                }
                bSuccess = true;
            }
            catch (Exception e)
            {
                // The exception is not rethrown, so no caller ever receives it.
                Console.WriteLine(e.Message);
            }

            return bSuccess;
        }

        public void AutoLayout()
        {
            // Runs the size-change handler directly to recompute slot sizes without waiting for a
            // real resize. The handler does not use its event argument, so null is fine.
            UserControl_SizeChanged(this, null);
        }

        public System.Drawing.Image GetImage(int bmWidth, int bmHeight)
        {
            // The image stacks the visible slots top to bottom at full width, whatever the 2x2
            // on-screen layout looks like.
            int visibleCount = 0;
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    ++visibleCount;
                }
            }

            int width = bmWidth;
            // Each strip gets an equal share of the height, with integer division. For example,
            // 600 pixels over 3 visible slots gives 200 per strip, drawn at y = 0, 200 and 400.
            int height = bmHeight / visibleCount;
            System.Drawing.Image result = new Bitmap(bmWidth, bmHeight);
            using (Graphics fg = Graphics.FromImage(result))
            {
                int visibleOrder = 0;
                for (int i = 0; i < trends.Length; ++i)
                {
                    if (trends[i].Visibility == Visibility.Visible)
                    {
                        System.Drawing.Image bm = trends[i].PrintToImage(width, height);

                        // visibleOrder counts visible slots only, so the strips have no gaps
                        // between them.
                        fg.DrawImage(bm, 0, height * visibleOrder, width, height);

                        ++visibleOrder;
                    }
                }

            }

            return result;
        }

        /// <summary>
        /// Applied to all four slots, hidden ones included.
        /// </summary>
        public void SetMaxScale(int scale)
        {
            for (int i = 0; i < trends.Length; ++i)
            {
                trends[i].SetMaxScale(scale);
            }
        }

        /// <summary>
        /// Applied to all four slots, hidden ones included.
        /// </summary>
        public void SetMinScale(int scale)
        {
            for (int i = 0; i < trends.Length; ++i)
            {
                trends[i].SetMinScale(scale);
            }
        }

        /// <summary>
        /// Shows or hides alarm drawing on every slot.
        /// </summary>
        public void ShowAlarm(bool show)
        {
            for (int i = 0; i < trends.Length; ++i)
            {
                trends[i].ShowAlarm(show);
            }
        }

        public void DisableDigitalMonitor()
        {
            // Forces the trend panel and the full trend toolbar and hides both panel-switch
            // buttons, so the user cannot reach the digital view. The digital panel is collapsed
            // here, not hidden.
            trendPanel.Visibility = Visibility.Visible;
            digitalPanel.Visibility = Visibility.Collapsed;

            btnLinkCursor.Visibility = Visibility.Visible;
            btnZoomIn.Visibility = Visibility.Visible;
            btnZoomOut.Visibility = Visibility.Visible;
            btnZoomAuto.Visibility = Visibility.Visible;
            btnZoomAutoFull.Visibility = Visibility.Visible;
            btnAutoX.Visibility = Visibility.Visible;
            btnZoomInY.Visibility = Visibility.Visible;
            btnZoomOutY.Visibility = Visibility.Visible;
            btnAutoY.Visibility = Visibility.Visible;
            btnZoneFull.Visibility = Visibility.Visible;
            btnZoneSlide.Visibility = Visibility.Visible;
            btnZoneAuto.Visibility = Visibility.Visible;
            btnZoneUser.Visibility = Visibility.Visible;
            btnLineSmall.Visibility = Visibility.Visible;
            btnLineNormal.Visibility = Visibility.Visible;
            btnLineBig.Visibility = Visibility.Visible;
            btnEraseCursor.Visibility = Visibility.Visible;
            btnCursorValue.Visibility = Visibility.Visible;
            btnClipY.Visibility = Visibility.Visible;
            btnAddMark.Visibility = Visibility.Visible;
            btnSelectMarkType.Visibility = Visibility.Visible;
            btnDeleteMark.Visibility = Visibility.Visible;
            tbMark.Visibility = Visibility.Visible;

            btnShowDigital.Visibility = Visibility.Collapsed;
            btnShowTrend.Visibility = Visibility.Collapsed;

            // Leaves the panel in its minimized state, with only the maximize button offered.
            btnMinimizePanel.Visibility = Visibility.Collapsed;
            btnMaximizePanel.Visibility = Visibility.Visible;
        }

        #region override from WpfTrendControl
        #region private member
        /// <summary>
        /// Wired from XAML. It does nothing on load, and layout runs from SizeChanged and
        /// AutoLayout instead.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Control의 크기가 변경되었을 때 호출됨
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Both panels are sized to the control minus the toolbar height. The slot size then
            // comes from the visible count: 1 fills the area, 2 stack in halves, 3 stack in
            // thirds, and 4 form a 2x2 grid.
            int visibleCount = 0;
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    ++visibleCount;
                }
            }

            // Skips layout until the control has a real size taller than its toolbar, for example
            // before the first measure pass.
            if (ActualWidth > 0 && (ActualHeight - panelToolbar01.ActualHeight) > 0)
            {
                int w = (int)ActualWidth;
                int h = (int)(ActualHeight - panelToolbar01.ActualHeight);

                trendPanel.Width = w;
                trendPanel.Height = h;

                // Worked example: a 1000x700 control with a 50-pixel toolbar gives an area of
                // 1000x650. With 4 visible slots w = 500 and h = 325, so each trend is set to
                // 496x321 after the 4-pixel border.
                if (visibleCount == 4) w /= 2;
                if (visibleCount == 2 || visibleCount == 4)
                {
                    h /= 2;
                }
                else if (visibleCount == 3)
                {
                    h /= 3;
                }

                if (w > 0 && h > 0)
                {
                    for (int i = 0; i < trends.Length; ++i)
                    {
                        //border의 길이는 전있지는 않은 길이가 4pixel
                        trends[i].Width = w - 4;
                        trends[i].Height = h - 4;
                    }
                }
            }

            //Digital
            int visibleDigitalCount = 0;
            // The digital panel repeats the same rules with its own visible count and a 2-pixel
            // border allowance.
            for (int i = 0; i < digitals.Length; ++i)
            {
                if (digitals[i].Visibility == Visibility.Visible)
                {
                    ++visibleDigitalCount;
                }
            }

            if (ActualWidth > 0 && (ActualHeight - panelToolbar01.ActualHeight) > 0)
            {
                int w = (int)ActualWidth;
                int h = (int)(ActualHeight - panelToolbar01.ActualHeight);

                digitalPanel.Width = w;
                digitalPanel.Height = h;

                if (visibleDigitalCount == 4) w /= 2;
                if (visibleDigitalCount == 2 || visibleDigitalCount == 4)
                {
                    h /= 2;
                }
                else if (visibleDigitalCount == 3)
                {
                    h /= 3;
                }

                if (w > 0 && h > 0)
                {
                    for (int i = 0; i < digitals.Length; ++i)
                    {
                        //border의 길이는 2pixel
                        digitals[i].Width = w - 2;
                        digitals[i].Height = h - 2;
                    }
                }
            }
        }

        /// <summary>
        /// LineSize 선택된 것으로 표시를 갱신
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSelectLineSize(object sender, RoutedEventArgs e)
        {
            // Maps the clicked button to a line size, applies it to every visible slot, stores it
            // in the setting and then syncs the three toggles. A source that is none of the three
            // buttons falls back to Small.
            TrendLineSize lineSize = TrendLineSize.Normal;
            if (e.Source == btnLineSmall)
            {
                lineSize = TrendLineSize.Small;
            }
            else if (e.Source == btnLineNormal)
            {
                lineSize = TrendLineSize.Normal;
            }
            else if (e.Source == btnLineBig)
            {
                lineSize = TrendLineSize.Big;
            }
            else
            {
                lineSize = TrendLineSize.Small;
            }

            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].SetLineWidth(lineSize);

                    displaySetting.groups[i].lineWidth = (int)lineSize;
                }
            }
            UpdateLineWidthTool(lineSize);
        }

        /// <summary>
        /// Y축 Type의 눌린 Button을 Toggle시킴
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSelectZone(object sender, RoutedEventArgs e)
        {
            // Maps the clicked button to a Y-axis zone mode, falling back to Full. The mode is
            // applied to each visible slot and stored in the setting, and the four zone toggles
            // are then synced so only one stays checked.
            TrendZone zoneMode = TrendZone.Full;
            if (e.Source == btnZoneFull)
            {
                zoneMode = TrendZone.Full;
            }
            else if (e.Source == btnZoneSlide)
            {
                zoneMode = TrendZone.Slide;
            }
            else if (e.Source == btnZoneAuto)
            {
                zoneMode = TrendZone.Auto;
            }
            else if (e.Source == btnZoneUser)
            {
                zoneMode = TrendZone.User;
            }
            else
            {
                zoneMode = TrendZone.Full;
            }

            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].SetYAxisZone(zoneMode);

                    displaySetting.groups[i].zoneMode = (int)zoneMode;
                }
            }
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].SetYAxisZone(zoneMode);
            }
            UpdateZoneTypeTool(zoneMode);
        }

        /// <summary>
        /// 줌인(Focus Trend)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomIn(object sender, RoutedEventArgs e)
        {
            // Zooms the focused trend only, and does nothing with no focus.
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].ZoomIn();
            }
        }

        /// <summary>
        /// 줌아웃 (Focus Trend)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomOut(object sender, RoutedEventArgs e)
        {
            // Zooms out the focused trend only.
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].ZoomOut();
            }
        }
        
        /// <summary>
        /// Zoom Auto
        /// cursor 사용여부, 전체 표시
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomAuto(object sender, RoutedEventArgs e)
        {
            // Does no zooming itself. It raises AutoZoomEvent with true, and OnZoomAutoFull raises
            // it with false.
            AutoZoomEvent?.Invoke(sender, true);
        }

        /// <summary>
        /// Zoom Auto
        /// cursor 사용여부, 전체 표시
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomAutoFull(object sender, RoutedEventArgs e)
        {
            // Raises AutoZoomEvent with false instead of zooming directly.
            AutoZoomEvent?.Invoke(sender, false);
        }

        /// <summary>
        /// Y축 TrendZone 줌인
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomInY(object sender, RoutedEventArgs e)
        {
            // Y zoom on the focused trend only.
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].ZoomInYAxis();
            }
        }

        /// <summary>
        /// Y축 TrendZone 줌아웃
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomOutY(object sender, RoutedEventArgs e)
        {
            // Y zoom out on the focused trend only.
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                trends[focusTrendIndex].ZoomOutYAxis();
            }
        }

        private void OnSelectMarkType(object sender, RoutedEventArgs e)
        {
            // Opens the popup of mark types. Choosing one lands in OnSelectMarkClick.
            popupMarkType.IsOpen = true;
        }

        /// <summary>
        /// Mark Type 선택
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSelectMarkClick(object sender, RoutedEventArgs e)
        {
            // The clicked popup button is cloned through a XAML round trip so the popup entry
            // keeps its own content. The clone's tooltip and tag go to the add button, and its tag
            // string later picks the handler in OnAddSelectedTypeMark.
            Button button = (Button)XamlReader.Parse(XamlWriter.Save((Button)sender));
            btnAddMark.ToolTip = button.ToolTip;
            btnAddMark.Tag = button.Tag;
            object panelContents = button.Content;
            // The content must be detached from the clone before it is given to btnAddMark,
            // because a WPF element can have only one logical parent.
            button.SetValue(ContentPresenter.ContentProperty, null);
            btnAddMark.Content = panelContents;
            popupMarkType.IsOpen = false;
            // Marks the click handled so it does not bubble on to the add button or other parents.
            e.Handled = true;
        }

        /// <summary>
        /// btnAddMark.Tag에 저장된 타입의 Mark를 추가
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddSelectedTypeMark(object sender, RoutedEventArgs e)
        {
            // The tag string set by OnSelectMarkClick picks the mark type. A null tag (no type
            // chosen yet) means a plain mark, and an unknown tag does nothing.
            Button btn = (Button)sender;
            if (btn.Tag != null)
            {
                if (btn.Tag.ToString() == "OnAddMark")
                    OnAddMark(sender, e);
                else if (btn.Tag.ToString() == "OnAddMarkAll")
                    OnAddMarkAll(sender, e);
                else if (btn.Tag.ToString() == "OnAddMarkSingle")
                    OnAddMarkSingle(sender, e);
                else if (btn.Tag.ToString() == "OnAddMarkRange")
                    OnAddMarkRange(sender, e);
                else if (btn.Tag.ToString() == "OnAddMarkVertical")
                    OnAddMarkVertical(sender, e);
                else if (btn.Tag.ToString() == "OnAddMarkChannel")
                    OnAddMarkChannel(sender, e);
            }
            else
            {
                OnAddMark(sender, e);
            }
        }

        /// <summary>
        /// Finds the provider whose data contains a sample at exactly dataTime. Each provider's
        /// GetDataNo result is checked by reading its time back, and the first exact match wins
        /// with monitorGroupNo = index + 1. If none matches, dataNo stays -1 and the group stays 1.
        /// </summary>
        private void GetDataNoOnTime(DateTime dataTime, out long dataNo, out int monitorGroupNo)
        {
            monitorGroupNo = 1; //default
            dataNo = -1;
            if (dataTime != DateTime.MinValue)
            {
                for (int i = 0; i < dataProviderList.Count; ++i)
                {
                    long findDataNo = dataProviderList[i].GetDataNo(dataTime);
                    DateTime findTime;
                    // The read-back check rejects a nearest-sample answer. A provider whose
                    // GetDataNo returns a number whose time differs from dataTime by any amount is
                    // skipped.
                    if (dataProviderList[i].GetTime(findDataNo, out findTime) && findTime == dataTime)
                    {
                        monitorGroupNo = i + 1;
                        dataNo = findDataNo;
                        break;
                    }
                }
            }
            else
            {
                monitorGroupNo = 1;
                // A MinValue time means no cursor. The mark then goes on the latest sample of the
                // first provider, NextNo - 1.
                dataNo = dataProviderList[0].NextNo - 1;
            }
        }

        /// <summary>
        /// 선택된 Trend에 Mark를 추가
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMark(object sender, RoutedEventArgs e)
        {
            // A plain mark needs a focused slot, a non-empty label and a placed cursor A. The host
            // receives the monitor group, data number, slot bit and raw text through
            // AppendMarkEvent.
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length && tbMark.Text.Length > 0)
            {
                DateTime cursorA, cursorB;
                trends[focusTrendIndex].GetCursor(out cursorA, out cursorB);
                if (cursorA != DateTime.MinValue)
                {
                    int monitorGroupNo = 1;
                    long dataNo = -1;
                    // The group ID is the focused slot's bit. For example, slot 3 gives 0x0001 <<
                    // 3 = 8.
                    long id = 0x0001 << focusTrendIndex;
                    GetDataNoOnTime(cursorA, out dataNo, out monitorGroupNo);
                    AppendMarkEvent?.Invoke(this, monitorGroupNo, dataNo, id, tbMark.Text);
                }
            }
        }

        /// <summary>
        /// 모든 Trend에에 Mark를 추가
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMarkAll(object sender, RoutedEventArgs e)
        {
            // Each visible slot with a placed cursor A raises its own AppendMarkEvent, using that
            // slot's cursor time and bit, so one click can produce up to four marks.
            if (tbMark.Text.Length > 0)
            {
                for (int i = 0; i < trends.Length; ++i)
                {
                    if (trends[i].Visibility == Visibility.Visible)
                    {
                        DateTime cursorA, cursorB;
                        trends[i].GetCursor(out cursorA, out cursorB);
                        if (cursorA != DateTime.MinValue)
                        {
                            int monitorGroupNo = 1;
                            long dataNo = -1;
                            long id = 0x0001 << i;
                            GetDataNoOnTime(cursorA, out dataNo, out monitorGroupNo);
                            AppendMarkEvent?.Invoke(this, monitorGroupNo, dataNo, id, tbMark.Text);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 선택된 Trend에 Mark Single을 추가
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMarkSingle(object sender, RoutedEventArgs e)
        {
            // Unlike a plain mark, a note mark does not need label text. It does need at least one
            // wave in the focused slot's group that is in use, valid and belongs to the monitor
            // group found at cursor A.
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                DateTime cursorA, cursorB;
                trends[focusTrendIndex].GetCursor(out cursorA, out cursorB);
                if (cursorA != DateTime.MinValue)
                {
                    int monitorGroupNo = 1;
                    long dataNo = -1;
                    GetDataNoOnTime(cursorA, out dataNo, out monitorGroupNo);

                    // The waves come from the group the focused slot actually shows, mapped
                    // through GetGroupIndexOfSlot, and only their wave indexes are kept.
                    var waveSettings = displaySetting.groups[GetGroupIndexOfSlot(displaySetting, focusTrendIndex)].waves.ToList().FindAll(item => item.use && item.IsValid() && item.monitorGroupNo == monitorGroupNo).Select(item => item.index).ToList();
                    if (waveSettings.Count > 0)
                    {
                        //이전에 선택한 번호가 waveSettings에 존재하지 않을 경우 변경 필요
                        if (waveSettings.Exists(item => item == MarkNoteSettingPanel.stcWaveNo) == false)
                            MarkNoteSettingPanel.stcWaveNo = waveSettings[0];

                        // The static wave number remembered from the last note edit is reused when
                        // that wave is still in the list, otherwise it is reset to the first
                        // candidate.
                        int waveNo = MarkNoteSettingPanel.stcWaveNo;
                        // The note's X and Y offsets are fixed at 10 for new notes. The show flags
                        // come from the statics that the note dialog updates.
                        int alignX = 10;
                        int alignY = 10;
                        string text = tbMark.Text;
                        bool showChNo = MarkNoteSettingPanel.stcShowChNo;
                        bool showChName = MarkNoteSettingPanel.stcShowChName;
                        bool showValue = MarkNoteSettingPanel.stcShowValue;
                        bool showTime = MarkNoteSettingPanel.stcShowTime;
                        long id = 0x0001 << focusTrendIndex;
                        // All note settings are packed into one parameter string, and that string
                        // takes the place of the plain label in AppendMarkEvent.
                        string markParam = DataMarkHelper.MakeMarkNoteParam(waveNo, alignX, alignY, text, showChNo, showChName, showValue, showTime);
                        AppendMarkEvent?.Invoke(this, monitorGroupNo, dataNo, id, markParam);
                    }
                }
            }
        }

        /// <summary>
        /// 선택된 Trend에 Mark Range를 추가
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMarkRange(object sender, RoutedEventArgs e)
        {
            // A range mark spans cursor A to cursor B. It always uses the first provider and is
            // raised with monitor group 1.
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                DateTime cursorA, cursorB;
                trends[focusTrendIndex].GetCursor(out cursorA, out cursorB);
                if (cursorA != DateTime.MinValue)
                {
                    string text = tbMark.Text;
                    double thresholdPercent = 0.5;
                    bool diffInfo = true;
                    bool diffTime = true;

                    long id = 0x0001 << focusTrendIndex;
                    // Both cursor times become data numbers of provider 0. The mark is raised only
                    // if both numbers are non-negative.
                    var provider = dataProviderList[0];
                    var fromNo = provider.GetDataNo(cursorA);
                    var toNo = provider.GetDataNo(cursorB);
                    if (fromNo >= 0 && toNo >= 0)
                    {
                        // Cursor B's data number travels inside the parameter string with a 0.5
                        // threshold and both difference displays on, while cursor A's number is
                        // the mark's own data number.
                        string markParam = DataMarkHelper.MakeMarkCursorParam(toNo, text, thresholdPercent, diffInfo, diffTime);
                        AppendMarkEvent?.Invoke(this, 1, fromNo, id, markParam);
                    }
                }
            }
        }

        /// <summary>
        /// 선택된 Trend에 Mark Vertical을 추가
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMarkVertical(object sender, RoutedEventArgs e)
        {
            // Vertical marks pick their wave the same way as note marks, using
            // MarkVerticalSettingPanel's remembered wave number.
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                DateTime cursorA, cursorB;
                trends[focusTrendIndex].GetCursor(out cursorA, out cursorB);
                if (cursorA != DateTime.MinValue)
                {
                    int monitorGroupNo = 1;
                    long dataNo = -1;
                    GetDataNoOnTime(cursorA, out dataNo, out monitorGroupNo);

                    var waveSettings = displaySetting.groups[GetGroupIndexOfSlot(displaySetting, focusTrendIndex)].waves.ToList().FindAll(item => item.use && item.IsValid() && item.monitorGroupNo == monitorGroupNo).Select(item => item.index).ToList();
                    if (waveSettings.Count > 0)
                    {
                        //이전에 선택한 번호가 waveSettings에 존재하지 않을 경우 변경 필요
                        if (waveSettings.Exists(item => item == MarkVerticalSettingPanel.stcWaveNo) == false)
                            MarkVerticalSettingPanel.stcWaveNo = waveSettings[0];

                        int waveNo = MarkVerticalSettingPanel.stcWaveNo;
                        double yMin = 0, yMax = 0;
                        string text = tbMark.Text;
                        bool diffInfo = true;

                        long id = 0x0001 << focusTrendIndex;
                        // The initial Y band comes from the chosen wave's current Y display range,
                        // so it starts inside the visible area.
                        GetMarkVerticalInitValue(trends[focusTrendIndex], waveNo, out yMin, out yMax);
                        string markParam = DataMarkHelper.MakeMarkVerticalParam(waveNo, yMin, yMax, text, diffInfo);
                        AppendMarkEvent?.Invoke(this, monitorGroupNo, dataNo, id, markParam);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the wave's displayed Y range from the trend and lets DataMarkHelper derive the
        /// mark's lower and upper values from it.
        /// </summary>
        private void GetMarkVerticalInitValue(WTBTrendControl trend, int waveNo, out double yMin, out double yMax)
        {
            double rangeMin, rangeMax;
            trend.GetYAxisDisplayRange(waveNo, out rangeMin, out rangeMax);
            DataMarkHelper.CalcMarkVerticalValueRange(rangeMin, rangeMax, out yMin, out yMax);
        }

        /// <summary>
        /// 선택된 Trend에 Mark Channel을 추가
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMarkChannel(object sender, RoutedEventArgs e)
        {
            // Channel marks need only a placed cursor A. They start with empty ignore and color
            // lists, the first flag true and the other two false.
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                DateTime cursorA, cursorB;
                trends[focusTrendIndex].GetCursor(out cursorA, out cursorB);
                if (cursorA != DateTime.MinValue)
                {
                    int monitorGroupNo = 1;
                    long dataNo = -1;
                    GetDataNoOnTime(cursorA, out dataNo, out monitorGroupNo);

                    List<int> ignoreNoList = new List<int>();
                    List<int> colorNoList = new List<int>();
                    string markParam = DataMarkHelper.MakeMarkChannelParam(ignoreNoList, colorNoList, true, false, false);
                    long id = 0x0001 << focusTrendIndex;
                    AppendMarkEvent?.Invoke(this, monitorGroupNo, dataNo, id, markParam);
                }
            }
        }

        /// <summary>
        /// Mark의 설정을 변경함
        /// </summary>
        private void OnSettingMark(object sender, EventArgs e)
        {
            // Picks the editing dialog by the runtime type of the activated mark. A sender of none
            // of these five types is passed on to the host through MarkActivated, and a null
            // sender is ignored.
            if (sender != null)
            {
                if (sender is Mark)
                {
                    OnChangeMark(sender as Mark);
                }
                else if (sender is MarkNote)
                {
                    OnChangeMarkNote(sender as MarkNote);
                }
                else if (sender is MarkCursor)
                {
                    OnChangeMarkCursor(sender as MarkCursor);
                }
                else if (sender is MarkVertical)
                {
                    OnChangeMarkVertical(sender as MarkVertical);
                }
                else if (sender is MarkChannel)
                {
                    OnChangeMarkChannel(sender as MarkChannel);
                }
                else
                {
                    //Mark Group Setting
                    MarkActivated?.Invoke(sender, e);
                }
            }
        }

        /// <summary>
        /// Mark Dialog를 통해시 변경된 Text를 반영
        /// </summary>
        /// <param name="mark"></param>
        private void OnChangeMark(Mark mark)
        {
            // If the parameter does not parse as a structured plain-mark parameter, the whole
            // string is treated as the text, with time display and lock off.
            string text = "";
            string changeText = "";
            bool showTime = false;
            bool changeShowTime = false;
            bool lockMark = false;
            bool changeLockMark = false;
            if (DataMarkHelper.TryParseMarkParam(mark.Param, out text, out showTime, out lockMark) == false)
            {
                text = mark.Param;
                showTime = false;
                lockMark = false;
            }

            MarkSettingPanel panel = new MarkSettingPanel(text, showTime, lockMark);
            // The dialog callback copies the panel's values out and returns true. The changed
            // values are used only if the dialog result is true.
            var dialogResult = new CustomDialog(Application.Current.MainWindow, Resource.IDS_MarkSetting, true, panel, (sender0) =>
            {
                changeText = panel.text;
                changeShowTime = panel.showTime;
                changeLockMark = panel.lockMark;
                return true;
            }) { Width = 500, Height = 160 }.ShowDialog();

            if (dialogResult.HasValue && dialogResult.Value)
            {
                // The mark is rewritten only when some value differs, so confirming without edits
                // does not touch the trends. Data number and monitor group stay the same.
                if (text != changeText
                    || showTime != changeShowTime
                    || lockMark != changeLockMark)
                {
                    string markParam = DataMarkHelper.MakeMarkParam(changeText, changeShowTime, changeLockMark);
                    UpdateMark(mark, mark.DataNo, markParam, mark.MonitorGroupNo);
                }
            }
        }

        /// <summary>
        /// Mark Note Dialog를 통해 변경된 Wave 번호 또는 Text를 반영
        /// </summary>
        private void OnChangeMarkNote(MarkNote markNote)
        {
            // Only note marks whose parameter parses are editable. A parameter that fails to parse
            // opens no dialog.
            int waveNo;
            int changeWaveNo = 0;
            int alignX, alignY;
            string text;
            string changeText = "";
            bool showChNo, showChName, showValue, showTime;
            bool changeShowChNo = true, changeShowChName = true, changeShowValue = true, changeShowTime = true;

            if (DataMarkHelper.TryParseMarkNoteParam(markNote.Param, out waveNo, out alignX, out alignY, out text,
                                                     out showChNo, out showChName, out showValue, out showTime))
            {
                // The dialog offers every used, valid wave of the focused slot's group, from any
                // monitor group. Choosing a wave from another group can move the mark to another
                // provider.
                var waveSettings = displaySetting.groups[GetGroupIndexOfSlot(displaySetting, focusTrendIndex)].waves.ToList().FindAll(item => item.use && item.IsValid());

                MarkNoteSettingPanel panel = new MarkNoteSettingPanel(dataProviderList, waveSettings, waveNo, text, showChNo, showChName, showValue, showTime);
                // The dialog height depends on the panel's static edit mode: 280 in Normal mode,
                // 250 otherwise.
                int cHeight = MarkNoteSettingPanel.editMode == MarkNoteEditMode.Normal ? 280 : 250;
                var dialogResult = new CustomDialog(Application.Current.MainWindow, Resource.IDS_SingleMarkSetting, true, panel, (sender0) =>
                {
                    changeWaveNo = panel.waveSettingDisp.index;
                    changeText = panel.text;
                    changeShowChNo = panel.showChNo;
                    changeShowChName = panel.showChName;
                    changeShowValue = panel.showValue;
                    changeShowTime = panel.showTime;
                    return true;
                }) { Width = 500, Height = cHeight }.ShowDialog();
                if (dialogResult.HasValue && dialogResult.Value)
                {
                    // The alignment offsets are kept from the old parameter. Only wave, text and
                    // the four show flags are compared and replaced.
                    if (waveNo != changeWaveNo || text != changeText || showChNo != changeShowChNo || showChName != changeShowChName || showValue != changeShowValue || showTime != changeShowTime)
                    {
                        // The confirmed choices become the statics that OnAddMarkSingle uses for
                        // the next new note.
                        MarkNoteSettingPanel.stcWaveNo = changeWaveNo;
                        MarkNoteSettingPanel.stcShowChNo = changeShowChNo;
                        MarkNoteSettingPanel.stcShowChName = changeShowChName;
                        MarkNoteSettingPanel.stcShowValue = changeShowValue;
                        MarkNoteSettingPanel.stcShowTime = changeShowTime;

                        var orgWaveSetting = waveSettings.Find(w => w.index == waveNo);
                        var changeWaveSetting = waveSettings.Find(w => w.index == changeWaveNo);
                        //다른 모니터 그룹의 DataProvider선택으로 DataNo와 모니터 그룹번호를 갱신해야 함
                        var dataNo = markNote.DataNo;
                        var monitorGroupNo = markNote.MonitorGroupNo;
                        // A data number is only meaningful within its own provider, so moving to a
                        // wave from another monitor group converts the mark's time into the new
                        // provider's numbering.
                        if (orgWaveSetting != changeWaveSetting && orgWaveSetting.monitorGroupNo != changeWaveSetting.monitorGroupNo)
                        {
                            var orgProvider = DataHelper.GetProvider(dataProviderList, orgWaveSetting.monitorGroupNo);
                            var changeProvider = DataHelper.GetProvider(dataProviderList, changeWaveSetting.monitorGroupNo);
                            DateTime markTime;
                            orgProvider.GetTime(dataNo, out markTime);
                            // The time is clamped into the new provider's range: before its origin
                            // it maps to OriginNo, after its last sample it maps to NextNo - 1,
                            // and otherwise it maps to GetDataNo of that time.
                            if (markTime < changeProvider.OriginTime)
                            {
                                dataNo = changeProvider.OriginNo;
                            }
                            else if (markTime > DataHelper.GetProviderLastDataTime(changeProvider))
                            {
                                dataNo = changeProvider.NextNo - 1;
                            }
                            else
                            {
                                dataNo = changeProvider.GetDataNo(markTime);
                            }
                            monitorGroupNo = changeWaveSetting.monitorGroupNo;
                        }

                        string markParam = DataMarkHelper.MakeMarkNoteParam(changeWaveNo, alignX, alignY, changeText, changeShowChNo, changeShowChName, changeShowValue, changeShowTime);
                        UpdateMark(markNote, dataNo, markParam, monitorGroupNo);
                    }
                }

            }
        }

        private void OnChangeMarkCursor(MarkCursor markCursor)
        {
            // For range marks, cursor B's data number and the threshold are carried over from the
            // parsed parameter unchanged. Only text and the two difference flags can be edited.
            long diffDataNo;
            string text, changeText = "";
            bool showDiffInfo, changeShowDiffInfo = true;
            bool showDiffTime, changeShowDiffTime = true;
            double thresholdPercent;

            if (DataMarkHelper.TryParseMarkCursorParam(markCursor.Param, out diffDataNo, out text, out thresholdPercent, out showDiffInfo, out showDiffTime))
            {
                MarkCursorSettingPanel panel = new MarkCursorSettingPanel(text, showDiffInfo, showDiffTime);
                var dialogResult = new CustomDialog(Application.Current.MainWindow, Resource.IDS_RangeMarkSetting, true, panel, (sender0) =>
                {
                    changeText = panel.text;
                    changeShowDiffInfo = panel.showDiffInfo;
                    changeShowDiffTime = panel.showDiffTime;
                    return true;
                }) { Width = 500, Height = 200 }.ShowDialog();
                if (dialogResult.HasValue && dialogResult.Value)
                {
                    if (text != changeText || showDiffInfo != changeShowDiffInfo || showDiffTime != changeShowDiffTime)
                    {
                        // Data number and monitor group are kept, so the range still starts at the
                        // same sample.
                        string markParam = DataMarkHelper.MakeMarkCursorParam(diffDataNo, changeText, thresholdPercent, changeShowDiffInfo, changeShowDiffTime);
                        UpdateMark(markCursor, markCursor.DataNo, markParam, markCursor.MonitorGroupNo);
                    }
                }
            }
        }

        private void OnChangeMarkVertical(MarkVertical markVertical)
        {
            // Vertical marks keep their Y band from the parsed parameter. Wave, text and the
            // difference flag can change.
            int waveNo, changeWaveNo = 0;
            double yAxisMin, yAxisMax;
            string text, changeText = "";
            bool showDiffInfo, changeShowDiff = true;

            if (DataMarkHelper.TryParseMarkVerticalParam(markVertical.Param, out waveNo, out yAxisMin, out yAxisMax, out text, out showDiffInfo))
            {
                var waveSettings = displaySetting.groups[GetGroupIndexOfSlot(displaySetting, focusTrendIndex)].waves.ToList().FindAll(item => item.use && item.IsValid());

                MarkVerticalSettingPanel panel = new MarkVerticalSettingPanel(dataProviderList, waveSettings, waveNo, text, showDiffInfo);
                var dialogResult = new CustomDialog(Application.Current.MainWindow, Resource.IDS_VerticalMarkSetting, true, panel, (sender0) =>
                {
                    changeWaveNo = panel.waveSettingDisp.index;
                    changeText = panel.text;
                    changeShowDiff = panel.showDiffInfo;
                    return true;
                }) { Width = 500, Height = 200 }.ShowDialog();
                if (dialogResult.HasValue && dialogResult.Value)
                {
                    if (waveNo != changeWaveNo || text != changeText || showDiffInfo != changeShowDiff)
                    {
                        // Stores the chosen wave so the next vertical mark defaults to it.
                        MarkVerticalSettingPanel.stcWaveNo = changeWaveNo;

                        var orgWaveSetting = waveSettings.Find(w => w.index == waveNo);
                        var changeWaveSetting = waveSettings.Find(w => w.index == changeWaveNo);
                        //다른 모니터 그룹의 DataProvider선택으로 DataNo와 모니터 그룹번호를 갱신해야 함
                        var dataNo = markVertical.DataNo;
                        var monitorGroupNo = markVertical.MonitorGroupNo;
                        // Same provider change and clamping as for note marks: the mark's time is
                        // re-expressed in the new monitor group's data numbering.
                        if (orgWaveSetting != changeWaveSetting && orgWaveSetting.monitorGroupNo != changeWaveSetting.monitorGroupNo)
                        {
                            var orgProvider = DataHelper.GetProvider(dataProviderList, orgWaveSetting.monitorGroupNo);
                            var changeProvider = DataHelper.GetProvider(dataProviderList, changeWaveSetting.monitorGroupNo);
                            DateTime markTime;
                            orgProvider.GetTime(dataNo, out markTime);
                            if (markTime < changeProvider.OriginTime)
                            {
                                dataNo = changeProvider.OriginNo;
                            }
                            else if (markTime > DataHelper.GetProviderLastDataTime(changeProvider))
                            {
                                dataNo = changeProvider.NextNo - 1;
                            }
                            else
                            {
                                dataNo = changeProvider.GetDataNo(markTime);
                            }
                            monitorGroupNo = changeWaveSetting.monitorGroupNo;
                        }
                        // The original yAxisMin and yAxisMax are written back unchanged, even if
                        // the wave changes.
                        string markParam = DataMarkHelper.MakeMarkVerticalParam(changeWaveNo, yAxisMin, yAxisMax, changeText, changeShowDiff);
                        UpdateMark(markVertical, dataNo, markParam, monitorGroupNo);
                    }
                }
            }
        }

        private void OnChangeMarkChannel(MarkChannel markChannel)
        {
            // The three show flags start false and are filled by the parse. The lists come back
            // from the parse as well and are written back untouched.
            bool changeShowChNo = true, changeShowChName = true, changeShowValue = true;
            bool showChNo = false, showChName = false, showValue = false;
            List<int> ignoreNoList = null, colorNoList = null;
            // The lists and flags are passed by ref, so the parse fills them in place.
            if (DataMarkHelper.TryParseMarkChannelParam(markChannel.Param, ref ignoreNoList, ref colorNoList, ref showChNo, ref showChName, ref showValue))
            {
                MarkChannelSettingPanel panel = new MarkChannelSettingPanel(showChNo, showChName, showValue);
                var dialogResult = new CustomDialog(Application.Current.MainWindow, Resource.IDS_SingleMarkSetting, true, panel, (sender0) =>
                {
                    changeShowChNo = panel.showChNo;
                    changeShowChName = panel.showChName;
                    changeShowValue = panel.showValue;
                    return true;
                }) { Width = 550, Height = 160 }.ShowDialog();
                if (dialogResult.HasValue && dialogResult.Value)
                {
                    if (showChNo != changeShowChNo || showChName != changeShowChName || showValue != changeShowValue)
                    {
                        // The confirmed flags become the statics that the channel settings panel
                        // holds.
                        MarkChannelSettingPanel.stcShowChNo = changeShowChNo;
                        MarkChannelSettingPanel.stcShowChName = changeShowChName;
                        MarkChannelSettingPanel.stcShowValue = changeShowValue;

                        string markParam = DataMarkHelper.MakeMarkChannelParam(ignoreNoList, colorNoList, changeShowChNo, changeShowChName, changeShowValue);
                        UpdateMark(markChannel, markChannel.DataNo, markParam, markChannel.MonitorGroupNo);
                    }
                }
            }
        }

        /// <summary>
        /// Mark 위치의 값이 변경됨을 알림
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMarkValueChanged(object sender, EventArgs e)
        {
            // Relays a child trend's mark value change to the host with the original sender.
            if (MarkValueChanged != null)
            {
                MarkValueChanged(sender, e);
            }
        }

        /// <summary>
        /// Deletes by time range, not by mark object. The focused slot's two cursors are sorted
        /// into min and max, and the host gets the slot index through DeleteMarkEvent.
        /// </summary>
        private void OnDeleteMark(object sender, RoutedEventArgs e)
        {
            //현재 포커스 된 Trend의 Cursor 영역에 속하는 Mark를 제거함
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                DateTime cursorA, cursorB;
                trends[focusTrendIndex].GetCursor(out cursorA, out cursorB);

                DateTime minTime, maxTime;
                // The cursors can sit in either order. For example, A at 10:05 and B at 10:00 give
                // a range of 10:00 to 10:05.
                if (cursorA < cursorB)
                {
                    minTime = cursorA;
                    maxTime = cursorB;
                }
                else
                {
                    minTime = cursorB;
                    maxTime = cursorA;
                }

                if (DeleteMarkEvent != null)
                {
                    // Passes 0 as the first number and the slot index as the second, the same
                    // shape as the single-mark deletion relay.
                    DeleteMarkEvent(this, 0, focusTrendIndex, minTime, maxTime);
                }
            }
        }

        /// <summary>
        /// 알람 상태를 확인으로 바꿈
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAlarmAck(object sender, RoutedEventArgs e)
        {
            // Passes the click straight to the host. Nothing here clears the alarm state.
            if (AlarmAckEvent != null)
            {
                AlarmAckEvent(sender, e);
            }
        }

        private void OnMinimizePanel(object sender, RoutedEventArgs e)
        {
            // Swaps the two buttons so that only the opposite action is offered, then tells the
            // host.
            btnMinimizePanel.Visibility = Visibility.Collapsed;
            btnMaximizePanel.Visibility = Visibility.Visible;

            if (MinimizePanelEvent != null)
            {
                MinimizePanelEvent(sender, e);
            }
        }

        private void OnMaximizePanel(object sender, RoutedEventArgs e)
        {
            // Swaps the two buttons back so minimize is offered again, then tells the host.
            btnMinimizePanel.Visibility = Visibility.Visible;
            btnMaximizePanel.Visibility = Visibility.Collapsed;

            if (MaximizePanelEvent != null)
            {
                MaximizePanelEvent(sender, e);
            }
        }

        /// <summary>
        /// Mouse Click했을 때 선택된 Trend로 표시하도록 함
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTrendFocused(object sender, RoutedEventArgs e)
        {
            // Finds the slot by reference. A sender that is not one of the four trends leaves the
            // focus unchanged.
            int oldValue = focusTrendIndex;
            //실제 선택된 Trend Index를 찾음
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i] == sender)
                {
                    focusTrendIndex = i;
                    break;
                }
            }

            // The border and TrendFocusChanged are updated only on a real change, so repeated
            // clicks on the focused slot do nothing.
            if (focusTrendIndex != oldValue)
            {
                ShowFocusTrendBorder();

                if (TrendFocusChanged != null)
                {
                    TrendFocusChanged(this, null);
                }
            }
        }

        /// <summary>
        /// Cursor를 숨김(현재 포커스된 Trend)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnEraseCursor(object sender, RoutedEventArgs e)
        {
            if (focusTrendIndex >= 0 && focusTrendIndex < trends.Length)
            {
                // Besides hiding the cursors, the host is told with MinValue for both times, the
                // value this control uses to mean "no cursor".
                trends[focusTrendIndex].HideCursor();
                if (CursorChangedEvent != null)
                    CursorChangedEvent(trends[focusTrendIndex], DateTime.MinValue, DateTime.MinValue);
            }
        }

        /// <summary>
        /// X축의 자동 확대/축소 상태를 변경함
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAutoX(object sender, RoutedEventArgs e)
        {
            // The toggle's new state goes to every visible slot. Turning auto on also zooms each
            // slot's X axis to its full range without using the cursors.
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].SetZoomAutoMode(btnAutoX.IsChecked.Value);
                    if (btnAutoX.IsChecked.Value)
                        trends[i].AutoZoomXAxis(false);
                }
            }

            // The choice is stored in the setting, and the manual X zoom buttons are enabled or
            // disabled to match.
            displaySetting.autoX = btnAutoX.IsChecked.Value;

            IsZoomXEnable = !btnAutoX.IsChecked.Value;
            OnPropertyChanged("IsZoomXEnable");
        }

        /// <summary>
        /// Y축의 자동 확대/축소 상태를 변경함
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAutoY(object sender, RoutedEventArgs e)
        {
            // Same pattern as OnAutoX for the Y axis, but turning auto on does not force an
            // immediate zoom.
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].SetYZoomAutoMode(btnAutoY.IsChecked.Value);
                }
            }

            displaySetting.autoY = btnAutoY.IsChecked.Value;

            IsZoomYEnable = !btnAutoY.IsChecked.Value;
            OnPropertyChanged("IsZoomYEnable");
        }

        /// <summary>
        /// 모든 Trend의 Cursor에 해당하는 값을 표시할 지 설정함
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCursorValue(object sender, RoutedEventArgs e)
        {
            // The flag is written to every group in the setting, used or not, but only the visible
            // slots redraw.
            bool showCursor = btnCursorValue.IsChecked.Value;
            //Trend Display Setting 
            for (int i = 0; i < displaySetting.groups.Length; ++i)
            {
                displaySetting.groups[i].showCursorValue = showCursor;
            }

            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].ShowCursorValue(showCursor);
                }
            }
        }

        private void OnTrendClipY(object sender, RoutedEventArgs e)
        {
            // The clip state goes to every visible slot. Nothing is stored in the display setting.
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    trends[i].SetLimitMode(btnClipY.IsChecked.Value);
                }
            }
        }

        private void OnSettingClicked(object sender, RoutedEventArgs e)
        {
            // The detail settings dialog is left to the host.
            DetailSettingEvent?.Invoke(sender, e);
        }

        private void ShowTrend(object sender, RoutedEventArgs e)
        {
            // Shows the trend panel and every trend-only toolbar button. The digital panel is set
            // Hidden rather than Collapsed, and IsTrend makes UpdateData refresh trends.
            trendPanel.Visibility = Visibility.Visible;
            digitalPanel.Visibility = Visibility.Hidden;

            IsTrend = true;

            btnLinkCursor.Visibility = Visibility.Visible;
            btnZoomIn.Visibility = Visibility.Visible;
            btnZoomOut.Visibility = Visibility.Visible;
            btnZoomAuto.Visibility = Visibility.Visible;
            btnZoomAutoFull.Visibility = Visibility.Visible;
            btnAutoX.Visibility = Visibility.Visible;
            btnZoomInY.Visibility = Visibility.Visible;
            btnZoomOutY.Visibility = Visibility.Visible;
            btnAutoY.Visibility = Visibility.Visible;
            btnZoneFull.Visibility = Visibility.Visible;
            btnZoneSlide.Visibility = Visibility.Visible;
            btnZoneAuto.Visibility = Visibility.Visible;
            btnZoneUser.Visibility = Visibility.Visible;
            btnLineSmall.Visibility = Visibility.Visible;
            btnLineNormal.Visibility = Visibility.Visible;
            btnLineBig.Visibility = Visibility.Visible;
            btnEraseCursor.Visibility = Visibility.Visible;
            btnCursorValue.Visibility = Visibility.Visible;
            btnClipY.Visibility = Visibility.Visible;
            btnAddMark.Visibility = Visibility.Visible;
            btnSelectMarkType.Visibility = Visibility.Visible;
            btnDeleteMark.Visibility = Visibility.Visible;
            tbMark.Visibility = Visibility.Visible;

            ShowTrendEvent?.Invoke(this, null);
            UpdateMonitorTypeButtons(GroupMonitorType.Trend);
        }

        public void ShowDigital(object sender, RoutedEventArgs e)
        {
            // The mirror of ShowTrend. It hides the trend panel and collapses every trend-only
            // toolbar button, and IsTrend = false makes UpdateData refresh the digital slots.
            trendPanel.Visibility = Visibility.Hidden;
            digitalPanel.Visibility = Visibility.Visible;

            IsTrend = false;

            btnLinkCursor.Visibility = Visibility.Collapsed;
            btnZoomIn.Visibility = Visibility.Collapsed;
            btnZoomOut.Visibility = Visibility.Collapsed;
            btnZoomAuto.Visibility = Visibility.Collapsed;
            btnZoomAutoFull.Visibility = Visibility.Collapsed;
            btnAutoX.Visibility = Visibility.Collapsed;
            btnZoomInY.Visibility = Visibility.Collapsed;
            btnZoomOutY.Visibility = Visibility.Collapsed;
            btnAutoY.Visibility = Visibility.Collapsed;
            btnZoneFull.Visibility = Visibility.Collapsed;
            btnZoneSlide.Visibility = Visibility.Collapsed;
            btnZoneAuto.Visibility = Visibility.Collapsed;
            btnZoneUser.Visibility = Visibility.Collapsed;
            btnLineSmall.Visibility = Visibility.Collapsed;
            btnLineNormal.Visibility = Visibility.Collapsed;
            btnLineBig.Visibility = Visibility.Collapsed;
            btnEraseCursor.Visibility = Visibility.Collapsed;
            btnCursorValue.Visibility = Visibility.Collapsed;
            btnClipY.Visibility = Visibility.Collapsed;
            btnAddMark.Visibility = Visibility.Collapsed;
            btnSelectMarkType.Visibility = Visibility.Collapsed;
            btnDeleteMark.Visibility = Visibility.Collapsed;
            tbMark.Visibility = Visibility.Collapsed;

            ShowDigitalEvent?.Invoke(this, null);
            UpdateMonitorTypeButtons(GroupMonitorType.Digital);
        }

        /// <summary>
        /// Mouse Click했을 때 선택된 Digital로 표시하도록 함
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDigitalFocused(object sender, RoutedEventArgs e)
        {
            //실제 선택된 Digital Index를 찾음
            for (int i = 0; i < digitals.Length; ++i)
            {
                // Records the digital slot found by reference. Unlike trend focus, there is no
                // change check and no event.
                if (digitals[i] == sender)
                {
                    focusDigitalIndex = i;
                    break;
                }
            }
        }

        private void OnTrendLinkCursor(object sender, RoutedEventArgs e)
        {
            // Only stores the link state. The cursor handler in the constructor reads the button
            // directly each time.
            displaySetting.isLink = btnLinkCursor.IsChecked.Value;
        }

        #endregion

        #region private helper
        /// <summary>
        /// 현재 선택된(FocusIndex) Trend의 Border Color를 설정함
        /// </summary>
        private void ShowFocusTrendBorder()
        {
            //모두 Transparent로 처리
            border01.BorderBrush = System.Windows.Media.Brushes.Transparent;
            border02.BorderBrush = System.Windows.Media.Brushes.Transparent;
            border03.BorderBrush = System.Windows.Media.Brushes.Transparent;
            border04.BorderBrush = System.Windows.Media.Brushes.Transparent;

            //focus된 Trend는 Sky Color로 표시
            System.Windows.Media.Brush focusBorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 204, 255));
            // All four borders are cleared first, then the focused slot's border gets a new
            // light-blue brush. With index -1 every border stays transparent.
            if (focusTrendIndex == 0)
                border01.BorderBrush = focusBorderBrush;
            if (focusTrendIndex == 1)
                border02.BorderBrush = focusBorderBrush;
            if (focusTrendIndex == 2)
                border03.BorderBrush = focusBorderBrush;
            if (focusTrendIndex == 3)
                border04.BorderBrush = focusBorderBrush;
        }

        /// <summary>
        /// Alarm Sound를 Loop로 재생하는 AlarmSoundPlayer를 생성함
        /// </summary>
        private void CreateAlarmSoundPlayer()
        {
            // The sound file is alarm.wav in the application's base directory. It is opened while
            // muted and unmuted right after.
            alarmSoundPlayer = new MediaPlayer();
            string path = AppDomain.CurrentDomain.BaseDirectory + "alarm.wav";
            alarmSoundPlayer.IsMuted = true;
            alarmSoundPlayer.Open(new Uri(path));
            alarmSoundPlayer.IsMuted = false;
            // The handler keeps a reference to the same player field. Nothing removes it, because
            // the player is never replaced once created.
            alarmSoundPlayer.MediaEnded += (object sender, EventArgs e) => { alarmSoundPlayer.Position = TimeSpan.FromMilliseconds(1); }; // for looping
        }

        private void UpdateMark(MarkBase mark, long dataNo, string param, int monitorGroupNo)
        {
            // A mark is updated on each visible slot whose bit is set in the mark's group mask.
            // For example, group 6 (binary 110) updates slots 1 and 2. The loop stops at the first
            // hidden slot, because visible slots always start at 0.
            for (int i = 0; i < trends.Length; ++i)
            {
                if (trends[i].Visibility == Visibility.Visible)
                {
                    long trendID = 0x0001 << i;

                    if ((mark.Group & trendID) > 0)
                    {
                        trends[i].UpdateMark(mark, dataNo, param, monitorGroupNo);
                    }
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// 현재 Setting으로 Toolbar 상태를 갱신
        /// </summary>
        private void UpdateToolBar()
        {
            // Both values come from group 0 of the setting, so this needs displaySetting to be
            // set, as it is at the end of Setup.
            UpdateZoneTypeTool(GetSelectedZoneType());
            UpdateLineWidthTool(GetTrendLineSize());
        }

        private void UpdateZoneTypeTool(TrendZone zone)
        {
            // Exactly one zone toggle ends up checked for a defined zone value.
            btnZoneFull.IsChecked = zone == TrendZone.Full;
            btnZoneSlide.IsChecked = zone == TrendZone.Slide;
            btnZoneAuto.IsChecked = zone == TrendZone.Auto;
            btnZoneUser.IsChecked = zone == TrendZone.User;
        }

        private void UpdateLineWidthTool(TrendLineSize size)
        {
            // Exactly one line-size toggle ends up checked for a defined size.
            btnLineSmall.IsChecked = size == TrendLineSize.Small;
            btnLineNormal.IsChecked = size == TrendLineSize.Normal;
            btnLineBig.IsChecked = size == TrendLineSize.Big;
        }

        private void UpdateAutoZoomButtons(bool autoZoomX, bool autoZoomY)
        {
            // Sets both auto toggles and their zoom-enable flags in one step and raises both
            // notifications.
            btnAutoX.IsChecked = autoZoomX;
            btnAutoY.IsChecked = autoZoomY;
            IsZoomXEnable = !autoZoomX;
            IsZoomYEnable = !autoZoomY;
            OnPropertyChanged("IsZoomXEnable");
            OnPropertyChanged("IsZoomYEnable");
        }

        private void UpdateMonitorTypeButtons(GroupMonitorType monitorType)
        {
            // Keeps the two panel-switch toggles mutually exclusive.
            btnShowTrend.IsChecked = monitorType == GroupMonitorType.Trend;
            btnShowDigital.IsChecked = monitorType == GroupMonitorType.Digital;
        }

        /// <summary>
        /// Returns the group index shown in the given slot, in the same order as Setup fills slots.
        /// </summary>
        internal static int GetGroupIndexOfSlot(DisplaySetting setting, int slot)
        {
            // A null setting maps each slot to the group with the same number.
            if (setting == null)
                return slot;
            int count = 0;
            for (int i = 0; i < setting.groups.Length; ++i)
            {
                if (setting.groups[i].use)
                {
                    // Walks the groups the same way Setup does. With use = [false, true, true],
                    // slot 1 returns group 2. A slot past the number of used groups falls back to
                    // its own number.
                    if (count == slot)
                        return i;
                    ++count;
                }
            }
            return slot;
        }
        #endregion
        #endregion

        public TrendLineSize GetTrendLineSize()
        {
            // The group 0 value is treated as the line size for the whole control. The stored int
            // is cast straight to the enum.
            return (TrendLineSize)displaySetting.groups[0].lineWidth;
        }

        public TrendZone GetSelectedZoneType()
        {
            // The zone mode is likewise read from group 0 only and cast from its stored int.
            return (TrendZone)displaySetting.groups[0].zoneMode;
        }
    }
}

/*
 * Hosts a tab control in which each tab shows one display group, with one
 * WSingleIntervalMonitorPanel for each monitor group that uses it, stacked in a grid and separated
 * by splitters. Setup builds the tabs and wires every panel's cursor, update-mode, focus and mark
 * events back to this control. The control then copies cursor and update-mode changes to the
 * sibling panels in the selected tab. Toolbar handlers act on the focused panel, found through
 * focusMonitorIndexs under the number GetActiveGroupNo returns. Marks are never changed here;
 * dialogs collect values and the result goes out through AppendMarkEvent, UpdateMarkEvent or
 * DeleteMarkEvent. Print pages through a cached PrintPageManager from PrePrint onward and draws
 * each page with System.Drawing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.Monitor;
using MelviRix.Platform;
using MelviRix.Wpf.Controls;

namespace MelviRix.WPF.Controls.Monitor
{
    public partial class WMultiIntervalMonitorPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Display mode chosen for each MonitorGroupNo. ClearGroupMonitor does not empty it, so a
        /// later Setup reapplies the last mode for groups it already knows, and a group seen for
        /// the first time defaults to Trend. OnGroupMonitorChanged reapplies it to the panels of a
        /// newly selected tab, so a mode chosen in one tab also holds for that monitor group's
        /// panels in the other tabs.
        /// </summary>
        private Dictionary<int, GroupMonitorType> monitorTypes = new Dictionary<int, GroupMonitorType>();
        /// <summary>
        /// Read by Setup, which copies it into IsHistoryWave on each new panel, and by the two mode
        /// visibility getters. Setting it raises no notification; Setup raises one for
        /// "IsHistoryMode" at its end, so set it before calling Setup.
        /// </summary>
        public bool IsHistoryMode { get; set; }
        /// <summary>
        /// The inverse of the auto-X toggle. OnAutoX and UpdateAutoZoomButtons change it and then
        /// raise PropertyChanged, so bindings on the manual X-zoom buttons follow. IsZoomYEnable is
        /// handled the same way for the Y axis.
        /// </summary>
        public bool IsZoomXEnable { get; private set; }
        public bool IsZoomYEnable { get; private set; }
        public bool ShowMarkTool { get; set; }
        public bool ShowAlarmTool { get; set; }
        public bool ShowDetailSettingTool { get; set; }
        public bool ShowTabHeader { get; set; }


        /// <summary>
        /// Complement of HistoryModeToolVisibility. Both depend only on IsHistoryMode, so exactly
        /// one of the two tool sets is Visible at a time.
        /// </summary>
        public Visibility RealTimeModeToolVisibility
        {
            get
            {
                if( IsHistoryMode == false )
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        public Visibility HistoryModeToolVisibility
        {
            get
            {
                if( IsHistoryMode )
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        public Visibility MarkToolVisibility
        {
            get
            {
                if( ShowMarkTool )
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// When off this returns Hidden rather than Collapsed, unlike the other tool visibilities,
        /// so the alarm tool keeps its layout space while invisible.
        /// </summary>
        public Visibility AlarmToolVisibility
        {
            get
            {
                if( ShowAlarmTool )
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }
        public Visibility DetailSettingToolVisibility
        {
            get
            {
                if( ShowDetailSettingTool )
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        bool isLvrt = false;
        /// <summary>
        /// The setter raises change notifications for the two properties derived from isLvrt, not
        /// for IsLvrt itself, so bindings on the LVRT mark button and on the default mark choice
        /// refresh when the flag changes.
        /// </summary>
        public bool IsLvrt
        {
            get { return isLvrt; }
            set 
            {
                isLvrt = value;
                OnPropertyChanged("LVRTMarkToolVisibility");
                OnPropertyChanged("IsDefaultShowLVRTMarkBtn");
            }
        }
        /// <summary>
        /// Combines both flags. With isLvrt false the tool is Collapsed. With isLvrt true it takes
        /// MarkToolVisibility, so it is Visible only when ShowMarkTool is also set; for example,
        /// isLvrt true and ShowMarkTool false gives Collapsed.
        /// </summary>
        public Visibility LVRTMarkToolVisibility
        {
            get
            {
                if( isLvrt )
                {
                    return MarkToolVisibility;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Mirrors isLvrt. OnAddSelectedTypeMark reads it to decide whether the add-mark button,
        /// when it carries no Tag, creates a plain mark or an LVRT mark.
        /// </summary>
        public bool IsDefaultShowLVRTMarkBtn
        {
            get
            {
                if( isLvrt )
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Set only near the end of Setup, and only on the path where the first group has a
        /// DisplaySetting. It is true when groups were given and at least one tab was built.
        /// </summary>
        public bool IsToolbarEnabled { get; private set; }

        /// <summary>
        /// GDI+ resources shared by all the print drawing helpers: an 8-point font and a black
        /// brush and pen. The StringFormat objects below all center text vertically and differ only
        /// in horizontal alignment; DrawGridStr chooses between the centered and far-aligned
        /// formats.
        /// </summary>
        Font font = new Font( DrawSetting.fontName, 8 );
        SolidBrush brush = new SolidBrush( System.Drawing.Color.Black );
        System.Drawing.Pen pen = new System.Drawing.Pen( System.Drawing.Color.Black );
        StringFormat centerFormat = new StringFormat()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        StringFormat leftFormat = new StringFormat()
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Center
        };
        StringFormat rightFormat = new StringFormat()
        {
            Alignment = StringAlignment.Far,
            LineAlignment = StringAlignment.Center
        };

        public WMultiIntervalMonitorPanel()
        {
            this.InitializeComponent();

            // The handler is stored in a field rather than written inline, so that Setup can add
            // this exact delegate instance to each panel and SyncAllCursor can remove and re-add
            // it. It turns the sender's two cursor positions into times, so that panels with
            // different data sources line up by time rather than by sample number.
            CursorChangedEventHandler = new TrendCursorChangedEvent( ( sender, cursorA, cursorB ) =>
            {
                if( sender != null && sender is WSingleIntervalMonitorPanel )
                {
                    WSingleIntervalMonitorPanel trend = sender as WSingleIntervalMonitorPanel;
                    DateTime startCursorTime = trend.GetCursorTime( cursorA );
                    DateTime endCursorTime = trend.GetCursorTime( cursorB );
                    SyncAllCursor( sender, startCursorTime, endCursorTime );
                }
            } );

            // Stored for the same reason as the cursor handler: SyncAllUpdateMode detaches and
            // reattaches this instance while it pushes the new mode to the sibling panels.
            updateModeChangedEventHandler = new UpdateModeChangedEventHandler( ( sender, newMode ) =>
            {
                if( sender != null && sender is WSingleIntervalMonitorPanel )
                {
                    SyncAllUpdateMode( sender, newMode );
                }
            } );

            focusMonitorIndexs = new Dictionary<int, int>();

            IsHistoryMode = false;
            IsZoomXEnable = true;
            IsZoomYEnable = true;
            // The control is its own binding source, so the XAML bindings reach the visibility and
            // enable properties declared here.
            DataContext = this;
        }

        /// <summary>
        /// The list last passed to Setup. Print, OnAlarmAck and GetFocusMonitorGroupInfo read it,
        /// so those paths expect Setup to have run with a non-null list.
        /// </summary>
        List<SMonitorGroupInfo> monitorGroups = null;
        UpdateModeChangedEventHandler updateModeChangedEventHandler = null;
        /// <summary>
        /// Maps the value GetActiveGroupNo returns for a tab to the position of the focused panel
        /// inside that tab's panel list. Setup starts each tab at 0. OnTrendFocused overwrites the
        /// entry and stores -1 when the sender is not one of that tab's panels.
        /// </summary>
        Dictionary<int, int> focusMonitorIndexs = null;
        /// <summary>
        /// Outgoing callbacks. The mark handlers only build a parameter string and raise these; the
        /// host is expected to store the mark and call back into AddMark, UpdateMark or DeleteMark
        /// so that the panels redraw it.
        /// </summary>
        public AppendMarkEventHandler AppendMarkEvent = null;
        public UpdateMarkEventHandler UpdateMarkEvent = null;
        public DeleteMarkEventHandler DeleteMarkEvent = null;
        public TrendCursorChangedEvent CursorChangedEventHandler = null;
        public SelectedGroupChanged SelectedGroupChanged = null;
        public EventHandler AlarmAckEvent = null;
        public EventHandler MinimizePanelEvent = null;
        public EventHandler MaximizePanelEvent = null;
        public EventHandler TrendFocusPreChanged = null;
        public EventHandler TrendFocusChanged = null;
        public EventHandler DetailSettingEvent = null;
        public EventHandler PauseOnEvent = null;
        public EventHandler PauseOffEvent = null;
        public LVRTRatedValueGetter LVRTRatedValueGetter = null;

        public EventHandler MarkValueChanged = null;
        public EventHandler MarkActivated = null;
        public EventHandler MarkDeleted = null;

        /// <summary>
        /// Image callbacks for image marks. The panels receive lambdas that read these fields at
        /// call time, so the host may assign them before or after Setup.
        /// </summary>
        public Func<string, System.Drawing.Image> ReqImageFunc = null;
        public Func<string, string, bool> SaveImageFunc = null;
        public Action<string> DeleteImageFunc = null;

        /// <summary>
        /// Static, so it is shared by every instance and outlives Setup. Setup applies it to the
        /// panels it has just built, which means a minimize in one instance makes the next Setup of
        /// any instance start minimized.
        /// </summary>
        public static bool maximized = true;
        /// <summary>
        /// Rebuilds all tabs from scratch. Old panels are hidden and finalized first, then one tab
        /// is made for each display group defined in the first group's DisplaySetting that any
        /// group uses. CheckGroupSetting indexes every group's DisplaySetting.groups with that same
        /// index, so those arrays are expected to be at least as long as the first group's. When
        /// the list is null, empty or the first group has no DisplaySetting, the old tabs are still
        /// removed but nothing new is built and no property notifications are raised.
        /// </summary>
        public void Setup( List<SMonitorGroupInfo> monitorGroups )
        {
            ClearGroupMonitor();
            // The focus entries belong to the tabs that ClearGroupMonitor just removed, so they
            // are cleared together with them; the loop below adds a fresh entry for each tab it
            // builds.
            focusMonitorIndexs.Clear();

            this.monitorGroups = monitorGroups;

            // make tab with display settings
            if( monitorGroups != null &&
                monitorGroups.Count > 0 &&
                monitorGroups[0].DisplaySetting != null )
            {
                // Here, index is the display group number. A tab is created only when at least one
                // monitor group marks that display group as used. Inside a tab, a panel is added
                // only for monitor groups whose channels pass CheckGroupChannels for this index.
                for( int index = 0; index < monitorGroups[0].DisplaySetting.groups.Length; index++ )
                {
                    GroupSetting group = monitorGroups[0].DisplaySetting.groups[index];
                    if( CheckGroupSetting( index, monitorGroups ) )
                    {
                        ColorAnimationTabItem item = new ColorAnimationTabItem();

                        Grid container = new Grid();
                        int monitorCount = 0;
                        for( int i = 0; i < monitorGroups.Count; i++ )
                        {
                            IDataProvider dataProvider = monitorGroups[i].DataProvider;
                            DisplaySetting setting = monitorGroups[i].DisplaySetting;
                            if( DisplaySettingHelper.CheckGroupChannels( dataProvider, setting, index ) ) // display trend setting
                            {
                                // Row layout: panels sit on even rows and 2-pixel splitter rows on
                                // odd rows. With three qualifying groups the rows are panel 0,
                                // splitter 1, panel 2, splitter 3, panel 4. The splitter row
                                // 2*monitorCount-1 is added before the panel row 2*monitorCount,
                                // so both indices match the RowDefinitions added so far.
                                if( monitorCount > 0 )
                                {
                                    RowDefinition grid = new RowDefinition();
                                    grid.Height = new GridLength( 2 );
                                    container.RowDefinitions.Add( grid );

                                    GridSplitter splitter = new GridSplitter();
                                    splitter.SetValue( Grid.RowProperty, 2 * monitorCount - 1 );
                                    splitter.Height = 2;
                                    splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                                    splitter.VerticalAlignment = VerticalAlignment.Center;
                                    container.Children.Add( splitter );
                                }

                                WSingleIntervalMonitorPanel newPanel = new WSingleIntervalMonitorPanel();
                                // Only the first panel in each tab wires its minimize and maximize
                                // buttons to this control. The handlers then act on the panels of
                                // every tab.
                                newPanel.IsFirstPanel = ( monitorCount == 0 );
                                if( newPanel.IsFirstPanel )
                                {
                                    newPanel.btnMinimizePanel.Click += OnMinimizePanel;
                                    newPanel.btnMaximizePanel.Click += OnMaximizePanel;
                                }
                                newPanel.IsHistoryWave = this.IsHistoryMode;
                                int minScale, maxScale;
                                // The scale range depends on the data count. LimitScale clamps
                                // dataPerLine in every group of this setting in place, which
                                // changes the caller's DisplaySetting object. Because this runs
                                // before newPanel.Setup, the panel receives the clamped values.
                                CalcMinMaxScale( dataProvider.DataNum, out minScale, out maxScale );
                                LimitScale( setting, minScale, maxScale );
                                newPanel.SetMinScale( minScale );
                                newPanel.SetMaxScale( maxScale );
                                newPanel.Setup( monitorGroups[i].MonitorGroupNo, dataProvider, setting, index );

                                RowDefinition panel = new RowDefinition();
                                container.RowDefinitions.Add( panel );
                                newPanel.SetValue( Grid.RowProperty, monitorCount * 2 );
                                container.Children.Add( newPanel );

                                //---- add event handler
                                newPanel.CursorChangedEvent += CursorChangedEventHandler;
                                // The shared stored handler instances are added here, not new
                                // lambdas, so that SyncAllCursor and SyncAllUpdateMode can detach
                                // exactly these subscriptions.
                                newPanel.UpdateModeChanged += updateModeChangedEventHandler;
                                newPanel.MouseDownEventHandler += OnTrendFocused;
                                // A zone change made inside a panel refreshes the toolbar, so the
                                // zone buttons follow the focused panel.
                                newPanel.ZoneTypeChanged += ( s, args ) => UpdateToolBar();
                                newPanel.MarkActivated += OnMarkSetting;
                                newPanel.MarkValueChanged += ( s, args ) =>
                                {
                                    MarkValueChanged?.Invoke(s, args);
                                };
                                newPanel.MarkDeleted = (s, args) => MarkDeleted?.Invoke(s, args);

                                // These lambdas forward to the host callbacks, which may be null;
                                // in that case the request image function returns null and delete
                                // does nothing.
                                newPanel.ReqImageFunc = (file) => ReqImageFunc?.Invoke(file);
                                newPanel.DeleteImageFunc = (file) => DeleteImageFunc?.Invoke(file);
                                
                                // The first time a monitor group is seen it gets Trend. After
                                // that, its stored mode is reused. SetMonitorType also stores the
                                // mode and refreshes the toolbar each time it is called.
                                if( monitorTypes.ContainsKey( newPanel.MonitorGroupNo ) == false )
                                {
                                    monitorTypes[newPanel.MonitorGroupNo] = GroupMonitorType.Trend;
                                }
                                SetMonitorType( newPanel, monitorTypes[newPanel.MonitorGroupNo] );
                                newPanel.StatusPanelChangedEvent += Panel_StatusPanelChangedEvent;
                                

                                monitorCount++;
                            }
                        }
                        item.Content = container;
                        item.Header = group.groupName;
                        tabControlGroupMonitor.Items.Add( item );

                        // Each new tab starts with its first panel focused. The key is the display
                        // group index, which is also the number GetFocusedMonitorPanel looks up
                        // through GetActiveGroupNo.
                        focusMonitorIndexs.Add( index, 0 );
                    }
                }
                
                // select tab - first tab
                tabControlGroupMonitor.SelectedIndex = 0;
                // Highlights the focused panel of the first tab and syncs the toolbar with it. If
                // no tab was built, the sender is null and the entry under 0 is set to -1, so
                // later focus lookups return null.
                OnTrendFocused( GetFocusedMonitorPanel(), null );

                IsToolbarEnabled = ( monitorGroups != null && monitorGroups.Count > 0 && tabControlGroupMonitor.HasItems );

                // Reapplies the static minimize or maximize state to the newly built panels, so
                // that the state chosen before a re-setup is kept.
                if ( WMultiIntervalMonitorPanel.maximized )
                {
                    OnMaximizePanel( null, null );
                }
                else
                {
                    OnMinimizePanel( null, null );
                }
                OnPropertyChanged( "IsToolbarEnabled" );
                OnPropertyChanged("IsHistoryMode");
            }
        }

        /// <summary>
        /// A status panel selection made in one panel is copied to every other panel in every tab,
        /// not only in the selected tab. This differs from cursor and update-mode syncing, which
        /// stay within the selected tab.
        /// </summary>
        private void Panel_StatusPanelChangedEvent(object sender, TrendStatusPanelChangedArgs e)
        {
            foreach ( object item in tabControlGroupMonitor.Items )
            {
                TabItem tabItem = item as TabItem;
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels(tabItem);
                if( panels != null )
                {
                    foreach( WSingleIntervalMonitorPanel panel in panels )
                    {
                        if( panel != sender )
                        {
                            panel.SetStatusPanel(e.SelectIndex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the panels in the selected tab are asked to refresh; the argument passed to them is
        /// therefore always true. Alarm hold is still collected from the panels in every tab, so
        /// the acknowledge button is enabled whenever any panel anywhere holds an alarm.
        /// </summary>
        public void UpdateData()
        {
            bool alarmHolded = false;
            for( int i = 0; i < tabControlGroupMonitor.Items.Count; i++ )
            {
                TabItem tabItem = tabControlGroupMonitor.Items[i] as TabItem;
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                if( panels != null )
                {
                    foreach( WSingleIntervalMonitorPanel panel in panels )
                    {
                        if( i == tabControlGroupMonitor.SelectedIndex )
                            panel.UpdateData( i == tabControlGroupMonitor.SelectedIndex );
                        alarmHolded = alarmHolded || panel.GetAlarmHold();
                    }
                }
            }
            btnAlarmAck.IsEnabled = alarmHolded;
        }
        public void UpdateCursor( long cursorA, long cursorB )
        {
        }

        /// <summary>
        /// Moves the cursors of every panel in the selected tab to the given times and then puts
        /// each of those panels into RealTime update mode. Panels in other tabs are left as they
        /// are.
        /// </summary>
        public void UpdateCursor( DateTime cursorA, DateTime cursorB )
        {
            TabItem tabItem = tabControlGroupMonitor.SelectedItem as TabItem;
            if( tabItem != null )
            {
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                if( panels != null )
                {
                    foreach( WSingleIntervalMonitorPanel panel in panels )
                    {
                        panel.UpdateCursor( cursorA, cursorB );
                        panel.SetUpdateMode( UpdateMode.RealTime );
                    }
                }
            }
        }

        /// <summary>
        /// Returns -1 for both cursors when there is no focused panel. Callers such as the mark
        /// handlers treat a negative cursor A as "not placed".
        /// </summary>
        public void GetCursor( out long cursorA, out long cursorB )
        {
            cursorA = -1;
            cursorB = -1;

            WSingleIntervalMonitorPanel focusedPanel = GetFocusedMonitorPanel();
            if( focusedPanel != null )
            {
                int m = focusedPanel.GroupNo;
                if( focusedPanel != null )
                {
                    focusedPanel.GetCursor( out cursorA, out cursorB );
                }
            }
        }

        /// <summary>
        /// DateTime.MinValue is the "no focused panel" result for this time-based overload.
        /// </summary>
        public void GetCursor( out DateTime cursorA, out DateTime cursorB )
        {
            cursorA = cursorB = DateTime.MinValue;

            WSingleIntervalMonitorPanel focusedPanel = GetFocusedMonitorPanel();
            if( focusedPanel != null )
            {
                int m = focusedPanel.GroupNo;
                if( focusedPanel != null )
                {
                    focusedPanel.GetCursor( out cursorA, out cursorB );
                }
            }
        }

        /// <summary>
        /// Maps the given settings to panels in every tab. When a tab holds exactly one panel and
        /// exactly one setting is given, that setting goes to the panel whatever its
        /// MonitorGroupNo. Otherwise settings[0] goes to panels of monitor group 1 and settings[1]
        /// to monitor group 2, and panels of any other number receive nothing. For example, with
        /// two settings, a tab holding only group 2 gets settings[1]. The bool tells each panel
        /// whether its tab is selected. A null list changes nothing.
        /// </summary>
        public void UpdateDisplaySetting( List<DisplaySetting> settings )
        {
            if( settings != null )
            {

                for ( int i = 0; i < tabControlGroupMonitor.Items.Count; i++ )
                {
                    TabItem tabItem = tabControlGroupMonitor.Items[i] as TabItem;
                    List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                    if( panels != null )
                    {
                        if ( panels.Count == 1 && settings.Count == 1 )
                        {
                            panels[0].UpdateDisplaySetting( settings[0], i == tabControlGroupMonitor.SelectedIndex );
                        }
                        else
                        {
                            for ( int j = 0; j < panels.Count; j++ )
                            {
                                WSingleIntervalMonitorPanel panel = panels[j];
                                if ( panel.MonitorGroupNo == 1 && settings.Count > 0 )
                                {
                                    panel.UpdateDisplaySetting( settings[0], i == tabControlGroupMonitor.SelectedIndex );
                                }
                                if ( panel.MonitorGroupNo == 2 && settings.Count > 1 )
                                {
                                    panel.UpdateDisplaySetting( settings[1], i == tabControlGroupMonitor.SelectedIndex );
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the GroupNo of the first panel in the selected tab, or 0 when no tab is selected
        /// or the tab has no panels. This is the panel's display group number, not the tab
        /// position: tabs are skipped for unused display groups, so the two can differ.
        /// SetActiveGroupNo, by contrast, takes a tab position.
        /// </summary>
        public int GetActiveGroupNo()
        {
            int index = 0;
            List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabControlGroupMonitor.SelectedItem as TabItem );
            if( panels != null && panels.Count > 0 )
            {
                index = panels[0].GroupNo;
            }

            return index;
        }

        /// <summary>
        /// Sets the tab position directly. ChangeGroup is the variant that ignores indices out of
        /// range.
        /// </summary>
        public void SetActiveGroupNo( int active )
        {
            tabControlGroupMonitor.SelectedIndex = active;
        }

        /// <summary>
        /// Applies to every panel in every tab, not only the visible tab.
        /// </summary>
        public void ShowDataBlockView( bool show = true )
        {
            foreach( object item in tabControlGroupMonitor.Items )
            {
                TabItem tabItem = item as TabItem;
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                foreach( WSingleIntervalMonitorPanel panel in panels )
                {
                    panel.ShowDataBlockView( show );
                }
            }
        }

        /// <summary>
        /// Builds a GDI+ bitmap the width of the first panel's trend area and the height of the
        /// selected tab's grid. WPF's bitmap is encoded to PNG and reloaded with System.Drawing,
        /// and the copy into a new Bitmap lets the stream-backed image be disposed inside the using
        /// block. Any exception is written to the console and the method returns whatever image
        /// exists at that point, possibly null.
        /// </summary>
        public System.Drawing.Image PrintToImage()
        {
            List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabControlGroupMonitor.SelectedItem as TabItem );
            System.Drawing.Image image = null;
            Grid grid = ( tabControlGroupMonitor.SelectedItem as TabItem ).Content as Grid;
            if( panels != null && grid != null )
            {
                try
                {
                    RenderTargetBitmap newBmp = new RenderTargetBitmap( GetTrendAreaWidth(), (int)grid.ActualHeight, 96, 96, PixelFormats.Pbgra32 );

                    PngBitmapEncoder pngEncoder = new PngBitmapEncoder(); //pngencoding the rendertargetbitmap  
                    pngEncoder.Frames.Add( BitmapFrame.Create( newBmp ) );
                    using ( System.IO.Stream outStream = new System.IO.MemoryStream() )
                    {
                        pngEncoder.Save( outStream );
                        using ( System.Drawing.Image streamImage = System.Drawing.Image.FromStream( outStream ) )
                        {
                            image = new Bitmap( streamImage );
                        }
                        using ( Graphics gr = Graphics.FromImage( image ) )
                        {
                            int trendHeaderHeight = 25;
                            int splitterHeight = 2;
                            float x = 0;
                            float y = 0;
                            // Stacks the panel images. Each step adds a 25-pixel header and i
                            // times the 2-pixel splitter, and the focused panel shifts everything
                            // after it 2 pixels right and down. For example, with two 100-pixel
                            // images and the first one focused, panel 0 is drawn at (2,27); y
                            // becomes 131, then 156, then 158, so panel 1 is drawn at (2,158).
                            for( int i = 0; i < panels.Count; ++i )
                            {
                                if ( panels[i] == GetFocusedMonitorPanel() )
                                {
                                    x += 2;
                                    y += 2;
                                }

                                y += trendHeaderHeight;
                                y += i * splitterHeight;
                                System.Drawing.Image image2 = panels[i].PrintToImage( 1 );
                                if( image2 != null )
                                {
                                    gr.DrawImage( image2, x, y );
                                    y += image2.Height + 4;
                                }
                            }
                        }
                    }
                }
                catch( Exception ex )
                {
                    System.Console.WriteLine( ex.Message );
                }
            }

            return image;
        }

        /// <summary>
        /// Unlike PrintToImage, this first renders the whole grid into the bitmap, cropped to the
        /// trend-area width, and then overlays each panel's range image. Each panel is asked for an
        /// image 29 pixels shorter than its ActualHeight, leaving room for the 25-pixel header and
        /// 4 pixels of padding. Exceptions are logged to the console as in PrintToImage.
        /// </summary>
        public System.Drawing.Image PrintToRangeImage()
        {
            List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabControlGroupMonitor.SelectedItem as TabItem );
            System.Drawing.Image image = null;
            Grid grid = ( tabControlGroupMonitor.SelectedItem as TabItem ).Content as Grid;
            if ( panels != null && grid != null )
            {
                try
                {
                    int width = GetTrendAreaWidth();
                    RenderTargetBitmap newBmp = new RenderTargetBitmap( width, (int)grid.ActualHeight, 96, 96, PixelFormats.Pbgra32 );
                    newBmp.Render( grid );

                    PngBitmapEncoder pngEncoder = new PngBitmapEncoder(); //pngencoding the rendertargetbitmap  
                    pngEncoder.Frames.Add( BitmapFrame.Create( newBmp ) );
                    using ( System.IO.Stream outStream = new System.IO.MemoryStream() )
                    {
                        pngEncoder.Save( outStream );
                        using ( System.Drawing.Image streamImage = System.Drawing.Image.FromStream( outStream ) )
                        {
                            image = new Bitmap( streamImage );
                        }
                        using ( Graphics gr = Graphics.FromImage( image ) )
                        {
                            int trendHeaderHeight = 25;
                            int splitterHeight = 2;
                            // The first image goes at (1,27). Each next one goes below the
                            // previous image's height plus the splitter, header and padding, 31
                            // pixels in all. For example, a panel 300 high asks for 271, and if it
                            // gets 271 the next panel starts at 27+271+31 = 329.
                            float x = 1;
                            float y = trendHeaderHeight + 2;
                            for ( int i = 0; i < panels.Count; ++i )
                            {
                                System.Drawing.Image image2 = panels[i].PrintToRangeImage( width, (int)panels[i].ActualHeight - trendHeaderHeight - 4, 1 );
                                if ( image2 != null )
                                {
                                    gr.DrawImage( image2, x, y );
                                    y += image2.Height + splitterHeight + trendHeaderHeight + 4;
                                }
                            }
                        }
                    }
                }
                catch ( Exception ex )
                {
                    System.Console.WriteLine( ex.Message );
                }
            }

            return image;
        }

        /// <summary>
        /// Deletes the given mark only from the focused panel of the selected tab. Nothing happens
        /// when no panel is focused.
        /// </summary>
        public void DeleteMark( MarkBase mark )
        {
            WSingleIntervalMonitorPanel monitor = GetFocusedMonitorPanel();
            if ( monitor != null )
            {
                monitor.DeleteMark( mark );
            }
        }

        /// <summary>
        /// Returns the first panel, scanning tabs in order, whose monitor group and display group
        /// both match, or null. The loop conditions stop the scan as soon as a panel is found.
        /// </summary>
        private WSingleIntervalMonitorPanel FindMonitorPanel( int monitorGroupNo, int dispGroupNo )
        {
            WSingleIntervalMonitorPanel panel = null;
            for( int i = 0; i < tabControlGroupMonitor.Items.Count && panel == null; i++ )
            {
                TabItem tabItem = tabControlGroupMonitor.Items[i] as TabItem;
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                for( int j = 0; panels != null && j < panels.Count && panel == null; j++ )
                {
                    if( panels[j].MonitorGroupNo == monitorGroupNo && panels[j].GroupNo == dispGroupNo )
                    {
                        panel = panels[j];
                    }
                }
            }

            return panel;
        }

        /// <summary>
        /// Tries display group numbers 0 through 49 in ascending order and returns the panel with
        /// the lowest GroupNo belonging to the monitor group. For example, a monitor group shown in
        /// display groups 3 and 7 yields its group-3 panel. A panel whose GroupNo is 50 or more is
        /// never returned, and the result is null when nothing matches.
        /// </summary>
        private WSingleIntervalMonitorPanel FindFisrtMonitorPanel( int monitorGroupNo )
        {
            WSingleIntervalMonitorPanel panel = null;
            for( int dispGroupNo = 0; panel == null && dispGroupNo < 50; dispGroupNo++ )
            {
                for( int tab = 0; tab < tabControlGroupMonitor.Items.Count && panel == null; tab++ )
                {
                    TabItem tabItem = tabControlGroupMonitor.Items[tab] as TabItem;
                    List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                    for( int j = 0; panels != null && j < panels.Count && panel == null; j++ )
                    {
                        if( panels[j].MonitorGroupNo == monitorGroupNo && panels[j].GroupNo == dispGroupNo )
                        {
                            panel = panels[j];
                        }
                    }
                }
            }

            return panel;
        }

        /// <summary>
        /// Caches the pagination for one print job across repeated Print calls. PrePrint resets it,
        /// so the next Print call builds the pages again.
        /// </summary>
        private PrintPageManager printManager = null;
        public void PrePrint( PrintSetting ps )
        {
            printManager = null;
        }

        /// <summary>
        /// Called once per page. The first call after PrePrint creates the PrintPageManager from
        /// one panel per monitor group, using the lowest-numbered display group. Each call then
        /// takes the next page, draws title, cursor status, statistics, legend, trend and page
        /// number, and returns whether more pages remain. Setup must have run with a non-null group
        /// list, because monitorGroups.Count is read on that first call.
        /// </summary>
        public bool Print( PrintSetting printSetting, List<StatisticDataModel> statisticData, System.Drawing.Printing.PageSettings pages, System.Drawing.Graphics gr, List<string> fileNames, string deviceSerialNo )
        {
            if ( printManager == null )
            {
                int index = GetActiveGroupNo();

                List<WSingleIntervalMonitorPanel> monitors = new List<WSingleIntervalMonitorPanel>();
                for ( int i = 0; i < monitorGroups.Count; i++ )
                {
                    // This list is parallel to monitorGroups. An entry is null when that monitor
                    // group has no panel in any tab.
                    monitors.Add( FindFisrtMonitorPanel( monitorGroups[i].MonitorGroupNo ) );
                }

                printManager = new PrintPageManager();

                printManager.PreparePrintPages( pages, printSetting, gr, monitors, monitorGroups, index );

                printManager.SetPrintData( fileNames, deviceSerialNo );
            }


            // PageSettings gives margins and paper size in hundredths of an inch, and PaperSize
            // keeps its portrait orientation. That is why the printable width w uses the paper
            // height in landscape: for Letter landscape with half-inch margins, w is 1100 - 50 -
            // 50 = 1000.
            float xInterval = pages.Margins.Left;
            float yInterval = pages.Margins.Top;

            float w;

            if (pages.Landscape)
            {
                w = pages.PaperSize.Height - pages.Margins.Left - pages.Margins.Right;
            }
            else
            {
                w = pages.PaperSize.Width - pages.Margins.Left - pages.Margins.Right;
            }


            bool hasMore = false;

            // A null page means pagination is done: nothing is drawn and hasMore stays false. When
            // a page exists but its panel cannot be found, the page is left blank and paging still
            // continues.
            PrintPage page = printManager.GetNextPage();
            if( page != null )
            {
                WSingleIntervalMonitorPanel panel = FindMonitorPanel( page.Info.MonitorGroupNo, page.GroupNo );
                if( panel != null )
                {
                    // The ratios multiply values given in hundredths of an inch by DPI/100, so at
                    // 600 dpi each unit becomes 6 device units. The drawing helpers below position
                    // items by multiplying by these ratios, and the layout converts bottoms back
                    // by dividing by them.
                    float xRatio = (float)(gr.DpiX / 100);
                    float yRatio = (float)(gr.DpiY / 100);
                    RectangleF newRect = new RectangleF();
                    RectangleF statusRect = new RectangleF();
                    RectangleF staticRect = new RectangleF();
                    // The group setting and the title data come from the page's own monitor group,
                    // not from the tab shown on screen.
                    GroupSetting group = page.Info.DisplaySetting.groups[page.GroupNo];
                    PointF titlePoint = new PointF( pages.Margins.Left * xRatio, pages.Margins.Top * yRatio );

                    newRect = DrawTitle(
                        titlePoint,
                        printSetting,
                        w,
                        gr,
                        page.Info.DisplaySetting,
                        page.Info.DataProvider,
                        group.groupName,
                        page.DeviceSerialNo,
                        page.FileName,
                        xRatio,
                        yRatio );

                    // draw status view
                    bool draw = false;
                    // Leaves a gap of 10 units below the title block. The status or statistics
                    // tables start at this enlarged bottom edge.
                    newRect.Height = newRect.Height + (10 * yRatio);
                    // The status table is printed only when the panel has a status panel and
                    // cursor A is placed. The two cursor positions are converted to times to get
                    // the channel values between them.
                    if ( panel.GetStatusPanel() != null )
                    {
                        panel.GetCursor( out long startCursor, out long endCursor );
                        if ( startCursor >= 0 )
                        {
                            ChannelCursorDataModel statusData = panel.GetDataModel( panel.GetCursorTime( startCursor ), panel.GetCursorTime( endCursor ) );
                            statusRect = DrawStatusGrid( 
                                new PointF( newRect.X, newRect.Bottom ),
                                statusData, 
                                gr, 
                                xRatio,
                                yRatio );
                            draw = true;
                        }
                    }

                    // draw statistic view
                    if( statisticData != null )
                    {
                        // Statistics are matched to the page by MonitorGroupNo. The first
                        // DrawStaticGrid call, with draw false, only measures the table at the
                        // origin; its width decides the placement. Without a status table the
                        // statistics go directly below the title.
                        StatisticDataModel data = statisticData.FirstOrDefault( t => t.MonitorGroupNo == panel.MonitorGroupNo );
                        if( data != null )
                        {
                            RectangleF limitRect = DrawStaticGrid( new PointF( 0, 0 ), data, gr, xRatio, yRatio, false );
                            if ( draw == false )
                            {
                                staticRect = DrawStaticGrid( new PointF( newRect.X, newRect.Bottom ), data, gr, xRatio, yRatio );
                            }
                            else
                            {
                                // Places the statistics right-aligned on the status row when they
                                // fit to the right of it. For example, with w 750, a status table
                                // ending at 400 and statistics 300 wide, 750-400-300 = 50 > 0, so
                                // they start at 450. Otherwise they go below the status table.
                                float dx = w;
                                if ( dx - statusRect.X - statusRect.Width - limitRect.Width > 0 )
                                {
                                    staticRect = DrawStaticGrid( new PointF( dx - limitRect.Width, statusRect.Y ), data, gr, xRatio, yRatio );
                                }
                                else
                                {
                                    // Growing statusRect moves its Bottom down by 15 scaled units.
                                    // The statistics start below that gap, and the enlarged
                                    // rectangle also feeds into yInterval below.
                                    statusRect.Height = statusRect.Height + (15 * yRatio);
                                    staticRect = DrawStaticGrid( new PointF( statusRect.X, statusRect.Bottom ), data, gr, xRatio, yRatio );
                                }
                            }
                        }
                    }

                    // Converts back to hundredths of an inch. xInterval becomes the left margin,
                    // and yInterval the lowest bottom of title, status and statistics. Rectangles
                    // that were never drawn keep their default zero bottom, so they do not raise
                    // the maximum.
                    xInterval = Convert.ToInt32( titlePoint.X / xRatio );
                    yInterval = Math.Max( staticRect.Bottom / yRatio, statusRect.Bottom / yRatio );
                    yInterval = Math.Max( newRect.Bottom / yRatio, yInterval );

                    long end = -1;
                    double gridTime = printSetting.GridTime;
                    // A one-page print passes 0 as the grid time to the panel's Print. Other page
                    // types pass the configured GridTime.
                    if ( printSetting.PageType == PrintPageType.OnePage )
                    {
                        gridTime = 0;
                    }

                    // draw legend view
                    RectangleF lengendRect = DrawLegend( new PointF( xInterval * xRatio, yInterval * xRatio ), w * xRatio, gr, page.Info.DataProvider, page.Info.DisplaySetting, group.waves.Where( t => t.use && t.IsValid() ).ToList(), xRatio, yRatio );
                    yInterval = Math.Max( lengendRect.Bottom / yRatio, yInterval );
                    // draw trend image
                    if( pages.PaperSize.Height - lengendRect.Bottom / yRatio > 200 )
                    {
                        panel.Print( gr, xRatio, yRatio, Convert.ToInt32( xInterval ), Convert.ToInt32( yInterval ), Convert.ToInt32( ( !pages.Landscape ? pages.PaperSize.Width : pages.PaperSize.Height ) - pages.Margins.Right - xInterval ), Convert.ToInt32( ( !pages.Landscape ? pages.PaperSize.Height : pages.PaperSize.Width ) - pages.Margins.Bottom - yInterval ), page.StartNo, page.EndNo, gridTime, out end, true );
                    }
                    else
                    {
                        end = page.EndNo;
                    }
                    // Writes the one-based page number over the page count, 100 units left of the
                    // printable width's right edge, on the title line.
                    gr.DrawString( string.Format( "{0}/{1}", ( page.PageIndex + 1 ), page.PageNum ), font, brush, titlePoint.X + ( w - 100 ) * xRatio, titlePoint.Y );
                }
                hasMore = printManager.HasMorePage();
            }


            return hasMore;
        }

        public void PostPrint()
        {
        }

        /// <summary>
        /// Draws a two-column header and returns the union of the label rectangles. The left column
        /// holds file name, file info, device number, tag count, data count, then after a blank row
        /// the group name and the print range. The right column, at half the width starting on the
        /// third row, holds sample rate, start time and end time. Rows are 12 units apart, starting
        /// at 10. Only the labels are measured, so long values are not inside the returned
        /// rectangle.
        /// </summary>
        private RectangleF DrawTitle( 
            PointF point, 
            PrintSetting printSetting, 
            float width, 
            Graphics gr, 
            DisplaySetting setting, 
            IDataProvider provider, 
            string groupName, 
            string deviceNo, 
            string fileName,
            float xRatio,
            float yRatio )
        {
            String sampleRate = String.Empty;

            // The sample interval is in seconds and is shown in the largest unit that keeps it at
            // or above 1, truncated to an integer. For example, 0.0005 gives "500μs" and 0.25
            // gives "250ms". Intervals of one second or more keep their fraction, so 2.5 gives
            // "2.5s".
            if ( provider.Interval < 0.000001 )  // ns
            {
                sampleRate = ( (int)( provider.Interval * 1000 * 1000 * 1000 ) ).ToString() + "ns";
            }
            else if ( provider.Interval < 0.001 ) // us
            {
                sampleRate = ( (int)( provider.Interval * 1000 * 1000 ) ).ToString() + "μs";
            }
            else if( provider.Interval < 1 )
            {
                sampleRate = ( (int)( provider.Interval * 1000 ) ).ToString() + "ms";
            }
            else
            {
                sampleRate = provider.Interval.ToString() + "s";
            }

            DateTime lastDate;
            // The last recorded sample is NextNo - 1. Its time fills the End Time row and caps the
            // printed range.
            provider.GetTime( provider.NextNo - 1, out lastDate );

            float hi = 10;
            float yi = 12;
            RectangleF resultRect = DrawTitleString( point, gr, Resource.IDS_FileName, fileName, 0, hi, xRatio, yRatio );
            hi += yi;
            RectangleF tempRect = DrawTitleString( point, gr, Resource.IDS_FILEINFO, "", 0, hi, xRatio, yRatio );
            resultRect = MarginRectangle( resultRect, tempRect );
            hi += yi;
            tempRect = DrawTitleString( point, gr, Resource.IDS_DEVICENO, deviceNo, 0, hi, xRatio, yRatio );
            resultRect = MarginRectangle( resultRect, tempRect );
            hi += yi;
            tempRect = DrawTitleString( point, gr, Resource.IDS_MeasNum, provider.TagNum.ToString(), 0, hi, xRatio, yRatio );
            resultRect = MarginRectangle( resultRect, tempRect );
            hi += yi;
            tempRect = DrawTitleString( point, gr, Resource.IDS_DataCount, provider.DataNum.ToString(), 0, hi, xRatio, yRatio );
            resultRect = MarginRectangle( resultRect, tempRect );
            hi += yi;
            hi += yi;
            tempRect = DrawTitleString( point, gr, Resource.IDS_CURRENTGROUPNO, groupName, 0, hi, xRatio, yRatio );
            resultRect = MarginRectangle( resultRect, tempRect );

            hi += yi;

            // The print range comes from the page manager and stays at MinValue when there is
            // none. Its end is capped at the last sample time. When the last sample time is
            // unknown it takes the range end instead, so the End Time row still shows a value.
            DateTime start = DateTime.MinValue;
            DateTime end = DateTime.MinValue;
            if( printManager != null )
            {
                printManager.GetPrintTimeRange( out start, out end );
            }
            if ( end > lastDate && lastDate != DateTime.MinValue )
            {
                end = lastDate;
            }
            if ( lastDate == DateTime.MinValue )
            {
                lastDate = end;
            }

            tempRect = DrawTitleString( point, gr, Resource.IDS_PRINTSTARTRANGE, string.Format( "{0} - {1}", start.ToString( "yyyy/MM/dd HH:mm:ss" ), end.ToString( "yyyy/MM/dd HH:mm:ss" ) ), 0, hi, xRatio, yRatio );
            resultRect = MarginRectangle( resultRect, tempRect );
            hi += yi; 

            // Resets the row counter to the third row so that the right-hand column starts there.
            hi = 10;
            hi += yi;
            hi += yi;
            tempRect = DrawTitleString( point, gr, Resource.IDS_SampleRate, sampleRate, width / 2, hi, xRatio, yRatio );
            resultRect = MarginRectangle( resultRect, tempRect );
            hi += yi;
            tempRect = DrawTitleString( point, gr, Resource.IDS_StartTime, provider.OriginTime.ToString("yyyy/MM/dd HH:mm:ss"), width / 2, hi, xRatio, yRatio );
            resultRect = MarginRectangle( resultRect, tempRect );
            hi += yi;
            tempRect = DrawTitleString( point, gr, Resource.IDS_EndTime, lastDate.ToString("yyyy/MM/dd HH:mm:ss"), width / 2, hi, xRatio, yRatio );
            resultRect = MarginRectangle( resultRect, tempRect );

            hi += yi;


            return resultRect;
        }

        /// <summary>
        /// Returns the smallest rectangle that contains both rectangles. For example, (0,0,10,10)
        /// and (5,20,10,5) give (0,0,15,25).
        /// </summary>
        private RectangleF MarginRectangle( RectangleF rect1, RectangleF rect2 )
        {
            float left = Math.Min( rect1.X, rect2.X );
            float top = Math.Min( rect1.Y, rect2.Y );
            float bottom = Math.Max( rect1.Y + rect1.Height, rect2.Y + rect2.Height );
            float right = Math.Max( rect1.X + rect1.Width, rect2.X + rect2.Width );
            return new RectangleF( left, top, right - left, bottom - top );
        }

        /// <summary>
        /// Lays out the cursor table. The label column is 90+80 scaled units wide, followed by
        /// three 80-wide columns for cursor A, cursor B and their difference. The rows are header,
        /// data number, a double-height date/time row, a channel header, and one row for each
        /// visible channel. With draw false it only computes the size. At ratio 1 with three
        /// visible channels the result is 410 wide and 15+15+30+15+45 = 120 high.
        /// </summary>
        private RectangleF DrawStatusGrid( PointF point, ChannelCursorDataModel statusData, Graphics gr, float xRatio, float yRatio, bool draw = true )
        {
            float width = 80 * xRatio;
            float height = 15 * yRatio;
            float yOffset = 0;

            float stringW = 90 * xRatio;
            RectangleF statusViewRect11 = new RectangleF( point.X + ( 0 * width ), point.Y, width + stringW, height );
            RectangleF statusViewRect12 = new RectangleF( point.X + stringW + ( 1 * width ), point.Y, width, height );
            RectangleF statusViewRect13 = new RectangleF( point.X + stringW + ( 2 * width ), point.Y, width, height );
            RectangleF statusViewRect14 = new RectangleF( point.X + stringW + ( 3 * width ), point.Y, width, height );
            if ( draw )
            {
                DrawGridStr( gr, statusViewRect11, "", false );
                DrawGridStr( gr, statusViewRect12, Resource.IDS_CursorA, false );
                DrawGridStr( gr, statusViewRect13, Resource.IDS_CursorB, false );
                DrawGridStr( gr, statusViewRect14, "B - A", false );
            }

            yOffset = height;
            statusViewRect11 = new RectangleF( point.X + ( 0 * width ), point.Y + yOffset, width + stringW, height );
            statusViewRect12 = new RectangleF( point.X + stringW + ( 1 * width ), point.Y + yOffset, width, height  );
            statusViewRect13 = new RectangleF( point.X + stringW + ( 2 * width ), point.Y + yOffset, width, height );
            statusViewRect14 = new RectangleF( point.X + stringW + ( 3 * width ), point.Y + yOffset, width, height );
            if ( draw )
            {
                DrawGridStr( gr, statusViewRect11, Resource.IDS_DataNo, false );
                DrawGridStr( gr, statusViewRect12, statusData.Cursor.CursorA.DataNo.ToString(), false );
                DrawGridStr( gr, statusViewRect13, statusData.Cursor.CursorB.DataNo.ToString(), false );
                DrawGridStr( gr, statusViewRect14, statusData.Cursor.DataNoDiff.ToString(), false );
            }
           
            yOffset += height;
            statusViewRect11 = new RectangleF( point.X + ( 0 * width ), point.Y + yOffset, width + stringW, height + Convert.ToInt32(15 * yRatio) );
            statusViewRect12 = new RectangleF( point.X + stringW + ( 1 * width ), point.Y + yOffset, width, height + Convert.ToInt32(15 * yRatio) );
            statusViewRect13 = new RectangleF( point.X + stringW + (2 * width), point.Y + yOffset, width, height + Convert.ToInt32(15 * yRatio) );
            statusViewRect14 = new RectangleF( point.X + stringW + ( 3 * width ), point.Y + yOffset, width, height + Convert.ToInt32(15 * yRatio) );
            if ( draw )
            {
                DrawGridStr( gr, statusViewRect11, Resource.IDS_DataTime, false );
                // The carriage return splits date and time onto two lines inside the double-height
                // cell.
                DrawGridStr( gr, statusViewRect12, statusData.Cursor.CursorA.CursorDateStr.ToString() + " \r " + statusData.Cursor.CursorA.CursorTimeStr.ToString(), false );
                DrawGridStr( gr, statusViewRect13, statusData.Cursor.CursorB.CursorDateStr.ToString() + " \r " + statusData.Cursor.CursorB.CursorTimeStr.ToString(), false );
                DrawGridStr( gr, statusViewRect14, statusData.Cursor.DataTimeDiffStr, false );
            }
           

            yOffset = yOffset + height + Convert.ToInt32( 15 * yRatio );
            statusViewRect11 = new RectangleF( point.X + ( 0 * width ), point.Y + yOffset, width + stringW, height );
            statusViewRect12 = new RectangleF( point.X + stringW + ( 1 * width ), point.Y + yOffset, width, height  );
            statusViewRect13 = new RectangleF( point.X + stringW + ( 2 * width ), point.Y + yOffset, width, height );
            statusViewRect14 = new RectangleF( point.X + stringW + ( 3 * width ), point.Y + yOffset, width, height );
            if ( draw )
            {
                DrawGridStr( gr, statusViewRect11, Resource.IDS_Channel, true );
                DrawGridStr( gr, statusViewRect12, Resource.IDS_ValueA, true );
                DrawGridStr( gr, statusViewRect13, Resource.IDS_ValueB, true );
                DrawGridStr( gr, statusViewRect14, Resource.IDS_ValueB + " - " + Resource.IDS_ValueA, true );
            }
            
            yOffset = yOffset + height;
            int adder = 0;

            // Only visible channels take a row; adder advances only for them, so hidden channels
            // leave no gaps. With no visible channels the returned height ends at the channel
            // header row, 75 units at ratio 1.
            foreach ( object item in statusData.ChannelView )
            {
                ChannelCursor cursor = item as ChannelCursor;
                if( cursor.CursorA.ChannelVisible )
                {
                    statusViewRect11 = new RectangleF( point.X + ( 0 * width ), point.Y + yOffset + ( adder * height ), width + stringW, height );
                    statusViewRect12 = new RectangleF( point.X + stringW + ( 1 * width ), point.Y + yOffset + ( adder * height ), width, height );
                    statusViewRect13 = new RectangleF( point.X + stringW + ( 2 * width ), point.Y + yOffset + ( adder * height ), width, height );
                    statusViewRect14 = new RectangleF( point.X + stringW + ( 3 * width ), point.Y + yOffset + ( adder * height ), width, height );
                    if ( draw )
                    {
                        DrawGridStr( gr, statusViewRect11, cursor.CursorA.ChannelLabel, false );
                        DrawGridStr( gr, statusViewRect12, cursor.CursorA.ValueString, false );
                        DrawGridStr( gr, statusViewRect13, cursor.CursorB.ValueString, false );
                        DrawGridStr( gr, statusViewRect14, cursor.DiffValueString, false );
                    }
                   
                    adder++;
                }
            }


            return new RectangleF( point.X, point.Y, statusViewRect11.Width + statusViewRect12.Width + statusViewRect13.Width+ statusViewRect14.Width, statusViewRect11.Y + statusViewRect11.Height - point.Y );
        }

        /// <summary>
        /// Prints a caption line with the calculation range and its start and end times, then a
        /// table 18 scaled units below it. The table has a 90+70 channel column and five 70-wide
        /// value columns (minimum, maximum, average, peak-to-peak, RMS), then one row per statistic
        /// item. With draw false only the size is returned, which Print uses to measure. At ratio 1
        /// with two items the size is 510 by 18+15+30 = 63.
        /// </summary>
        private RectangleF DrawStaticGrid( PointF point, StatisticDataModel dataModel, Graphics gr, float xRatio, float yRatio, bool draw = true )
        {
            if ( draw )
            {
                gr.DrawString( string.Format( Resource.IDS_CALCRANGE + "  {0}-{1}  {2} - {3}", dataModel.CursorA, dataModel.CursorB, dataModel.StartDateStr + " " + dataModel.StartTimeStr, dataModel.EndDateStr + " " + dataModel.EndTimeStr ), font, brush, point.X, point.Y );
            }

            float width = 70 * xRatio;
            float height = 15 * yRatio;
            float yOffset = 18 * yRatio;

            float stringW = 90 * xRatio;
            RectangleF statusViewRect11 = new RectangleF( point.X + ( 0 * width ), point.Y + yOffset, width + stringW, height );
            RectangleF statusViewRect12 = new RectangleF( point.X + stringW + ( 1 * width ), point.Y + yOffset, width, height );
            RectangleF statusViewRect13 = new RectangleF( point.X + stringW + ( 2 * width ), point.Y + yOffset, width, height );
            RectangleF statusViewRect14 = new RectangleF( point.X + stringW + ( 3 * width ), point.Y + yOffset, width, height );
            RectangleF statusViewRect15 = new RectangleF( point.X + stringW + ( 4 * width ), point.Y + yOffset, width, height );
            RectangleF statusViewRect16 = new RectangleF( point.X + stringW + ( 5 * width ), point.Y + yOffset, width, height );

            if ( draw )
            {
                DrawGridStr( gr, statusViewRect11, Resource.IDS_ChannalNo, true );
                DrawGridStr( gr, statusViewRect12, Resource.IDS_Min, true );
                DrawGridStr( gr, statusViewRect13, Resource.IDS_Max, true );
                DrawGridStr( gr, statusViewRect14, Resource.IDS_Averate, true );
                DrawGridStr( gr, statusViewRect15, Resource.IDS_PeakToPeak, true );
                DrawGridStr( gr, statusViewRect16, Resource.IDS_RMS, true );
            }

            yOffset += height;
            for ( int i = 0; i < dataModel.StatisticChannelItemsView.Count; i++)
            {
                StatisticChannelItem item = dataModel.StatisticChannelItemsView[i] as StatisticChannelItem; 
                statusViewRect11 = new RectangleF( point.X + ( 0 * width ), point.Y + yOffset + ( i * height ), width + stringW, height );
                statusViewRect12 = new RectangleF( point.X + stringW + ( 1 * width ), point.Y + yOffset + ( i * height ), width, height );
                statusViewRect13 = new RectangleF( point.X + stringW + ( 2 * width ), point.Y + yOffset + ( i * height ), width, height );
                statusViewRect14 = new RectangleF( point.X + stringW + ( 3 * width ), point.Y + yOffset + ( i * height ), width, height );
                statusViewRect15 = new RectangleF( point.X + stringW + ( 4 * width ), point.Y + yOffset + ( i * height ), width, height );
                statusViewRect16 = new RectangleF( point.X + stringW + ( 5 * width ), point.Y + yOffset + ( i * height ), width, height );
                if ( draw )
                {
                    DrawGridStr( gr, statusViewRect11, item.ChannelNoStr, true );
                    DrawGridStr( gr, statusViewRect12, item.Min, false );
                    DrawGridStr( gr, statusViewRect13, item.Max, false );
                    DrawGridStr( gr, statusViewRect14, item.Average, false );
                    DrawGridStr( gr, statusViewRect15, item.PeakToPeak, false );
                    DrawGridStr( gr, statusViewRect16, item.RMS, false );
                }
            }

            return new RectangleF( point.X, point.Y, statusViewRect11.Width + statusViewRect12.Width + statusViewRect13.Width + statusViewRect14.Width + statusViewRect15.Width + statusViewRect16.Width, statusViewRect11.Y + statusViewRect11.Height - point.Y );
        }

        /// <summary>
        /// Draws the cell border and then the text. Text that parses as a decimal in the current
        /// culture is right-aligned unless center is set; everything else is centered. For example,
        /// "12.5" is right-aligned and a channel label is centered.
        /// </summary>
        private void DrawGridStr( Graphics gr, RectangleF rect, string str, bool center = false )
        {
            gr.DrawRectangle( pen, rect.X, rect.Y, rect.Width, rect.Height );
            Decimal test = default( decimal );

            if ( !Decimal.TryParse( str, out test ) || center == true )
            {
                gr.DrawString( str, font, brush, rect, centerFormat );
            }
            else
            {
                gr.DrawString( str, font, brush, rect, rightFormat );
            }
        }
        
        /// <summary>
        /// Measures the widest wave label, prints the title, then places colour swatches with their
        /// labels in a grid. The number of columns per row is floor(width / (swatch + 15*xRatio +
        /// widest label)). For example, width 700 at ratio 1 with a widest label of 85 gives
        /// 700/110, so 6 per row, and the seventh wave starts a row 15 units lower. The returned
        /// height covers all rows plus one swatch height.
        /// </summary>
        private RectangleF DrawLegend( PointF rect, float width, Graphics gr, IDataProvider provider, DisplaySetting setting, List<WaveSetting> waveList, float xRatio, float yRatio)
        {
            string[] strWaveTagList = new string[waveList.Count];
            float widthMax = 0;
            for ( int i = 0; i < waveList.Count; i++ )
            {
                // Labels come from the provider's tag using the display setting's label mode. A
                // wave without a tag gets an empty label, which still takes its place in the grid.
                TagInfo info = DataHelper.GetProviderTag( provider, waveList[i].logicalChNo, waveList[i].tagID  );
                if ( info != null )
                {
                    strWaveTagList[i] = TagInfoUtility.GetTagDisplayTitle( info, setting.labelMode );
                }
                else
                {
                    strWaveTagList[i] = "";
                }

                SizeF size = gr.MeasureString( strWaveTagList[i], font );
                if( size.Width > widthMax )
                {
                    widthMax = size.Width;
                }
            }


            rect.Y = rect.Y + Convert.ToInt32(10 * yRatio);
            string strTitle = Resource.IDS_LEGEND;
            SizeF titleSize = gr.MeasureString( strTitle, font );
            float startX = ( width + titleSize.Width ) / 2;
            int height = Convert.ToInt32( 10 * yRatio );
            gr.DrawString( strTitle, font, brush, startX, rect.Y );
            height += Convert.ToInt32( 10* yRatio);
            int rectWidth = Convert.ToInt32( 10 * xRatio );
            int rectHeight = Convert.ToInt32(10 * yRatio);
            int devide = Convert.ToInt32( Math.Floor( width / ( rectWidth + 15 * xRatio + widthMax ) ) );

            int startRectX = 0;
            int x = 0;
            for( int i = 0; i < waveList.Count; i++ )
            {
                if ( x == devide )
                {
                    startRectX = 0;
                    height += Convert.ToInt32( 15 * yRatio);
                    x = 0;
                }

                WaveSetting waveSetting = waveList[i];
                RectangleF rect2 = new RectangleF( rect.X + startRectX, rect.Y + height, rectWidth, rectHeight );
                // The wave colour's alpha is dropped, so swatch and label are drawn opaque in that
                // colour.
                gr.FillRectangle( new SolidBrush(System.Drawing.Color.FromArgb( waveSetting.color.R, waveSetting.color.G, waveSetting.color.B ) ), rect2 );

                gr.DrawString( strWaveTagList[i], new Font( DrawSetting.fontName, 8 ),
                    new SolidBrush( System.Drawing.Color.FromArgb( waveSetting.color.R, waveSetting.color.G, waveSetting.color.B ) ),
                    new PointF( rect2.X + rect2.Width + (5 * xRatio), rect2.Y ) );

                x += 1;
                startRectX = Convert.ToInt32( ( rectWidth + ( 15 * xRatio ) + widthMax ) * x );
            }

            return new RectangleF( rect.X, rect.Y, width, height + rectHeight + 2*yRatio );
        }

        /// <summary>
        /// Draws the label at x and ":value" 140 units to the right, both scaled and offset from
        /// the given point. The returned rectangle covers only the label.
        /// </summary>
        private RectangleF DrawTitleString( PointF rect, Graphics gr, string title, string value, float x, float y, float xRatio, float yRatio )
        {
            gr.DrawString( title, font, brush, x * xRatio + rect.X, y * yRatio + rect.Y );
            gr.DrawString( ":" + value, font, brush, ( x + 140 ) * xRatio + rect.X, y * yRatio + rect.Y );

            SizeF size = gr.MeasureString( title, font );
            return new RectangleF( x * xRatio + rect.X, y * yRatio + rect.Y, size.Width, size.Height );
        }

        /// <summary>
        /// Produces a bitmap the size of the selected tab's grid and draws each panel's GetImage
        /// onto it. The first image goes at (3,28), and each next one goes below the previous image
        /// plus 31 pixels for splitter, header and padding. On an exception the message is written
        /// to the console.
        /// </summary>
        public System.Drawing.Image GetImage()
        {
            List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabControlGroupMonitor.SelectedItem as TabItem );
            System.Drawing.Image image = null;
            Grid grid = ( tabControlGroupMonitor.SelectedItem as TabItem ).Content as Grid;
            if ( panels != null && grid != null )
            {
                try
                {
                    RenderTargetBitmap newBmp = new RenderTargetBitmap((int)grid.ActualWidth, (int)grid.ActualHeight, 96, 96, PixelFormats.Pbgra32);


                    PngBitmapEncoder pngEncoder = new PngBitmapEncoder(); //pngencoding the rendertargetbitmap  
                    pngEncoder.Frames.Add( BitmapFrame.Create( newBmp ) );
                    using ( System.IO.Stream outStream = new System.IO.MemoryStream() )
                    {
                        pngEncoder.Save( outStream );
                        using ( System.Drawing.Image streamImage = System.Drawing.Image.FromStream( outStream ) )
                        {
                            image = new Bitmap( streamImage );
                        }
                        using ( Graphics gr = Graphics.FromImage( image ) )
                        {
                            int trendHeaderHeight = 25;
                            int splitterHeight = 2;
                            float x = 3;
                            float y = trendHeaderHeight + 3;
                            for ( int i = 0; i < panels.Count; ++i )
                            {
                                System.Drawing.Image image2 = panels[i].GetImage();
                                if ( image2 != null )
                                {
                                    gr.DrawImage( image2, x, y );
                                    y += image2.Height + splitterHeight + trendHeaderHeight + 4;
                                }
                            }
                        }
                    }
                }
                catch ( Exception ex )
                {
                    System.Console.WriteLine( ex.Message );
                }
            }

            return image;
        }

        /// <summary>
        /// Renders the selected tab's grid, cropped to the first panel's trend width, into the
        /// bitmap. It then overlays each panel's GetImage with the same offsets as PrintToImage,
        /// including the 2-pixel shift for the focused panel.
        /// </summary>
        public System.Drawing.Image GetTrendImage()
        {
            List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabControlGroupMonitor.SelectedItem as TabItem );
            System.Drawing.Image image = null;
            Grid grid = ( tabControlGroupMonitor.SelectedItem as TabItem ).Content as Grid;
            if( panels != null && grid != null )
            {
                try
                {
                    RenderTargetBitmap newBmp = new RenderTargetBitmap( GetTrendAreaWidth(), (int)grid.ActualHeight, 96, 96, PixelFormats.Pbgra32 );
                    newBmp.Render( grid );

                    PngBitmapEncoder pngEncoder = new PngBitmapEncoder(); //pngencoding the rendertargetbitmap  
                    pngEncoder.Frames.Add( BitmapFrame.Create( newBmp ) );
                    using( System.IO.Stream outStream = new System.IO.MemoryStream() )
                    {
                        pngEncoder.Save( outStream );
                        using( System.Drawing.Image streamImage = System.Drawing.Image.FromStream( outStream ) )
                        {
                            image = new Bitmap( streamImage );
                        }
                        using( Graphics gr = Graphics.FromImage( image ) )
                        {
                            int trendHeaderHeight = 25;
                            int splitterHeight = 2;
                            float x = 0;
                            float y = 0;
                            for ( int i = 0; i < panels.Count; ++i )
                            {
                                if ( panels[i] == GetFocusedMonitorPanel() )
                                {
                                    x += 2;
                                    y += 2;
                                }

                                y += trendHeaderHeight;
                                y += i * splitterHeight;
                                System.Drawing.Image image2 = panels[i].GetImage();
                                if( image2 != null )
                                {
                                    gr.DrawImage( image2, x, y );
                                    y +=  image2.Height + 4;
                                }
                            }
                        }
                    }
                }
                catch( Exception ex )
                {
                    System.Console.WriteLine( ex.Message );
                }
            }

            return image;
        }

        /// <summary>
        /// Index values outside the tab range are ignored.
        /// </summary>
        public void ChangeGroup( int index )
        {
            if ( index >= 0 && index < tabControlGroupMonitor.Items.Count )
            {
                tabControlGroupMonitor.SelectedIndex = index;
            }
        }
        /// <summary>
        /// Reports the focused panel's state and returns false when there is no focused panel.
        /// </summary>
        public bool IsMinized()
        {
            bool minimized = false;
            WSingleIntervalMonitorPanel focusedPanel = GetFocusedMonitorPanel();
            if ( focusedPanel != null )
            {
                minimized = focusedPanel.IsMinized();
            }

            return minimized;
        }
        /// <summary>
        /// The mask selects display groups bit by bit. GetSingleMonitorPanel picks a panel of this
        /// monitor group whose GroupNo bit is in the mask, and the mark is added there only.
        /// </summary>
        public void AddMark( int monitorGroupNo, long dataNo, long groupMask, string mark, bool flush = true )
        {
            WSingleIntervalMonitorPanel panel = GetSingleMonitorPanel(monitorGroupNo, groupMask);
            if ( panel != null )
            {
                panel.AddMark( dataNo, groupMask, mark, flush );
            }
        }

        public void DeleteMark(int monitorGroupNo, int groupNo, long start, long end)
        {
            // A one-bit mask for the single display group; for example, groupNo 3 gives 8.
            long mask = ( 1L << ( groupNo ) );
            WSingleIntervalMonitorPanel panel = GetSingleMonitorPanel( monitorGroupNo, mask );
            if( panel != null )
            {
                panel.DeleteMark( groupNo, start, end );
            }
        }

        public void UpdateMark( int monitorGroupNo, MarkBase mark, long dataNo, string param )
        {
            // Uses the mark's Group value directly as the display-group mask.
            WSingleIntervalMonitorPanel panel = GetSingleMonitorPanel( monitorGroupNo, mark.Group );
            if ( panel != null )
            {
                panel.UpdateMark( mark, dataNo, param );
            }
        }
        public void AutoScaleX()
        {
            // Deferred to ContextIdle so it runs after pending layout and rendering, when the
            // panels have their real sizes. It then auto-zooms the focused panel's X axis in the
            // same way as the full-zoom button.
            Dispatcher.BeginInvoke( new Action( () =>
            {
                OnZoomAutoFull( this, null );
            } ), System.Windows.Threading.DispatcherPriority.ContextIdle );
        }

        //==================================================================
        // private methods
        //==================================================================

        private void ClearGroupMonitor()
        {
            // Panels are hidden first, the tabs are removed, and FinalizePanel runs only after the
            // panels are out of the visual tree. Panels from every tab are collected before the
            // removal, because afterwards they can no longer be reached through the tab items.
            List<WSingleIntervalMonitorPanel> panelListForDispose = new List<WSingleIntervalMonitorPanel>();

            for ( int i = 0; i < tabControlGroupMonitor.Items.Count; i++ )
            {
                TabItem tabItem = tabControlGroupMonitor.Items[i] as TabItem;
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                foreach ( WSingleIntervalMonitorPanel panel in panels )
                {
                    panel.SetVisible( false, false, false );
                }

                if ( panels != null && panels.Count > 0 )
                {
                    panelListForDispose.AddRange( panels );
                }
            }
            tabControlGroupMonitor.Items.Clear();

            foreach ( WSingleIntervalMonitorPanel panel in panelListForDispose )
            {
                panel.FinalizePanel();
            }
           
        }

        /// <summary>
        /// Always returns a new list, empty when the tab or its content is null. Splitters are
        /// filtered out by the type check. The order is the grid's child order, which is creation
        /// order, so positions match the focus indices stored in focusMonitorIndexs.
        /// </summary>
        public List<WSingleIntervalMonitorPanel> GetGroupMonitorPanels( TabItem item )
        {
            List<WSingleIntervalMonitorPanel> panels = new List<WSingleIntervalMonitorPanel>();
            if( item != null && item.Content != null )
            {
                Grid contanier = item.Content as Grid;
                for( int i = 0; i < contanier.Children.Count; i++ )
                {
                    WSingleIntervalMonitorPanel panel = contanier.Children[i] as WSingleIntervalMonitorPanel;
                    if( panel != null )
                    {
                        panels.Add( panel );
                    }
                }
            }
            return panels;
        }

        public WSingleIntervalMonitorPanel GetFocusedMonitorPanel()
        {
            List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabControlGroupMonitor.SelectedItem as TabItem );
            WSingleIntervalMonitorPanel panel = null;

            // When no tab is selected, this getter selects the first one. The panel list above was
            // read before that, so such a call still returns null.
            if ( tabControlGroupMonitor.SelectedIndex < 0 )
            {
                tabControlGroupMonitor.SelectedIndex = 0;
            }

            // Looks up the stored focus position for the active display group and returns null
            // when there is no entry or the position (for example -1) is outside the panel list.
            int activeIndex = GetActiveGroupNo();
            if ( focusMonitorIndexs.ContainsKey( activeIndex ) )
            {
                int focusIndex = focusMonitorIndexs[activeIndex];
                if ( focusIndex >= 0 && focusIndex < panels.Count )
                {
                    panel = panels[focusIndex];
                }
            }

            return panel;
        }

        /// <summary>
        /// Checks every tab for a panel of the given monitor group whose GroupNo bit is set in the
        /// mask. The break leaves only the inner loop, so a match in a later tab replaces an
        /// earlier one, and the result comes from the last tab that has a match.
        /// </summary>
        private WSingleIntervalMonitorPanel GetSingleMonitorPanel( int monitorGroupNo, long dispGroupMask )
        {
            WSingleIntervalMonitorPanel panel = null;
            for( int i = 0; i < tabControlGroupMonitor.Items.Count; i++ )
            {
                TabItem tabItem = tabControlGroupMonitor.Items[i] as TabItem;
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );

                foreach ( WSingleIntervalMonitorPanel p in panels )
                {
                    long m = 1L << p.GroupNo;
                    if ( p.MonitorGroupNo == monitorGroupNo && (m & dispGroupMask) > 0 )
                    {
                        panel = p;
                        break;
                    }
                }
            }

            return panel;
        }

        /// <summary>
        /// Linear search by MonitorGroupNo that returns null when no group matches. monitorGroups
        /// must already be set by Setup.
        /// </summary>
        private SMonitorGroupInfo GetFocusMonitorGroupInfo( int monitorGroupNo )
        {
            SMonitorGroupInfo focusMonitorGroupInfo = null;
            for( int i = 0; i < monitorGroups.Count && focusMonitorGroupInfo == null; i++ )
            {
                if( monitorGroups[i].MonitorGroupNo == monitorGroupNo )
                {
                    focusMonitorGroupInfo = monitorGroups[i];
                }
            }

            return focusMonitorGroupInfo;
        }

        /// <summary>
        /// Records the mode under the panel's monitor group as well as applying it, so the same
        /// group's panels in other tabs pick it up when their tab is selected. The toolbar is
        /// refreshed even when panel is null; in that case nothing is recorded.
        /// </summary>
        private void SetMonitorType( WSingleIntervalMonitorPanel panel, GroupMonitorType monitorType )
        {
            if( panel != null )
            {
                panel.SetMonitorType( monitorType );
                monitorTypes[panel.MonitorGroupNo] = monitorType;
            }

            UpdateToolBar();
        }

        private void UpdateLineWidthTool( TrendLineSize size )
        {
            btnLineSmall.IsChecked = ( size == TrendLineSize.Small );
            btnLineNormal.IsChecked = ( size == TrendLineSize.Normal );
            btnLineBig.IsChecked = ( size == TrendLineSize.Big );
        }

        /// <summary>
        /// Copies the cursor times to every other panel in the selected tab. The shared handler is
        /// removed from each target while it is updated and then added back, so a cursor event
        /// raised by the target cannot re-enter this method and echo back. The targets move only
        /// when both of the sender's cursors are placed (not negative).
        /// </summary>
        private void SyncAllCursor( object sender, DateTime cursorA, DateTime cursorB )
        {
            TabItem tabItem = ( tabControlGroupMonitor.SelectedItem as TabItem );
            if ( tabItem != null && sender != null )
            {
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                if( panels != null )
                {
                    foreach ( WSingleIntervalMonitorPanel panel in panels )
                    {
                        if ( panel != sender )
                        {
                            WSingleIntervalMonitorPanel trend = sender as WSingleIntervalMonitorPanel;
                            trend.GetCursor( out long a, out long b );
                            panel.CursorChangedEvent -= CursorChangedEventHandler;
                            if ( a >= 0 && b >= 0 )
                            {
                                panel.UpdateCursor( cursorA, cursorB );
                            }
                            panel.CursorChangedEvent += CursorChangedEventHandler;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the new update mode to the other panels in the selected tab. The shared handler
        /// is detached during each change, so the mode change on a target does not start another
        /// round of syncing.
        /// </summary>
        private void SyncAllUpdateMode( object sender, UpdateMode mode )
        {
            TabItem tabItem = (tabControlGroupMonitor.SelectedItem as TabItem);
            if (tabItem != null)
            {
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels(tabItem);
                if (panels != null)
                {
                    foreach (WSingleIntervalMonitorPanel panel in panels)
                    {
                        if (panel != sender)
                        {
                            panel.UpdateModeChanged -= updateModeChangedEventHandler;
                            panel.SetUpdateMode(mode);
                            panel.UpdateModeChanged += updateModeChangedEventHandler;
                        }
                    }
                }
            }
        }

        private void UpdateZoneTypeTool( TrendZone zone )
        {
            btnZoneFull.IsChecked = ( zone == TrendZone.Full );
            btnZoneSlide.IsChecked = ( zone == TrendZone.Slide );
            btnZoneAuto.IsChecked = ( zone == TrendZone.Auto );
            btnZoneUser.IsChecked = ( zone == TrendZone.User );
        }

        private void UpdateToolButton()
        {

        }

        /// <summary>
        /// Lower scale limit by data count: under 50,000,000 gives -20, under 100,000,000 gives
        /// -10, under 200,000,000 gives -5, under 500,000,000 gives -2, under 1,000,000,000 gives
        /// 1, and above that 2. For example, 120,000,000 samples gives -5. The upper limit is fixed
        /// at 1,000,000.
        /// </summary>
        private static void CalcMinMaxScale( int dataNum, out int minScale, out int maxScale )
        {
            if( dataNum < 50000000 )
            {
                minScale = -20;
            }
            else if( dataNum < 100000000 )
            {
                minScale = -10;
            }
            else if( dataNum < 200000000 )
            {
                minScale = -5;
            }
            else if( dataNum < 500000000 )
            {
                minScale = -2;
            }
            else if( dataNum < 1000000000 )
            {
                minScale = 1;
            }
            else
            {
                minScale = 2;
            }
            maxScale = 1000000;
        }

        /// <summary>
        /// Clamps dataPerLine of every group into [minScale, maxScale] in place. For example, -20
        /// with a minimum of -5 becomes -5, and 2,000,000 becomes 1,000,000.
        /// </summary>
        private static void LimitScale( DisplaySetting setting, int minScale, int maxScale )
        {
            for( int i = 0; i < setting.groups.Length; i++ )
            {
                GroupSetting group = setting.groups[i];
                if( group.dataPerLine < minScale )
                {
                    group.dataPerLine = minScale;
                }
                if( group.dataPerLine > maxScale )
                {
                    group.dataPerLine = maxScale;
                }
            }
        }

        /// <summary>
        /// The monitor-type buttons act on the focused panel. Without one, SetMonitorType only
        /// refreshes the toolbar.
        /// </summary>
        private void OnShowTrend( object sender, RoutedEventArgs e )
        {
            SetMonitorType( GetFocusedMonitorPanel(), GroupMonitorType.Trend );
        }

        private void OnShowDigital( object sender, RoutedEventArgs e )
        {
            SetMonitorType( GetFocusedMonitorPanel(), GroupMonitorType.Digital );
        }

        private void OnShowBothH( object sender, RoutedEventArgs e )
        {
            SetMonitorType( GetFocusedMonitorPanel(), GroupMonitorType.BothH );
        }

        private void OnShowBothV( object sender, RoutedEventArgs e )
        {
            SetMonitorType( GetFocusedMonitorPanel(), GroupMonitorType.BothV );
        }

        private void OnZoomIn( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                panel.ZoomIn();
            }
        }

        private void OnZoomOut( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                panel.ZoomOut();
            }
        }

        private void OnZoomAutoFull( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                panel.AutoZoomXAxis( false );
            }
        }

        /// <summary>
        /// Same as OnZoomAutoFull except that it passes true to AutoZoomXAxis.
        /// </summary>
        private void OnZoomAuto( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                panel.AutoZoomXAxis( true );
            }
        }

        private void OnZoomInY( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if ( panel != null )
            {
                panel.ZoomInYAxis();
            }
        }

        private void OnZoomOutY( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if ( panel != null )
            {
                panel.ZoomOutYAxis();
            }
        }

        /// <summary>
        /// Switching auto-X on also runs an auto zoom at once. The inverse flag disables the manual
        /// X zoom controls through binding. With no focused panel the toggle changes its look but
        /// nothing else, and the next UpdateToolBar resets it from a panel.
        /// </summary>
        private void OnAutoX( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                panel.SetZoomAutoMode( btnAutoX.IsChecked.Value );
                if( btnAutoX.IsChecked.Value )
                {
                    panel.ZoomAuto( false );
                }

                IsZoomXEnable = !btnAutoX.IsChecked.Value;
                OnPropertyChanged( "IsZoomXEnable" );
            }
        }

        private void OnAutoY( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if ( panel != null )
            {
                panel.SetYZoomAutoMode( btnAutoY.IsChecked.Value );
                IsZoomYEnable = !btnAutoY.IsChecked.Value;
                OnPropertyChanged( "IsZoomYEnable" );
            }
        }

        /// <summary>
        /// The routed event's Source identifies which zone button was pressed; an unknown source
        /// falls back to Full. The zone buttons are updated even when no panel is focused.
        /// </summary>
        private void OnSelectZone( object sender, RoutedEventArgs e )
        {
            TrendZone zone = TrendZone.Full;
            if( e.Source == btnZoneFull )
            {
                zone = TrendZone.Full;
            }
            else if( e.Source == btnZoneSlide )
            {
                zone = TrendZone.Slide;
            }
            else if( e.Source == btnZoneAuto )
            {
                zone = TrendZone.Auto;
            }
            else if( e.Source == btnZoneUser )
            {
                zone = TrendZone.User;
            }
            else
            {
                zone = TrendZone.Full;
            }

            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                panel.UpdateZoneType( zone );
            }

            UpdateZoneTypeTool( zone );
        }

        /// <summary>
        /// As in OnSelectZone, the source button picks the size; an unknown source gives Small.
        /// </summary>
        private void OnSelectLineSize( object sender, RoutedEventArgs e )
        {
            TrendLineSize lineSize = TrendLineSize.Normal;
            if( e.Source == btnLineSmall )
            {
                lineSize = TrendLineSize.Small;
            }
            else if( e.Source == btnLineNormal )
            {
                lineSize = TrendLineSize.Normal;
            }
            else if( e.Source == btnLineBig )
            {
                lineSize = TrendLineSize.Big;
            }
            else
            {
                lineSize = TrendLineSize.Small;
            }

            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                panel.UpdateLineSize( lineSize );
            }

            UpdateLineWidthTool( lineSize );
        }

        /// <summary>
        /// Hides the cursors of every panel in the selected tab, not only the focused one.
        /// </summary>
        private void OnEraseCursor( object sender, RoutedEventArgs e )
        {
            List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabControlGroupMonitor.SelectedItem as TabItem );
            foreach ( WSingleIntervalMonitorPanel panel in panels )
            {
                if( panel != null )
                {
                    panel.HideCursor();
                }
            }
        }

        /// <summary>
        /// The cursor-value toggle applies to all panels in the selected tab. UpdateToolBar later
        /// reads it back from the focused panel.
        /// </summary>
        private void OnCursorValue( object sender, RoutedEventArgs e )
        {
            bool flag = btnCursorValue.IsChecked.Value;
            TabItem tabItem = tabControlGroupMonitor.SelectedItem as TabItem;
            if ( tabItem != null )
            {
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                if ( panels != null )
                {
                    foreach( WSingleIntervalMonitorPanel panel in panels )
                    {
                        panel.ShowCursorValue( flag );
                    }
                }
            }
        }

        private void OnSelectMarkType( object sender, RoutedEventArgs e )
        {
            popupMarkType.IsOpen = true;
        }

        /// <summary>
        /// Clones the clicked popup button through a XAML round trip and moves the clone's content
        /// onto btnAddMark. A WPF element can have only one parent, so the content is detached from
        /// the clone before it is reassigned, and the original popup button keeps its own content.
        /// The copied Tag makes btnAddMark repeat this mark type later; a mark is added at once and
        /// the popup closes.
        /// </summary>
        private void OnSelectMarkClick( object sender, RoutedEventArgs e )
        {
            Button button = (Button)XamlReader.Parse(XamlWriter.Save((Button)sender));
            btnAddMark.ToolTip = button.ToolTip;
            btnAddMark.Tag = button.Tag;

            object content = button.Content;
            button.SetValue(Button.ContentProperty, null);
            btnAddMark.Content = content;

            OnAddSelectedTypeMark(btnAddMark, e);

            popupMarkType.IsOpen = false;

            e.Handled = true;
        }

        /// <summary>
        /// Dispatches on the Tag copied from the chosen popup button; an unknown Tag does nothing.
        /// Without a Tag, the default is a plain mark, or an LVRT mark when
        /// IsDefaultShowLVRTMarkBtn is set.
        /// </summary>
        private void OnAddSelectedTypeMark(object sender, RoutedEventArgs e)
        {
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
                else if (btn.Tag.ToString() == "OnAddMarkLVRT")
                    OnAddMarkLVRT(sender, e);
                else if (btn.Tag.ToString() == "OnAddMarkImage")
                    OnAddMarkImage(sender, e);
            }
            else
            {
                if (IsDefaultShowLVRTMarkBtn == false)
                    OnAddMark(sender, e);
                else
                    OnAddMarkLVRT(sender, e);
            }
        }

        /// <summary>
        /// Requires non-empty mark text and a focused panel. The mark goes at cursor A or, when the
        /// cursor is not placed, at the latest sample NextNo - 1, in the focused panel's display
        /// group. The text itself is the parameter.
        /// </summary>
        private void OnAddMark( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null && tbMark.Text.Length > 0 )
            {
                long groupMask = 1L << panel.GroupNo;
                long cursorA;
                long cursorB;
                panel.GetCursor( out cursorA, out cursorB );
                SMonitorGroupInfo group = GetFocusMonitorGroupInfo( panel.MonitorGroupNo );

                if( group != null )
                {
                    if ( cursorA < 0 )
                    {
                        cursorA = group.DataProvider.NextNo - 1;
                    }

                    if( AppendMarkEvent != null )
                    {
                        AppendMarkEvent( this, panel.MonitorGroupNo, cursorA, groupMask, tbMark.Text );
                    }
                }
            }
        }

        /// <summary>
        /// Raises one append request for every panel in every tab, each with that panel's own
        /// display-group mask. cursorA is read once from the focused panel. If it is negative, the
        /// first panel's group supplies NextNo - 1, and that value is then kept for the later
        /// panels too. For example, with an unplaced cursor and the first group's NextNo at 500,
        /// every mark lands at 499.
        /// </summary>
        private void OnAddMarkAll( object sender, RoutedEventArgs e )
        {
            if( tbMark.Text.Length > 0 )
            {
                long cursorA, cursorB;
                WSingleIntervalMonitorPanel focusedPanal = GetFocusedMonitorPanel();
                if ( focusedPanal != null )
                {
                    focusedPanal.GetCursor(out cursorA, out cursorB);
                }
                else
                {
                    cursorA = cursorB = -1;
                }

                foreach( object item in tabControlGroupMonitor.Items )
                {
                    TabItem tabItem = item as TabItem;
                    List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                    if( panels != null )
                    {
                        foreach( WSingleIntervalMonitorPanel panel in panels )
                        {
                            long groupMask = 1L << panel.GroupNo;
                            SMonitorGroupInfo group = GetFocusMonitorGroupInfo( panel.MonitorGroupNo );
                            if ( group != null )
                            {
                                if ( cursorA < 0 )
                                {
                                    cursorA = group.DataProvider.NextNo - 1;
                                }

                                if( AppendMarkEvent != null )
                                {
                                    AppendMarkEvent( this, panel.MonitorGroupNo, cursorA, groupMask, tbMark.Text );
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a note mark on the focused panel. The remembered wave number is checked against
        /// the used waves of the active display group and reset to the first used wave (or 0) when
        /// it is not among them. Scale and value scale are fixed at 10, and the show flags come
        /// from the static defaults the note dialog last saved. Empty text is accepted here, unlike
        /// OnAddMark.
        /// </summary>
        private void OnAddMarkSingle( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                SMonitorGroupInfo group = GetFocusMonitorGroupInfo( panel.MonitorGroupNo );
                if( group != null )
                {
                    int activeGroupNo = GetActiveGroupNo();
                    List<short> waveIndexList = group.DisplaySetting.groups[activeGroupNo].waves.ToList().FindAll( item => item.use == true ).Select( item => item.index ).ToList();
                    if( !waveIndexList.Exists( item => item == MarkNoteSettingPanel.stcWaveNo ) )
                    {
                        MarkNoteSettingPanel.stcWaveNo = ( waveIndexList.Count <= 0 ) ? 0 : waveIndexList[0];
                    }

                    // init values
                    int waveNo = MarkNoteSettingPanel.stcWaveNo;
                    int scale = 10;
                    int valueScale = 10;
                    string userText = tbMark.Text;
                    bool showChNo = MarkNoteSettingPanel.stcShowChNo;
                    bool showChName = MarkNoteSettingPanel.stcShowChName;
                    bool showValue = MarkNoteSettingPanel.stcShowValue;
                    bool showTime = MarkNoteSettingPanel.stcShowTime;

                    // add mark
                    long groupMask = 1L << panel.GroupNo;
                    long cursorA;
                    long cursorB;
                    panel.GetCursor( out cursorA, out cursorB );
                    if ( cursorA < 0 )
                    {
                        cursorA = group.DataProvider.NextNo - 1;
                    }
                    string param = DataMarkHelper.MakeMarkNoteParam( waveNo, scale, valueScale, userText, showChNo, showChName, showValue, showTime );
                    if( AppendMarkEvent != null )
                    {
                        AppendMarkEvent( this, panel.MonitorGroupNo, cursorA, groupMask, param );
                    }
                }
            }
        }

        /// <summary>
        /// Needs both cursors placed. The mark sits at cursor A, and cursor B, the text, a wave
        /// scale of 0.5 and both difference options go into the parameter.
        /// </summary>
        private void OnAddMarkRange( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                string userText = tbMark.Text;
                double waveScale = 0.5;
                bool showDiffInfo = true;
                bool showDiffTime = true;

                long groupMask = 1L << panel.GroupNo;
                long cursorA;
                long cursorB;
                panel.GetCursor( out cursorA, out cursorB );
                if( cursorA >= 0 && cursorB >= 0 )
                {
                    string param = DataMarkHelper.MakeMarkCursorParam( cursorB, userText, waveScale, showDiffInfo, showDiffTime );
                    if( AppendMarkEvent != null )
                    {
                        AppendMarkEvent( this, panel.MonitorGroupNo, cursorA, groupMask, param );
                    }
                }
            }
        }

        /// <summary>
        /// Opens the edit dialog matching the mark's runtime type. The dialogs are modal, so
        /// MarkActivated is raised for any non-null sender only after the user has closed the
        /// dialog.
        /// </summary>
        private void OnMarkSetting( object sender, EventArgs e )
        {
            if ( sender != null )
            {
                if ( sender is Mark )
                {
                    OnChangeMark( sender as Mark );
                }
                else if ( sender is MarkNote )
                {
                    OnChangeMarkNote( sender as MarkNote );
                }
                else if ( sender is MarkCursor )
                {
                    OnChangeMarkCursor( sender as MarkCursor );
                }
                else if ( sender is MarkVertical )
                {
                    OnChangeMarkVertical( sender as MarkVertical );
                }
                else if( sender is MarkChannel )
                {
                    OnChangeMarkChannel( sender as MarkChannel );
                }
                else if ( sender is MarkLVRT )
                {
                    OnChangeMarkLVRT( sender as MarkLVRT );
                }
                else if (sender is MarkImage)
                {
                    OnChangeMarkImage(sender as MarkImage);
                }

                MarkActivated?.Invoke( sender, e );
            }
        }

        private void OnChangeMark( Mark mark )
        {
            string original = "";
            string changeText = "";
            bool originShowTime = false;
            bool changeShowTime = false;
            bool originLockMark = false;
            bool changeLockMark = false;
            // Parameters not in the structured format are treated as plain text with both options
            // off, so older plain marks can still be edited.
            if ( DataMarkHelper.TryParseMarkParam( mark.Param, out original, out originShowTime, out originLockMark ) == false )
            {
                original = mark.Param;
                originShowTime = false;
                originLockMark = false;
            }
            MarkSettingPanel panel = new MarkSettingPanel(original, originShowTime, originLockMark);
            CustomWindow.CustomDialog dlg = new CustomWindow.CustomDialog(Application.Current.MainWindow, Resource.IDS_MarkSetting, true, panel, sender0 =>
            {
                changeText = panel.text;
                changeShowTime = panel.showTime;
                changeLockMark = panel.lockMark;

                return true;
            } );
            dlg.Width = 500;
            dlg.Height = 193;

            // The callback copies the dialog fields when the user confirms. An update is raised
            // only when the dialog returns true and something differs from the parsed original, so
            // an unchanged confirm produces no event.
            bool? result = dlg.ShowDialog();
            if ( result.HasValue && result.Value == true )
            {
                if ( original != changeText || originShowTime != changeShowTime || originLockMark != changeLockMark )
                {
                    string param = DataMarkHelper.MakeMarkParam( changeText, changeShowTime, changeLockMark );
                    WSingleIntervalMonitorPanel panel2 = GetFocusedMonitorPanel();
                    if ( UpdateMarkEvent != null )
                    {
                        UpdateMarkEvent( this, panel2.MonitorGroupNo, mark, mark.DataNo, param );
                    }
                }
            }
        }
        private void OnChangeMarkNote( MarkNote markNote )
        {
            int changeWaveNo = 0;
            // When the parameter cannot be parsed, the mark cannot be edited and nothing happens.
            // The dialog lists the used waves of the active display group, which GetActiveGroupNo
            // gives.
            if ( DataMarkHelper.TryParseMarkNoteParam( markNote.Param, out int originWaveNo, out int originScale, out int originValueScale, out string originText, out bool originShowChNo, out bool originShowChName, out bool originShowValue, out bool originShowTime ) )
            {
                int monitorGroupIndex = GetActiveGroupNo();

                WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
                SMonitorGroupInfo info = GetFocusMonitorGroupInfo( panel.MonitorGroupNo );
                List<TagInfo> infoList = info.DataProvider.Tags;
                List<WaveSetting> waveIndexList = info.DisplaySetting.groups[monitorGroupIndex].waves.ToList().FindAll( item => item.use == true );
                MarkNoteSettingPanel panel2 = new MarkNoteSettingPanel(infoList, waveIndexList, originWaveNo, originText, originShowChNo, originShowChName, originShowValue, originShowTime);

                string changeText = "";
                bool changeShowChNo = true;
                bool changeShowChName = true;
                bool changeShowValue = true;
                bool changeShowTime = true;
                CustomWindow.CustomDialog dlg = new CustomWindow.CustomDialog( Application.Current.MainWindow, Resource.IDS_SingleMarkSetting, true, panel2, sender0 =>
                {
                    changeWaveNo = panel2.waveSettingDisp.index;
                    changeText = panel2.text;
                    changeShowChNo = panel2.showChNo;
                    changeShowChName = panel2.showChName;
                    changeShowValue = panel2.showValue;
                    changeShowTime = panel2.showTime;

                    return true;
                } );
                dlg.Width = 500;
                dlg.Height = 280;
                bool? result = dlg.ShowDialog();
                if ( result.HasValue && result.Value == true )
                {
                    if ( originWaveNo != changeWaveNo || originText != changeText || originShowChNo != changeShowChNo || originShowChName != changeShowChName || originShowValue != changeShowValue || originShowTime != changeShowTime )
                    {
                        // Saving the edited options into the static defaults makes the next new
                        // note mark, from OnAddMarkSingle, start with them. The original scales
                        // are carried over unchanged.
                        MarkNoteSettingPanel.stcWaveNo = changeWaveNo;
                        MarkNoteSettingPanel.stcShowChNo = changeShowChNo;
                        MarkNoteSettingPanel.stcShowChName = changeShowChName;
                        MarkNoteSettingPanel.stcShowValue = changeShowValue;
                        MarkNoteSettingPanel.stcShowTime = changeShowTime;

                        string param = DataMarkHelper.MakeMarkNoteParam( changeWaveNo, originScale, originValueScale, changeText, changeShowChNo, changeShowChName, changeShowValue, changeShowTime );
                        if ( UpdateMarkEvent != null )
                        {
                            UpdateMarkEvent( this, panel.MonitorGroupNo, markNote, markNote.DataNo, param );
                        }
                    }
                }
            }
        }
        private void OnChangeMarkCursor( MarkCursor markCursor )
        {
            string originText = "";
            string changeText = "";
            bool originShowDiffInfo = true;
            bool changeShowDiffInfo = true;
            bool originShowDiffTime = true;
            bool changeShowDiffTime = true;
            // Range marks keep their stored end data number and wave scale. Only the text and the
            // two difference flags can be edited.
            if ( DataMarkHelper.TryParseMarkCursorParam( markCursor.Param, out long originDataNo, out originText, out double originWaveScale, out originShowDiffInfo, out originShowDiffTime ) )
            {
                MarkCursorSettingPanel panel = new MarkCursorSettingPanel(originText, originShowDiffInfo, originShowDiffTime);
                CustomWindow.CustomDialog dlg = new CustomWindow.CustomDialog(Application.Current.MainWindow, Resource.IDS_RangeMarkSetting, true, panel, sender0 =>
                {
                    changeText = panel.text;
                    changeShowDiffInfo = panel.showDiffInfo;
                    changeShowDiffTime = panel.showDiffTime;

                    return true;
                } );
                dlg.Width = 500;
                dlg.Height = 200;

                bool? result = dlg.ShowDialog();
                if ( result.HasValue && result.Value == true )
                {
                    if ( originText != changeText || originShowDiffInfo != changeShowDiffInfo || originShowDiffTime != changeShowDiffTime )
                    {
                        string param = DataMarkHelper.MakeMarkCursorParam( originDataNo, changeText, originWaveScale, changeShowDiffInfo, changeShowDiffTime );
                        WSingleIntervalMonitorPanel panel2 = GetFocusedMonitorPanel();
                        if ( UpdateMarkEvent != null )
                        {
                            UpdateMarkEvent( this, panel2.MonitorGroupNo, markCursor, markCursor.DataNo, param );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a vertical mark with the same wave-number check as OnAddMarkSingle. Its initial
        /// value range comes from the focused panel's current Y display range for that wave. The
        /// mark goes at cursor A, or at the latest sample when the cursor is not placed.
        /// </summary>
        private void OnAddMarkVertical( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                SMonitorGroupInfo info = GetFocusMonitorGroupInfo( panel.MonitorGroupNo );
                if( info != null )
                {
                    int monitorGroupIndex = GetActiveGroupNo();

                    List<short> waveIndexList = info.DisplaySetting.groups[monitorGroupIndex].waves.ToList().FindAll( item => item.use == true ).Select( item => item.index ).ToList();
                    if( !waveIndexList.Exists( item => item == MarkVerticalSettingPanel.stcWaveNo ) )
                    {
                        MarkVerticalSettingPanel.stcWaveNo = (waveIndexList.Count <= 0) ? 0 : waveIndexList[0];
                    }

                    // init values
                    int waveNo = MarkVerticalSettingPanel.stcWaveNo;
                    double originYMin = 0f;
                    double originYMax = 0f;
                    string userText = tbMark.Text;
                    bool showDiff = true;

                    // add mark
                    long groupMask = 1L << panel.GroupNo;
                    long cursorA;
                    long cursorB;
                    panel.GetCursor( out cursorA, out cursorB );
                    if ( cursorA < 0 )
                    {
                        cursorA = info.DataProvider.NextNo - 1;
                    }

                    GetMarkVerticalInitValue( panel, waveNo, out originYMin, out originYMax );
                    string param = DataMarkHelper.MakeMarkVerticalParam( waveNo, originYMin, originYMax, userText, showDiff );
                    if( AppendMarkEvent != null )
                    {
                        AppendMarkEvent( this, panel.MonitorGroupNo, cursorA, groupMask, param );
                    }
                }
            }
        }

        /// <summary>
        /// Reads the wave's visible Y range from the panel and lets the helper derive the mark's
        /// range from it.
        /// </summary>
        private void GetMarkVerticalInitValue( WSingleIntervalMonitorPanel panel, int waveNo, out double yMin, out double yMax )
        {
            panel.GetYAxisDisplayRange( waveNo, out double startValue, out double endValue );
            DataMarkHelper.CalcMarkVerticalValueRange( startValue, endValue, out yMin, out yMax );
        }

        private void OnChangeMarkVertical( MarkVertical markVertical )
        {
            int waveNo;
            double originYMin;
            double originYMax;
            string originText;
            bool originShowDiff;
            if ( DataMarkHelper.TryParseMarkVerticalParam( markVertical.Param, out waveNo, out originYMin, out originYMax, out originText, out originShowDiff ) )
            {
                int monitorGroupIndex = GetActiveGroupNo();

                WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
                SMonitorGroupInfo info = GetFocusMonitorGroupInfo( panel.MonitorGroupNo );
                List<TagInfo> infoList = info.DataProvider.Tags;
                List<WaveSetting> waveIndexList = info.DisplaySetting.groups[monitorGroupIndex].waves.ToList().FindAll( item => item.use == true );
                MarkVerticalSettingPanel panel2 = new MarkVerticalSettingPanel(infoList, waveIndexList, waveNo, originText, originShowDiff);

                string changeText = "";
                bool changeShowDiff = true;
                int changeWaveNo = 0;
                CustomWindow.CustomDialog dlg = new CustomWindow.CustomDialog( Application.Current.MainWindow, Resource.IDS_VerticalMarkSetting, true, panel2, sender0 =>
                {
                    changeWaveNo = panel2.waveSettingDisp.index;
                    changeText = panel2.text;
                    changeShowDiff = panel2.showDiffInfo;

                    return true;
                } );
                dlg.Width = 500;
                dlg.Height = 200;

                bool? result = dlg.ShowDialog();
                if ( result.HasValue && result.Value == true )
                {
                    // When the wave changes, the stored Y range is kept and reused with the new
                    // wave; the new wave also becomes the default for the next vertical mark.
                    if ( waveNo != changeWaveNo || originText != changeText || originShowDiff != changeShowDiff )
                    {
                        MarkVerticalSettingPanel.stcWaveNo = changeWaveNo;
                        string param = DataMarkHelper.MakeMarkVerticalParam( changeWaveNo, originYMin, originYMax, changeText, changeShowDiff );
                        if ( UpdateMarkEvent != null )
                        {
                            UpdateMarkEvent( this, panel.MonitorGroupNo, markVertical, markVertical.DataNo, param );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a channel mark only when cursor A is placed. It starts with empty channel and
        /// tag lists and shows channel number only; the mark text is not used.
        /// </summary>
        private void OnAddMarkChannel( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                SMonitorGroupInfo info = GetFocusMonitorGroupInfo( panel.MonitorGroupNo );
                if( info != null )
                {
                    int monitorGroupIndex = GetActiveGroupNo();

                    // add mark
                    long groupMask = 1L << panel.GroupNo;
                    long cursorA;
                    long cursorB;
                    panel.GetCursor( out cursorA, out cursorB );
                    if ( cursorA >= 0 )
                    {
                        List<int> originChannelNos = new List<int>();
                        List<int> originTagIDs = new List<int>();

                        string param = MelviRix.Data.Core.DataMarkHelper.MakeMarkChannelParam( originChannelNos, originTagIDs, true, false, false);
                        if( AppendMarkEvent != null )
                        {
                            AppendMarkEvent( this, panel.MonitorGroupNo, cursorA, groupMask, param );
                        }
                    }
                }
            }
        }

        private void OnChangeMarkChannel( MarkChannel markChannel )
        {
            List<int> changeChannelNos = null;
            List<int> changeTagIDs = null;
            bool originShowChNo = true;
            bool originShowChName = true;
            bool originShowValue = true;
            // The lists are filled by the parse and written back unchanged, so only the three show
            // flags can be edited. The flags also become the defaults stored on
            // MarkChannelSettingPanel.
            if ( DataMarkHelper.TryParseMarkChannelParam( markChannel.Param, ref changeChannelNos, ref changeTagIDs, ref originShowChNo, ref originShowChName, ref originShowValue ) )
            {
                int monitorGroupIndex = GetActiveGroupNo();

                WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
                MarkChannelSettingPanel panel2 = new MarkChannelSettingPanel( originShowChNo, originShowChName, originShowValue );

                bool changeShowChNo = true;
                bool changeShowChName = true;
                bool changeShowValue = true;
                CustomWindow.CustomDialog dlg = new CustomWindow.CustomDialog( Application.Current.MainWindow, Resource.IDS_SingleMarkSetting, true, panel2, sender0 =>
                {
                    changeShowChNo = panel2.showChNo;
                    changeShowChName = panel2.showChName;
                    changeShowValue = panel2.showValue;

                    return true;
                } );
                dlg.Width = 550;
                dlg.Height = 160;
                bool? result = dlg.ShowDialog();
                if ( result.HasValue && result.Value == true )
                {
                    if ( originShowChNo != changeShowChNo || originShowChName != changeShowChName || originShowValue != changeShowValue )
                    {
                        MarkChannelSettingPanel.stcShowChNo = changeShowChNo;
                        MarkChannelSettingPanel.stcShowChName = changeShowChName;
                        MarkChannelSettingPanel.stcShowValue = changeShowValue;

                        string param = DataMarkHelper.MakeMarkChannelParam( changeChannelNos, changeTagIDs, changeShowChNo, changeShowChName, changeShowValue );
                        if ( UpdateMarkEvent != null )
                        {
                            UpdateMarkEvent( this, panel.MonitorGroupNo, markChannel, markChannel.DataNo, param );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other add handlers, this one opens its settings dialog before adding, and
        /// cancelling it adds nothing. The rated value starts from the selected wave's tag through
        /// LVRTRatedValueGetter. On confirm, the chosen wave and parameters become the defaults for
        /// the next LVRT mark.
        /// </summary>
        private void OnAddMarkLVRT( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if ( panel != null )
            {
                SMonitorGroupInfo info = GetFocusMonitorGroupInfo( panel.MonitorGroupNo );
                if ( info != null )
                {
                    int monitorGroupIndex = GetActiveGroupNo();

                    List<short> waveIndexList = info.DisplaySetting.groups[monitorGroupIndex].waves.ToList().FindAll( item => item.use == true ).Select( item => item.index ).ToList();
                    if ( !waveIndexList.Exists( item => item == MarkLVRTSettingPanel.stcWaveNo ) )
                    {
                        MarkLVRTSettingPanel.stcWaveNo = ( waveIndexList.Count <= 0 ) ? 0 : waveIndexList[0];
                    }

                    // init values
                    int waveNo = MarkLVRTSettingPanel.stcWaveNo;

                    // add mark
                    long groupMask = 1L << panel.GroupNo;
                    long cursorA;
                    long cursorB;
                    panel.GetCursor( out cursorA, out cursorB );
                    if ( cursorA < 0 )
                    {
                        cursorA = info.DataProvider.NextNo - 1;
                    }

                    // rated value of the selected wave
                    string tagNo = GetWaveTagNo(info, monitorGroupIndex, waveNo);
                    double ratedValue = GetRatedValueForLVRTMark(tagNo);

                    MarkLVRTParam LVRTParam = MarkLVRTSettingPanel.DefaultLVRTParam;

                    {
                        List<TagInfo> infoList = info.DataProvider.Tags;
                        List<WaveSetting> waveIndexList2 = info.DisplaySetting.groups[monitorGroupIndex].waves.ToList().FindAll( item => item.use == true );
                        MarkLVRTSettingPanel panel2 = new MarkLVRTSettingPanel( infoList, waveIndexList2, waveNo, ratedValue, LVRTParam, this.LVRTRatedValueGetter );

                        CustomWindow.CustomDialog dlg = new CustomWindow.CustomDialog( Application.Current.MainWindow, Resource.IDS_LVRTMarkSetting, true, panel2, sender0 =>
                        {
                            waveNo = panel2.waveSettingDisp.index;
                            panel2.GetLVRTParams( out ratedValue, out LVRTParam );

                            return true;
                        } );
                        dlg.Width = 550;
                        dlg.Height = 480;

                        bool? result = dlg.ShowDialog();
                        if ( result.HasValue && result.Value == true )
                        {
                            MarkLVRTSettingPanel.stcWaveNo = waveNo;
                            MarkLVRTSettingPanel.DefaultLVRTParam = LVRTParam;
                        }
                        else
                        {
                            return;
                        }
                    }

                    string param = DataMarkHelper.MakeMarkLVRTParam(waveNo, ratedValue, LVRTParam);
                    if ( AppendMarkEvent != null )
                    {
                        AppendMarkEvent( this, panel.MonitorGroupNo, cursorA, groupMask, param );
                    }
                }
            }
        }

        /// <summary>
        /// Finds the wave by its index in the display group and returns its tag's tagNo. It returns
        /// an empty string when the group info, the wave or the tag is missing.
        /// </summary>
        private string GetWaveTagNo(SMonitorGroupInfo info, int groupNo, int waveNo)
        {
            string tagNo = "";
            if (info != null)
            {
                WaveSetting waveSetting = info.DisplaySetting.groups[groupNo].waves.FirstOrDefault(w => w.index == waveNo);                
                if (waveSetting != null)
                {
                    TagInfo tagInfo = DataHelper.GetProviderTag(info.DataProvider, waveSetting.logicalChNo, waveSetting.tagID);
                    if (tagInfo != null)
                    {
                        tagNo = tagInfo.tagNo;
                    }
                }
            }

            return tagNo;
        }

        /// <summary>
        /// Returns 100 when no getter is set or the getter reports failure; otherwise it returns
        /// the getter's value.
        /// </summary>
        private double GetRatedValueForLVRTMark(string tagNo)
        {
            double ratedValue = 100;
            if (this.LVRTRatedValueGetter != null && this.LVRTRatedValueGetter(tagNo, out ratedValue) == false)
            {
                ratedValue = 100;
            }
            return ratedValue;
        }

        private void OnChangeMarkLVRT( MarkLVRT markLVRT )
        {
            int originWaveNo;
            double originRatedValue;
            MarkLVRTParam originLVRTParam;
            if ( DataMarkHelper.TryParseMarkLVRTParam( markLVRT.Param, out originWaveNo, out originRatedValue, out originLVRTParam ) )
            {
                int monitorGroupIndex = GetActiveGroupNo();

                WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
                SMonitorGroupInfo info = GetFocusMonitorGroupInfo( panel.MonitorGroupNo );
                List<TagInfo> infoList = info.DataProvider.Tags;
                List<WaveSetting> waveIndexList = info.DisplaySetting.groups[monitorGroupIndex].waves.ToList().FindAll( item => item.use == true );
                MarkLVRTSettingPanel panel2 = new MarkLVRTSettingPanel( infoList, waveIndexList, originWaveNo, originRatedValue, originLVRTParam, this.LVRTRatedValueGetter );

                int changeWaveNo = 0;
                double changeRatedValue = 0;
                MarkLVRTParam changeLVRTParam = new MarkLVRTParam();
                CustomWindow.CustomDialog dlg = new CustomWindow.CustomDialog( Application.Current.MainWindow, Resource.IDS_LVRTMarkSetting, true, panel2, sender0 =>
                {
                    changeWaveNo = panel2.waveSettingDisp.index;
                    panel2.GetLVRTParams( out changeRatedValue, out changeLVRTParam );

                    return true;
                } );
                dlg.Width = 550;
                dlg.Height = 480;
                bool? result = dlg.ShowDialog();
                if ( result.HasValue && result.Value == true )
                {
                    // Raises the update only when the wave, the rated value or the parameters
                    // changed, and only then stores the new defaults for future LVRT marks.
                    if ( originWaveNo != changeWaveNo || originRatedValue != changeRatedValue || originLVRTParam != changeLVRTParam )
                    {
                        MarkLVRTSettingPanel.stcWaveNo = changeWaveNo;
                        MarkLVRTSettingPanel.DefaultLVRTParam = changeLVRTParam;

                        string param = MelviRix.Data.Core.DataMarkHelper.MakeMarkLVRTParam(changeWaveNo, changeRatedValue, changeLVRTParam);
                        if ( UpdateMarkEvent != null )
                        {
                            UpdateMarkEvent( this, panel.MonitorGroupNo, markLVRT, markLVRT.DataNo, param );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The chosen image is handed to SaveImageFunc together with a file suffix built from the
        /// mark position, the one-based display group (active group + 1) and the provider. The mark
        /// is appended only when saving succeeds; a missing function or a failed save shows an
        /// error message instead. Cancelling the file dialog does nothing.
        /// </summary>
        private void OnAddMarkImage(object sender, RoutedEventArgs e)
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if (panel != null)
            {
                SMonitorGroupInfo info = GetFocusMonitorGroupInfo( panel.MonitorGroupNo );
                if (info != null)
                {
                    // init values
                    string userText = tbMark.Text;

                    // add mark
                    int monitorGroupIndex = GetActiveGroupNo();

                    long groupMask = 1L << panel.GroupNo;
                    panel.GetCursor(out long cursorA, out long cursorB);
                    if (cursorA < 0)
                    {
                        cursorA = info.DataProvider.NextNo - 1;
                    }

                    string param = DataMarkHelper.MakeMarkImageParam( userText, 1, 0, 0, 0, 0, true, false);

                    string saveFileSuffixName = DataMarkHelper.MakeMarkImageFileSuffixName(cursorA, 0, monitorGroupIndex + 1, info.DataProvider);
                

                    System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
                    ofd.Filter = Resource.IDS_ImageFileFilter;
                    if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        if (this.SaveImageFunc != null && this.SaveImageFunc(ofd.FileName, saveFileSuffixName))
                        {
                            AppendMarkEvent?.Invoke(this, info.MonitorGroupNo, cursorA, groupMask, param);
                        }
                        else
                        {
                            MessageBox.Show( Resource.IDS_SaveImageFileFailed );
                        }
                    }


                }
            }

        }

        /// <summary>
        /// Opens the image editor only when the mark's image can be loaded. A custom size is
        /// assumed only when both stored dimensions are positive; otherwise the editor starts at
        /// the image's own size. On confirm, width and height are written as 0 unless a positive
        /// custom size was chosen, and the text and display mode are kept.
        /// </summary>
        private void OnChangeMarkImage(MarkImage markImage)
        {
            var bmpRef = markImage.GetImage();

            if (bmpRef != null)
            {
                var panel = new WImagePanel(bmpRef);
                panel.IsLockRatio = markImage.ShowBmpRatio;
                panel.IsCustomSize = markImage.ShowBmpWidth > 0 && markImage.ShowBmpHeight > 0;
                panel.BmpX = markImage.ShowBmpX;
                panel.BmpY = markImage.ShowBmpY;
                if (panel.IsCustomSize)
                {
                    panel.BmpWidth = markImage.ShowBmpWidth;
                    panel.BmpHeight = markImage.ShowBmpHeight;
                }
                else
                {
                    panel.BmpWidth = bmpRef.Width;
                    panel.BmpHeight = bmpRef.Height;
                }
                var dlg = new CustomWindow.CustomDialog(Application.Current.MainWindow, Resource.IDS_ImageMark, true, panel, null);
                dlg.Width = 620;
                dlg.Height = 582;
                bool? result = dlg.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    int width = 0;
                    int height = 0;
                    if (panel.IsCustomSize && panel.BmpWidth > 0 && panel.BmpHeight > 0)
                    {
                        width = panel.BmpWidth;
                        height = panel.BmpHeight;
                    }
                    WSingleIntervalMonitorPanel focusedPanel = GetFocusedMonitorPanel();
                    string param = DataMarkHelper.MakeMarkImageParam(markImage.ShowText, markImage.ShowBmpMode, panel.BmpX, panel.BmpY, width, height, panel.IsLockRatio, false);
                    if (UpdateMarkEvent != null)
                    {
                        UpdateMarkEvent(this, focusedPanel.MonitorGroupNo, markImage, markImage.DataNo, param);
                    }
                }
            }
        }

        private void OnDeleteMark( object sender, RoutedEventArgs e )
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                long cursorA;
                long cursorB;
                panel.GetCursor( out cursorA, out cursorB );
                long start, end;
                // Orders the cursors so the range runs from low to high; for example, A=900 and
                // B=300 give 300 to 900. Unplaced cursors (-1) are passed on as they are.
                if( cursorA < cursorB )
                {
                    start = cursorA;
                    end = cursorB;
                }
                else
                {
                    start = cursorB;
                    end = cursorA;
                }

                if( DeleteMarkEvent != null )
                {
                    DeleteMarkEvent( this, panel.MonitorGroupNo, panel.GroupNo, start, end );
                }
            }
        }

        private void OnSettingClicked(object sender, RoutedEventArgs e)
        {
            if(this.DetailSettingEvent != null)
            {
                this.DetailSettingEvent(sender, e);
            }
        }

        /// <summary>
        /// The host acknowledges first. The button's state is then worked out again from every
        /// group's DataProvider, so it stays enabled while any provider still holds an alarm.
        /// </summary>
        private void OnAlarmAck( object sender, RoutedEventArgs e )
        {
            if( AlarmAckEvent != null )
            {
                AlarmAckEvent( sender, e );
            }

            if( monitorGroups != null &&
                monitorGroups.Count > 0 )
            {
                btnAlarmAck.IsEnabled = false;  // reset button
                for( int i = 0; i < monitorGroups.Count; i++ )
                {
                    btnAlarmAck.IsEnabled = btnAlarmAck.IsEnabled || monitorGroups[i].DataProvider.GetAlarmHold();
                }
            }
        }

        /// <summary>
        /// Acts on the panels of every tab. The static flag makes later Setup calls, in any
        /// instance, start minimized.
        /// </summary>
        private void OnMinimizePanel( object sender, RoutedEventArgs e )
        {
            for( int i = 0; i < tabControlGroupMonitor.Items.Count; i++ )
            {
                TabItem tabItem = tabControlGroupMonitor.Items[i] as TabItem;
                if ( tabItem != null )
                {
                    List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                    foreach( WSingleIntervalMonitorPanel panel in panels )
                    {
                        panel.OnMinimize();
                    }
                }
            }
            if( maximized )
            {
                maximized = false;
            }
        }

        private void OnMaximizePanel( object sender, RoutedEventArgs e )
        {
            for( int i = 0; i < tabControlGroupMonitor.Items.Count; i++ )
            {
                TabItem tabItem = tabControlGroupMonitor.Items[i] as TabItem;
                if ( tabItem != null )
                {
                    List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                    foreach( WSingleIntervalMonitorPanel panel in panels )
                    {
                        panel.OnMaximize();
                    }
                }
            }
            if( !maximized )
            {
                maximized = true;
            }
        }

        private void OnGroupMonitorChanged( object sender, SelectionChangedEventArgs e )
        {
            // Deferred through the dispatcher so that the new tab's content is in place before
            // focus, the stored monitor types and the toolbar are refreshed. SelectedGroupChanged
            // is raised at once with the tab position, before that deferred work runs.
            Dispatcher.BeginInvoke( new Action( () =>
            {
                OnTrendFocused( GetFocusedMonitorPanel(), null );

                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels(tabControlGroupMonitor.SelectedItem as TabItem);
                foreach( WSingleIntervalMonitorPanel panel in panels )
                {
                    if( monitorTypes.ContainsKey( panel.MonitorGroupNo ) )
                    {
                        panel.SetMonitorType( monitorTypes[panel.MonitorGroupNo] );
                    }
                    panel.Update();
                }

                UpdateToolBar();
            } ), System.Windows.Threading.DispatcherPriority.Normal, null );

            if (this.SelectedGroupChanged != null)
                this.SelectedGroupChanged(this, tabControlGroupMonitor.SelectedIndex);
        }

        private void OnTrendFocused( object sender, EventArgs e )
        {
            List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabControlGroupMonitor.SelectedItem as TabItem );
            WSingleIntervalMonitorPanel senderPanel = sender as WSingleIntervalMonitorPanel;

            // Stores the sender's position in the selected tab under the active display group. A
            // sender that is not one of these panels, or null, stores -1, after which
            // GetFocusedMonitorPanel returns null for this tab.
            focusMonitorIndexs[GetActiveGroupNo()] = panels.FindIndex( p => p == senderPanel );

            System.Windows.Media.Brush brush = new SolidColorBrush( System.Windows.Media.Color.FromRgb( (byte)102, (byte)204, (byte)255 ) );
            // Only the focused panel gets the highlight border; the others are reset to
            // transparent, so at most one panel per tab is outlined.
            foreach( WSingleIntervalMonitorPanel panel in panels )
            {
                if( panel == ( sender as WSingleIntervalMonitorPanel ) )
                {
                    panel.SetBorder( brush );
                }
                else
                {
                    panel.SetBorder( System.Windows.Media.Brushes.Transparent );
                }
            }

            UpdateToolBar();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged( string name )
        {
            if( PropertyChanged != null )
            {
                PropertyChanged( this, new PropertyChangedEventArgs( name ) );
            }
        }

        /// <summary>
        /// Shows the items of every panel in every tab; StopMonitor collapses the same items.
        /// </summary>
        public void StartMonitor()
        {
            foreach( object item in tabControlGroupMonitor.Items )
            {
                TabItem tabItem = item as TabItem;
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                if( panels != null )
                {
                    foreach( WSingleIntervalMonitorPanel panel in panels )
                    {
                        panel.SetItemVisibility( Visibility.Visible );
                    }
                }
            }
        }

        public void StopMonitor()
        {
            foreach( object item in tabControlGroupMonitor.Items )
            {
                TabItem tabItem = item as TabItem;
                List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabItem );
                if( panels != null )
                {
                    foreach( WSingleIntervalMonitorPanel panel in panels )
                    {
                        panel.SetItemVisibility( Visibility.Collapsed );
                    }
                }
            }
        }
        /// <summary>
        /// Reads the zone, line size, auto-zoom flags, monitor type and cursor-value state from the
        /// focused panel. Without a focused panel the buttons keep their current state.
        /// </summary>
        private void UpdateToolBar()
        {
            WSingleIntervalMonitorPanel panel = GetFocusedMonitorPanel();
            if( panel != null )
            {
                UpdateTrendZoneButtons( panel.GetSelectedZoneType() );
                UpdateTrendLineButtons( panel.GetTrendLineSize() );
                bool autoX = panel.GetAutoZoomX();
                bool autoY = panel.GetAutoZoomY();
                UpdateAutoZoomButtons( autoX, autoY );
                UpdateMonitorTypeButtons( panel.GetMonitorType() );
                btnCursorValue.IsChecked = panel.ShowCursor;
            }
        }
        private void UpdateTrendZoneButtons( TrendZone zone )
        {
            btnZoneFull.IsChecked = ( zone == TrendZone.Full );
            btnZoneSlide.IsChecked = ( zone == TrendZone.Slide );
            btnZoneAuto.IsChecked = ( zone == TrendZone.Auto );
            btnZoneUser.IsChecked = ( zone == TrendZone.User );
        }
        private void UpdateTrendLineButtons( TrendLineSize lineSize )
        {
            btnLineBig.IsChecked = ( lineSize == TrendLineSize.Big );
            btnLineNormal.IsChecked = ( lineSize == TrendLineSize.Normal );
            btnLineSmall.IsChecked = ( lineSize == TrendLineSize.Small );
        }
        private void UpdateAutoZoomButtons( bool autoZoomX, bool autoZoomY )
        {
            btnAutoX.IsChecked = autoZoomX;
            btnAutoY.IsChecked = autoZoomY;
            IsZoomXEnable = !autoZoomX;
            IsZoomYEnable = !autoZoomY;
            OnPropertyChanged( "IsZoomXEnable" );
            OnPropertyChanged( "IsZoomYEnable" );
        }

        private void UpdateMonitorTypeButtons( GroupMonitorType monitorType )
        {
            btnShowTrend.IsChecked = ( monitorType == GroupMonitorType.Trend );
            btnShowDigital.IsChecked = ( monitorType == GroupMonitorType.Digital );
            btnShowBothV.IsChecked = ( monitorType == GroupMonitorType.BothV );
            btnShowBothH.IsChecked = ( monitorType == GroupMonitorType.BothH );
        }

        /// <summary>
        /// Returns true as soon as any monitor group marks this display group as used. Every
        /// group's groups array must have an entry at this index.
        /// </summary>
        private bool CheckGroupSetting( int index, List<SMonitorGroupInfo> monitorGroups )
        {
            bool use = false;
            for( int i = 0; i < monitorGroups.Count && !use; i++ )
            {
                use = monitorGroups.ElementAt( i ).DisplaySetting.groups[index].use;
            }

            return use;
        }

        /// <summary>
        /// The trend width of the first panel in the selected tab, or 0 when the tab has no panels.
        /// The image methods use it as the bitmap width.
        /// </summary>
        private int GetTrendAreaWidth()
        {
            int width = 0;
            List<WSingleIntervalMonitorPanel> panels = GetGroupMonitorPanels( tabControlGroupMonitor.SelectedItem as TabItem );
            if( panels != null && panels.Count > 0 )
            {
                width = panels[0].GetTrendImageWidth();
            }

            return width;
        }
    }
}

/*
 * Hosts one WSingleGroupMonitorPanel per enabled group in a tab control and drives them from a
 * shared toolbar. Setup builds the tabs from a DisplaySetting and wires each panel's cursor, mark,
 * view-range and image callbacks out through this control's public delegate fields. The selected
 * tab is tracked in focusTabItem and focusPanel. Cursor, capture and most toolbar calls go to that
 * focused panel only, while scale, start, stop, reset and the auto-zoom modes are applied to every
 * tab. Mark buttons build parameter strings with DataMarkHelper and raise AppendMarkEvent instead
 * of adding marks themselves, and the edit dialogs write changed parameters back to each panel
 * whose group bit the mark carries. Setup must run before the toolbar handlers, which read
 * displaySetting and dataProvider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelviRix.Data.Core;
using MelviRix.Wpf.Controls;
using System.Windows.Threading;
using MelviRix.Graph.Trend;
using System.Data;
using System.Windows.Markup;
using CustomWindow;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// グループモニター垂直方向パネル
    /// </summary>
    public partial class WMultiGroupMonitorPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// プロパティ変更ハンドラ
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// カーソル移動ハンドラ
        /// </summary>
        public TrendCursorChangedEvent CursorChangedEvent;

        /// <summary>
        /// マーク付加ハンドラ
        /// </summary>
        public AppendMarkEventHandler AppendMarkEvent;

        /// <summary>
        /// マーク削除ハンドラ
        /// </summary>
        public DeleteMarkEventHandler DeleteMarkEvent;

        /// <summary>
        /// 履歴波形使用フラグ
        /// </summary>
        public bool IsHistoryWave { get; set; }

        /// <summary>
        /// アラーム解除ハンドラ
        /// </summary>
        public EventHandler AlarmAckEvent;

        /// <summary>
        /// 最小化ボタン表示ハンドラ
        /// </summary>
        public EventHandler MinimizePanelEvent;

        /// <summary>
        /// 最大化ボタン表示ハンドラ
        /// </summary>
        public EventHandler MaximizePanelEvent;

        /// <summary>
        /// フォーカスグループモニター変更前ハンドラ
        /// </summary>
        public EventHandler TrendFocusPreChanged;

        /// <summary>
        /// フォーカスグループモニター変更ハンドラ
        /// </summary>
        public EventHandler TrendFocusChanged;

        /// <summary>
        /// 詳細設定が押されたら呼ばれるハンドラ
        /// </summary>
        public EventHandler DetailSettingEvent;

        /// <summary>
        /// ホールドが押されたら呼ばれるハンドラ
        /// </summary>
        public EventHandler PauseOnEvent;

        /// <summary>
        /// 再開が押されたら呼ばれるハンドラ
        /// </summary>
        public EventHandler PauseOffEvent;

        /// <summary>
        /// ビューレンジ変更ハンドラ
        /// </summary>
        public MultiViewRangeChangedHandler RangeChangedEvent;

        /// <summary>
        /// マークの値が変更されたら呼ばれるハンドラ
        /// </summary>
        public EventHandler MarkValueChanged;

        /// <summary>
        /// SLG表示ウィンドウを画面最大にされたときに呼ばれるハンドラ
        /// </summary>
        public EventHandler MaxWindowEvent;

        /// <summary>
        /// SLG表示ウィンドウを画面最大から元に戻されたときに呼ばれるハンドラ
        /// </summary>
        public EventHandler RestoreWindowEvent;

        /// <summary>
        /// データプロバイダ
        /// </summary>
        private IDataProvider dataProvider;

        /// <summary>
        /// 表示設定
        /// </summary>
        private DisplaySetting displaySetting;

        /// <summary>
        /// フォーカスタブアイテム
        /// </summary>
        private TabItem focusTabItem = null;

        /// <summary>
        /// フォーカスパネル
        /// </summary>
        private WSingleGroupMonitorPanel focusPanel = null;

        /// <summary>
        /// アラームメッセージ音再生プレーヤー
        /// </summary>
        private MediaPlayer alarmSoundPlayer;

        /// <summary>
        /// DIの画像リソース要求関数
        /// </summary>
        public Func<string, System.Drawing.Image> ReqImageFunc = null;

        /// <summary>
        /// DIの画像リソース追加関数
        /// </summary>
        public Func<string, string, bool> SaveImageFunc = null;

        /// <summary>
        /// DIの画像リソース削除関数
        /// </summary>
        public Action<string> DeleteImageFunc = null;

        /// <summary>
        /// デジタルモニタ表示フラグ
        /// </summary>
        private bool showDigitalMonitor = true;

        /// <summary>
        /// マーク画像表示フラグ
        /// </summary>
        private bool showImageMark = false;

        /// <summary>
        /// XZoomイネーブルモード
        /// </summary>
        public bool IsZoomXEnable { get; private set; }

        /// <summary>
        /// YZoomイネーブルモード
        /// </summary>
        public bool IsZoomYEnable { get; private set; }

        /// <summary>
        /// マークツールバー表示
        /// </summary>
        public bool ShowMarkTool { get; set; }

        /// <summary>
        /// アラームツールバー表示
        /// </summary>
        public bool ShowAlarmTool { get; set; }

        /// <summary>
        /// 詳細設定ツール表示
        /// </summary>
        public bool ShowDetailSettingTool { get; set; }

        /// <summary>
        /// 最大化最小化ツール表示
        /// </summary>
        public bool ShowMaxMinWindowTool { get; set; }

        /// <summary>
        /// True while the SLG window is at normal size; OnMaxWindow clears it and OnRestoreWindow
        /// sets it. The two window-tool visibility properties read it, so with ShowMaxMinWindowTool
        /// on, exactly one of the maximize and restore tools is visible.
        /// </summary>
        private bool normalWindow = true;

        /// <summary>
        /// 最大化ツール表示状態取得
        /// </summary>
        public Visibility MaxWindowToolVisibility
        {
            get
            {
                // Visible only when the max/min tools are enabled and the window is at normal
                // size; ShowMaxMinWindowTool defaults to false, so this and
                // RestoreWindowToolVisibility stay collapsed until it is set.
                return (ShowMaxMinWindowTool == false || normalWindow == false) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// 最小化ツール表示状態取得
        /// </summary>
        public Visibility RestoreWindowToolVisibility
        {
            get
            {
                // Mirror of MaxWindowToolVisibility: visible only after OnMaxWindow has cleared
                // normalWindow.
                return (ShowMaxMinWindowTool == false || normalWindow == true) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// マーク画像表示状態取得
        /// </summary>
        public Visibility MarkImageToolVisibility
        {
            get
            {
                // Both ShowMarkTool and showImageMark must be true; hiding the mark tool therefore
                // also hides the image-mark tool.
                return (ShowMarkTool == false || showImageMark == false) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// マーク画像表示
        /// </summary>
        public bool ShowImageMark
        {
            get
            {
                return showImageMark;
            }
            set
            {
                showImageMark = value;
                // Only MarkImageToolVisibility is announced; ShowMarkTool is a plain
                // auto-property, so a change to it reaches this visibility only at a later
                // notification here or in UpdateToolButton.
                OnPropertyChanged("MarkImageToolVisibility");
            }
        }

        /// <summary>
        /// デジタルモニタ表示
        /// </summary>
        public bool ShowDigitalMonitor
        {
            get
            {
                return showDigitalMonitor;
            }
            set
            {
                showDigitalMonitor = value;
                // With the digital monitor enabled all five view-mode buttons are shown; otherwise
                // only trend and XY graph remain, since Digital, Both and XYGraphDigital all
                // include the digital view in SetMonitorType.
                if (showDigitalMonitor == true)
                {
                    btnShowTrend.Visibility = Visibility.Visible;
                    btnShowDigital.Visibility = Visibility.Visible;
                    btnShowXYGraph.Visibility = Visibility.Visible;
                    btnShowBoth.Visibility = Visibility.Visible;
                    btnShowXYDigital.Visibility = Visibility.Visible;
                }
                else
                {
                    btnShowTrend.Visibility = Visibility.Visible;
                    btnShowDigital.Visibility = Visibility.Collapsed;
                    btnShowXYGraph.Visibility = Visibility.Visible;
                    btnShowBoth.Visibility = Visibility.Collapsed;
                    btnShowXYDigital.Visibility = Visibility.Collapsed;
                }
                // デジタルモニタ非表示状態でトレンドモード以外になっていたらトレンドに戻す
                if (showDigitalMonitor == false)
                {
                    // Forcing Trend unchecks the buttons just hidden and re-applies visibility to
                    // every panel, so no panel is left in a digital mode whose button can no
                    // longer be reached.
                    SetMonitorType(MonitorType.Trend);
                }
            }
        }

        /// <summary>
        /// リアルタイム波形使用ツール表示
        /// </summary>
        public Visibility RealTimeModeToolVisibility
        {
            get
            {
                // IsHistoryWave is a plain auto-property, so this and HistoryModeToolVisibility
                // are re-read only when UpdateToolButton raises their notifications during Setup;
                // set IsHistoryWave before calling Setup.
                return (IsHistoryWave == false) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 履歴波形使用ツール表示
        /// </summary>
        public Visibility HistoryModeToolVisibility
        {
            get
            {
                return (IsHistoryWave == true) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// マークツール表示
        /// </summary>
        public Visibility MarkToolVisibility
        {
            get
            {
                // The tool visibilities come from auto-properties that raise no notifications; the
                // constructor sets their flags before assigning DataContext, so the first binding
                // pass reads them, but later changes are not announced by this class.
                return (ShowMarkTool == false) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// アラームツール表示
        /// </summary>
        public Visibility AlarmToolVisibility
        {
            get
            {
                return (ShowAlarmTool == false) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// 詳細設定ツール表示
        /// </summary>
        public Visibility DetailSettingToolVisibility
        {
            get
            {
                return (ShowDetailSettingTool == false) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// ツールボタンの有効・無効設定取得
        /// </summary>
        public bool IsToolbarEnabled
        {
            get
            {
                // False until Setup has stored both a provider and a setting; Setup raises the
                // notification for this property once both are in place.
                return (dataProvider != null && displaySetting != null) ? true : false;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public WMultiGroupMonitorPanel()
        {
            // InitializeComponent creates the named toolbar buttons used by every handler and by
            // the ShowDigitalMonitor setter, so it must precede any other member access.
            InitializeComponent();
            IsHistoryWave = false;
            IsZoomXEnable = true;
            IsZoomYEnable = true;
            ShowMarkTool = true;
            ShowAlarmTool = true;
            ShowDetailSettingTool = false;
            // Binding to itself lets the XAML bind straight to the visibility and enable
            // properties of this class; the flags above are set first so the initial binding pass
            // reads them.
            this.DataContext = this;
        }

        /// <summary>
        /// セットアップ
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="setting"></param>
        public void Setup(IDataProvider provider, DisplaySetting setting, int monitorType = 1)
        {
            // Setup may be called again; ClearGroupMonitor below tears down the previous tabs, so
            // every panel is rebuilt from the new setting.
            this.dataProvider = provider;
            this.displaySetting = setting;
            // The auto buttons are synced from the setting, and manual zoom is enabled only for an
            // axis that is not in auto mode; setting must not be null.
            btnAutoX.IsChecked = setting.autoX;
            btnAutoY.IsChecked = setting.autoY;
            IsZoomXEnable = !setting.autoX;
            IsZoomYEnable = !setting.autoY;

            // グループモニターをクリア
            this.ClearGroupMonitor();

            // One tab is created per group whose use flag is true, and g, the index into
            // setting.groups, goes to the panel's Setup; e.g. with groups 0 and 2 enabled there
            // are two tabs, set up with indices 0 and 2.
            for (int g = 0; g < setting.groups.Length; g++)
            {
                GroupSetting groupCfg = setting.groups[g];
                if (groupCfg.use == true)
                {
                    ColorAnimationTabItem tabItem = new ColorAnimationTabItem();
                    WSingleGroupMonitorPanel monitor = new WSingleGroupMonitorPanel();
					// IsHistoryWave is copied before the panel's own Setup, so it must be set on
					// this control before Setup is called to take effect.
					monitor.IsHistoryWave = this.IsHistoryWave;
                    monitor.Setup(provider, setting, g);
                    monitor.SetZoomAutoMode(setting.autoX);
                    monitor.SetYZoomAutoMode(setting.autoY);
                    // Panel events are re-raised through this control's delegate fields, which the
                    // lambdas read at raise time, so handlers attached after Setup still receive
                    // them.
                    monitor.CursorChangedEvent += (sender, cursorA, cursorB) =>
                    {
                        this.CursorChangedEvent?.Invoke(sender, cursorA, cursorB);
                    };
                    // MarkActivated leads to OnSettingMark, which opens the edit dialog matching
                    // the mark's type.
                    monitor.MarkValueChanged += this.OnMarkValueChanged;
                    monitor.MarkActivated += this.OnSettingMark;
                    monitor.ViewRangeChangedEvent += (rangeA, rangeB) =>
                    {
                        // The lambda captures this iteration's monitor, so each range change
                        // reports that panel's trend as sender and its GroupNo as the trend index.
                        this.OnViewRangeChanged(monitor.trend, rangeA, rangeB, monitor.GroupNo);
                    };
                    // Image requests and deletions are forwarded to this control's functions at
                    // call time; a request returns null while ReqImageFunc is unset.
                    monitor.ReqImageFunc = (file) =>
                    {
                        return this.ReqImageFunc?.Invoke(file);
                    };
                    monitor.DeleteImageFunc = (file) =>
                    {
                        this.DeleteImageFunc?.Invoke(file);
                    };

                    // The header shows the group name; every loop in this class gets the panel
                    // back from TabItem.Content by casting it to WSingleGroupMonitorPanel.
                    tabItem.Content = monitor;
                    tabItem.Header = groupCfg.groupName;
                    this.tabControlGroupMonitor.Items.Add(tabItem);
                }
            }
            // Selecting the first tab sets focusTabItem here directly rather than waiting for the
            // queued work in OnGroupMonitorChanged, so calls made right after Setup already reach
            // a panel.
            if (this.tabControlGroupMonitor.Items.Count > 0)
            {
                this.tabControlGroupMonitor.SelectedIndex = 0;
                this.focusTabItem = this.tabControlGroupMonitor.SelectedItem as TabItem;
                // Only the focused panel is made visible here; its trend and digital parts follow
                // the current view buttons, and the digital part also needs showDigitalMonitor.
                if (this.focusTabItem != null)
                {
                    (this.focusTabItem.Content as WSingleGroupMonitorPanel).SetVisible(true, btnShowTrend.IsChecked.Value || btnShowBoth.IsChecked.Value, showDigitalMonitor == true && (btnShowDigital.IsChecked.Value || btnShowBoth.IsChecked.Value), false);
                    this.focusPanel = this.focusTabItem.Content as WSingleGroupMonitorPanel;
                }
            }
            else
            {
                // No enabled group: focusTabItem is cleared, so GetFocusMonitor returns null.
                this.focusTabItem = null;
            }

            // Raised after dataProvider and displaySetting are stored, so bindings on
            // IsToolbarEnabled now see true.
            OnPropertyChanged("IsToolbarEnabled");

            // UpdateToolButton reads displaySetting and the auto buttons synced above, so it must
            // come after them.
            this.UpdateToolButton();

            // History mode always shows the trend; otherwise monitorType is cast to MonitorType
            // only when it is 0, 1 or 2, and any other value leaves the view buttons as they are.
            if (this.IsHistoryWave)
            {
                this.SetMonitorType(MonitorType.Trend);
            }
            else if (monitorType >= 0 && monitorType <= 2)
            {
                this.SetMonitorType((MonitorType)monitorType);
            }
            // With a single tab its header is collapsed, leaving only the panel's content on
            // screen.
            if(tabControlGroupMonitor.Items.Count == 1)
            {
                (tabControlGroupMonitor.Items[0] as TabItem).Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// ヘッダ非表示
        /// </summary>
        /// <param name="flg"></param>
        public void HideHeader(bool flg)
        {
            // Only true acts; false does not bring headers back, so headers hidden here or by
            // Setup's single-tab rule stay hidden.
            if(flg == true)
            {
                foreach (TabItem item in tabControlGroupMonitor.Items)
                {
                    item.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// データ更新
        /// </summary>
        public void UpdateData()
        {
            // Only the focused panel is refreshed, always with true; other tabs are not updated
            // here. Afterwards the alarm-ack button follows the provider's alarm-hold state.
            WSingleGroupMonitorPanel focus = this.GetFocusMonitor();
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem item = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = item.Content as WSingleGroupMonitorPanel;
                if (monitor == focus)
                {
                    monitor.UpdateData(monitor == focus);
                }
            }
            if (dataProvider != null)
            {
                btnAlarmAck.IsEnabled = dataProvider.GetAlarmHold();
            }
        }

        /// <summary>
        /// 設定の更新
        /// </summary>
        /// <param name="setting"></param>
        public void UpdateSetting(DisplaySetting setting)
        {
            // The new setting replaces the stored one and goes to every panel, with the second
            // argument true only for the focused one; the tab set is not rebuilt, so enabling or
            // disabling groups takes another Setup.
            displaySetting = setting;
            WSingleGroupMonitorPanel panel = this.GetFocusMonitor();
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem item = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = item.Content as WSingleGroupMonitorPanel;
                monitor.UpdateSetting(setting, monitor == panel);
            }
        }

        /// <summary>
        /// カーソルの更新
        /// </summary>
        public void UpdateCursor(long cursorA, long cursorB)
        {
            // 設定対象のグループモニターを取得
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            // Without a focused panel the cursor values are dropped.
            if (monitor != null)
            {
                monitor.UpdateCursor(cursorA, cursorB);
            }
        }

        /// <summary>
        /// カーソルの取得
        /// </summary>
        /// <param name="cursorA"></param>
        /// <param name="cursorB"></param>
        public void GetCursor(out long cursorA, out long cursorB)
        {
            // 設定対象のグループモニターを取得
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            // Both outputs are always assigned: -1 each when no panel has focus.
            if (monitor != null)
            {
                monitor.GetCursor(out cursorA, out cursorB);
            }
            else
            {
                cursorA = -1;
                cursorB = -1;
            }
        }

        /// <summary>
        /// モニター表示の設定
        /// </summary>
        /// <param name="monitorType"></param>
        public void SetupMonitorType(MonitorType monitorType)
        {
            // Unlike SetMonitorType, this sets only three of the view buttons and leaves the XY
            // buttons and the panels' visibility alone; panels follow the buttons at the next tab
            // switch or SetMonitorType call.
            btnShowTrend.IsChecked = (monitorType == MonitorType.Trend);
            btnShowDigital.IsChecked = (monitorType == MonitorType.Digital);
            btnShowBoth.IsChecked = (monitorType == MonitorType.Both);
        }

        /// <summary>
        /// ポーズの設定
        /// </summary>
        public void SetPause(bool pause)
        {
            // Every panel receives the pause flag, then only the focused panel is explicitly
            // stopped or started.
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem item = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = item.Content as WSingleGroupMonitorPanel;
                if (monitor != null)
                {
                    monitor.SetPause(pause);
                }
            }

			// フォーカスモニタ
			WSingleGroupMonitorPanel focusMonitor = this.GetFocusMonitor();
			if (focusMonitor != null)
			{
				if (pause == true)
				{
					focusMonitor.Stop();
				}
				else
				{
					focusMonitor.Start();
				}
			}
		}

        /// <summary>
        /// アクティブグループの取得
        /// </summary>
        /// <returns></returns>
        public int GetActiveGroupNo()
        {
            // Returns 0 when no panel has focus, which cannot be told apart from group 0.
            int groupNo = 0;
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                groupNo = monitor.GroupNo;
            }
            return groupNo;
        }

        /// <summary>
        /// アクティブグループの設定
        /// </summary>
        /// <param name="groupNo"></param>
        public void SetActiveGroupNo(int groupNo)
        {
            TabItem item = null;
            // The loop stops at the first tab whose panel has the requested GroupNo; an unknown
            // number selects the first tab instead.
            for (int i = 0; item == null && i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem tab = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = tab.Content as WSingleGroupMonitorPanel;
                if (monitor.GroupNo == groupNo)
                {
                    item = tab;
                }
            }
            // 対象グループのタブアイテムを選択
            if (item != null)
            {
                // focusTabItem is reassigned only in Setup and in the work OnGroupMonitorChanged
                // queues on the dispatcher, so GetFocusMonitor may still return the previous panel
                // right after this call.
                this.tabControlGroupMonitor.SelectedItem = item;
            }
            else
            {
                this.tabControlGroupMonitor.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// パネルの最大化
        /// </summary>
        public void MaximizePanel()
        {
            // Runs the button handler with null event arguments, so MaximizePanelEvent subscribers
            // get this control as sender and null args.
            OnMaximizePanel(this, null);
        }

        /// <summary>
        /// パネルの最小化
        /// </summary>
        public void RestorePanel()
        {
            // Same for restore: the minimize handler swaps the two buttons and raises
            // MinimizePanelEvent.
            OnMinimizePanel(this, null);
        }


        /// <summary>
        /// フォーカスグループモニターの取得
        /// </summary>
        /// <returns></returns>
        public WSingleGroupMonitorPanel GetFocusMonitor()
        {
            // Returns null until Setup has selected a tab, or when Setup found no enabled group.
            WSingleGroupMonitorPanel monitor = null;
            if (this.focusTabItem != null)
            {
                monitor = this.focusTabItem.Content as WSingleGroupMonitorPanel;
            }
            return monitor;
        }

        /// <summary>
        /// パネルのキャプチャ
        /// </summary>
        /// <returns></returns>
        public System.Drawing.Image GetImage()
        {
            // Each capture method returns null without a focused panel and otherwise captures only
            // that panel.
            System.Drawing.Image image = null;
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                image = monitor.GetImage();
            }
            return image;
        }

        /// <summary>
        /// トレンドグラフのキャプチャ
        /// </summary>
        /// <returns></returns>
        public System.Drawing.Image GetTrendImage()
        {
            System.Drawing.Image image = null;
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                image = monitor.GetTrendImage();
            }
            return image;
        }

        /// <summary>
        /// デジタルモニタのキャプチャ
        /// </summary>
        /// <returns></returns>
        public System.Drawing.Image GetDigitalImage()
        {
            System.Drawing.Image image = null;
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                image = monitor.GetDigitalImage();
            }
            return image;
        }

        /// <summary>
        /// アラーム解除ボタンの使用状態を設定する
        /// </summary>
        /// <param name="enable"></param>
        public void SetAlarmAckEnable(bool enable)
        {
            // Sets the button directly; UpdateData and OnAlarmAck later overwrite it with the
            // provider's alarm-hold state.
            btnAlarmAck.IsEnabled = enable;
        }

        /// <summary>
        /// マーク付加ボタンの使用状態を設定する
        /// </summary>
        /// <param name="enable"></param>
        public void SetAppendMarkEnable(bool enable)
        {
            btnAddMark.IsEnabled = enable;
        }

        /// <summary>
        /// マーク削除ボタンの使用状態を設定する
        /// </summary>
        /// <param name="enable"></param>
        public void SetDeleteMarkEnable(bool enable)
        {
            btnDeleteMark.IsEnabled = enable;
        }


        /// <summary>
        /// フォーカスグループモニターのYAxis選択の変更を行う
        /// </summary>
        /// <param name="waveNo">波形No</param>
        public void SetFocusMonitorActiveYAxisNo(int waveNo)
        {
            WSingleGroupMonitorPanel focusMonitor = this.GetFocusMonitor();
            if (focusMonitor != null)
            {
                focusMonitor.SetActiveYAxisNo(waveNo);
            }
        }

        /// <summary>
        /// 最大スケールの設定
        /// </summary>
        /// <param name="scale">最大スケール</param>
        public void SetMaxScale(int scale)
        {
            // グループモニター取得
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                // Applied to every tab, not only the focused one, so all groups share the same
                // scale limit.
                TabItem tabItem = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = tabItem.Content as WSingleGroupMonitorPanel;
                monitor.SetMaxScale(scale);
            }
        }

        /// <summary>
        /// 最小スケールの設定
        /// </summary>
        /// <param name="scale">最小スケール</param>
        public void SetMinScale(int scale)
        {
            // グループモニター取得
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem tabItem = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = tabItem.Content as WSingleGroupMonitorPanel;
                monitor.SetMinScale(scale);
            }
        }

        /// <summary>
        /// 監視開始
        /// </summary>
        public void Start()
        {
            // グループモニター取得
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                // Start and Stop act on every tab, whereas SetPause starts or stops only the
                // focused panel.
                TabItem tabItem = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = tabItem.Content as WSingleGroupMonitorPanel;
                monitor.Start();
            }
        }

        /// <summary>
        /// 監視停止
        /// </summary>
        public void Stop()
        {
            // グループモニター取得
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem tabItem = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = tabItem.Content as WSingleGroupMonitorPanel;
                monitor.Stop();
            }
        }

        /// <summary>
        /// リセット
        /// </summary>
        public void Reset()
        {
            // アラーム解除ボタンを使用不可にする
            this.SetAlarmAckEnable(false);
            // The alarm sound stops before the panels are reset; the player itself is kept for the
            // next PlayAlarmSound.
            StopAlarmSound();

            // グループモニター取得
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem tabItem = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = tabItem.Content as WSingleGroupMonitorPanel;
                monitor.Reset();
            }
        }

        /// <summary>
        /// マークの削除
        /// </summary>
        /// <param name="monitorGroupNo">モニターグループ番号</param>
        /// <param name="groupNo">マーク指定グループ番号</param>
        public void DeleteMark(int monitorGroupNo, int groupNo, long start, long end)
        {
            // Marks are removed from the panel whose GroupNo equals groupNo; the null-conditional
            // call makes an unknown group a no-op.
            WSingleGroupMonitorPanel group = this.GetGroup(groupNo);
            group?.DeleteMark(start, end);
        }

        /// <summary>
        /// アラームとデータの再描画
        /// </summary>
        /// <param name="startNo">開始データNo</param>
        /// <param name="endNo">終了データNo</param>
        public void DrawAlarmAndData(long startNo, long endNo)
        {
            // Only the focused panel redraws; with no focus nothing happens.
            this.GetFocusMonitor()?.DrawAlarmAndData(startNo, endNo);
        }

        /// <summary>
        /// 表示更新モード
        /// </summary>
        /// <param name="mode">表示更新モード</param>
        public void SetUpdateMode(UpdateMode mode)
        {
            this.GetFocusMonitor()?.SetUpdateMode(mode);
        }

        /// <summary>
        /// マークの追加
        /// </summary>
        /// <param name="mark">追加するマーク情報</param>
        public void AppendMark(DataMark mark)
        {
            // A groupMask of -1 has every bit set and means all groups: each tab gets the mark.
            if (mark.groupMask == -1)
            {
                for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
                {
                    TabItem tabItem = this.tabControlGroupMonitor.Items[i] as TabItem;
                    WSingleGroupMonitorPanel monitor = tabItem.Content as WSingleGroupMonitorPanel;
                    monitor.AppendMark(mark.MarkNo, mark.dataNo, mark.label, true);
                }
            }
            else
            {
                for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
                {
                    TabItem tabItem = this.tabControlGroupMonitor.Items[i] as TabItem;
                    WSingleGroupMonitorPanel monitor = tabItem.Content as WSingleGroupMonitorPanel;
                    // Otherwise a tab gets the mark when its group bit is set; e.g. GroupNo 2
                    // gives bit 4, and a mask of 5 (binary 101) ANDs to 4, so groups 0 and 2
                    // receive the mark while group 1 does not.
                    if(((1L << monitor.GroupNo) & mark.groupMask) > 0)
                    {
                        monitor.AppendMark(mark.MarkNo, mark.dataNo, mark.label, true);
                    }
                }
            }
        }

        /// <summary>
        /// 表示レンジ変更処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="rangeA"></param>
        /// <param name="rangeB"></param>
        /// <param name="trendIndex"></param>
        public void OnViewRangeChanged(object sender, long rangeA, long rangeB, int trendIndex)
        {
            // Re-raised with the panel's trend as sender and its GroupNo as trendIndex, as wired
            // in Setup.
            this.RangeChangedEvent?.Invoke(sender, rangeA, rangeB, trendIndex);
        }


        /// <summary>
        /// トレンドグラフ
        /// </summary>
        /// <param name="path"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public bool SaveTrendImages(string path, int width = 1280, int height = 600)
        {
            bool ret = false;
            try
            {
                // Any existing file at path is deleted before the capture is written.
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }

                WSingleGroupMonitorPanel panel = this.GetFocusMonitor();
                // With no focused panel or a null image nothing is written, and the method still
                // returns true.
                panel?.GetImage()?.Save(path);
                ret = true;
            }
            catch (Exception e)
            {
                // Any IO or capture exception is written to the console and reported only as a
                // false return.
                Console.WriteLine(e.Message);
                ret = false;
            }
            return ret;

        }
        /// <summary>
        /// 印刷用トレンドグラフ
        /// </summary>
        /// <param name="path"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public bool SavePrintTrendImages(string path, int width = 1280, int height = 600)
        {
            bool ret = false;
            try
            {
                // ファイルを削除する
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }

                // The print variants read focusPanel, set in Setup and OnGroupMonitorChanged; if
                // it is null the call throws and the catch returns false.
                WTrendControl trend = focusPanel.GetTrendControl();
                WXYGraphControl xy = focusPanel.GetXYControl();
                // Each visible control is rendered and saved to path, and the using blocks dispose
                // each rendered image once it is saved.
                if (trend != null && trend.Visibility == Visibility.Visible)
                {
                    using (System.Drawing.Image img = trend.PrintToImage(0, 0))
                        img.Save(path);
                }
                if (xy != null && xy.Visibility == Visibility.Visible)
                {
                    using (System.Drawing.Image img = xy.PrintToImage(0, 0))
                        img.Save(path);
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
        /// 印刷用トレンドグラフ
        /// </summary>
        /// <param name="path"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public bool SavePrintTrendRangeImages(string path, int width = 1280, int height = 600)
        {
            bool ret = false;
            try
            {
                // ファイルを削除する
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }

                // Same flow as SavePrintTrendImages, but each control renders through its range
                // variant.
                WTrendControl trend = focusPanel.GetTrendControl();
                WXYGraphControl xy = focusPanel.GetXYControl();
                if (trend != null && trend.Visibility == Visibility.Visible)
                {
                    using (System.Drawing.Image img = trend.PrintToRangeImage(0, 0))
                        img.Save(path);
                }
                if (xy != null && xy.Visibility == Visibility.Visible)
                {
                    using (System.Drawing.Image img = xy.PrintToRangeImage(0, 0))
                        img.Save(path);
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
        /// アラームメッセージ音のプレイ
        /// </summary>
        public void PlayAlarmSound()
        {
            // The player is created on first use; later calls stop it first, so the sound restarts
            // from the beginning instead of carrying on.
            if (alarmSoundPlayer == null)
            {
                CreateAlarmSoundPlayer();
            }
            else
            {
                this.alarmSoundPlayer.Stop();
            }
            this.alarmSoundPlayer.Play();
        }

        /// <summary>
        /// アラームメッセージ音の停止
        /// </summary>
        public void StopAlarmSound()
        {
            // 再生中なら、停止させる
            if (this.alarmSoundPlayer != null)
            {
                // Only playback stops; the player is kept for reuse.
                this.alarmSoundPlayer.Stop();
            }
        }

        /// <summary>
        /// アラームメッセージ音のプレイヤーを生成する
        /// </summary>
        private void CreateAlarmSoundPlayer()
        {
            // 波形ファイルを繰り返し再生する為、MediaPlayerクラスで再生する
            // MediaPlayerクラス
            this.alarmSoundPlayer = new MediaPlayer();
            // アラームファイルのパスを作成する
            string alarmFilePath = System.AppDomain.CurrentDomain.BaseDirectory + "alarm.wav";

            // とりあえず、再生させて、ファイルのイニシャライズをしておく
            this.alarmSoundPlayer.IsMuted = true;
            // The file is opened while muted and the player is unmuted straight after, so the
            // media is loaded before the first Play.
            this.alarmSoundPlayer.Open(new Uri(alarmFilePath));
            this.alarmSoundPlayer.IsMuted = false;	//ここでミュートを戻す。

            // アラームファイルを再生し終わったときに終了しないよう設定する
            this.alarmSoundPlayer.MediaEnded += (sender, e) => {
                // When the media ends the position moves back to 1 ms, so the sound repeats until
                // StopAlarmSound; the handler is attached once, because the player is created only
                // once.
                this.alarmSoundPlayer.Position = TimeSpan.FromMilliseconds(1);
            };
        }

        /// <summary>
        /// グループ番号で、グループモニターの指定
        /// </summary>
        /// <param name="groupNo">グループ番号</param>
        /// <returns></returns>
        private WSingleGroupMonitorPanel GetGroup(int groupNo)
        {
            WSingleGroupMonitorPanel ret = null;
            // The first match wins; returns null when no tab has that GroupNo.
            for (int i = 0; ret == null && i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem item = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel panel = item.Content as WSingleGroupMonitorPanel;
                if (panel.GroupNo == groupNo)
                {
                    ret = panel;
                }
            }
            return ret;
        }

        /// <summary>
        /// ライン太さ変更処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSelectLineSize(object sender, RoutedEventArgs e)
        {
            TrendLineSize lineSize = TrendLineSize.Normal;
            // The source button picks the size; an unrecognised source falls back to Small, not to
            // the Normal the variable starts with.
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
            this.UpdateLineWidthTool(lineSize);
            // The size is written into every group, not only the focused one, then all panels get
            // the setting, with a flush only for the focused panel.
            for (int i = 0; i < displaySetting.groups.Length; i++)
            {
                displaySetting.groups[i].lineWidth = (int)lineSize;
            }
            this.UpdateSettingToAllMonitor();
        }

        /// <summary>
        /// ゾーン変更処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSelectZone(object sender, RoutedEventArgs e)
        {
            TrendZone zone = TrendZone.Full;
            // Unrecognised sources fall back to Full.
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
            this.UpdateZoneTypeTool(zone);
            // Unlike line width, zone mode is stored only for the focused group, indexed by its
            // GroupNo, so this needs a focused panel; OnGroupMonitorChanged restores the zone
            // buttons from each group's stored mode when tabs change.
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            displaySetting.groups[monitor.GroupNo].zoneMode = (int)zone;
            monitor.UpdateSetting(this.displaySetting, true);
        }

        /// <summary>
        /// ズームイン処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomIn(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                // After zooming, the focused panel's resulting scale is copied into dataPerLine of
                // every group, so all groups' settings share one X scale; the other panels are not
                // zoomed here.
                monitor.ZoomIn();
                int scale = monitor.GetScale();
                for (int i = 0; i < displaySetting.groups.Length; i++)
                {
                    displaySetting.groups[i].dataPerLine = scale;
                }
            }
        }

        /// <summary>
        /// ズームアウト処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomOut(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                // Same as zoom in: only the focused panel zooms, and its new scale is stored for
                // all groups.
                monitor.ZoomOut();
                int scale = monitor.GetScale();
                for (int i = 0; i < displaySetting.groups.Length; i++)
                {
                    displaySetting.groups[i].dataPerLine = scale;
                }
            }
        }

        /// <summary>
        /// オートズーム処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomAuto(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                // Auto zoom with true as the argument; the resulting scale is stored for all
                // groups like the manual steps.
                monitor.AutoZoomXAxis(true);
                int scale = monitor.GetScale();
                for (int i = 0; i < displaySetting.groups.Length; i++)
                {
                    displaySetting.groups[i].dataPerLine = scale;
                }
            }
        }

        /// <summary>
        /// オートフルズーム処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomAutoFull(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                // Same as OnZoomAuto, but with false passed to AutoZoomXAxis.
                monitor.AutoZoomXAxis(false);
                int scale = monitor.GetScale();
                for (int i = 0; i < displaySetting.groups.Length; i++)
                {
                    displaySetting.groups[i].dataPerLine = scale;
                }
            }
        }

        /// <summary>
        /// YAxisズームイン処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomInY(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                // Y zoom touches only the focused panel and stores nothing in displaySetting.
                monitor.ZoomInYAxis();
            }
        }


        /// <summary>
        /// YAxisズームアウト処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnZoomOutY(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                monitor.ZoomOutYAxis();
            }
        }

        /// <summary>
        /// マーク追加処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMark(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                // The mask holds only the focused group's bit; the mark is placed at cursorB and
                // carries the plain mark text as its parameter. This method adds nothing itself;
                // it only raises AppendMarkEvent.
                int gm = (1 << monitor.GroupNo);
                long cursorA, cursorB;
                monitor.GetCursor(out cursorA, out cursorB);
                this.AppendMarkEvent?.Invoke(this, 0, cursorB, gm, tbMark.Text);
            }
        }


        /// <summary>
        /// マーク追加（全て）処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMarkAll(object sender, RoutedEventArgs e)
        {
            // The cursor comes from the focused panel, -1 if there is none, and one event is
            // raised per tab with that tab's single bit; e.g. three tabs for groups 0, 1 and 2
            // give masks 1, 2 and 4.
            long cursorA, cursorB;
            this.GetCursor(out cursorA, out cursorB);
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem tabItem = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel tabMonitor = tabItem.Content as WSingleGroupMonitorPanel;
                int gm = (1 << tabMonitor.GroupNo);
                this.AppendMarkEvent?.Invoke(this, 0, cursorB, gm, tbMark.Text);
            }
        }

        /// <summary>
        /// マーク削除処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDeleteMark(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            // Needs a focused panel; otherwise nothing is deleted.
            if (monitor == null)
            {
                return;
            }
            long cursorA, cursorB;
            monitor.GetCursor(out cursorA, out cursorB);
            long start, end;
            // The cursors are ordered so start is the smaller; e.g. cursorA 300 and cursorB 120
            // give start 120 and end 300. The event carries the focused GroupNo, not a mask.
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
            this.DeleteMarkEvent?.Invoke(this, 0, monitor.GroupNo, start, end);
        }

        /// <summary>
        /// マーク種類変更処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSelectMarkType(object sender, RoutedEventArgs e)
        {
            // Only opens the popup; the choice is handled in OnSelectMarkClick.
            this.popupMarkType.IsOpen = true;
        }

        /// <summary>
        /// マーク種類選択処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSelectMarkClick(object sender, RoutedEventArgs e)
        {
            // シリアライズで複製
            Button selectButton = (Button)XamlReader.Parse(XamlWriter.Save(sender as Button));
            // Contentがビジュアルツリーで使われているからこうしている
            object content = selectButton.Content;
            // SetValue()でビジュアルツリーから削除
            selectButton.SetValue(ContentPresenter.ContentProperty, null);

            // The clicked popup button is cloned through a XAML save-and-parse round trip, so
            // btnAddMark gets a copy of its content while the popup button keeps its own. Tag
            // becomes the key OnAddSelectedTypeMark dispatches on.
            btnAddMark.ToolTip = selectButton.ToolTip;
            btnAddMark.Tag = selectButton.Tag;
            btnAddMark.Content = content;

            // The chosen type is added at once, with btnAddMark as sender.
            OnAddSelectedTypeMark(btnAddMark, e);

            this.popupMarkType.IsOpen = false;
            // Marked handled so the click does not route any further.
            e.Handled = true;
        }

        /// <summary>
        /// マーク追加処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddSelectedTypeMark(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // Dispatch on the Tag string copied from the chosen popup button; no Tag falls back to
            // the plain mark, and an unknown string adds nothing.
            if (button.Tag != null)
            {
                if (button.Tag.ToString() == "OnAddMark")
                {
                    this.OnAddMark(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkAll")
                {
                    this.OnAddMarkAll(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkSingle")
                {
                    this.OnAddMarkSingle(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkRange")
                {
                    this.OnAddMarkRange(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkVertical")
                {
                    this.OnAddMarkVertical(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkChannel")
                {
                    this.OnAddMarkChannel(sender, e);
                }
                else if (button.Tag.ToString() == "OnAddMarkImage")
                {
                    this.OnAddMarkImage(sender, e);
                }
            }
            else
            {
                this.OnAddMark(sender, e);
            }
        }

        /// <summary>
        /// マーク追加処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMarkSingle(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            // Only the used waves of the focused group are candidates for the note's wave, so this
            // needs a focused panel.
            List<WaveSetting> waves = displaySetting.groups[monitor.GroupNo].waves.ToList().FindAll(item => item.use == true).ToList();
            List<short> waveNos = waves.ToList().Select(item => item.index).ToList();
            // The remembered wave number is kept if it is still among the used waves, otherwise
            // reset to the first one, or 0 when there are none; e.g. used indices 3 and 5 with a
            // remembered 7 give 3.
            if (waveNos.Exists(item => item == MarkNoteSettingPanel.stcWaveNo) == false)
            {
                MarkNoteSettingPanel.stcWaveNo = (waveNos.Count > 0) ? waveNos[0] : 0;
            }
            int waveNo = MarkNoteSettingPanel.stcWaveNo;
            // Font size and line thickness are fixed at 10 for new notes, while the display flags
            // come from the values last saved by the note dialog.
            int fontPointSize = 10;
            int lineThickness = 10;
            string text = tbMark.Text;
            bool showChNo = MarkNoteSettingPanel.stcShowChNo;
            bool showChName = MarkNoteSettingPanel.stcShowChName;
            bool showValue = MarkNoteSettingPanel.stcShowValue;
            bool showTime = MarkNoteSettingPanel.stcShowTime;
            long gm = (1L << monitor.GroupNo);
            long cursorA, cursorB;
            monitor.GetCursor(out cursorA, out cursorB);
            // Without a cursor (negative cursorA) the mark goes at dataProvider.NextNo - 1; e.g.
            // NextNo 1000 places it at 999.
            if (cursorA < 0)
            {
                cursorA = dataProvider.NextNo - 1;
            }
            // OnChangeMarkNote later parses this same parameter string back; the mark uses the
            // focused group's bit.
            string param = DataMarkHelper.MakeMarkNoteParam(waveNo, fontPointSize, lineThickness, text, showChNo, showChName, showValue, showTime);
            this.AppendMarkEvent?.Invoke(this, 0, cursorA, gm, param);
        }

        /// <summary>
        /// マーク追加処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMarkRange(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            string text = tbMark.Text;
            double heightRatio = 0.5;
            bool showDiffInfo = true;
            bool showDiffTime = true;
            long gm = (1L << monitor.GroupNo);
            long cursorA, cursorB;
            monitor.GetCursor(out cursorA, out cursorB);
            // A range mark needs both cursors: the event's data number is cursorA, the parameter
            // holds cursorB as the other end, and heightRatio is 0.5.
            if (cursorA >= 0 && cursorB >= 0)
            {
                string param = DataMarkHelper.MakeMarkCursorParam(cursorB, text, heightRatio, showDiffInfo, showDiffTime);
                this.AppendMarkEvent?.Invoke(this, 0, cursorA, gm, param);
            }
        }

        /// <summary>
        /// マーク追加処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMarkVertical(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            List<WaveSetting> waves = displaySetting.groups[monitor.GroupNo].waves.ToList().FindAll(item => item.use == true).ToList();
            List<short> waveNos = waves.ToList().Select(item => item.index).ToList();
            // Same wave selection as for single marks, remembered separately in
            // MarkVerticalSettingPanel.stcWaveNo.
            if (waveNos.Exists(item => item == MarkVerticalSettingPanel.stcWaveNo) == false)
            {
                MarkVerticalSettingPanel.stcWaveNo = (waveNos.Count > 0) ? waveNos[0] : 0;
            }
            int waveNo = MarkVerticalSettingPanel.stcWaveNo;
            double yMin = 0;
            double yMax = 0;
            string text = tbMark.Text;
            bool showDiffInfo = true;
            long gm = (1L << monitor.GroupNo);
            long cursorA, cursorB;
            monitor.GetCursor(out cursorA, out cursorB);
            if (cursorA < 0)
            {
                cursorA = dataProvider.NextNo - 1;
            }
            // The vertical extent starts from the chosen wave's current Y display range, so the
            // focused panel must have a trend control.
            GetMarkVerticalInitValue(monitor.GetTrendControl(), waveNo, out yMin, out yMax);
            string param = DataMarkHelper.MakeMarkVerticalParam(waveNo, yMin, yMax, text, showDiffInfo);
            // Unlike the other add handlers, the second event argument is the focused GroupNo
            // rather than 0.
            this.AppendMarkEvent?.Invoke(this, monitor.GroupNo, cursorA, gm, param);
        }

        private void GetMarkVerticalInitValue(WTrendControl trend, int waveNo, out double yMin, out double yMax)
        {
            // YAxisの表示範囲を取得する
            trend.GetYAxisDisplayRange(waveNo, out double yMinDisplayRange, out double yMaxDisplayRange);
            // The mark's yMin and yMax are whatever CalcMarkVerticalValueRange derives from the
            // displayed Y range of waveNo.
            DataMarkHelper.CalcMarkVerticalValueRange(yMinDisplayRange, yMaxDisplayRange, out yMin, out yMax);
        }

        private void OnChangeMarkVertical(MarkVertical markVertical)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            // A Param that does not parse leaves the mark unchanged and shows no dialog.
            if (DataMarkHelper.TryParseMarkVerticalParam(markVertical.Param, out int waveNo, out double yMin, out double yMax, out string text, out bool showDiffInfo))
            {
                List<WaveSetting> waves = displaySetting.groups[monitor.GroupNo].waves.ToList().FindAll(item => item.use == true).ToList();
                MarkVerticalSettingPanel panel = new MarkVerticalSettingPanel(dataProvider.Tags, waves, waveNo, text, showDiffInfo);
                int changeWaveNo = 0;
                string changeText = "";
                bool changeShowDiff = true;

                // The OK callback copies the panel's choices out and returns true; the mark is
                // rewritten only when the result is true and at least one value differs, and the
                // parsed yMin and yMax are kept.
                bool? result = new CustomDialog(Application.Current.MainWindow, Resource.IDS_VerticalMarkSetting, true
                    , panel, (sender0) =>
                    {
                        changeWaveNo = panel.waveSettingDisp.index;
                        changeText = panel.text;
                        changeShowDiff = panel.showDiffInfo;
                        return true;
                    })
                {
                    Width = 500,
                    Height = 200
                }.ShowDialog();
                if (result == true)
                {
                    if (waveNo != changeWaveNo || text != changeText || showDiffInfo != changeShowDiff)
                    {
                        // The chosen wave becomes the default for the next vertical mark.
                        MarkVerticalSettingPanel.stcWaveNo = changeWaveNo;
                        string param = DataMarkHelper.MakeMarkVerticalParam(changeWaveNo, yMin, yMax, changeText, changeShowDiff);
                        this.UpdateMark(markVertical, markVertical.DataNo, param);
                    }
                }
            }
        }

        /// <summary>
        /// マーク追加処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMarkChannel(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            long gm = (1L << monitor.GroupNo);
            long cursorA, cursorB;
            monitor.GetCursor(out cursorA, out cursorB);
            // A channel mark is added at cursorA with no dialog and empty channel lists, with only
            // the channel-number flag on; without a cursor nothing is added.
            if (cursorA >= 0)
            {
                // ダイアログなしで登録する
                List<int> chNos = new List<int>();
                List<int> chIndices = new List<int>();
                string param = DataMarkHelper.MakeMarkChannelParam(chNos, chIndices, true, false, false);
                this.AppendMarkEvent?.Invoke(this, 0, cursorA, gm, param);
            }
        }
        /// <summary>
        /// チャンネルマークの変更
        /// </summary>
        /// <param name="markChannel">変更するマーク</param>
        private void OnChangeMarkChannel(MarkChannel markChannel)
        {
            bool changeShowChNo = true;
            bool changeShowChName = true;
            bool changeShowValue = true;
            List<int> chNos = null, chIndices = null; bool showChNo = false, showChName = false, showValue = false;
            // The channel lists come from the parsed Param and are written back unchanged; only
            // the three display flags can be edited.
            if (DataMarkHelper.TryParseMarkChannelParam(markChannel.Param, ref chNos, ref chIndices, ref showChNo, ref showChName, ref showValue))
            {
                // ch名、チャンネル名、値の設定ダイアログを表示する
                MarkChannelSettingPanel panel = new MarkChannelSettingPanel(showChNo, showChName, showValue);

                bool? result = new CustomDialog(Application.Current.MainWindow, Resource.IDS_ChannelMarkSetting, true
                    , panel, (sender0) =>
                    {
                        changeShowChNo = panel.showChNo;
                        changeShowChName = panel.showChName;
                        changeShowValue = panel.showValue;
                        return true;
                    })
                {
                    Width = 550,
                    Height = 160
                }.ShowDialog();
                if (result == true)
                {
                    if (showChNo != changeShowChNo || showChName != changeShowChName || showValue != changeShowValue)
                    {
                        // Changed flags are also stored on MarkChannelSettingPanel as the new
                        // defaults.
                        MarkChannelSettingPanel.stcShowChNo = changeShowChNo;
                        MarkChannelSettingPanel.stcShowChName = changeShowChName;
                        MarkChannelSettingPanel.stcShowValue = changeShowValue;
                        string param = DataMarkHelper.MakeMarkChannelParam(chNos, chIndices, changeShowChNo, changeShowChName, changeShowValue);
                        this.UpdateMark(markChannel, markChannel.DataNo, param);
                    }
                }
            }
        }

        /// <summary>
        /// マークの設定ダイアログ表示
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSettingMark(object sender, EventArgs e)
        {
            // Dispatch by the runtime type of the activated mark; the first matching test wins, so
            // a type deriving from an earlier one in this list goes to the earlier handler, and
            // any other type is ignored.
            if (sender != null)
            {
                if (sender is Mark mark)
                {
                    this.OnChangeMark(mark);
                }
                else if (sender is MarkNote markNote)
                {
                    this.OnChangeMarkNote(markNote);
                }
                else if (sender is MarkCursor markCursor)
                {
                    this.OnChangeMarkCursor(markCursor);
                }
                else if (sender is MarkVertical markVertical)
                {
                    this.OnChangeMarkVertical(markVertical);
                }
                else if (sender is MarkChannel markChannel)
                {
                    this.OnChangeMarkChannel(markChannel);
                }
                else if (sender is MarkImage markImage)
                {
                    this.OnChangeMarkImage(markImage);
                }
            }
        }

        /// <summary>
        /// マークの変更
        /// </summary>
        /// <param name="mark">変更するマーク</param>
        private void OnChangeMark(Mark mark)
        {
            string oldText = "";
            string changeText = "";
            bool oldShowTime = false;
            bool changeShowTime = false;
            bool oldLockMark = false;
            bool changeLockMark = false;
            // A Param that does not parse is shown as plain text with both flags off, and saving
            // rewrites it in the format MakeMarkParam produces.
            if (DataMarkHelper.TryParseMarkParam(mark.Param, out oldText, out oldShowTime, out oldLockMark) == false)
            {
                oldText = mark.Param;
                oldShowTime = false;
                oldLockMark = false;
            }

            MarkSettingPanel panel = new MarkSettingPanel(oldText, oldShowTime, oldLockMark);

            bool? result = new CustomDialog(Application.Current.MainWindow, Resource.IDS_MarkSetting, true
                , panel, (sender0) =>
                {
                    changeText = panel.text;
                    changeShowTime = panel.showTime;
                    changeLockMark = panel.lockMark;
                    return true;
                })
            {
                Width = 500,
                Height = 160
            }.ShowDialog();
            if (result == true)
            {
                // Nothing is updated when the dialog is cancelled or no value changed.
                if (oldText != changeText || oldShowTime != changeShowTime || oldLockMark != changeLockMark)
                {
                    string param = DataMarkHelper.MakeMarkParam(changeText, changeShowTime, changeLockMark);
                    this.UpdateMark(mark, mark.DataNo, param);
                }
            }
        }

        /// <summary>
        /// シングルマークの変更
        /// </summary>
        /// <param name="markNote">変更するマーク</param>
        private void OnChangeMarkNote(MarkNote markNote)
        {
            WSingleGroupMonitorPanel monitor = GetFocusMonitor();
            int oldWaveNo = 0;
            int changeWaveNo = 0;
            int oldFontPointSize;
            int oldLineThickness;
            string oldText = "";
            string changeText = "";
            bool oldShowChNo = true;
            bool changeShowChNo = true;
            bool oldShowChName = true;
            bool changeShowChName = true;
            bool oldShowValue = true;
            bool changeShowValue = true;
            bool oldShowTime = true;
            bool changeShowTime = true;

            // The wave list comes from the focused group, so this needs a focused panel; a Param
            // that does not parse leaves the mark untouched.
            if (DataMarkHelper.TryParseMarkNoteParam(markNote.Param, out oldWaveNo, out oldFontPointSize, out oldLineThickness, out oldText, out oldShowChNo, out oldShowChName, out oldShowValue, out oldShowTime) == true)
            {
                List<WaveSetting> waves = displaySetting.groups[monitor.GroupNo].waves.ToList().FindAll(item => item.use == true).ToList();
                MarkNoteSettingPanel panel = new MarkNoteSettingPanel(dataProvider.Tags, waves, oldWaveNo, oldText, oldShowChNo, oldShowChName, oldShowValue, oldShowTime);

                bool? result = new CustomDialog(Application.Current.MainWindow, Resource.IDS_SingleMarkSetting, true
                    , panel, (sender0) =>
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
                    Height = 280
                }.ShowDialog();
                if (result == true)
                {
                    if (oldWaveNo != changeWaveNo || oldText != changeText || oldShowChNo != changeShowChNo || oldShowChName != changeShowChName || oldShowValue != changeShowValue || oldShowTime != changeShowTime)
                    {
                        // The new choices become the defaults OnAddMarkSingle uses for the next
                        // note.
                        MarkNoteSettingPanel.stcWaveNo = changeWaveNo;
                        MarkNoteSettingPanel.stcShowChNo = changeShowChNo;
                        MarkNoteSettingPanel.stcShowChName = changeShowChName;
                        MarkNoteSettingPanel.stcShowValue = changeShowValue;
                        MarkNoteSettingPanel.stcShowTime = changeShowTime;
                        // Font size and line thickness cannot be edited here and are carried over
                        // from the parsed Param.
                        string param = DataMarkHelper.MakeMarkNoteParam(changeWaveNo, oldFontPointSize, oldLineThickness, changeText, changeShowChNo, changeShowChName, changeShowValue, changeShowTime);
                        this.UpdateMark(markNote, markNote.DataNo, param);
                    }
                }
            }
        }

        /// <summary>
        /// レンジマークの変更
        /// </summary>
        /// <param name="markCursor">変更するマーク</param>
        private void OnChangeMarkCursor(MarkCursor markCursor)
        {
            string oldText = "";
            string changeText = "";
            bool oldShowDiffInfo = true;
            bool changeShowDiffInfo = true;
            bool oldShowDiffTime = true;
            bool changeShowDiffTime = true;
            // The other end's data number and the height ratio are parsed and written back
            // unchanged; only the text and the two diff flags can be edited.
            if (DataMarkHelper.TryParseMarkCursorParam(markCursor.Param, out long targDataNo, out oldText, out double oldHeightRatio
                , out oldShowDiffInfo, out oldShowDiffTime) == true)
            {
                MarkCursorSettingPanel panel = new MarkCursorSettingPanel(oldText, oldShowDiffInfo, oldShowDiffTime);

                bool? result = new CustomDialog(Application.Current.MainWindow, Resource.IDS_RangeMarkSetting, true
                    , panel, (sender0) =>
                    {
                        changeText = panel.text;
                        changeShowDiffInfo = panel.showDiffInfo;
                        changeShowDiffTime = panel.showDiffTime;
                        return true;
                    })
                {
                    Width = 500,
                    Height = 200
                }.ShowDialog();
                if (result == true)
                {
                    if (oldText != changeText || oldShowDiffInfo != changeShowDiffInfo || oldShowDiffTime != changeShowDiffTime)
                    {
                        string param = DataMarkHelper.MakeMarkCursorParam(targDataNo, changeText, oldHeightRatio, changeShowDiffInfo, changeShowDiffTime);
                        this.UpdateMark(markCursor, markCursor.DataNo, param);
                    }
                }
            }
        }

        /// <summary>
        /// マーク更新
        /// </summary>
        /// <param name="mark"></param>
        /// <param name="dataNo"></param>
        /// <param name="param"></param>
        private void UpdateMark(MarkBase mark, long dataNo, string param)
        {
            // 表示グループの取得
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem item = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel panel = item.Content as WSingleGroupMonitorPanel;
                // A panel receives the update when its bit is set in the mark's Group; e.g. Group
                // 6 (binary 110) updates the panels with GroupNo 1 and 2.
                long gm = (1L << panel.GroupNo);
                if ((mark.Group & gm) > 0)
                {
                    panel.UpdateMark(mark, dataNo, param);
                }
            }
        }

        /// <summary>
        /// マーク追加処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAddMarkImage(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                string message = tbMark.Text;
                // The file suffix uses the active group number plus one, while the mask uses the
                // focused panel's bit; both refer to the focused panel.
                int groupNo = this.GetActiveGroupNo();
                long gm = (1L << monitor.GroupNo);
                long cursorA, cursorB;
                monitor.GetCursor(out cursorA, out cursorB);
                // Without a cursor the mark goes at NextNo - 1, as for single marks.
                if (cursorA < 0)
                {
                    cursorA = dataProvider.NextNo - 1;
                }
                // New image marks start with fixed display values: mode 1, position and size 0,
                // ratio lock on.
                string param = DataMarkHelper.MakeMarkImageParam(message, 1, 0, 0, 0, 0, true, false);
                string suffixFileName = DataMarkHelper.MakeMarkImageFileSuffixName(cursorA, 0, groupNo + 1, dataProvider);
                // ファイルを選択
                System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
                dlg.Filter = Resource.IDS_ImageFileFilter;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The mark is raised only after SaveImageFunc stores the chosen file under the
                    // suffix name; an unset function or a false result shows the failure message
                    // and adds no mark, and cancelling the file dialog does nothing.
                    if (this.SaveImageFunc != null && this.SaveImageFunc(dlg.FileName, suffixFileName) == true)
                    {
                        this.AppendMarkEvent?.Invoke(this, 0, cursorA, gm, param);
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(Resource.IDS_SaveImageFileFailed);
                    }
                }
            }
        }

        /// <summary>
        /// マークの変更
        /// </summary>
        /// <param name="markImage">変更するマーク</param>
        private void OnChangeMarkImage(MarkImage markImage)
        {
            System.Drawing.Image image = markImage.GetImage();
            // A mark whose image comes back null opens no dialog.
            if (image != null)
            {
                WImagePanel panel = new WImagePanel(image);
                panel.IsLockRatio = markImage.ShowBmpRatio;
                // A stored width and height both above 0 mean a custom size; otherwise the editor
                // starts at the image's own pixel size.
                panel.IsCustomSize = (markImage.ShowBmpWidth > 0 && markImage.ShowBmpHeight > 0);
                panel.BmpX = markImage.ShowBmpX;
                panel.BmpY = markImage.ShowBmpY;
                if (panel.IsCustomSize == true)
                {
                    panel.BmpWidth = markImage.ShowBmpWidth;
                    panel.BmpHeight = markImage.ShowBmpHeight;
                }
                else
                {
                    panel.BmpWidth = image.Width;
                    panel.BmpHeight = image.Height;
                }

                bool? result = new CustomDialog(Application.Current.MainWindow, Resource.IDS_ImageMark, true
                    , panel, null)
                {
                    Width = 620,
                    Height = 582
                }.ShowDialog();
                if (result == true)
                {
                    int bmpWidth = 0;
                    int bmpHeight = 0;
                    // The size is saved only when custom and positive; otherwise 0 and 0 are
                    // stored, which the next edit reads back as the image's own size. Text and
                    // display mode are kept from the mark.
                    if (panel.IsCustomSize == true && panel.BmpWidth > 0 && panel.BmpHeight > 0)
                    {
                        bmpWidth = panel.BmpWidth;
                        bmpHeight = panel.BmpHeight;
                    }
                    WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
                    string param = DataMarkHelper.MakeMarkImageParam(markImage.ShowText, markImage.ShowBmpMode, panel.BmpX, panel.BmpY, bmpWidth, bmpHeight, panel.IsLockRatio, false);
                    this.UpdateMark(markImage, markImage.DataNo, param);
                }
            }
        }

        /// <summary>
        /// アラーム解除ボタン押下時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAlarmAck(object sender, RoutedEventArgs e)
        {
            // Subscribers handle the acknowledgement first; the button then stays enabled only
            // while the provider still reports an alarm hold.
            this.AlarmAckEvent?.Invoke(sender, e);
            if (dataProvider != null)
            {
                btnAlarmAck.IsEnabled = dataProvider.GetAlarmHold();
            }
        }

        /// <summary>
        /// 最小化ボタン押下時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMinimizePanel(object sender, RoutedEventArgs e)
        {
            // The minimize and maximize buttons swap, so only the opposite action is offered.
            btnMinimizePanel.Visibility = Visibility.Collapsed;
            btnMaximizePanel.Visibility = Visibility.Visible;
            MinimizePanelEvent?.Invoke(sender, e);
        }

        /// <summary>
        /// 最大化ボタン押下時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMaximizePanel(object sender, RoutedEventArgs e)
        {
            btnMinimizePanel.Visibility = Visibility.Visible;
            btnMaximizePanel.Visibility = Visibility.Collapsed;
            MaximizePanelEvent?.Invoke(sender, e);
        }

        /// <summary>
        /// グループモニター変更時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnGroupMonitorChanged(object sender, SelectionChangedEventArgs e)
        {
            // TrendFocusPreChanged fires at once, while focusTabItem still points at the old tab;
            // the rest is queued on the dispatcher, so focus, visibility and TrendFocusChanged
            // follow after the selection change has finished.
            this.TrendFocusPreChanged?.Invoke(this, null);
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.focusTabItem = this.tabControlGroupMonitor.SelectedItem as TabItem;
                if (this.focusTabItem != null)
                {
                    WSingleGroupMonitorPanel monitor = this.focusTabItem.Content as WSingleGroupMonitorPanel;
                    // The zone buttons show the new group's stored zone mode; GroupNo must be a
                    // valid index into displaySetting.groups.
                    this.UpdateZoneTypeTool((TrendZone)displaySetting.groups[monitor.GroupNo].zoneMode);
                    this.focusPanel = monitor;
                    for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
                    {
                        TabItem item = this.tabControlGroupMonitor.Items[i] as TabItem;
                        WSingleGroupMonitorPanel panel = item.Content as WSingleGroupMonitorPanel;
                        // Every tab gets SetVisible, with focus true only for the newly selected
                        // panel and view flags taken from the current button states.
                        bool focus = (panel == monitor);
                        bool showTrend = (btnShowTrend.IsChecked.Value || btnShowBoth.IsChecked.Value);
                        bool showDigital = ((btnShowDigital.IsChecked.Value || btnShowBoth.IsChecked.Value) || btnShowXYDigital.IsChecked.Value);
                        bool showXYGraph = (btnShowXYGraph.IsChecked.Value || btnShowXYDigital.IsChecked.Value);
                        panel.SetVisible(focus, showTrend, showDigital, showXYGraph);
                    }
                }
                // フォーカスモニターに設定を反映
                this.UpdateSettingToFocusMonitor();

                // Raised after the settings have been pushed to the new focus, so handlers see the
                // updated panel.
                this.TrendFocusChanged?.Invoke(this, null);

            }), DispatcherPriority.Normal, null);
        }

        /// <summary>
        /// カーソル消去ボタン押下時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnEraseCursor(object sender, RoutedEventArgs e)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                // Only the focused panel's cursor is hidden.
                monitor.HideCursor();
            }
        }

        /// <summary>
        /// カーソル値表示ボタン押下時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnCursorValue(object sender, RoutedEventArgs e)
        {
            bool show = btnCursorValue.IsChecked.Value;
            // The cursor-value flag is stored for every group but applied right away only to the
            // focused panel.
            for (int i = 0; i < displaySetting.groups.Length; i++)
            {
                displaySetting.groups[i].showCursorValue = show;
            }
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                monitor.ShowCursorValue(show);
            }
        }

        /// <summary>
        /// トレンド表示ボタン押下時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnShowTrend(object sender, RoutedEventArgs e)
        {
            // All five view buttons route to SetMonitorType, which leaves exactly one of them
            // checked.
            SetMonitorType(MonitorType.Trend);
        }

        /// <summary>
        /// デジタル表示ボタン押下時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnShowDigital(object sender, RoutedEventArgs e)
        {
            SetMonitorType(MonitorType.Digital);
        }

        /// <summary>
        /// グラフ・デジタル両方表示ボタン押下時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnShowBoth(object sender, RoutedEventArgs e)
        {
            SetMonitorType(MonitorType.Both);
        }

        /// <summary>
        /// XYグラフ表示ボタン押下時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnShowXYGraph(object sender, RoutedEventArgs e)
        {
            SetMonitorType(MonitorType.XYGraph);
        }

        /// <summary>
        /// XYグラフ・デジタル表示ボタン押下時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnShowXYDigital(object sender, RoutedEventArgs e)
        {
            SetMonitorType(MonitorType.XYGraphDigital);
        }



        /// <summary>
        /// 詳細設定ボタン押下時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnSettingClicked(object sender, RoutedEventArgs e)
        {
            DetailSettingEvent?.Invoke(sender, e);
        }

        /// <summary>
        /// マークの値が変更された時に呼ばれる
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMarkValueChanged(object sender, EventArgs e)
        {
            this.MarkValueChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// 元に戻すボタン押下時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnRestoreWindow(object sender, RoutedEventArgs e)
        {
            // 通常サイズに戻したときにSLGを元に戻す
            normalWindow = true;
            // Both visibility properties depend on normalWindow, so both are announced before
            // RestoreWindowEvent is raised.
            OnPropertyChanged("MaxWindowToolVisibility");
            OnPropertyChanged("RestoreWindowToolVisibility");
            this.RestoreWindowEvent?.Invoke(this, null);
        }

        /// <summary>
        /// 最大化ボタン押下時の処理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnMaxWindow(object sender, RoutedEventArgs e)
        {
            // 通常サイズに画面を最大化したときにSLGを最大にする
            normalWindow = false;
            // Same pair of notifications, then MaxWindowEvent.
            OnPropertyChanged("MaxWindowToolVisibility");
            OnPropertyChanged("RestoreWindowToolVisibility");
            this.MaxWindowEvent?.Invoke(this, null);
        }

        /// <summary>
        /// Auto X ボタン押下時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnAutoX(object sender, RoutedEventArgs e)
        {
            // 設定対象のグループモニターを取得
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            // Auto-X mode goes to every panel, but only the focused one is auto-zoomed at once,
            // and only when the mode is switched on.
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem item = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel panel = item.Content as WSingleGroupMonitorPanel;
                panel.SetZoomAutoMode(btnAutoX.IsChecked.Value);
                if (btnAutoX.IsChecked.Value && panel == monitor)
                {
                    panel.ZoomAuto(false);
                }
            }
            // Manual X zoom is enabled only while auto is off, and the choice is saved in
            // displaySetting.autoX, which Setup reads back.
            this.IsZoomXEnable = !btnAutoX.IsChecked.Value;
            this.displaySetting.autoX = btnAutoX.IsChecked.Value;
            OnPropertyChanged("IsZoomXEnable");
        }

        /// <summary>
        /// Auto Y ボタン押下時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnAutoY(object sender, RoutedEventArgs e)
        {
            // グループモニター取得
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem tabItem = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = tabItem.Content as WSingleGroupMonitorPanel;
                // Auto Y goes to every panel with no immediate zoom, and is saved in
                // displaySetting.autoY.
                monitor.SetYZoomAutoMode(btnAutoY.IsChecked.Value);
            }
            this.IsZoomYEnable = !btnAutoY.IsChecked.Value;
            this.displaySetting.autoY = btnAutoY.IsChecked.Value;
            OnPropertyChanged("IsZoomYEnable");
        }

        /// <summary>
        /// Clip Y ボタン押下時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">イベントハンドラ引数</param>
        private void OnTrendClipY(object sender, RoutedEventArgs e)
        {
            // グループモニター取得
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem tabItem = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = tabItem.Content as WSingleGroupMonitorPanel;
                // The clip flag goes to every panel and is not stored in displaySetting.
                monitor.SetLimitMode(btnClipY.IsChecked.Value);
            }
        }

        #region private
        /// <summary>
        /// ツールボタン表示設定の更新
        /// </summary>
        private void UpdateToolButton()
        {
            GroupSetting groupSetting = null;
            // The first group with use set drives the zone, line-width and cursor-value buttons;
            // with no enabled group those buttons keep their current state.
            for (int i = 0; i < displaySetting.groups.Length; i++)
            {
                if (displaySetting.groups[i].use == true)
                {
                    groupSetting = displaySetting.groups[i];
                    break;
                }
            }
            if (groupSetting != null)
            {
                this.UpdateZoneTypeTool((TrendZone)groupSetting.zoneMode);
                this.UpdateLineWidthTool((TrendLineSize)groupSetting.lineWidth);
                this.UpdateCursorValueTool(groupSetting.showCursorValue);
            }
            // The zoom flags follow the auto buttons Setup has already synced, and the
            // notifications refresh the bindings on these properties.
            this.IsZoomXEnable = !btnAutoX.IsChecked.Value;
            this.IsZoomYEnable = !btnAutoY.IsChecked.Value;
            OnPropertyChanged("IsZoomXEnable");
            OnPropertyChanged("IsZoomYEnable");
            OnPropertyChanged("MarkImageToolVisibility");
            OnPropertyChanged("RealTimeModeToolVisibility");
            OnPropertyChanged("HistoryModeToolVisibility");
        }

        /// <summary>
        /// ゾーンツール表示設定の更新
        /// </summary>
        private void UpdateZoneTypeTool(TrendZone zone)
        {
            // One button per zone, so exactly one is checked for a known zone and none for any
            // other value cast from the settings.
            btnZoneFull.IsChecked = (zone == TrendZone.Full);
            btnZoneSlide.IsChecked = (zone == TrendZone.Slide);
            btnZoneAuto.IsChecked = (zone == TrendZone.Auto);
            btnZoneUser.IsChecked = (zone == TrendZone.User);
        }

        /// <summary>
        /// 線幅ツール表示設定の更新
        /// </summary>
        private void UpdateLineWidthTool(TrendLineSize size)
        {
            // Same pattern for line size: only the matching button stays checked.
            btnLineSmall.IsChecked = (size == TrendLineSize.Small);
            btnLineNormal.IsChecked = (size == TrendLineSize.Normal);
            btnLineBig.IsChecked = (size == TrendLineSize.Big);
        }

        /// <summary>
        /// カーソル値ツール表示設定の更新
        /// </summary>
        private void UpdateCursorValueTool(bool show)
        {
            btnCursorValue.IsChecked = show;
        }

        /// <summary>
        /// フォーカスモニターに設定を反映
        /// </summary>
        /// <param name="flush"></param>
        private void UpdateSettingToFocusMonitor(bool flush = true)
        {
            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            if (monitor != null)
            {
                // flush defaults to true, so OnGroupMonitorChanged always flushes the newly
                // focused panel.
                monitor.UpdateSetting(displaySetting, flush);
            }
        }

        /// <summary>
        /// 全モニターに設定を反映
        /// </summary>
        private void UpdateSettingToAllMonitor()
        {
            // Check flash monitor index
            WSingleGroupMonitorPanel flashMonitor = this.GetFocusMonitor();
            // グループモニター取得
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem tabItem = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel monitor = tabItem.Content as WSingleGroupMonitorPanel;
                // All panels get the setting, but only the focused one gets flush true.
                monitor.UpdateSetting(displaySetting, (monitor == flashMonitor));
            }
        }

        /// <summary>
        /// モニター表示設定
        /// </summary>
        /// <param name="monitorType"></param>
        private void SetMonitorType(MonitorType monitorType)
        {
            // Exactly one of the five view buttons ends up checked.
            this.btnShowTrend.IsChecked = (monitorType == MonitorType.Trend);
            this.btnShowDigital.IsChecked = (monitorType == MonitorType.Digital);
            this.btnShowBoth.IsChecked = (monitorType == MonitorType.Both);
            this.btnShowXYGraph.IsChecked = (monitorType == MonitorType.XYGraph);
            this.btnShowXYDigital.IsChecked = (monitorType == MonitorType.XYGraphDigital);

            WSingleGroupMonitorPanel monitor = this.GetFocusMonitor();
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; i++)
            {
                TabItem item = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel panel = item.Content as WSingleGroupMonitorPanel;
                bool focus = (panel == monitor);
                // Both adds trend to digital, and XYGraphDigital adds the XY graph to digital;
                // digital appears only while showDigitalMonitor is on. E.g. Both gives trend and
                // digital true and XY false.
                bool showTrend = (this.btnShowTrend.IsChecked.Value || this.btnShowBoth.IsChecked.Value);
                bool showDigital = (showDigitalMonitor == true
                    && (this.btnShowDigital.IsChecked.Value
                    || this.btnShowBoth.IsChecked.Value
                    || this.btnShowXYDigital.IsChecked.Value));
                bool showXYGraph = (this.btnShowXYGraph.IsChecked.Value || this.btnShowXYDigital.IsChecked.Value);
                // Non-focused panels get focus false along with the same view flags.
                panel.SetVisible(focus, showTrend, showDigital, showXYGraph);
            }
        }

        /// <summary>
        /// グループモニターをすべて削除する
        /// </summary>
        private void ClearGroupMonitor()
        {
            // タブの非表示
            List<WSingleGroupMonitorPanel> removeTrends = new List<WSingleGroupMonitorPanel>();
            // Panels are hidden and collected before the tabs are cleared, and FinalizePanel runs
            // only once they are out of the tab control.
            for (int i = 0; i < this.tabControlGroupMonitor.Items.Count; ++i)
            {
                TabItem item = this.tabControlGroupMonitor.Items[i] as TabItem;
                WSingleGroupMonitorPanel panel = item.Content as WSingleGroupMonitorPanel;
                panel.SetVisible(false, false, false, false);
                removeTrends.Add(panel);
            }
            this.tabControlGroupMonitor.Items.Clear();

            // グループモニターを終了させる
            foreach (WSingleGroupMonitorPanel monitor in removeTrends)
            {
                monitor.FinalizePanel();
            }
        }
        #endregion

        public void OnPropertyChanged(string name)
        {
            // Being public, it can also be called from outside to refresh bindings for properties
            // this class does not announce itself, such as those derived from IsHistoryWave or
            // ShowMaxMinWindowTool.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

/*
 * Hosts a trend view, a digital view and an XY graph for one monitor group, and passes calls on to
 * them. Setup stores the group number and gives the same provider, setting and group to all three
 * views. Most other members reach only the trend view, and some reach the XY graph as well. The
 * constructor relays the trend view's events, and the digital view's mouse-down, through this
 * panel's public delegate fields. SetVisible picks which views run, using the pause flag from
 * SetPause, then lays them out in the grid along Orient. A splitter drag writes the trend/digital
 * split into static ratios that every panel shares.
 */
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelviRix.WPF.Controls.Monitor {
    /// <summary>
    /// WSingleGroupMonitorPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class WSingleGroupMonitorPanel : UserControl {
        /// <summary>
        /// Only SetPause sets this. While it is true, SetVisible stops every view instead of
        /// starting the visible ones. Changing it starts or stops nothing by itself.
        /// </summary>
        private bool pause = false;

        /// <summary>
        /// These are the star weights of the trend and digital areas when both are shown. They are
        /// static, so a splitter drag in one panel sets the split that every panel uses at its next
        /// layout.
        /// </summary>
        public static double TrendRatio { get; set; } = 1.0;
        public static double DigitalRatio { get; set; } = 1.0;

        /// <summary>
        /// The getter reads only the trend view and returns false when trend is null. The setter
        /// writes to both the trend view and the XY graph, and leaves the digital view alone.
        /// </summary>
        public bool IsHistoryWave {
            get {
                bool ret = false;
                if (this.trend != null) {
                    ret = this.trend.IsHistoryWave;
                }

                return ret;
            }
            set {
                if (this.trend != null) {
                    this.trend.IsHistoryWave = value;
                }

                if (this.xygraph != null) {
                    this.xygraph.IsHistoryWave = value;
                }
            }
        }

        /// <summary>
        /// These are public delegate fields, not events, so any holder can replace or invoke them.
        /// The constructor's relays read them each time they fire, so a handler assigned after
        /// construction still takes effect.
        /// </summary>
        public TrendCursorChangedEvent CursorChangedEvent;
        public UpdateModeChangedHander UpdateModeChanged;
        public EventHandler PauseOnEvent;
        public EventHandler PauseOffEvent;
        public int GroupNo { get; private set; }

        public EventHandler ZoneTypeChanged;
        public Orientation Orient { get; set; }

        public MouseEventHandler MouseDownEventHandler;

        public EventHandler MarkActivated;
        public EventHandler MarkValueChanged;
        public EventHandler MarkDeleted;

        public RangeChangedHandler ViewRangeChangedEvent;

        public Func<string, System.Drawing.Image> ReqImageFunc;
        public Action<string> DeleteImageFunc;

        public WSingleGroupMonitorPanel() {
            this.InitializeComponent();

            // The sender is replaced by this panel, so a listener can tell which group's cursor
            // moved. Most relays below pass the inner sender through unchanged.
            this.trend.CursorChangedEvent += delegate (object sender, long cursorA, long cursorB) {
                if (CursorChangedEvent != null) {
                    CursorChangedEvent(this, cursorA, cursorB);
                }
            };

            this.trend.PauseOnEvent += delegate (object sender, EventArgs args) {
                if (PauseOnEvent != null) {
                    PauseOnEvent(sender, args);
                }
            };

            this.trend.PauseOffEvent += delegate (object sender, EventArgs args) {
                if (PauseOffEvent != null) {
                    PauseOffEvent(sender, args);
                }
            };

            this.trend.UpdateModeChangedEvent += delegate (UpdateMode newMode) {
                if (UpdateModeChanged != null) {
                    UpdateModeChanged(newMode);
                }
            };

            this.trend.ZoneTypeChanged += delegate (object s, EventArgs args) {
                if (ZoneTypeChanged != null) {
                    ZoneTypeChanged(s, args);
                }
            };

            // Mouse-downs from the trend view (here) and the digital view (below) both go to the
            // same MouseDownEventHandler, with the inner view as sender.
            this.trend.MouseDownEventHandler += delegate (object s, MouseEventArgs e) {
                if (MouseDownEventHandler != null) {
                    MouseDownEventHandler(s, e);
                }
            };

            this.digital.MouseDownEventHandler += delegate (object s, MouseEventArgs e) {
                if (MouseDownEventHandler != null) {
                    MouseDownEventHandler(s, e);
                }
            };

            this.trend.MarkActivated += delegate (object s, EventArgs e) {
                if (MarkActivated != null) {
                    this.MarkActivated(s, e);
                }
            };

            this.trend.MarkValueChanged += delegate (object s, EventArgs e) {
                if (this.MarkValueChanged != null){
                    this.MarkValueChanged(s, e);
                }
            };

            this.trend.MarkDeleted += delegate (object s, EventArgs e) {
                this.MarkDeleted?.Invoke(s, e);
            };

            // These four members are assigned with = rather than +=. Each one replaces whatever
            // the trend view held before and forwards to the panel's field of the same name.
            this.trend.ViewRangeChangedEvent = delegate (long rangeA, long rangeB) {
                this.ViewRangeChangedEvent?.Invoke(rangeA, rangeB);
            };

            // When no ReqImageFunc is set, the ?. makes this return null to the trend view.
            this.trend.ReqImageFunc = delegate (string file) {
                return this.ReqImageFunc?.Invoke(file);
            };

            this.trend.DeleteImageFunc = delegate (string file) {
                this.DeleteImageFunc?.Invoke(file);
            };
        }

        /// <summary>
        /// Run this before any update. The GroupNo stored here is used later by UpdateSetting and
        /// by the AppendMark overloads that build a group mask.
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting setting, int groupNo) {
            this.GroupNo = groupNo;
            this.trend.Setup(dataProvider, setting, groupNo);
            this.digital.Setup(dataProvider, setting, groupNo);
            this.xygraph.Setup(dataProvider, setting, groupNo);
        }

        /// <summary>
        /// Only views that are Visible get updated. A collapsed view is skipped, so it receives new
        /// data only through a later call made after it becomes visible.
        /// </summary>
        public void UpdateData(bool flush = true) {
            if (this.trend.Visibility == Visibility.Visible) {
                this.trend.UpdateData(flush);
            }
            if (this.digital.Visibility == Visibility.Visible) {
                this.digital.UpdateData(flush);
            }
            if (this.xygraph.Visibility == Visibility.Visible) {
                this.xygraph.UpdateData(flush);
            }
        }

        /// <summary>
        /// Only the trend view has cursors here; the digital view and the XY graph are not told.
        /// </summary>
        public void UpdateCursor(long cursorA, long cursorB) {
            this.trend.UpdateCursor(cursorA, cursorB);
        }

        /// <summary>
        /// This uses the GroupNo stored by Setup, so calling it before Setup passes group 0.
        /// </summary>
        public void UpdateSetting(DisplaySetting setting, bool flush = true) {
            this.trend.UpdateSetting(setting, GroupNo, flush);
            this.digital.UpdateSetting(setting, GroupNo, flush);
            this.xygraph.UpdateSetting(setting, GroupNo, flush);
        }

        public DateTime GetCursorTime(long cursor) {
            return this.trend.GetCursorTime(cursor);
        }

        public void UpdateRange(long cursorA, long cursorB) {
            this.trend.UpdateRangePos(cursorA, cursorB);
        }

        /// <summary>
        /// Only cursorA is used; it becomes the trend view's first visible data number.
        /// </summary>
        public void UpdateViewRange(long cursorA, long cursorB) {
            this.trend.SetViewStartDataNo(cursorA);
        }

        public void SetBorder(Brush borderBrush) {
            this.border.BorderBrush = borderBrush;
        }

        /// <summary>
        /// When monitorVisible is false, all three views are collapsed and stopped, whatever the
        /// other flags say. Otherwise each view is shown or collapsed by its own flag, and it is
        /// started only if it is shown and not paused. A paused view is stopped even when shown.
        /// Example: trendVisible true, digitalVisible false and pause true leave trend Visible but
        /// stopped, and digital Collapsed and stopped.
        /// </summary>
        public void SetVisible(bool monitorVisible, bool trendVisible, bool digitalVisible, bool xygraphVisible = false) {
            if(monitorVisible) {
                this.trend.Visibility = (trendVisible ? Visibility.Visible : Visibility.Collapsed);
                this.digital.Visibility = (digitalVisible ? Visibility.Visible : Visibility.Collapsed);
                this.xygraph.Visibility = (xygraphVisible ? Visibility.Visible : Visibility.Collapsed);
                if (trendVisible && !this.pause) {
                    this.trend.Start();
                } else {
                    this.trend.Stop();
                }

                if (digitalVisible && !this.pause) {
                    this.digital.Start();
                } else {
                    this.digital.Stop();
                }

                if (xygraphVisible && !this.pause) {
                    this.xygraph.Start();
                } else {
                    this.xygraph.Stop();
                }

                // The XY graph sits in the trend area for layout, so either the trend or the XY
                // graph being visible counts as that area being shown.
                UpdateSubMonitorSize(trendVisible | xygraphVisible, digitalVisible, this.Orient);
            } else {
                this.trend.Visibility = Visibility.Collapsed;
                this.digital.Visibility = Visibility.Collapsed;
                this.xygraph.Visibility = Visibility.Collapsed;
                this.trend.Stop();
                this.digital.Stop();
                this.xygraph.Stop();
                UpdateSubMonitorSize(false, false, this.Orient);
            }
        }

        /// <summary>
        /// Only visible views zoom. The digital view has no zoom, and a hidden view keeps its old
        /// zoom.
        /// </summary>
        public void ZoomIn() {
            if (this.trend.Visibility == Visibility.Visible) {
                this.trend.ZoomIn();
            }
            if (this.xygraph.Visibility == Visibility.Visible) {
                this.xygraph.ZoomIn();
            }
        }

        public void ZoomOut() {
            if (this.trend.Visibility == Visibility.Visible) {
                this.trend.ZoomOut();
            }

            if(this.xygraph.Visibility == Visibility.Visible) {
                this.xygraph.ZoomOut();
            }
        }

        /// <summary>
        /// This sets the zoom of the trend view only. The XY graph keeps its zoom.
        /// </summary>
        public void SetZoom(int scale) {
            this.trend.SetZoom(scale);
        }

        /// <summary>
        /// The mark is tied to this panel's group alone: the mask has a single bit at GroupNo. For
        /// example, GroupNo 3 gives 1 &lt;&lt; 3 = 8, which is binary 1000.
        /// </summary>
        public void AppendMark(int markNo, string mark, bool flush = true) {
            long groupMask = 1 << this.GroupNo;

            this.trend.AppendMark(markNo, groupMask, mark, flush);
        }

        /// <summary>
        /// This uses the same single-group mask as above, but places the mark at the given data
        /// number.
        /// </summary>
        public void AppendMark(int markNo, long dataNo, string mark, bool flush = true) {
            long groupMask = 1 << this.GroupNo;

            this.trend.AppendMark(markNo, groupMask, dataNo, mark, flush);
        }

        /// <summary>
        /// Here the caller supplies the mask, so one mark can carry several group bits. For
        /// example, groups 0 and 2 give binary 101, which is 5.
        /// </summary>
        public void AppendMark(int markNo, long dataNo, long groupMask, string mark, bool flush = true) {
            this.trend.AppendMark(markNo, groupMask, dataNo, mark, flush);
        }

        /// <summary>
        /// This only records the flag. It takes effect at the next SetVisible call, which starts or
        /// stops the views.
        /// </summary>
        public void SetPause(bool pause) {
            this.pause = pause;
        }

        public void UpdateMark(MarkBase mark, long dataNo, string param) {
            this.trend.UpdateMark(mark, dataNo, param);
        }

        /// <summary>
        /// Marks live only in the trend view, so both DeleteMark overloads go there.
        /// </summary>
        public void DeleteMark(long start, long end) {
            this.trend.DeleteMark(start, end);
        }

        public void DeleteMark(MarkBase mark) {
            this.trend.DeleteMark(mark);
        }

        /// <summary>
        /// The Y-axis calls from here on reach both the trend view and the XY graph; the digital
        /// view has no Y axis here.
        /// </summary>
        public void SetYAxisZone(TrendZone zoneType) {
            this.trend.SetYAxisZone(zoneType);
            this.xygraph.SetYAxisZone(zoneType);
        }

        public void SetActiveYAxisNo(int waveNo) {
            this.trend.SetActiveWaveNo(waveNo);
            this.xygraph.SetActiveWaveNo(waveNo);
        }

        public void ZoomInYAxis() {
            this.trend.ZoomInYAxis();
            this.xygraph.ZoomInYAxis();
        }

        public void ZoomOutYAxis() {
            this.trend.ZoomOutYAxis();
            this.xygraph.ZoomOutYAxis();
        }

        public void SetLimitMode(bool limit) {
            this.trend.SetLimitMode(limit);
            this.xygraph.SetLimitMode(limit);
        }

        /// <summary>
        /// X-axis auto zoom and the auto-mode switches below apply only to the trend view.
        /// </summary>
        public void AutoZoomXAxis(bool useCursor = true) {
            this.trend.AutoZoomXAxis(useCursor);
        }

        public void SetZoomAutoMode(bool auto) {
            this.trend.SetZoomAutoMode(auto);
        }

        public void SetYZoomAutoMode(bool auto) {
            this.trend.SetYZoomAutoMode(auto);
        }

        /// <summary>
        /// This makes the same call as AutoZoomXAxis.
        /// </summary>
        public void ZoomAuto(bool useCursor = true) {
            this.trend.AutoZoomXAxis(useCursor);
        }

        /// <summary>
        /// This calls FinalizeControl on all three views, including hidden or stopped ones.
        /// </summary>
        public void FinalizePanel() {
            this.trend.FinalizeControl();
            this.digital.FinalizeControl();
            this.xygraph.FinalizeControl();
        }

        /// <summary>
        /// The cursor positions come from the trend view and are written straight into the caller's
        /// out variables.
        /// </summary>
        public void GetCursor(out long cursorA, out long cursorB) {
            this.trend.GetCursor(out cursorA, out cursorB);
        }

        public void HideCursor() {
            this.trend.HideCursor();
        }

        public void SetLineWidth(TrendLineSize lineSize) {
            this.trend.SetLineWidth(lineSize);
            this.xygraph.SetLineWidth(lineSize);
        }

        public void ShowCursorValue(bool visible) {
            this.trend.ShowCursorValue(visible);
        }

        public int GetScale() {
            return this.trend.GetScale();
        }

        /// <summary>
        /// The displayed Y range is read from the trend view for the given wave, even when the XY
        /// graph is the one shown.
        /// </summary>
        public void GetYAxisDisplayRange(int waveNo, out double yMin, out double yMax) {
            this.trend.GetYAxisDisplayRange(waveNo, out yMin, out yMax);
        }

        public System.Drawing.Image GetImage() {
            return this.trend.GetImage();
        }

        public System.Drawing.Bitmap PrintToImage(double ratio = 1.0) {
            return this.trend.PrintToImage(0, 0);
        }

        public System.Drawing.Bitmap PrintToRangeImage(int bmWidth = 0, int bmHeight = 0, double ratio = 1.0) {
            return this.trend.PrintToRangeImage(bmWidth, bmHeight);
        }

        /// <summary>
        /// This hands the drawing to the trend view. pageEndDataNo is whatever the trend view's
        /// Print writes into it.
        /// </summary>
        public void Print(System.Drawing.Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo, double gridTime, out long pageEndDataNo, bool printOut = true) {
            this.trend.Print(gr, xScale, yScale, x, y, width, height, startNo, endNo, gridTime, out pageEndDataNo, printOut);
        }

        /// <summary>
        /// This returns null when the trend view is not Visible, unlike GetImage, which asks the
        /// trend view whatever its visibility.
        /// </summary>
        public System.Drawing.Image GetTrendImage() {
            System.Drawing.Image img = null;
            if (this.trend.Visibility == Visibility.Visible) {
                img = this.trend.GetImage();
            }

            return img;
        }

        /// <summary>
        /// This returns null unless the digital view is Visible.
        /// </summary>
        public System.Drawing.Image GetDigitalImage() {
            System.Drawing.Image img = null;
            if (this.digital.Visibility == Visibility.Visible) {
                img = this.digital.GetImage();
            }

            return img;
        }

        /// <summary>
        /// The update mode is held by the trend view; its changes reach listeners through the
        /// UpdateModeChanged relay set up in the constructor.
        /// </summary>
        public void SetUpdateMode(UpdateMode mode) {
            this.trend.SetUpdateMode(mode);
        }

        public UpdateMode GetUpdateMode() {
            return this.trend.GetUpdateMode();
        }

        /// <summary>
        /// The grid has three rows and three columns. The first row and column hold an area, the
        /// middle ones are a 2-pixel splitter strip, and the last ones hold the second area. When
        /// both areas are shown, Horizontal puts trend and digital side by side in columns 0 and 2;
        /// any other orientation stacks them in rows 0 and 2. In every other case the grid shrinks
        /// to one star cell with zero minimums.
        /// </summary>
        private void UpdateSubMonitorSize(bool trendVisible, bool digitalVisible, Orientation o = Orientation.Vertical) {
            if(trendVisible & digitalVisible) {
                if(o == Orientation.Horizontal) {
                    this.row01.Height = new GridLength(1, GridUnitType.Star);
                    // The rows are reset to one full-height cell with no minimum, so leftovers
                    // from a stacked layout reserve no space.
                    this.row01.MinHeight = 0;
                    this.row02.Height = new GridLength(0, GridUnitType.Star);
                    this.row03.Height = new GridLength(0, GridUnitType.Star);
                    this.row03.MinHeight = 0;

                    // Example: with TrendRatio 2 and DigitalRatio 1, the trend gets two thirds of
                    // the width left after the 2-pixel column, and each side keeps at least 100
                    // pixels.
                    this.col01.Width = new GridLength(TrendRatio, GridUnitType.Star);
                    this.col01.MinWidth = 100;
                    this.col02.Width = new GridLength(2, GridUnitType.Pixel);
                    this.col03.Width = new GridLength(DigitalRatio, GridUnitType.Star);
                    this.col03.MinWidth = 100;

                    Grid.SetRow(this.trend, 0);
                    Grid.SetRow(this.digital, 0);
                    Grid.SetColumn(this.trend, 0);
                    Grid.SetColumn(this.digital, 2);
                }
                else {
                    // In the stacked layout the same ratios split the height instead, and each
                    // area keeps at least 100 pixels.
                    this.row01.Height = new GridLength(TrendRatio, GridUnitType.Star);
                    this.row01.MinHeight = 100;
                    this.row02.Height = new GridLength(2, GridUnitType.Pixel);
                    this.row03.Height = new GridLength(DigitalRatio, GridUnitType.Star);
                    this.row03.MinHeight = 100;

                    // The columns are reset to one full-width cell, clearing the side-by-side
                    // minimums of 100.
                    this.col01.Width = new GridLength(1, GridUnitType.Star);
                    this.col01.MinWidth = 0;
                    this.col02.Width = new GridLength(0, GridUnitType.Star);
                    this.col03.Width = new GridLength(0, GridUnitType.Star);
                    this.col03.MinWidth = 0;

                    Grid.SetRow(this.trend, 0);
                    Grid.SetRow(this.digital, 2);
                    Grid.SetColumn(this.trend, 0);
                    Grid.SetColumn(this.digital, 0);
                }
            } else if(trendVisible && !digitalVisible) {
                this.row01.Height = new GridLength(1, GridUnitType.Star);
                this.row01.MinHeight = 0;
                this.row02.Height = new GridLength(0, GridUnitType.Star);
                this.row03.Height = new GridLength(0, GridUnitType.Star);
                this.row03.MinHeight = 0;

                this.col01.Width = new GridLength(1, GridUnitType.Star);
                this.col01.MinWidth = 0;
                this.col02.Width = new GridLength(0, GridUnitType.Star);
                this.col03.Width = new GridLength(0, GridUnitType.Star);
                this.col03.MinWidth = 0;

                // Only the trend's cell is set. The digital view keeps its old row and column,
                // which has no effect because SetVisible has collapsed it.
                Grid.SetRow(this.trend, 0);
                Grid.SetColumn(this.trend, 0);
            } else if(!trendVisible && digitalVisible) {
                this.row01.Height = new GridLength(1, GridUnitType.Star);
                this.row01.MinHeight = 0;
                this.row02.Height = new GridLength(0, GridUnitType.Star);
                this.row03.Height = new GridLength(0, GridUnitType.Star);
                this.row03.MinHeight = 0;

                this.col01.Width = new GridLength(1, GridUnitType.Star);
                this.col01.MinWidth = 0;
                this.col02.Width = new GridLength(0, GridUnitType.Star);
                this.col03.Width = new GridLength(0, GridUnitType.Star);
                this.col03.MinWidth = 0;

                // The digital view moves into the single cell. The trend keeps its old position
                // while collapsed.
                Grid.SetRow(this.digital, 0);
                Grid.SetColumn(this.digital, 0);
            } else {
                // Nothing is shown, so the grid is reset to one cell and no element is moved.
                this.row01.Height = new GridLength(1, GridUnitType.Star);
                this.row01.MinHeight = 0;
                this.row02.Height = new GridLength(0, GridUnitType.Star);
                this.row03.Height = new GridLength(0, GridUnitType.Star);
                this.row03.MinHeight = 0;

                this.col01.Width = new GridLength(1, GridUnitType.Star);
                this.col01.MinWidth = 0;
                this.col02.Width = new GridLength(0, GridUnitType.Star);
                this.col03.Width = new GridLength(0, GridUnitType.Star);
                this.col03.MinWidth = 0;
            }

            // splitterH appears only in the stacked layout and splitterV only in the side-by-side
            // layout, and neither appears unless both areas are shown.
            this.splitterH.Visibility = (o == Orientation.Vertical && trendVisible && digitalVisible ? Visibility.Visible : Visibility.Collapsed);
            this.splitterV.Visibility = (o == Orientation.Horizontal && trendVisible && digitalVisible ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// After a drag, the two row star weights become the shared ratios, so the next layout of
        /// any panel reuses this split.
        /// </summary>
        private void splitterH_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
            TrendRatio = this.row01.Height.Value;
            DigitalRatio = this.row03.Height.Value;
        }

        /// <summary>
        /// This is the same as above for the side-by-side layout, where the split is held in the
        /// column widths.
        /// </summary>
        private void splitterV_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
            TrendRatio = this.col01.Width.Value;
            DigitalRatio = this.col03.Width.Value;
        }

        public WTrendControl GetTrendControl() {
            return this.trend;
        }

        public WXYGraphControl GetXYControl() {
            return this.xygraph;
        }

        /// <summary>
        /// This only stores the orientation. The grid is laid out again only at the next SetVisible
        /// call.
        /// </summary>
        public void SetOritation(Orientation o) {
            this.Orient = o;
        }

        /// <summary>
        /// This starts all three views whatever their visibility or the pause flag, unlike
        /// SetVisible.
        /// </summary>
        public void Start() {
            this.trend.Start();
            this.digital.Start();
            this.xygraph.Start();
        }

        public void Stop() {
            this.trend.Stop();
            this.digital.Stop();
            this.xygraph.Stop();
        }

        /// <summary>
        /// The scale limits apply only to the trend view's zoom.
        /// </summary>
        public void SetMaxScale(int scale) {
            this.trend.SetMaxScale(scale);
        }

        public void SetMinScale(int scale) {
            this.trend.SetMinScale(scale);
        }

        public void DrawAlarmAndData(long startNo, long endNo) {
            this.trend.DrawAlarmAndData(startNo, endNo);
        }

        /// <summary>
        /// This resets the trend view and the XY graph; the digital view is left as it is.
        /// </summary>
        public void Reset() {
            this.trend.Reset();
            this.xygraph.Reset();
        }
    }
}

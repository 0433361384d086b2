/*
 * A WinForms trend control that draws provider data through a TBWaveForm on the pane it inherits,
 * passes the waveform's events outward, and keeps a TBMarkDataManager in step with the marks the
 * waveform draws. Create must run first, because waveForm and markDataMgr stay null until it does
 * and almost every other method uses them. Setup then binds the provider list, display setting and
 * group number, and clears all marks. Printing builds a second TBWaveForm on its own pane from
 * in-memory copies of the provider data, so the live view is not redrawn. Colors, font size and
 * scrollbar size are cached here so printed waveforms can be styled the same way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Platform;

namespace MelviRix.Windows.Controls
{
    /// <summary>
    /// This control is not for serialing monitor!!
    /// </summary>
    public class TBTrendMonitor : GraphControl, IMonitor    
    {
        /// <summary>
        /// Null until Create runs; nearly every public member calls into it without a null check.
        /// </summary>
        protected TBWaveForm waveForm; //protected으로 하여, 상속권한을 부여함.2014.08.05

        /// <summary>
        /// Replaced as a whole by Setup; AppendMark reads index 0 to find the newest sample time.
        /// </summary>
        private List<IDataProvider> dataProviderList = new List<IDataProvider>();
        /// <summary>
        /// Holds the caller's own DisplaySetting object, not a copy, so PrintToImage2 changes the
        /// caller's cursor values and then writes them back.
        /// </summary>
        private DisplaySetting dispSetting;
        private int groupNo;

        /// <summary>
        /// Keeps the mark records apart from the marks the waveform draws; the print paths read
        /// their marks from here.
        /// </summary>
        protected TBMarkDataManager markDataMgr;
        private string defaultMark = "Mark";
        /// <summary>
        /// Cached together with the scrollbar size so print waveforms can reuse them; PrintToImage2
        /// multiplies both by its ratio.
        /// </summary>
        private int trendFontSize = 12;
        private int trendScrollbarSize = 16;

        #region Event Handler
        /// <summary>
        /// Public delegate fields rather than events; each forwarding handler below checks for null
        /// before it invokes one.
        /// </summary>
        public EventHandler PauseOnEvent;
        public EventHandler PauseOffEvent;
        public TBCursorChangedHandler CursorChangedEvent;
        public TBRangeChangedHandler RangeChangedEvent;
        public TBRangeChangedHandler ViewRangeChangedEvent;
        public EventHandler DataOutOfView;
        public UpdateModeChangedHander UpdateModeChangedEvent;
        public EventHandler ZoneTypeChanged;
        public EventHandler MarkActivated;
        public EventHandler MarkValueChanged;
        public EventHandler TBMarkLabelLegendActivated;
        public EventHandler TBMarkColorLegendActivated;
        #endregion        

        /// <summary>
        /// Filled only by SetColor and read only when a print waveform is built.
        /// </summary>
        PColor backColor;
        PColor foreColor;
        PColor gridColor;
        PColor cursorColor;
        PColor splitterColor;
        PColor scrollColor;
        PColor markColor;
        PColor predictColor;

        #region Property
        /// <summary>
        /// Reads as false and ignores writes until Create has made the waveform.
        /// </summary>
        public bool IsHistoryWave
        {
            get
            {
                var rval = false;
                if (waveForm != null)
                {
                    rval = waveForm.IsHistoryWave;
                }

                return rval;
            }
            set
            {
                if (waveForm != null)
                {
                    waveForm.SetHistoryMode(value);
                }
            }            
        }
        #endregion

        /// <summary>
        /// Does no setup; Create must be called before the control is used.
        /// </summary>
        public TBTrendMonitor()
        {            
        }

        public virtual void Create()
        {
            #region waveform
            // The waveform draws onto the pane inherited from GraphControl.
            waveForm = new TBWaveForm(pane);   
           
            waveForm.updateModeChanged += new UpdateModeChangedHander(OnUpdateModeChanged); //Event Subscribe
            waveForm.TBCursorChanged += new TBCursorChangedHandler(OnCursorChanged);

            // The range callbacks are assigned rather than added, so they replace any delegate the
            // waveform already held.
            waveForm.TBRangeChanged = (rangeA, rangeB) =>
            {
                if (RangeChangedEvent != null)
                {
                    RangeChangedEvent(rangeA, rangeB);
                }
            };
            waveForm.TBViewRangeChanged = (rangeA, rangeB) =>
            {
                if (ViewRangeChangedEvent != null)
                {
                    ViewRangeChangedEvent(rangeA, rangeB);
                }
            };

            waveForm.dataOutOfView += (sender, args) =>
                {                
                    if (DataOutOfView != null)
                    {
                        DataOutOfView(sender, args);
                    }
                };
            
            waveForm.Create(HorizontalAlignType.Left);
                                        
            markDataMgr = new TBMarkDataManager();            

            // User painting with double buffering lets the pane draw the whole control in WM_PAINT
            // without flicker from a separate background erase.
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.DoubleBuffer, true);
            
            waveForm.ZoneTypeChanged += (s, args) =>
                {
                    if (ZoneTypeChanged != null)
                    {
                        ZoneTypeChanged(s, args);
                    }
                };

            waveForm.MarkActivated += (s, args) =>
                {
                    if (MarkActivated != null)
                    {
                        MarkActivated(s, args);
                    }
                };

            // The sender must be a MarkBase; the manager record is updated before listeners run,
            // so they see the stored value.
            waveForm.MarkValueChanged += (s, args) =>
                {
                    MarkBase mark = s as MarkBase;
                    markDataMgr.UpdateMark(mark, mark.DataNo, mark.Param, mark.MonitorGroupNo);
                    if (MarkValueChanged != null)
                    {
                        MarkValueChanged(s, args);
                    }
                };

            // Forwards context activation to this control's ContextActivated handler.
            this.waveForm.ContextActivated = (sender, args) =>
            {
                if (ContextActivated != null)
                {
                    ContextActivated(sender, args);
                }
            };

            this.waveForm.TBMarkColorLegendActivated = (sender, args) =>
            {
                if (TBMarkColorLegendActivated != null)
                {
                    TBMarkColorLegendActivated(sender, args);
                }
            };

            this.waveForm.TBMarkLabelLegendActivated = (sender, args) =>
            {
                if (TBMarkLabelLegendActivated != null)
                {
                    TBMarkLabelLegendActivated(sender, args);
                }
            };
            
            #endregion
        }

        /// <summary>
        /// Order matters: the mark manager and waveform get the providers first, the DPI scale is
        /// set before the settings are applied, and marks are removed last so a new setup starts
        /// with none in either store.
        /// </summary>
        public void Setup(List<IDataProvider> dataProviderList, DisplaySetting dispSetting, int groupNo)
        {
            this.dispSetting = dispSetting;
            this.groupNo = groupNo;
            this.dataProviderList = dataProviderList;

            markDataMgr.Setup(dataProviderList);
            waveForm.Setup(dataProviderList, dispSetting);
            SetWaveFormScale();

            waveForm.UpdateSetting(dataProviderList, dispSetting, groupNo, true);
            
            // The range 0 to long.MaxValue spans every data number, so every drawn mark goes.
            waveForm.DeleteMark(0, long.MaxValue);
            markDataMgr.DeleteAll();
        }

        public void ShowMarkLegend(bool show)
        {
            this.waveForm.ShowMarkLegend(show);
        }

        public void Destroy()
        {                        
            waveForm.Destroy();
        }

        public void ZoomIn()
        {            
            waveForm.ZoomIn();
        }

        public void ZoomOut()
        {
            waveForm.ZoomOut();
        }

        public void SetZoom(int scale)
        {
            waveForm.SetZoom(scale);
        }

        public void AppendMark(int markNo, long group, string mark, bool flush = true)
        {
            // With no cursor A the mark goes on the newest sample, NextNo - 1, of the first
            // provider, as a TB number like the cursor; the provider list must not be empty.
            long dataNo = TBTime.ToDataNo(DataHelper.GetProviderDataTime(dataProviderList[0], dataProviderList[0].NextNo - 1));
            long cursorA, cursorB;
            waveForm.GetCursor(out cursorA, out cursorB);
            // A negative cursor A means no cursor is set, the same -1 convention that the print
            // paths write.
            if (cursorA >= 0)
                dataNo = cursorA;

            // Marks added this way always get monitor group 1.
            AppendMark(markNo, group, dataNo, mark, 1, flush);
        }

        /// <summary>
        /// The manager creates the mark record and the waveform draws that same record; pass flush
        /// false to add several marks before one redraw.
        /// </summary>
        public void AppendMark(int markNo, long group, long dataNo, string mark, int monitorGroupNo, bool flush = true)
        {            
            var markData = this.markDataMgr.AppendMark(markNo, group, dataNo, mark, monitorGroupNo);
            this.waveForm.AppendMark(markData, flush);
        }

        /// <summary>
        /// The waveform deletes every drawn mark in the time span whatever its group, so marks of
        /// other groups still held by the manager in that span are drawn again, and one Display
        /// redraws at the end.
        /// </summary>
        public void DeleteMark(int group, DateTime start, DateTime end)
        {
            markDataMgr.DeleteMark(group, start, end);
            this.waveForm.DeleteMark(start, end);
            foreach (var mark in markDataMgr.GetMark(start, end))
                this.waveForm.AppendMark(mark, false);
            this.waveForm.Display();
        }

        public void ClearMark()
        {
            markDataMgr?.DeleteAll();
            waveForm?.ClearMark();
        }

        /// <summary>
        /// Both stores get the same values so the drawn mark and its record stay in step.
        /// </summary>
        public void UpdateMark(MarkBase mark, long dataNo, string param, int monitorGroupNo)
        {
            markDataMgr.UpdateMark(mark, dataNo, param, monitorGroupNo);            
            waveForm.UpdateMark(mark, dataNo, param, monitorGroupNo);

        }

        /// <summary>
        /// The manager finds the mark by its MarkNo; the waveform is given the object itself.
        /// </summary>
        public void DeleteMark(MarkBase mark)
        {
            markDataMgr.DeleteMark(mark.MarkNo);
            waveForm.DeleteMark(mark);
        }

        public void SetDefaultMark(string mark)
        {
            defaultMark = mark;
        }

        /// <summary>
        /// Display redraws at once, as SetLineWidth and SetActiveWaveNo also do.
        /// </summary>
        public void SetYAxisZone(ZoneType zoneType)
        {
            waveForm.SetYAxisZone(zoneType);
            waveForm.Display();
        }

        public void SetLineWidth(int lineWidth)
        {
            waveForm.SetLineWidth(lineWidth);
            waveForm.Display();
        }

        public void ZoomInYAxis()
        {            
            waveForm.ZoomInYAxis();
        }

        public void ZoomOutYAxis()
        {            
            waveForm.ZoomOutYAxis();
        }

        public void SetLimitMode(bool limit)
        {
            waveForm.SetLimitMode(limit);
        }

        public int AutoZoomXAxis(bool useCursor = true)
        {
            return waveForm.AutoZoomXAxis(useCursor);
        }

        public void HideCursor()
        {
            waveForm.HideCursor();
        }

        /// <summary>
        /// Each color is built from RGB, so alpha is dropped, except the predict color which keeps
        /// its alpha; the same values are cached for printing.
        /// </summary>
        public void SetColor(Color back, Color fore, Color grid, Color cursor, Color splitter, Color scroll, Color mark, Color predict)
        {
            waveForm.SetColor(new PColor(back.R, back.G, back.B), new PColor(fore.R, fore.G, fore.B),
                new PColor(grid.R, grid.G, grid.B), new PColor(cursor.R, cursor.G, cursor.B),
                new PColor(splitter.R, splitter.G, splitter.B), new PColor(scroll.R, scroll.G, scroll.B),
                new PColor(mark.R, mark.G, mark.B), new PColor(predict.A, predict.R, predict.G, predict.B));
            
            backColor = new PColor(back.R, back.G, back.B);
            foreColor = new PColor(fore.R, fore.G, fore.B);
            gridColor = new PColor(grid.R, grid.G, grid.B);
            cursorColor = new PColor(cursor.R, cursor.G, cursor.B);
            splitterColor = new PColor(splitter.R, splitter.G, splitter.B);
            scrollColor = new PColor(scroll.R, scroll.G, scroll.B);
            markColor = new PColor(mark.R, mark.G, mark.B);
            predictColor = new PColor(predict.A, predict.R, predict.G, predict.B);
            
        }

        public void SetFontSize(int fontSize)
        {
            waveForm.SetDrawingFontSize(fontSize);
            trendFontSize = fontSize;
        }

        public void SetScrollbarSize(int size = 16)
        {
            waveForm.SetScrollbarSize(size);
            trendScrollbarSize = size;
        }

        public void GetCursor(out long cursorA, out long cursorB)
        {
            waveForm.GetCursor(out cursorA, out cursorB);
        }

        public void GetCursor(out DateTime cursorA, out DateTime cursorB)
        {
            waveForm.GetCursor(out cursorA, out cursorB);
        }

        public void UpdateCursor(DateTime cursorA, DateTime cursorB, bool scroll = true)
        {
            waveForm.UpdateCursor(cursorA, cursorB, scroll);
        }

        public void Reset()
        {
            waveForm.Reset();
        }

        public void SetMaxScale(int scale)
        {
            waveForm.SetMaxScale(scale);
        }

        public void SetMinScale(int scale)
        {
            waveForm.SetMinScale(scale);
        }

        public void ShowAlarm(bool show)
        {
            waveForm.ShowAlarm(show);
        }

        public void ShowCursorValue(bool visible)
        {            
            waveForm.ShowCursorValue(visible);
        }

        public int GetScale()
        {
            return waveForm.GetDataPerLine();
        }

        public void UpdateRangePos(long rangeA, long rangeB)
        {
            waveForm.UpdateRangePos(rangeA, rangeB);
        }

        public void SetViewStartDataNo(long dataNo)
        {
            waveForm.SetViewStartDataNo(dataNo);
        }

        public void GetViewRange(out DateTime rangeA, out DateTime rangeB)
        {
            waveForm.GetViewRange(out rangeA, out rangeB);
        }

        public void GetYAxisDisplayRange(int waveNo, out double yMin, out double yMax)
        {
            waveForm.GetYAxisDisplayRange(waveNo, out yMin, out yMax);
        }

        // ratio
        public Bitmap PrintToImage2(double ratio = 1.0)
        {
            #region Create printData
            // Both start at MinValue, so a cursor that is not set leaves its value at MinValue and
            // the full provider range is printed.
            DateTime startTime = DateTime.MinValue, endTime = DateTime.MinValue;
            waveForm.GetCursor(out startTime, out endTime);

            DateTime rangeA, rangeB;
            DataHelper.GetProviderTimeRange(dataProviderList, out rangeA, out rangeB);

            // printData는 dataProvider의 복사본이다.
            var printData = new List<IDataProvider>();

            // A range is taken from the cursors only when both are set and differ; the order is
            // normalized, e.g. A = 10:05 and B = 10:00 give rangeA 10:00 and rangeB 10:05.
            if (startTime != DateTime.MinValue && endTime != DateTime.MinValue && startTime != endTime)
            {
                rangeA = startTime < endTime ? startTime : endTime;
                rangeB = startTime < endTime ? endTime : startTime;

                printData = new List<IDataProvider>();
                for (int i = 0; i < dataProviderList.Count; i++)
                {
                    var src = dataProviderList[i];
                    var hasStatusData = src.GetChannel(0).DataStatusExist;

                    // The copy runs from the first sample at or after rangeA to the last sample at
                    // or before rangeB.
                    long dataStart = DataHelper.GetEqualOrBigDataNo(src, rangeA);
                    long dataEnd = DataHelper.GetEqualOrLessDataNo(src, rangeB);

                    var dataStartTime = DataHelper.GetProviderDataTime(src, dataStart);
                    // Each provider's samples in range go into a MemDataProvider that starts at
                    // dataStart, so the print waveform reads its own copy.
                    var memProvider = new MemDataProvider(src.Tags, dataStart, dataStartTime, src.Interval, 30000000, hasStatusData, false);

                    for (long no = dataStart; no <= dataEnd; no++)
                    {
                        var data = src.GetScanData(no);
                        memProvider.AppendData(no, data);
                    }

                    printData.Add(memProvider);
                }
            }
            else // default (현재 데이터 전체)
            {
                // Without a cursor range the live providers are drawn directly and the range stays
                // the full provider range.
                printData = dataProviderList;
            }
            #endregion

            #region Backup setting
            // The cursors are cleared so the image shows none; they and dataPerLine are written
            // back once the image is made.
            var orgCursorA = this.dispSetting.groups[groupNo].cursorA;
            var orgCursorB = this.dispSetting.groups[groupNo].cursorB;
            var orgDataPerLine = this.dispSetting.groups[groupNo].dataPerLine;

            this.dispSetting.groups[groupNo].cursorA = -1;
            this.dispSetting.groups[groupNo].cursorB = -1;
            #endregion

            #region Set-up print wave form
            // The ratio scales the image size, e.g. a 645 x 460 control at ratio 2 gives a 1290 x
            // 920 canvas.
            int width = (int)(this.Width * ratio);
            int height = (int)(this.Height * ratio);
            var canvasPane = PreparePrint(width, height);
            var wave = new TBWaveForm(canvasPane);

            wave.Create(HorizontalAlignType.Left);
            wave.SetColor(backColor, foreColor, gridColor, cursorColor, splitterColor, scrollColor, markColor, predictColor); // Graph.Core.ContextPane backup color values
            wave.SetDrawingFontSize((int)(trendFontSize * ratio)); // 폰트 사이즈
            wave.SetScrollbarSize((int)(trendScrollbarSize * ratio)); // 스크롤바 사이즈
            wave.SetMaxScale(10000);
            // History mode with a maximum scale of 10000 lets the auto zoom below fit a long
            // range.
            wave.SetHistoryMode(true);
            wave.Setup(printData, this.dispSetting);
            wave.UpdateSetting(printData, this.dispSetting, groupNo, true);

            // Only marks inside the printed range are drawn.
            var markData = markDataMgr.GetMark(rangeA, rangeB);

            foreach (var mark in markData)
            {
                wave.AppendMark(mark, false);
            }

            // Data is loaded and laid out before AutoZoomXAxis(false) fits the x axis to the data
            // without using cursors.
            wave.UpdateData(false);            
            wave.Arrange();

            wave.AutoZoomXAxis(false);
            #endregion

            var rval = base.PrintToImage(canvasPane);

            // Restores the backed-up values on the caller's setting.
            this.dispSetting.groups[groupNo].cursorA = orgCursorA;
            this.dispSetting.groups[groupNo].cursorB = orgCursorB;
            this.dispSetting.groups[groupNo].dataPerLine = orgDataPerLine;
     
            return rval;
        }

        public Bitmap PrintToImage(int bmWidth = 0, int bmHeight = 0)
        {
            // 이미지 포맷 설정
            if (bmWidth <= 0 || bmHeight <= 0)
            {
                bmWidth = 1200;
                bmHeight = 720;
            }
            Bitmap bm = new Bitmap(bmWidth, bmHeight, PixelFormat.Format32bppArgb);
            using (var gr = Graphics.FromImage(bm))
            {
                gr.PageUnit = GraphicsUnit.Pixel;

                #region Create printData
                DateTime rangeA, rangeB;
                DataHelper.GetProviderTimeRange(dataProviderList, out rangeA, out rangeB);

                // The stored cursor numbers are turned into times; they narrow the range only when
                // both convert to real, distinct times, in normalized order.
                DateTime yrangeA = TBTime.ToDateTime(dispSetting.groups[groupNo].cursorA);
                DateTime yrangeB = TBTime.ToDateTime(dispSetting.groups[groupNo].cursorB);

                if (yrangeA != DateTime.MinValue && yrangeB != DateTime.MinValue && yrangeA != yrangeB)
                {
                    rangeA = yrangeA < yrangeB ? yrangeA : yrangeB;
                    rangeB = yrangeA < yrangeB ? yrangeB : yrangeA;
                }
                #endregion

                long pageDataNo;
                // Drawn at scale 1 from the origin with gridTime 0, so Print picks the grid; the
                // page end number is not used here.
                Print(gr, 1.0f, 1.0f, 0, 0, bmWidth, bmHeight, rangeA, rangeB, 0.0, out pageDataNo);
            }

            return bm;
        }
        
        // 주어진 gridtime과 유사한 시간에 해당하는 dataPerLine을 찾아 반환함.
        // 만일 gridtime이 시간 리스트에 없을경우 -1을 반환함 (CalcSuitalbeDataPerLine을 사용할 것)
        private int CalcPrintDataPerLine(double gridTime)
        {
            // IndexOf compares doubles exactly, so gridTime must equal a list entry, e.g. a value
            // equal to timeGrids[3] returns 3, anything else -1.
            var timeGrids = TBTime.timeGrids.ToList();

            return timeGrids.IndexOf(gridTime);
        }

        // gridTime에 상관없이 startTime to endTime기간내에 화면에 나타낼 수 있는 한 페이지 분량의 데이터량을 획득
        // 예를들면 12시간, 1시간, 30분단위로 데이터량을 계산
        private int CalcSuitalbeDataPerLine(TBWaveForm waveForm, DateTime startTime, DateTime endTime)
        {
            // Counts grids from the start until one whose page capacity is longer than the range;
            // e.g. capacities 30 min, 1 h, 3 h and a 2 h range stop at 3 h with rval 2, the index
            // of the first grid holding the whole range.
            var rval = 0;
            foreach (var viewGridTime in TBTime.timeGrids)
            {
                DateTime viewStart, viewEnd;
                waveForm.GetViewRangeCapacity(viewGridTime, out viewStart, out viewEnd);
                if (viewEnd - viewStart > endTime - startTime)
                {
                    break;
                }
                rval++;
            }

            // When no grid's capacity exceeds the range, rval equals the count and is clamped to
            // the last index.
            return Math.Min(rval, TBTime.timeGrids.Count() - 1);
        }

        /// <summary>
        /// Works on a clone of the setting, so the live display keeps its cursors and view.
        /// dataPerLine holds an index into TBTime.timeGrids, and pageEndDataNo returns the data
        /// number where this page ends.
        /// </summary>
        public void Print(Graphics gr, float xScale, float yScale, int x, int y, int width, int height, DateTime startTime, DateTime endTime, double gridTime, out long pageEndDataNo, bool printOut = true)
        {
            #region Create Print data, print setting
            // 커서 해제 및 현재의 display setting을 백업
            var saveSetting = DisplaySetting.Clone(this.dispSetting, true);
            // Cursors are cleared and the view starts at the first copied sample.
            saveSetting.groups[groupNo].cursorA = -1;
            saveSetting.groups[groupNo].cursorB = -1;
            saveSetting.groups[groupNo].viewStartDataNo = 0;

            // 선택된 gridTime표시에 적합한 dataPerLine을 찾도록함.
            if (gridTime > 0)
            {
                // This can be -1 when gridTime is not in timeGrids; the fitting grid is then
                // chosen after layout, as for a gridTime that is not positive.
                saveSetting.groups[groupNo].dataPerLine = CalcPrintDataPerLine(gridTime);
                if (saveSetting.groups[groupNo].dataPerLine < 0)
                {
                    gridTime = 0;
                    saveSetting.groups[groupNo].dataPerLine = 1;
                }
            }
            else
            {
                // Placeholder index; the fitting grid is chosen after the first layout.
                saveSetting.groups[groupNo].dataPerLine = 1;
            }

            // dataProvider 복사
            var printData = new List<IDataProvider>();          

            // The copies start empty at the first sample at or after startTime; they are laid out
            // empty and only filled when printOut is true.
            for (int i = 0; i < dataProviderList.Count; i++)
            {
                var src = dataProviderList[i];
                var hasStatusData = src.GetChannel(0).DataStatusExist;

                long dataStart = DataHelper.GetEqualOrBigDataNo(src, startTime);                
                var dataStartTime = DataHelper.GetProviderDataTime(src, dataStart);
                var memProvider = new MemDataProvider(src.Tags, dataStart, dataStartTime, src.Interval, 30000000, hasStatusData, false);

                printData.Add(memProvider);
            }
            #endregion

            #region Set-up print wave form
            // Offsets and size are scaled; 20 px of width and 32 px of height are kept out, e.g.
            // 1200 x 720 at scale 1 gives a 1180 x 688 canvas.
            int canvasX = (int)(x * xScale);
            int canvasY = (int)(y * yScale);
            // 스크롤바를 제외함.
            int canvasWidth = (int)((width - 20) * xScale);
            int canvasHeight = (int)((height - 32) * yScale);

            var canvasPane = new Graph.Core.GraphPane(canvasX, canvasY, canvasWidth, canvasHeight,
                0, FillMode.SolidFill, PColor.Black, PColor.LightGray, null, true);

            var wave = new TBWaveForm(canvasPane);
            wave.Width = canvasWidth;
            wave.Height = canvasHeight;
            wave.Create(HorizontalAlignType.Left);

            // Background, splitter and scroll colors are white for print; the other colors come
            // from the SetColor cache.
            var white = new PColor(255, 255, 255);
            wave.SetColor(white, foreColor, gridColor, cursorColor, white, white, markColor, predictColor); // Graph.Core.ContextPane backup color values            
            wave.SetDrawingFontSize(trendFontSize); // 폰트 사이즈
            wave.SetScrollbarSize(0); // 스크롤바 사이즈
            wave.SetMaxScale(10000);
            wave.SetHistoryMode(true);
            // Setup gets the live setting, while UpdateSetting below gets the clone with cursors
            // cleared.
            wave.Setup(printData, this.dispSetting);
            // The print scale is passed with true, whereas the live waveform gets its DPI scale
            // with false.
            wave.SetScale(true, xScale, yScale);
            wave.UpdateSetting(printData, saveSetting, groupNo, true);

            var markData = markDataMgr.GetMark(startTime, endTime);

            foreach (var mark in markData)
            {
                wave.AppendMark(mark, false);
            }
            
            // The printed waveform uses the live waveform's active wave.
            wave.SetActiveWaveNo(waveForm.GetActiveWaveNo());
            wave.Arrange();

            // A first layout is needed so the page capacities are known; then the fitting grid is
            // set and the waveform laid out again.
            if (gridTime <= 0)
            {
                saveSetting.groups[groupNo].dataPerLine = CalcSuitalbeDataPerLine(wave, startTime, endTime);
                wave.UpdateSetting(printData, saveSetting, groupNo, true);
                wave.SetActiveWaveNo(waveForm.GetActiveWaveNo());
                wave.Arrange();
            }

            // 출력된 페이지에 출력된 종료 데이터 번호를 계산
            DateTime pageStartTime, pageEndTime;
            // One page spans the view capacity of the chosen grid.
            wave.GetViewRangeCapacity(TBTime.timeGrids[saveSetting.groups[groupNo].dataPerLine], out pageStartTime, out pageEndTime);
            var pageTimeSpan = pageEndTime - pageStartTime;
            
            // The page end is clamped to endTime, e.g. start 10:00 with a 1 h page gives endTime's
            // number if endTime is 10:30, and 11:00's number if endTime is 12:00.
            if (startTime.Add(pageTimeSpan) > endTime)
            {
                pageEndDataNo = TBTime.ToDataNo(endTime);
            }
            else
            {
                pageEndDataNo = TBTime.ToDataNo(startTime.Add(pageTimeSpan));
            }
            #endregion

            #region Print wave form to image
            if (printOut)
            {
                // For an automatic grid the grid zoom is scaled by page span over range, e.g. a 3
                // h page for a 2 h range multiplies it by 1.5.
                if (gridTime <= 0)
                {
                    var timeSpan = endTime - startTime;
                    var zoomPercent = pageTimeSpan.TotalSeconds / timeSpan.TotalSeconds;
                    wave.SetTrendGridZoom(wave.GetTrendGridZoom() * zoomPercent);
                }

                // printData[i] is the copy made for dataProviderList[i]; it gets the samples from
                // startTime up to the page end only.
                for (int i = 0; i < dataProviderList.Count; i++)
                {
                    var src = dataProviderList[i];

                    long dataStart = DataHelper.GetEqualOrBigDataNo(src, startTime);                    
                    long dataEnd = DataHelper.GetEqualOrLessDataNo(src, TBTime.ToDateTime(pageEndDataNo));

                    var memProvider = printData[i];

                    for (long no = dataStart; no <= dataEnd; no++)
                    {
                        var data = src.GetScanData(no);
                        memProvider.AppendData(no, data);
                    }
                }

                // The pane is rendered onto the caller's Graphics.
                Print(canvasPane, gr);
            }
            #endregion
        }

        #region Event Handle
        // WaveForm에서 변화가 생겨서 값이 변화되었을 경우 호출됨.
        public void OnCursorChanged(DateTime cursorA, DateTime cursorB)
        {
            if (CursorChangedEvent != null)
            {
                CursorChangedEvent(cursorA, cursorB);
            }

        }

        //Pause, Append 전에도 UpdateMode가 바뀔 수 있으니 주의 할 것.
        public void OnUpdateModeChanged(UpdateMode newMode)
        {            
            // Pause raises PauseOnEvent; any other mode raises PauseOffEvent, both with a null
            // EventArgs, and UpdateModeChangedEvent is raised after either one.
            if(newMode == UpdateMode.Pause)
            {
                if (PauseOnEvent != null)
                {
                    PauseOnEvent(this, null);
                }
            }
            else
            {
                if (PauseOffEvent != null)
                {
                    PauseOffEvent(this, null);
                }
            }

            if (UpdateModeChangedEvent != null)
            {
                UpdateModeChangedEvent(newMode);
            }
        }
        #endregion
        #region IMonitor 인터페이스 구현
        /// <summary>
        /// Only the list-based Setup is supported.
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Start and Stop do nothing here.
        /// </summary>
        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void UpdateData(bool flush = true)
        {            
            waveForm.UpdateData(flush);            
            
        }

        /// <summary>
        /// Uses the stored provider list; the setting and group number passed in are not stored on
        /// this control.
        /// </summary>
        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
            waveForm.UpdateSetting(dataProviderList, setting, groupNo, flush);            
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            waveForm.UpdateCursor(cursorA, cursorB);            
        }

        public void SetUpdateMode(UpdateMode mode) //2014.3.21 추가. 런타임중 변경할때 사용
        {
            waveForm.SetUpdateMode(mode);            
        }

        public UpdateMode GetUpdateMode()
        {
            return waveForm.GetUpdateMode();
        }

        public void DrawAlarmAndData(long startNo, long endNo)
        {
            waveForm.DrawAlarmAndData(startNo, endNo);
            
        }
        #endregion

        public void SetActiveWaveNo(int waveNo)
        {
            this.waveForm.SetActiveWaveNo(waveNo);
            this.waveForm.Display();
        }

        private void SetWaveFormScale()
        {
            // CreateGraphics needs the control's window handle, so Setup must run when that handle
            // can be made.
            using (Graphics g = this.CreateGraphics())
            {
                // Scale is the DPI over the 96 DPI base, e.g. 144 DPI gives 1.5.
                double sdw = (double)g.DpiX / (double)96;
                double sdh = (double)g.DpiY / (double)96;
                this.waveForm.SetScale(false, sdw, sdh);
            }
        }
            
        #region Designer
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            // Only the designer container is released here; the waveform is released separately
            // through Destroy.
            if( disposing && components != null )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // TBTrendMonitor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "TBTrendMonitor";
            this.Size = new System.Drawing.Size(645, 460);
            this.ResumeLayout(false);

        }
        #endregion

    }
}

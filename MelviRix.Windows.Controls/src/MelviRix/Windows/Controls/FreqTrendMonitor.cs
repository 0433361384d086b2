/*
 * A Windows Forms control that shows frequency-trend data through one FreqWaveForm drawn into the
 * inherited pane, and that also renders off-screen copies of that view for printing and bitmaps.
 * The wave form's events reach outside code through the control's public delegate fields. Mark
 * edits go both to the wave form and to a MarkDataManager, whose stored list is what the print
 * paths replay. Setup stores the data provider, display setting and group number, and most other
 * calls read these, so it must run before them. Each print path copies scan data for a data-number
 * range from the live provider into a MemDataProvider, builds a fresh wave form on a new pane,
 * adds the stored marks and draws it through the base class's print helpers.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Platform;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MelviRix.Windows.Controls
{
    public class FreqTrendMonitor : GraphControl, IMonitor
    {
        /// <summary>
        /// Conversion delegate kept so that Print can give its print FreqWaveForm the same
        /// conversion the live wave form got through SetCalcDBtoValueFunc.
        /// </summary>
        private CalcDBtoValueFunc func = null;
        private IDataProvider dataProvider;
        private FreqWaveForm waveForm;
        private DisplaySetting dispSetting;
        /// <summary>
        /// Index into dispSetting.groups that the print methods use to read, clear and restore
        /// cursor and data-per-line values; Setup assigns it.
        /// </summary>
        private int groupNo;
        /// <summary>
        /// Keeps the marks apart from the drawing: print paths replay marks from here, and the
        /// range DeleteMark uses it to put back the marks that survive.
        /// </summary>
        private MarkDataManager markDataMgr;
        /// <summary>
        /// Raised from OnUpdateModeChanged with this control as sender and null arguments.
        /// </summary>
        public EventHandler PauseOnEvent;
        public EventHandler PauseOffEvent;

        public CursorChangedHandler CursorChangedEvent;
        public CursorChangedHandler CursorValueChangedEvent;
        public RangeChangedHandler RangeChangedEvent;
        public RangeChangedHandler ViewRangeChangedEvent;
        public EventHandler DataOutOfView;
        public UpdateModeChangedHander UpdateModeChangedEvent;
        public EventHandler ZoneTypeChanged;
        public EventHandler MarkActivated;
        public EventHandler MarkValueChanged;

        /// <summary>
        /// Reads false, and ignores writes, while no wave form exists; otherwise reads and writes
        /// go to the wave form's history mode.
        /// </summary>
        public bool IsHistoryWave
        {
            get
            {
                bool ret = false;
                if (waveForm != null)
                    ret = waveForm.IsHistoryWave;

                return ret;
            }
            set
            {
                if (waveForm != null)
                    waveForm.SetHistoryMode(value);
            }
        }

        public HorizontalAlignType YAxisAlign { get; set; }
        private string defaultMark = "Mark";
        private int trendFontSize = 12;
        private int trendScrollbarSize = 16;

        /// <summary>
        /// Copies of the colours last passed to SetColor; PrintToImage2 and Print reuse them so a
        /// print keeps the screen's colours.
        /// </summary>
        private PColor backColor;
        private PColor foreColor;
        private PColor gridColor;
        private PColor cursorColor;
        private PColor cursorBColor;
        private PColor splitterColor;
        private PColor scrollColor;
        private PColor markColor;
        private PColor predictColor;
        public double StartX { get; set; }
        public double EndX { get; set; }

        /// <summary>
        /// YAxisAlign must be set before CreateWaveForm, because that method passes it to both the
        /// FreqWaveForm constructor and its Create call.
        /// </summary>
        public FreqTrendMonitor(HorizontalAlignType yAxisAlign)
        {
            this.YAxisAlign = yAxisAlign;
            CreateWaveForm();
        }

        public double GetTrendGridZoom()
        {
            return waveForm.GetTrendGridZoom();
        }

        /// <summary>
        /// Builds the wave form on the inherited pane and links its events to this control's
        /// delegate fields; each forwarder uses ?. so a missing subscriber is skipped. Calling it
        /// again replaces both the wave form and the mark manager, so earlier stored marks are
        /// gone.
        /// </summary>
        public void CreateWaveForm()
        {
            StartX = 0;
            this.waveForm = new FreqWaveForm(pane, YAxisAlign);
            waveForm.updateModeChanged += OnUpdateModeChanged;
            waveForm.CursorChanged += OnCursorChanged;
            waveForm.RangeChanged += (rangeA, rangeB) => { RangeChangedEvent?.Invoke(rangeA, rangeB); };
            waveForm.ViewRangeChanged += (rangeA, rangeB) => { ViewRangeChangedEvent?.Invoke(rangeA, rangeB); };
            waveForm.dataOutOfView += (sender, args) => { DataOutOfView?.Invoke(sender, args); };
            waveForm.Create(YAxisAlign);
            markDataMgr = new MarkDataManager();

            // Together these flags make the control paint itself, only within WM_PAINT, through an
            // off-screen buffer, which keeps frequent redraws from flickering.
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.DoubleBuffer, true);
            waveForm.ZoneTypeChanged += (s, args) => { ZoneTypeChanged?.Invoke(s, args); };
            waveForm.MarkActivated += (s, args) => { MarkActivated?.Invoke(s, args); };
            // The sender must be a MarkBase, or the cast throws. The stored copy is updated before
            // outside handlers run, so a handler that prints sees the new value.
            waveForm.MarkValueChanged += (s, args) =>
            {
                MarkBase mark = (MarkBase)s;
                markDataMgr.UpdateMark(mark, mark.DataNo, mark.Param);
                MarkValueChanged?.Invoke(s, args);
            };
            
            // Plain assignment here, unlike the += above, replaces any handler the wave form
            // already had for ContextActivated.
            waveForm.ContextActivated = (sender, args) =>
            {
                this.ContextActivated?.Invoke(sender, args);
            };
        }


        public void Destroy()
        {
            waveForm.Destroy();
        }
        public void SetCalcDBtoValueFunc(CalcDBtoValueFunc func)
        {
            this.func = func;
            waveForm.SetCalcDBtoValueFunc(func);
        }

        public void SetXAxisMinMax(double min, double max)
        {
            waveForm.SetXAxisMinMax(min, max);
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

        /// <summary>
        /// Places the mark at cursor A when that cursor is set (non-negative), otherwise at the
        /// newest data number. For example, with NextNo 500 and cursor A at -1, the mark goes to
        /// 499; with cursor A at 120, it goes to 120.
        /// </summary>
        public void AppendMark(int markNo, long group, string mark, bool flush = true)
        {
            long cursorA;
            long cursorB;
            long dataNo = dataProvider.NextNo - 1;

            waveForm.GetCursor(out cursorA, out cursorB);
            if (cursorA >= 0)
                dataNo = cursorA;

            AppendMark(markNo, group, dataNo, mark, flush);
        }

        /// <summary>
        /// The manager builds the MarkData record first, and the wave form then draws that same
        /// record, so the two stay matched; flush false lets a caller add many marks and redraw
        /// once.
        /// </summary>
        public void AppendMark(int markNo, long group, long dataNo, string mark, bool flush = true)
        {
            MarkData markData = markDataMgr.AppendMark(markNo, group, dataNo, mark);
            waveForm.AppendMark(markData, flush);
        }

        /// <summary>
        /// The manager drops the group's marks in start..end; the wave form drops all of them and
        /// gets back the ones the manager keeps, so later prints match the screen.
        /// </summary>
        public void DeleteMark(int group, long start, long end)
        {
            markDataMgr.DeleteMark(group, start, end);
            waveForm.DeleteMark(start, end);
            // Re-adding with flush false means the single Display call below redraws only once,
            // however many marks come back.
            foreach (var mark in markDataMgr.GetMark(start, end))
                waveForm.AppendMark(mark, false);
            waveForm.Display();
        }

        /// <summary>
        /// Both sides get the same data number and parameter, so prints taken later show the edited
        /// mark where the screen does.
        /// </summary>
        public void UpdateMark(MarkBase mark, long dataNo, string param)
        {
            markDataMgr.UpdateMark(mark, dataNo, param);
            waveForm.UpdateMark(mark, dataNo, param);
        }

        /// <summary>
        /// The manager removes the mark by its number, while the wave form removes it by the object
        /// itself.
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
        /// Display is called at once so the new zone shows without waiting for the next data
        /// update; SetLineWidth does the same.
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
        /// The first seven colours are passed without alpha, while the predict colour keeps its
        /// alpha through the four-argument PColor constructor; the same conversion is stored in the
        /// fields for later prints.
        /// </summary>
        public void SetColor(Color back, Color fore, Color grid, Color cursor, Color splitter, Color scroll, Color mark, Color predict)
        {
            waveForm.SetColor(
               new PColor(back.R, back.G, back.B),
               new PColor(fore.R, fore.G, fore.B),
               new PColor(grid.R, grid.G, grid.B),
               new PColor(cursor.R, cursor.G, cursor.B),
               new PColor(splitter.R, splitter.G, splitter.B),
               new PColor(scroll.R, scroll.G, scroll.B),
               new PColor(mark.R, mark.G, mark.B),
               new PColor(predict.A, predict.R, predict.G, predict.B)
               );

            backColor = new PColor(back.R, back.G, back.B);
            foreColor = new PColor(fore.R, fore.G, fore.B);
            gridColor = new PColor(grid.R, grid.G, grid.B);
            cursorColor = new PColor(cursor.R, cursor.G, cursor.B);
            splitterColor = new PColor(splitter.R, splitter.G, splitter.B);
            scrollColor = new PColor(scroll.R, scroll.G, scroll.B);
            markColor = new PColor(mark.R, mark.G, mark.B);
            predictColor = new PColor(predict.A, predict.R, predict.G, predict.B);
        }

        /// <summary>
        /// The size is also stored because the print paths draw with it, and PrintToImage2 scales
        /// it by its ratio.
        /// </summary>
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

        public void Reset()
        {
            waveForm.Reset();
        }

        public void SetMinScale(int scale)
        {
            waveForm.SetMinScale(scale);
        }

        public void SetMaxScale(int scale)
        {
            waveForm.SetMaxScale(scale);
        }

        public void ShowAlarm(bool show)
        {
            waveForm.ShowAlarm(show);
        }

        public void ShowCursorValue(bool visible)
        {
            waveForm.ShowCursorValue(visible);
        }

        /// <summary>
        /// Returns the wave form's data-per-line value, the same quantity the print paths write
        /// into a group's dataPerLine.
        /// </summary>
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

        public void GetViewRange(out long rangeA, out long rangeB)
        {
            waveForm.GetViewRange(out rangeA, out rangeB);
        }

        public void GetYAxisDisplayRange(int waveNo, out double yMin, out double yMax)
        {
            waveForm.GetYAxisDisplayRange(waveNo, out yMin, out yMax);
        }

        /// <summary>
        /// Renders either the span between the two cursors or all the data into a bitmap sized to
        /// the control times ratio. It briefly edits the shared display setting and writes the
        /// edited values back before returning.
        /// </summary>
        public Bitmap PrintToImage2(double ratio = 1.0)
        {
            long cursorA = -1L;
            long cursorB = -1L;
            waveForm.GetCursor(out cursorA, out cursorB);
            long startNo = dataProvider.OriginNo;
            long endNo = dataProvider.NextNo - 1;

            // The cursor span is used only when both cursors are set and differ, and the two are
            // ordered: cursors 300 and 120 give start 120 and end 300. Equal cursors fall back to
            // all data.
            if (cursorA >= 0 && cursorB >= 0 && cursorA != cursorB)
            {
                startNo = cursorA < cursorB ? cursorA : cursorB;
                endNo = cursorA < cursorB ? cursorB : cursorA;
            }
            
            DateTime time;
            dataProvider.GetTime(startNo, out time);
            // The print provider starts at startNo with the live provider's start time and
            // interval, and gets a fixed capacity; the loop below copies endNo - startNo + 1 scans
            // into it.
            IDataProvider printDataProvider = new MemDataProvider(dataProvider.Tags, startNo, time, dataProvider.Interval, 30000000, true, false);

            for (long dataNo = startNo; dataNo <= endNo; dataNo++)
            {
                byte[] dataBuf = dataProvider.GetScanData(dataNo);
                printDataProvider.AppendData(dataNo, dataBuf);
            }

            // The group's cursors and data per line are saved before the cursors are cleared, so
            // the print shows no cursor, and the code below writes all three back, leaving the
            // setting as it was.
            var originCA = dispSetting.groups[groupNo].cursorA;
            var originCB = dispSetting.groups[groupNo].cursorB;
            var originDPL = dispSetting.groups[groupNo].dataPerLine;
            dispSetting.groups[groupNo].cursorA = -1L;
            dispSetting.groups[groupNo].cursorB = -1L;

            // The pane size is the control size times ratio, truncated: an 800x600 control with
            // ratio 1.5 gives a 1200x900 pane.
            var printPane = PreparePrint((int)(Width * ratio), (int)(Height * ratio));

            WaveForm printWaveForm = new WaveForm(printPane);
            printWaveForm.Create(HorizontalAlignType.Left);
            // Uses the live colours, but the predict colour is a fixed half-transparent value
            // instead of the one stored by SetColor.
            printWaveForm.SetColor(backColor, foreColor, gridColor, cursorColor, splitterColor, scrollColor, markColor, new PColor(127, 127, 127, 127));
            printWaveForm.SetDrawingFontSize((int)(trendFontSize * ratio));
            printWaveForm.SetScrollbarSize((int)(trendScrollbarSize * ratio));
            printWaveForm.SetMaxScale(10000);
            printWaveForm.SetHistoryMode(true);
            printWaveForm.Setup(printDataProvider);
            // Receives the same dispSetting object, with the cursors cleared above, rather than a
            // clone.
            printWaveForm.UpdateSetting(dispSetting, groupNo, true);

            // Only marks between the printed start and end are added, so marks outside the span
            // are left out.
            List<MarkData> markList = markDataMgr.GetMark(startNo, endNo);
            foreach (var mark in markList)
            {
                printWaveForm.AppendMark(mark, false);
            }

            printWaveForm.UpdateData(false);
            printWaveForm.Arrange();
            // Auto-zoom ignores cursors here, so the zoom is based on the whole copied range.
            printWaveForm.AutoZoomXAxis(false);

            Bitmap bmp = base.PrintToImage(printPane);
            dispSetting.groups[groupNo].cursorA = originCA;
            dispSetting.groups[groupNo].cursorB = originCB;
            dispSetting.groups[groupNo].dataPerLine = originDPL;

            return bmp;
        }

        /// <summary>
        /// Prints all data, from OriginNo to NextNo - 1, through Print at scale 1. A width or
        /// height of zero or less turns both into 1200x720.
        /// </summary>
        public Bitmap PrintToImage(int bmWidth = 0, int bmHeight = 0)
        {
            if (bmWidth <= 0 || bmHeight <= 0)
            {
                bmWidth = 1200;
                bmHeight = 720;
            }

            Bitmap bmp = new Bitmap(bmWidth, bmHeight, PixelFormat.Format32bppArgb);
            using (Graphics gr = Graphics.FromImage(bmp))
            {
                gr.PageUnit = GraphicsUnit.Pixel;
                long startNo = dataProvider.OriginNo;
                long endNo = dataProvider.NextNo - 1;
                long pageEndDataNo;
                Print(gr, 1f, 1f, 0, 0, bmWidth, bmHeight, startNo, endNo, 0.0, out pageEndDataNo, true);
            }
            return bmp;
        }

        /// <summary>
        /// 범위 설정한 범위를 출력한다.
        /// </summary>
        public Bitmap PrintToRangeImage(int bmWidth = 0, int bmHeight = 0)
        {
            if (bmWidth <= 0 || bmHeight <= 0)
            {
                bmWidth = 1200;
                bmHeight = 720;
            }
            Bitmap bmp = new Bitmap(bmWidth, bmHeight, PixelFormat.Format32bppArgb);
            // Stores a 96 DPI resolution in the bitmap, whatever the screen's resolution is.
            bmp.SetResolution(96f, 96f);
            using (Graphics gr = Graphics.FromImage(bmp))
            {
                gr.PageUnit = GraphicsUnit.Pixel;

                // The span comes from the group's stored cursors. Unset or equal cursors mean all
                // data; otherwise the pair is ordered and clamped to the stored data. For example,
                // with OriginNo 100, NextNo 1000 and cursors 1200 and 50, the range becomes
                // 50..1200 and then 100..999.
                long rangeA = dispSetting.groups[groupNo].cursorA;
                long rangeB = dispSetting.groups[groupNo].cursorB;

                if (rangeA < 0 || rangeB < 0 || rangeA == rangeB)
                {
                    rangeA = dataProvider.OriginNo;
                    rangeB = dataProvider.NextNo - 1;
                }
                else
                {
                    // 뒤집어져 있으면 방향을 변경.
                    if (rangeA > rangeB)
                    {
                        long rangeC = rangeA;
                        rangeA = rangeB;
                        rangeB = rangeC;
                    }
                    if (rangeA < dataProvider.OriginNo)
                        rangeA = dataProvider.OriginNo;
                    if (rangeB > dataProvider.NextNo - 1)
                        rangeB = dataProvider.NextNo - 1;
                }
                long pageEndDataNo;
                // gridTime 0 makes PrintRange choose its own data per line, so the chosen range is
                // fitted to the bitmap.
                PrintRange(gr, 1f, 1f, 0, 0, bmWidth, bmHeight, rangeA, rangeB, 0.0, out pageEndDataNo, true);
            }
            return bmp;
        }

        /// <summary>
        /// Works on a clone, so the live setting is left alone. Cursors are cleared and the view
        /// start is reset on the clone. A positive gridTime fixes the data per line; otherwise a
        /// fitting value is searched after the first layout. pageEndDataNo reports the last data
        /// number the page can hold.
        /// </summary>
        public void PrintRange(Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo, double gridTime, out long pageEndDataNo, bool printOut = true)
        {
            DisplaySetting setting = DisplaySetting.Clone(dispSetting, true);
            setting.groups[groupNo].cursorA = -1L;
            setting.groups[groupNo].cursorB = -1L;
            setting.groups[groupNo].viewStartDataNo = 0;

            if (gridTime > 0.0)
            {
                setting.groups[groupNo].dataPerLine = CalcPrintDataPerLine(xScale, gridTime, dataProvider.Interval);
            }
            else
            {
                // Only a starting value: the gridTime <= 0 branch below replaces it once the
                // layout exists.
                setting.groups[groupNo].dataPerLine = 1;
            }

            DateTime time;
            dataProvider.GetTime(startNo, out time);
            bool dataStatusEx = dataProvider.GetChannel(0).DataStatusExist;
            // The print provider starts at startNo and is sized by the live provider's DataNum; it
            // gets data only if printOut is true.
            IDataProvider printDataProvider = new MemDataProvider(dataProvider.Tags, startNo, time, dataProvider.Interval, dataProvider.DataNum, dataStatusEx, false);
            // Page geometry is the logical rectangle times the scale factors: a width of 1200 with
            // xScale 0.5 gives 600.
            int pageX = (int)(x * xScale);
            int pageY = (int)(y * yScale);
            int pageWidth = (int)(width * xScale);
            int pageHeight = (int)(height * yScale);
            GraphPane printPane = new GraphPane(pageX, pageY, pageWidth, pageHeight, 0, FillMode.StretchFill, PColor.Black, PColor.LightGray, null, true);
            WaveForm printWaveForm = new WaveForm(printPane);
            printWaveForm.Width = pageWidth;
            printWaveForm.Height = pageHeight;
            printWaveForm.Create(HorizontalAlignType.Left);
            // Fixed print colours are used here, not the ones stored by SetColor.
            printWaveForm.SetColor(new PColor(255, 255, 255), new PColor(34, 34, 34), new PColor(160, 160, 160), new PColor(0, 0, 255), new PColor(136, 136, 136), new PColor(170, 170, 170), new PColor(255, 102, 0), new PColor(127, 127, 127, 127));
            printWaveForm.SetDrawingFontSize(trendFontSize);
            // A size of 0 keeps the print free of scrollbar space.
            printWaveForm.SetScrollbarSize(0);
            printWaveForm.SetMaxScale(1000000);
            printWaveForm.SetHistoryMode(true);
            printWaveForm.Setup(printDataProvider);
            printWaveForm.SetScale(false, xScale, yScale);
            printWaveForm.UpdateSetting(setting, groupNo, false);
            printWaveForm.SetActiveWaveNo(waveForm.GetActiveWaveNo());
            printWaveForm.Arrange();

            if (gridTime <= 0.0)
            {
                // Runs after the first Arrange because the search asks the laid-out wave form for
                // its view capacity. The second UpdateSetting and Arrange then apply the chosen
                // data per line.
                setting.groups[groupNo].dataPerLine = CalcSuitalbeDataPerLine(printWaveForm, dataProvider, startNo, endNo, xScale);
                printWaveForm.UpdateSetting(setting, groupNo, false);
                printWaveForm.SetActiveWaveNo(waveForm.GetActiveWaveNo());
                printWaveForm.Arrange();
            }

            long viewA, viewB;
            // viewB is the end of the view capacity at this data per line. The page ends at the
            // smaller of startNo + viewB and endNo: with start 100, end 400 and viewB 250, the
            // page ends at 350; with viewB 500, it ends at 400.
            printWaveForm.GetViewRangeCapacity(setting.groups[groupNo].dataPerLine, out viewA, out viewB);
            // 출력 영역이 타겟 범위보다 넓을 수 있음.
            if (startNo + viewB > endNo)
                pageEndDataNo = endNo;
            else
                pageEndDataNo = startNo + viewB;

            if (printOut)
            {
                // 출력 영역이 타겟 범위보다 넓은 경우 타겟 범위에 맞추어 그릴 수 있도록 줌을 선행하여야 한다.
                if (gridTime <= 0.0)
                {
                    // 줌률 = (출력 영역 / 타겟 범위)
                    long actualRange = viewB - viewA + 1;
                    long targetRange = endNo - startNo + 1;
                    double zoomRatio = (actualRange * 1.0) / targetRange;
                    printWaveForm.SetTrendGridZoom(printWaveForm.GetTrendGridZoom() * zoomRatio);
                }

                // Data is copied only after the zoom is set, and only up to the page end, so scans
                // beyond one page are not loaded.
                for (long dataNo = startNo; dataNo <= pageEndDataNo; dataNo++)
                {
                    byte[] dataBuf = dataProvider.GetScanData(dataNo);
                    printDataProvider.AppendData(dataNo, dataBuf);
                }

                // All stored marks are added here, whatever the printed range is.
                List<MarkData> markList = markDataMgr.GetMark(0L, long.MaxValue);
                foreach (var mark in markList)
                {
                    printWaveForm.AppendMark(mark, false);
                }

                // Uses the base overload that draws a pane onto the given Graphics.
                Print(printPane, gr);
            }
        }

        /// <summary>
        /// Like PrintRange, but it keeps the clone's cursors and data per line, uses a FreqWaveForm
        /// with the stored conversion delegate, and always reports endNo as the page end. The page
        /// is first shrunk by 20 in width and 32 in height, then scaled: 1200x720 at scale 1
        /// becomes 1180x688.
        /// </summary>
        public void Print(Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo, double gridTime, out long pageEndDataNo, bool printOut = true)
        {
            DisplaySetting setting = DisplaySetting.Clone(dispSetting, true);
            DateTime time;
            dataProvider.GetTime(startNo, out time);
            bool dataStatusEx = dataProvider.GetChannel(0).DataStatusExist;
            IDataProvider printDataProvider = new MemDataProvider(dataProvider.Tags, startNo, time, dataProvider.Interval, dataProvider.DataNum, dataStatusEx, false);
            int pageX = (int)(x * xScale);
            int pageY = (int)(y * yScale);
            int pageWidth = (int)((width - 20) * xScale);
            int pageHeight = (int)((height - 32) * yScale);
            GraphPane printPane = new GraphPane(pageX, pageY, pageWidth, pageHeight, 0, FillMode.StretchFill, PColor.Black, PColor.LightGray, null, true);
            FreqWaveForm printWaveForm = new FreqWaveForm(printPane, HorizontalAlignType.Left);
            printWaveForm.Width = pageWidth;
            printWaveForm.Height = pageHeight;
            printWaveForm.Create(HorizontalAlignType.Left);
            printWaveForm.SetCalcDBtoValueFunc(this.func);
            // Background, splitter and scroll colours are fixed, while the foreground, grid,
            // cursor and mark colours are taken from the last SetColor call.
            printWaveForm.SetColor(new PColor(255, 255, 255), foreColor, gridColor, cursorColor, new PColor(255, 255, 255), new PColor(255, 255, 255), markColor, new PColor(127, 127, 127, 127));
            printWaveForm.SetDrawingFontSize(trendFontSize);
            printWaveForm.SetScrollbarSize(0);
            printWaveForm.SetMaxScale(10000);
            printWaveForm.SetHistoryMode(true);
            printWaveForm.Setup(printDataProvider);
            printWaveForm.SetScale(true, xScale, yScale);
            printWaveForm.UpdateSetting(setting, groupNo, true);

            List<MarkData> markList = markDataMgr.GetMark(0L, long.MaxValue);
            foreach (var mark in markList)
            {
                printWaveForm.AppendMark(mark, false);
            }

            printWaveForm.SetActiveWaveNo(waveForm.GetActiveWaveNo());
            printWaveForm.Arrange();
            pageEndDataNo = endNo;
            if (printOut)
            {
                for (long dataNo = startNo; dataNo <= pageEndDataNo; dataNo++)
                {
                    byte[] dataBuf = dataProvider.GetScanData(dataNo);
                    printDataProvider.AppendData(dataNo, dataBuf);
                }

                Print(printPane, gr);
            }
        }

        public void OnCursorChanged(long cursorA, long cursorB)
        {
            if (CursorChangedEvent != null)
                CursorChangedEvent(cursorA, cursorB);
        }

        public void OnCursorValueChanged(long cursorA, long cursorB)
        {
            if (CursorValueChangedEvent != null)
                CursorValueChangedEvent(cursorA, cursorB);
        }

        /// <summary>
        /// Pause raises PauseOnEvent and any other mode raises PauseOffEvent;
        /// UpdateModeChangedEvent then fires for every mode, after the pause event.
        /// </summary>
        public void OnUpdateModeChanged(UpdateMode newMode)
        {
            if (newMode == UpdateMode.Pause)
            {
                if (PauseOnEvent != null)
                    PauseOnEvent(this, null);
            }
            else
            {
                if (PauseOffEvent != null)
                    PauseOffEvent(this, null);
            }

            if (UpdateModeChangedEvent != null)
                UpdateModeChangedEvent(newMode);
        }

        /// <summary>
        /// The provider is attached before the setting is applied to the wave form. Marks are
        /// cleared on both sides so marks from an earlier provider are not carried over.
        /// dispSetting is kept as the caller's object, not a copy, so PrintToImage2's temporary
        /// edits reach that object until it writes the values back.
        /// </summary>
        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            this.dataProvider = dataProvider;
            SetWaveFormScale();
            waveForm.Setup(dataProvider);
            waveForm.UpdateSetting(displaySetting, groupNo, true);
            waveForm.DeleteMark(0L, long.MaxValue);
            markDataMgr.DeleteAll();
            this.groupNo = groupNo;
            dispSetting = displaySetting;
        }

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

        public void AutoZoomXAxis()
        {
            waveForm.AutoZoomXAxis(true);
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
            waveForm.UpdateSetting(setting, groupNo, flush);
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            waveForm.UpdateCursor(cursorA, cursorB);
        }

        public void SetUpdateMode(UpdateMode mode)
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

        public void SetActiveWaveNo(int waveNo)
        {
            waveForm.SetActiveWaveNo(waveNo);
            waveForm.Display();
        }

        public void Display()
        {
            waveForm.Display();
        }

        /// <summary>
        /// Derives scale factors from the screen DPI against 96: at 144 DPI both factors are 1.5.
        /// </summary>
        private void SetWaveFormScale()
        {
            using (var gr = this.CreateGraphics())
            {
                double dpi = gr.DpiX / 96d;
                double sdip = gr.DpiY / 96d;
                waveForm.SetScale(false, dpi, sdip);
            }
        }

        /// <summary>
        /// Takes the number of samples in one grid step, rounded up, and divides it by a grid width
        /// of 100 times xScale. For example, xScale 1, gridTime 10 and an interval of 0.01 give
        /// 1000 samples over 100, so a scale of 10 and a result of 10.
        /// </summary>
        private int CalcPrintDataPerLine(double xScale, double gridTime, double interval)
        {
            int width = (int)(100.0 * xScale);
            double scale = (int)Math.Ceiling(gridTime / dataProvider.Interval) / (width * 1.0);
            int ret = 1;
            if (scale > 1.0)
            {
                ret = (int)Math.Ceiling(scale);
            }
            else
            {
                ret = (int)Math.Ceiling(1.0 / (-scale));
            }
            return ret;
        }

        /// <summary>
        /// Tries the grid times in increasing order and stops at the first whose data per line
        /// gives a view capacity covering the whole target range. If none covers it, the value from
        /// the last entry is returned. Example: for a target of 300 samples, with capacities of 200
        /// and then 400, the second entry is chosen.
        /// </summary>
        private int CalcSuitalbeDataPerLine(WaveForm waveForm, IDataProvider provider, long startNo, long endNo, double xScale)
        {
            double[] gridTimeTable = { 0.1, 0.2, 0.5, 1.0, 2.0, 5.0, 10.0, 20.0, 30.0, 60.0, 120.0, 300.0, 600.0, 1200.0, 1800.0, 3600.0, 7200.0, 10800.0, 14400.0, 21600.0, 28800.0, 43200.0, 86400.0, 172800.0, 259200.0, 432000.0, 864000.0, 1728000.0, 2592000.0 };
            int target = (int)(endNo - startNo + 1);
            int dataPerLine = 1;
            foreach (double gridTime in gridTimeTable)
            {
                dataPerLine = CalcPrintDataPerLine(xScale, gridTime, provider.Interval);
                long printStartNo, printEndNo;
                waveForm.GetViewRangeCapacity(dataPerLine, out printStartNo, out printEndNo);
                long viewSize = printEndNo - printStartNo + 1;

                if (viewSize >= target)
                    break;
            }
            return dataPerLine;
        }
    }
}

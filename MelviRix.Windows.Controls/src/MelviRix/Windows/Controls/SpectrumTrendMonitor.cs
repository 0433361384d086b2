/*
 * Shows a spectrum trend graph in a WinForms control by wrapping a SpectrumWaveForm.
 * CreateWaveForm builds the wave form from a WSpectrumTrendDataModel and relays its cursor, range,
 * update-mode, zone, mark and context events outward. Setup or ReSetup then binds a data provider
 * and display setting. Marks are kept in step across the mark manager, the wave form, the display
 * setting and the data model, and each mark method touches its own subset of these. Printing
 * renders a separate wave form over an in-memory copy of the chosen data range. Most members go
 * through waveForm, so CreateWaveForm must run first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Platform;
using MelviRix.Data.Provider;
using System.Windows.Forms;

namespace MelviRix.Windows.Controls
{
    public class SpectrumTrendMonitor : GraphControl, IMonitor
    {
        /// <summary>
        /// Model passed to CreateWaveForm. It supplies the frequency range, the phase selection
        /// read by SetFreqFnd, and the marks that DeleteMark(MarkBase) removes; SetCursorExtType
        /// and ChangeFreqUnit write to it.
        /// </summary>
        WSpectrumTrendDataModel dataModel;
        // Mark Support
        private SpectrumMarkDataManager markDataMgr;
        public EventHandler PauseOnEvent;
        public EventHandler PauseOffEvent;
        public CursorChangedHandler CursorChangedEvent;
        public CursorChangedHandler CursorValueChangedEvent;
        public RangeChangedHandler RangeChangedEvent;
        public RangeChangedHandler ViewRangeChangedEvent;
        public EventHandler DataOutOfView;
        public UpdateModeChangedHander UpdateModeChangedEvent;

        /// <summary>
        /// Reads false while no wave form exists, and a value set before CreateWaveForm is dropped
        /// rather than kept for later.
        /// </summary>
        public bool IsHistoryWave
        {
            get {
                bool ishistory = false;
                if (waveForm != null)
                {
                    ishistory = waveForm.IsHistoryWave;
                }
                return ishistory;
            }
            set {
                if (waveForm != null)
                {
                    waveForm.SetHistoryMode(value);
                }
            } 
        }

        public EventHandler ZoneTypeChanged;
        public EventHandler MarkActivated;
        public EventHandler MarkValueChanged;

        /// <summary>
        /// Colours as last passed to SetColor or SetCursorColor, kept so the print paths can draw a
        /// second wave form with the same scheme.
        /// </summary>
        PColor backColor;
        PColor foreColor;
        PColor gridColor;
        PColor cursorColor;
        PColor cursorBColor;
        PColor splitterColor;
        PColor scrollColor;
        PColor markColor;

        public HorizontalAlignType YAxisAlign { get; set; }
        /// <summary>
        /// Start of the frequency axis. It is passed to waveForm.Setup, so it must be set, from the
        /// data model or from ReSetup's aValue, before the provider is bound.
        /// </summary>
        public double StartX { get; set; }
        public double EndX { get; set; }

        IDataProvider dataProvider;
        SpectrumWaveForm waveForm;
        DisplaySetting dispSetting;
        /// <summary>
        /// Index of the display-setting group this control draws. AppendSpectrumMark also uses it
        /// as a bit position to filter marks.
        /// </summary>
        int groupNo;

        private string defaultMark = "Mark";
        /// <summary>
        /// Font and scrollbar sizes are stored as well as applied, so print output matches the
        /// screen; PrintToImage2 multiplies them by its ratio.
        /// </summary>
        private int trendFontSize = 12;
        private int trendScrollbarSize = 16;

        public SpectrumTrendMonitor(HorizontalAlignType yAxisAlign)
        {
            YAxisAlign = yAxisAlign;
        }
        public double GetTrendGridZoom()
        {
            return waveForm.GetTrendGridZoom();
        }
        /// <summary>
        /// Must be called before any other member that uses waveForm. Handlers are attached before
        /// waveForm.Create, so events raised while it builds itself are already relayed.
        /// ContextActivated is assigned rather than added, so it replaces any handler already on
        /// the wave form.
        /// </summary>
        public void CreateWaveForm(WSpectrumTrendDataModel setting)
        {
            dataModel = setting;
            StartX = dataModel.FreqStart;
            EndX = dataModel.FreqEnd;

            waveForm = new SpectrumWaveForm(pane,YAxisAlign);

            waveForm.SetDataModel(setting);

            waveForm.updateModeChanged += OnUpdateModeChanged;
            waveForm.CursorChanged += OnCursorChanged;
            waveForm.CursorValueChanged += OnCursorValueChanged;
            waveForm.RangeChanged += (rangeA, rangeB) =>
            {
                if (RangeChangedEvent != null)
                    RangeChangedEvent(rangeA, rangeB);
            };
            waveForm.ViewRangeChanged += (rangeA, rangeB) =>
            {
                if (ViewRangeChangedEvent != null)
                    ViewRangeChangedEvent(rangeA, rangeB);
            };
            waveForm.dataOutOfView += (s, args) =>
            {
                if (DataOutOfView != null)
                    DataOutOfView(s, args);
            };

            waveForm.Create(YAxisAlign);
            markDataMgr = new SpectrumMarkDataManager();
            // Turning on user painting and double buffering stops the graph from flickering when
            // it is redrawn.
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.DoubleBuffer, true);

            waveForm.ZoneTypeChanged += (s, args) =>
            {
                if (ZoneTypeChanged != null)
                    ZoneTypeChanged(s, args);
            };

            waveForm.MarkActivated += (s, args) =>
            {
                if (MarkActivated != null)
                    MarkActivated(s, args);
            };

            waveForm.MarkValueChanged += (s, args) =>
            {
                if (MarkValueChanged != null)
                    MarkValueChanged(s, args);
            };

            waveForm.ContextActivated = (sender, args) =>
            {
                if (ContextActivated != null)
                    ContextActivated(sender, args);
            };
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

        /// <summary>
        /// Places the mark at cursor A when that cursor is set (not negative), otherwise at the
        /// newest data number. For example, with NextNo 500 and no cursor the mark goes on 499;
        /// with cursor A at 120 it goes on 120.
        /// </summary>
        public void AppendMark(int markNo, long group, string mark, bool flush = true)
        {
            long dataNo = dataProvider.NextNo - 1;
            long cursorA, cursorB;

            waveForm.GetCursor(out cursorA, out cursorB);

            if (cursorA >= 0)
                dataNo = cursorA;

            AppendMark(markNo, group, dataNo, mark, flush);
        }

        /// <summary>
        /// Works out the mark type from its label. Thd, Thf and Tif must match exactly, while Fund,
        /// Even, Odd, Side and Power only need to be a prefix, so "Fund3" becomes Fund but "Thd2"
        /// stays Custom. Checks run in order and the first hit wins; any other label is Custom.
        /// </summary>
        public void AppendMark(int markNo, long group, long dataNo, string mark, bool flush = true)
        {
            SpectrumMarkTypes type = SpectrumMarkTypes.Custom;
            if (mark.Equals(SpectrumMarkTypes.Thd.ToString()))
                type = SpectrumMarkTypes.Thd;
            else if (mark.Equals(SpectrumMarkTypes.Thf.ToString()))
                type = SpectrumMarkTypes.Thf;
            else if (mark.Equals(SpectrumMarkTypes.Tif.ToString()))
                type = SpectrumMarkTypes.Tif;
            else if (mark.StartsWith(SpectrumMarkTypes.Fund.ToString()))
                type = SpectrumMarkTypes.Fund;
            else if (mark.StartsWith(SpectrumMarkTypes.Even.ToString()))
                type = SpectrumMarkTypes.Even;
            else if (mark.StartsWith(SpectrumMarkTypes.Odd.ToString()))
                type = SpectrumMarkTypes.Odd;
            else if (mark.StartsWith(SpectrumMarkTypes.Side.ToString()))
                type = SpectrumMarkTypes.Side;
            else if (mark.StartsWith(SpectrumMarkTypes.Power.ToString()))
                type = SpectrumMarkTypes.Power;

            AppendSpectrumMark(type, markNo, group, dataNo, mark, flush);
        }

        public void AppendSpectrumMark(SpectrumMarkTypes type, int markNo, long group, long dataNo, string mark, bool flush = true)
        {
            // The group argument is a bit mask and must equal exactly the bit for this control's
            // group. With groupNo 2 only group 4 passes; a mask such as 5 that also holds other
            // bits is ignored without any message.
            if ((1L<<groupNo) == group)
            {
                MarkData markData = null;
                if (type == SpectrumMarkTypes.Custom)
                    markData = markDataMgr.AppendMark(markNo, group, dataNo, mark);
                else
                    markData = markDataMgr.AppendSpectrumMark(type, markNo, group, dataNo, mark);
                // The manager creates the MarkData, and that same object is given to the wave
                // form, so both refer to one record.
                waveForm.AppendMark(markData, flush);
            }
        }

        /// <summary>
        /// Only the manager delete is limited to the group; the wave form clears every mark between
        /// start and end. The marks the manager still holds in that range are then added back
        /// unflushed, and one Display call redraws them all.
        /// </summary>
        public void DeleteMark(int group, long start, long end)
        {
            markDataMgr.DeleteMark(group, start, end);
            waveForm.DeleteMark(start, end);
            foreach (var mark in markDataMgr.GetMark(start, end))
                waveForm.AppendMark(mark, false);
            waveForm.Display();
        }

        public void UpdateMark(MarkBase mark, long dataNo, string param)
        {
            markDataMgr.UpdateMark(mark, dataNo, param);
            waveForm.UpdateMark(mark, dataNo, param);
        }

        public void UpdateMark(MarkData markData)
        {
            markDataMgr.UpdateMark(markData);
            waveForm.UpdateMark(markData);
        }

        /// <summary>
        /// Removes the mark from all four stores: the display setting, the data model, the manager
        /// and the wave form.
        /// </summary>
        public void DeleteMark(MarkBase mark)
        {
            dispSetting.DeleteMark(mark.GetDataMark());
            dataModel.DeleteMark(mark.GetDataMark());
            markDataMgr.DeleteMark(mark.MarkNo);
            waveForm.DeleteMark(mark);
        }

        /// <summary>
        /// Unlike DeleteMark(MarkBase), this leaves the mark in the data model, so it is gone from
        /// the display setting, manager and wave form but still held by the model.
        /// </summary>
        public void HideMark(int markNo)
        {
            DataMark dm = dispSetting.GetMark(markNo);
            dispSetting.DeleteMark(dm);
            markDataMgr.DeleteMark(markNo);
            waveForm.DeleteMark(markNo, true);
        }

        /// <summary>
        /// Mark numbers are read before DeleteMarksByType runs, because afterwards the manager no
        /// longer knows them. Those numbers are then used to remove the matching entries from the
        /// display setting's dataMarks.
        /// </summary>
        public void DeleteSpectrumMarkByTypes(SpectrumMarkTypes type)
        {
            waveForm.DeleteSpectrumMarkByTypes(type);
            List<int> markNoList = markDataMgr.GetMarksNoByType(type);
            markDataMgr.DeleteMarksByType(type);
            foreach (int markNo in markNoList)
            {
                if (dispSetting.dataMarks.ContainsKey(markNo))
                    dispSetting.dataMarks.Remove(markNo);
            }
        }

        public void ResetMarks()
        {
            waveForm.ResetMarks();
            markDataMgr.DeleteAll();
        }

        public void SetDefaultMark(string mark)
        {
            defaultMark = mark;
        }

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

        public void ChangeSize()
        {
            waveForm.ChangeSize();
        }

        public int FullXAxis(bool useCursor = false)
        {
            return waveForm.FullXAxis(useCursor);
        }

        public int AutoZoomXAxis(bool useCursor = true)
        {
            return waveForm.AutoZoomXAxis(useCursor);
        }

        public void HideCursor()
        {
            waveForm.HideCursor();
        }

        public void HideCursorA()
        {
            waveForm.HideCursorA();
        }

        public void HideCursorB()
        {
            waveForm.HideCursorB();
        }

        /// <summary>
        /// The first eight colours are converted without their alpha channel. Cursor B's colour
        /// reaches the wave form only through SetCursorColor. The wave colour keeps its alpha, but
        /// is applied only once a display setting exists, and always to wave 0 of group 0, whatever
        /// groupNo is.
        /// </summary>
        public void SetColor(Color back, Color fore, Color grid, Color cursorA, Color cursorB, Color splitter, Color scroll, Color mark, Color wave)
        {
            backColor = new PColor(back.R, back.G, back.B);
            foreColor = new PColor(fore.R, fore.G, fore.B);
            gridColor = new PColor(grid.R, grid.G, grid.B);
            cursorColor = new PColor(cursorA.R, cursorA.G, cursorA.B);
            cursorBColor = new PColor(cursorB.R, cursorB.G, cursorB.B);
            splitterColor = new PColor(splitter.R, splitter.G, splitter.B);
            scrollColor = new PColor(scroll.R, scroll.G, scroll.B);
            markColor = new PColor(mark.R, mark.G, mark.B);

            waveForm.SetColor(backColor, foreColor, gridColor, cursorColor, splitterColor, scrollColor, markColor, new PColor(127, 127, 127, 127));
            waveForm.SetCursorColor(cursorColor, cursorBColor);
            waveForm.Display();

            if (dispSetting != null)
            {
                dispSetting.groups[0].waves[0].color = new ColorValue(wave.A, wave.R, wave.G, wave.B);
                waveForm.SetWaveColor(dispSetting.groups[0].waves[0].color, 0);
            }
        }

        /// <summary>
        /// The stored cursor colours change only when the wave form accepts the new pair, so the
        /// print paths never use a pair it rejected.
        /// </summary>
        public bool SetCursorColor(PColor colorA, PColor colorB)
        {
            bool ret = waveForm.SetCursorColor(colorA, colorB);
            if(ret)
            {
                cursorColor = colorA;
                cursorBColor = colorB;
            }
            return ret;
        }

        public void SetCursorExtType(CursorExtType cursorType, int harmCnt, int sideCnt)
        {
            dataModel.CursorType = cursorType;
            waveForm.SetCursorExtType(cursorType, harmCnt, sideCnt);
        }

        /// <summary>
        /// Chooses which fundamental frequency to use from the phase display type. Auto, 3P3E and
        /// 3P4E use index 0, 1P2E_U uses 1 and 1P2E_I uses 2; any other value keeps 0. So freq
        /// needs at least idx + 1 entries.
        /// </summary>
        public void SetFreqFnd(double[] freq)
        {
            int idx = 0;
            switch(dataModel.PhaseShow)
            {
                case PhaseCompareType._AUTO:
                case PhaseCompareType._3P3E:
                case PhaseCompareType._3P4E:
                    idx = 0;
                    break;
                case PhaseCompareType._1P2E_U:
                    idx = 1;
                    break;
                case PhaseCompareType._1P2E_I:
                    idx = 2;
                    break;
            }
            waveForm.SetFreqFnd(freq[idx]);
        }

        public void ShowHarmonics(bool isShow)
        {
            waveForm.ShowHarmonics(isShow);
        }

        public void SetFontSize(int fontSize)
        {
            waveForm.SetDrawingFontSize(fontSize);
            this.trendFontSize = fontSize;
        }

        public void SetScrollbarSize(int size = 16)
        {
            waveForm.SetScrollbarSize(size);
            this.trendScrollbarSize = size;
        }

        public void GetCursor(out long cursorA, out long cursorB)
        {
            waveForm.GetCursor(out cursorA, out cursorB);
        }

        public void GetCursorAValue(out double x, out double y)
        {
            waveForm.GetCursorAValue(out x, out y);
        }

        

        public void Reset()
        {
            waveForm.Reset();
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
        /// Returns the wave form's data-per-line setting, which is what this control calls its
        /// scale.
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
        /// Prints the range between the two cursors in either order, or all available data when a
        /// cursor is unset or both are equal. Data is copied one scan at a time into a
        /// MemDataProvider so the print wave form cannot change the live provider. Width, height,
        /// font and scrollbar are multiplied by ratio.
        /// </summary>
        public Bitmap PrintToImage2(double ratio = 1.0)
        {
            long cursorA = -1, cursorB = -1;
            waveForm.GetCursor(out cursorA, out cursorB);
            long startNo = dataProvider.OriginNo;
            long endNo = dataProvider.NextNo - 1;
            if (cursorA >= 0 && cursorB >= 0 && cursorA != cursorB)
            {
                startNo = cursorA < cursorB ? cursorA : cursorB;
                endNo = cursorA < cursorB ? cursorB : cursorA;
            }

            DateTime startTime;
            dataProvider.GetTime(startNo, out startTime);
            IDataProvider rangeDataProvider = new MemDataProvider(dataProvider.Tags, startNo, startTime, dataProvider.Interval, 30000000, true, false);
            for (long i = startNo; i <= endNo; i++)
            {
                byte[] data = dataProvider.GetScanData(i);
                rangeDataProvider.AppendData(i, data);
            }

            // The shared display setting is changed in place here, clearing the cursors so they
            // are not drawn. The old cursors and data-per-line are saved first and restored after
            // rendering, so the screen view comes back as it was.
            long cursorAPrev = dispSetting.groups[groupNo].cursorA;
            long cursorBPrev = dispSetting.groups[groupNo].cursorB;
            int dataPerLinePrev = dispSetting.groups[groupNo].dataPerLine;
            dispSetting.groups[groupNo].cursorA = -1;
            dispSetting.groups[groupNo].cursorB = -1;
            GraphPane gPane = PreparePrint((int)(this.Width * ratio), (int)(this.Height * ratio));
            WaveForm wForm = new WaveForm(gPane);
            wForm.Create(HorizontalAlignType._RIGHT);
            wForm.SetColor(backColor, foreColor, gridColor, cursorColor, splitterColor, scrollColor, markColor, new PColor(127, 127, 127, 127));
            wForm.SetDrawingFontSize((int)(this.trendFontSize * ratio));
            wForm.SetScrollbarSize((int)(this.trendScrollbarSize * ratio));
            wForm.SetMaxScale(10000);
            wForm.SetHistoryMode(true);
            wForm.Setup(rangeDataProvider);

            wForm.UpdateSetting(dispSetting, groupNo, true);
            foreach (MarkData md in markDataMgr.GetMark(startNo, endNo))
            {
                wForm.AppendMark(md, false);
            }
            wForm.UpdateData(false);
            wForm.Arrange();
            // The print form is auto-zoomed on the whole copied range (useCursor false), so the
            // copy fills the image width.
            wForm.AutoZoomXAxis(false);

            Bitmap printImage = base.PrintToImage(gPane);

            dispSetting.groups[groupNo].cursorA = cursorAPrev;
            dispSetting.groups[groupNo].cursorB = cursorBPrev;
            dispSetting.groups[groupNo].dataPerLine = dataPerLinePrev;

            return printImage;
        }

        /// <summary>
        /// A missing size, meaning either side zero or less, gives a 1200 by 720 image. The range
        /// comes from the group's stored cursors: they are swapped if reversed and clamped to the
        /// available data numbers. For example, cursors 900 and 100 with OriginNo 200 print 200 to
        /// 900 when NextNo is above 900. Passing gridTime 0 lets Print choose the data per line
        /// itself.
        /// </summary>
        public Bitmap PrintToImage(int bmWidth = 0, int bmHeight = 0)
        {
            if (bmWidth <= 0 || bmHeight <= 0)
            {
                bmWidth = 1200;
                bmHeight = 720;
            }
            Bitmap bitmap = new Bitmap(bmWidth, bmHeight, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                long startNo = dispSetting.groups[groupNo].cursorA;
                long endNo = dispSetting.groups[groupNo].cursorB;
                if (startNo < 0 || endNo < 0 || startNo == endNo)
                {
                    startNo = dataProvider.OriginNo;
                    endNo = dataProvider.NextNo - 1;
                }
                else
                {
                    if (startNo > endNo)
                    {
                        long temp = startNo;
                        startNo = endNo;
                        endNo = temp;
                    }
                    if (startNo < dataProvider.OriginNo)
                        startNo = dataProvider.OriginNo;
                    if (endNo > dataProvider.NextNo - 1)
                        endNo = dataProvider.NextNo - 1;
                }
                long pageEndDataNo;
                Print(g, 1.0f, 1.0f, 0, 0, bmWidth, bmHeight, startNo, endNo, 0, out pageEndDataNo);
            }

            return bitmap;
        }

        /// <param name="printOut">false: just to calculate page size</param>
        public void Print(Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo,double gridTime,out long pageEndDataNo, bool printOut = true)
        {
            // Printing changes a clone, not the shared display setting. Cursors are cleared and
            // the view is moved to its start so the page begins at the first copied scan.
            DisplaySetting printSetting = DisplaySetting.Clone(dispSetting, true);
            printSetting.groups[groupNo].cursorA = -1;
            printSetting.groups[groupNo].cursorB = -1;
            printSetting.groups[groupNo].viewStartDataNo = 0;

            if (gridTime > 0)
                printSetting.groups[groupNo].dataPerLine = CalcPrintDataPerLine(xScale, gridTime, dataProvider.Interval);
            else
                printSetting.groups[groupNo].dataPerLine = 1;

            DateTime dataStartTime;
            dataProvider.GetTime(startNo, out dataStartTime);
            bool dataStatusExist = dataProvider.GetChannel(0).DataStatusExist;
            // The in-memory provider starts empty here. Scans are copied only when printOut is
            // true, and only up to the page end, so a call that just measures the page copies
            // nothing.
            IDataProvider rangeDataProvider = new MemDataProvider(dataProvider.Tags, startNo, dataStartTime, dataProvider.Interval, dataProvider.DataNum, dataStatusExist, false);
            int x0 = (int)(x * xScale);
            int y0 = (int)(y * yScale);
            // The pane is made 20 units narrower and 32 units shorter than the given area before
            // scaling, which leaves a margin around the graph.
            int w = (int)((width - 20) * xScale);
            int h = (int)((height - 32) * yScale);
            GraphPane gPane = new GraphPane(x0, y0, w, h);
            // The spectrum's waveform, as on screen: frequency axis from StartX, the model's unit.
            SpectrumWaveForm wForm = new SpectrumWaveForm(gPane, YAxisAlign);
            wForm.SetDataModel(dataModel);
            wForm.Width = w;
            wForm.Height = h;
            wForm.Create(HorizontalAlignType._RIGHT);
            PColor printBack = new PColor(255, 255, 255);
            // A white background, with splitter and scroll areas also white, and no scrollbar,
            // keep the printed page free of on-screen controls.
            wForm.SetColor(printBack, foreColor, gridColor, cursorColor, printBack, printBack, markColor, new PColor(127, 127, 127, 127));
            wForm.SetDrawingFontSize(this.trendFontSize);
            wForm.SetScrollbarSize(0);
            wForm.SetMaxScale(10000);
            wForm.SetHistoryMode(true);  //easy to calculate capacity, set to new mode
            wForm.Setup(rangeDataProvider, StartX);
           
            wForm.SetScale(true, xScale, yScale);
            wForm.UpdateSetting(printSetting, groupNo, true);
            
            // All marks in the manager are added, not only those in the range; the wave form
            // decides which of them lie inside the page.
            foreach (MarkData md in markDataMgr.GetMark(0, long.MaxValue))
                wForm.AppendMark(md, false);
            wForm.SetActiveWaveNo(waveForm.GetActiveWaveNo());
            wForm.Arrange();
            // With no grid time, a first Arrange at one datum per line lets capacity be measured.
            // The data per line is then chosen to fit the range, and the setting and layout are
            // applied again.
            if (gridTime <= 0)
            {
                printSetting.groups[groupNo].dataPerLine = CalcSuitalbeDataPerLine(wForm, dataProvider, startNo, endNo, xScale);
                wForm.UpdateSetting(printSetting, groupNo, true);
                wForm.SetActiveWaveNo(waveForm.GetActiveWaveNo());
                wForm.Arrange();
            }
            long viewStart, viewEnd;
            // The capacity found for the chosen data per line sets where this page ends. For
            // example, startNo 1000 with viewEnd 499 and endNo 5000 gives pageEndDataNo 1499; with
            // endNo 1200 the page stops at 1200.
            wForm.GetViewRangeCapacity(printSetting.groups[groupNo].dataPerLine, out viewStart, out viewEnd);
            if(startNo + viewEnd > endNo)
                pageEndDataNo = endNo;
            else
                pageEndDataNo = startNo + viewEnd;

            if (printOut)
            {
                if (gridTime <= 0)
                {
                    // Stretches the grid so the data fills the width. For example, if the view
                    // holds 600 scans and the range has 300, the grid zoom is doubled.
                    long unscaledRange = viewEnd - viewStart + 1;
                    long totalRange = endNo - startNo + 1;
                    double scale = unscaledRange * 1.0 / totalRange;
                    wForm.SetTrendGridZoom(wForm.GetTrendGridZoom() * scale);
                }
                for (long no = startNo; no <= pageEndDataNo; no++)
                {
                    byte[] data = dataProvider.GetScanData(no);
                    rangeDataProvider.AppendData(no, data);
                }
                Print(gPane, gr);
            }
        }

        public double GetOrigin()
        {
            double origin = 0.0;
            if(waveForm != null)
                origin = waveForm.GetOrigin();
            return origin;
        }

        public void ChangeFreqUnit(FreqUnit freqUnit)
        {
            dataModel.FreqUnit = freqUnit;
            if (waveForm != null)
                waveForm.ChangeFreqUnit(freqUnit);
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
        /// The run mode raises PauseOnEvent and every other mode raises PauseOffEvent.
        /// UpdateModeChangedEvent is raised after either one.
        /// </summary>
        public void OnUpdateModeChanged(UpdateMode newMode)
        {
            if (newMode == UpdateMode.run)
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
        /// Same as Setup, but also takes a new frequency range and resets the colours to the
        /// SpectrumTrendDrawingConfig defaults. SetColor runs after dispSetting is assigned, so the
        /// default wave colour is written to the new setting as well.
        /// </summary>
        public void ReSetup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo,double aValue,double bValue)
        {
            this.StartX = aValue;
            this.EndX = bValue;
            this.dataProvider = dataProvider;
            SetWaveFormScale();
            waveForm.Setup(dataProvider,StartX);
            waveForm.UpdateSetting(displaySetting, groupNo, true);
            waveForm.DeleteMark(0, long.MaxValue);
            markDataMgr.DeleteAll();
            this.groupNo = groupNo;
            dispSetting = displaySetting;
            SetColor(SpectrumTrendDrawingConfig.Back,SpectrumTrendDrawingConfig.Fore,SpectrumTrendDrawingConfig.Grid,SpectrumTrendDrawingConfig.CursorA,
                     SpectrumTrendDrawingConfig.CursorB,SpectrumTrendDrawingConfig.Splitter,SpectrumTrendDrawingConfig.Scroll,SpectrumTrendDrawingConfig.Mark,SpectrumTrendDrawingConfig.Wave);
        }

        /// <summary>
        /// Binds a provider and display setting, scaled to the screen's DPI. The axis starts from
        /// the StartX already held. Every mark is cleared from the wave form and the manager, so
        /// marks have to be added again after each Setup.
        /// </summary>
        public void Setup(MelviRix.Data.Core.IDataProvider dataProvider, MelviRix.Data.Core.DisplaySetting displaySetting, int groupNo)
        {
            this.dataProvider = dataProvider;
            SetWaveFormScale();
            waveForm.Setup(dataProvider,StartX);
            waveForm.UpdateSetting(displaySetting, groupNo, true);
            waveForm.DeleteMark(0, long.MaxValue);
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

        /// <summary>
        /// Unlike the overload with a parameter, this one always tells the wave form to use the
        /// cursors.
        /// </summary>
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
        #region Private methods

        /// <summary>
        /// Scales drawing to the screen against a 96 DPI base. At 144 DPI both factors are 1.5.
        /// </summary>
        private void SetWaveFormScale()
        {
            using (Graphics g = CreateGraphics())
            {
                double xScale = g.DpiX / 96.0;
                double yScale = g.DpiY / 96.0;

                waveForm.SetScale(false, xScale, yScale);
            }
        }

        /// <summary>
        /// A grid line is taken to span 100 × xScale data. The number of scans in one grid period
        /// is divided by that span, and when the result is above 1 it is rounded up. For example,
        /// gridTime 60 s at a 0.1 s interval gives 600 scans; 600 / 100 = 6, so 6 is returned.
        /// </summary>
        private int CalcPrintDataPerLine(double xScale, double gridTime, double interval)
        {
            int dataPerLine = (int)(100.0 * xScale);

            double timeDiv = (int)Math.Ceiling(gridTime / dataProvider.Interval) / ((double)dataPerLine);
            int diff = 1;

            if (timeDiv > 1)
                diff = (int)Math.Ceiling(timeDiv);
            else
                diff = (int)Math.Ceiling(1.0/-timeDiv);

            return diff;
        }

        /// <summary>
        /// Tries the grid periods from finest to coarsest and returns the first data per line whose
        /// view capacity covers the whole range. If none does, the value for the coarsest period,
        /// 30 days, is returned. The waveForm parameter is the print form and hides the field of
        /// the same name.
        /// </summary>
        private int CalcSuitalbeDataPerLine(WaveForm waveForm, IDataProvider provider, long startNo, long endNo, double xScale)
        {
            double[] diffTimeList = { 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 30, 60, 120, 300, 600, 1200, 1800, 3600,
                                        2*3600, 3*3600, 4*3600, 6*3600, 8*3600, 12*3600, 24*3600, 48*3600, 72*3600,
                                        5*24*3600, 10*24*3600, 20*24*3600, 30*24*3600 };
            int range = (int)(endNo - startNo + 1);
            int dataPerLine = 1;
            foreach (double diff in diffTimeList)
            {
                dataPerLine = CalcPrintDataPerLine(xScale, diff, provider.Interval);
                long tempViewStart, tempViewEnd;
                waveForm.GetViewRangeCapacity(dataPerLine, out tempViewStart, out tempViewEnd);
                if (tempViewEnd - tempViewStart + 1 >= range)
                    return dataPerLine;
            }

            return dataPerLine;
        }

        #endregion
    }
}

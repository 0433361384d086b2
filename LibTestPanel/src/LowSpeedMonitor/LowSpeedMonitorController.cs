/*
 * Connects a trend monitor panel to a low-speed data model in both directions. The constructor
 * assigns the panel's callbacks for marks, alarm acknowledgement, display settings, range changes,
 * mark images and cursors, and those callbacks forward user actions to the model. SetupDataModel
 * subscribes to the model's provider-ready, data, mark, device and alarm events, and their
 * handlers push each change back into the panel. CSV export, binary export and range statistics
 * each take two steps: a Prepare call stores the selected cursor range in fields, and a later
 * async call hands those stored values to the model.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.FileService;
using MelviRix.Graph.Trend;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Panel.Common;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using MelviRix.WPF.Controls.Monitor;
using System.Windows.Media;
using System.Windows;
using CustomWindow;

namespace MelviRix.Test.Panel.LowSpeedMonitor
{
    /// <summary>
    /// Serves CSV export, binary export and range math from the same panel and model pair, so every
    /// exporter call reads cursors that were stored by an earlier Prepare call on this instance.
    /// </summary>
    public class LowSpeedMonitorController : ICSVExporter, IBinaryExporter, IRangeMathCalculator
    {
        private ITrendMonitorPanel _monitorPanel;
        private LowSpeedMonitorDataModel _lowSpeedMonitorDataModel;

        /// <summary>
        /// Re-raises the panel's cursor change with this controller as sender, packing cursor A and
        /// cursor B into the tuple in that order.
        /// </summary>
        public EventHandler<Tuple<long, long>> CursorChangedEvent { get; set; }

        // ===== for csv, binary export
        private long _exportCursorA = -1;
        /// <summary>
        /// A value of -1 means no range has been stored yet; these keep their old values whenever a
        /// Prepare call finds nothing selected.
        /// </summary>
        private long _exportCursorB = -1;
        // =====

        // ===== for range math
        private long _rangeMathCursorA = -1;
        /// <summary>
        /// Stored by PrepareToCalculate and read only by GenerateStatisticAsync.
        /// </summary>
        private long _rangeMathCursorB = -1;
        /// <summary>
        /// Active panel group at the moment PrepareToCalculate succeeded, so later group changes do
        /// not affect a pending statistic.
        /// </summary>
        private int _rangeMathGroupNo;
        // =====

        private bool _canAppendMark;
        /// <summary>
        /// Set by SetupDataModel; while false the alarm acknowledge handler does nothing at all.
        /// </summary>
        private bool _canAckAlarm;

        private MonitorType _initTrendMonitorType;       // 0:Just Trend , 1:Multi Trend , 2:Multi View <- Check WMonitorPanel class comments for details.
        private int _intervalIndex;

        public LowSpeedMonitorController(ITrendMonitorPanel monitorPanel, MonitorType initTrendMonitorType = MonitorType.MULTI_TREND, int intervalIndex = 0)
        {
            // The panel callbacks bound below read _lowSpeedMonitorDataModel only when they fire,
            // so SetupDataModel has to run before the panel raises any of them.
            _monitorPanel = monitorPanel;
            _intervalIndex = intervalIndex;
            _initTrendMonitorType = initTrendMonitorType;
            BindLowSpeedTrendPanelMarkEvents(monitorPanel);
            BindLowSpeedTrendPanelAlarmEvents(monitorPanel);
            BindLowSpeedTrendPanelDispSettingEditEvents(monitorPanel);
            BindLowSpeedTrendPanelRangeChangedEvents(monitorPanel);
            BindLowSpeedTrendPanelImageFunctions(monitorPanel);
            // Adapts the panel's three-argument cursor callback to the EventHandler shape that
            // this class exposes.
            monitorPanel.CursorChangedEvent = (sender, cursorA, cursorB) =>
            {
                this.CursorChangedEvent?.Invoke(this, new Tuple<long, long>(cursorA, cursorB));
            };
            // The panel's own show-trend request takes the same refresh path as the model's data
            // update, ending in the panel's UpdateData.
            monitorPanel.ShowTrendEvent = OnDataUpdated;
        }

        /// <summary>
        /// This function must be called prior to any other operation after instance is created.
        /// It must be called once and should be called before data model's Setup()
        /// </summary>
        /// <param name="lowSpeedDataModel"></param>
        /// <param name="canAppendMark"></param>
        /// <param name="canAckAlarm"></param>
        public void SetupDataModel(LowSpeedMonitorDataModel lowSpeedDataModel, bool canAppendMark, bool canAckAlarm)
        {
            _lowSpeedMonitorDataModel = lowSpeedDataModel;
            _canAppendMark = canAppendMark;
            _canAckAlarm = canAckAlarm;
            // With no panel the model is still stored, but no events are subscribed and mark
            // editing is not configured.
            if (_monitorPanel != null)
            {
                _lowSpeedMonitorDataModel.OnDataProviderReady += OnDataProviderReady;
                _lowSpeedMonitorDataModel.OnDataUpdated += OnDataUpdated;
                // Every call adds another set of handlers, so calling this twice would run each
                // handler twice per event.
                _lowSpeedMonitorDataModel.OnMarkUpdated += (sender, startMarkNo, endMarkNo) => OnMarkUpdated(_monitorPanel, startMarkNo, endMarkNo);
                _lowSpeedMonitorDataModel.OnDeviceStatusChanged += (s, e) => OnDeviceStatusChanged(_monitorPanel, s, e);
                _lowSpeedMonitorDataModel.OnAlarmStatusChanged += (s, e) => OnAlarmStatusChanged(_monitorPanel, s, e);
                // Append and delete are enabled or disabled together from the single canAppendMark
                // flag.
                SetLowSpeedTrendPanelMarkEditEnable(_monitorPanel, canAppendMark);
            }
        }

        /// <summary>
        /// Clear Low-Speed Trend Monitor with an empty data provider
        /// </summary>
        public void ClearTrendMonitor()
        {
            // Gives the panel an empty in-memory provider so it shows no data without needing the
            // model.
            IDataProvider dataProvider = new MemDataProvider();
            DisplaySetting initDisplaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            // The last two arguments put the panel in not-running, finished state, the same order
            // used with IsTestRunning and IsTestFinished elsewhere in this class.
            _monitorPanel.Setup(dataProvider, initDisplaySetting, false, true);
        }

        protected void OnMarkUpdated(ITrendMonitorPanel trendMonitorPanel, int startMarkNo, int endMarkNo)
        {
            // The range is inclusive at both ends, so marks 3 to 5 request 3, 4 and 5. If start is
            // greater than end, nothing is requested.
            for (int markNo = startMarkNo; markNo <= endMarkNo; ++markNo)
            {
                DataMark mark;
                // Mark numbers the model cannot return are skipped silently, so gaps in numbering
                // are harmless.
                if (_lowSpeedMonitorDataModel.GetLowSpeedDataMark(markNo, out mark))
                {
                    trendMonitorPanel.AppendMark(mark);
                }
            }
        }

        public void ReloadMarks()
        {
            // Before SetupDataModel this does nothing; afterwards it appends every mark from the
            // model's minimum to maximum number again.
            if (_lowSpeedMonitorDataModel != null)
            {
                OnMarkUpdated(_monitorPanel, _lowSpeedMonitorDataModel.GetLowSpeedMinMarkNo(), _lowSpeedMonitorDataModel.GetLowSpeedMaxMarkNo());
            }
        }

        /// <summary>
        /// Proxy for Event OnDeviceStatusChanged
        /// </summary>
        /// <param name="trendMonitorPanel"></param>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDeviceStatusChanged(ITrendMonitorPanel trendMonitorPanel, object sender, EventArgs e)
        {
            // The panel receives the complete device list on every change, not only the devices
            // that changed.
            List<DeviceCommStatus> deviceListStatus = _lowSpeedMonitorDataModel.GetDeviceStatus();
            List<MelviRix.WPF.Controls.Monitor.DeviceStatus> devices = new List<MelviRix.WPF.Controls.Monitor.DeviceStatus>();
            foreach (var device in deviceListStatus)
            {
                // Each model status is converted by an explicit cast to the panel's DeviceStatus
                // type, and list order is kept.
                devices.Add((MelviRix.WPF.Controls.Monitor.DeviceStatus)device);
            }
            trendMonitorPanel.UpdateDeviceStatus(devices);
        }

        /// <summary>
        /// Proxy for Event OnAlarmStatusChanged
        /// </summary>
        /// <param name="trendMonitorPanel"></param>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAlarmStatusChanged(ITrendMonitorPanel trendMonitorPanel, object sender, EventArgs e)
        {
            // The acknowledge button is enabled exactly while the model holds the alarm display.
            // Sound plays only when that hold and the sound setting are both on, and is stopped in
            // every other case.
            trendMonitorPanel.SetAlarmAckEnable(_lowSpeedMonitorDataModel.AlarmShowHold);
            if (_lowSpeedMonitorDataModel.AlarmShowHold && _lowSpeedMonitorDataModel.IsAlarmSoundEnable())
            {
                trendMonitorPanel.PlayAlarmSound();
            }
            else
            {
                trendMonitorPanel.StopAlarmSound();
            }
        }

        // ===== protected methods override if you need

        protected void SetLowSpeedTrendPanelMarkEditEnable(ITrendMonitorPanel trendMonitorPanel, bool enable)
        {
            trendMonitorPanel.SetAppendMarkEnable(enable);
            trendMonitorPanel.SetDeleteMarkEnable(enable);
        }

        protected void BindLowSpeedTrendPanelMarkEvents(ITrendMonitorPanel trendMonitorPanel)
        {
            // On failure the error code is shown as an int in a dialog over the main window; on
            // success this handler does not touch the panel.
            trendMonitorPanel.AppendMarkEvent = (s, monitorGroupNo, dataNo, groupMask, mark) =>
            {
                DataMark actMark;
                ErrorCode err = _lowSpeedMonitorDataModel.AddMark(dataNo, mark, out actMark, groupMask);
                if (err != ErrorCode.NoError)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, (int)err);
                }
            };
            trendMonitorPanel.DeleteMarkEvent = (s, monitorGroupNo, groupNo, start, end) =>
            {
                // Builds a one-bit group mask, so group 2 gives binary 100, which is 4. For a
                // long, C# uses only the low six bits of the shift count, so group numbers of 64
                // and above wrap around.
                long mask = 1L << groupNo;
                if (_lowSpeedMonitorDataModel.RemoveMark(mask, start, end) == ErrorCode.NoError)
                {
                    // The mark is removed from the panel only after the model reports success,
                    // which keeps the two in step.
                    trendMonitorPanel.DeleteMark(monitorGroupNo, groupNo, start, end);
                }
            };
            trendMonitorPanel.MarkValueChanged = (s, e) =>
            {
                // Only MarkBase senders are handled; any other sender is ignored.
                var markBase = s as MarkBase;
                if (markBase != null)
                {
                    _lowSpeedMonitorDataModel.UpdateMark(markBase.GetDataMark());
                }
            };
        }

        protected void BindLowSpeedTrendPanelAlarmEvents(ITrendMonitorPanel trendMonitorPanel)
        {
            trendMonitorPanel.AlarmAckEvent = (s, args) =>
            {
                if (_canAckAlarm)
                {
                    // The order matters. The alarm is acknowledged and the hold is cleared first,
                    // so the status refresh that follows disables the button and stops the sound
                    // through the else branch.
                    _lowSpeedMonitorDataModel.AckAlarm();
                    _lowSpeedMonitorDataModel.AlarmShowHold = false;
                    OnAlarmStatusChanged(trendMonitorPanel, s, args);
                }
            };
        }

        protected void BindLowSpeedTrendPanelDispSettingEditEvents(ITrendMonitorPanel trendMonitorPanel)
        {
            trendMonitorPanel.DetailSettingEvent = (s, args) =>
            {
                OnEditLowSpeedDisplaySetting(trendMonitorPanel);
            };
        }

        protected void BindLowSpeedTrendPanelRangeChangedEvents(ITrendMonitorPanel trendMonitorPanel)
        {
            trendMonitorPanel.RangeChangedEvent = (sender, rangeA, rangeB, trendIndex) =>
            {
                // Data is loaded asynchronously, and drawing happens only in the completion
                // callback.
                _lowSpeedMonitorDataModel.LoadDataBlockAsync(rangeA, rangeB, () =>
                {
                    // The drawn span reaches one point past each end of the loaded range, so a
                    // range of 100 to 200 draws 99 to 201. The sender must be a WTrendControl, or
                    // the cast throws.
                    trendMonitorPanel.DrawAlarmAndData((WTrendControl)sender, rangeA - 1, rangeB + 1);
                    if (trendMonitorPanel.GetVisibleTrendNum() > 1)
                    {
                        // Other trends are told about the new data only when more than one trend
                        // is visible.
                        trendMonitorPanel.OnTrendDataUpdated((WTrendControl)sender, rangeA - 1, rangeB + 1);
                    }
                    long cursorA, cursorB;
                    trendMonitorPanel.GetCursor(out cursorA, out cursorB);
                    // The status cursor is refreshed only when both cursors are set; a negative
                    // value on either side skips it.
                    if (cursorA >= 0 && cursorB >= 0)
                    {
                        trendMonitorPanel.UpdateStatusCursor(cursorA, cursorB);
                    }
                }, trendIndex);
            };
        }

        protected void BindLowSpeedTrendPanelImageFunctions(ITrendMonitorPanel trendMonitorPanel)
        {
            // The panel calls these delegates to fetch, store and delete mark images on the file
            // server.
            trendMonitorPanel.ReqImageFunc = LoadImage;
            trendMonitorPanel.SaveImageFunc = SaveImage;
            trendMonitorPanel.DeleteImageFunc = DeleteImage;
        }

        protected void SetupLowSpeedTrendPanelOnDataProviderReady(ITrendMonitorPanel trendMonitorPanel, int monitorType = (int)MonitorType.MULTI_TREND)
        {
            DisplaySetting displaySetting = _lowSpeedMonitorDataModel.GetDisplaySetting();
            if (_lowSpeedMonitorDataModel.IsTestRunning() && displaySetting.autoX)
            {
                for (int groupNo = 0; groupNo < displaySetting.groups.Length; ++groupNo)
                {
                    // When a running test uses auto X, each group's dataPerLine is set to -100.
                    // This changes the object the model returned before it reaches LimitScale and
                    // the panel.
                    displaySetting.groups[groupNo].dataPerLine = -100;
                }
            }

            IDataProvider dataProvider = _lowSpeedMonitorDataModel.GetDataProvider();
            int minScale, maxScale;
            // Scale bounds come from the provider's sample interval.
            CalcMinMaxScale(dataProvider.Interval, _lowSpeedMonitorDataModel.IsTestFinished(), out minScale, out maxScale);
            // The display setting and the panel are clamped to the same bounds before Setup, so
            // the two cannot disagree.
            _lowSpeedMonitorDataModel.LimitScale(displaySetting, minScale, maxScale);
            trendMonitorPanel.SetMinScale(minScale);
            trendMonitorPanel.SetMaxScale(maxScale);
            trendMonitorPanel.Setup(dataProvider, displaySetting, _lowSpeedMonitorDataModel.IsTestRunning(), _lowSpeedMonitorDataModel.IsTestFinished(), monitorType);
            // The panel is started, laid out and put into run mode only after Setup has given it a
            // provider and settings.
            trendMonitorPanel.Start();
            trendMonitorPanel.AutoLayout();
            trendMonitorPanel.SetMode(_lowSpeedMonitorDataModel.IsTestRunning());
            if (!_lowSpeedMonitorDataModel.IsTestFinished())
            {   // Test is running.
                // Automatic updating is switched on only for an unfinished test; a finished test
                // keeps whatever update mode the panel already has.
                trendMonitorPanel.SetUpdateMode(UpdateMode.AUTO_START_END);
            }
        }

        protected void UpdateDataOfLowSpeedTrendPanel(ITrendMonitorPanel trendMonitorPanel)
        {
            trendMonitorPanel.UpdateData();
        }

        public void ClearLowSpeedTrendPanelAlarmAck()
        {
            // Only disables the button; the model's alarm hold and any sound are left as they are.
            _monitorPanel.SetAlarmAckEnable(false);
        }

        /// <summary>
        /// Export trend monitor as 1280x768 images
        /// </summary>
        /// <param name="path"></param>
        public void ExportImage(string path, List<DeviceSetting> devices)
        {
            // All data blocks are loaded first so that the saved images cover the whole record; no
            // completion callback is given.
            _lowSpeedMonitorDataModel.LoadAllDataBlock(null);
            // The global channel label converter is replaced only while the images are saved, then
            // restored to the previous value.
            var prev = TagInfoUtility.ChannelNoConvertor;

            TagInfoUtility.ChannelNoConvertor = (tagInfo) =>
            {
                int devIndex = tagInfo.devIndex;
                string devName = "";
                // A device index outside the list leaves the device name empty, and the label
                // becomes the channel label alone.
                if (devIndex >= 0 && devIndex < devices.Count)
                {
                    devName = ((Node)devices[devIndex]).Name;
                }
                // A positive devChNo takes priority; with devChNo 0 and channel number 7, the
                // label is made from 7.
                var chName = ChannelLabelMaker.MakeDevChannelLabel((uint)(tagInfo.devChNo > 0 ? tagInfo.devChNo : tagInfo.channelInfo.no));
                string label = "";
                if (!string.IsNullOrEmpty(devName))
                {
                    label = $"{devName} {chName}";
                }
                else
                {
                    label = chName;
                }
                return label;
            };

            _monitorPanel.SaveTrendImages(path, 1280, 768);

            TagInfoUtility.ChannelNoConvertor = prev;
        }

        /// <summary>
        /// Stores the selected range for CSV or binary export. This passes true as the fourth
        /// argument, where PrepareToCalculate passes false.
        /// </summary>
        private bool PrepareExportRangeData(int totalMaxDataNum)
        {
            long cursorA, cursorB;
            bool haveSome = _monitorPanel.GetSelectedDataRange(out cursorA, out cursorB, totalMaxDataNum, true);
            if (haveSome)
            {
                _exportCursorA = cursorA;
                _exportCursorB = cursorB;
            }
            return haveSome;
        }

        private void ExportRangeBinary(string path, Guid fileStartGuid, Action<bool> postAction)
        {
            // Hands the model the range stored by PrepareExportRangeData.
            _lowSpeedMonitorDataModel.ExportRangeBinary(path, _exportCursorA, _exportCursorB, fileStartGuid, postAction);
        }

        protected bool SaveImage(string srcFilePath, string dstFileName)
        {
            // Image paths are built from the trend data file's relative path plus the given name,
            // for saving, loading and deleting alike.
            string dstFilePath = DataMarkHelper.MakeMarkImageFilePath(_lowSpeedMonitorDataModel.GetRelativeTrendDataFilePath(), dstFileName);
            // The upload result is logged and returned to the panel as it is.
            var isOk = ServerFileTransfer.UploadFileHandler(this, dstFilePath, srcFilePath);
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Save image, srcFileName:{srcFilePath}, dstFileName:{dstFileName}, result:{isOk} in CommonTestRunnerPanelBase.SaveImage().");
            return isOk;
        }

        protected Image LoadImage(string fileName)
        {
            string srcFilePath = DataMarkHelper.MakeMarkImageFilePath(_lowSpeedMonitorDataModel.GetRelativeTrendDataFilePath(), fileName);
            // GetTempFileName creates the temporary file that the download then fills.
            string dstFilePath = System.IO.Path.GetTempFileName();
            var err = ServerFileTransfer.DownloadFile(srcFilePath, dstFilePath);
            bool isOk = err == FileErrorCode.NoError;
            // Returns null when the download fails, the file is missing, or decoding throws; the
            // exception is logged as a warning.
            Image image = null;
            if (isOk)
            {
                try
                {
                    if (!string.IsNullOrEmpty(dstFilePath) && File.Exists(dstFilePath))
                    {
                        // The image is decoded and copied while the stream is open and the stream
                        // is then closed, and the file is deleted after that.
                        using (Stream stream = File.Open(dstFilePath, FileMode.Open))
                        using (System.Drawing.Image decoded = System.Drawing.Image.FromStream(stream))
                        {
                            // Copying into a new Bitmap keeps the returned image usable after the
                            // stream and the decoded image are disposed.
                            image = new System.Drawing.Bitmap(decoded);
                        }
                        // The temporary file is deleted only on the successful path inside the try
                        // block.
                        File.Delete(dstFilePath);
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, $"Failed to load image:{fileName} in CommonTestRunnerPanelBase.LoadImage(). Exception:{ex}");
                }
            }
            return image;
        }

        protected void DeleteImage(string fileName)
        {
            // The result is only logged; callers get no status back.
            var isOk = ServerFileTransfer.DeleteFile(DataMarkHelper.MakeMarkImageFilePath(_lowSpeedMonitorDataModel.GetRelativeTrendDataFilePath(), fileName)) == FileErrorCode.NoError;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Delete image:{fileName}, result:{isOk} in CommonTestRunnerPanelBase.DeleteImage().");
        }

        protected virtual void OnEditLowSpeedDisplaySetting(ITrendMonitorPanel trendMonitorPanel)
        {
            IDataProvider dataProvider = _lowSpeedMonitorDataModel.GetDataProvider();
            DisplaySetting displaySetting = _lowSpeedMonitorDataModel.GetDisplaySetting();
            if (dataProvider != null && displaySetting != null)
            {
                int activeGroupNo = 0;
                int maxGroupNum;
                int maxTagNum;
                bool channelChangeable;

                GetLowSpeedDisplaySettingRestrict(out maxGroupNum, out maxTagNum, out channelChangeable);
                // The dialog edits a clone, so cancelling leaves the model's setting untouched.
                DisplaySetting displaySettingClone = DisplaySettingHelper.Clone(displaySetting);

                var displaySettingPanel = new DisplaySettingPanel(maxGroupNum, maxTagNum);
                List<IDataProvider> dataProviders = new List<IDataProvider> { dataProvider };
                displaySettingPanel.Setup(dataProviders, displaySettingClone, displaySetting.labelMode, activeGroupNo, channelChangeable, null);
                // The validation callback always returns true, so OK is never refused by this
                // dialog.
                var dialog = new CustomWindow.CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, displaySettingPanel, (s) => { return true; }) { Width = 1000, Height = 530 };
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    activeGroupNo = displaySettingPanel.ActiveGroupNo;
                    displaySetting = displaySettingClone;
                    _lowSpeedMonitorDataModel.SetDisplaySetting(displaySetting);
                    // The panel is set up again with the new setting, using the default monitor
                    // type, and then every model mark is appended again.
                    trendMonitorPanel.Setup(dataProvider, displaySetting, _lowSpeedMonitorDataModel.IsTestRunning(), _lowSpeedMonitorDataModel.IsTestFinished());
                    OnMarkUpdated(trendMonitorPanel, _lowSpeedMonitorDataModel.GetLowSpeedMinMarkNo(), _lowSpeedMonitorDataModel.GetLowSpeedMaxMarkNo());
                }
            }
        }

        protected virtual void GetLowSpeedDisplaySettingRestrict(out int maxGroupNum, out int maxTagNum, out bool channelChangeable)
        {
            // Default limits are 4 groups, 1000 tags and no channel changes; subclasses can
            // override them.
            maxGroupNum = 4;
            maxTagNum = 1000;
            channelChangeable = false;
        }

        protected virtual void CalcMinMaxScale(double interval, bool historyMode, out int minScale, out int maxScale)
        {
            // Passes the model's own IsTestFinished() as the history flag, which is also the value
            // the caller supplies.
            _lowSpeedMonitorDataModel.CalcMinMaxScale(interval, _lowSpeedMonitorDataModel.IsTestFinished(), out minScale, out maxScale);
        }

        private void OnDataProviderReady(object sender, EventArgs e)
        {
            if (_lowSpeedMonitorDataModel.IsTestRunning())
            {
                // The busy indicator is hidden only for a running test, and only if the main
                // window implements IBusyIndicator.
                var mw = Application.Current.MainWindow as IBusyIndicator;
                if (mw != null)
                {
                    mw.HideProgressIndicator();
                }
            }
            // The panel is set up with the monitor type given to the constructor.
            SetupLowSpeedTrendPanelOnDataProviderReady(_monitorPanel, (int)_initTrendMonitorType);
        }

        private void OnDataUpdated(object sender, EventArgs e)
        {
            // Every data update, whether from the model or the panel, refreshes the panel this
            // way.
            UpdateDataOfLowSpeedTrendPanel(_monitorPanel);
        }

        public bool PrepareToExportCSV(int maxDataNumLimit)
        {
            // Must succeed before ExportCSVAsync, or the export receives the previous range or -1.
            return PrepareExportRangeData(maxDataNumLimit);
        }

        public void ExportCSVAsync(CSVExportSetting csvSetting, List<DeviceSetting> deviceList, string tester, Action<bool> postAction)
        {
            // The skip and step counts come from the CSV setting, not from the panel.
            _lowSpeedMonitorDataModel.ExportCSVAsync(csvSetting, _exportCursorA, _exportCursorB, csvSetting.skipDataNum, csvSetting.stepDataNum, deviceList, tester, postAction);
        }

        public bool PrepareToExportBinary(int maxDataNumLimit)
        {
            return PrepareExportRangeData(maxDataNumLimit);
        }

        public void ExportBinaryAsync(string path, Guid fileStartGuid, Action<bool> postAction)
        {
            // Uses the same stored range as CSV export, so either Prepare call sets it.
            _lowSpeedMonitorDataModel.ExportRangeBinary(path, _exportCursorA, _exportCursorB, fileStartGuid, postAction);
        }

        // ===== Implement IRangeMathCalculagter

        public bool PrepareToCalculate(int maxDataNumLimit, bool extendMissingCursor = true)
        {
            long cursorA, cursorB;
            // Unlike export, this passes false as the fourth argument and lets the caller choose
            // whether a missing cursor is extended.
            bool haveSome = _monitorPanel.GetSelectedDataRange(out cursorA, out cursorB, maxDataNumLimit, false, extendMissingCursor);
            if (haveSome)
            {
                _rangeMathCursorA = cursorA;
                _rangeMathCursorB = cursorB;
                _rangeMathGroupNo = _monitorPanel.GetActiveGroupNo();
            }
            return haveSome;
        }

        public void GenerateStatisticAsync(Action<StatisticResult> postAction)
        {
            // Works on the group and range stored by the last successful PrepareToCalculate.
            _lowSpeedMonitorDataModel.GenerateStatisticAsync(_rangeMathGroupNo, _rangeMathCursorA, _rangeMathCursorB, postAction);
        }

        // ===== Implement IRangeMathCalculagter
    }
}

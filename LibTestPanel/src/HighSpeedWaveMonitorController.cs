/*
 * Connects a wave monitor panel to a high-speed wave data model. The constructor turns the panel's
 * mark, range, cursor, detail-setting and file-open callbacks into model calls. SetupDataModel
 * subscribes to model events that set up, redraw or refresh the panel. Most panel callbacks use
 * the model field, which stays null until SetupDataModel runs, so that call must come before the
 * panel raises them. CSV export and range statistics are two-step: a Prepare call stores the
 * selected cursor range in fields, and the following async call passes those stored values to the
 * model.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Graph.Trend;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using StatisticResult = MelviRix.Data.Core.StatisticResult;
using MelviRix.Test.Panel.Common;
using MelviRix.WPF.Controls.Monitor;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Windows;

namespace MelviRix.Test.Panel
{
    public class HighSpeedWaveMonitorController : ICSVExporter, IBinaryExporter, IRangeMathCalculator
    {
        private WMonitorPanel _waveMonitor = null;
        private HighSpeedWaveMonitorDataModel _waveDataModel = null;
        public EventHandler<Tuple<DateTime, DateTime>> CursorTimeChangedEvent { get; set; }
        public System.EventHandler DataMissedEvent;

        /// <summary>
        /// Holds the range for the next CSV export, starting at -1. Because out arguments are
        /// always assigned, PrepareToExportCSV overwrites both values even when it returns false.
        /// </summary>
        private long _exportCursorA = -1, _exportCursorB = -1;
        /// <summary>
        /// Holds the range for the next statistics run, starting at -1. PrepareToCalculate changes
        /// these only when selection succeeds, so a failed call keeps the previous pair.
        /// </summary>
        private long _rangeMathCursorA = -1, _rangeMathCursorB = -1;

        public HighSpeedWaveMonitorController(WMonitorPanel waveMonitor)
        {
            _waveMonitor = waveMonitor;
            _waveDataModel = null;

            // The model records the mark first and returns the resulting DataMark. The panel draws
            // that mark only on success; any other code is shown as an error dialog.
            _waveMonitor.AppendMarkEvent = (object s, int monitorGroupNo, long dataNo, long groupMask, string mark) =>
                {
                    DataMark dataMark;
                    var errCode = _waveDataModel.AddWaveLocalMark(dataNo, mark, out dataMark, (int)groupMask);
                    if (errCode != ErrorCode.Success)
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, (int)errCode);
                    }
                    else
                    {
                        _waveMonitor.AppendMark(dataMark);
                    }
                };

            _waveMonitor.DeleteMarkEvent = (object s, int monitorGroupNo, int groupNo, long start, long end) =>
                {
                    // Turns the group number into a single-bit mask, for example group 3 gives 8
                    // (binary 1000), matching the mask form AddWaveLocalMark receives.
                    long mask = 1L << groupNo;
                    _waveDataModel.RemoveWaveLocalMark(mask, start, end);
                    _waveMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
                };

            _waveMonitor.MarkValueChanged = (object s, EventArgs e) =>
                {
                    // The sender is the edited mark itself; a sender that is not a MarkBase is
                    // ignored.
                    var mark = s as MarkBase;
                    if (mark != null)
                    {
                        var dataMark = mark.GetDataMark();
                        _waveDataModel.UpdateWaveLocalMark(dataMark);
                    }
                };

            // WaveLoader用の設定
            _waveMonitor.RangeChangedEvent = (object sender, long rangeA, long rangeB, int trendIndex) =>
                {
                    // Blocks load asynchronously, and the redraw happens in the completion
                    // callback once data is present. It widens the range by one sample on each
                    // side, so a range of 100 to 200 redraws 99 to 201.
                    _waveDataModel.LoadWaveDataBlockAsync(rangeA, rangeB, () =>
                    {
                        _waveMonitor.DrawAlarmAndData((WTrendControl)sender, rangeA-1, rangeB+1);

                        long posA, posB;
                        _waveMonitor.GetCursor(out posA, out posB);
                        // A cursor of -1 means it is not placed, as UpdateCursor below shows, so
                        // the status is refreshed only when both cursors are set.
                        if (posA >= 0 && posB >= 0)
                        {
                            _waveMonitor.UpdateStatusCursor(posA, posB);
                        }
                    }, trendIndex);
                };
            _waveMonitor.CursorChangedEvent = (object s, long cursorA, long cursorB) =>
            {
                var dataProvider = _waveMonitor.GetDataProvider();
                // Data numbers are turned into times through the panel's provider, and subscribers
                // receive the pair as a tuple.
                if (dataProvider != null && dataProvider.Tags != null)
                {
                    var timeA = ConvertDataNoToTime(dataProvider, cursorA);
                    var timeB = ConvertDataNoToTime(dataProvider, cursorB);
                    if (CursorTimeChangedEvent != null)
                    {
                        CursorTimeChangedEvent(_waveMonitor, new Tuple<DateTime, DateTime>(timeA, timeB));
                    }
                }
            };

            _waveMonitor.DetailSettingEvent = (object s, EventArgs args) =>
            {
                OnEditWaveDisplaySetting(s, args);
            };

            _waveMonitor.ShowDeviceStatusPage(false);
            _waveMonitor.ShowDataFilePage(true);
            _waveMonitor.SetLoadDataFileInfoFunc(WaveDataFile.ReadWaveDataFileInfoDirectly);
            // The current display setting is saved before the selected file's info is loaded. The
            // file name is resolved against the model's wave data folder.
            _waveMonitor.SetOpenDataFileFunc((object sender, string fileName) =>
            {
                string path = Path.Combine(_waveDataModel.GetWaveDataFolder(), fileName);
                _waveDataModel.SaveWaveDisplaySetting(false);
                _waveDataModel.LoadWaveDataFileInfo(true, path);
            });
        }

        public void SetupDataModel(HighSpeedWaveMonitorDataModel waveDataModel)
        {
            _waveDataModel = waveDataModel;
            _waveDataModel.WaveDataProviderReady += new EventHandler(OnWaveDataProviderReady);
            _waveDataModel.WaveDataUpdated += new EventHandler(OnWaveDataUpdated);
            _waveDataModel.WaveDataFileSplitted = (object sender, EventArgs e) =>
            {
                // The model passes a boxed bool as the sender. When splitting has finished, the
                // folder refresh gets false for useExtProgramOpen and true for
                // allowSelectExtProgramOpen; while it is still running, these are reversed.
                bool finished = (bool)sender;
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _waveMonitor.RefreshDataFileFolder(_waveDataModel.GetWaveDataFolder(), new List<string>(), !finished, finished);
                }));
            };
            _waveDataModel.DataMissedEvent = new EventHandler((object sender, EventArgs e) =>
            {
                DataMissedEvent?.Invoke(this, e);
            });
            _waveDataModel.WaveDataFolderChanged = new EventHandler((object sender, EventArgs e) =>
            {
                // The running state is read when the event fires, not when the dispatched UI
                // action runs, so the refresh reflects the state at that moment.
                bool running = _waveDataModel.IsRunning();

                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _waveMonitor.RefreshDataFileFolder(
                        _waveDataModel.GetWaveDataFolder(),
                        new List<string>(),
                        running,
                        !running);
                }));
            });
        }

        public ErrorCode LoadWaveDataFileInfo(bool loadDispSetting = true, string filePath = "")
        {
            return _waveDataModel.LoadWaveDataFileInfo(loadDispSetting, filePath);
        }

        public void RefreshDataFileFolder(bool useExtProgramOpen = false, bool allowSelectExtProgramOpen = true)
        {
            _waveMonitor.RefreshDataFileFolder(_waveDataModel.GetWaveDataFolder(), new List<string>(), useExtProgramOpen, allowSelectExtProgramOpen);
        }

        public void UpdateCursor(DateTime dtA, DateTime dtB)
        {
            var dataProvider = _waveMonitor.GetDataProvider();
            if (dataProvider != null && dataProvider.Tags != null)
            {
                // Times are converted into data numbers. Both must lie in the range from 0 up to
                // but not including NextNo for the cursors to move; otherwise both are cleared to
                // -1. An unchanged pair is not re-applied.
                long numberA = ConvertDataTimeToNo(dataProvider, dtA);
                long numberB = ConvertDataTimeToNo(dataProvider, dtB);
                long posA, posB;
                _waveMonitor.GetCursor(out posA, out posB);
                if (numberA >= 0 && numberA < dataProvider.NextNo && numberB >= 0 && numberB < dataProvider.NextNo)
                {
                    if (numberA != posA || numberB != posB) _waveMonitor.UpdateCursor(numberA, numberB);
                }
                else
                {
                    // 時間範囲外
                    _waveMonitor.UpdateCursor(-1, -1);
                }
            }
        }

        public void ClearTrendMonitor()
        {
            // Resets the panel to an empty in-memory provider, with running false and history mode
            // true, as in the Setup calls below.
            var dataProvider = new MemDataProvider();
            var displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            _waveMonitor.Setup(dataProvider, displaySetting, false, true, 1);
        }

        public void SetRealTimeMode(bool isRealtime)
        {
            _waveMonitor.SetMode(isRealtime);
        }

        private void OnEditWaveDisplaySetting(object sender, EventArgs e)
        {
            var dataProvider = _waveDataModel.GetWaveDataProvider();
            var displaySetting = _waveDataModel.GetWaveDisplaySetting();
            if (dataProvider != null && displaySetting != null)
            {
                int activeGroupNo = 0;
                // The dialog edits a clone, so a cancel leaves the model's setting unchanged. Only
                // on OK is the clone stored in the model and the panel set up again, after which
                // the setting's marks are appended again.
                var newDisplaySetting = DisplaySettingHelper.Clone(displaySetting);

                var settingPanel = new DisplaySettingPanel(4, 1000, 1);
                settingPanel.Setup(new List<IDataProvider> { dataProvider }, newDisplaySetting, displaySetting.labelMode, activeGroupNo, zoomMode: false);
                // The validation callback accepts any input, so OK always closes the dialog.
                bool ? res = new CustomWindow.CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, settingPanel, (object s) => { return true; }) { Width = 1000, Height = 530 }.ShowDialog();
                if (res.HasValue && res.Value)
                {
                    activeGroupNo = settingPanel.ActiveGroupNo;
                    displaySetting = newDisplaySetting;
                    _waveDataModel.SetWaveDisplaySetting(displaySetting);

                    _waveMonitor.Setup(dataProvider, displaySetting, _waveDataModel.IsRunning(), _waveDataModel.IsHistoryDataMode(), 1);
                    AppendWaveMarks(displaySetting);
                }
            }
        }

        private static DateTime ConvertDataNoToTime(IDataProvider provider, long no)
        {
            DateTime time = DateTime.MinValue;
            provider.GetTime(no, out time);
            return time;
        }

        private static long ConvertDataTimeToNo(IDataProvider provider, DateTime time)
        {
            long no = -1;
            if (provider != null && provider.Tags != null && provider.Interval > 0 && provider.TagNum > 0)
            {
                // For example, with OriginNo 1000 and Interval 0.001 s, a time 0.5 s after
                // OriginTime gives 0.5 / 0.001 + 1000 = 1500. The cast truncates toward zero. If
                // there are no tags, the interval is zero or less, or the tag count is zero, the
                // result stays -1.
                no = (long)((time - provider.OriginTime).TotalSeconds / provider.Interval + provider.OriginNo);
            }
            return no;
        }

        private void OnWaveDataProviderReady(object sender, EventArgs e)
        {
            var dataProvider = _waveDataModel.GetWaveDataProvider();
            var displaySetting = _waveDataModel.GetWaveDisplaySetting();

            if (_waveDataModel.IsRunning())
            {
                bool autoScaleX = false;
                int v = 0;
                // Only the value 1 for this app setting turns on X auto-scaling. A missing or
                // non-numeric value leaves it off.
                if (int.TryParse(ConfigurationManager.AppSettings["RealtimeTrendAutoScaleX"], out v))
                {
                    autoScaleX = (v == 1);
                }

                // This override applies only while the model is running, and it writes into the
                // model's own setting object.
                displaySetting.autoX = autoScaleX;
                if (autoScaleX)
                {
                    // When auto-scaling is on, every group's dataPerLine is set to -10000.
                    for (int i=0; i<displaySetting.groups.Length; i++)
                    {
                        displaySetting.groups[i].dataPerLine = -10000;
                    }
                }
            }
            // The order of calls is Setup, then Start and AutoLayout, then mode-specific limits.
            // Live data redraws whenever new data arrives and has a maximum scale of 10000.
            // History data is passive and allows up to 1000000. After that, the setting's marks
            // are appended.
            _waveMonitor.Setup(dataProvider, displaySetting, _waveDataModel.IsRunning(), _waveDataModel.IsHistoryDataMode(), 1);
            _waveMonitor.Start();

            _waveMonitor.AutoLayout();
            if (!_waveDataModel.IsHistoryDataMode())
            {
                _waveMonitor.SetUpdateMode(UpdateMode.WhenNewData);
                _waveMonitor.SetMaxScale(10000);
                _waveMonitor.SetMinScale(1);
            }
            else
            {
                _waveMonitor.SetUpdateMode(UpdateMode.Passive);
                _waveMonitor.SetMaxScale(1000000);
                _waveMonitor.SetMinScale(1);
            }
            AppendWaveMarks(displaySetting);
        }

        private void OnWaveDataUpdated(object sender, EventArgs e)
        {
            // Each model update makes the panel pull and redraw new data.
            _waveMonitor.UpdateData();
        }

        private void AppendWaveMarks(DisplaySetting setting)
        {
            // The marks are held in a keyed collection, and only the values are appended to the
            // panel.
            foreach (var mark in setting.dataMarks)   // DisplaySettingから
            {
                _waveMonitor.AppendMark(mark.Value);
            }
        }

        public bool PrepareToExportCSV(int maxDataNumLimit)
        {
            // The selected range is limited by maxDataNumLimit and stored for ExportCSVAsync,
            // which also passes the skip and step counts from the CSV setting.
            return _waveMonitor.GetSelectedDataRange(out _exportCursorA, out _exportCursorB, maxDataNumLimit);
        }

        public void ExportCSVAsync(CSVExportSetting csvSetting, List<DeviceSetting> deviceList, string tester, Action<bool> postAction)
        {
            _waveDataModel.ExportWaveCSVAsync(csvSetting, _exportCursorA, _exportCursorB, csvSetting.skipDataNum, csvSetting.stepDataNum, tester, postAction);
        }

        public bool PrepareToExportBinary(int maxDataNumLimit)
        {
            // Binary export needs no range selection, so preparing always succeeds.
            return true;
        }

        public void ExportBinaryAsync(string path, Guid fileStartGuid, Action<bool> postAction)
        {
            // The output goes next to the given path, named after it with "-wave" and no
            // extension. For example, out/run1.bin gives folder "out" and name "run1-wave".
            string fileName = Path.GetFileNameWithoutExtension(path) + "-wave";
            string folderPath = Path.GetDirectoryName(path);

            _waveDataModel.ExportWaveBinaryAsync(folderPath, fileName, postAction);
        }

        public bool PrepareToCalculate(int maxDataNumLimit, bool extendMissingCursor = true)
        {
            long cursorA, cursorB;
            // The result is kept only on success, so GenerateStatisticAsync uses the last range
            // that was selected successfully.
            bool res = _waveMonitor.GetSelectedDataRange(out cursorA, out cursorB, maxDataNumLimit, false, extendMissingCursor);
            if (res)
            {
                _rangeMathCursorA = cursorA;
                _rangeMathCursorB = cursorB;
            }
            return res;
        }

        public void GenerateStatisticAsync(Action<StatisticResult> postAction)
        {
            _waveDataModel.GenerateStatisticAsync(0, _rangeMathCursorA, _rangeMathCursorB, postAction);
        }
    }
}

/*
 * Runs an offline test against a recorded high-speed wave file, layered on the trend-statistic
 * runner. Once the test is running or finished, OnExecute starts one background load: the file
 * named by Setting.Ext04 is copied or converted into the data folder, read, and handed to
 * SetupFastDataProvider. That method builds a display setting for the recorded channels and raises
 * OnFastDataProviderReadyEvent. The constructor's handler for that event puts a TestVirtualDevice
 * over the data and makes it the script runner's sub-device. The dataLoaded flag, cleared by Setup
 * and StartTest, limits loading to once per run, and StopTest saves the display setting beside the
 * copied file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.IO;

using MelviRix.Data.Core;
using MelviRix.Data.WVFFile;
using MelviRix.Log;
using MelviRix.Math;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    class WorkPanelHighSpeedOfflineTestRunnerDataModel : WorkPanelTrendStatisticTestRunnerDataModel
    {
        /// <summary>
        /// Result of preparing and reading the data file. The loader treats only None as success,
        /// so ConvertPartialChannel also stops the load and shows the error dialog.
        /// </summary>
        public enum FileErrorCode
        {
            None = 0,
            OpenFileFailed = 1,
            ConvertFileFailed = 2,
            CopyFileFailed = 3,
            ConvertPartialChannel = 4,
        }

        /// <summary>
        /// Stays null from the constructor until Setting is assigned a non-null value. CancelTest,
        /// ResetTest, StoreTestSetting, SetupScript and the metric methods all read it.
        /// </summary>
        public HighSpeedOfflineManualTestSetting HSSetting { get; set; }
        /// <summary>
        /// Before any setting is assigned, this falls back to the node itself cast to TestSetting,
        /// which may yield null.
        /// </summary>
        public override TestSetting Setting 
        { 
            get 
            {
                return HSSetting != null ? HSSetting.Setting : Node as TestSetting;
            }
            // A null value is ignored. Otherwise the value is wrapped, and later reads go through
            // HSSetting.Setting, so TestInfo and the change listeners see the wrapped object's
            // setting.
            protected set 
            {
                if (value != null)
                {
                    // The trend-statistic runner this model serves reads the same setting as TSSetting.
                    TSSetting = HSSetting = new HighSpeedOfflineManualTestSetting(value);
                    TestInfo.SetSetting(HSSetting.Setting);
                    OnPropertyChanged("TestInfo");

                    if (SettingChangeEvent != null)
                    {
                        SettingChangeEvent(this, null);
                    }
                }
            } 
        }

        /// <summary>
        /// Created per node ID in the constructor, but it only carries data after
        /// OnFastDataProviderReady sets it up over the loaded file.
        /// </summary>
        public TestVirtualDevice           WaveVirtualDev{ get; private set; }

        protected bool                     dataLoaded;

        /// <summary>
        /// Stays null until a load succeeds, so GetFastDataProvider and GetFastDisplaySetting
        /// return null before then.
        /// </summary>
        protected IDataProvider            fastDataProvider;
        protected DisplaySetting           fastDisplaySetting;

        /// <summary>
        /// Raised right after the ready event, each time a file is loaded successfully.
        /// </summary>
        public EventHandler                OnFastDataUpdatedEvent;
        public EventHandler                OnFastDataProviderReadyEvent;

        /// <summary>
        /// The ready handler is attached here, before any caller can subscribe. Because multicast
        /// delegates run in subscription order, the wave device is attached before other ready
        /// subscribers run.
        /// </summary>
        public WorkPanelHighSpeedOfflineTestRunnerDataModel(IServerDataModel ServerDataModel, Node node, WorkPanelMode mode) : base(ServerDataModel, node, mode)
        {
            HSSetting = null;

            WaveVirtualDev = new TestVirtualDevice(node.ID);

            OnFastDataProviderReadyEvent += OnFastDataProviderReady;
        }

        /// <summary>
        /// Clearing dataLoaded lets the next timer tick in a running or finished state load the
        /// file for this setting.
        /// </summary>
        public virtual void Setup(TestSetting setting)
        {
            Setting = setting;
            dataLoaded = false;
        }

        /// <summary>
        /// Concatenates the data folder and the relative path from the setting without adding a
        /// separator. The same path is the copy target, the file that is read, and the base for the
        /// .pts file.
        /// </summary>
        public string MakeWaveDataFile()
        {
            return ServerDataModel.SystemSetting.DataFolder + Setting.MakeWaveDataFilePath(0);
        }

        public IDataProvider GetFastDataProvider()
        {
            return fastDataProvider;
        }

        public DisplaySetting GetFastDisplaySetting()
        {
            return fastDisplaySetting;
        }

        protected override void OnExecute()
        {
            if (TestRunnerStatusHelper.IsTestRunning(testStatus) ||
                TestRunnerStatusHelper.IsTestFinished(testStatus))
            {
                // dataLoaded makes sure the file is loaded only once per run. StartTest and Setup
                // clear it, so reopening a finished test loads its file once here.
                if (!dataLoaded)
                {
                    dataLoaded = true;
                    if (TestRunnerStatusHelper.IsTestRunning(testStatus))
                    {
                        // Only the running case hides the progress indicator. The busy indicator
                        // for the load itself is shown and hidden inside
                        // LoadHightSpeedDataFileAsync.
                        IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
                        if (indicator != null)
                        {
                            indicator.HideProgressIndicator();
                        }
                    }

                    LoadHightSpeedDataFileAsync();
                }
            }

            // Test status is refreshed on every fifth tick, e.g. timerCount 0, 5, 10. Loading is
            // still checked on every tick.
            if (timerCount % 5 == 0)
            {
                UpdateTestStatus();
            }
            ++timerCount;
        }

        /// <summary>
        /// Detaches the previous run's wave device, so the script has no sub-device until the new
        /// file's ready event attaches it again.
        /// </summary>
        public override ErrorCode StartTest()
        {
            dataLoaded = false;
            scriptRunner.SubVirtualDev = null;
            return base.StartTest();
        }

        public override ErrorCode StopTest()
        {
            // Both are set only after a successful load, so a run whose file never loaded saves no
            // display file.
            if (fastDataProvider != null && fastDisplaySetting != null)
            {
                SaveFastDisplaySetting();
            }
            return base.StopTest();
        }

        public override ErrorCode CancelTest()
        {
            // Status info is reset and stored before the base cancel runs. The same order is used
            // in ResetTest.
            HSSetting.ResetStatusInfo();
            HSSetting.StoreExtData();
            return base.CancelTest();
        }

        /// <summary>
        /// Persists only the extension data and reports success without checking the store.
        /// </summary>
        public override bool StoreTestSetting()
        {
            HSSetting.StoreExtData();
            return true;
        }

        public override ErrorCode ResetTest()
        {
            HSSetting.ResetStatusInfo();
            HSSetting.StoreExtData();
            return base.ResetTest();
        }

        /// <summary>
        /// Script parameters come from HSSetting as doubles. The wave device is not passed here; it
        /// reaches the script runner through SubVirtualDev when the data is ready.
        /// </summary>
        protected override void SetupScript()
        {
            Dictionary<string, double> paramDict = HSSetting.GetDoubleParamDict();
            scriptRunner.Setup(TestScript,VirtualDev,paramDict,null);
        }

        protected override void MakeMetrics(out List<double> metrics, out List<string> levels)
        {
            HSSetting.MakeMetricValueList(out metrics, out levels);
        }

        protected override void UpdateMetrics(List<double> metrics, List<string> levels)
        {
            HSSetting.UpdateMetricValueList(metrics, levels);
        }

        /// <summary>
        /// The group's cursors can be in either order, so they are sorted before use, e.g. cursorA
        /// 900 and cursorB 200 give device A 200 and B 900. After ConstructFastDisplaySetting both
        /// are -1, and -1 is passed through.
        /// </summary>
        protected override void UpdateVirutalDeviceCursor()
        {
            base.UpdateVirutalDeviceCursor();

            if (fastDisplaySetting != null)
            {
                Int64 startSample = fastDisplaySetting.groups[0].cursorA;
                Int64 endSample = fastDisplaySetting.groups[0].cursorB;
                if (fastDataProvider != null)
                {
                    WaveVirtualDev.SetCursorA(System.Math.Min(startSample, endSample));
                    WaveVirtualDev.SetCursorB(System.Math.Max(startSample, endSample));
                }
            }
        }

        #region event handler
        private void OnFastDataProviderReady(object sender, EventArgs e)
        {
            WaveVirtualDev.Setup(fastDataProvider, -1);
            scriptRunner.SubVirtualDev = WaveVirtualDev;
        }
        #endregion

        #region private method

        /// <summary>
        /// DoWork reads the file on a worker thread. RunWorkerCompleted is raised through the
        /// synchronization context captured when the worker is started, so the dialog and
        /// SetupFastDataProvider run there. Each step runs only if the one before returned None.
        /// </summary>
        private void LoadHightSpeedDataFileAsync()
        {
            BackgroundWorker worker = new BackgroundWorker();
            IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
            if (indicator != null)
            {
                indicator.ShowBusyIndicator();
            }

            WVFFileDataProvider wvfDataProvider = new WVFFileDataProvider();
            worker.DoWork += (object s, DoWorkEventArgs args) =>
            {
                FileErrorCode ret = CopyDataFile(Setting.Ext04);
                if (ret == FileErrorCode.None)
                {
                    string dataFilePath = MakeWaveDataFile();
                    // Any failure to read the header or data is reported as OpenFileFailed.
                    ret = wvfDataProvider.ReadInfo(dataFilePath) ? FileErrorCode.None : FileErrorCode.OpenFileFailed;
                }
                if (ret == FileErrorCode.None)
                {
                    // Arguments 0 and -1 are passed straight to ReadData, after ReadInfo has
                    // succeeded on the same path.
                    ret = wvfDataProvider.ReadData(0, -1) ? FileErrorCode.None : FileErrorCode.OpenFileFailed;
                }
                args.Result = ret;
            };

            worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>
            {
                if (indicator != null)
                {
                    indicator.HideBusyIndicator();
                }

                // The code stored by DoWork decides between using the provider and showing the
                // error, and it is logged either way.
                FileErrorCode ret = (FileErrorCode)args.Result;
                if (ret == FileErrorCode.None)
                {
                    SetupFastDataProvider(wvfDataProvider);
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, 3024);
                }
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("LoadHightSpeedDataFileAsync，ret:{0}", ret));
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Brings the source into the data folder under the MakeWaveDataFile name. A .wdf source
        /// (any case) is converted to .wvf. Any other source is treated as a .wvf/.hdr pair beside
        /// it; e.g. rec/a.dat copies rec/a.wvf and rec/a.hdr. Any exception is logged and returned
        /// as CopyFileFailed.
        /// </summary>
        protected FileErrorCode CopyDataFile(string filePath)
        {
            FileErrorCode ret = FileErrorCode.None;

            string srcWVFPath = Path.ChangeExtension(filePath, ".wvf");
            string srcHdrPath = Path.ChangeExtension(srcWVFPath, ".hdr");

            string dstWvfPath = MakeWaveDataFile();
            string dstHdrPath = Path.ChangeExtension(dstWvfPath, ".hdr");
            try
            {
                // Old destination files are deleted first because File.Copy without the overwrite
                // flag throws when the target exists.
                if (File.Exists(dstWvfPath))
                {
                    File.Delete(dstWvfPath);
                }

                if (File.Exists(dstHdrPath))
                {
                    File.Delete(dstHdrPath);
                }

                if (Path.GetExtension(filePath).ToUpper() == ".WDF")
                {
                    DataFileUtility.WDF2WVF converter = new DataFileUtility.WDF2WVF();
                    DataFileUtility.ConvertErrorCode convertRet = converter.Convert(null, filePath, dstWvfPath);
                    // Open or save failures map to ConvertFileFailed and partial conversion to
                    // ConvertPartialChannel. Every other converter result counts as success.
                    if (convertRet == DataFileUtility.ConvertErrorCode.OpenFileFailed || convertRet == DataFileUtility.ConvertErrorCode.SaveFileFailed)
                    {
                        ret = FileErrorCode.ConvertFileFailed;
                    }
                    else if(convertRet == DataFileUtility.ConvertErrorCode.ConvertPartialChannel)
                    {
                        ret = FileErrorCode.ConvertPartialChannel;
                    }
                    else
                    {
                        ret = FileErrorCode.None;
                    }
                }
                else
                {
                    File.Copy(srcWVFPath, dstWvfPath);
                    File.Copy(srcHdrPath, dstHdrPath);
                    ret = FileErrorCode.None;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("拷贝文件失败，src:{0}, dst:{1}, ex:{2}", filePath, dstWvfPath, ex));
                ret = FileErrorCode.CopyFileFailed;
            }

            return ret;
        }

        /// <summary>
        /// The provider and display setting are assigned before the events fire, so handlers can
        /// read them through the getters.
        /// </summary>
        protected void SetupFastDataProvider(IDataProvider provider)
        {
            fastDataProvider = provider;
            ConstructFastDisplaySetting();

            if (OnFastDataProviderReadyEvent != null)
            {
                OnFastDataProviderReadyEvent(this, null);
            }

            if (OnFastDataUpdatedEvent != null)
            {
                OnFastDataUpdatedEvent(this, null);
            }

            // Fewer recorded tags than configured device channels only shows a warning. The loaded
            // data stays in use.
            if (fastDataProvider.TagNum < HSSetting.Device.Channels.Count) 
            {
                MessageDialog.ShowError(Application.Current.MainWindow, 3048);
            }
        }

        protected void ConstructFastDisplaySetting()
        {
            fastDisplaySetting = new DisplaySetting(50, 16);
            fastDisplaySetting.labelMode = LabelMode.ChDetail;
            fastDisplaySetting.timeMode = 1;
            fastDisplaySetting.showAlarm = false;

            if (fastDataProvider != null)
            {
                List<TagInfo> tagList = fastDataProvider.Tags;
                GroupSetting group = fastDisplaySetting.groups[0];
                group.use = true;
                group.groupName = "Group01";
                group.zoneMode = Monitor.ZoneMode.Vertical;
                group.dataPerLine = 1;
                group.cursorA = -1;
                group.cursorB = -1;
                group.viewStartDataNo = 0;

                int n = 0;
                // Stops at whichever is smaller, the tag count or the group's wave array length.
                // Waves are filled in order, so n equals p inside this loop.
                for (int p = 0; p < tagList.Count && p < fastDisplaySetting.groups[0].waves.Length; ++p)
                {
                    Int64 maxIndex = 0;
                    Int64 minIndex = 0;
                    IChannel cha = fastDataProvider.GetChannel(p);
                    double minValue = cha.GetMin(out minIndex);
                    double maxValue = cha.GetMax(out maxIndex);
                    double scalemin = 0;
                    double scalemax = 0;
                    DataUtility.CalcScaleMinMax(minValue, maxValue, out scalemin, out scalemax);

                    TagInfo info = tagList[p];
                    WaveSetting wave = group.waves[n++];
                    wave.logicalChNo = info.channelInfo.no;
                    wave.use = true;
                    wave.scaleMin = scalemin;
                    wave.scaleMax = scalemax;
                    wave.zoneMin = 0;
                    wave.zoneMax = 100;
                    wave.format = DigitFormat.Auto;
                    wave.meterType = MeterType.Needle;
                    wave.color = GroupSetting.GetColor(p);
                    wave.yAxis.no = (Int16)p;
                    wave.yAxis.type = AxisType.Y;
                    wave.yAxis.titleMode = TitleMode.NameUnit;
                    wave.yAxis.title = "";
                    wave.yAxis.tripUse[0] = true;
                    wave.yAxis.tripValue[0] = info.channelInfo.max;
                    wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                    wave.yAxis.tripUse[1] = true;
                    wave.yAxis.tripValue[1] = info.channelInfo.min;
                    wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);
                    wave.yAxis.tripUse[2] = false;
                    wave.yAxis.tripValue[2] = info.channelInfo.max;
                    wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);
                    wave.yAxis.tripUse[3] = false;
                    wave.yAxis.tripValue[3] = info.channelInfo.min;
                    wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);
                    wave.yAxis.frontChNo = -1;
                    wave.yAxis.gridUse = false;
                    wave.yAxis.gridValue = 1;
                }

                // Marks the remaining slots up to NUM_WavePerGroup as unused, starting where the
                // tags ended. With 3 tags, slots 3 onward get logicalChNo -1.
                for (int p = tagList.Count; p < DataHelper.NUM_WavePerGroup; ++p)
                {
                    WaveSetting wave = group.waves[n++];
                    wave.logicalChNo = -1;
                    wave.use = false;
                }
            }
        }

        /// <summary>
        /// Saves the display next to the wave file with a .pts extension, e.g. x.wvf becomes x.pts.
        /// </summary>
        protected bool SaveFastDisplaySetting()
        {
            string dataFilePath = MakeWaveDataFile();
            string path = Path.ChangeExtension(dataFilePath, ".pts");
            return fastDisplaySetting.Save(path);
        }

        #endregion
    }
}

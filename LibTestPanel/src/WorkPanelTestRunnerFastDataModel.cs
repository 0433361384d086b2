using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using MelviRix.DAQEngine;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.Monitor;
using MelviRix.Osci;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Base of the fast (oscilloscope) runner models: samples collected on a timer into a memory
    /// provider and, while recording, into .wvf files that split every splitDataNum samples.
    /// The collection itself (device, monitor, record start) is the derived model's.
    /// </summary>
    public abstract class WorkPanelTestRunnerFastDataModel
    {
        protected IServerDataModel ServerDataModel { get; private set; }
        public TestSetting Setting { get; protected set; }
        public OsciDevice Device { get; protected set; }
        public string OsciHost { get; protected set; }

        protected int splitDataNum = int.MaxValue;
        protected long timerCount;
        protected DispatcherTimer updateDataTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        protected RunStatus status = RunStatus.Stopped;

        protected MemDataProvider memDataProvider;
        protected WVFFileDataProvider fileDataProvider;
        protected DisplaySetting displaySetting = new DisplaySetting();
        protected string recordDataFile = "";
        protected long recordStartNo;
        private int recordFileIndex;

        public EventHandler OnDataProviderReady;
        public EventHandler OnDataUpdated;
        public EventHandler OnDeviceStatusChanged;

        protected WorkPanelTestRunnerFastDataModel(IServerDataModel serverDataModel)
        {
            ServerDataModel = serverDataModel;
        }

        public abstract void Setup(TestSetting setting, OsciDevice dev, int splitDataNum = int.MaxValue);
        public abstract bool RecvDeviceSetting(out OsciDevice dev, bool setup = false);
        public abstract bool StartMonitor();
        public abstract void StopMonitor();
        public abstract bool StartRecord(string fullFilePath);
        public abstract List<DeviceCommStatus> GetDeviceStatus();

        protected void SetStatus(RunStatus status)
        {
            this.status = status;
        }

        protected bool IsStatus(RunStatus status)
        {
            return this.status == status;
        }

        /// <summary>
        /// The host of the setting's oscilloscope (the second field of its address).
        /// </summary>
        protected string GetDeviceSettingHost()
        {
            string host = "";
            List<long> devIds = Setting.GetDeviceIdList();
            DeviceSetting ds = ServerDataModel.OsciloscopeDeviceList.FirstOrDefault(d => devIds.Contains(d.ID));
            if (ds != null)
            {
                DeviceHelper.ParseAddress(ds.Address, out string commType, out host, out int port);
            }
            return host;
        }

        private string DisplaySettingPath
        {
            get { return Path.Combine(ServerDataModel.WorkFolder ?? "", "display.pts"); }
        }

        protected bool LoadDisplaySetting()
        {
            return File.Exists(DisplaySettingPath) && displaySetting.Load(DisplaySettingPath);
        }

        protected bool SaveDisplaySetting()
        {
            return displaySetting.Save(DisplaySettingPath);
        }

        /// <summary>
        /// Puts every channel of the memory provider into the display groups.
        /// </summary>
        protected void ConstructDisplaySetting()
        {
            displaySetting = DisplaySettingHelper.ConstructDisplaySetting(memDataProvider);
        }

        /// <summary>
        /// Opens the next record file: the first one (first = true) at recordDataFile, starting at
        /// the memory provider's next sample; each later one numbered _1, _2 ... after it, starting
        /// where the previous file ended. The previous file is closed.
        /// </summary>
        protected bool SplitDataFile(DateTime time, bool first)
        {
            if (first)
            {
                recordStartNo = memDataProvider.NextNo;
                recordFileIndex = 0;
            }
            else if (fileDataProvider != null)
            {
                recordStartNo += fileDataProvider.NextNo;
                fileDataProvider.CloseWriter();
                recordFileIndex++;
            }

            string path = recordFileIndex == 0 ? recordDataFile
                : Path.Combine(Path.GetDirectoryName(recordDataFile), Path.GetFileNameWithoutExtension(recordDataFile) + "_" + recordFileIndex + Path.GetExtension(recordDataFile));
            try
            {
                fileDataProvider = new WVFFileDataProvider(memDataProvider.Tags, 0, time, memDataProvider.Interval, 2000000, null, null);
                string folder = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                Directory.CreateDirectory(folder);
                fileDataProvider.OpenWriter(path, folder);
                return true;
            }
            catch (Exception ex)
            {
                fileDataProvider = null;
                MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
                return false;
            }
        }

        /// <summary>
        /// Closes the record file and goes back to monitoring.
        /// </summary>
        protected void StopRecord()
        {
            if (fileDataProvider != null)
            {
                fileDataProvider.CloseWriter();
                fileDataProvider = null;
            }
            SetStatus(RunStatus.Monitoring);
        }
    }
}

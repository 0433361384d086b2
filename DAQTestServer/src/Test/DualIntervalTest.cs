/*
 * Runs one test as two engine tasks sampled at different intervals: group 0 channels go to the
 * main task, and group 1 channels go to a second task whose ID is the main ID plus 1000 and whose
 * interval comes from the dual setting. A 100 ms scan thread executes both tasks. UpdateData pulls
 * new dual records, appends them to a file data provider and flushes it to a temp file every few
 * scans. StopRecord closes that file and can move it to the formal data folder, and the read
 * methods pick the main or dual file by interval index. rwLock guards the dual task state, while
 * curDualDataFilePathLock and per-file named mutexes guard the file path and file access.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Driver;
using MelviRix.Log;
using MelviRix.Math;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.Test.Logic;

namespace MelviRix.Server.Test
{
    public class DualIntervalTest : DAQTestBase
    {
        #region Member

        /// <summary>
        /// Engine task ID of the second interval; -1 means no dual task, and DeleteDAQTask only
        /// tears it down when the ID is greater than zero.
        /// </summary>
        protected long dualTaskID;
        /// <summary>
        /// File-backed provider for the dual data. It stays null until UpdateData sees both the
        /// engine's dual provider and the main fileDataProvider, and a successful StopRecord sets
        /// it back to null.
        /// </summary>
        protected IDataProvider dualFileDataProvider;
        /// <summary>
        /// Record number of the next dual record to pull from the engine; each running scan reads
        /// from here and then moves it past the last record returned.
        /// </summary>
        protected long dualReadDataNo;
        /// <summary>
        /// Set when the dual file provider is created and cleared on the next running scan after
        /// StartDualRecord has been tried, so the file is opened once per provider.
        /// </summary>
        protected bool dualReadyToRecord;
        /// <summary>
        /// Latest dual-task alarm hold from the engine; it is only refreshed while alarms are set,
        /// and AlarmHold combines it with the main hold.
        /// </summary>
        protected bool dualAlarmHold;

        /// <summary>
        /// Path that the interval-1 readers open; it names the temp file while recording and the
        /// formal file after Open or a successful move, and is only read or written under
        /// curDualDataFilePathLock.
        /// </summary>
        private string curDualDataFilePath;

        /// <summary>
        /// Number of scans between flushes of the dual file; StartDualRecord sets it to 1, 10 or 50
        /// from the dual interval.
        /// </summary>
        protected int dualFileWrittenCounterStep = 50;
        private object curDualDataFilePathLock = new object();

        #endregion

        #region External Data

        public override string FileFullPath
        {
            get
            {
                return DataFolder + "/temp/" + Setting.MakeTrendDataFileName();
            }
        }

        public virtual string DualFileFullPath
        {
            get
            {
                // Temp path of the dual trend file, used for writing and deleting; the formal
                // location comes from MakeFormalizeDualFilePath instead.
                return DataFolder + "/temp/" + Setting.MakeDualTrendDataFileName();
            }
        }

        public override bool AlarmHold
        {
            get
            {
                using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    // The test counts as alarm-held when either interval's task holds an alarm.
                    return alarmHold || dualAlarmHold;
                }
            }
        }

        #endregion

        #region Constructor
        public DualIntervalTest(DataEngine engine, string dataFolder,
                           DeviceSetting[] devices = null, bool trialMode = false)
            : base(engine, dataFolder, devices, trialMode)
        {
            dualTaskID = -1;
            dualFileDataProvider = null;
            dualReadDataNo = -1;
            dualReadyToRecord = false;
            dualAlarmHold = false;

            // Every 100 ms the scan thread executes the main and dual tasks before UpdateData
            // reads their data. Because scanCounter is raised after use, device status is
            // refreshed on scan 0 and then every 20th scan, about every 2 seconds at this
            // interval.
            scanThread = new ScanThread();
            scanThread.Interval = new TimeSpan(0, 0, 0, 0, 100);
            scanThread.OnScan = delegate(DateTime time, bool skip)
            {
                engine.Execute(ID);
                engine.Execute(dualTaskID);
                UpdateData(scanCounter);
                if (scanCounter % 20 == 0)
                {
                    UpdateDeviceStatus(scanCounter);
                }
                scanCounter++;
            };
        }
        #endregion

        #region External Method

        /// <summary>
        /// Reports the first and last record numbers the engine holds for the dual task, under the
        /// reader lock.
        /// </summary>
        public void GetDualDataRange(out long startNo, out long endNo)
        {
            using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                engine.GetDataRange(dualTaskID, out startNo, out endNo);
            }
        }

        /// <summary>
        /// Fetches dual records between startNo and endNo, with 100 as the last argument. Because
        /// both bounds are ref, any change the engine makes to them reaches the caller. The
        /// channels are then renumbered through ConvertToDualDataProvider so they follow the main
        /// interval's channels.
        /// </summary>
        public void GetDualData(ref long startNo, ref long endNo, out IDataProvider data)
        {
            using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                IDataProvider src = engine.GetDataProvider(dualTaskID, ref startNo, ref endNo, 100);
                data = ConvertToDualDataProvider(src);
            }
        }

        /// <summary>
        /// Applies the same conversion to the provider the engine returns for the dual task without
        /// a range; a null source gives a null result.
        /// </summary>
        public void GetDualData(out IDataProvider data)
        {
            using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                IDataProvider src = engine.GetDataProvider(dualTaskID);
                data = ConvertToDualDataProvider(src);
            }
        }

        /// <summary>
        /// Returns the raw bytes of the dual records without channel renumbering. This getter does
        /// not take rwLock, and any change the engine makes to startNo or endNo is passed back.
        /// </summary>
        public void GetDualRawData(ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            dataBuf = null;
            engine.GetRawData(dualTaskID, ref startNo, ref endNo, out dataBuf);
        }

        /// <summary>
        /// When the base open succeeds with a setting and exactly one session is open afterwards,
        /// the interval-1 readers are pointed at the formal dual file path in the data folder.
        /// </summary>
        public override ErrorCode Open(Session session, ConfigdataEntities context, long testID, out TestSetting testSetting)
        {
            ErrorCode result = base.Open(session, context, testID, out testSetting);
            using(new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                if (result == ErrorCode.SUCCEEDED && Setting != null && sessions.Count == 1)
                {
                    lock (curDualDataFilePathLock)
                    {
                        curDualDataFilePath = MakeFormalizeDualFilePath();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Status is checked after the base cancel has run; a test still running also loses its
        /// temp dual file.
        /// </summary>
        public override ErrorCode Cancel(ConfigdataEntities context)
        {
            ErrorCode result = base.Cancel(context);
            // 正在记录
            if(result == ErrorCode.SUCCEEDED && TestRunnerStatusHelper.IsTestRunning(Status))
            {
                DeleteDualDataFile();
            }

            return result;
        }

        /// <summary>
        /// Status is read after the base reset, and only a finished status removes the temp dual
        /// file left from the previous run.
        /// </summary>
        public override ErrorCode Reset(ConfigdataEntities context, TestSetting ts)
        {
            ErrorCode result = base.Reset(context, ts);
            // 上一次测试结束，刚重新启动
            if (result == ErrorCode.SUCCEEDED && TestRunnerStatusHelper.IsTestFinished(Status))
            {
                DeleteDualDataFile();
            }
            return result;
        }

        #endregion

        #region Override Method
        /// <summary>
        /// Runs on each scan after the base update, and only while the low four bits of Status
        /// equal RUNNING. The first running scan that finds both engine dual data and a main
        /// fileDataProvider builds the dual file provider and returns. Later scans pull new raw
        /// records, start the file on their first pass, append the records and flush every
        /// dualFileWrittenCounterStep scans. Any failure ends the test with an ERROR status.
        /// </summary>
        protected override void UpdateData(long counter)
        {
            base.UpdateData(counter);
            
            // 判断是否开始记录数据
            if (((int)Status & 0x0F) == (int)TestRunStatus.RUNNING)
            {
                bool ret = true;
                using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    // 连接第二intervalTest数据
                    if (dualFileDataProvider == null)
                    {
                        long firstRecordNo = -1;
                        long lastRecordNo = -1;
                        // The initial provider is requested with the range -1..-1 and -1 as the
                        // last argument; lastRecordNo, as written back by the engine, decides
                        // where regular reading begins.
                        IDataProvider dualDataProvider = engine.GetDataProvider(dualTaskID, ref firstRecordNo, ref lastRecordNo, -1);

                        // Until main recording has a fileDataProvider, nothing is created and the
                        // next scan tries again.
                        if (dualDataProvider != null && fileDataProvider != null)
                        {
                            IDataProvider lastDataProvider = ConvertToDualDataProvider(dualDataProvider);
                            dualFileDataProvider = CreateFileDataProvider(lastDataProvider);
                            (dualFileDataProvider as FileDataProvider).StartGuid = (fileDataProvider as FileDataProvider).StartGuid;
                            // Records already covered by the initial provider are skipped: if the
                            // engine reported lastRecordNo 41, the next read starts at 42.
                            dualReadDataNo = lastRecordNo + 1;
                            dualReadyToRecord = true;
                        }
                        // This return leaves the whole method, so the creation scan reads no new
                        // records and cannot reach the error stop below.
                        return;
                    }

                    // 读取新数据
                    long startNo = dualReadDataNo;
                    long endNo = -1;
                    byte[] dataBuf = null;
                    // The engine returns the range it read in startNo and endNo, and the read
                    // position moves one past it; reading records 42..57 moves it to 58.
                    engine.GetRawData(dualTaskID, ref startNo, ref endNo, out dataBuf);
                    dualReadDataNo = endNo + 1;
                    if (IsAlarmSetted)
                    {
                        dualAlarmHold = engine.GetAlarmHold(dualTaskID);
                    }

                    // 记录数据
                    if (dualReadyToRecord)
                    {
                        // The file is started on the scan after the provider was built. A failure
                        // leaves ret false, which skips flushing and stops the test below, and the
                        // flag is cleared either way.
                        ret = StartDualRecord();
                        dualReadyToRecord = false;
                    }

                    if (dataBuf != null && dualFileDataProvider != null)
                    {
                        // Appends at the startNo returned by the engine, so the file keeps the
                        // engine's record numbering.
                        dualFileDataProvider.AppendData(startNo, dataBuf);
                    }
                    
                    // 记录数据到硬盘
                    if (dataBuf != null)
                    {
                        OnDataUpdated();
                    }
                    // Flushes only on scans whose counter is a multiple of the step and only if
                    // nothing failed earlier in this scan; with a step of 10, scans 0, 10 and 20
                    // flush.
                    if(dualFileDataProvider != null && counter % dualFileWrittenCounterStep == 0 && ret) 
                    {
                        FileDataProvider dataProvider = dualFileDataProvider as FileDataProvider;
                        if (dataProvider.NewDataOrMarkAdded)
                        {
                            ret = WriteDualDataFile();
                        }
                        // At one billion records the test is stopped: ret becomes false, and the
                        // reason is logged as a warning.
                        if (dataProvider.NextNo >= 1000000000L)
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.WARNING,
                                String.Format("Test[{0}] stop automatically because dual dataProvider reached max data num {1}",
                                Setting.Name, dataProvider.NextNo));
                            ret = false;
                        }
                    }
                }
                // Stop and the change notice run after the writer lock has been released.
                if(!ret)
                {
                    Stop(null, TestRunStatus.ERROR);
                    NotifyTBTestChanged();
                }
            }
        }

        /// <summary>
        /// The dual file is only closed when the base stop succeeded. Its remaining data and marks
        /// are written under the file's named mutex before the writer closes. With needFormalize,
        /// the mark file is merged and the file is moved from temp to the formal path in up to 3
        /// tries 20 ms apart. A successful pass drops the dual provider, while an exception leaves
        /// it set and returns false.
        /// </summary>
        protected override bool StopRecord(bool needFormalize)
        {
            bool result = base.StopRecord(needFormalize);

            if (result && dualFileDataProvider != null)
            {
                try
                {
                    FileDataProvider provider = dualFileDataProvider as FileDataProvider;
                    FileMutexExecutor.MutexExec(Path.GetFileName(DualFileFullPath), () =>
                    {
                        provider.WriteData();
                        provider.WriteMark();
                    });
                    provider.CloseWriter();

                    // 移动generateTime文件夹下的文件到DataFolder下
                    if (needFormalize)
                    {
                        provider.MergeMarkFile();
                        FileInfo fi = new FileInfo(DualFileFullPath);
                        string dataFilePath = this.MakeFormalizeDualFilePath();
                        lock (curDualDataFilePathLock)
                        {
                            int i = 0;
                            for (; i < 3; i++) // 最多重试3次
                            {
                                try
                                {
                                    fi.MoveTo(dataFilePath);
                                    // The readers' path changes only after the move has succeeded.
                                    this.curDualDataFilePath = dataFilePath;
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.INFORMATION, "Succeed to move dual data file to DataFolder");
                                    break;
                                }
                                catch
                                {
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.INFORMATION, "Failed to move dual data file to DataFolder, the file was occupied, retry...");
                                    Thread.Sleep(20);
                                    continue;
                                }
                            }
                            // i reaches 3 only when every try failed; the file then stays at the
                            // temp path, and curDualDataFilePath keeps its previous value.
                            if (i == 3)
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.INFORMATION, "Failed to move dual data file to DataFolder");
                            }
                        }
                    }
                    // With the provider null, a later running scan in UpdateData would build a
                    // fresh one.
                    dualFileDataProvider = null;
                    result = true;
                }
                catch (Exception ex)
                {
                    result = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR, string.Format("Failed to stop record. Path:{0}, Exception:{1}",
                        DualFileFullPath, ex.Message));
                }
            }
            return result;
        }

        /// <summary>
        /// Mounts every device with the serialized DeviceConfig in its ext bytes. Both tasks are
        /// created only when max - min from GetTaskNumInfo is at least 2 (for example min 3 and max
        /// 5); otherwise no task is created and -1 is returned. Only the dual task is started here,
        /// and only if the engine returned the requested ID; the main task's ID goes back to the
        /// caller.
        /// </summary>
        protected override long CreateDAQTask(bool newSession = true)
        {
            DeviceConfig deviceConfig = new DeviceConfig() { NewSession = newSession };
            byte[] ext = deviceConfig.SerializeBinary();
            foreach (DeviceSetting device in devices)
            {
                device.ext = ext;
                engine.MountDevice(device);
            }

            int min;
            int max;
            engine.GetTaskNumInfo(out min, out max);
            long id = -1;

            // 足够增加一个DAQTask
            if (max - min >= 2)
            {
                TestSetting ts01;
                TestSetting ts02;
                MakeDualTestSetting(Setting, out ts01, out ts02);
                id = engine.CreateTask(TaskType.AIO, ts01, devices);
                dualTaskID = engine.CreateTask(TaskType.AIO, ts02, devices);
                if (dualTaskID == ts02.ID)
                {
                    engine.Start(dualTaskID);
                }
            }
            return id;
        }

        /// <summary>
        /// Unmounts the devices if any are set and deletes the main task only while taskID still
        /// equals ID. If a dual task exists, it is stopped and then deleted. Both IDs are reset to
        /// -1, so a second call skips the task deletes.
        /// </summary>
        protected override void DeleteDAQTask()
        {
            if (devices != null)
            {
                foreach (DeviceSetting device in devices)
                {
                    engine.UnmountDevice(device);
                }
            }
            if (taskID == ID)
            {
                engine.DeleteTask(ID);
                taskID = -1;
            }
            if (dualTaskID > 0)
            {
                engine.Stop(dualTaskID);
                engine.DeleteTask(dualTaskID);
                dualTaskID = -1;
            }
        }

        /// <summary>
        /// Rebuilds the display from Setting. All groups are hidden first, then each non-empty
        /// setting group takes the next display group in order, with one wave per channel. Logical
        /// channel numbers run across groups, so groups of 3 and 2 channels get 0..2 and 3..4.
        /// Waves beyond the channel count are disabled, and math tags are then placed after the
        /// last filled display group's waves.
        /// </summary>
        protected override void ConstructDisplaySetting()
        {
            // 设置所有group为不显示
            for (int groupIndex = 0; groupIndex < displaySetting.groups.Length; groupIndex++)
            {
                displaySetting.groups[groupIndex].use = false;
            }
            displaySetting.ResetMarks();
            displaySetting.labelMode = LabelMode.DATA;
            displaySetting.showAlarm = Setting.IsAlarmSetted();
            // 对testSetting中显示的数据初始化
            int groupNo = 0;
            int logicalChNo = 0;
            for (int i = 0; i < Setting.Groups.Count; i++)
            {
                // Null or empty setting groups are skipped without using a display group, so
                // display indices can fall behind setting indices.
                if (Setting.Groups[i] != null && Setting.Groups[i].Channels != null && Setting.Groups[i].Channels.Count > 0)
                {
                    GroupSetting groupSetting = displaySetting.groups[groupNo++];
                    groupSetting.use = true;
                    groupSetting.groupName = Setting.Groups[i].Name;

                    groupSetting.zoneMode = 1;
                    groupSetting.dataPerLine = 1;
                    groupSetting.cursorA = -1;
                    groupSetting.cursorB = -1;
                    groupSetting.viewStartDataNo = 0;

                    int rightWaveNo = 0;
                    for (int j = 0; j < Setting.Groups[i].Channels.Count; j++)
                    {
                        // A channel entry refers either directly to a device channel or through a
                        // terminal; the terminal's channel is used when Channel is null.
                        DeviceChannelSetting channelSetting = null;
                        if (Setting.Groups[i].Channels[j].Channel != null)
                        {
                            channelSetting = Setting.Groups[i].Channels[j].Channel;
                        }
                        else
                        {
                            channelSetting = Setting.Groups[i].Channels[j].Terminal.Channel;
                        }

                        WaveSetting waveSetting = groupSetting.waves[rightWaveNo++];
                        waveSetting.logicalChNo = logicalChNo++;
                        waveSetting.use = true;
                        waveSetting.scaleMin = channelSetting.Channel.min;
                        waveSetting.scaleMax = channelSetting.Channel.max;
                        waveSetting.zoneMin = 0;
                        waveSetting.zoneMax = 100;
                        waveSetting.format = DigitFormat.AUTO;
                        waveSetting.meterType = MeterType.DIGIT;
                        // color 受到更改与保存
                        waveSetting.color = GroupSetting.GetColor(j);

                        // Each wave gets its own y-axis, numbered by the channel's position in its
                        // group.
                        waveSetting.yAxis.no = (short)j;
                        waveSetting.yAxis.type = AxisType.SHOWSCALE;
                        waveSetting.yAxis.titleMode = TitleMode.USER_DEFINE;
                        waveSetting.yAxis.title = "";
                        // trip1 受到更改与保存
                        waveSetting.yAxis.tripUse[0] = true;
                        waveSetting.yAxis.tripValue[0] = channelSetting.Channel.max;
                        waveSetting.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                        // trip2 受到更改与保存
                        waveSetting.yAxis.tripUse[1] = true;
                        waveSetting.yAxis.tripValue[1] = channelSetting.Channel.min;
                        waveSetting.yAxis.tripColor[1] = GroupSetting.GetColor(1);

                        waveSetting.yAxis.tripUse[2] = false;
                        waveSetting.yAxis.tripValue[2] = channelSetting.Channel.max;
                        waveSetting.yAxis.tripColor[2] = GroupSetting.GetColor(2);

                        waveSetting.yAxis.tripUse[3] = false;
                        waveSetting.yAxis.tripValue[3] = channelSetting.Channel.min;
                        waveSetting.yAxis.tripColor[3] = GroupSetting.GetColor(3);

                        // 默认删除前置通道引用信息
                        waveSetting.yAxis.frontChNo = -1;
                        // 默认扫描完时候没有修改网格线设置，并且无法知道回放时修改了网格线设置从而无法从Setting获得网格线设置信息;
                        waveSetting.yAxis.gridUse = false;
                        waveSetting.yAxis.gridValue = 1;
                    }

                    for (int j = rightWaveNo; j < DataHelper.NUM_WavePerGroup; j++)
                    {
                        WaveSetting waveSetting = groupSetting.waves[j];
                        waveSetting.logicalChNo = -1;
                        waveSetting.use = false;
                    }
                }
            }
            MathConfig mConfig = GetTestMathConfig();
            // Math tags are only added when at least one setting group exists; groupNo steps back
            // to the last display group filled above.
            if (mConfig != null && mConfig.TagList != null && mConfig.TagList.Count > 0 && Setting.Groups.Count > 0)
            {
                groupNo--;
                // Math waves use their own logical channel numbers, counting up by one from this
                // fixed start.
                logicalChNo = 1073741825;
                // Placement starts after the channel count of Setting.Groups[groupNo], the setting
                // group at the same index as that display group.
                int waveNo = Setting.Groups[groupNo].Channels.Count;

                for (int i = 0; i < mConfig.TagList.Count; i++)
                {
                    // When a display group is full, placement wraps to wave 0 of the next display
                    // group. For example, if NUM_WavePerGroup were 16 with 15 waves used, the
                    // first tag takes slot 15 and the second starts the next group.
                    if (waveNo >= DataHelper.NUM_WavePerGroup)
                    {
                        waveNo = 0;
                        groupNo++;
                    }
                    WaveSetting waveSetting = displaySetting.groups[groupNo].waves[waveNo++];
                    waveSetting.logicalChNo = logicalChNo++;
                    waveSetting.use = true;
                    waveSetting.scaleMin = mConfig.TagList[i].tagInfo.channelInfo.min;
                    waveSetting.scaleMax = mConfig.TagList[i].tagInfo.channelInfo.max;
                    waveSetting.zoneMin = 0;
                    waveSetting.zoneMax = 100;
                    waveSetting.format = DigitFormat.AUTO;
                    waveSetting.meterType = MeterType.DIGIT;
                    // color 受到更改与保存
                    waveSetting.color = GroupSetting.GetColor(i);

                    waveSetting.yAxis.no = (short)i;
                    waveSetting.yAxis.type = AxisType.SHOWSCALE;
                    waveSetting.yAxis.titleMode = TitleMode.USER_DEFINE;
                    waveSetting.yAxis.title = "";
                    // trip1 受到更改与保存
                    waveSetting.yAxis.tripUse[0] = true;
                    waveSetting.yAxis.tripValue[0] = mConfig.TagList[i].tagInfo.channelInfo.max;
                    waveSetting.yAxis.tripColor[0] = GroupSetting.GetColor(0);
                    // trip2 受到更改与保存
                    waveSetting.yAxis.tripUse[1] = true;
                    waveSetting.yAxis.tripValue[1] = mConfig.TagList[i].tagInfo.channelInfo.min;
                    waveSetting.yAxis.tripColor[1] = GroupSetting.GetColor(1);

                    waveSetting.yAxis.tripUse[2] = false;
                    waveSetting.yAxis.tripValue[2] = mConfig.TagList[i].tagInfo.channelInfo.max;
                    waveSetting.yAxis.tripColor[2] = GroupSetting.GetColor(2);

                    waveSetting.yAxis.tripUse[3] = false;
                    waveSetting.yAxis.tripValue[3] = mConfig.TagList[i].tagInfo.channelInfo.min;
                    waveSetting.yAxis.tripColor[3] = GroupSetting.GetColor(3);

                    // 默认删除前置通道引用信息
                    waveSetting.yAxis.frontChNo = -1;
                    // 默认扫描完时候没有修改网格线设置，并且无法知道回放时修改了网格线设置从而无法从Setting获得网格线设置信息;
                    waveSetting.yAxis.gridUse = false;
                    waveSetting.yAxis.gridValue = 1;
                }
            }
        }

        /// <summary>
        /// Index 0 reads the main file through the base class. Index 1 opens the dual file at
        /// curDualDataFilePath under the path lock and the file's named mutex. Any other index, or
        /// a missing dual file, returns RESULT_NO_MESSAGE with zeroed outputs and null tags. The
        /// outputs are filled only when both OpenReader and ReadMainInfo succeed.
        /// </summary>
        public override ErrorCode ReadTestDataFileInfo(int intervalIndex, out List<TagInfo> tags, out long originNo, out DateTime originTime, out double interval, out int dataNum)
        {
            ErrorCode result = ErrorCode.RESULT_NO_MESSAGE;
            tags = null;
            originNo = 0;
            originTime = DateTime.MinValue;
            interval = 0;
            dataNum = 0;
            if (intervalIndex == 0)
            {
                result = base.ReadTestDataFileInfo(intervalIndex, out tags, out originNo, out originTime, out interval, out dataNum);
            }
            else if (intervalIndex == 1)
            {
                lock (curDualDataFilePathLock)
                {
                    string fileName = Path.GetFileName(curDualDataFilePath);
                    bool ret = false;

                    // The provider is created outside the mutex call so its properties can be
                    // copied after the call returns.
                    FileDataProvider provider = new FileDataProvider();
                    FileMutexExecutor.MutexExec(fileName, () =>
                    {
                        if (File.Exists(curDualDataFilePath))
                        {
                            ret = provider.OpenReader(curDualDataFilePath);
                            if (ret)
                            {
                                ret = provider.ReadMainInfo(false);
                                if (ret)
                                {
                                    result = ErrorCode.SUCCEEDED;
                                }
                                else
                                {
                                    result = ErrorCode.FAILED_READ_DATA;
                                }
                                provider.CloseReader();
                            }
                            else
                            {
                                result = ErrorCode.FAILED_READ_DATA;
                            }
                        }
                    });
                    if (ret)
                    {
                        tags = provider.Tags;
                        originNo = provider.OriginNo;
                        originTime = provider.OriginTime;
                        interval = provider.Interval;
                        dataNum = (int)provider.FileDataNum;
                    }
                }
                
            }
            return result;
        }

        /// <summary>
        /// Follows the same index rule as ReadTestDataFileInfo. For index 1, the dual file's header
        /// is read and then the records between startNo and endNo; after a successful open, the
        /// reader is closed whether or not those reads work.
        /// </summary>
        public override ErrorCode ReadTestFileScanData(int intervalIndex, ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            ErrorCode result = ErrorCode.RESULT_NO_MESSAGE;
            byte[] buffer = null;
            if (intervalIndex == 0)
            {
                result = base.ReadTestFileScanData(intervalIndex, ref startNo, ref endNo, out buffer);
            }
            else if (intervalIndex == 1)
            {
                lock (curDualDataFilePathLock)
                {
                    string fileName = Path.GetFileName(curDualDataFilePath);
                    // ref parameters cannot be used inside a lambda, so the range is copied to
                    // locals and copied back afterwards; when the file is missing, startNo and
                    // endNo come back unchanged.
                    long start = startNo;
                    long end = endNo;
                    FileMutexExecutor.MutexExec(fileName, () =>
                    {
                        if (File.Exists(curDualDataFilePath))
                        {
                            FileDataProvider provider = new FileDataProvider();
                            bool ret = provider.OpenReader(curDualDataFilePath);
                            if (ret)
                            {
                                ret = provider.ReadMainInfo(false);
                                if (ret)
                                {
                                    ret = provider.ReadData(ref start, ref end, out buffer);
                                }
                                provider.CloseReader();
                                if (ret)
                                {
                                    result = ErrorCode.SUCCEEDED;
                                }
                                else
                                {
                                    result = ErrorCode.FAILED_READ_DATA;
                                }
                            }
                            else
                            {
                                result = ErrorCode.FAILED_READ_DATA;
                            }
                        }
                    });
                    startNo = start;
                    endNo = end;
                }
            }
            dataBuf = buffer;
            return result;
        }

        #endregion

        #region Dual Interval

        /// <summary>
        /// Picks the flush step from the dual interval: below 0.001 every scan, below 0.1 every 10
        /// scans, otherwise every 50. For example, 0.05 gives 10, about once a second with the 100
        /// ms scan. It then replaces any file at the temp dual path with an empty one, opens the
        /// writer and writes the header under the file's named mutex. Once the writer is open,
        /// readers are pointed at the temp path. Each failure is logged and makes the result false.
        /// </summary>
        protected bool StartDualRecord()
        {
            if (dualFileDataProvider.Interval < 0.001)
            {
                dualFileWrittenCounterStep = 1;
            }
            else if (dualFileDataProvider.Interval < 0.1)
            {
                dualFileWrittenCounterStep = 10;
            }
            else
            {
                dualFileWrittenCounterStep = 50;
            }

            bool result = true;
            FileDataProvider provider = dualFileDataProvider as FileDataProvider;
            string fileName = DualFileFullPath;
            try
            {
                // Deleting and recreating makes each recording start from an empty temp file, even
                // when an earlier run left one behind.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                result = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                    string.Format("Failed to delete exist file[{0}] in DAQTestBase.StartDualRecord(). Exception:{1}",
                    fileName, ex.Message));
            }
            try
            {
                File.Create(fileName).Close();
            }
            catch (Exception ex)
            {
                result = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                    string.Format("Failed to create file[{0}] in DAQTestBase.StartDualRecord(). Exception:{1}",
                    fileName, ex.Message));
            }
            if (result)
            {
                result = provider.OpenWriter(fileName);
                if (result)
                {
                    FileMutexExecutor.MutexExec(Path.GetFileName(fileName), () =>
                    {
                        result = provider.WriteInfo();
                    });
                    lock (curDualDataFilePathLock)
                    {
                        curDualDataFilePath = fileName;
                    }
                    if (!result)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                            string.Format("Failed to WriteInfo[{0}] in DAQTestBase.StartDualRecord().", fileName));
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                        string.Format("Failed to OpenWriter[{0}] in DAQTestBase.StartDualRecord().", fileName));
                }
            }

            if (!result)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                    string.Format("Failed to start record[{0}] in DAQTestBase.StartDualRecord().", fileName));
            }
            return result;
        }

        /// <summary>
        /// Writes pending data and then marks under the file's named mutex; marks are skipped if
        /// the data write failed. Returns false when there is no provider or on an exception, which
        /// is logged.
        /// </summary>
        protected bool WriteDualDataFile()
        {
            bool result = false;
            if (dualFileDataProvider != null)
            {
                FileDataProvider provider = dualFileDataProvider as FileDataProvider;
                string fileName = DualFileFullPath;

                try
                {
                    FileMutexExecutor.MutexExec(Path.GetFileName(fileName), () =>
                    {                    
                        result = provider.WriteData();
                        if (result)
                        {
                            result = provider.WriteMark();
                        }
                    });
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                        "Error occured when trying to write dual data to file: " + ex.ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Removes only the temp dual file, under the writer lock; a failed delete is logged and
        /// not reported to the caller.
        /// </summary>
        protected void DeleteDualDataFile()
        {
            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                try
                {
                    if (File.Exists(DualFileFullPath))
                    {
                        File.Delete(DualFileFullPath);
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.ERROR,
                        "Failed to delete dual data file: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Splits one setting into two clones. The first keeps group 0 and has group 1 emptied. The
        /// second takes group 1's channels as its group 0 and has group 1 emptied; it also uses the
        /// dual interval from DualIntervalTestSetting and gets an ID equal to the first ID plus
        /// 1000. The setting needs at least two groups.
        /// </summary>
        protected static void MakeDualTestSetting(TestSetting setting, out TestSetting subSetting01, out TestSetting subSetting02)
        {
            subSetting01 = setting.CloneTest();
            subSetting01.Groups[1].Channels = new ObservableCollection<TestChannelSetting>();

            DualIntervalTestSetting dualSetting = new DualIntervalTestSetting(setting.CloneTest());
            subSetting02 = setting.CloneTest();
            subSetting02.ID = MakeDualTaskID(subSetting01.ID);
            subSetting02.Interval = dualSetting.DualInterval;
            subSetting02.Groups[0].Channels = subSetting02.Groups[1].Channels;
            subSetting02.Groups[1].Channels = new ObservableCollection<TestChannelSetting>();
        }

        /// <summary>
        /// Main task ID 7 gives dual ID 1007; CreateDAQTask compares the created dual task with
        /// this ID.
        /// </summary>
        protected static long MakeDualTaskID(long id)
        {
            return id + 1000;
        }

        /// <summary>
        /// Copies data into a new MemDataProvider with cloned tags whose channel numbers continue
        /// after the main interval's channels and math tags; 4 channels in group 0 and 2 math tags
        /// number the dual channels 6, 7 and so on. The source's origin number, origin time and
        /// interval are kept, and null input gives null.
        /// </summary>
        protected IDataProvider ConvertToDualDataProvider(IDataProvider data)
        {
            IDataProvider result = null;
            if (data != null)
            {
                // 构造virtualDataProvider
                int startChNo = 0;
                MathConfig config = GetTestMathConfig();
                if (config != null && config.TagList.Count > 0)
                {
                    startChNo = Setting.Groups[0].Channels.Count + config.TagList.Count;
                }
                else
                {
                    startChNo = Setting.Groups[0].Channels.Count;
                }
                List<TagInfo> tags = new List<TagInfo>();
                data.Tags.ForEach((t) => 
                {
                    TagInfo newTag = t.Clone() as TagInfo;
                    newTag.channelInfo.no = startChNo++;
                    tags.Add(newTag);
                });
                result = new MemDataProvider(tags,
                    data.OriginNo, data.OriginTime, data.Interval,
                    10000, true, false);
                result.AppendData(data);
            }
            return result;
        }

        /// <summary>
        /// Formal dual path: DataFolder joined directly with the setting's relative path and the
        /// dual trend file name, with no separator added here.
        /// </summary>
        protected string MakeFormalizeDualFilePath()
        {
            return DataFolder + Setting.MakeRelativeFilePath() + Setting.MakeDualTrendDataFileName();
        }

        #endregion
    }
}

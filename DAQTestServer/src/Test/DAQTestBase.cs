/*
 * Drives one data-acquisition test on the server. It holds the test's settings, the client
 * sessions that have the test open and a display setting, and it turns start, stop, cancel and
 * reset requests into engine tasks, database status changes and data-file moves. Once started, a
 * scan thread calls the engine every 100 ms and then UpdateData, which reads new raw data, passes
 * it through the optional math and predict engines, appends it to a file data provider and writes
 * a temporary file every few scans. One ReaderWriterLock guards the settings, sessions, providers
 * and display setting, a separate lock object guards the current data file path, and file access
 * goes through a mutex named after the file. Stop and Cancel share an isTestStopping flag so only
 * one teardown runs at a time, and UpdateData stops the test by itself when recording fails or the
 * data number limit is reached.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Driver;
using MelviRix.Log;
using MelviRix.Math;
using MelviRix.Message;
using MelviRix.DriverEx;
using MelviRix.Server.Base;
using MelviRix.Server.LibPredictEngine;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Server.Test
{
    /// <summary>
    /// test base
    /// </summary>
    public abstract class DAQTestBase : ITest
    {
        /// <summary>
        /// Open sessions keyed by session ID. Open rejects a second open from the same session, and
        /// Close saves the display setting once the count drops to zero.
        /// </summary>
        protected Dictionary<Guid, Session> sessions;
        protected DataEngine engine;
        protected virtual TestSetting Setting { get;set; }
        /// <summary>
        /// ID of the engine task this object created, or -1 when there is none. DeleteDAQTask
        /// deletes the engine task only while this equals the test ID.
        /// </summary>
        protected long taskID;

        /// <summary>
        /// Stays null until the first running scan creates it, and StopRecord sets it back to null.
        /// Stop uses this null state to choose between a full stop and a cancel.
        /// </summary>
        protected IDataProvider fileDataProvider; //used for data file writing
        /// <summary>
        /// StartRecord resets this from the sampling interval. UpdateData writes the file on scans
        /// whose counter is a multiple of it.
        /// </summary>
        protected int fileWrittenCounterStep = 50; //used to decide when to write file. 1Hz - 50, 10Hz - 10, 100Hz&1KHz - 1

        /// <summary>
        /// Set from the test setting at Start. When false, UpdateData skips polling the alarm hold
        /// and AppendFileData skips the per-sample alarm updates.
        /// </summary>
        protected bool IsAlarmSetted; // To speed up for the data not requiring alarm.

        /// <summary>
        /// Next data number UpdateData asks the engine for. After each read it becomes one past the
        /// last number returned.
        /// </summary>
        protected long readDataNo;
        /// <summary>
        /// Raised when the file provider is created and cleared on the following scan after
        /// StartRecord runs, so the temporary file is created one scan after recording is set up.
        /// </summary>
        protected bool readyToRecord;
        /// <summary>
        /// Guards sessions, Setting, the providers, the engines, the device list and statuses, and
        /// displaySetting. Public getters take the reader side, and mutators and the scan work take
        /// the writer side.
        /// </summary>
        protected System.Threading.ReaderWriterLock rwLock;

        /// <summary>
        /// UpdateData stops the test once the file provider's next data number reaches this value.
        /// </summary>
        protected const int maxDataNum = 1000000000; // The max file data number

        private readonly string dataFolder;

        protected DeviceSetting[] devices;
        /// <summary>
        /// Latest per-device status list, in the same order as the devices array.
        /// UpdateDeviceStatus replaces it every 20 scans.
        /// </summary>
        private List<DeviceCommStatus> deviceStatuses;

        protected object curDataFilePathLock = new object();
        /// <summary>
        /// Open sets this to the formal file path, StartRecord points it at the temporary file, and
        /// StopRecord moves it back to the formal path when the move succeeds. The file readers use
        /// it only while holding curDataFilePathLock.
        /// </summary>
        protected string curDataFilePath;  // the full path of current data file

        /// <summary>
        /// One alarm tracker per configured channel, rebuilt at each start in group-then-channel
        /// order. UpdateAlarmStatus pairs them with tag indexes by position.
        /// </summary>
        private List<ChannelAlarmStatus> channelAlarms;
        /// <summary>
        /// Last alarm-hold flag read from the engine during scans. It is only refreshed when
        /// IsAlarmSetted is true.
        /// </summary>
        protected bool alarmHold;

        /// <summary>
        /// Raised at the end of Stop only when Stop ran with a null database context, which is the
        /// case for the stop that UpdateData triggers by itself.
        /// </summary>
        public EventHandler TestAutoStopped;

        /// <summary>
        /// measDataProvider holds a copy of the measured data that feeds math or prediction.
        /// fullDataProvider holds the measured channels plus the math channels. resultDataProvider
        /// is what the predict engine produced or, without prediction, the full provider.
        /// </summary>
        protected IDataProvider measDataProvider;
        protected IDataProvider fullDataProvider;
        protected IDataProvider resultDataProvider;

        protected MathEngine mathEngine;
        protected MathCalculationEx mathCalc;
        /// <summary>
        /// Decided at Start from the test's math configuration. When true, the data getters read
        /// from fullDataProvider instead of asking the engine.
        /// </summary>
        protected bool isMathChValid;

        protected PredictEngine predictEngine;
        /// <summary>
        /// Decided at Start from the setting. It gates predict engine creation, execution on each
        /// scan, and the prediction values returned to clients.
        /// </summary>
        protected bool isPredictEnabled;

        // Display configuration
        protected DisplaySetting displaySetting;

        /// <summary>
        /// Number of scans run since construction. UpdateDeviceStatus runs when it is a multiple of
        /// 20, and the file is written when it is a multiple of fileWrittenCounterStep.
        /// </summary>
        protected long scanCounter = 0;

        protected ScanThread scanThread;
        /// <summary>
        /// Set by whichever of Stop or Cancel takes the writer lock first. A second caller returns
        /// OK at once while it is set.
        /// </summary>
        protected bool isTestStopping;

        /// <summary>
        /// Puts every field in its idle state and builds the scan thread, which does not start
        /// until Start succeeds. The devices may be given here or later through Setup.
        /// </summary>
        public DAQTestBase(DataEngine engine, string dataFolder, DeviceSetting[] devices = null, bool trialMode = false)
        {
            sessions = new Dictionary<Guid, Session>();
            this.engine = engine;
            taskID = -1;
            readDataNo = -1;
            this.dataFolder = dataFolder;
            this.devices = devices;
            fileDataProvider = null;
            readyToRecord = false;
            rwLock = new System.Threading.ReaderWriterLock();
            Setting = null;
            deviceStatuses = new List<DeviceCommStatus>();
            channelAlarms = new List<ChannelAlarmStatus>();
            alarmHold = false;
            TestAutoStopped = null;
            measDataProvider = null;
            fullDataProvider = null;
            mathEngine = null;
            isMathChValid = false;
            resultDataProvider = null;
            isPredictEnabled = false;
            predictEngine = null;
            displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            scanCounter = 0;

            scanThread = new ScanThread();
            // With a 100 ms scan, the device status check every 20 scans runs about every 2
            // seconds, and the default write step of 50 writes the file about every 5 seconds.
            scanThread.Interval = new TimeSpan(0, 0, 0, 0, 100);
            scanThread.OnScan = (time, skip) =>
            {
                // The engine runs its acquisition step for this test first, then UpdateData pulls
                // whatever new data that step produced.
                engine.Execute(ID);
                UpdateData(scanCounter);

                if (scanCounter % 20 == 0)
                {
                    UpdateDeviceStatus(scanCounter);
                }

                scanCounter++;
            };

            isTestStopping = false;

            mathCalc = new MathCalculationEx();
        }

        /// <summary>
        /// setup test with devices
        /// </summary>
        /// <param name="devices"></param>
        public void Setup(DeviceSetting[] devices)
        {
            // Swaps the device array under the writer lock so the change does not overlap any
            // other holder of the lock. CreateDAQTask mounts whichever array is current when Start
            // runs.
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                this.devices = devices;
            }
        }

        /// <summary>
        /// called on start, this should be overrided and first call base
        /// </summary>
        public virtual void OnStart(long startCheckNo = -1)
        {
            // A negative startCheckNo, which is the default and what Start passes, creates the
            // test's data folder. A non-negative number skips that step.
            if (startCheckNo < 0)
            {
                CreateDataFolder();
            }
        }

        /// <summary>
        /// called on stop, this should be overrided and first call base
        /// </summary>
        public virtual void OnStop(ConfigdataEntities context)
        {
            // Runs an external program after a finished test when both the PostExecuteFile and
            // PostExecuteParam app settings are non-empty. Any exception in the block is
            // swallowed, so a failure here never reaches Stop's caller.
            try
            {
                string postExecuteFile = ConfigurationManager.AppSettings["PostExecuteFile"];
                string postExecuteParam = ConfigurationManager.AppSettings["PostExecuteParam"];
                if (postExecuteFile != null && postExecuteFile.Length > 0 && postExecuteParam != null && postExecuteParam.Length > 0)
                {
                    string applicationPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    // A postExecuteFile that does not exist as given is treated as relative to the
                    // folder of the running executable.
                    if (!File.Exists(postExecuteFile))
                    {
                        postExecuteFile = Path.Combine(applicationPath, postExecuteFile);
                    }
                    // The test information (.pti) and the display setting (.pts) are written
                    // beside the trend data file name before the program starts, so the program
                    // can find them from the path it is given.
                    string folder = DataFolder + Setting.MakeRelativeFilePath();
                    string trendDataName = Setting.MakeTrendDataFileName();
                    string trendDataPureName = Path.GetFileNameWithoutExtension(trendDataName);
                    string trendDataPath = folder + trendDataName;
                    string trendDataSettingPath = Path.ChangeExtension(trendDataPath, "pti");
                    Setting.SaveToBinaryFile(trendDataSettingPath);//  pti:phoenix test information
                    string displaySettingPath = Path.ChangeExtension(trendDataPath, "pts");//  pts:phoenix trend setting
                    displaySetting.Save(displaySettingPath);

                    string justDataPath = folder + trendDataPureName;
                    // PostExecuteParam is used as a format string: {0} gets the data path without
                    // extension and {1} gets the test name joined to the bare file name with an
                    // underscore. For example, test "T1" with file "run.ptf" gives {1} = "T1_run".
                    string postParam = string.Format(postExecuteParam, justDataPath, Setting.Name + "_" + trendDataPureName);
                    string devInfo = "";
                    // Each device adds "ID|Name,". Two devices with IDs 1 and 2 named A and B give
                    // "/DEV=1|A,2|B,", including the trailing comma.
                    foreach(var dev in devices)
                    {
                        devInfo += string.Format("{0}|{1},", dev.ID, dev.Name);
                    }
                    postParam += " /DEV=" + devInfo;
                    if (context != null)
                        postParam += " /PATH='" + TraversalTestNode(context, Setting) + "'";
                    else
                    {
                        // Without a caller context, the shared database context is used and held
                        // under its own lock for the path lookup only.
                        GlobalDBContext.Context.AcquireLock();
                        try
                        {
                            postParam += " /PATH='" + TraversalTestNode(GlobalDBContext.Context.DBContext, Setting) + "'";
                        }
                        finally
                        {
                            GlobalDBContext.Context.ReleaseLock();
                        }
                    }
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("postExecuteFile:{0}, postExecuteParam:{1}", postExecuteFile, postParam));

                    // The program is started and not waited for, so Stop returns while it is still
                    // running.
                    Process.Start(new ProcessStartInfo(postExecuteFile, postParam) { CreateNoWindow = false });
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a slash-separated path of node names by walking up the parents in the database.
        /// Each step looks up the parent by ParentID and stops when the lookup fails or the
        /// parent's type differs from the node's recorded ParentType. The last node reached is
        /// dropped and the rest are joined from the top down with a trailing slash. For example,
        /// test T in folder F under root R stacks T, F, R; R is discarded and the result is "F/T/".
        /// </summary>
        private string TraversalTestNode(ConfigdataEntities context, Node node)
        {
            string path = "";
            Stack<Node> stack = new Stack<Node>();
            while (node.Type != ObjTypeWithChildren.OBJ_TEST || node.Type != ObjTypeWithChildren.OBJ_FOLDER)
            {
                stack.Push(node);
                Node parentNode = new Node();
                if (!DBNode.GetItem(context, node.ParentID, parentNode, FindType.FIND_BY_NODE))
                    break;

                if (node.ParentType != parentNode.Type)
                    break;

                node = parentNode;
                // The walked node takes the parent's RefID as its ID, and that ID is used for the
                // next lookup.
                node.ID = parentNode.RefID;
            }

            // The first pop removes the topmost node reached, so that node never appears in the
            // path.
            stack.Pop();
            while(stack.Count != 0)
            {
                Node n = stack.Pop();
                path += n.Name + '/';
            }
            return path;
        }

        /// <summary>
        /// called on cancel, this should be overrided and first call base
        /// </summary>
        public virtual void OnCancel()
        {
        }

        /// <summary>
        /// called when data is updated, this should be overrided and first call base
        /// </summary>
        public virtual void OnDataUpdated()
        {
        }

        /// <summary>
        /// GetDeviceStatus
        /// </summary>
        /// <returns></returns>
        public List<DeviceCommStatus> GetDeviceStatus()
        {
            // Returns the list reference itself. UpdateDeviceStatus assigns the engine's list to
            // the field rather than editing it, so a caller keeps whichever list was current at
            // the time of the call.
            List<DeviceCommStatus> res = null;
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                res = deviceStatuses;
            }
            return res;
        }

        /// <summary>
        /// Get data range
        /// </summary>
        /// <param name="startNo"></param>
        /// <param name="endNo"></param>
        /// <returns></returns>
        public virtual void GetDataRange(out long startNo, out long endNo)
        {
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                // With math channels, the range comes from the combined provider and stays -1, -1
                // until the first scan creates that provider. Otherwise the engine reports the
                // range for this test.
                if (isMathChValid)
                {
                    startNo = -1;
                    endNo = -1;
                    if (fullDataProvider != null)
                        fullDataProvider.GetDataRange(out startNo, out endNo);
                }
                else
                {
                    engine.GetDataRange(ID, out startNo, out endNo);
                }
            }
        }

        /// <summary>
        /// Get data buffer
        /// </summary>
        /// <param name="startNo">the start data number</param>
        /// <param name="endNo">the end data number</param>
        /// <returns></returns>
        public virtual void GetData(ref long startNo, ref long endNo, out IDataProvider data)
        {
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                if (isMathChValid)
                {
                    data = null;
                    if (fullDataProvider != null)
                    {
                        // An endNo of -1 means "up to the newest sample", which is NextNo - 1 of
                        // the combined provider. For example, NextNo 500 gives endNo 499.
                        if (endNo == -1)
                            endNo = fullDataProvider.NextNo - 1;
                        // When startNo is past endNo, nothing is read and data stays null.
                        if (endNo >= startNo)
                        {
                            fullDataProvider.GetData(startNo, endNo, out data);
                            if (data != null)
                            {
                                // The returned block may not match the request, so startNo and
                                // endNo are rewritten to the range it actually holds.
                                startNo = data.OriginNo;
                                endNo = data.NextNo - 1;
                            }
                        }
                    }
                }
                else
                {
                    // Without math channels, the engine supplies the provider and adjusts startNo
                    // and endNo itself.
                    data = engine.GetDataProvider(ID, ref startNo, ref endNo, 100);
                }
            }
        }

        /// <summary>
        /// Returns the same data as GetData and, when the prediction results changed since the
        /// caller's last id, a map from channel index to predicted values together with the new id.
        /// </summary>
        public virtual void GetDataWithPredict(ref long startNo, ref long endNo, out IDataProvider data,
            ref long predictDataId, out Dictionary<int, List<double>> predictDatas)
        {
            predictDatas = null;
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                // GetData takes the reader lock again on the same thread while this method already
                // holds it.
                GetData(ref startNo, ref endNo, out data);

                // Prediction values are fetched only when prediction is running, the result
                // provider implements IPredictDataProvider, and the predict engine's data id
                // differs from the caller's. Otherwise predictDatas stays null and the id is left
                // unchanged, so a client that passes back its last id gets nothing new until the
                // results change.
                if (isPredictEnabled && predictEngine != null && resultDataProvider != null &&
                    resultDataProvider is IPredictDataProvider &&
                    predictEngine.GetPredictDataId() != predictDataId)
                {
                    var predictDataProvider = resultDataProvider as IPredictDataProvider;
                    GetPredictDataDict(predictDataProvider, out predictDatas);
                    predictDataId = predictEngine.GetPredictDataId();
                }
            }
        }

        /// <summary>
        /// Hands out the whole live provider rather than a range. With math channels that is the
        /// combined provider, which is null before the first scan; otherwise it is the engine's
        /// provider for this test.
        /// </summary>
        public void GetData(out IDataProvider data)
        {
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                if (isMathChValid)
                {
                    data = fullDataProvider;
                }
                else
                {
                    data = engine.GetDataProvider(ID);
                }
            }
        }

        /// <summary>
        /// Get data buffer
        /// </summary>
        /// <param name="startNo">the start data number</param>
        /// <param name="endNo">the end data number</param>
        /// <returns></returns>
        public virtual void GetRawData(ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                // With math channels, a scan data buffer is built from the combined provider, and
                // the helper may adjust startNo and endNo. dataBuf stays null if that provider
                // does not exist yet.
                if (isMathChValid)
                {
                    dataBuf = null;
                    if (fullDataProvider != null)
                        dataBuf = DataProviderHelper.MakeScanData(fullDataProvider, ref startNo, ref endNo, 1000);
                }
                else
                {
                    dataBuf = null;
                    // Without math channels, the raw scan bytes and the adjusted range come
                    // straight from the engine.
                    engine.GetRawData(ID, ref startNo, ref endNo, out dataBuf);
                }
            }
        }

        /// <summary>
        /// Raw-bytes counterpart of GetDataWithPredict. It applies the same change check on the
        /// predict data id after fetching the raw data.
        /// </summary>
        public virtual void GetRawDataWithPredict(ref long startNo, ref long endNo, out byte[] dataBuf,
            ref long predictDataId, out Dictionary<int, List<double>> predictDatas)
        {
            predictDatas = null;
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                GetRawData(ref startNo, ref endNo, out dataBuf);

                if (isPredictEnabled && predictEngine != null && resultDataProvider != null &&
                    resultDataProvider is IPredictDataProvider &&
                    predictEngine.GetPredictDataId() != predictDataId)
                {
                    var predictDataProvider = resultDataProvider as IPredictDataProvider;
                    GetPredictDataDict(predictDataProvider, out predictDatas);
                    predictDataId = predictEngine.GetPredictDataId();
                }
            }
        }

        /// <summary>
        /// Reads the header of the current data file, which is the temporary file while recording
        /// or the formal file after a finished run. Only intervalIndex 0 is handled; any other
        /// index returns OPERATION_GETITEM with every output at its default.
        /// </summary>
        public virtual ErrorCode ReadTestDataFileInfo(int intervalIndex, out List<TagInfo> tags, out long originNo,
            out DateTime originTime, out double interval, out int dataNum)
        {
            ErrorCode err = ErrorCode.OPERATION_GETITEM;
            tags = null; originNo = 0; originTime = DateTime.MinValue; interval = 0; dataNum = 0;
            if (intervalIndex == 0) 
            {
                // Holding curDataFilePathLock keeps StartRecord and StopRecord from switching the
                // path during the read. The mutex named after the file keeps the read apart from
                // writes that use the same name.
                lock (curDataFilePathLock)
                {
                    string fileName = Path.GetFileName(curDataFilePath);
                    bool result = false;
                    FileDataProvider dp = new FileDataProvider();
                    FileMutexExecutor.MutexExec(fileName, () =>
                    {
                        // A missing file leaves err at OPERATION_GETITEM. A failed open or a
                        // failed header read gives TEST_READRECORD_FILE.
                        if (File.Exists(curDataFilePath))
                        {
                            result = dp.OpenReader(curDataFilePath);
                            if (result)
                            {
                                result = dp.ReadMainInfo(false);
                                if (result)
                                {
                                    err = ErrorCode.OK;
                                }
                                else
                                {
                                    err = ErrorCode.TEST_READRECORD_FILE;
                                }
                                dp.CloseReader();
                            }
                            else
                            {
                                err = ErrorCode.TEST_READRECORD_FILE;
                            }
                        }
                    });

                    // The outputs are copied only after the mutex is released and only on success.
                    // FileDataNum is narrowed to int for dataNum.
                    if (result)
                    {
                        tags = dp.Tags;
                        originNo = dp.OriginNo;
                        originTime = dp.OriginTime;
                        interval = dp.Interval;
                        dataNum = (int)dp.FileDataNum;
                    }
                }
            }
            return err;
        }

        /// <summary>
        /// Reads scan bytes for a data-number range from the current data file, under the same path
        /// lock and file mutex as ReadTestDataFileInfo. Only intervalIndex 0 is handled.
        /// </summary>
        public virtual ErrorCode ReadTestFileScanData(int intervalIndex, ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            ErrorCode err = ErrorCode.OPERATION_GETITEM;
            dataBuf = null;
            if (intervalIndex == 0)
            {
                lock (curDataFilePathLock)
                {
                    string fileName = Path.GetFileName(curDataFilePath);
                    // Lambdas cannot capture ref parameters, so the range is copied into locals
                    // and copied back after the read, including any adjustment the provider made
                    // to it.
                    long start = startNo, end = endNo;
                    byte[] buffer = null;
                    FileMutexExecutor.MutexExec(fileName, () =>
                    {
                        if (File.Exists(curDataFilePath))
                        {
                            FileDataProvider dp = new FileDataProvider();
                            bool result = dp.OpenReader(curDataFilePath);
                            if (result)
                            {
                                // The header has to be read before the data, and the reader is
                                // closed whether or not ReadData succeeded.
                                result = dp.ReadMainInfo(false);
                                if (result)
                                {
                                    result = dp.ReadData(ref start, ref end, out buffer);
                                }
                                dp.CloseReader();
                                if (result)
                                {
                                    err = ErrorCode.OK;
                                }
                                else
                                {
                                    err = ErrorCode.TEST_READRECORD_FILE;
                                }
                            }
                            else
                            {
                                err = ErrorCode.TEST_READRECORD_FILE;
                            }
                        }
                    });
                    // These are copied back even when the file is missing. In that case startNo
                    // and endNo are unchanged and dataBuf is null.
                    startNo = start;
                    endNo = end;
                    dataBuf = buffer;
                }
            }
            return err;
        }

        /// <summary>
        /// get marks
        /// </summary>
        /// <returns></returns>
        public void GetMarks(ref int startMarkNo, ref int endMarkNo, out List<DataMark> dataMarks)
        {
            // Returns the marks whose keys fall in the requested range, where -1 for either end
            // means the first or last stored key. The first and last dictionary entries give the
            // bounds, and endMarkNo is clipped to the last key. For example, keys 3, 5 and 9 with
            // startMarkNo -1 and endMarkNo 20 give the range 3 to 9 and all three marks, while
            // startMarkNo 10 gives an empty list with both numbers left as passed.
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                dataMarks = new List<DataMark>();

                int num = displaySetting.dataMarks.Count;
                if (num > 0)
                {
                    int start = displaySetting.dataMarks.ElementAt(0).Key;
                    int end = displaySetting.dataMarks.ElementAt(num - 1).Key;
                    if (startMarkNo < 0)
                        startMarkNo = start;
                    if (endMarkNo < 0)
                        endMarkNo = end;
                    if (startMarkNo <= end)
                    {
                        if (endMarkNo > end)
                            endMarkNo = end;
                        // Keys in the range that have no mark are skipped, so gaps in the
                        // numbering return fewer marks than the width of the range.
                        for (int i = startMarkNo; i <= endMarkNo; i++)
                        {
                            if (displaySetting.dataMarks.ContainsKey(i))
                            {
                                dataMarks.Add(displaySetting.dataMarks[i]);
                            }
                        }
                    }
                }
                else
                {
                    // With no marks stored, both numbers come back as -1.
                    startMarkNo = -1;
                    endMarkNo = -1;
                    dataMarks = new List<DataMark>();
                }
            }
        }

        public bool AppendMark(DataMark mark)
        {
            // The mark goes into displaySetting under the writer lock because scans and readers
            // share that object. True is returned in every case.
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                displaySetting.AddMark(mark);
            }
            return true;
        }

        /// <summary>
        /// Delete specified or all marks
        /// </summary>
        /// <returns></returns>
        public void DeleteMarks(int monitorGroupNo, long groupMask, long startDataNo, long endDataNo)
        {
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                displaySetting.DeleteMark(monitorGroupNo, groupMask, startDataNo, endDataNo);
            }
        }

        /// <summary>
        /// Update user display setting
        /// </summary>
        /// <param name="setting">the display setting</param>
        public void UpdateDisplaySetting(byte[] setting)
        {
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                // The client's bytes replace the in-memory display setting. It reaches disk when
                // SaveDisplaySetting runs on the last Close or after a channel change.
                displaySetting.Parse(setting, false);
            }
        }

        /// <summary>
        /// Get the display setting
        /// </summary>
        /// <param name="setting">the display setting</param>
        public void GetDisplaySetting(out byte[] setting)
        {
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                // If no group has a used wave with a logical channel, every wave with a logical
                // channel, together with its group, is switched on before serializing, so the
                // client receives a setting that shows the test data.
                if (!IsDisplaySettingUsed(displaySetting))
                {
                    // Re-configurate the display setting to make the test data displayed.
                    SetDisplaySettingUse(displaySetting, true);
                }
                setting = displaySetting.GetBytes();
            }
        }

        /// <summary>
        /// the id of the test
        /// </summary>
        public long ID
        {
            get
            {
                // -1 when no setting is loaded. DeleteDAQTask compares taskID with this value.
                long id = -1;
                using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    if (Setting != null)
                        id = Setting.ID;
                }
                return id;
            }
        }
      
        /// <summary>
        /// the name of the test
        /// </summary>
        public string Name
        {
            get
            {
                // Empty string when no setting is loaded.
                string name = "";
                using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    if (Setting != null)
                        name = Setting.Name;
                }
                return name;
            }
        }

        /// <summary>
        /// the status of the test
        /// </summary>
        public TestRunStatus Status
        {
            get
            {
                // Status is 0, with no flags set, when no setting is loaded.
                TestRunStatus status = 0;
                using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    if (Setting != null)
                        status = Setting.Status;
                }
                return status;
            }
        }

        /// <summary>
        /// the data folder of the test
        /// </summary>
        public string DataFolder { get { return dataFolder; } }

        /// <summary>
        /// Path of the temporary recording file: DataFolder + "/temp//" + the test ID + ".ptf", or
        /// "DataFile" in place of the ID when no setting is loaded. For example, ID 42 gives
        /// DataFolder + "/temp//42.ptf". It is computed without taking any lock.
        /// </summary>
        public virtual string FileFullPath
        {
            get
            {
                string fullPath = DataFolder + "/temp//";
                if (Setting != null)
                {
                    fullPath += Setting.ID.ToString();
                }
                else
                {
                    fullPath += "DataFile";
                }
                fullPath += ".ptf";

                return fullPath;
            }
        }

        public virtual bool AlarmHold
        {
            get
            {
                bool hold;
                using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    // Returns the value last copied from the engine in UpdateData, which stays
                    // false when no alarms are set.
                    hold = alarmHold;
                }
                return hold;
            }
        }

        /// <summary>
        /// Open the test
        /// </summary>
        public virtual ErrorCode Open(Session session, ConfigdataEntities context, long testID, out TestSetting testSetting)
        {
            // Registers a session on the test and returns a clone of its setting. The setting is
            // loaded from the database only when it is not cached. The display setting and the
            // formal file path are prepared only when no other session has the test open. A
            // repeated open from the same session returns SESSION_TEST_ALREADYOPEN and leaves
            // testSetting null.
            ErrorCode err = ErrorCode.OK;
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                testSetting = null;

                //check whether already exists
                if (sessions.ContainsKey(session.ID))
                {
                    err = ErrorCode.SESSION_TEST_ALREADYOPEN;
                }

                //create data NO and File
                if (err == ErrorCode.OK)
                {
                    if (Setting == null) //if test status is changed to created, Setting->null, force loading from db
                    {
                        err = LoadSetting(context, testID);
                        if (err == ErrorCode.OK && Setting != null)
                        {
                            if (sessions.Count == 0)
                            {
                                // A saved .pts file is preferred. If it cannot be loaded, a
                                // default display setting is built from the channels.
                                if (!LoadDisplaySetting())
                                    ConstructDisplaySetting();

                                lock (curDataFilePathLock)
                                {
                                    // Before any recording, reads of the data file go to the
                                    // finished file's formal location.
                                    curDataFilePath = MakeFormalizeFilePath();
                                }
                            }
                        }
                    }

                    if (err == ErrorCode.OK)
                    {
                        if (Setting != null)
                        {
                            // Callers get a clone, so their edits do not reach the cached setting.
                            // The session is added only when a setting exists.
                            testSetting = Setting.CloneTest();
                            sessions.Add(session.ID, session);
                        }
                    }
                }
            }
            return err;
        }

        /// <summary>
        /// Close the test
        /// </summary>
        public virtual ErrorCode Close(Guid sessionID)
        {
            // Removes the session and saves the display setting once no sessions remain. An
            // unknown session returns SESSION_TEST_NOTOPEN, but the save still happens if the
            // count is zero.
            ErrorCode err = ErrorCode.OK;
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                //check whether session exists
                if (!sessions.ContainsKey(sessionID))
                {
                    err = ErrorCode.SESSION_TEST_NOTOPEN;
                }

                if (err == ErrorCode.OK)
                {
                    sessions.Remove(sessionID);
                }

                if (sessions.Count == 0)
                {
                    SaveDisplaySetting();
                }
            }
            return err;
        }

        /// <summary>
        /// Update the test.
        /// Note:Because this operation is completed on client, users must confirm that the session is valid.
        /// 
        /// If session not open the test, set err to not opened, otherwise write to db
        /// </summary>
        public virtual ErrorCode UpdateSetting(Session session, ConfigdataEntities context, TestSetting ts)
        {
            ErrorCode err = ErrorCode.OK;
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                // Requires a cached setting, because its status is read here. A channel change
                // only counts while the test is still in created state.
                bool testChExtTypeChanged = TestRunnerStatusHelper.IsTestCreated(Setting.Status) && TestSetting.IsTestSettingChannelChanged(Setting, ts);

                //update to cache and db, keep status
                ts.Status = Setting.Status;
                // Replaces the cached setting with ts while keeping the current run status, then
                // writes ts to the database.
                Setting = ts;
                if (!DBTest.Update(context, ts))
                {
                    err = ErrorCode.OPERATION_UPDATE;
                }

                // After a successful write with changed channels, the display setting is rebuilt
                // and saved so its waves match the new channel list.
                if (err == ErrorCode.OK && testChExtTypeChanged)
                {
                    ConstructDisplaySetting();
                    SaveDisplaySetting();
                }
            }
            return err;
        }

        /// <summary>
        /// Check if the test is unused
        /// </summary>
        public bool IsUnused()
        {
            bool unused = false;
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                // Unused means no session has the test open and the running bits of Status are not
                // RUNNING. Status takes the reader lock again on this thread.
                unused = (sessions.Count <= 0 && ((Status & TestRunStatus.TR_RUNNING_MASK) != TestRunStatus.TR_RUNNING));
            }
            return unused;
        }


        /// <summary>
        /// Start the test
        /// </summary>
        public virtual ErrorCode Start(ConfigdataEntities context)
        {
            // Starts a created test by mounting the devices and creating the engine task, starting
            // the engine, then setting the running state, alarm trackers and marks and starting
            // the scan thread. When the setting is missing or the test is not in created state,
            // nothing happens and OK is returned. Any failure after the task exists deletes the
            // task and unmounts the devices again.
            ErrorCode err = ErrorCode.OK;
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                if (Setting != null && TestRunnerStatusHelper.IsTestCreated(Status))
                {
                    bool res = false;

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Start to test.");

                    // -1 means the engine refused the task, and it is reported as
                    // DRIVER_LICENSE_EXCEED.
                    long tmpTaskID = CreateDAQTask(true); //create the test, newSession = true
                    if (tmpTaskID == -1)
                    {
                        err = ErrorCode.DRIVER_LICENSE_EXCEED;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Failed to test because reach max test number.");
                    }
                    else
                    {
                        // Only a task whose ID equals the test ID is kept and started. Any other
                        // returned ID leaves res false and gives OPERATION_ADDTEST.
                        if (tmpTaskID == ID)
                        {
                            taskID = tmpTaskID;
                            res = engine.Start(ID);
                        }
                        err = res ? ErrorCode.OK : ErrorCode.OPERATION_ADDTEST;
                    }

                    if (err == ErrorCode.OK)
                    {
                        try
                        {
                            // The math and predict flags must be set before the scan thread runs,
                            // because UpdateData reads them on its first scan to build the
                            // providers.
                            CheckMathConfigValid();
                            CheckPredictEnabled();
                            // SetTestStatus stamps the start time when moving from created to
                            // running.
                            SetTestStatus(context, TestRunStatus.TR_RUNNING);
                            CreateChannelAlarmStatusList();
                            displaySetting.ResetMarks();
                            IsAlarmSetted = Setting.IsAlarmSetted();
                            // By the time the thread starts, the status, alarm trackers, marks and
                            // alarm flag are already set for this run.
                            scanThread.Start();
                            OnStart();
                        }
                        catch (Exception ex)
                        {
                            // An exception in these steps is logged and returns OPERATION_NORMAL
                            // after the task is removed.
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Start test failed.");
                            LogWriter.Instance.WriteToLog(ex);
                            err = ErrorCode.OPERATION_NORMAL;
                            DeleteDAQTask();
                        }
                    }
                    else
                        DeleteDAQTask();
                }
            }

            return err;
        }

        /// <summary>
        /// Stop the test
        /// </summary>
        public virtual ErrorCode Stop(ConfigdataEntities context, TestRunStatus status = TestRunStatus.TR_FINISHED)
        {
            // Ends a running test and, for a finished status, formalizes the data file. If
            // recording never began, meaning no file provider exists yet, the call becomes Cancel.
            // Otherwise the scan thread is stopped and the task deleted with no lock held, then
            // the file is closed, math and predict are dropped, the engine is stopped and the new
            // status is written. OnStop runs for a finished, non-pausing status on either path,
            // unless another stop was already in progress.
            ErrorCode err = ErrorCode.OK;

            if (TestRunnerStatusHelper.IsTestRunning(Status))
            {
                if (fileDataProvider != null)
                {
                    using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                    {
                        // A stop or cancel already in progress makes this call return OK without
                        // doing anything.
                        if (isTestStopping)
                            return err;
                        isTestStopping = true;
                    }

                    // The scan callback takes this same writer lock in UpdateData, so the scan
                    // thread is stopped while no lock is held. The argument is true when the
                    // caller passed a context.
                    scanThread.Stop(context != null);

                    // The devices are unmounted and the engine task removed before the file is
                    // closed and the engine is stopped.
                    DeleteDAQTask();
                    using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                    {
                        // A finished status moves the temporary file to its formal path and posts
                        // a saved message on success. Any other status closes the file where it
                        // is, without moving it.
                        if (TestRunnerStatusHelper.IsTestFinished(status))
                        {
                            if (StopRecord(true))
                            {
                                MessageManager.Manager.AppendMessage(ID, InstantMessageCode.TAIL_MSG_TEST_SAVED, Name);
                            }
                        }
                        else
                        {
                            StopRecord(false);
                        }

                        //clear resource
                        StopMathEngine();
                        ClearPredict();
                        engine.Stop(ID);

                        // UpdateData calls Stop with a null context from the scan thread. In that
                        // case the shared database context is used under its lock.
                        if (context != null)
                        {
                            SetTestStatus(context, status);
                        }
                        else
                        {
                            GlobalDBContext.Context.AcquireLock();
                            try
                            {
                                SetTestStatus(GlobalDBContext.Context.DBContext, status);
                            }
                            finally
                            {
                                GlobalDBContext.Context.ReleaseLock();
                            }
                        }

                        // Cleared inside the lock, so a later stop or cancel can run once this one
                        // has written the status.
                        isTestStopping = false;
                    }

                    // Only the stop that comes without a context, which is the one UpdateData
                    // starts itself, raises TestAutoStopped.
                    if (context == null && TestAutoStopped != null)
                    {
                        TestAutoStopped(this, null);
                    }
                }
                else
                {
                    // No file provider means the scans never created one, so the run is cancelled
                    // and returned to created state instead.
                    err = Cancel(context);
                }

                // OnStop, with its post-execute program, runs only for a finished status that is
                // not a pause.
                if (TestRunnerStatusHelper.IsTestFinished(status) && !TestRunnerStatusHelper.IsTestPausing(status))
                {
                    OnStop(context);
                }
            }

            return err;
        }

        /// <summary>
        /// Cancel the test
        /// </summary>
        public virtual ErrorCode Cancel(ConfigdataEntities context)
        {
            ErrorCode err = ErrorCode.OK;
            // Aborts a running test and returns it to created state. The teardown mirrors Stop:
            // StopRecord runs with needFormalize true, then whatever remains at FileFullPath is
            // deleted. A test that is not running, or a cancel while another stop is in progress,
            // returns OK and does nothing.
            if (TestRunnerStatusHelper.IsTestRunning(Status)) // Only cancel running task
            {
                using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    if (isTestStopping)
                        return err;
                    isTestStopping = true;
                }

                // As in Stop, the scan thread is stopped with no lock held, because its callback
                // takes the writer lock.
                scanThread.Stop(context != null);

                DeleteDAQTask();
                using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    //clear resource
                    StopRecord(true);
                    //data provider need to stop before MathEngine and Predict and engine
                    StopMathEngine();
                    ClearPredict();
                    engine.Stop(ID);

                    try
                    {
                        // File.Delete does not throw for a missing file. Other failures are logged
                        // and the cancel continues.
                        File.Delete(FileFullPath);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }

                    // Moving to created state clears both the start and end times through
                    // SetTestStatus.
                    if (context != null)
                    {
                        SetTestStatus(context, TestRunStatus.TR_CREATED);
                    }
                    else
                    {
                        GlobalDBContext.Context.AcquireLock();
                        try
                        {
                            SetTestStatus(GlobalDBContext.Context.DBContext, TestRunStatus.TR_CREATED);
                        }
                        finally
                        {
                            GlobalDBContext.Context.ReleaseLock();
                        }
                    }

                    isTestStopping = false;
                }

                // OnCancel runs with no lock held, after the status has already been set to
                // created.
                OnCancel();//for example:pause cancel
            }

            return err;
        }

        /// <summary>
        /// Reset the test
        /// </summary>
        public virtual ErrorCode Reset(ConfigdataEntities context, TestSetting ts)
        {
            ErrorCode err = ErrorCode.OK;
            // Only a finished test is reset. Its temporary file is removed, and ts, with its
            // status forced to created, becomes the cached and stored setting. For any other state
            // OK is returned and ts is ignored.
            if (TestRunnerStatusHelper.IsTestFinished(Status)) //only reset finished test
            {
                using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    try
                    {
                        if (File.Exists(FileFullPath))
                        {
                            File.Delete(FileFullPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }

                    ts.Status = TestRunStatus.TR_CREATED;
                    Setting = ts;
                    if (!DBTest.Update(context, ts))
                    {
                        err = ErrorCode.OPERATION_UPDATE;
                    }
                }
            }

            return err;
        }

        /// <summary>
        ///  对测试进行trigger
        /// </summary>
        /// <param name="context">数据库连接句柄</param>
        /// <param name="triggerType">触发方式</param>
        /// <param name="param">扩展参数</param>
        /// <param name="testChanged">返回通道状态信息是否发生改变</param>
        /// <returns></returns>
        public virtual ErrorCode TriggerTest(ConfigdataEntities context, int triggerType, object param, out bool testChanged)
        {
            //for RT test trigger
            testChanged = false;
            // The base implementation does nothing and reports no change. Overrides handle their
            // own trigger types.
            return ErrorCode.OK;
        }

        /// <summary>
        /// 取消部分完成的测试，使其变为CREATED状态
        /// </summary>
        /// <param name="context">数据库连接句柄</param>
        /// <param name="ts">测试</param>
        /// <returns></returns>
        public virtual ErrorCode CancelPartialTest(ConfigdataEntities context, TestSetting ts)
        {
            ErrorCode err = ErrorCode.OK;
            // For a finished or pausing test, ts is stored in the cache and the database with its
            // status set to the pausing mask combined with finished. Other states return OK and
            // ignore ts.
            if (TestRunnerStatusHelper.IsTestFinished(Status) || TestRunnerStatusHelper.IsTestPausing(Status))  //only reset partial finished test
            {
                using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    ts.Status = TestRunStatus.TR_PAUSING_MASK | TestRunStatus.TR_FINISHED;
                    Setting = ts;
                    if (!DBTest.Update(context, ts))
                    {
                        err = ErrorCode.OPERATION_UPDATE;
                    }
                }
            }

            return err;
        }

        /// <summary>
        /// Acknowledges this test's alarms in the engine under the writer lock.
        /// </summary>
        public void AckAlarm()
        {
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                engine.AckAlarm(ID);
            }
        }

        /// <summary>
        /// get a cloned copy of test setting for other part to access
        /// </summary>
        /// <returns></returns>
        public TestSetting GetTestSetting()
        {
            TestSetting ts = null;
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                if (Setting != null)
                {
                    // Returns null when no setting is loaded. Otherwise the clone lets callers
                    // read or edit it without holding the lock.
                    ts = Setting.CloneTest();
                }
            }
            return ts;
        }

        /// <summary>
        /// Writes one value to the tag at tagIndex through the engine under the writer lock. OK is
        /// returned whatever the engine does with the write.
        /// </summary>
        public virtual ErrorCode WriteData(int tagIndex, double value)
        {
            ErrorCode err = ErrorCode.OK;
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                engine.WriteData(ID, tagIndex, value);
            }
            return err;
        }

        /// <summary>
        /// Sends a text command to the device behind tagIndex under the writer lock. The reply
        /// comes back in recvMessage and OK is returned.
        /// </summary>
        public virtual ErrorCode ExecuteOnDevice(int tagIndex, string command, out string recvMessage)
        {
            recvMessage = "";

            ErrorCode err = ErrorCode.OK;
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                engine.ExecuteOnDevice(ID, tagIndex, command, out recvMessage);
            }
            return err;
        }

        /// <summary>
        /// Same as the tag-index overload, but the device is chosen by name.
        /// </summary>
        public virtual ErrorCode ExecuteOnDevice(string devName, string command, out string recvMessage)
        {
            recvMessage = "";

            ErrorCode err = ErrorCode.OK;
            using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                engine.ExecuteOnDevice(ID, devName, command, out recvMessage);
            }
            return err;
        }

        /// <summary>
        /// Converts the JSON command into a typed call, runs it on the device mapped to tagIndex
        /// and returns the out arguments as JSON. This runs under the reader lock, unlike
        /// ExecuteOnDevice, and returns OK.
        /// </summary>
        public virtual ErrorCode ExecuteOnDeviceEx(int tagIndex, string commandJson, out string outParamJson)
        {
            ErrorCode err = ErrorCode.OK;
            outParamJson = "";
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                DevExecuteInfo info = ParseDevExecuteInfo(commandJson);
                engine.ExecuteOnDeviceEx(ID, tagIndex, info);

                outParamJson = JsonConvert.SerializeObject(info.OutArgs);
            }

            return err;
        }

        /// <summary>
        /// design for MET driver execute function
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="commandJson"></param>
        /// <param name="outParamJson"></param>
        /// <returns></returns>
        public virtual ErrorCode ExecuteOnDeviceEx(string devName, string commandJson, out string outParamJson)
        {
            ErrorCode err = ErrorCode.OK;
            outParamJson = "";
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                DevExecuteInfo info = ParseDevExecuteInfo(commandJson);
                // A false engine result is reported as OPERATION_ADDTEST, but the out arguments
                // are serialized in both cases.
                bool res = engine.ExecuteOnDeviceEx(ID, devName, info);
                outParamJson = JsonConvert.SerializeObject(info.OutArgs);

                if(!res)
                    err = ErrorCode.OPERATION_ADDTEST;
            }

            return err;
        }

        /// <summary>
        /// Parse the Dev Execute Info from Json string.
        /// </summary>
        /// <param name="commandJson">Dev Execute Command represented by Json string</param>
        /// <returns></returns>
        private DevExecuteInfo ParseDevExecuteInfo(string commandJson)
        {
            // Deserializes the command, then re-reads each raw element of Args from the JSON and
            // converts it to the type of the matching method parameter. The declared parameters,
            // deserialized args and raw args must all have the same count; otherwise the args are
            // left as deserialized and the mismatch is logged. Any exception is logged and ends
            // conversion, including a refused parameter type. info is returned as far as
            // conversion got, or null if the first deserialization threw.
            DevExecuteInfo info = null;
            try
            {
                info = JsonConvert.DeserializeObject <DevExecuteInfo>(commandJson);
                if (info.Method.Parameters.Count == info.Args.Count)
                {
                    JArray array = (JArray)JObject.Parse(commandJson)["Args"];
                    if (array.Count == info.Method.Parameters.Count)
                    {
                        for (int i = 0; i < info.Method.Parameters.Count; i++)
                        {
                            string argStr = array[i].ToString();
                            Type mpType = info.Method.Parameters[i].Type;
                            // A type that IsDeviceParameterType refuses throws here. The catch
                            // below turns that into a log entry and leaves the remaining arguments
                            // unconverted.
                            if (!IsDeviceParameterType(mpType))
                            {
                                throw new ArgumentException("Parameter type not allowed: " + mpType);
                            }
                            if (mpType == typeof(string))
                            {
                                // String parameters take the token's text as it stands.
                                info.Args[i] = argStr;
                            }
                            else if ((mpType == typeof(double) || mpType == typeof(double).MakeByRefType()) &&
                                (argStr == "NaN" || argStr == "NegativeInfinity" || argStr == "PositiveInfinity"))
                            {
                                if (argStr == "NaN")
                                {
                                    info.Args[i] = double.NaN;
                                }
                                else if (argStr == "NegativeInfinity")
                                {
                                    info.Args[i] = double.NegativeInfinity;
                                }
                                else if (argStr == "PositiveInfinity")
                                {
                                    info.Args[i] = double.PositiveInfinity;
                                }
                            }
                            else if ((mpType == typeof(float) || mpType == typeof(float).MakeByRefType()) &&
                                (argStr == "NaN" || argStr == "NegativeInfinity" || argStr == "PositiveInfinity"))
                            {
                                if (argStr == "NaN")
                                {
                                    info.Args[i] = float.NaN;
                                }
                                else if (argStr == "NegativeInfinity")
                                {
                                    info.Args[i] = float.NegativeInfinity;
                                }
                                else if (argStr == "PositiveInfinity")
                                {
                                    info.Args[i] = float.PositiveInfinity;
                                }
                            }
                            else if (mpType.IsEnum || (mpType.GetElementType() != null && mpType.GetElementType().IsEnum))
                            {
                                Type eType = mpType;
                                if (mpType.GetElementType() != null && mpType.GetElementType().IsEnum)
                                {
                                    eType = mpType.GetElementType();
                                }

                                int eNum = 0;
                                if (int.TryParse(argStr, out eNum))
                                {
                                    info.Args[i] = Enum.ToObject(eType, eNum);
                                }
                                else
                                {
                                    info.Args[i] = JsonConvert.DeserializeObject(argStr, eType);
                                }
                            }
                            else if (mpType.IsByRef && mpType.GetElementType() != null)
                            {
                                if (mpType.GetElementType() != typeof(string))
                                {
                                    info.Args[i] = JsonConvert.DeserializeObject(argStr, mpType.GetElementType());
                                }
                                else
                                {
                                    info.Args[i] = argStr;
                                }
                            }
                            else
                            {
                                // Every other type is deserialized from the token text into the
                                // declared type.
                                info.Args[i] = JsonConvert.DeserializeObject(argStr, mpType);
                            }
                        }
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Arguments count not match.");
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Parameter count not match.");
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Device execute info parse failed.");
                LogWriter.Instance.WriteToLog(e);
            }
            return info;
        }

        /// <summary>
        /// Whether a device method may take the type: a primitive, a string or a type of the device
        /// interfaces' assembly, by reference or in a list.
        /// </summary>
        private static bool IsDeviceParameterType(Type type)
        {
            // A by-reference type is stripped first, then a List<T> is unwrapped once. For
            // example, ref List<int> becomes List<int>, then int, which is primitive and allowed.
            // List<List<int>> unwraps only once and is refused, because List<int> is not
            // primitive, not string and not from the device assembly.
            if (type.IsByRef)
                type = type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                type = type.GetGenericArguments()[0];
            return type.IsPrimitive || type == typeof(string) || type.Assembly == typeof(DevExecuteInfo).Assembly;
        }

        /// <summary>
        /// Check the device check function type.
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="devFuncInterface"></param>
        /// <param name="isImplemented"></param>
        /// <returns></returns>
        public virtual ErrorCode CheckDeviceFunctionType(string devName, string devFuncInterface, out bool isImplemented)
        {
            var err = ErrorCode.OK;
            isImplemented = false;
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                // The answer is returned through isImplemented, and the error code is always OK.
                isImplemented = engine.CheckDeviceFunctionType(ID, devName, devFuncInterface);
            }

            return err;
        }

        /// <summary>
        /// Get Function Type Devices
        /// </summary>
        /// <param name="devFuncInterface"></param>
        /// <param name="devNames"></param>
        /// <returns></returns>
        public virtual ErrorCode GetFunctionTypeDevices(string devFuncInterface, out List<string> devNames)
        {
            var err = ErrorCode.OK;
            using (ReaderLockWrapper lck = new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                // devNames comes from the engine, and the error code is OK whatever the engine
                // returns.
                engine.GetFunctionTypeDevices(ID, devFuncInterface, out devNames);
            }

            return err;
        }

        /// <summary>
        /// Runs on every scan while the test is running. The first scan that finds engine data sets
        /// up the math and predict engines and a file provider seeded with everything the engine
        /// holds so far. Later scans fetch the raw data after the last number read, pass it through
        /// the math engine, append it to the file provider and run prediction. Every
        /// fileWrittenCounterStep scans the file is written if something new arrived. A failed file
        /// start or write, or reaching maxDataNum, stops the test as ungraceful once the lock is
        /// released.
        /// </summary>
        protected virtual void UpdateData(long counter)
        {
            if ((Status & TestRunStatus.TR_RUNNING_MASK) == TestRunStatus.TR_RUNNING)
            {
                bool isOk = true;
                using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    if (fileDataProvider == null)//fileData for recording
                    {
                        long originNo = -1;
                        long term = -1;
                        // An originNo and term of -1 request the whole available range. term comes
                        // back as the last number the seed covers.
                        IDataProvider origData = engine.GetDataProvider(ID, ref originNo, ref term, -1);
                        if (origData != null)
                        {
                            SetupMathEngine(origData);
                            SetupPredictEngine(origData);
                            // With math channels, the file records the combined provider, so the
                            // math channels are stored alongside the measured ones.
                            if (fullDataProvider != null)
                                fileDataProvider = CreateFileDataProvider(fullDataProvider);
                            else
                                fileDataProvider = CreateFileDataProvider(origData);

                            // Reading resumes right after the seeded data. For example, a seed
                            // ending at 199 makes the next scan ask for 200 onward.
                            readDataNo = term + 1;
                            readyToRecord = true;
                        }
                    }
                    else
                    {
                        long readerNo = readDataNo;
                        long readerEnd = -1;
                        byte[] buffer = null;
                        // A readerEnd of -1 asks for everything new, and the engine sets readerNo
                        // and readerEnd to the range it returned. For example, a read returning
                        // 200 to 249 sets readDataNo to 250.
                        engine.GetRawData(ID, ref readerNo, ref readerEnd, out buffer);
                        readDataNo = readerEnd + 1;

                        if (IsAlarmSetted)
                        {
                            alarmHold = engine.GetAlarmHold(ID);
                        }

                        // The temporary file is created once, on the scan after setup. A failure
                        // sets isOk false, which stops the test below.
                        if (readyToRecord)
                        {
                            isOk = StartRecord();
                            readyToRecord = false;
                        }

                        if (buffer != null)
                        {
                            if (measDataProvider != null)
                            {
                                // The measured copy is updated before mathEngine.Execute so the
                                // math channels see the new samples.
                                measDataProvider.AppendData(readerNo, buffer);
                            }

                            if (fullDataProvider != null && measDataProvider != null && mathEngine != null)
                            {
                                mathEngine.Execute();
                                // The buffer is rebuilt from the combined provider over the same
                                // range, so the file gets the measured and math channels together.
                                buffer = DataProviderHelper.MakeScanData(fullDataProvider, ref readerNo, ref readerEnd, int.MaxValue);
                            }

                            AppendFileData(readerNo, readerEnd, buffer);

                            // The predict engine runs after the file append, on data its source
                            // provider already received through the steps above.
                            if (isPredictEnabled && predictEngine != null)
                            {
                                predictEngine.Execute();
                            }

                            OnDataUpdated();
                        }

                        // Writing happens only on every fileWrittenCounterStep-th scan and only
                        // while isOk is true, so a failed StartRecord skips the write.
                        if ((fileDataProvider != null) && (counter % fileWrittenCounterStep == 0) && isOk)
                        {
                            FileDataProvider dp = fileDataProvider as FileDataProvider;
                            //Do not need write file if no new data or mark added, avoid triggering save&renew in SaveFileControl
                            if (dp.NewDataOrMarkAdded)
                            {
                                isOk = WriteDataFile();
                            }

                            // If there is not enough space on disk for data writing,
                            // the WriterDataFile method will return false,
                            // the message box will prompt on client, and the test will be stopped.

                            //The max file size is 1000,000,000
                            if (dp.NextNo >= maxDataNum)
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format
                                    ("Test[{0}] stop automatically because dataProvider reached max data num {1} in DAQTestBase", 
                                    Setting.Name, dp.NextNo));
                                isOk = false;
                            }
                        }
                    }
                }

                if (!isOk)
                {
                    // Stop takes the writer lock itself, so it is called after this method's lock
                    // is released. The null context makes Stop use the shared database context and
                    // raise TestAutoStopped.
                    Stop(null, TestRunStatus.TR_UNGRACEFUL_MASK);
                    // The testbox is then told that this test's setting changed.
                    NotifyTBTestChanged();
                }
            }
        }

        /// <summary>
        /// Appends the scan's buffer to the file provider and, when alarms are configured, feeds
        /// each sample's status words to the channel alarm trackers. It does nothing before the
        /// file provider exists.
        /// </summary>
        protected virtual void AppendFileData(long startNo, long endNo, byte[] buffer)
        {
            if (fileDataProvider != null)
            {
                fileDataProvider.AppendData(startNo, buffer);
                if (IsAlarmSetted)
                    UpdateAlarmStatus(fileDataProvider, startNo, endNo);
            }
        }

        protected virtual bool StartRecord()
        {
            // Picks the write step from the sampling interval in seconds: under 0.001 gives 1,
            // under 0.1 gives 10, and anything else gives 50. For example, 0.01 s gives 10 scans,
            // about one second at the 100 ms scan rate. It then replaces any old temporary file
            // with an empty one, opens the writer on it and writes the header under the file
            // mutex.
            if (fileDataProvider.Interval < 0.001)
                fileWrittenCounterStep = 1;
            else if (fileDataProvider.Interval < 0.1)
                fileWrittenCounterStep = 10;
            else
                fileWrittenCounterStep = 50;

            bool result = true;
            FileDataProvider dp = fileDataProvider as FileDataProvider;
            string newFile = FileFullPath;
            try
            {
                if (File.Exists(newFile))
                    File.Delete(newFile);
            }
            catch (Exception e)
            {
                result = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, 
                    string.Format("Failed to delete exist file[{0}] in DAQTestBase.StartRecord(). Exception:{1}", newFile, e.Message));
            }

            try
            {
                // Create followed by Close leaves a zero-length file for OpenWriter. A failed
                // delete or create skips opening entirely.
                File.Create(newFile).Close();
            }
            catch (Exception e)
            {
                result = false;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Failed to create file[{0}] in DAQTestBase.StartRecord(). Exception:{1}", newFile, e.Message));
            }

            if (result)
            {
                result = dp.OpenWriter(newFile);
                if (result)
                {
                    FileMutexExecutor.MutexExec(Path.GetFileName(newFile), () =>
                    {
                        result = dp.WriteInfo();
                    });
                    // The path switches to the temporary file as soon as the writer is open, even
                    // if writing the header failed, so later file reads go to it.
                    lock (curDataFilePathLock)
                    {
                        curDataFilePath = newFile;
                    }

                    if (!result)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            string.Format("Failed to WriteInfo[{0}] in DAQTestBase.StartRecord().", newFile));
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Failed to OpenWriter[{0}] in DAQTestBase.StartRecord().", newFile));
                }
            }

            if (!result)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Failed to start record[{0}] in DAQTestBase.StartRecord().", newFile));
            }

            return result;
        }
        /// <summary>
        /// Writes the remaining data and marks under the file mutex, closes the writer and, when
        /// needFormalize is true, merges the mark file and moves the temporary file to its formal
        /// path. The provider is cleared and true is returned even if all three move attempts fail.
        /// An earlier exception returns false and keeps the provider.
        /// </summary>
        protected virtual bool StopRecord(bool needFormalize)
        {
            bool result = false;
            if (fileDataProvider != null)
            {
                try
                {
                    FileDataProvider dp = fileDataProvider as FileDataProvider;
                    FileMutexExecutor.MutexExec(Path.GetFileName(FileFullPath), () =>
                    {
                        dp.WriteData();
                        dp.WriteMark();
                    });
                    dp.CloseWriter();
                    if (needFormalize)
                    {
                        dp.MergeMarkFile();
                        FileInfo fi = new FileInfo(FileFullPath);
                        string formalizePath = MakeFormalizeFilePath();

                        lock (curDataFilePathLock)
                        {
                            //moving might fail when the file is opened by doasync trend in startup of MonitorProcss
                            int i = 0;
                            // The move is tried three times, 20 ms apart. curDataFilePath follows
                            // the file only after a move succeeds.
                            for (; i < 3; i++)
                            {
                                try
                                {
                                    fi.MoveTo(formalizePath);
                                    curDataFilePath = formalizePath;
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to move data file to DataFolder");
                                    break;
                                }
                                catch
                                {
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Failed to move data file to DataFolder, the file was occupied, retry...");
                                    Thread.Sleep(20);
                                }
                            }
                            // After three failed attempts i is 3, and the file stays at the
                            // temporary path.
                            if (i == 3)
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Failed to move data file to DataFolder");
                            }
                        }
                    }
                    fileDataProvider = null;
                    result = true;
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, 
                        string.Format("Failed to stop record. Path:{0}, Exception:{1}", FileFullPath, e.Message));
                }
            }
            return result;
        }

        /// <summary>
        /// Writes pending data and then marks under the mutex named after the temporary file. Marks
        /// are skipped if the data write fails. Returns false when there is no file provider or an
        /// exception occurs.
        /// </summary>
        protected virtual bool WriteDataFile()
        {
            bool result = false;
            if (fileDataProvider != null)
            {
                FileDataProvider dp = fileDataProvider as FileDataProvider;
                string fileName = FileFullPath;
                try
                {
                    FileMutexExecutor.MutexExec(System.IO.Path.GetFileName(fileName), () =>
                    {
                        result = dp.WriteData();
                        if (result)
                            result = dp.WriteMark();
                    });
                }
                catch(Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Error occured when trying to write data to file: " + e.ToString());
                }
            }
            return result;
        }


        /// <summary>
        /// Every 20 scans, takes the engine's device status list and compares it with the previous
        /// one position by position. A change from init or error to ok or fixed posts a connected
        /// message, and a change from ok or fixed to error posts a disconnected message. Positions
        /// map to the devices array by index, and only positions present in both lists are
        /// compared, so the first call after construction compares against an empty list and posts
        /// nothing.
        /// </summary>
        protected virtual void UpdateDeviceStatus(long counter)
        {
            if ((Status & TestRunStatus.TR_RUNNING_MASK) == TestRunStatus.TR_RUNNING)
            {
                using (WriterLockWrapper lck = new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
                {
                    List<DeviceCommStatus> last = deviceStatuses;
                    deviceStatuses = engine.GetDeviceStatus(ID);
                    for (int i = 0; i < last.Count && i < deviceStatuses.Count; i++)
                    {
                        // Notify device connecting event.
                        if (last[i] == DeviceCommStatus.DM_STATUS_INIT || last[i] == DeviceCommStatus.DM_STATUS_ERROR)
                        {
                            if (deviceStatuses[i] == DeviceCommStatus.DM_STATUS_OK ||
                                deviceStatuses[i] == DeviceCommStatus.DM_STATUS_DATAERRFIXED)
                            {
                                MessageManager.Manager.AppendMessage(ID, InstantMessageCode.DEVICE_CONNECTED, Name, devices[i].Name);
                            }
                        }

                        // Notify disconnect event.
                        if (last[i] == DeviceCommStatus.DM_STATUS_OK || last[i] == DeviceCommStatus.DM_STATUS_DATAERRFIXED)
                        {
                            if (deviceStatuses[i] == DeviceCommStatus.DM_STATUS_ERROR)
                            {
                                MessageManager.Manager.AppendMessage(ID, InstantMessageCode.DEVICE_DISCONNECTED, Name, devices[i].Name);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Passes every sample's status word in [startNo, endNo] to the matching channel tracker,
        /// limited to the smaller of the tag count and the tracker count. For example, samples 100
        /// to 102 with 4 tags and 4 trackers give 12 updates.
        /// </summary>
        protected virtual void UpdateAlarmStatus(IDataProvider data, long startNo, long endNo)
        {
            if (data != null)
            {
                for (long dataNo = startNo; dataNo <= endNo; dataNo++)
                {
                    for (int i = 0; i < data.TagNum && i < channelAlarms.Count; i++)
                    {
                        double value = 0;
                        ushort status = 0;
                        data.GetData(i, dataNo, out value, out status);
                        channelAlarms[i].UpdateData(status);
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Creates the file provider from the source's tags, origin number, origin time and
        /// interval, with a capacity computed using factor 10. It gets fresh start and file GUIDs
        /// and the test name as its header, then receives all data the source already holds. The
        /// local maxDataNum hides the class constant.
        /// </summary>
        protected virtual IDataProvider CreateFileDataProvider(IDataProvider data)
        {
            long originNo = data.OriginNo;
            DateTime originTime = data.OriginTime;
            List<TagInfo> tags = data.Tags;
            int maxDataNum = DataProviderHelper.CalcMaxDataNum(data.Interval, 10);

            FileDataProvider fileDp = new FileDataProvider(tags, originNo, originTime, data.Interval, maxDataNum, true, false, true,
                                            displaySetting);

            if (fileDp != null)
            {
                fileDp.StartGuid = Guid.NewGuid();
                fileDp.FileGuid = Guid.NewGuid();
                fileDp.FileHeaderStr = Setting.Name;

                fileDp.AppendData(data);
            }
            return fileDp;
        }

        /// <summary>
        /// Gives every device the serialized DeviceConfig in its ext field and mounts it, then
        /// creates the task from a copy of the setting without the channels of devices not in the
        /// array. Returns the engine's task ID, where -1 means the engine refused the task.
        /// </summary>
        protected virtual long CreateDAQTask(bool newSession = true)
        {
            DeviceConfig config = new DeviceConfig();
            config.NewSession = newSession;

            byte[] cfgBin = config.SerializeBinary();

            foreach (DeviceSetting dev in devices)
            {
                dev.ext = cfgBin;
                engine.MountDevice(dev);
            }

            var testSetting = FilterGA10Channels(Setting, devices);
            return engine.CreateTask(TaskType.TT_PTEST, testSetting, devices);
        }

        /// <summary>
        /// Unmounts every device, and deletes the task only if this object created it, meaning
        /// taskID equals ID. taskID is then reset, so a second call deletes nothing.
        /// </summary>
        protected virtual void DeleteDAQTask()
        {
            if (devices != null)
            {
                foreach (DeviceSetting dev in devices)
                {
                    engine.UnmountDevice(dev);
                }
            }

            if (taskID == ID)
            {
                engine.DeleteTask(ID);
                taskID = -1;
            }
        }

        protected void CreateDataFolder()
        {
            try
            {
                // The folder is DataFolder plus the setting's relative path. An empty DataFolder
                // skips creation, and errors are logged rather than thrown.
                if (DataFolder.Length > 0) //If there is dataFolder param in configurationsettings, create the folder
                {
                    string fullFolderPath = DataFolder + Setting.MakeRelativeFilePath(); //for drag&drop 06/02/2014
                    if (!Directory.Exists(fullFolderPath))
                    {
                        Directory.CreateDirectory(fullFolderPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
        }

        private ErrorCode LoadSetting(ConfigdataEntities context, long testID)
        {
            ErrorCode err = ErrorCode.OK;

            TestSetting ts = null;
            // The setting is cached only when the database returns one with a positive ID.
            // Otherwise OPERATION_GETITEM is returned and Setting is left as it was.
            if (DBTest.GetItem(context, testID, out ts) && ts != null && ts.ID > 0)
            {
                Setting = ts;
            }
            else
            {
                err = ErrorCode.OPERATION_GETITEM;
            }

            return err;
        }

        /// <summary>
        /// Writes the status to the cache and the database with times that fit the transition.
        /// Created to running stamps the start time with now. Running to finished or ungraceful
        /// keeps the start time, stamps the end time with now and keeps the partial DACQ-stopped
        /// bit. Any move to created clears both times, and pausing to running keeps the start and
        /// clears the end. A transition not listed writes nothing, and the read-back then compares
        /// the stored status with newStatus and logs any difference.
        /// </summary>
        protected void SetTestStatus(ConfigdataEntities context, TestRunStatus newStatus)
        {
            if (Setting != null)
            {
                TestRunStatus orgStatus = Setting.Status;
                if ((orgStatus & TestRunStatus.TR_RUNNING_MASK) == TestRunStatus.TR_CREATED &&
                    (newStatus & TestRunStatus.TR_RUNNING_MASK) == TestRunStatus.TR_RUNNING)
                {
                    UpdateTestStatus(context, newStatus, DateTime.Now, DateTime.MinValue);
                }

                if ((orgStatus & TestRunStatus.TR_RUNNING_MASK) == TestRunStatus.TR_RUNNING)
                {
                    if ((newStatus & TestRunStatus.TR_RUNNING_MASK) == TestRunStatus.TR_FINISHED ||
                        (newStatus & TestRunStatus.TR_RUNNING_MASK) == TestRunStatus.TR_UNGRACEFUL_MASK)
                    {
                        if ((orgStatus & TestRunStatus.TR_PARTIAL_MASK) == TestRunStatus.TR_PARTIAL_DACQSTOPPED)
                        {
                            UpdateTestStatus(context, newStatus | TestRunStatus.TR_PARTIAL_DACQSTOPPED, Setting.StartTime, DateTime.Now);
                        } else
                            UpdateTestStatus(context, newStatus, Setting.StartTime, DateTime.Now);
                    }
                }

                if ((newStatus & TestRunStatus.TR_RUNNING_MASK) == TestRunStatus.TR_CREATED)
                {
                    UpdateTestStatus(context, newStatus, DateTime.MinValue, DateTime.MinValue);
                }

                if ((orgStatus & TestRunStatus.TR_PAUSING_MASK) == TestRunStatus.TR_PAUSING_MASK &&
                    (newStatus & TestRunStatus.TR_RUNNING_MASK) == TestRunStatus.TR_RUNNING)
                {
                    UpdateTestStatus(context, newStatus, Setting.StartTime, DateTime.MinValue);
                }

                TestRunStatus status = 0;
                // The database value is only checked and logged here; nothing is changed based on
                // it.
                if (DBTest.GetTestStatus(context, ID, out status))
                {
                    if (newStatus != status)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            string.Format("SetTestStatus abnormal: status in db:{0}, new status:{1}", status, newStatus));
                    }         
                }
            }
        }

        /// <summary>
        /// Records when the start condition matched. The time text goes into Ext03 and the third
        /// ext column, the trigger-start flag is added, and the status is written with the current
        /// start time and an empty end time.
        /// </summary>
        protected void SetStartConditionMatched(ConfigdataEntities context, DateTime conditionMatchedTime)
        {
            if (Setting != null)
            {
                Setting.Ext03 = conditionMatchedTime.ToString();
                Setting.Status |= TestRunStatus.TR_CONDITIONTRIGGERSTART_MASK;
                DBTest.UpdateTestExtInfo(context, ID, "", "", conditionMatchedTime.ToString(), "", "");
                DBTest.UpdateTestStatus(context, ID, Setting.Status, Setting.StartTime, DateTime.MinValue);
            }
        }

        /// <summary>
        /// Same as the start version, but for the stop condition: Ext02, the second ext column and
        /// the trigger-finish flag.
        /// </summary>
        protected void SetStopConditionMatched(ConfigdataEntities context, DateTime conditionMatchedTime)
        {
            if (Setting != null)
            {
                Setting.Ext02 = conditionMatchedTime.ToString();
                Setting.Status |= TestRunStatus.TR_CONDITIONTRIGGERFINISH_MASK;
                DBTest.UpdateTestExtInfo(context, ID, "", conditionMatchedTime.ToString(), "", "", "");
                DBTest.UpdateTestStatus(context, ID, Setting.Status, Setting.StartTime, DateTime.MinValue);
            }
        }

        /// <summary>
        /// Updates the cached times and status first, then the database record for this test ID.
        /// </summary>
        private void UpdateTestStatus(ConfigdataEntities context, TestRunStatus status, DateTime start, DateTime end)
        {
            if (Setting != null)
            {
                Setting.StartTime = start;
                Setting.EndTime = end;
                Setting.Status = status;
                DBTest.UpdateTestStatus(context, ID, status, start, end);
            }
        }

        #region Debug functions
        //for debug
        private void DumpData(IDataProvider data)
        {
            // Debug helper that prints channel 0 for each data number from OriginNo to OriginNo +
            // DataNum - 1 to the console.
            double value = 0;
            ushort status = 0;
            for (long dataNo = data.OriginNo; dataNo < data.OriginNo + data.DataNum; dataNo++)
            {
                data.GetData(0, dataNo, out value, out status);
                Console.WriteLine("Data No:{0} \t value{1} \t status:{2}", dataNo, value, status);
            }
        }
        #endregion

        protected void CreateChannelAlarmStatusList()
        {
            // Cleared first so a restart does not keep the previous run's trackers. Null groups or
            // channel lists add nothing.
            channelAlarms.Clear();
            if (Setting != null && Setting.Groups != null)
            {
                foreach (TestGroupSetting gs in Setting.Groups)
                {
                    if (gs.Channels != null)
                    {
                        foreach (TestChannelSetting ch in gs.Channels)
                        {
                            channelAlarms.Add(new ChannelAlarmStatus(ID, Name, ch));
                        }
                    }
                }
            }

            return;
        }

        /// <summary>
        /// filter the channels which are not ready
        /// </summary>
        /// <param name="s"></param>
        /// <param name="devices"></param>
        /// <returns></returns>
        private static TestSetting FilterGA10Channels(TestSetting s, DeviceSetting[] devices)
        {
            // Because the GM devices have no UI configuration, the GA10 channels will be filtered,
            // otherwise the original test setting record in database can not be updated.

            TestSetting ts = s.CloneTest();
            // Works on a clone. Channels whose DevID matches no device are collected first and
            // removed after the index loop, so removing them does not shift indexes during the
            // scan. For example, a group with channels on devices 1, 7 and 1, where only device 1
            // is present, loses the middle channel.
            for (int i = 0; i < ts.Groups.Count; i++)
            {
                TestGroupSetting grp = ts.Groups[i];
                List<TestChannelSetting> unrelatedChannels = new List<TestChannelSetting>();

                for (int j = 0; j < grp.Channels.Count; j++)
                {
                    TestChannelSetting ch = grp.Channels[j];
                    DeviceSetting dev = devices.Where(d => d.ID == ch.DevID).FirstOrDefault();
                    if (dev == null) //GA10 channels
                    {
                        unrelatedChannels.Add(ch);
                    }
                }

                foreach (TestChannelSetting ch in unrelatedChannels)
                {
                    grp.Channels.Remove(ch);
                }
            }

            return ts;
        }

        /// <summary>
        /// Create the math engine for current test setting.
        /// </summary>
        protected void SetupMathEngine(IDataProvider measData)
        {
            // Does nothing when the test has no math tags. Otherwise it builds an in-memory copy
            // of the measured data using the engine's tags and factor 30, and links the math
            // engine to it, which yields fullDataProvider.
            MathConfig mathConfig = GetTestMathConfig();
            if (mathConfig != null && mathConfig.TagList.Count > 0)
            {
                long originNo = measData.OriginNo;
                DateTime originTime = measData.OriginTime;
                List<TagInfo> tags = null;
                engine.GetTags(ID, out tags);
                int maxDataNum = DataProviderHelper.CalcMaxDataNum(measData.Interval, 30);

                measDataProvider = new MemDataProvider(tags, originNo, originTime, measData.Interval, maxDataNum, true, false);
                mathEngine = new MathEngine();

                // The combined provider is set up before the existing data is appended, so the
                // first Execute computes the math channels over the whole seed.
                fullDataProvider = mathEngine.Setup(measDataProvider, mathConfig, mathCalc, maxDataNum);

                mathEngine.StartMath(true);

                measDataProvider.AppendData(measData);

                mathEngine.Execute();
            }
        }

        protected MathConfig GetTestMathConfig()
        {
            MathConfig mathCfg = new MathConfig();
            if (Setting != null)
            {
                mathCfg = Setting.GetTestMathConfig();
            }
            return mathCfg;
        }

        /// <summary>
        /// Only drops the references, and the order among them does not matter here.
        /// </summary>
        private void StopMathEngine()
        {
            measDataProvider = null;
            fullDataProvider = null;
            mathEngine = null;
        }

        /// <summary>
        /// Check whether generated iMath channels.
        /// </summary>
        /// <returns></returns>
        protected virtual void CheckMathConfigValid()
        {
            MathConfig mathConfig = GetTestMathConfig();
            // Valid means the setting's math configuration lists at least one tag.
            isMathChValid = (mathConfig != null && mathConfig.TagList.Count > 0);
        }

        /// <summary>
        /// construct display setting for display all configed channels, ignoring values of math channels as its invalid
        /// </summary>
        protected virtual void ConstructDisplaySetting()
        {
            // Rebuilds the display setting from the test setting. Test group i maps to display
            // group i, channels fill waves in order with consecutive logical numbers, math tags
            // follow the channels of the last non-empty group, and two app settings then adjust
            // the X and shared-Y scaling. Groups and waves not reached stay unused.
            displaySetting.Initialize();
            // 20131203 P5.0 - group setting should not be initialized each time test re-started.
            // Reset all groups.
            for (int i = 0; i < displaySetting.groups.Length; i++)
            {
                displaySetting.groups[i].use = false;
            }

            displaySetting.ResetMarks();

            displaySetting.labelMode = LabelMode.STARTTIME_CNO; //default label mode
            displaySetting.showAlarm = Setting.IsAlarmSetted();

            // Set the group name and channel name

            // set configured channel
            int grpIndex = 0;
            int logicalChNo = 0;
            int grpStartIndex = 0;// the start index for math channel group setting.
            for (int i = 0; i < Setting.Groups.Count; i++)
            {
                if (Setting.Groups[i] != null && Setting.Groups[i].Channels != null && Setting.Groups[i].Channels.Count > 0)
                {
                    // Ends up holding the index of the last group that has channels, which is
                    // where the math waves go.
                    grpStartIndex = grpIndex;

                    GroupSetting grp = displaySetting.groups[grpIndex++];
                    grp.use = true;
                    grp.groupName = Setting.Groups[i].Name;
                    grp.zoneMode = 1;
                    grp.dataPerLine = 1;
                    grp.cursorA = -1;
                    grp.cursorB = -1;
                    grp.viewStartDataNo = 0;

                    int wvIndex = 0;
                    // P5.0 NotUsed Setting should not be written to db and file, and should not be displayed
                    for (int j = 0; j < Setting.Groups[i].Channels.Count && wvIndex < grp.waves.Length; j++)
                    {
                        TestChannelSetting chSetting = Setting.Groups[i].Channels[j];
                        DeviceChannelSetting channel = null;
                        // A channel's device setting comes from Channel or, when that is null,
                        // from its Terminal.
                        if (chSetting.Channel != null)
                        {
                            channel = chSetting.Channel;
                        }
                        else
                        {
                            channel = chSetting.Terminal.Channel;
                        }

                        WaveSetting wv = grp.waves[wvIndex++];
                        // Logical numbers run on across groups. For example, groups with 3 and 2
                        // channels get 0 to 2 and 3 to 4.
                        wv.logicalChNo = logicalChNo++;
                        wv.use = true;
                        wv.scaleMin = channel.Channel.min;
                        wv.scaleMax = channel.Channel.max;

                        wv.zoneMin = 0;
                        wv.zoneMax = 100;
                        wv.format = DigitFormat.DIGITFORMAT_THREE;
                        wv.meterType = MeterType.METERTYPE_PLAIN;

                        // The colour and the y-axis number both follow the channel's position in
                        // the group, so each wave gets its own axis.
                        wv.color = GroupSetting.GetColor(j);
                        wv.yAxis.no = (short)j;
                        wv.yAxis.type = AxisType.AT_TOP_LEFT;
                        wv.yAxis.titleMode = TitleMode.TITLEMODE_USERDEFINE;
                        wv.yAxis.title = "";

                        wv.yAxis.tripUse[0] = true;
                        wv.yAxis.tripValue[0] = channel.Channel.max;
                        wv.yAxis.tripColor[0] = GroupSetting.GetColor(0);

                        wv.yAxis.tripUse[1] = true;
                        wv.yAxis.tripValue[1] = channel.Channel.min;
                        wv.yAxis.tripColor[1] = GroupSetting.GetColor(1);

                        wv.yAxis.tripUse[2] = false;
                        wv.yAxis.tripValue[2] = channel.Channel.max;
                        wv.yAxis.tripColor[2] = GroupSetting.GetColor(2);

                        wv.yAxis.tripUse[3] = false;
                        wv.yAxis.tripValue[3] = channel.Channel.min;
                        wv.yAxis.tripColor[3] = GroupSetting.GetColor(3);

                        wv.yAxis.frontChNo = -1;
                        wv.yAxis.gridUse = false;
                        wv.yAxis.gridValue = 1;
                    }

                    // The remaining waves are switched off with logicalChNo -1, which
                    // IsDisplaySettingUsed and SetDisplaySettingUse skip.
                    for (int j = Setting.Groups[i].Channels.Count; j < DataHelper.NUM_WavePerGroup && wvIndex < grp.waves.Length; j++)
                    {
                        WaveSetting wv = grp.waves[wvIndex++];
                        wv.logicalChNo = -1;
                        wv.use = false;
                    }
                }
                else //configured test setting
                {
                    // A group with no channels is kept in its slot, marked unused, with its name
                    // copied over.
                    GroupSetting grp = displaySetting.groups[grpIndex++];
                    grp.use = false;
                    grp.groupName = Setting.Groups[i].Name;
                    grp.zoneMode = 1;
                    grp.dataPerLine = 1;
                    grp.cursorA = -1;
                    grp.cursorB = -1;
                    grp.viewStartDataNo = 0;

                    int wvIndex = 0;
                    for (int j = 0; j < Setting.Groups[i].Channels.Count; j++)
                    {
                        //should not happen
                        WaveSetting wv = grp.waves[wvIndex++];
                        wv.Initialize();
                    }
                }
            }

            // set math channel
            MathConfig mathConfig = GetTestMathConfig();
            if (mathConfig != null && mathConfig.TagList != null && mathConfig.TagList.Count > 0 && Setting.Groups.Count > 0)
            {
                grpIndex = grpStartIndex;

                // Math channels are numbered from 1024 * 1024 * 1024 + 1 = 1073741825, far above
                // the measured channels that count up from 0.
                logicalChNo = 1024 * 1024 * 1024 + 1;
                // Math waves start right after the last used group's channels. For example, with 5
                // channels there, the first math tag goes to wave 5, and when wvChId reaches
                // NUM_WavePerGroup it wraps to wave 0 of the next display group.
                int wvChId = Setting.Groups[grpIndex].Channels.Count;
                for (int i = 0; i < mathConfig.TagList.Count; i++)
                {
                    if (wvChId >= DataHelper.NUM_WavePerGroup)
                    {
                        wvChId = 0;
                        grpIndex ++;
                    }

                    WaveSetting wv = displaySetting.groups[grpIndex].waves[wvChId];
                    wv.logicalChNo = logicalChNo++;

                    wv.use = true;
                    wv.scaleMin = mathConfig.TagList[i].tagInfo.channelInfo.min;
                    wv.scaleMax = mathConfig.TagList[i].tagInfo.channelInfo.max;

                    wv.zoneMin = 0;
                    wv.zoneMax = 100;
                    wv.format = DigitFormat.DIGITFORMAT_THREE;
                    wv.meterType = MeterType.METERTYPE_PLAIN;

                    wv.color = GroupSetting.GetColor(i);
                    wv.yAxis.no = (short)wvChId;
                    wv.yAxis.type = AxisType.AT_TOP_LEFT;
                    wv.yAxis.titleMode = TitleMode.TITLEMODE_USERDEFINE;
                    wv.yAxis.title = "";

                    wv.yAxis.tripUse[0] = true;
                    wv.yAxis.tripValue[0] = mathConfig.TagList[i].tagInfo.channelInfo.max;
                    wv.yAxis.tripColor[0] = GroupSetting.GetColor(0);

                    wv.yAxis.tripUse[1] = true;
                    wv.yAxis.tripValue[1] = mathConfig.TagList[i].tagInfo.channelInfo.min;
                    wv.yAxis.tripColor[1] = GroupSetting.GetColor(1);

                    wv.yAxis.tripUse[2] = false;
                    wv.yAxis.tripValue[2] = mathConfig.TagList[i].tagInfo.channelInfo.max;
                    wv.yAxis.tripColor[2] = GroupSetting.GetColor(2);

                    wv.yAxis.tripUse[3] = false;
                    wv.yAxis.tripValue[3] = mathConfig.TagList[i].tagInfo.channelInfo.min;
                    wv.yAxis.tripColor[3] = GroupSetting.GetColor(3);

                    wv.yAxis.frontChNo = -1;
                    wv.yAxis.gridUse = false;
                    wv.yAxis.gridValue = 1;

                    wvChId++;
                }
            }

            //读取配置看X轴是否自动，if string parse(X)=1 Then true else false end if
            bool autoX = false;
            int tmpAutoX = 0;//0 for false
            // A missing or non-integer RealtimeTrendAutoScaleX leaves autoX false. Only the value
            // 1 turns it on.
            if (int.TryParse(ConfigurationManager.AppSettings["RealtimeTrendAutoScaleX"], out tmpAutoX))
                autoX = (tmpAutoX == 1);
            displaySetting.autoX = autoX;

            if (autoX)
            {
                for (int i = 0; i < displaySetting.groups.Length; i++)
                {
                    // With automatic X, every group's dataPerLine is set to -100.
                    displaySetting.groups[i].dataPerLine = -100;
                }
            }

            // With RealtimeTrendShareY set to "1", each non-empty group shares one y axis, taken
            // from its first temperature channel or, if it has none, from its first other channel.
            if (ConfigurationManager.AppSettings["RealtimeTrendShareY"] == "1")
            {
                grpIndex = 0;
                for (int iMonGrp = 0; iMonGrp < Setting.Groups.Count; iMonGrp++)
                {
                    if (Setting.Groups[iMonGrp] != null && Setting.Groups[iMonGrp].Channels != null && Setting.Groups[iMonGrp].Channels.Count > 0)
                    {
                        int iTempFirst = -1;
                        int iNotTempFirst = -1;
                        for (int j = 0; j < Setting.Groups[iMonGrp].Channels.Count; j++)
                        {
                            TestChannelSetting chSetting = Setting.Groups[iMonGrp].Channels[j];
                            DeviceChannelSetting channel = null;
                            if (chSetting.Channel != null)
                            {
                                channel = chSetting.Channel;
                            }
                            else
                            {
                                channel = chSetting.Terminal.Channel;
                            }

                            // A channel counts as temperature when IsTemperatureChannel accepts
                            // its unit.
                            if (IsTemperatureChannel(channel.Channel.unit))
                            {
                                if (iTempFirst < 0)
                                {
                                    iTempFirst = j;
                                }
                            }
                            else
                            {
                                if (iNotTempFirst < 0)
                                {
                                    iNotTempFirst = j;
                                }
                            }
                        }

                        //Only one group in each page
                        GroupSetting grp = displaySetting.groups[grpIndex++];
                        if (iTempFirst < 0)
                        {
                            iTempFirst = iNotTempFirst;
                        }

                        for (int j = 0; j < grp.waves.Length; j++)
                        {
                            WaveSetting wv = grp.waves[j];
                            if (!wv.use) continue;
                            // Every used wave in the group takes that channel's axis number and a
                            // fixed 0 to 40 scale, and automatic Y is switched on.
                            wv.yAxis.no = (short)iTempFirst;
                            wv.scaleMin = 0;
                            wv.scaleMax = 40;
                        }

                        displaySetting.autoY = true;
                        // The shared axis wave gets a single-space title.
                        grp.waves[iTempFirst].yAxis.title = " ";
                    }
                    else
                    {
                        // Empty groups still advance grpIndex, which keeps display groups aligned
                        // with test groups.
                        grpIndex++;
                    }
                }
            }
        }

        protected virtual bool LoadDisplaySetting()
        {
            bool ret = false;
            
            // Loading is tried only when Ext05 is non-empty. The file is the trend data path with
            // a .pts extension, and a missing file returns false.
            if(Setting.Ext05 != null && Setting.Ext05.Length > 0)
            {
                string fullpath = Path.ChangeExtension(DataFolder + Setting.MakeTrendDataFilePath(), ".pts");

                if (File.Exists(fullpath))
                {
                    ret = displaySetting.Load(fullpath);
                }
            }

            return ret;
        }
        protected virtual bool SaveDisplaySetting()
        {
            bool ret = false;
            
            // Saving uses the same .pts path and is skipped when Ext05 is empty or the target
            // folder does not exist.
            if(Setting.Ext05 != null && Setting.Ext05.Length > 0)
            {
                string fullpath = Path.ChangeExtension(DataFolder + Setting.MakeTrendDataFilePath(), ".pts");

                if (Directory.Exists(Path.GetDirectoryName(fullpath)))
                {
                    ret = displaySetting.Save(fullpath);
                }
            }

            return ret;
        }

        protected virtual string MakeFormalizeFilePath()
        {
            //06/02/2014 For drag&drop drop&drop different File naming strategy
            string destPath = DataFolder + Setting.MakeRelativeFilePath() + Setting.MakeTrendDataFileName();

            return destPath;
        }

        protected virtual void CheckPredictEnabled()
        {
            // Prediction is on only when a setting is loaded and the setting enables it.
            isPredictEnabled = (Setting != null && Setting.IsPredictEnabled());
        }

        protected void SetupPredictEngine(IDataProvider measData)
        {
            // With prediction on, the engine works on the combined provider when math exists.
            // Otherwise it gets its own in-memory copy of the measured data, which UpdateData then
            // appends to each scan. With prediction off, the result provider is simply the
            // combined provider, if there is one.
            if (isPredictEnabled)
            {
                predictEngine = new PredictEngine(Setting.ID);

                if (fullDataProvider != null)
                {
                    resultDataProvider = predictEngine.Setup(fullDataProvider, MakePredictSettings(fullDataProvider));
                }
                else
                {
                    long originNo = measData.OriginNo;
                    DateTime originTime = measData.OriginTime;
                    List<TagInfo> tags = null;
                    engine.GetTags(ID, out tags);
                    int maxDataNum = DataProviderHelper.CalcMaxDataNum(measData.Interval, 30);

                    measDataProvider = new MemDataProvider(tags, originNo, originTime, measData.Interval, maxDataNum, true, false);

                    // The predict engine is set up on the empty copy before the existing data is
                    // appended, and Execute below then processes the seed.
                    resultDataProvider = predictEngine.Setup(measDataProvider, MakePredictSettings(measDataProvider));
                    measDataProvider.AppendData(measData);
                }
                predictEngine.Execute();
            }
            else
            {
                if (fullDataProvider != null)
                {
                    resultDataProvider = fullDataProvider;
                }
            }
        }

        //20131128
        private void GetPredictDataDict(IPredictDataProvider predictDataProvider,
                out Dictionary<int, List<double>> predictDatas)
        {
            // Adds one entry per channel that implements IPredictChannel and has non-null values.
            // The start data number each channel reports is read but not returned.
            predictDatas = new Dictionary<int, List<double>>();
            for (int channelID = 0; channelID < predictDataProvider.TagNum; channelID++)
            {
                var iPredictChannel = predictDataProvider.GetChannel(channelID) as IPredictChannel;
                if (iPredictChannel == null)
                {
                    continue;
                }

                long startDataNo = 0;
                List<double> hValue = null;

                iPredictChannel.GetPredictDatas(out startDataNo, out hValue);
                if (hValue != null)
                {
                    predictDatas.Add(channelID, hValue);
                }
            }
        }

        private void ClearPredict()
        {
            resultDataProvider = null;
            predictEngine = null;
        }

        private List<ChannelPredictSetting> MakePredictSettings(IDataProvider dataProvider)
        {
            // One setting is built per predict config and then padded with disabled entries or
            // trimmed to the provider's tag count. For example, 3 configs and 5 tags append 2
            // disabled entries, while 6 configs and 4 tags keep the first 4.
            var channelcfgList = Setting.MakePredictConfigs(devices).
                                Select(cfg => ConvertPredictConfig(cfg)).
                                ToList();

            if (channelcfgList.Count < dataProvider.TagNum)
            {
                for (int i = channelcfgList.Count; i < dataProvider.TagNum; i++)
                {
                    channelcfgList.Add(new ChannelPredictSetting(false, "", 0, ""));
                }
            }
            else
            {
                channelcfgList = channelcfgList.Take(dataProvider.TagNum).ToList();
            }

            return channelcfgList;
        }

        private ChannelPredictSetting ConvertPredictConfig(ChannelPredictConfig cfg)
        {
            // A null config becomes a disabled setting with no algorithm.
            if (cfg != null)
            {
                return new ChannelPredictSetting(cfg.EnablePredict, cfg.AlgorithmName, cfg.PredictTimeLen,
                                                    cfg.AdditionalParam);
            }
            return new ChannelPredictSetting(false, "", 0, "");
        }

        public static bool IsTemperatureChannel(string unit)
        {
            // The unit must match one of these four strings exactly, so case or spacing variants
            // are not treated as temperature.
            return (unit == "°C" || unit == "C" || unit == "℃" || unit == "K");
        }

        // Notify the testbox that the test setting is modified due to test information updated, and the testbox
        // need to update its own cache.
        protected void NotifyTBTestChanged()
        {
            // Called after a self-triggered stop, so the testbox refreshes its cached copy of this
            // test.
            GlobalDBContext.Context.SetTBTestModified(Setting.ID);
        }

        public static bool IsDisplaySettingUsed(DisplaySetting setting)
        {
            // True as soon as some used group has a wave with a logical channel that is itself in
            // use. Waves with a negative logical number are ignored.
            bool anyChAvaiable = false;
            for (int i = 0; i < setting.groups.Length && !anyChAvaiable; i++)
            {
                GroupSetting grp = setting.groups[i];
                if (grp.use)
                {
                    for (int j = 0; j < grp.waves.Length && !anyChAvaiable; j++)
                    {
                        if (grp.waves[j].logicalChNo < 0) continue;
                        anyChAvaiable = grp.waves[j].use;
                    }
                }
            }

            return anyChAvaiable;
        }

        public static void SetDisplaySettingUse(DisplaySetting setting, bool use)
        {
            // Sets use on every wave that has a logical channel and on its group. Groups without
            // such waves keep their current use flag.
            for (int i = 0; i < setting.groups.Length; i++)
            {
                GroupSetting grp = setting.groups[i];
                for (int j = 0; j < grp.waves.Length; j++)
                {
                    if (grp.waves[j].logicalChNo < 0) continue;

                    grp.waves[j].use = use;
                    grp.use = use;
                }
            }
        }
    }
}

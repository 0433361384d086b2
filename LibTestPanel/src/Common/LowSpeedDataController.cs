/*
 * Keeps a block-based data provider for one sampling interval of a test in step with the test
 * server or an offline data file, and serves its records to the panel for display, alarm
 * acknowledgement, statistics and CSV or binary export. UpdateData polls the server: while the
 * provider holds no data it fetches a whole MemDataProvider and builds the provider from it, and
 * later it fetches raw record bytes, fills any gap before them from the test file and appends
 * both. The provider calls back into OnReqBlockData whenever it needs a block it does not hold,
 * and that callback merges server data with file data. Most reads and writes of the provider and
 * the read position go through one reader-writer lock. Initialize has to run before polling or
 * ConstructHistoryDataProvider, and exports first make sure their range is loaded, then write it
 * on a BackgroundWorker that holds the read lock, so appends wait until the write ends.
 */
using MelviRix.Data.CSVFile;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Script.Parallel;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Test.Panel.Common
{
    /// <summary>
    ///     低速的数据控制.
    /// </summary>
    public class LowSpeedDataController : ILowSpeedDataVistor
    {
        /// <summary>
        /// Total number of values one block may hold across all channels; CalcBlockDataNum divides
        /// it by the tag count to get records per block.
        /// </summary>
        private readonly int _dataBlockSize;

        /// <summary>
        /// Optional counter shared by the controllers that load blocks; the busy indicator is shown
        /// by the first load to start and hidden only when the count drops back to zero.
        /// </summary>
        private readonly DataProgressBarCounter _dataProgressBarCounter;

        /// <summary>
        /// Guards _provider, _readDataNo and the provider's contents; UpdateData takes the writer
        /// lock to append, while exports hold the reader lock for their whole write.
        /// </summary>
        private readonly ReaderWriterLock _rwLock = new ReaderWriterLock();

        //数据间隔ID 0 主间隔，1 副间隔
        private readonly int _intervalIndex;

        /// <summary>
        ///     回调: 当数据被更新时.
        /// </summary>
        public EventHandler OnDataUpdated;

        /// <summary>
        /// Prediction id sent to the server and replaced by the id it returns after each successful
        /// predict call; Initialize sets it back to -1.
        /// </summary>
        private long _predictDataId = -1;

        /// <summary>
        /// Null until the first successful poll or ConstructHistoryDataProvider; Initialize clears
        /// it again.
        /// </summary>
        private IDataProvider _provider;

        /// <summary>
        /// Record number passed as the start of the next server request, advanced to one past the
        /// last record read after each append; -1 after construction and Initialize.
        /// </summary>
        private long _readDataNo;

        private long _testId;

        #region 离线模式相关变量

        /// <summary>
        /// When true, block reads and history info come from _offlineFilePath instead of the test
        /// server.
        /// </summary>
        private bool _isOfflineMode;

        private string _offlineFilePath;

        #endregion 离线模式相关变量

        #region public fun

        /// <summary>
        /// The index is stored before it is checked, so a value other than 0 or 1 throws
        /// InvalidDataException and no instance is returned.
        /// </summary>
        public LowSpeedDataController(int intervalIndex, int dataBlockSize, DataProgressBarCounter dataProgressBarCounter = null)
        {
            _dataBlockSize = dataBlockSize;
            _intervalIndex = intervalIndex;
            if (intervalIndex != 0 && intervalIndex != 1)
            {
                throw new InvalidDataException("IntervalIndex must be 0 or 1.");
            }
            _dataProgressBarCounter = dataProgressBarCounter;
            _provider = null;
            _readDataNo = -1;
        }

        private bool _isPredictEnabled;

        public EventHandler OnDataProviderReady;

        /// <summary>
        /// Resets the read state under the writer lock and drops the provider without cancelling
        /// its pending loads, so CleanUp should run first when a provider with running loads is
        /// being replaced.
        /// </summary>
        public void Initialize(long testId, bool isPredictEnabled, bool isOffline, string offlineFilePath)
        {
            using (new WriterLockWrapper(_rwLock))
            {
                //仅能在停止状态下调用，不影响监视状态
                _testId = testId;
                // With no provider, the next UpdateData goes through the path that builds a new
                // one.
                _provider = null;
                _readDataNo = -1;

                // Prediction is used only when this flag is set and the controller serves the main
                // interval (index 0).
                _isPredictEnabled = isPredictEnabled;
                _predictDataId = -1;

                #region 离线模式相关变量

                _isOfflineMode = isOffline;
                _offlineFilePath = offlineFilePath;

                #endregion 离线模式相关变量
            }
        }

        /// <summary> 系统测试结束时,系统清除时调用.  </summary>        
        public void CleanUp()
        {
            // Only a VirtualDataProvider has asynchronous loads to stop; the provider itself stays
            // in place until the next Initialize.
            using (new WriterLockWrapper(_rwLock))
            {
                VirtualDataProvider virtProvider = _provider as VirtualDataProvider;
                if (virtProvider != null)
                {
                    virtProvider.CancelEnsureDataLoadedAll();
                    virtProvider.FinalizeEnsureDataLoadedTasks();
                }
            }
        }

        /// <summary> 取得数据源.  </summary>        
        public IDataProvider GetDataProvider()
        {
            // Returned without taking the lock, so the caller may get a provider that Initialize
            // or a poll is about to replace.
            return _provider;
        }

        /// <summary> 读取指定编号数据的时间.  </summary>        
        public DateTime GetDataTime(long dataNo)
        {
            // DateTime.MinValue stands for "unknown" when there is no provider or the record
            // number has no time.
            DateTime time;
            using (new ReaderLockWrapper(_rwLock))
            {
                if (_provider == null || !_provider.GetTime(dataNo, out time))
                {
                    time = DateTime.MinValue;
                }
            }
            return time;
        }

        public void AckAlarm()
        {
            using (new WriterLockWrapper(_rwLock))
            {
                if (_provider != null)
                {
                    // A VirtualDataProvider acknowledges alarms itself; other providers are
                    // handled channel by channel for each of their TagNum channels.
                    if (_provider is VirtualDataProvider)
                    {
                        ((VirtualDataProvider)_provider).AckAlarm();
                    }
                    else
                    {
                        for (int i = 0; i < _provider.TagNum; ++i)
                        {
                            _provider.GetChannel(i).AckAlarm();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the blocks of [rangeA, rangeB] that are not yet in memory and then runs
        /// postAction; when every block is already loaded, postAction is not run here.
        /// </summary>
        public void LoadDataBlockAsync(long rangeA, long rangeB, Action postAction, int requestSourceId = 0)
        {
            bool requireLoadData = false;
            using (new ReaderLockWrapper(_rwLock))
            {
                // The direct cast means the provider is expected to be a VirtualDataProvider or
                // null at this point.
                VirtualDataProvider virtualProvider = (VirtualDataProvider)_provider;
                requireLoadData = (virtualProvider != null && virtualProvider.HasUnloadedData(rangeA, rangeB));
            }

            // The check is made under the reader lock, but the load itself starts after the lock
            // is released.
            if (requireLoadData)
            {
                ExecAllDataAction(rangeA, rangeB, postAction, requestSourceId);
            }
        }

        /// <summary>
        /// Runs action over every record the provider currently spans, from OriginNo to NextNo - 1,
        /// once they are loaded; with no provider the action is not run.
        /// </summary>
        public void ExecAllDataAction(Action action, int requestSourceId = 0)
        {
            bool succeed = false;
            long rangeA = 0;
            long rangeB = 0;
            using (new ReaderLockWrapper(_rwLock))
            {
                VirtualDataProvider virtualProvider = (VirtualDataProvider)_provider;
                if (_provider != null)
                {
                    succeed = true;
                    // Reads the range through the cast reference, so the provider is expected to
                    // be a VirtualDataProvider here too.
                    rangeA = virtualProvider.OriginNo;
                    rangeB = virtualProvider.NextNo - 1;
                }
            }

            if (succeed)
            {
                ExecAllDataAction(rangeA, rangeB, action, requestSourceId);
            }
        }

        /// <summary>
        /// 使用[rangeA,rangeB]范围内的所有数据来执行action.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="requestSourceId">The request source id.</param>
        public void ExecAllDataAction(long rangeA, long rangeB, Action action, int requestSourceId = 0)
        {
            // Read without the lock; a concurrent Initialize can swap the provider between this
            // check and the load.
            VirtualDataProvider virtualProvider = (VirtualDataProvider)_provider;
            if (virtualProvider != null && virtualProvider.HasUnloadedData(rangeA, rangeB))
            {
                // The main window is used as the busy indicator only if it implements
                // IBusyIndicator; otherwise progress is not shown.
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;

                ResourceManager resource = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                string tip = resource.GetString("IDS_DownloadDataBlock");

                // EnsureDataLoadedAsync takes a progress callback, a start callback and a
                // completion callback; the action itself is run from the completion callback.
                virtualProvider.EnsureDataLoadedAsync(rangeA,
                    rangeB,
                    (double progress) =>
                    {
                        if (busyIndicator != null)
                        {
                            busyIndicator.UpdateProgressIndicator((int)progress, "");
                        }
                    },
                    () =>
                    {
                        // The indicator text is set only by the first load to start, so several
                        // overlapping loads share one indicator instead of resetting it.
                        if (_dataProgressBarCounter == null || _dataProgressBarCounter.GetShowNum() <= 0)
                        {
                            busyIndicator?.ShowProgressIndicator(tip);
                        }
                        _dataProgressBarCounter?.IncreaseShowNum();
                    },
                    (bool started, bool cancelled, bool succeed) =>
                    {
                        // The counter is decreased only for loads that actually started, keeping
                        // it balanced with the increase made in the start callback.
                        if (started)
                        {
                            _dataProgressBarCounter?.DecreaseShowNum();
                            if (_dataProgressBarCounter == null || _dataProgressBarCounter.GetShowNum() <= 0)
                            {
                                busyIndicator?.HideProgressIndicator();
                            }
                        }

                        // A cancelled load runs neither the action nor the error dialog.
                        if (!cancelled)
                        {
                            // The result is handled on the UI thread because it may open a dialog
                            // and the action may touch UI state.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (!succeed)
                                {
                                    bool dialogShown = false;
                                    var errStr = ResourceHelper.Helper.GetString("IDS_Error");
                                    // Scans the open windows for an error dialog that is already
                                    // shown, so several failing loads produce a single
                                    // out-of-memory message.
                                    for (int i = 0; i < Application.Current.Windows.Count && !dialogShown; ++i)
                                    {
                                        var window = Application.Current.Windows[i];
                                        dialogShown = (window is CustomWindow.CustomDialog) && (window.Title == errStr);
                                    }
                                    if (!dialogShown)
                                    {
                                        // Any failed load is reported as NO_ENOUGH_MEMORY; the
                                        // action is skipped after a failure.
                                        MessageDialog.ShowError(Application.Current.MainWindow, (int)ErrorCode.NO_ENOUGH_MEMORY);
                                    }
                                    return;
                                }
                                action?.Invoke();
                            }));
                        }
                    }, requestSourceId);
            }
            else
            {
                // When nothing needs loading, the action runs at once on the calling thread;
                // action has no null check on this path.
                action.Invoke();
            }
        }

        /// <summary>
        /// Loads every block synchronously under the writer lock, reporting progress through the
        /// worker when one is given; the provider is cast directly, so it has to be a
        /// VirtualDataProvider.
        /// </summary>
        public bool LoadAllDataBlock(BackgroundWorker work)
        {
            using (new WriterLockWrapper(_rwLock))
            { 
                return ((VirtualDataProvider)_provider).LoadAllData(progress =>
                {
                    work?.ReportProgress((int)progress);
                });
            }
        }

        /// <summary>
        /// NextNo is one past the last record, so the result is the last record number, or -1 when
        /// there is no provider.
        /// </summary>
        public long GetLastDataNo()
        {
            long lastNo = -1;
            using (new ReaderLockWrapper(_rwLock))
            {
                if (_provider != null)
                {
                    lastNo = _provider.NextNo - 1;
                }
            }
            return lastNo;
        }

        /// <summary>
        /// Chooses between the full-fetch path, used while the provider is missing or empty, and
        /// the incremental raw-data path, then raises OnDataUpdated only when the call succeeded
        /// and new records were appended.
        /// </summary>
        public ErrorCode UpdateData()
        {
            #region 正常的UpdateData

            ErrorCode errorCode = ErrorCode.SUCCESS;
            bool dataUpdated = false;

            //这个检查可能几乎没什么用处，每次调用该函数后，实时数据都应该更新，要么是空数据，要么是有数据
            bool noDataExist = false;
            using (new ReaderLockWrapper(_rwLock))
            {
                //if Provider == null then DataNum == 0
                noDataExist = (_provider == null || _provider.DataNum <= 0);
            }

            if (noDataExist)
            {
                // This path also covers a provider that exists but still holds no records, in
                // which case the server data is appended to it.
                errorCode = UpdateDataWhenNoDataExist(out dataUpdated);
            }
            else
            {
                errorCode = UpdateDataWhenDataExist(out dataUpdated);
            }

            // On an error no event is raised and the error code is returned to the caller
            // unchanged.
            if (errorCode == ErrorCode.SUCCESS)
            {
                if (dataUpdated)
                {
                    OnDataUpdated?.Invoke(this, null);
                }
            }
            #endregion 正常的UpdateData

            return errorCode;
        }

        /// <summary>
        ///     对 GetTestWholeData 的包装.
        /// </summary>
        /// <param name="dataUpdated"></param>
        /// <returns></returns>
        private ErrorCode UpdateDataWhenNoDataExist(out bool dataUpdated)
        {
            // Fetches a complete MemDataProvider starting at _readDataNo and either builds the
            // provider from it or appends it, then applies any prediction data.
            ErrorCode errorCode = ErrorCode.SUCCESS;

            // endNo starts at -1 and both bounds are replaced by the range the server actually
            // returns.
            long startNo = _readDataNo;
            long endNo = -1;
            dataUpdated = false;

            MemDataProvider data = null;
            Dictionary<int, List<double>> predictDatas = null;

            // The sub interval (index 1) never uses prediction, even when it is enabled.
            if (!_isPredictEnabled || _intervalIndex == 1)
            {
                errorCode = GetTestData(_testId, ref startNo, ref endNo, out data);
            }
            else
            {
                // _predictDataId is passed by reference and changes only when the server call
                // succeeds.
                errorCode = GetTestDataWithPredict(_testId, ref startNo, ref endNo, out data, ref _predictDataId, out predictDatas);
            }

            if (errorCode == ErrorCode.SUCCESS)
            {
                bool dataProviderUpdated = false;
                // The event below is raised after the writer lock is released, so handlers can
                // call back into this controller.
                using (new WriterLockWrapper(_rwLock))
                {
                    if (data == null)
                    {
                        // 1. 一个数据也没有
                        // 2. 一开始有0个数据，后来又有一个数据了

                        if (_provider == null)
                        {
                            // With no records yet, a provider holding only the tag layout is built
                            // so that views can attach before data arrives.
                            SetupEmptyDataProvider(_isPredictEnabled, out dataProviderUpdated);
                        }
                        //else 一开始有0个数据，后来还是0个数据
                    }
                    else
                    {
                        // 这里表示已经新读取了数据
                        // 比如 可能是新建数据，也可能是新增数据

                        // 这里比较特殊，需要记录的数据编号，和提取的数据编号为非同一个 
                        _readDataNo = endNo + 1;

                        // The first batch both creates the provider and is appended to it; the
                        // provider's origin comes from this batch.
                        if (_provider == null)
                        {
                            _provider = ConstructRealtimeDataProvider(data, _isPredictEnabled);
                            _provider.AppendData(data);

                            dataProviderUpdated = true;
                        }
                        else
                        {
                            _provider.AppendData(data);
                        }
                        // dataUpdated is set only when records were appended, not when only an
                        // empty provider was built.
                        dataUpdated = true;
                    }
                }
                // OnDataProviderReady fires only when a new provider was created, either from data
                // or as an empty one.
                if (dataProviderUpdated)
                {
                    OnDataProviderReady?.Invoke(this, null);
                }
                bool doUpdatePredictDatas = false;
                using (new ReaderLockWrapper(_rwLock))
                {
                    // Prediction data is applied only when a provider exists to hold it.
                    doUpdatePredictDatas = _isPredictEnabled && predictDatas != null && _provider != null;
                }
                if (doUpdatePredictDatas)
                {
                    UpdatePredictDatas(predictDatas);
                }
            }
            else
            {
                // 有错误的话，什么也不能做
            }
            return errorCode;
        }

        /// <summary>
        ///     对 GetTestAfterData 的包装
        /// </summary>
        /// <param name="dataUpdated"></param>
        /// <returns></returns>
        private ErrorCode UpdateDataWhenDataExist(out bool dataUpdated)
        {
            // Fetches raw record bytes after _readDataNo, fills any gap before them from the test
            // file, appends everything and advances _readDataNo past the last record.
            ErrorCode errorCode = ErrorCode.SUCCESS;

            long startNo = _readDataNo;
            long endNo = -1;
            dataUpdated = false;

            byte[] dataBuf = null;
            Dictionary<int, List<double>> predictDatas = null;

            // 这里比较特殊，需要记录的数据编号，和提取的数据编号为非同一个
            if (!_isPredictEnabled || _intervalIndex == 1)
            {
                errorCode = GetTestRawData(_testId, ref startNo, ref endNo, out dataBuf);
            }
            else
            {
                errorCode = GetTestRawDataWithPredict(_testId, ref startNo, ref endNo, out dataBuf, ref _predictDataId,
                 out predictDatas);
            }

            // Nothing is appended when the server returns an empty range or buffer; _readDataNo
            // then stays put and the same start is requested again on the next poll.
            if (errorCode == ErrorCode.SUCCESS && endNo >= startNo && dataBuf != null && dataBuf.Length > 0)
            {
                long newReadDataNo = endNo;
                using (new WriterLockWrapper(_rwLock))
                {
                    // The server skipped records: for example with _readDataNo 100 and a returned
                    // range of 120..150, records 100..119 are requested from the file first, then
                    // 120..150 are appended and _readDataNo becomes 151.
                    if (startNo > _readDataNo)
                    {
                        // Here the local start holds the last record of the gap and end holds its
                        // first, and they are passed in that order so the file request covers
                        // [_readDataNo, startNo - 1].
                        long start = startNo - 1;
                        long end = _readDataNo;
                        byte[] buf = null;
                        bool hr = OnReqBlockDataFromFile(this, ref end, ref start, out buf);
                        // OnReqBlockDataFromFile returns false unless the file returned exactly
                        // the requested range, so a partial gap is never appended.
                        if (hr)
                        {
                            if (start >= end && buf != null)
                            {
                                int loc = 0;
                                // AppendData advances loc by the bytes one record used; the loop
                                // stops early if the buffer runs out before the range does.
                                for (long i = end; i <= start; ++i)
                                {
                                    if (loc >= buf.Length)
                                    {
                                        break;
                                    }
                                    _provider.AppendData(i, buf, ref loc);
                                }
                            }
                        }
                        //OnReqBlockData会出现start,end[a,b]的范围和请求的[x,y]范围不一致的情况
                        //这种情况下应该尝试直接从文件中读取  2019.12.2
                    }
                    // _provider is expected to be non-null here because UpdateData only takes this
                    // path when it holds records.
                    int dataLoc = 0;
                    for (long i = startNo; i <= endNo; ++i)
                    {
                        if (dataLoc >= dataBuf.Length)
                        {
                            break;
                        }
                        _provider.AppendData(i, dataBuf, ref dataLoc);
                    }
                    // Advanced from the server's endNo even when the buffer ran out before endNo
                    // was reached.
                    _readDataNo = newReadDataNo + 1;
                }
                dataUpdated = true;
            }

            bool doUpdatePredictDatas = false;
            using (new ReaderLockWrapper(_rwLock))
            {
                // Prediction data is applied whenever the call succeeded, even when no new records
                // were appended.
                doUpdatePredictDatas = (errorCode == ErrorCode.SUCCESS && _isPredictEnabled && predictDatas != null && _provider != null);
            }
            if (doUpdatePredictDatas)
            {
                UpdatePredictDatas(predictDatas);
            }

            return errorCode;
        }

        /// <summary>
        /// 使用空数据构建DataProvider. 用于实时监视.
        /// </summary>
        /// <returns></returns>
        private ErrorCode SetupEmptyDataProvider(bool hasPredict, out bool newDataProviderCreated)
        {
            // Called while UpdateDataWhenNoDataExist holds the writer lock, so the server call
            // below runs under that lock.
            ErrorCode errorCode = ErrorCode.SUCCESS;
            newDataProviderCreated = false;

            MemDataProvider data = null;
            // A whole-data request for the matching interval is made only to learn the tag layout
            // for the empty provider.
            errorCode = TestServiceExecutor.Execute(client =>
            {
                if (_intervalIndex == 0)
                {
                    errorCode = client.GetTestAllData(_testId, out data);
                }
                else
                {
                    errorCode = client.GetDualTestAllData(_testId, out data);
                }
            });

            // When the server returns no data, _provider stays null and the next poll tries again.
            if (errorCode == ErrorCode.SUCCESS && data != null)
            {
                _provider = ConstructRealtimeEmptyDataProvider(data, hasPredict);
                newDataProviderCreated = true;
            }
            return errorCode;
        }

        /// <summary>
        /// Builds a block-loading provider from the first server batch; its records are appended by
        /// the caller afterwards.
        /// </summary>
        protected IDataProvider ConstructRealtimeDataProvider(MemDataProvider baseProvider, bool hasPredict)
        {
            var tags = baseProvider.Tags;
            long originNo = 0; // 如果是离线状态的Provider，原点不要设定为数据数目，因为还有offsetNumber
            long dataNum = baseProvider.DataNum; // 实时的数据，这个值是-1
            // The batch's first record number is passed as the provider's offset, and its origin
            // number is fixed at 0.
            int offsetNumber = (int)baseProvider.OriginNo;
            double interval = baseProvider.Interval;
            // Moves the time origin back to record 0: with OriginNo 50 and an interval of 0.1 s,
            // the origin lies 5 s before the batch's first record.
            DateTime originTime = baseProvider.OriginTime.AddSeconds(-baseProvider.OriginNo * interval);
            int blockDataNum = CalcBlockDataNum(tags);

            VirtualDataProvider provider = null;
            if (!hasPredict)
            {
                provider = new VirtualDataProvider(
                    tags, originNo, originTime, interval, offsetNumber, blockDataNum, true, false);
            }
            else
            {
                // With prediction the provider is a PredictVirtualDataProvider, whose channels can
                // take predicted values through IPredictChannel.
                provider = new PredictVirtualDataProvider(
                    tags, originNo, originTime, interval, offsetNumber, blockDataNum, true, false);
            }
            // From here on the provider fetches any block it does not hold through OnReqBlockData.
            provider.ReqDataEvent += OnReqBlockData;

            return provider;
        }

        /// <summary>
        /// Builds a provider with only tags and block size, keeping its own default origin so that
        /// data loaded later lines up.
        /// </summary>
        private IDataProvider ConstructRealtimeEmptyDataProvider(MemDataProvider baseProvider, bool hasPredict)
        {
            var tags = baseProvider.Tags;

            /* 没有数据的情况下构建 DataProvider 需要保持原点，否则后续再加载文件会出问题 */

            int blockDataNum = CalcBlockDataNum(tags);

            VirtualDataProvider provider = null;
            if (!hasPredict)
            {
                provider = new VirtualDataProvider(tags, blockDataNum, true, false);
            }
            else
            {
                provider = new PredictVirtualDataProvider(tags, blockDataNum, true, false);
            }
            provider.ReqDataEvent += OnReqBlockData;
            // Assigned rather than added, so any earlier handler on this provider is replaced; a
            // rebuild of the provider is reported as OnDataProviderReady.
            provider.ProviderReconstructedEvent = delegate (object sender, EventArgs e)
            {
                OnDataProviderReady?.Invoke(this, null);
            };

            return provider;
        }

        #region 包装函数

        /// <summary>
        ///     一段时间测试.
        /// </summary>
        /// <param name="testID"></param>
        /// <param name="startNo"></param>
        /// <param name="endNo"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private ErrorCode GetTestData(long testID, ref long startNo, ref long endNo, out MemDataProvider data)
        {
            // Server results are copied into the ref and out parameters only on success; on
            // failure data stays null and the caller's bounds are left unchanged.
            data = null;
            MemDataProvider d = null;

            // Locals are used because ref parameters cannot be captured by the lambda passed to
            // TestServiceExecutor.Execute.
            long s = startNo;
            long e = endNo;
            ErrorCode errorCode = TestServiceExecutor.Execute(client =>
            {
                // Index 0 reads the main interval; index 1 uses the dual-interval server call.
                if (_intervalIndex == 0)
                {
                    client.GetTestData(testID, ref s, ref e, out d);
                }
                else
                {
                    client.GetDualTestData(testID, ref s, ref e, out d);
                }
            });

            if (errorCode == ErrorCode.SUCCESS)
            {
                startNo = s;
                endNo = e;
                data = d;
            }
            return errorCode;
        }

        /// <summary>
        ///     一段时间测试.(有预测数据)
        /// </summary>
        private ErrorCode GetTestDataWithPredict(long testID, ref long startNo, ref long endNo, out MemDataProvider data, ref long predictDataId, out Dictionary<int, List<double>> predictDatas)
        {
            // Same copy-on-success rule as GetTestData, applied to the prediction id and data as
            // well.
            data = null;
            predictDatas = null;
            MemDataProvider d = null;
            long s = startNo;
            long e = endNo;
            long pId = predictDataId;
            Dictionary<int, List<double>> pDatas = null;
            ErrorCode errorCode = TestServiceExecutor.Execute(client =>
            {
                // The predict call has no dual variant; callers reach it only for the main
                // interval.
                client.GetTestDataWithPredict(testID, ref s, ref e, out d, ref pId, out pDatas);
            });

            if (errorCode == ErrorCode.SUCCESS)
            {
                startNo = s;
                endNo = e;
                data = d;
                predictDataId = pId;
                predictDatas = pDatas;
            }
            return errorCode;
        }

        /// <summary> 更新预测数据到Provider中  </summary>
        private void UpdatePredictDatas(Dictionary<int, List<double>> predictDatas)
        {
            // Each dictionary key is treated as a channel index; channels that do not implement
            // IPredictChannel are skipped.
            using (new WriterLockWrapper(_rwLock))
            {
                if (predictDatas != null && _provider != null)
                {
                    foreach (var channelPredictData in predictDatas)
                    {
                        IPredictChannel predictChannel = _provider.GetChannel(channelPredictData.Key) as IPredictChannel;
                        predictChannel?.UpdatePredictDatas(channelPredictData.Value);
                    }
                }
            }
        }

        /// <summary>
        /// 读取一段数据的Raw数据
        /// </summary>
        /// <param name="testId"></param>
        /// <param name="startNo"></param>
        /// <param name="endNo"></param>
        /// <param name="dataBuf"></param>
        /// <returns></returns>
        private ErrorCode GetTestRawData(long testId, ref long startNo, ref long endNo, out byte[] dataBuf)
        {
            // Raw counterpart of GetTestData: returns the packed record bytes of the range instead
            // of a provider.
            dataBuf = null;
            byte[] buf = null;
            long s = startNo;
            long e = endNo;
            ErrorCode errorCode = TestServiceExecutor.Execute(client =>
            {
                if (_intervalIndex == 0)
                {
                    client.GetTestRawData(testId, ref s, ref e, out buf);
                }
                else
                {
                    client.GetDualTestRawData(testId, ref s, ref e, out buf);
                }
            });

            if (errorCode == ErrorCode.SUCCESS)
            {
                startNo = s;
                endNo = e;
                dataBuf = buf;
            }
            return errorCode;
        }

        /// <summary>
        /// Raw counterpart of GetTestDataWithPredict, with the same copy-on-success rule.
        /// </summary>
        private ErrorCode GetTestRawDataWithPredict(long testId, ref long startNo, ref long endNo, out byte[] dataBuf, ref long predictDataId, out Dictionary<int, List<double>> predictDatas)
        {
            dataBuf = null;
            predictDatas = null;
            byte[] buf = null;
            long s = startNo;
            long e = endNo;
            long pId = predictDataId;
            Dictionary<int, List<double>> pDatas = null;
            ErrorCode errorCode = TestServiceExecutor.Execute(client =>
            {
                client.GetTestRawDataWithPredict(testId, ref s, ref e, out buf, ref pId, out pDatas);
            });

            if (errorCode == ErrorCode.SUCCESS)
            {
                startNo = s;
                endNo = e;
                dataBuf = buf;
                predictDataId = pId;
                predictDatas = pDatas;
            }
            return errorCode;
        }

        #endregion 包装函数

        /// <summary>
        /// get data provider needed data from single channel
        /// provide ref parameter ( value equals start and end on entry of this function) to notice the actual start and end bound of block data
        /// notice, if return true, that is ok.
        /// </summary>
        /// <param name="sender">data provider object</param>
        /// <param name="start">in: start sequence of data, out: actual start of block data</param>
        /// <param name="end">in: end sequence of data, out: actual end block data</param>
        /// <param name="data">resulting block of data</param>
        /// <returns></returns>
        private bool OnReqBlockDataFromFile(object sender, ref long start, ref long end, out byte[] data)
        {
            // Works on copies so the result can be compared with the requested range before
            // anything is handed back.
            long actualStart = start;
            long actualEnd = end;
            byte[] actualData = null;
            data = null;

            bool ret = OnReqBlockDataFromFileImpl(sender, ref actualStart, ref actualEnd, out actualData);
            if (ret)
            {
                // Data is handed back only when the returned range matches the request exactly;
                // otherwise the result is false even though the read succeeded.
                if (actualStart == start && actualEnd == end)
                {
                    data = actualData;
                }
                else
                {
                    ret = false;
                }
            }

            // The actual range is written back in both cases so callers can log what the file
            // returned.
            start = actualStart;
            end = actualEnd;
            return ret;
        }

        /// <summary>
        /// Reads [start, end] from the test file, through the server while online or directly from
        /// _offlineFilePath while offline.
        /// </summary>
        private bool OnReqBlockDataFromFileImpl(object sender, ref long start, ref long end, out byte[] data)
        {
            data = null;

            long startNo = start;
            long endNo = end;
            byte[] dataBuffer = null;
            ErrorCode errorCode = errorCode = ErrorCode.SUCCESS;

            if (!_isOfflineMode)
            {
                errorCode = TestServiceExecutor.Execute(client =>
                {
                    client.ReadTestFileScanData(_testId, _intervalIndex, ref startNo, ref endNo, out dataBuffer);
                });
                if (errorCode == ErrorCode.SUCCESS)
                {
                    start = startNo;
                    end = endNo;
                    data = dataBuffer;
                }
            }
            else
            {
                errorCode = ReadScanData(_offlineFilePath, ref startNo, ref endNo, out dataBuffer);
                if (errorCode == ErrorCode.SUCCESS)
                {
                    start = startNo;
                    end = endNo;
                    data = dataBuffer;
                }
            }
            // UNABLE_TO_GET_DATA also counts as success; data is then null and start and end keep
            // their requested values.
            return errorCode == ErrorCode.SUCCESS || errorCode == ErrorCode.UNABLE_TO_GET_DATA; // 还是把 UNABLE_TO_GET_DATA 也算作 OK
        }

        private int CalcBlockDataNum(List<TagInfo> tags)
        {
            // With a block size of 1,000,000 values and 8 tags, a block holds 125,000 records
            // before CheckMaxDataNum may adjust it by reference.
            int blockDataNum = _dataBlockSize / tags.Count;
            MemDataProvider.CheckMaxDataNum(ref blockDataNum, false); // 判断 blockDataNum 是否超限
            return blockDataNum;
        }

        /// <summary>
        ///     当数据请求后.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool OnReqBlockData(object sender, ref long start, ref long end, out byte[] data)
        {
            // Provider callback that supplies the records of [start, end] as packed bytes, taken
            // from the server, the test file, or both.
            bool ret = false;
            long actualStart = start;
            long actualEnd = end;
            byte[] buf = null;
            data = null;

            // Built before any call so a failure log shows the requested range next to the range
            // actually obtained.
            string logInfo = string.Format("OnReqBlockData, start:{0}, end:{1}", start, end);
            if (!_isOfflineMode)    // 在线模拟
            {
                // 一开始的时候，这里的值range值可能比较大（例如是mem provider的全部显示范围）
                // 那么返回的数据，长度有可能会超过blockDataNum指定的数目，从而导致系统报异常。
                // 按理说blockDataNum大小已经足够包含显示范围。不过对开始就指定大显示范围数据的情况以后再考虑

                long scanStart = start;
                long scanEnd = end;
                byte[] scanData = null;

                // Server data is accepted only when it reaches exactly the requested end and is
                // not null; anything else falls back to the file.
                if (GetTestRawData(_testId, ref scanStart, ref scanEnd, out scanData) == ErrorCode.SUCCESS &&
                        scanEnd == end && scanData != null)
                {
                    // The server holds only the tail of the range: for a request of 0..999
                    // answered with 400..999, records 0..399 come from the file and are placed in
                    // front of the server bytes.
                    if (scanStart > start)
                    {
                        // 说明文件已经读取到一部分数据，不能全部读取文件
                        actualStart = start;
                        actualEnd = scanStart - 1;
                        // If the head cannot be read exactly, ret is false and data stays null, so
                        // the server tail is not used on its own.
                        ret = OnReqBlockDataFromFile(sender, ref actualStart, ref actualEnd, out buf);
                        if (ret && buf != null)
                        {
                            data = new byte[scanData.Length + buf.Length];
                            Array.Copy(buf, 0, data, 0, buf.Length);
                            Array.Copy(scanData, 0, data, buf.Length, scanData.Length);
                        }
                    }
                    else
                    {
                        // 文件中已经有全部的数据，不需要额外的操作，所以直接使用
                        data = scanData;
                        ret = true;
                    }
                }
                else
                {
                    // 假如完全没有取到服务器的数据，或者取到的数据不完整（比如中间有markfile）的情况，就全部从文件中读取
                    ret = OnReqBlockDataFromFile(sender, ref start, ref end, out data);
                }
            }
            else    // 离线方式
            {
                // Offline, the file is the only source of blocks.
                ret = OnReqBlockDataFromFile(sender, ref start, ref end, out data);
            }
            if (!ret)
            {
                // Logs the requested range and the range obtained whenever a block could not be
                // supplied.
                LogWriter.Instance.WriteToLog(
                        EventLogEntryType.Error, string.Format("{0}, Got data start:{1}, end:{2}", logInfo, start, end));
            }
            return ret;
        }

        #region 离线模式下使用到的函数

        /// <summary>
        ///     离线模式下,读取历史数据.
        /// </summary>
        /// <returns></returns>
        public ErrorCode ConstructHistoryDataProvider()
        {
            // Loads the header of a finished test's data file, from the server while online or
            // from _offlineFilePath while offline, and installs a block-loading provider built on
            // it.
            List<TagInfo> tags = null;
            long originNo = -1;
            DateTime originTime = DateTime.MinValue;
            double interval = 1;
            int dataNum = 0;

            ErrorCode errorCode = ErrorCode.SUCCESS;

            if (!_isOfflineMode)
            {
                errorCode = TestServiceExecutor.Execute(client =>
                {
                    client.ReadTestDataFileInfo(_testId, _intervalIndex, out tags, out originNo, out originTime, out interval, out dataNum);
                });
            }
            else
            {
                errorCode = ReadDataFileInfo(_offlineFilePath, out tags, out originNo, out originTime, out interval, out dataNum);
            }

            if (errorCode == ErrorCode.SUCCESS)
            {
                int blockDataNum = CalcBlockDataNum(tags);

                // The file's record count is passed as the provider's offset argument.
                VirtualDataProvider provider = new VirtualDataProvider(
                    tags, originNo, originTime, interval, dataNum, blockDataNum, true, false);
                provider.ReqDataEvent += OnReqBlockData;

                // Only the swap of the provider is done under the writer lock; blocks are read
                // later on demand through OnReqBlockData.
                using (new WriterLockWrapper(_rwLock))
                {
                    _provider = provider;
                }

                // Raised outside the lock so handlers can read from the new provider at once.
                PostLoadDataFile();
            }
            return errorCode;
        }

        /// <summary>
        /// Both events are raised, so views attach to the new provider and then redraw.
        /// </summary>
        protected void PostLoadDataFile()
        {
            OnDataProviderReady?.Invoke(this, null);
            OnDataUpdated?.Invoke(this, null);
        }

        protected ErrorCode ReadDataFileInfo(string filePath, out List<TagInfo> tags,
            out long originNo, out DateTime originTime, out double interval, out int dataNum)
        {
            ErrorCode errorCode = ErrorCode.SUCCESS;

            tags = null;
            originNo = -1;
            originTime = DateTime.MinValue;
            interval = 1.0;
            dataNum = 0;

            // Reports FILE_NOT_FOUND for a missing path and CAN_NOT_OPEN_FILE when the file cannot
            // be opened or its header cannot be read; the out values are copied from the reader
            // even when the header read fails.
            if (File.Exists(filePath))
            {
                FileDataProvider provider = new FileDataProvider();
                if (provider.OpenReader(filePath))
                {
                    bool read = provider.ReadMainInfo(false, -1);
                    provider.CloseReader();
                    tags = provider.Tags;
                    originNo = provider.OriginNo;
                    originTime = provider.OriginTime;
                    interval = provider.Interval;
                    dataNum = (int)provider.FileDataNum;

                    if (read)
                    {
                        errorCode = ErrorCode.SUCCESS;
                    }
                    else
                    {
                        errorCode = ErrorCode.CAN_NOT_OPEN_FILE;
                    }
                }
                else
                {
                    errorCode = ErrorCode.CAN_NOT_OPEN_FILE;
                }
            }
            else
            {
                errorCode = ErrorCode.FILE_NOT_FOUND;
            }

            return errorCode;
        }

        /// <summary>
        /// Opens the file, reads its header and then the records of [startNo, endNo], closing the
        /// reader before returning; startNo and endNo take whatever range the reader reports.
        /// </summary>
        protected ErrorCode ReadScanData(string filePath, ref long startNo, ref long endNo, out byte[] data)
        {
            ErrorCode errorCode = ErrorCode.SUCCESS;

            data = null;

            if (File.Exists(filePath))
            {
                FileDataProvider provider = new FileDataProvider();

                bool open = provider.OpenReader(filePath);
                if (open)
                {
                    // The header has to be read before ReadData; any failing step is reported as
                    // CAN_NOT_OPEN_FILE.
                    open = provider.ReadMainInfo(false, -1);
                    if (open)
                    {
                        open = provider.ReadData(ref startNo, ref endNo, out data);
                    }
                    provider.CloseReader();

                    if (open)
                    {
                        errorCode = ErrorCode.SUCCESS;
                    }
                    else
                    {
                        errorCode = ErrorCode.CAN_NOT_OPEN_FILE;
                    }
                }
                else
                {
                    errorCode = ErrorCode.CAN_NOT_OPEN_FILE;
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit,
                     string.Format("File not exist when read scan data from: {0}.", filePath));

                errorCode = ErrorCode.FILE_NOT_FOUND;
            }

            return errorCode;
        }

        #endregion 离线模式下使用到的函数

        #region 追加的导出文件功能

        /// <summary>
        /// Exports every record the provider spans, with an empty start GUID and no completion
        /// callback.
        /// </summary>
        public void ExportBinaryFileAsync(string binaryFilePath)
        {
            ExecAllDataAction(() =>
            {
                using (new ReaderLockWrapper(_rwLock))
                {
                    // The reader lock here covers only reading the range and starting the worker;
                    // the worker takes its own reader lock for the write.
                    SaveBinaryDataFileAsync(binaryFilePath, _provider.OriginNo, _provider.NextNo - 1, Guid.Empty, null);
                }
            });
        }

        /// <summary>
        /// Exports [startNo, endNo] once it is loaded and reports the outcome to postAction on the
        /// thread that started the worker.
        /// </summary>
        public void ExportBinaryFileAsync(string binaryFilePath,
            long startNo, long endNo, Guid fileStartGuid, Action<bool> postAction)
        {
            ExecAllDataAction(startNo, endNo, () =>
            {
                SaveBinaryDataFileAsync(binaryFilePath, startNo, endNo, fileStartGuid, postAction);
            });
        }

        /// <summary>
        /// Starts the export on a BackgroundWorker and returns true, or returns false without
        /// calling postAction when the provider is not a VirtualDataProvider.
        /// </summary>
        private bool SaveBinaryDataFileAsync(string path, long startNo, long endNo,
            Guid fileStartGuid, Action<bool> postAction)
        {
            bool ret = false;
            if (_provider is VirtualDataProvider)
            {
                ResourceManager resource = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                string busyIndicatorText = resource.GetString("IDS_SaveDataBlock");

                BackgroundWorker work = new BackgroundWorker();
                work.WorkerReportsProgress = true;

                IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
                indicator?.ShowProgressIndicator(busyIndicatorText);

                // Holding the reader lock for the whole write makes UpdateData's appends wait
                // until the file is complete.
                work.DoWork += (s, args) =>
                {
                    //数据文件保存作业文件，防止其他线程更新数据
                    using (new ReaderLockWrapper(_rwLock))
                    {
                        args.Result = SaveBinaryDataFileInLock(work, path, startNo, endNo, fileStartGuid);
                    }
                };

                work.ProgressChanged += (sender, e) =>
                {
                    indicator?.UpdateProgressIndicator(e.ProgressPercentage, "");
                };

                // Runs on the thread that started the worker; an exception in the worker counts as
                // failure.
                work.RunWorkerCompleted += (s, args) =>
                {
                    indicator?.HideProgressIndicator();
                    bool ok = args.Error == null && (bool)args.Result;
                    postAction?.Invoke(ok);
                };

                work.RunWorkerAsync();
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Writes the header first, then the records in chunks of maxDataNum, reopening the writer
        /// for each chunk, and finally merges the mark file.
        /// </summary>
        private bool SaveBinaryDataFileInLock(BackgroundWorker work,
            string path, long startNo, long endNo, Guid fileStartGuid)
        {
            VirtualDataProvider provider = _provider as VirtualDataProvider;
            // The chunk size is also the capacity given to the file provider, so each chunk fits
            // in it.
            int maxDataNum = (int)10000;
            FileDataProvider fileProvider = CreateFileDataProvider(provider, maxDataNum, startNo);

            fileProvider.StartGuid = fileStartGuid;

            string fileName = path;
            // The target is deleted and recreated empty before the header is written.
            bool succeed = CreateDataFile(fileName);

            #region Write head

            if (succeed)
            {
                succeed = fileProvider.OpenWriter(fileName);
                if (succeed)
                {
                    succeed = fileProvider.WriteInfo();
                    fileProvider.CloseWriter();
                }
            }

            #endregion Write head

            #region Write data

            if (succeed)
            {
                long i = startNo;
                while (i <= endNo && succeed)
                {
                    IDataProvider tempProvider = null;
                    // Chunks for 0..24999 are 0..9999, 10000..19999 and 20000..24999; the last
                    // chunk is cut at endNo.
                    long tempNo = i + maxDataNum - 1;
                    if (tempNo > endNo)
                    {
                        tempNo = endNo;
                    }
                    // GetData's result is not checked; only opening and writing the file decide
                    // success.
                    provider.GetData(i, tempNo, out tempProvider);
                    fileProvider.AppendData(tempProvider);

                    succeed = fileProvider.OpenWriter(fileName);
                    if (succeed)
                    {
                        succeed = fileProvider.WriteData();
                        fileProvider.CloseWriter();
                    }

                    i = i + maxDataNum;

                    // Progress is the share of records passed: for 0..19999 the two chunks report
                    // 50 and then 100.
                    work.ReportProgress((int)((i - startNo) * 100 / ((endNo - startNo) + 1)));
                }
            }

            #endregion Write data

            #region Handle mark file

            if (succeed)
            {
                // Runs only after every chunk was written successfully.
                fileProvider.MergeMarkFile();
            }
            #endregion Handle mark file
            return succeed;
        }

        private FileDataProvider CreateFileDataProvider(VirtualDataProvider data, int maxDataNum, long startNo)
        {
            var tags = data.Tags;
            double interval = data.Interval;
            // The file starts at record 0 with the time of startNo: OriginNo 0, startNo 600 and an
            // interval of 0.5 s give OriginTime plus 300 s.
            DateTime originTime = data.OriginTime.AddSeconds((startNo - data.OriginNo) * data.Interval);

            return new FileDataProvider(tags, 0, originTime, interval, maxDataNum, true, false, true);
        }

        /// <summary>
        /// Any exception from deleting or creating the file is logged and turns into false.
        /// </summary>
        private bool CreateDataFile(string dataFilePath)
        {
            bool succeed = false;
            try
            {
                if (File.Exists(dataFilePath))
                {
                    File.Delete(dataFilePath);
                }
                File.Create(dataFilePath).Close();
                succeed = true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }

            return succeed;
        }

        #endregion 追加的导出文件功能

        #region CSV file export

        public void ExportCSVAsync(CSVExportSetting csvSetting, long cursorA, long cursorB, int skipDataNum,
            int stepDataNum, string tester, List<DeviceSetting> deviceList, DisplaySetting displaySetting,
            Action<bool> postAction = null)
        {
            // Unless the export is limited to the cursor range, the cursors are replaced by the
            // provider's whole range.
            if (!csvSetting.isCursorData)
            {
                using (new ReaderLockWrapper(_rwLock))
                {
                    cursorA = _provider.OriginNo;
                    cursorB = _provider.NextNo - 1;
                }
            }

            // Runs once [cursorA, cursorB] is loaded; the worker started inside takes its own
            // reader lock for the actual write.
            ExecAllDataAction(cursorA, cursorB, () =>
            {
                using (new ReaderLockWrapper(_rwLock))
                {
                    SaveCSVDataFileAsync(csvSetting, cursorA, cursorB, skipDataNum, stepDataNum,
                       tester, deviceList, displaySetting, postAction);
                }
            }
            );
        }

        /// <summary>
        /// Starts the CSV export on a BackgroundWorker and returns true, or returns false without
        /// calling postAction when the provider is not a VirtualDataProvider.
        /// </summary>
        protected bool SaveCSVDataFileAsync(CSVExportSetting csvSetting, long startNo, long endNo, int skipDataNum,
            int stepDataNum, string tester, List<DeviceSetting> deviceList, DisplaySetting displaySetting,
            Action<bool> postAction = null)
        {
            bool ret = false;
            if (_provider is VirtualDataProvider)
            {
                ResourceManager resource = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                string busyIndicatorText = resource.GetString("IDS_SaveDataBlock");

                BackgroundWorker work = new BackgroundWorker();
                work.WorkerReportsProgress = true;

                IBusyIndicator indicator = Application.Current.MainWindow as IBusyIndicator;
                indicator?.ShowProgressIndicator(busyIndicatorText);

                // The reader lock is held for the whole export so no records are appended while
                // rows are written.
                work.DoWork += (s, args) =>
                {
                    //数据文件保存过程中，防止其他线程更新数据
                    using (new ReaderLockWrapper(_rwLock))
                    {
                        args.Result = SaveCSVDataFileInLock(work, csvSetting, startNo, endNo, skipDataNum, stepDataNum, tester,
                            deviceList, displaySetting);
                    }
                };

                work.ProgressChanged += (sender, e) =>
                {
                    indicator?.UpdateProgressIndicator(e.ProgressPercentage, "");
                };

                work.RunWorkerCompleted += (s, args) =>
                {
                    indicator?.HideProgressIndicator();
                    // SaveCSVDataFileInLock catches its own exceptions, so the result is always a
                    // bool here.
                    bool ok = (bool)args.Result;
                    postAction?.Invoke(ok);
                };

                work.RunWorkerAsync();
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Writes every stepDataNum-th record after skipping skipDataNum, limited to the columns
        /// shown in the display settings; any exception is logged and gives false.
        /// </summary>
        private bool SaveCSVDataFileInLock(BackgroundWorker work, CSVExportSetting csvSetting, long startNo, long endNo,
            int skipDataNum, int stepDataNum, string tester, List<DeviceSetting> deviceList, DisplaySetting displaySetting)
        {
            bool ret = false;
            try
            {
                DateTime startTime;
                // The start time is the time of the first exported record, not of startNo.
                _provider.GetTime(startNo + skipDataNum, out startTime);

                DateTime endTime;
                _provider.GetTime(endNo, out endTime);

                // A skip larger than the range leaves no records instead of a negative count.
                int dataNum = (int)(endNo - startNo + 1 - skipDataNum);
                if (dataNum < 0)
                {
                    dataNum = 0;
                }

                // Row count rounded up: startNo 100, endNo 199, skip 10 and step 4 give 90
                // records, 90 / 4 = 22 with a remainder, so 23 rows (records 110, 114, ... 198).
                int csvWritenCount = (int)(dataNum / stepDataNum);
                if (dataNum > 0 && dataNum % stepDataNum != 0)
                {
                    csvWritenCount++;
                }
                int successWriteCount = 0;

                CSVWriter csvWriter = new CSVWriter(new CSVFileSetting
                {
                    StartTime = startTime,
                    EndTime = endTime,
                    StartUser = tester,
                    StopUser = tester,
                    dataNum = csvWritenCount,
                    Interval = _provider.Interval * stepDataNum
                });
                csvWriter.Open(csvSetting.exportPath);
                csvWriter.SoftwareName = "DAQTest";
                csvWriter.SoftwareVersion = GetVersionString();
                csvWriter.FileHeaderOutput = csvSetting.exportFileHeader;
                csvWriter.AlarmDataOutput = csvSetting.exportAlarm;

                List<ExportSetting> exportSettings = new List<ExportSetting>();
                for (int i = 0; i < displaySetting.groups.Length; i++)
                {
                    GroupSetting group = displaySetting.groups[i];
                    // A group takes part only when it is in use and its channels check out against
                    // the provider.
                    if (group.use && DisplaySettingHelper.CheckGroupChannels(_provider, displaySetting, i))
                    {
                        foreach (var wave in displaySetting.groups[i].waves)
                        {
                            if (wave.use && wave.logicalChNo >= 0)
                            {
                                // A wave becomes a column only when its logical channel number
                                // matches a tag's channel number; waves without a matching tag are
                                // left out.
                                TagInfo tagInfo = _provider.Tags.FirstOrDefault(tag => tag.channelInfo.no == wave.logicalChNo);
                                if (tagInfo != null)
                                {
                                    string deviceName = "";
                                    // The device name stays empty when there is no device list or
                                    // the tag's device index lies outside it.
                                    if (deviceList != null && tagInfo.devIndex >= 0 && tagInfo.devIndex < deviceList.Count)
                                    {
                                        deviceName = deviceList[(int)tagInfo.devIndex].Name;
                                    }
                                    exportSettings.Add(new ExportSetting
                                    {
                                        GroupName = group.groupName,
                                        Index = (int)wave.index,
                                        Channel = (int)wave.logicalChNo,
                                        DeviceName = deviceName
                                    });
                                }
                            }
                        }
                    }
                }

                csvWriter.WriteHeader(_provider, csvWritenCount, exportSettings);

                int lastProgressPercent = 0;
                for (long i = startNo + skipDataNum; i <= endNo; i += stepDataNum)
                {
                    csvWriter.AppendOneData(_provider, i, exportSettings);

                    successWriteCount += 1;
                    // Progress is reported only when the whole percentage rises, so at most about
                    // 100 reports are made however many rows there are.
                    int percentage = (int)(successWriteCount * 100.0 / csvWritenCount);
                    if (percentage > lastProgressPercent)
                    {
                        lastProgressPercent = percentage;
                        work?.ReportProgress(lastProgressPercent);
                    }
                }
                csvWriter.Close();

                ret = true;
            }

            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to export csv file");
            }

            return ret;
        }

        /// <summary>
        /// Formats the entry assembly's version as major.minor.revision with two-digit minor and
        /// revision, e.g. 3.4.x.7 gives "3.04.07"; the build number is not used.
        /// </summary>
        private string GetVersionString()
        {
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            return string.Format("{0}.{1:00}.{2:00}", version.Major, version.Minor, version.Revision);
        }

        #endregion CSV file export

        #region 仿真数据统计功能

        /// <summary>
        /// Ready means the provider exists and holds at least one record.
        /// </summary>
        public bool IsDataReady()
        {
            return GetDataNum() > 0;
        }

        /// <summary>
        /// Polls every 100 ms on the calling thread until data appears or maxWaitSeconds pass; with
        /// a limit of zero or less it returns false without checking.
        /// </summary>
        public bool WaitForDataReady(int maxWaitSeconds)
        {
            bool isDataReady = false;
            Stopwatch sw = Stopwatch.StartNew();
            while (!isDataReady && sw.Elapsed.TotalSeconds < maxWaitSeconds)
            {
                isDataReady = IsDataReady();
                Thread.Sleep(100);
            }

            sw.Stop();

            return isDataReady;
        }

        public long GetDataNum()
        {
            // 0 when there is no provider, so IsDataReady is false before the first poll.
            long dataNum = 0;
            using (new ReaderLockWrapper(_rwLock))
            {
                if (_provider != null)
                {
                    dataNum = _provider.DataNum;
                }
            }
            return dataNum;
        }

        public double GetInterval()
        {
            // 1.0 is returned when no provider exists yet.
            double interval = 1.0;
            using (new ReaderLockWrapper(_rwLock))
            {
                if (_provider != null)
                {
                    interval = _provider.Interval;
                }
            }
            return interval;
        }

        /// <summary>
        ///  获取通道名字列表
        /// </summary>
        /// <returns></returns>
        public List<string> GetChannelList()
        {
            // Returns each tag's comment in tag order; these names are the channel keys that
            // GetDataList and CalcDataStatistics look up.
            List<string> channelList = new List<string>();
            using (new ReaderLockWrapper(_rwLock))
            {
                if (_provider != null && _provider.Tags != null && _provider.Tags.Any())
                {
                    foreach (var tag in _provider.Tags)
                    {
                        channelList.Add(tag.tagComment);
                    }
                }
            }
            return channelList;
        }

        /// <summary>
        /// Returns one channel's values, clamping startNo and endNo to the provider's range and
        /// writing the clamped bounds back to the caller.
        /// </summary>
        public List<double> GetDataList(string chName, ref long startNo, ref long endNo)
        {
            List<double> data = new List<double>();
            using (new ReaderLockWrapper(_rwLock))
            {
                if (_provider != null && _provider.Tags != null && _provider.Tags.Any())
                {
                    // get specified tag index
                    int idx = _provider.Tags.FindIndex(t => (t.tagComment == chName));
                    if (idx != -1)
                    {
                        // adjust valid startNo and endNo
                        long dataStartNo, dataEndNo;
                        _provider.GetDataRange(out dataStartNo, out dataEndNo);
                        if (startNo < dataStartNo)
                        {
                            startNo = dataStartNo;
                        }
                        if (endNo > dataEndNo)
                        {
                            endNo = dataEndNo;
                        }

                        // data may be placed in file, so just have a try
                        if (_provider is VirtualDataProvider)
                        {
                            VirtualDataProvider vData = (VirtualDataProvider)_provider;
                            if (vData != null && vData.HasUnloadedData(startNo, endNo))
                            {
                                // Missing blocks are loaded synchronously while the reader lock is
                                // held.
                                vData.LoadData(startNo, endNo);
                            }
                        }

                        // Values are collected from startNo up to endNo - 1: clamped bounds 10 and
                        // 15 give five values.
                        for (long i = startNo; i < endNo; ++i)
                        {
                            double v;
                            DataStatus status;
                            byte alarm;
                            _provider.GetData(idx, i, out v, out status, out alarm);
                            if (status != DataStatus.OK)
                            {
                                // Records whose status is not OK are returned as NaN so positions
                                // in the list still match record numbers.
                                v = Double.NaN;
                            }

                            data.Add(v);
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// calculate max, min and average in  [startNo, endNo]
        /// </summary>
        /// <param name="chName">channel name</param>
        /// <param name="startNo"></param>
        /// <param name="endNo"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="average"></param>
        /// <returns></returns>
        public bool CalcDataStatistics(string chName, long startNo, long endNo, bool ignoreInvalid, out double min, out double max, out double average)
        {
            // Returns false, with min at Double.MaxValue, max at Double.MinValue and average NaN,
            // when the channel is unknown or the bounds lie outside the provider's range or are
            // reversed.
            bool ret = false;
            min = Double.MaxValue;
            max = Double.MinValue;
            average = Double.NaN;

            using (new ReaderLockWrapper(_rwLock))
            {
                if (_provider != null && _provider.Tags != null && _provider.Tags.Any())
                {
                    // get specified tag index
                    int idx = _provider.Tags.FindIndex(t => (t.tagComment == chName));
                    if (idx != -1)
                    {
                        // adjust valid startNo and endNo
                        long dataStartNo, dataEndNo;
                        _provider.GetDataRange(out dataStartNo, out dataEndNo);
                        // Unlike GetDataList, the bounds are not clamped; both have to lie inside
                        // the data range.
                        if (startNo >= dataStartNo && startNo <= dataEndNo
                            && endNo >= dataStartNo && endNo <= dataEndNo
                            && endNo >= startNo)
                        {
                            // data may be placed in file, so just have a try
                            if (_provider is VirtualDataProvider)
                            {
                                VirtualDataProvider vData = (VirtualDataProvider)_provider;
                                if (vData != null && vData.HasUnloadedData(startNo, endNo))
                                {
                                    // Missing blocks are loaded synchronously under the reader
                                    // lock before the scan.
                                    vData.LoadData(startNo, endNo);
                                }
                            }

                            long count = 0;
                            double sum = 0;
                            bool hasInvalid = false;
                            // The upper bound is inclusive, so endNo is counted, and startNo
                            // == endNo gives one record.
                            for (long i = startNo; i <= endNo; ++i)
                            {
                                double v;
                                DataStatus status;
                                byte alarm;
                                _provider.GetData(idx, i, out v, out status, out alarm);
                                // With ignoreInvalid set, records that are not OK are skipped:
                                // values 2, invalid, 6 give min 2, max 6 and average 4.
                                if (status == DataStatus.OK)
                                {
                                    sum += v;
                                    count += 1;
                                    min = System.Math.Min(min, v);
                                    max = System.Math.Max(max, v);
                                }
                                else if (!ignoreInvalid)
                                {
                                    // Without ignoreInvalid, the first invalid record stops the
                                    // scan and all three results become NaN.
                                    hasInvalid = true;
                                    break;
                                }
                            }

                            if (!hasInvalid)
                            {
                                if (count > 0)
                                {
                                    average = sum / count;
                                }
                                else
                                {
                                    // When every record was skipped as invalid, the average is NaN
                                    // while min and max keep their starting extremes.
                                    average = Double.NaN;
                                }
                            }
                            else
                            {
                                average = Double.NaN;
                                min = Double.NaN;
                                max = Double.NaN;
                            }

                            // True means the range was valid and scanned, even when the results
                            // are NaN.
                            ret = true;
                        }
                    }
                }
            }
            return ret;
        }

        #endregion 仿真数据统计功能

        #endregion public fun
    }
}

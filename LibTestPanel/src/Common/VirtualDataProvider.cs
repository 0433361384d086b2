using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelviRix.Test.Panel.Common
{
    /// <summary>
    /// Asks for the scans start..end; the handler may narrow the range and gives the scans in
    /// GetScanData form.
    /// </summary>
    public delegate bool ReqBlockDataHandler(object sender, ref long start, ref long end, out byte[] data);

    /// <summary>
    /// A data provider over a data range held elsewhere (a test's data on the server, a data or
    /// wave file). It holds one block of at most maxDataNum scans in memory and fetches a range
    /// through ReqDataEvent when it is asked for; scans appended at the end of the range are
    /// kept while the block is the last one.
    /// </summary>
    public class VirtualDataProvider : MemDataProvider, IDataProvider
    {
        public event ReqBlockDataHandler ReqDataEvent;

        /// <summary>
        /// Raised when an empty provider takes its origin from the first data appended.
        /// </summary>
        public EventHandler ProviderReconstructedEvent;

        private long virtualOriginNo;
        private long virtualNextNo;
        private DateTime virtualOriginTime;
        private double virtualInterval;
        private readonly bool statusExist;
        private CancellationTokenSource cancelSource = new CancellationTokenSource();
        private readonly List<Task> loadTasks = new List<Task>();
        private readonly object loadLock = new object();

        /// <summary>
        /// dataNum scans from originNo are held elsewhere; nothing is loaded yet.
        /// </summary>
        public VirtualDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int dataNum, int maxDataNum, bool dataStatusExist, bool fastMode)
            : base(tags, originNo < 0 ? -1 : originNo + dataNum, originNo < 0 ? originTime : originTime.AddSeconds(dataNum * interval), interval, maxDataNum, dataStatusExist, fastMode)
        {
            virtualOriginNo = originNo;
            virtualNextNo = originNo < 0 ? -1 : originNo + dataNum;
            virtualOriginTime = originTime;
            virtualInterval = interval;
            statusExist = dataStatusExist;
        }

        /// <summary>
        /// An empty provider whose origin is set by the first data appended.
        /// </summary>
        public VirtualDataProvider(List<TagInfo> tags, int maxDataNum, bool dataStatusExist, bool fastMode)
            : this(tags, -1, DateTime.MinValue, 0, 0, maxDataNum, dataStatusExist, fastMode)
        {
        }

        /// <summary>
        /// A wave file's nextNo scans from 0; chScales/chOffsets (the channels' raw scale and offset) are not kept.
        /// </summary>
        public VirtualDataProvider(List<TagInfo> tags, long nextNo, DateTime originTime, double interval, int originMsec, int maxDataNum, bool dataStatusExist, bool fastMode, List<double> chScales, List<double> chOffsets)
            : this(tags, 0, originTime.AddMilliseconds(originMsec), interval, (int)nextNo, maxDataNum, dataStatusExist, fastMode)
        {
        }

        public new long OriginNo
        {
            get { return virtualOriginNo; }
        }

        public new long NextNo
        {
            get { return System.Math.Max(virtualNextNo, base.NextNo); }
        }

        public new int DataNum
        {
            get { return virtualOriginNo < 0 ? 0 : (int)(NextNo - virtualOriginNo); }
        }

        public new DateTime OriginTime
        {
            get { return virtualOriginTime; }
        }

        public new void GetDataRange(out long start, out long end)
        {
            start = virtualOriginNo;
            end = virtualOriginNo < 0 ? -1 : NextNo - 1;
        }

        public new bool GetTime(long dataNo, out DateTime time)
        {
            time = DateTime.MinValue;
            if (virtualOriginNo < 0 || dataNo < virtualOriginNo || dataNo >= NextNo)
            {
                return false;
            }
            time = DataProviderHelper.AddInterval(virtualOriginTime, virtualInterval, (int)(dataNo - virtualOriginNo));
            return true;
        }

        public new long GetDataNo(DateTime time)
        {
            if (DataNum <= 0 || virtualInterval <= 0)
            {
                return -1;
            }
            long dataNo = virtualOriginNo + (long)System.Math.Round((time - virtualOriginTime).TotalSeconds / virtualInterval);
            return dataNo < virtualOriginNo || dataNo >= NextNo ? -1 : dataNo;
        }

        /// <summary>
        /// Whether some scan of start..end (within the range) is not in memory
        /// </summary>
        public bool HasUnloadedData(long start, long end)
        {
            start = System.Math.Max(start, virtualOriginNo);
            end = System.Math.Min(end, NextNo - 1);
            if (virtualOriginNo < 0 || start > end)
            {
                return false;
            }
            return base.OriginNo < 0 || base.DataNum == 0 || start < base.OriginNo || end > base.NextNo - 1;
        }

        /// <summary>
        /// Makes the block in memory start at start (as much of start..end as maxDataNum holds)
        /// </summary>
        public bool LoadData(long start, long end)
        {
            lock (loadLock)
            {
                start = System.Math.Max(start, virtualOriginNo);
                end = System.Math.Min(System.Math.Min(end, NextNo - 1), start + maxDataNum - 1);
                if (!HasUnloadedData(start, end))
                {
                    return true;
                }
                long last = NextNo;
                byte[] data = null;
                long s = start, e = end;
                bool ret = ReqDataEvent != null && ReqDataEvent(this, ref s, ref e, out data) && data != null;
                if (ret)
                {
                    virtualNextNo = last;
                    CreateChannels(tags, s, virtualOriginTime.AddSeconds((s - virtualOriginNo) * virtualInterval), virtualInterval, maxDataNum, statusExist, fastMode);
                    int pos = 0;
                    for (long no = s; no <= e && pos < data.Length; no++)
                    {
                        base.AppendData(no, data, ref pos);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Loads the whole range, enlarging the block to hold it
        /// </summary>
        public bool LoadAllData(Action<double> progress)
        {
            progress?.Invoke(0);
            maxDataNum = System.Math.Max(maxDataNum, DataNum);
            bool ret = LoadData(virtualOriginNo, NextNo - 1);
            progress?.Invoke(100);
            return ret;
        }

        /// <summary>
        /// Loads start..end on a worker: onStart before, progress 0..100, then onEnd(started, cancelled, succeeded)
        /// </summary>
        public void EnsureDataLoadedAsync(long start, long end, Action<double> progress, Action onStart, Action<bool, bool, bool> onEnd, int requestSourceId = 0)
        {
            CancellationToken token = cancelSource.Token;
            Task task = Task.Run(() =>
            {
                if (token.IsCancellationRequested)
                {
                    onEnd?.Invoke(false, true, false);
                    return;
                }
                onStart?.Invoke();
                progress?.Invoke(0);
                bool ok = LoadData(start, end);
                progress?.Invoke(100);
                onEnd?.Invoke(true, token.IsCancellationRequested, ok);
            });
            lock (loadTasks)
            {
                loadTasks.RemoveAll(t => t.IsCompleted);
                loadTasks.Add(task);
            }
        }

        public void CancelEnsureDataLoadedAll()
        {
            cancelSource.Cancel();
            cancelSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Waits for the loads started
        /// </summary>
        public void FinalizeEnsureDataLoadedTasks()
        {
            Task[] tasks;
            lock (loadTasks)
            {
                tasks = loadTasks.ToArray();
                loadTasks.Clear();
            }
            Task.WaitAll(tasks);
        }

        #region Appending at the end of the range
        public override long AppendData(long dataNo, byte[] dataBuffer)
        {
            long added = 0;
            for (int pos = 0; pos < dataBuffer.Length; dataNo++)
            {
                added += AppendData(dataNo, dataBuffer, ref pos);
            }
            return added;
        }

        /// <summary>
        /// A scan past the block in memory (an older block is loaded) only extends the range;
        /// it is fetched again when asked for.
        /// </summary>
        public override long AppendData(long dataNo, byte[] dataBuffer, ref int pos)
        {
            lock (loadLock)
            {
                if (base.OriginNo >= 0 && base.NextNo < virtualNextNo)
                {
                    pos += GetScanSize();
                    virtualNextNo = System.Math.Max(virtualNextNo, dataNo + 1);
                    return 1;
                }
                long added = base.AppendData(dataNo, dataBuffer, ref pos);
                virtualNextNo = System.Math.Max(virtualNextNo, base.NextNo);
                return added;
            }
        }

        public override void AppendData(IDataProvider provider)
        {
            lock (loadLock)
            {
                if (base.OriginNo >= 0 && base.NextNo < virtualNextNo)
                {
                    virtualNextNo = System.Math.Max(virtualNextNo, provider.NextNo);
                    return;
                }
                base.AppendData(provider);
                virtualNextNo = System.Math.Max(virtualNextNo, base.NextNo);
            }
        }

        protected override void ConstructProvider(long originNo, DateTime originTime, double interval)
        {
            base.ConstructProvider(originNo, originTime, interval);
            if (virtualOriginNo < 0)
            {
                virtualOriginNo = originNo;
                virtualNextNo = originNo;
                virtualOriginTime = originTime;
                virtualInterval = interval;
                ProviderReconstructedEvent?.Invoke(this, EventArgs.Empty);
            }
        }
        #endregion
    }

    /// <summary>
    /// A VirtualDataProvider whose channels also carry predicted data past the measured data
    /// </summary>
    public class PredictVirtualDataProvider : VirtualDataProvider, IPredictDataProvider
    {
        public PredictVirtualDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int dataNum, int maxDataNum, bool dataStatusExist, bool fastMode)
            : base(tags, originNo, originTime, interval, dataNum, maxDataNum, dataStatusExist, fastMode)
        {
        }

        public PredictVirtualDataProvider(List<TagInfo> tags, int maxDataNum, bool dataStatusExist, bool fastMode)
            : base(tags, maxDataNum, dataStatusExist, fastMode)
        {
        }

        protected override void CreateChannels(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum, bool dataStatusExist = true, bool fastMode = false)
        {
            channels = new List<IChannel>();
            foreach (TagInfo info in tags)
            {
                IChannel channel = CreateChannel(info, originNo, originTime, interval, maxDataNum, dataStatusExist, fastMode);
                if (channel != null)
                {
                    channels.Add(new PredictWrapperChannel(channel, false));
                }
            }
        }

        public long NextPredictDataNo
        {
            get
            {
                long max = NextNo;
                foreach (IChannel c in channels)
                {
                    IPredictChannel p = c as IPredictChannel;
                    max = System.Math.Max(max, p != null ? p.GetPredictNextNo() : c.GetNextNo());
                }
                return max;
            }
        }
    }
}

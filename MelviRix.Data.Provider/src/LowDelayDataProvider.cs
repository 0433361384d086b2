/*
 * Stores incoming scans in per-channel typed buffers, as its base provider does, and can also keep
 * a redundant buffer of whole scans so that GetScanData can read a complete scan from one place. A
 * scan is a byte record of scanSize bytes that holds each channel's bytes back to back in channel
 * order. The constructor can split the channels into contiguous partitions and record each
 * partition's first channel, channel count, byte offset within a scan and slice length. Append and
 * update then let parallel workers feed only their own channels, and afterwards they feed the
 * redundant buffer in sequence, one scan at a time. Channels can't be replaced after construction,
 * because scanSize and the partition tables were computed from them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider.TypedChannelData;
using System.Threading.Tasks;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// 优化数据读写，降低延时，相比MemDataProvider采用数据冗余（对InfiniteRingBuffer优化）。
    /// 保证读写线程安全 and 高效的情况下，使得在采用WPF的时候读写线程锁冲突提高到0%.
    /// 适用于WPF Application
    /// </summary>
    public class LowDelayDataProvider : MemDataProvider
    {
        /// <summary>
        /// 使用冗余scan data buffer.
        /// when enable, AppendData API will be called in UI thread (for WPF) for efficency.
        /// </summary>
        protected bool enableRedundancyScanBuf;

        /// <summary>
        /// cache all scan data, this buffer does not hold reference to actual scan data buffer
        /// 缓存完整scan data，以降低锁竞争，提高性能。
        /// </summary>
        private ScanDataBuffer scanDataBuffer;
        /// <summary>
        /// 捷径
        /// 每条数据的长度，必须保证所有的通道数据总和一致。
        /// </summary>
        private readonly int scanSize;


        /// <summary>
        /// Concurrent append.
        /// API AppendData is called in concurrent style:
        /// If realistic channel's count > concurrentCount, multiple threads will simultaneously perform data appending.
        /// </summary>
        private int concurrentCount = 4;
        /// <summary>
        /// One entry per parallel worker, holding the index of the first channel in that worker's
        /// partition.
        /// </summary>
        private int[] concurrentTagIndex;
        /// <summary>
        /// The number of channels in each partition. Trailing partitions may hold zero channels.
        /// </summary>
        private int[] concurrentTagNum;
        /// <summary>
        /// The byte offset within one scan where each partition's slice begins.
        /// </summary>
        private int[] concurrentScanDataOffsets;
        /// <summary>
        /// The byte length of each partition's slice within one scan. It is only set and read when
        /// there is more than one partition.
        /// </summary>
        private int[] concurrentScanPartSizes;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tags">Definition of all tags</param>
        /// <param name="originNo">原始序号。</param>
        /// <param name="originTime">原始时间。</param>
        /// <param name="interval">原始时间间隔。</param>
        /// <param name="maxDataNum">最大数据量（每个通道最多数据个数）.</param>
        /// <param name="enableRedundancyScanBuf">是否冗余缓存scan data。</param>
        /// <param name="concurrentAppend"></param>
        public LowDelayDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval,
            int maxDataNum = 10000, bool dataStatusExist = true, bool enableRedundancyScanBuf = true,
            int concurrentAppend = 1)
            : base(tags, originNo, originTime, interval, maxDataNum, dataStatusExist, false)
        {
            // Sanity Check.
            if (!enableRedundancyScanBuf && concurrentCount <= 1)
            {
                throw new NotSupportedException("You can use MemDataProvider instead.");
            }

            // Param Backup
            int scanSizeLocal = 0;
            // scanSize is the sum of every channel's scan size, so one scan record carries each
            // channel's bytes in channel order.
            foreach (IChannel channel in channels)
            {
                scanSizeLocal += channel.GetScanSize();
            }
            scanSize = scanSizeLocal;

            this.enableRedundancyScanBuf = enableRedundancyScanBuf;

            // Create Scan Data Buffer
            if (enableRedundancyScanBuf)
            {
                // Calls the base version directly, because the override would read scanDataBuffer,
                // which is still null at this point. Its result seeds the redundant buffer.
                byte[] originScanData = base.GetScanData(-1);
                // The buffer gets the same origin number, time, interval and capacity as the
                // channels, so its scan numbers line up with theirs.
                scanDataBuffer = new ScanDataBuffer(originNo, originTime, interval, this.maxDataNum, scanSize, originScanData);
            }

            concurrentCount = concurrentAppend;
            // Partitioning happens only when more than one worker is requested and there are more
            // tags than workers. Otherwise a single sequential partition covers every tag.
            if (concurrentCount > 1 && tags.Count > concurrentCount)
            {
                concurrentTagIndex = new int[concurrentCount];
                concurrentTagNum = new int[concurrentCount];
                concurrentScanDataOffsets = new int[concurrentCount];

                // This is ceiling division. For example, 10 tags over 4 workers gives 3 per
                // partition, so the partitions start at 0, 3, 6 and 9 and hold 3, 3, 3 and 1 tags.
                // With 9 tags, Min and Max make the last partition start at 9 with 0 tags.
                int aveTagNum = (tags.Count + concurrentCount - 1) / concurrentCount;
                for (int i = 0; i < concurrentCount; i++)
                {
                    concurrentTagIndex[i] = Math.Min(aveTagNum * i, tags.Count);
                    concurrentTagNum[i] = Math.Max(0, Math.Min(aveTagNum, tags.Count - aveTagNum * i));
                    if (i == 0)
                        concurrentScanDataOffsets[i] = 0;
                    else
                    {
                        int partOffset = 0;
                        // Each offset is the previous offset plus the scan bytes of the previous
                        // partition's channels, which makes the offsets a running total of channel
                        // scan sizes.
                        for (int ci = concurrentTagIndex[i - 1]; ci < concurrentTagIndex[i]; ci++)
                        {
                            partOffset += GetChannel(ci).GetScanSize();
                        }
                        concurrentScanDataOffsets[i] = concurrentScanDataOffsets[i - 1] + partOffset;
                    }
                }

                // Each slice length sums the scan sizes of the channels from this partition's
                // first tag up to the next partition's first tag, or up to the end. AppendData
                // compares this length with the bytes the channels actually consume.
                concurrentScanPartSizes = new int[concurrentCount];
                for (int ci = 0; ci < concurrentCount; ci++)
                {
                    int tagIndex = concurrentTagIndex[ci];
                    int endIndex = ci < concurrentCount - 1 ? concurrentTagIndex[ci + 1] : tags.Count;
                    int scanSizeForPartition = 0;
                    for (; tagIndex < endIndex; tagIndex++)
                    {
                        scanSizeForPartition += GetChannel(tagIndex).GetScanSize();
                    }
                    concurrentScanPartSizes[ci] = scanSizeForPartition;
                }
            }
            else
            {
                // This is the single-partition fallback, covering all tags from offset 0.
                // concurrentScanPartSizes stays unset here because only the parallel path reads
                // it.
                concurrentCount = 1;
                concurrentTagIndex = new int[concurrentCount];
                concurrentTagNum = new int[concurrentCount];
                concurrentScanDataOffsets = new int[concurrentCount];

                concurrentTagIndex[0] = 0;
                concurrentTagNum[0] = tags.Count;
                concurrentScanDataOffsets[0] = 0;
            }

        }


        /// <summary>
        /// 其拥有ScanDataBuffer，无法自由设置Channel。
        /// </summary>
        /// <param name="chIndex"></param>
        /// <param name="ch"></param>
        public override void SetChannel(int chIndex, IChannel ch)
        {
            // Swapping a channel could change its scan size, which would invalidate scanSize, the
            // partition offsets and the redundant buffer's record length.
            throw new NotSupportedException("Can't set channel, because that operation may break the scan size, and break the scan buffer.");
        }

        /// <summary>
        /// 获取某序号数据的综合Buffer
        /// </summary>
        /// <param name="dataNo"></param>
        /// <returns></returns>
        public override byte[] GetScanData(long dataNo)
        {
            byte[] resData = null;
            if (enableRedundancyScanBuf)
            {
                // With the redundant buffer enabled, a whole scan is read from one buffer instead
                // of being assembled from every channel.
                resData = scanDataBuffer.GetScanData(dataNo);
            }
            else
            {
                resData = base.GetScanData(dataNo);
            }
            return resData;
        }

        /// <summary>
        /// when data in original channel is already expired, only append data to scan data buffer.
        /// </summary>
        /// <param name="dataNo"></param>
        /// <param name="dataBuffer"></param>
        /// <returns></returns>
        public override long AppendData(long dataNo, byte[] dataBuffer)
        {
            // Any gap between the provider's next number and dataNo is first filled with lack
            // data, so that the appended scans land at dataNo.
            if (dataNo > NextNo)
            {
                AppendLackData(dataNo);
            }

            long addDataNum = 0;
            // The number of appended scans is capped by the remaining capacity, and trailing bytes
            // shorter than one scan are ignored. For example, a 250-byte buffer with scanSize 100
            // and capacity 5 appends 2 scans.
            long availCapa = GetAvailableCapacity();

            int length = dataBuffer.Length;
           
            int dataCount = dataBuffer.Length / scanSize;
            int toAddDataCount = (int)Math.Min(dataCount, availCapa);
            if (concurrentCount > 1)
            {
                // Each worker walks every scan but feeds only its own channels, starting at its
                // slice offset within scan n. Channel AppendData moves pos forward by the bytes it
                // reads. The workers handle disjoint channel ranges.
                Parallel.For(0, concurrentCount, (ci) =>
                {
                    int tagIndex = concurrentTagIndex[ci];
                    int partNum = concurrentTagNum[ci];
                    int scanDataOffset = concurrentScanDataOffsets[ci];
                    int scanSizeForPart = concurrentScanPartSizes[ci];
                    long dataNoLocal = dataNo;
                    for (int n = 0; n < toAddDataCount; n++)
                    {
                        int pos = scanSize * n + scanDataOffset;
                        for (int Ch = 0; Ch < partNum; Ch++)
                        {
                            IChannel ch = GetChannel(tagIndex + Ch);
                            ch.AppendData(dataNoLocal, dataBuffer, ref pos);
                            ch.CompressData();
                            ch.LimitDataNum();
                        }
                        // A mismatch between the bytes consumed and the precomputed slice size is
                        // only written to the trace, and appending continues.
                        if (pos - (scanSize * n + scanDataOffset) != scanSizeForPart)
                        {
                            Trace.WriteLine(string.Format("size use not equal, used: {0}, wanted: {1}.", pos - (scanSize * n + scanDataOffset), scanSizeForPart));
                        }

                        dataNoLocal++;
                    }
                });
                // After all workers finish, the redundant buffer receives each whole scan in
                // sequence from offset scanSize * n. dataNo and the returned count advance even
                // when that buffer is disabled.
                for (int n = 0; n < toAddDataCount; n++)
                {
                    if (enableRedundancyScanBuf)
                    {
                        scanDataBuffer.AppendData(dataNo, dataBuffer, scanSize * n);
                    }
                    dataNo++;
                    addDataNum++;
                }
            }
            else
            {
                // This is the sequential path. Each iteration consumes one scan as the channels,
                // in order, move pos forward. The loop stops when less than a full scan remains or
                // when capacity runs out.
                for (int pos = 0; pos + scanSize <= length && availCapa > 0; availCapa--)
                {
                    for (int n = 0; n < TagNum; n++)
                    {
                        IChannel ch = GetChannel(n);
                        ch.AppendData(dataNo, dataBuffer, ref pos);
                        ch.CompressData();
                        ch.LimitDataNum();
                    }
                    if (enableRedundancyScanBuf)
                    {
                        // After every channel has read its part, pos points just past this scan,
                        // so pos - scanSize is where the scan starts.
                        scanDataBuffer.AppendData(dataNo, dataBuffer, pos - scanSize);
                    }
                    dataNo++;
                    addDataNum++;
                }
            }

            // 优先处理数据，不进行数据回退
            if (enableRedundancyScanBuf)
            {
                // The redundant buffer is trimmed once per call, after all scans have been
                // appended, not once per scan.
                scanDataBuffer.LimitDataNum();
            }

            return addDataNum;
        }

        /// <summary>
        /// Appends exactly one scan starting at pos and then moves pos past it. When fewer than
        /// scanSize bytes remain, nothing is appended and pos is left unchanged.
        /// </summary>
        public override long AppendData(long dataNo, byte[] dataBuffer, ref int pos)
        {
            long dataCount = 0;
            if (dataBuffer.Length - pos >= scanSize)
            {
                // A buffer that is exactly one scan is passed through as it is. Otherwise the scan
                // is copied into its own array, because the other overload reads its buffer from
                // offset 0 to the end.
                if (dataBuffer.Length == scanSize && pos == 0)
                {
                    dataCount = AppendData(dataNo, dataBuffer);
                }
                else
                {
                    byte[] originalBuffer = new byte[scanSize];
                    Array.Copy(dataBuffer, pos, originalBuffer, 0, scanSize);
                    dataCount = AppendData(dataNo, originalBuffer);
                }
                pos += scanSize;
            }
            return dataCount;
        }

        public override long AppendLackData(long dataNo)
        {
            // The base returns how many numbers it filled. The redundant buffer is advanced by
            // that same count from its own next number, not to dataNo.
            long addNo = base.AppendLackData(dataNo);
            if (addNo > 0 && enableRedundancyScanBuf)
            {
                dataNo = scanDataBuffer.GetNextNo() + addNo;
                scanDataBuffer.AppendLackData(dataNo);
            }

            return addNo;
        }


        /// <summary>
        /// 当数据在原数据缓冲之前，同步更新冗余数据部分。
        /// </summary>
        /// <param name="dataNo"></param>
        /// <param name="dataBuffer"></param>
        /// <returns></returns>
        public override bool UpdataData(long dataNo, byte[] dataBuffer)
        {
            // Overwrites existing scans one per loop pass, starting at dataNo, and then
            // recompresses the updated number range in every channel.
            bool result = true;
            int pos = 0;
            int length = dataBuffer.Length;

            long updateStartNo = dataNo;
            while (pos < length && result)
            {
                // In the parallel path, each worker updates its channels from its slice offset
                // within the current scan, and pos moves by one full scan afterwards. In the
                // sequential path, the channels advance pos themselves, and a false result stops
                // the loop.
                if (concurrentCount > 1)
                {
                    Parallel.For(0, concurrentCount, (ci) =>
                    {
                        int tagIndex = concurrentTagIndex[ci];
                        int partNum = concurrentTagNum[ci];
                        int scanDataOffset = concurrentScanDataOffsets[ci];
                        int localPos = pos + scanDataOffset;

                        for (int Ch = 0; Ch < partNum; Ch++)
                        {
                            IChannel ch = GetChannel(tagIndex + Ch);
                            ch.UpdateData(dataNo, dataBuffer, ref localPos);
                        }
                    });
                    pos += scanSize;
                }
                else
                {
                    for (int ch = 0; ch < TagNum && result; ch++)
                    {
                        result = GetChannel(ch).UpdateData(dataNo, dataBuffer, ref pos);
                    }
                }

                // 若原数据有效，则冗余数据一定有效。
                if (result && enableRedundancyScanBuf)
                {
                    // In both paths pos now sits just past the current scan, so pos - scanSize is
                    // where the scan starts.
                    scanDataBuffer.UpdateData(dataNo, dataBuffer, pos - scanSize);
                }

                dataNo++;
            }

            // updateEndNo is the last number touched. For example, two scans updated from 50 cause
            // numbers 50 to 51 to be recompressed.
            long updateEndNo = dataNo - 1;
            if (concurrentCount > 1)
            {
                Parallel.For(0, concurrentCount, (ci) =>
                {
                    int tagIndex = concurrentTagIndex[ci];
                    int partNum = concurrentTagNum[ci];
                    for (int Ch = 0; Ch < partNum; Ch++)
                    {
                        IChannel ch = GetChannel(tagIndex + Ch);
                        ch.CompressData(updateStartNo, updateEndNo);
                    }
                });
            }
            else
            {
                for (int ch = 0; ch < TagNum; ch++)
                {
                    IChannel channel = GetChannel(ch);
                    channel.CompressData(updateStartNo, updateEndNo);
                }
            }

            return result;
        }


        /// <summary>
        /// 简简单单追加数据
        /// </summary>
        /// <param name="provider"></param>
        public override void AppendData(IDataProvider provider)
        {
            // A negative OriginNo marks an unset provider. It adopts the source provider's origin
            // number, time and interval, and its channels are rebuilt, before any data is copied.
            if (OriginNo < 0)
            {
                ConstructProvider(provider.OriginNo, provider.OriginTime, provider.Interval);
                // channel construction is also done in ConstructProvider;
            }

            int remoteScanSize = provider.GetScanSize();
            int selfScanSize = GetScanSize();

            // Data is copied only when both providers have the same scan size. Otherwise only the
            // compression and trimming further down are run.
            if (remoteScanSize == selfScanSize)
            {
                // A TransferDataProvider is read scan by scan, from this provider's next number up
                // to the source's next number, through the scan append path.
                if (provider is TransferDataProvider)
                {
                    for (long no = NextNo; no < provider.NextNo; no++)
                    {
                        byte[] scanData = provider.GetScanData(no);
                        AppendData(no, scanData);
                    }
                }
                else
                {
                    // The first number the channels append at, taken before they move NextNo.
                    long scanStartNo = NextNo;
                    // Other providers are copied channel by channel as whole lists, with each
                    // channel appending at its own next number. Channels past the smaller of the
                    // two tag counts are skipped.
                    for (int i = 0; i < provider.TagNum && i < TagNum; i++)
                    {
                        IChannel remoteChannel = provider.GetChannel(i);
                        IChannel localChannel = GetChannel(i);
                        object datalist = remoteChannel.GetDataList();
                        List<ushort> statuslist = remoteChannel.GetStatusList();
                        long startNo = localChannel.GetNextNo();
                        localChannel.AppendData(startNo, datalist, statuslist);
                    }
                    if (enableRedundancyScanBuf)
                    {
                        // The redundant buffer is then filled from the source's scans over the
                        // same range. The range starts at the number saved before the channels
                        // advanced.
                        for (long no = scanStartNo; no < provider.NextNo; no++)
                        {
                            byte[] scanData = provider.GetScanData(no);
                            scanDataBuffer.AppendData(no, scanData, 0);
                        }
                    }
                }
            }

            // Compression and trimming run once after the bulk copy instead of once per scan.
            for (int i = 0; i < provider.TagNum && i < TagNum; i++)
            {
                IChannel ch = GetChannel(i);
                // data compress
                ch.CompressData();
                // limit data num
                ch.LimitDataNum();
            }
            if (enableRedundancyScanBuf)
            {
                scanDataBuffer.LimitDataNum();
            }
        }

        /// <summary>
        /// Builds one typed channel per tag, chosen by the tag's allocation data type. A tag whose
        /// type matches none of the seven branches gets no channel, which leaves fewer channels
        /// than tags.
        /// </summary>
        protected override void CreateChannels(List<TagInfo> tags, long originNo, DateTime originTime, double interval,
            int maxDataNum, bool dataStatusExist = true, bool fastMode = false)
        {
            // fastMode is refused here, and the constructor passes false for it to the base.
            if (fastMode)
            {
                throw new NotSupportedException();
            }

            channels = new List<IChannel>();
            foreach (TagInfo t in tags)
            {
                IChannel channel = null;
                DataType dt = DataTypeHelper.GetAllocDataType((DataType)t.dataType);
                if (dt == DataType.Bool)
                {
                    channel = new BoolChannelData(t, originNo, originTime, interval, maxDataNum, dataStatusExist);
                }
                else if (dt == DataType.Int16)
                {
                    channel = new ShortChannelData(t, originNo, originTime, interval, maxDataNum, dataStatusExist);
                }
                else if (dt == DataType.UInt16)
                {
                    channel = new UShortChannelData(t, originNo, originTime, interval, maxDataNum, dataStatusExist);
                }
                else if (dt == DataType.Int32)
                {
                    channel = new Int32ChannelData(t, originNo, originTime, interval, maxDataNum, dataStatusExist);
                }
                else if (dt == DataType.UInt32)
                {
                    channel = new UInt32ChannelData(t, originNo, originTime, interval, maxDataNum, dataStatusExist);
                }
                else if (dt == DataType.Float)
                {
                    channel = new FloatChannelData(t, originNo, originTime, interval, maxDataNum, dataStatusExist);
                }
                else if (dt == DataType.Double)
                {
                    channel = new DoubleChannelData(t, originNo, originTime, interval, maxDataNum, dataStatusExist);
                }

                if (channel != null)
                {
                    channels.Add(channel);
                }
            }
        }

        /// <summary>
        /// When the base is given a new origin, the redundant buffer also takes the new origin
        /// number, time and interval, so its scan numbers map to the same times as the channels.
        /// </summary>
        protected override void ConstructProvider(long originNo, DateTime originTime, double interval)
        {
            base.ConstructProvider(originNo, originTime, interval);

            if (enableRedundancyScanBuf)
            {
                scanDataBuffer.SetOriginNo(originNo);
                scanDataBuffer.SetOriginTime(originTime);
                scanDataBuffer.SetInterval(interval);
            }
        }
    }
}

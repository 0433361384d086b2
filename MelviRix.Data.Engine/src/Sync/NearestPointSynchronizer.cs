/*
 * Builds one synchronized scan for a given sync time. From each origin provider in turn it takes
 * the sample nearest that time and copies its scan bytes into a single buffer. A provider with no
 * sample after the sync time holds the whole scan back until its newest sample is older than the
 * timeout, and a false result makes the base class retry the same sync time on a later call.
 */
using System;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;

namespace MelviRix.Data.Engine.Sync
{
    /// <summary>最近点同步处理。以同步间隔做为基础，在区间内探查同步处理的数据、再选择最匹配的数据做为同步处理的数据。
    /// 正常情况下相邻数据最微小间隔，或超时进行提取数据.
    /// </summary>
    public class NearestPointSynchronizer : SynchronizerBase
    {
        /// <summary>初始化NearestPointSynchronizer类
        /// </summary>
        public NearestPointSynchronizer()
            : base()
        {
        }

        /// <summary>数据同步。
        /// </summary>
        /// <param name="syncTime">同步时间。</param>
        /// <param name="curTime">目前时间。</param>
        /// <param name="dataBuffer">同步后的数据。</param>
        protected override bool Synchronize(DateTime syncTime, DateTime curTime, out byte[] dataBuffer)
        {
            bool ret = true;
            int offset = 0;
            // The buffer spans the whole synchronized scan. Each provider's block is written at a
            // running offset in originProviders order, which matches the tag order
            // MakeSyncDataProvider built.
            dataBuffer = new byte[this.syncProvider.GetScanSize()];

            for (int i = 0; i < this.originProviders.Count && ret; i++)
            {
                IDataProvider provider = this.originProviders[i];
                byte[] scanBuf = null;
                long leftDataNo = -1;
                long rightDataNo = -1;

                DateTime leftTimestamp;
                DateTime rightTimestamp;

                GetBilateralDataNo(provider, syncTime,
                    out leftDataNo, out leftTimestamp, out rightDataNo, out rightTimestamp);

                // 添加synchornizer log
                if (SynchronizerBase.debugMode && this.syncProvider.NextNo > 0 && this.syncProvider.NextNo % this.dataNumToLog == 0)
                {
                    DateTime lastProviderTimestamp = DateTime.MinValue;
                    provider.GetTime(provider.NextNo - 1, out lastProviderTimestamp);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Synchronize, provider index:{0}, originTime:{1:H:mm:ss.fff}, endTime:{2:H:mm:ss.fff}, OriginNo:{3}, EndNo:{4}, Interval:{5}s, curTime:{6:H:mm:ss.fff}: SyncTime:{7:H:mm:ss.fff}, PreDataNo:{8}, NextDataNo:{9}", i, provider.OriginTime, lastProviderTimestamp, provider.OriginNo, provider.NextNo - 1, provider.Interval, curTime, syncTime, leftDataNo, rightDataNo));
                }

                if (leftDataNo >= 0 && rightDataNo >= 0)
                {
                    // The nearer neighbour wins and a tie goes to the right sample. For example,
                    // syncTime 10.00 s with samples at 9.98 s and 10.01 s gives 0.02 against 0.01,
                    // so rightDataNo is used.
                    if (leftDataNo != rightDataNo)
                    {
                        double diffLeftMs = (syncTime - leftTimestamp).TotalSeconds;
                        double diffRightMs = (rightTimestamp - syncTime).TotalSeconds;

                        if (diffLeftMs < diffRightMs)
                        {
                            scanBuf = DataProviderHelper.MakeScanData(provider, leftDataNo);
                        }
                        else
                        {
                            scanBuf = DataProviderHelper.MakeScanData(provider, rightDataNo);
                        }
                    }//同样的点
                    else
                    {
                        scanBuf = DataProviderHelper.MakeScanData(provider, leftDataNo);
                    }
                    ret = true;
                }
                else if (leftDataNo < 0 && rightDataNo >= 0)
                {
                    // The sync time lies before the held data, so the right sample, which was
                    // clamped up to minNo, is taken.
                    scanBuf = DataProviderHelper.MakeScanData(provider, rightDataNo);
                    ret = true;
                }
                else
                {
                    DateTime timestamp;
                    // There is no usable sample after the sync time yet, so the age of the newest
                    // sample relative to curTime decides whether to keep waiting.
                    provider.GetTime(provider.NextNo - 1, out timestamp);
                    if (CheckTimeout(timestamp, curTime, provider.Interval))
                    {
                        // After the timeout, the scan is built from rightDataNo as resolved by
                        // GetBilateralDataNo instead of waiting further.
                        scanBuf = DataProviderHelper.MakeScanData(provider, rightDataNo);
                        ret = true;
                    }
                    else
                    {
                        // Returning false ends the loop here, and the base class leaves syncTime
                        // unchanged, so the same time is tried again next call.
                        ret = false;
                    }
                }

                if (ret)
                {
                    Array.Copy(scanBuf, 0, dataBuffer, offset, scanBuf.Length);
                    offset += scanBuf.Length;
                }
            }

            return ret;
        }
    }
}

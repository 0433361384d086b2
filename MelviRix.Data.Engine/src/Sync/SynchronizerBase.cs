/*
 * Turns several origin providers into one provider sampled on a common time grid. Setup must run
 * first: it stores the providers, builds a combined MemDataProvider holding every provider's tags
 * in order, and sets the first sync time. Each Synchronize call then asks the derived class for
 * one merged scan per sync time, from the stored time up to the current base time, appending each
 * scan and advancing by one interval until a scan is not yet available. The static helpers map
 * times to sample numbers and judge timeouts using settings read once from the application
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;

namespace MelviRix.Data.Engine.Sync
{
    /// <summary>数据同步器,将多个原始数据调整成同一个时间的数据。
    /// </summary>
    public abstract class SynchronizerBase
    {
        /// <summary>获取或设置原始提供者列表。
        /// </summary>
        protected List<IDataProvider> originProviders;

        /// <summary>获取或设置同步处理后的数据提供者。
        /// </summary>
        protected IDataProvider syncProvider;

        /// <summary>获取或设置同步时间。
        /// </summary>
        protected DateTime syncTime;

        /// <summary>获取或设置同步处理的超时时间(秒)。
        /// </summary>
        protected static int timeoutSec = 5;

        /// <summary>获取或设置数据No.的判定定时打印的条件。
        /// </summary>
        protected int dataNumToLog = 0;

        /// <summary>获取或设置是否为调试模式。
        /// </summary>
        protected static bool debugMode = false;

        /// <summary>初始化SynchronizerBase类。
        /// 设置同步初始化时间。
        /// </summary>
        public SynchronizerBase()
        {
            this.originProviders = null;
            this.syncProvider = null;
            this.syncTime = DateTime.MinValue;
        }

        /// <summary>初始化SynchronizerBase类。
        /// 配置超时时间与是否调试模式。
        /// </summary>
        static SynchronizerBase()
        {
            timeoutSec = 5;
            debugMode = false;

            int timeout = 5;
            // SyncTimeout must parse as an integer, otherwise 5 seconds is used; DebugMode is on
            // only for the exact string "1".
            string timeoutStr = ConfigurationManager.AppSettings["SyncTimeout"];
            if (!string.IsNullOrEmpty(timeoutStr) && int.TryParse(timeoutStr, out timeout))
            {
                timeoutSec = timeout;
            }
            else
            {
                timeoutSec = 5;
            }

            debugMode = ConfigurationManager.AppSettings["DebugMode"] == "1";
        }

        /// <summary>开始更新数据。
        /// </summary>
        /// <param name="originTime">同步时间。</param>
        /// <param name="interval">数据间隔。</param>
        /// <param name="providers">同步处理的数据提供者。</param>
        /// <returns>数据提供者。</returns>
        public IDataProvider Setup(DateTime originTime, double interval, List<IDataProvider> providers)
        {
            this.originProviders = providers;
            this.syncProvider = this.MakeSyncDataProvider(originTime, interval);
            this.syncTime = originTime;

            // This gives roughly one log line per 60 s of synchronized data: an interval of 0.1
            // gives 600, and an interval above 60 truncates to 0 and is raised to 1.
            this.dataNumToLog = (int)(60 / interval);
            if (this.dataNumToLog <= 0)
            {
                this.dataNumToLog = 1;
            }

            return this.syncProvider;
        }

        /// <summary>数据同步。
        /// </summary>
        public virtual void Synchronize()
        {
            bool ok = true;
            DateTime curTime = BaseTime.GetCurrTime();

            // One scan is emitted per interval step until syncTime passes the current time; a
            // false result stops the loop without advancing, so that time is retried on the next
            // call.
            while (this.syncTime <= curTime && ok)
            {
                byte[] scanBuf = null;
                ok = Synchronize(this.syncTime, curTime, out scanBuf);
                if (ok)
                {
                    this.syncTime = DataProviderHelper.AddInterval(this.syncTime, this.syncProvider.Interval);
                    // Appending at NextNo keeps the synchronized sample numbers contiguous.
                    this.syncProvider.AppendData(this.syncProvider.NextNo, scanBuf);
                }
            }
        }

        /// <summary>获取最新数据的结束时刻。
        /// </summary>
        /// <returns>所有原始数据提供者中最新数据的时刻。</returns>
        protected DateTime GetNewestDataTime()
        {
            DateTime newestTime = DateTime.MinValue;
            foreach (IDataProvider provider in this.originProviders)
            {
                DateTime timestamp;
                // The last sample of each provider is read; with no providers the result stays
                // DateTime.MinValue.
                provider.GetTime(provider.NextNo - 1, out timestamp);
                if (timestamp > newestTime)
                {
                    newestTime = timestamp;
                }
            }
            return newestTime;
        }

        /// <summary>构造数据提供者。
        /// </summary>
        /// <param name="originTime">原始数据提的的开始时间。</param>
        /// <param name="interval">数据间隔。</param>
        /// <returns>数据提供者对象。</returns>
        protected IDataProvider MakeSyncDataProvider(DateTime originTime, double interval)
        {
            List<TagInfo> tags = new List<TagInfo>();
            foreach (IDataProvider provider in this.originProviders)
            {
                int devIndex = this.originProviders.IndexOf(provider);
                foreach (TagInfo tag in provider.Tags)
                {
                    TagInfo newTag = tag.Clone() as TagInfo;
                    // devIndex records the owning provider's position, and index is renumbered
                    // from 0 below, so the combined tags are numbered in scan order.
                    newTag.devIndex = (short)devIndex;
                    tags.Add(newTag);
                }
            }
            for (int i = 0; i < tags.Count; i++)
            {
                tags[i].index = (short)i;
            }

            int maxDataNum = DataProviderHelper.CalcMaxDataNum(interval, 30);
            return new MemDataProvider(tags, 0, originTime, interval, maxDataNum, true, false);
        }

        /// <summary>获取左右两侧的数据编号.。
        /// </summary>
        /// <param name="provider">要检索的数据的提供者。</param>
        /// <param name="time">时间。</param>
        /// <param name="leftDataNo">左侧数据No。未命中则为-1。</param>
        /// <param name="leftDataTime">左侧时间戳。未命中则为 DateTime.MinValue。</param>
        /// <param name="rightDataNo">右侧数据No。未命中则为-1。</param>
        /// <param name="rightDataTime">右侧时间戳。未命中则为 DateTime.MinValue。</param>
        protected static void GetBilateralDataNo(IDataProvider provider, DateTime time,
            out long leftDataNo, out DateTime leftDataTime, out long rightDataNo, out DateTime rightDataTime)
        {
            // Left is the sample number at time and right the number one interval later. For
            // example, OriginNo 100, interval 0.5 s and a time 1.2 s after OriginTime give 100 + 2
            // = 102 for left and 103 for right.
            leftDataNo = CalcDataNo(provider, time);
            rightDataNo = CalcDataNo(provider, DataProviderHelper.AddInterval(time, provider.Interval));

            long minNo, maxNo;
            provider.GetDataRange(out minNo, out maxNo);

            // A left number past the newest sample is pulled back to maxNo, and one before the
            // oldest becomes -1 with DateTime.MinValue.
            if (leftDataNo >= minNo && leftDataNo <= maxNo)
            {
                provider.GetTime(leftDataNo, out leftDataTime);
            }
            else if (leftDataNo > maxNo)
            {
                leftDataNo = maxNo;
                provider.GetTime(leftDataNo, out leftDataTime);
            }
            else
            {
                leftDataNo = -1;
                leftDataTime = DateTime.MinValue;
            }

            // The right side follows the mirror rule: a number before the oldest sample moves up
            // to minNo, and one past the newest becomes -1.
            if (rightDataNo >= minNo && rightDataNo <= maxNo)
            {
                provider.GetTime(rightDataNo, out rightDataTime);
            }
            else if (rightDataNo < minNo)
            {
                rightDataNo = minNo;
                provider.GetTime(rightDataNo, out rightDataTime);
            }
            else
            {
                rightDataNo = -1;
                rightDataTime = DateTime.MinValue;
            }
        }

        /// <summary>根据数据时刻计算原始数据提供者中的数据编号
        /// </summary>
        /// <param name="provider">原始数据提供者。</param>
        /// <param name="time">时刻。</param>
        /// <returns>数据No。</returns>
        protected static long CalcDataNo(IDataProvider provider, DateTime time)
        {
            TimeSpan ts = time - provider.OriginTime;
            // The cast truncates toward zero, so for times before OriginTime it rounds toward
            // OriginNo; for example, -0.3 s over 0.5 s gives 0.
            return provider.OriginNo + (long)(ts.TotalSeconds / provider.Interval);
        }

        /// <summary>讯息同步超时错误检查
        /// </summary>
        /// <param name="syncTime">最新数据的时刻。</param>
        /// <param name="curTime">当前时间。</param>
        /// <param name="interval">数据间隔(秒)。</param>
        /// <returns>超时返回 true,否则为false。</returns>
        protected static bool CheckTimeout(DateTime syncTime, DateTime curTime, double interval)
        {
            // The age must exceed timeoutSec plus one interval plus 1 s; with 5 s and an interval
            // of 0.1 s, that means more than 6.1 s.
            return (curTime - syncTime).TotalSeconds > (timeoutSec + interval + 1);
        }

        /// <summary>数据同步。
        /// </summary>
        /// <param name="syncTime">同步时间。</param>
        /// <param name="curTime">当前时间，同步超时用。</param>
        /// <param name="dataBuffer">同步后的数据。</param>
        protected abstract bool Synchronize(DateTime syncTime, DateTime curTime, out byte[] dataBuffer);
    }
}

using System.Collections.Generic;
using System.Threading;

namespace MelviRix.Test.Script.Parallel.Toolkits
{
    /// <summary>
    /// 触发对应的数据采集接口，采集方法必须是按照触发器最后一次发生触发的时间为参考点进行采集，具体方式为一个触发点后按照设定的触发位置填充触发位置之前
    /// 和之后的数据，每次从不同触发点采集采样间隔*采样点数的数据回来，并且按照数据所在的时间送入不同的采集数据集合，以供后续分析和取数使用。这样就保证了高
    /// 速采集可以按照多次触发来高速计算，而不用丢弃任何触发沿位置。
    /// </summary>
    public interface ITriggerDataVistor
    {
        /// <summary>
        /// 数据是否就绪，是一对标记完成只有标记会同时标记，但是这里使用的时候只等待数据通道的标记量
        /// </summary>
        bool IsDataReady();

        /// <summary>
        /// 等待标记完成，超时则返回
        /// </summary>
        bool WaitForDataReady(int maxWaitSeconds);

        /// <summary>
        /// 用取消模式等待标记是否完成，如果超时或者被取消了，则返回
        /// </summary>
        bool WaitForDataReady(int maxWaitSeconds, CancellationToken cancellationToken);

        /// <summary>
        /// 获取已经获得了多少组数据
        /// </summary>
        long GetTriggerDataNo();

        /// <summary>
        /// 取得接收的数据数量
        /// </summary>
        long GetDataNum();

        /// <summary>
        /// 取得相邻高频数据之间的时间间隔
        /// </summary>
        double GetInterval();

        /// <summary>
        /// 取得通道列表，不含游标通道
        /// </summary>
        List<string> GetChannelList();

        /// <summary>
        /// 取得通道数据
        /// </summary>
        List<double> GetDataList(string chName, long startNo, long endNo);
    }
}

using System.Threading.Tasks;

namespace MelviRix.Test.Script.Parallel.Toolkits
{
    /// <summary>
    /// 不等待指令执行完毕就退出的输出访问接口
    /// </summary>
    public interface IChannelController
    {
        /// <summary>
        /// 按通道名称输出
        /// </summary>
        bool OutputCh(string chName, double value);

        /// <summary>
        /// 按通道地址输出
        /// </summary>
        bool OutputCh(int chIndex, double value);
    }
}

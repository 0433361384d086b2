using System.Threading.Tasks;

namespace MelviRix.Test.Script.Parallel.Toolkits
{
    /// <summary>
    /// 高速数据标记操作接口
    /// </summary>
    public interface ITriggerMarkOperator
    {
        /// <summary>
        /// 添加数据标记
        /// </summary>
        /// <param name="dataNo">数据编号</param>
        /// <param name="markText">标记文字</param>
        /// <param name="lockMark">是否锁定标记</param>
        bool AddMark(long dataNo, string markText, bool lockMark = false);
    }
}

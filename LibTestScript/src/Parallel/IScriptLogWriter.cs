using System.Threading.Tasks;

namespace MelviRix.Test.Script.Parallel
{
    /// <summary>
    /// 日志级别
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Levels are declared in rising severity: Info, Warn, Error.
        /// </summary>
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// 脚本日志输出接口
    /// </summary>
    public interface IScriptLogWriter
    {
        /// <summary>
        /// 记录日志
        /// </summary>
        void WriteLog(LogLevel level, string message);
    }
}

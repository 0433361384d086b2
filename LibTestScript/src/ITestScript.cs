/*
 * Defines the contract a compiled test script implements. Initialize, Execute, CalcMetrics and
 * Finish each receive the device, the test parameters and a ref customParam, through which a
 * script can carry its own object from one call to the next.
 */
using System.Collections.Generic;

namespace MelviRix.Test.Script
{
    /// <summary>
    /// 脚本错误代码
    /// </summary>
    public enum ScriptErrorCode
    {
        None,
        NoInterface,
        NoConstruct,
        Unknown
    }

    /// <summary>
    /// 测试脚本接口
    /// </summary>
    public interface ITestScript
    {
        /// <summary>
        /// 箱体初始化
        /// </summary>
        void Initialize(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam);

        /// <summary>
        /// Returns a bool and hands progress back through ref arguments: the step index, the metric
        /// indexes, a Message and the finished flag.
        /// </summary>
        bool Execute(double elapseTime, IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam, ref int stepIndex,
            ref List<int> metricIndexes, ref Message message, ref bool finished);

        /// <summary>
        /// 计算测试指标
        /// </summary>
        void CalcMetrics(IVirtualDevice device, IVirtualDevice subDevice, Dictionary<string, double> testParams, ref object customParam,
            List<double> metrics, List<string> levels, List<int> metricIndexes);

        void Finish(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam);
    }
}

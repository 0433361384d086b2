/*
 * Declares the services a parallel auto test script receives and runs such a script off the
 * caller's thread. These services are device controller lookup, dialogs, low- and high-speed data
 * access and marks, logging, and cancellation. The high-speed visitor and mark types are aliases
 * for the trigger interfaces in Toolkits. AutoTestScriptRunner.RunAsync hands all services to
 * IAutoTestScript.Run on a task-pool task. It reports the bool outcome only through the
 * resultHandler callback, and no task is returned for a caller to wait on.
 */
using MelviRix.Test.Script.Parallel.Toolkits;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using MelviRix.DriverEx;
using IHighSpeedDataVistor = MelviRix.Test.Script.Parallel.Toolkits.ITriggerDataVistor;
using IHighSpeedMarkOperator = MelviRix.Test.Script.Parallel.Toolkits.ITriggerMarkOperator;

namespace MelviRix.Test.Script.Parallel
{
    /// <summary>
    /// 设备控制器获取接口
    /// </summary>
    public interface IDevControllerGetter
    {
        /// <summary>
        /// 获取指定名称的远程访问设备控制器
        /// </summary>
        DevInterface GetDeviceController<DevInterface>(string devName) where DevInterface : class, IDevCommon;

        /// <summary>
        /// 获取第一个找到的类型符合的指定类型的远程访问设备控制器，如果没有则返回null
        /// </summary>
        DevInterface GetDeviceController<DevInterface>() where DevInterface : class, IDevCommon;
    }

    /// <summary>
    /// 对话框操作接口，用于操作GUI界面的消息提示框以及初始化用的对话框
    /// </summary>
    public interface IDialogOperator
    {
        /// <summary>
        /// 显示消息对话框
        /// </summary>
        bool ShowMessage(string message);

        /// <summary>
        /// 显示选择对话框，可以创建枚举列表让用户选择一个值，这个数据不用于传递给脚本执行的结果
        /// </summary>
        bool ShowSelectDialog<EnumType>(string title, string tip, EnumType initSelection, out EnumType selectedVal) where EnumType : struct;
    }

    /// <summary>
    /// 低速数据访问接口
    /// </summary>
    public interface ILowSpeedDataVistor
    {
        /// <summary>
        /// 执行触发命令后，等待一段时间再判断数据是否已经准备好，因为一个应用程序线程上只能同时接收一个端口的数据，而控制的数据端口与当前脚本是分开的，
        /// 所以需要控制程序在自己的线程里先把数据读取完毕，然后设置完成标记后，这边读取标记才能完成。
        /// </summary>
        bool IsDataReady();

        /// <summary>
        /// 等待数据接收完成的标记，maxWaitSeconds表示超时时间，超过这个时间后如果还收不到数据，则中断监听。
        /// </summary>
        bool WaitForDataReady(int maxWaitSeconds);

        /// <summary>
        /// 接收到数据的数据量，用于脚本计算时获取数据量大小
        /// </summary>
        long GetDataNum();

        /// <summary>
        /// 数据时间间隔，以秒为单位，例如毫秒的话为0.001
        /// </summary>
        double GetInterval();

        /// <summary>
        /// 获取现有的通道列表
        /// </summary>
        List<string> GetChannelList();

        /// <summary>
        /// 获取通道数据表，获得的索引号，startNo &lt;= idx &lt; endNo是需要的数据，如果取数据通道为空，则取全部数据
        /// </summary>
        List<double> GetDataList(string chName, ref long startNo, ref long endNo);

        /// <summary>
        /// 计算数据统计值，ignoreInvalid为忽略无效数据，需要脚本调用已经计算好的static类中的方法进行计算
        /// </summary>
        bool CalcDataStatistics(string chName, long startNo, long endNo, bool ignoreInvalid, out double min, out double max, out double average);
    }

    /// <summary>
    /// Pairs a cancellation token, whose WaitHandle can serve as a stoppable wait, with an
    /// EventHandler for stop actions. Both are settable, and RunAsync supplies neither to the
    /// script.
    /// </summary>
    public interface IScriptCancelable
    {
        /// <summary>
        /// 脚本停止控制的令牌，可以通过cancellationToken.WaitHandle.WaitOne(timeoutms)来等待脚本停止，超时参数对应脚本的等待时间
        /// </summary>
        CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// 脚本停止控制的委托，可以在其中执行需要停止执行的方法
        /// </summary>
        EventHandler ScriptCancelledHandler { get; set; }
    }

    /// <summary>
    /// 自动测试脚本接口
    /// </summary>
    public interface IAutoTestScript
    {
        /// <summary>
        /// 是否需要手工开启示波器采集，如果脚本和示波器没有绑定，需要开启
        /// </summary>
        bool ManualStartOsciRecord { get; }

        /// <summary>
        /// 是否需要手工开启触发设备，如果脚本和触发设备没有绑定，需要开启
        /// </summary>
        bool ManualStartTriggerDevice { get; }

        /// <summary>
        /// 执行脚本
        /// </summary>
        /// <param name="devControllerGetter">设备控制器获取接口</param>
        /// <param name="dialogOperator">对话框操作接口</param>
        /// <param name="lowSpeedDataVistor">低速数据访问接口</param>
        /// <param name="lowSpeedMarkOperator">低速标记操作接口，仅用于和CS2原有功能兼容</param>
        /// <param name="highSpeedDataVistor">高速数据访问接口</param>
        /// <param name="highSpeedMarkOperator">高速标记操作接口，仅用于和CS2原有功能兼容</param>
        /// <param name="scriptLogWriter">脚本日志输出接口</param>
        bool Run(IDevControllerGetter devControllerGetter, IDialogOperator dialogOperator,
            ILowSpeedDataVistor lowSpeedDataVistor, ILowSpeedMarkOperator lowSpeedMarkOperator,
            IHighSpeedDataVistor highSpeedDataVistor, IHighSpeedMarkOperator highSpeedMarkOperator,
            IScriptLogWriter scriptLogWriter);
    }

    /// <summary>
    /// 自动测试脚本运行器
    /// </summary>
    public class AutoTestScriptRunner
    {
        /// <summary>
        /// 异步运行一个测试脚本
        /// </summary>
        public void RunAsync(
            IAutoTestScript autoTestScript, 
            IDevControllerGetter devControllerGetter, 
            IDialogOperator dialogOperator,
            ILowSpeedDataVistor lowSpeedDataVistor,
            ILowSpeedMarkOperator lowSpeedMarkOperator,
            IHighSpeedDataVistor highSpeedDataVistor,
            IHighSpeedMarkOperator highSpeedMarkOperator,
            IScriptLogWriter scriptLogWriter,
            Action<bool> resultHandler
            )
        {
            // A null script never starts a task; the handler is then told false at once, on the
            // calling thread.
            if (autoTestScript != null)
            {
                // StartNew queues the script on the default scheduler and RunAsync returns
                // immediately. The task is not kept, so the callback is the only way to learn the
                // result.
                Task.Factory.StartNew( () => 
                {
                    // Stays false if Run throws, so a failed script and one returning false look
                    // the same to resultHandler.
                    bool result = false;
                    try
                    {
                        // Run gets the same service objects the caller passed, including any
                        // nulls; RunAsync checks none of them.
                        result = autoTestScript.Run(
                            devControllerGetter,
                            dialogOperator,
                            lowSpeedDataVistor,
                            lowSpeedMarkOperator,
                            highSpeedDataVistor,
                            highSpeedMarkOperator,
                            scriptLogWriter
                            );
                    }
                    catch (Exception er)
                    {
                        // Only a fixed line and the exception's Message go to Trace; the stack
                        // trace and exception type are not written.
                        System.Diagnostics.Trace.WriteLine("AutoTestScript run failed.");
                        System.Diagnostics.Trace.WriteLine(er.Message);
                    }
                    // The callback runs on the worker thread, so a UI handler must marshal back
                    // itself. A null handler means the result is discarded.
                    if (resultHandler != null)
                    {
                        resultHandler(result);
                    }
                }
                );
            }
            else
            {
                // Same null check as the task path, so a missing handler is allowed in both cases.
                if (resultHandler != null)
                {
                    resultHandler(false);
                }
            }
        }
    }
}

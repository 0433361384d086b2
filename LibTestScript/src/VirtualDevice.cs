using System.Collections.Generic;

namespace MelviRix.Test.Script
{
    /// <summary>
    /// 输出检测方法
    /// </summary>
    /// <returns>返回true表示已检测到由旧值变化到新值，返回false表示没有检测到从旧值到新值的变化</returns>
    public delegate bool OutputChecker(double oldValue, double newValue);

    /// <summary>
    /// 设备功能枚举
    /// </summary>
    public enum DeviceEnum
    {
        IDevCommon,
        IDevDCLoad,
        IDevSACPower,
        IDevTACLoad,
        IDevTACPower,
        IDevDCPower
    }

    /// <summary>
    /// 输出状态枚举
    /// </summary>
    public enum DeviceOutputStatus
    {
        /// <summary>
        /// None is the state before any output. Outputing is the state right after the device
        /// Execute returns. Ok means the target state was reached or the wait timed out, so Ok
        /// alone does not prove success.
        /// </summary>
        None, /// 什么也没有做
        Outputing, /// 输出中，输出命令经设备Execute命令返回时的状态
        Ok, /// 输出完成，设备状态检测已经达到正确状态，或者超时返回
        Error, /// 输出发生错误
        // Names the panels (045) use.
        Idle = None,
        Busy = Outputing,
        Completed = Ok,
    }

    /// <summary>
    /// 虚拟设备访问接口
    /// </summary>
    public interface IVirtualDevice
    {
        /// <summary>
        /// 通道数据更新间隔毫秒
        /// </summary>
        double Interval { get; }

        /// <summary>
        /// 获取设备游标A位置
        /// </summary>
        int CursorAIndex { get; }

        /// <summary>
        /// 获取设备游标B位置
        /// </summary>
        int CursorBIndex { get; }

        /// <summary>
        /// 获取测量通道列表
        /// </summary>
        List<string> MeasChList { get; }

        /// <summary>
        /// 获取控制通道列表
        /// </summary>
        List<string> CtrlChList { get; }

        /// <summary>
        /// 获取控制输出通道列表
        /// </summary>
        List<string> CtrlOutChList { get; }

        /// <summary>
        /// 获取控制输入通道列表
        /// </summary>
        List<string> CtrlInChList { get; }

        /// <summary>
        /// 测量通道数据
        /// </summary>
        Dictionary<string, List<double>> MeasChDatas { get; }

        /// <summary>
        /// 控制通道数据
        /// </summary>
        Dictionary<string, List<double>> CtrlChDatas { get; }

        /// <summary>
        /// 设备输出状态
        /// </summary>
        DeviceOutputStatus OutputStatus { get; }

        /// <summary>
        /// 更新通道数据
        /// </summary>
        bool UpdateChData();

        /// <summary>
        /// 按通道名称输出
        /// </summary>
        bool OutputCh(string chName, double value);

        /// <summary>
        /// 按通道名称输出，并在检测到完成和结果通道符合检测函数后提前返回
        /// </summary>
        bool OutputChAsync(string chName, double value, string finishChName, string resultChName, OutputChecker finishChecker, OutputChecker resultChecker);

        /// <summary>
        /// 按通道地址输出
        /// </summary>
        bool OutputCh(int chIndex, double value);

        /// <summary>
        /// 设备是否忙
        /// </summary>
        bool IsDeviceBusy();

        /// <summary>
        /// 获取测量通道数据
        /// </summary>
        double GetMeasChInstValue(string chName);

        /// <summary>
        /// 获取控制通道数据
        /// </summary>
        double GetCtrlChInstValue(string chName);

        /// <summary>
        /// 直接触发触发器
        /// </summary>
        bool Trigger(int triggerNo);

        /// <summary>
        /// 在设备上执行命令
        /// </summary>
        bool ExecuteOnDevice(string devName, string command, out string recvMessage);

        /// <summary>
        /// 检测之前保存的设备是否具有某种功能
        /// </summary>
        bool CheckDeviceFunctionType(string devName, DeviceEnum iDevice);

        /// <summary>
        /// 将设备转换为某种功能的实例
        /// </summary>
        object ConvertDevice(string devName, DeviceEnum iDevice);
    }
}

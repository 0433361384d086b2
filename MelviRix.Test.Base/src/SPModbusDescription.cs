using System;
using MelviRix.Data;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 协议
    /// </summary>
    public struct SPModbusDescription
    {
        public string devName; // 设备别名(全局中是唯一的,在全区范围内不能与其它设备别名重名)
        public Int32 optionNum; // 选择接线方式总数(当前仅支持二种方式 共通设备协议DLL自动能识别1/2)
        public string options01; // 选择接线方式(设备前面板)
        public string options02; // 选择接线方式(设备后面板)
        public string options03; // 3P3W
        public string options04; // 2P3W
        public string options05; // 3P3W2M
    }

    /// <summary>
    /// 端口函数指针定义
    /// </summary>
    public struct ModbusDeviceInfo
    {
        public SPModbusDescription description;
        public UInt16 portNo; // 对接设备的端口号
    }
}

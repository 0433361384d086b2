/*
 * Drives an electronic load through an IRemoteDeviceControl, addressing the device by devName.
 * Every method builds a command string with DeviceTools.GetMethodInfo from its own MethodBase and
 * an array of its arguments, then sends it with ExecuteOnDeviceEx. Setters return the send result
 * directly. Getters also receive a dictionary of named results and read the entry whose key
 * matches their out parameter's name. A missing key turns success into false. With a null iDevice,
 * every method returns false without sending anything, and getters keep their default out values.
 */
using MelviRix.DriverEx;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using static MelviRix.Test.Panel.DeviceController.DeviceCommon;

namespace MelviRix.Test.Panel.DeviceController
{
    /// <summary>
    /// Implements IDevDCLoad on top of DeviceCommon, which supplies the iDevice and devName fields
    /// used by every method.
    /// </summary>
    public class DeviceBaseLoad : DeviceCommon, IDevDCLoad
    {
        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="iDevice">Server接口。</param>
        /// <param name="devName">正在使用的设备名称。</param>
        public DeviceBaseLoad(IRemoteDeviceControl iDevice, string devName) : base(iDevice, devName)
        {
        }
        /// <summary>
        /// 设置电子负载工作模式。
        /// </summary>
        /// <param name="output">工作模式。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetLoadWorkMode(LoadWorkMode output)
        {
            // Starts as false so that a missing iDevice reports failure.
            bool flag = false;
            if (this.iDevice != null)
            {
                // GetCurrentMethod ties the command string to this method's own reflection data.
                // The argument array lists the parameters in the same order as the signature.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { output });
                // This overload returns only success or failure; setters read no result values.
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置电子负载输出状态。
        /// </summary>
        /// <param name="status">输出状态。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetLoadStatus(StatusMode status)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // The StatusMode value is boxed into the single-element argument array.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { status });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置电子负载电压。
        /// </summary>
        /// <param name="voltage">电压值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetLoadVoltage(double voltage)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // No range check is made here, so any double, including NaN, is forwarded as
                // given.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { voltage });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置电子负载电流。
        /// </summary>
        /// <param name="current">电流值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetLoadCurrent(double current)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // The value is forwarded unchanged; any limits are left to the receiving side.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { current });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置电子负载功率。
        /// </summary>
        /// <param name="power">功率值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetLoadPower(double power)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // The power value is sent as the only argument, with no local validation.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { power });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置电子负载电压限值。
        /// </summary>
        /// <param name="min">电压限值最小设置值。</param>
        /// <param name="max">电压限值最大设置值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetLoadVoltageLimit(double min, double max)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // min and max are sent in that order, and nothing here checks that min is not
                // greater than max.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { min, max });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置电子负载电流限值。
        /// </summary>
        /// <param name="min">电流限值最小设置值。</param>
        /// <param name="max">电流限值最大设置值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetLoadCurrentLimit(double min, double max)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // Same pair rule as the voltage limits: the values are forwarded in order and
                // unchecked.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { min, max });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置电子负载电阻。
        /// </summary>
        /// <param name="resistance">电阻值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetLoadResistance(double resistance)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // The resistance value is sent as the only argument.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { resistance });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 读取电子负载工作模式。
        /// </summary>
        /// <param name="output">工作模式。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetLoadWorkMode(out LoadWorkMode output)
        {
            bool flag = false;
            // Current is the value returned whenever the read fails. It is also the placeholder
            // sent in the argument array below.
            output = LoadWorkMode.Current;
            if (this.iDevice != null)
            {
                // The new instance is replaced by the out argument of ExecuteOnDeviceEx, so the
                // contents always come from that call.
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                // The out parameter is included so the argument array matches the method's
                // signature, even though its value is only the default.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { output });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    // The key is the literal parameter name. Renaming the parameter without
                    // changing this string would make every read report false.
                    if (dictionary.ContainsKey("output"))
                    {
                        // The entry must be a boxed LoadWorkMode or a value of its underlying
                        // type; any other type makes this cast throw InvalidCastException.
                        output = (LoadWorkMode)dictionary["output"];
                    }
                    else
                    {
                        flag = false;
                    }
                }
            }
            return flag;
        }
        /// <summary>
        /// 读取电子负载输出状态。
        /// </summary>
        /// <param name="status">输出状态。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetLoadStatus(out StatusMode status)
        {
            bool flag = false;
            // Off is returned if the device is missing or the read fails.
            status = StatusMode.Off;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { status });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    // If the send succeeds but the dictionary has no "status" entry, false is
                    // returned and status stays Off.
                    if (dictionary.ContainsKey("status"))
                    {
                        status = (StatusMode)dictionary["status"];
                    }
                    else
                    {
                        flag = false;
                    }
                }
            }
            return flag;
        }
        /// <summary>
        /// 读取电子负载电压。
        /// </summary>
        /// <param name="voltage">电压值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetLoadVoltage(out double voltage)
        {
            bool flag = false;
            // NaN marks "no value read", so a caller that ignores the return flag still sees an
            // invalid number.
            voltage = double.NaN;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { voltage });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    if (dictionary.ContainsKey("voltage"))
                    {
                        // Unboxing requires a boxed double. A boxed int or float stored under this
                        // key would throw instead of converting.
                        voltage = (double)dictionary["voltage"];
                    }
                    else
                    {
                        flag = false;
                    }
                }
            }
            return flag;
        }
        /// <summary>
        /// 读取电子负载电流。
        /// </summary>
        /// <param name="current">电流值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetLoadCurrent(out double current)
        {
            bool flag = false;
            // NaN default, kept on any failure path.
            current = double.NaN;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { current });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    if (dictionary.ContainsKey("current"))
                    {
                        // The current is read only from the "current" key, with the same
                        // exact-double unboxing rule.
                        current = (double)dictionary["current"];
                    }
                    else
                    {
                        flag = false;
                    }
                }
            }
            return flag;
        }
        /// <summary>
        /// 读取电子负载功率。
        /// </summary>
        /// <param name="power">功率值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetLoadPower(out double power)
        {
            bool flag = false;
            // NaN stays in power unless a "power" entry is present.
            power = double.NaN;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { power });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    if (dictionary.ContainsKey("power"))
                    {
                        // The entry must be a boxed double for this unboxing cast to succeed.
                        power = (double)dictionary["power"];
                    }
                    else
                    {
                        flag = false;
                    }
                }
            }
            return flag;
        }
        /// <summary>
        /// 读取电子负载电压限值。
        /// </summary>
        /// <param name="min">电压限值最小设置值。</param>
        /// <param name="max">电压限值最大设置值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetLoadVoltageLimit(out double min, out double max)
        {
            bool flag = false;
            // Both limits start as NaN and change only together, on a complete reply.
            min = double.NaN;
            max = double.NaN;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { min, max });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    // Both keys are required. If either one is missing, neither value is copied
                    // and the result is false.
                    if (dictionary.ContainsKey("min") && dictionary.ContainsKey("max"))
                    {
                        min = (double)dictionary["min"];
                        max = (double)dictionary["max"];
                    }
                    else
                    {
                        flag = false;
                    }
                }
            }
            return flag;
        }
        /// <summary>
        /// 读取电子负载电流限值。
        /// </summary>
        /// <param name="min">电流限值最小设置值。</param>
        /// <param name="max">电流限值最大设置值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetLoadCurrentLimit(out double min, out double max)
        {
            bool flag = false;
            // NaN defaults for both current limits.
            min = double.NaN;
            max = double.NaN;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { min, max });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    // A reply with only one of the two limits is treated as a failed read.
                    if (dictionary.ContainsKey("min") && dictionary.ContainsKey("max"))
                    {
                        min = (double)dictionary["min"];
                        max = (double)dictionary["max"];
                    }
                    else
                    {
                        flag = false;
                    }
                }
            }
            return flag;
        }
        /// <summary>
        /// 读取电子负载电阻。
        /// </summary>
        /// <param name="resistance">电阻值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetLoadResistance(out double resistance)
        {
            bool flag = false;
            // NaN default for resistance, kept on any failure.
            resistance = double.NaN;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { resistance });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    // The "resistance" key must be present, and its value must be a boxed double.
                    if (dictionary.ContainsKey("resistance"))
                    {
                        resistance = (double)dictionary["resistance"];
                    }
                    else
                    {
                        flag = false;
                    }
                }
            }
            return flag;
        }
    }
}

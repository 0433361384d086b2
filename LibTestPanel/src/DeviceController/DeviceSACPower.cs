/*
 * Drives an AC/DC power source through an IRemoteDeviceControl, using the same command pattern as
 * the load controller. Each method turns its own MethodBase and argument array into a command with
 * DeviceTools.GetMethodInfo and sends it to devName through ExecuteOnDeviceEx. Setters return the
 * send result. Getters copy the dictionary entry named like their out parameter, or report false
 * when it is absent. StartExecuteSequence differs: it returns an error message even when starting
 * fails. StopExecuteSequence sends no argument array. A null iDevice makes every method return
 * false without sending.
 */
using MelviRix.DriverEx;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using static MelviRix.Test.Panel.DeviceController.DeviceCommon;

namespace MelviRix.Test.Panel.DeviceController
{
	/// <summary>
	/// Implements IDevSACPower over DeviceCommon, which holds the iDevice connection and the
	/// devName target.
	/// </summary>
	public class DeviceSACPower : DeviceCommon, IDevSACPower
	{
		/// <summary>
		/// 构造函数。
		/// </summary>
		/// <param name="iDevice">Server接口。</param>
		/// <param name="devName">正在使用的设备名称。</param>
		public DeviceSACPower(IRemoteDeviceControl iDevice, string devName) : base(iDevice, devName)
		{
		}
        /// <summary>
        /// 设置交直流电源ACDC模式。
        /// </summary>
        /// <param name="acdc">ACDC模式。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetPowerACDCMode(ACDCMode acdc)
        {
            // False unless a connection exists and the send succeeds.
            bool flag = false;
            if (this.iDevice != null)
            {
                // The ACDCMode value is the only entry in the argument array.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { acdc });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置交直流电源输出模式。
        /// </summary>
        /// <param name="output">输出模式。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetPowerOutputMode(PowerOutputMode output)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // The output mode is forwarded as given; no check is made against the current ACDC
                // mode.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { output });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置交直流电源输出状态。
        /// </summary>
        /// <param name="status">输出状态。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetPowerStatus(StatusMode status)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // The status is sent through the same one-argument command pattern.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { status });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置交直流电源交流电压。
        /// </summary>
        /// <param name="voltage">交流电压值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetPowerACVoltage(double voltage)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // The AC and DC voltage setters both send one double named voltage. Only the
                // method reflected into the command string tells them apart.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { voltage });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置交直流电源直流电压。
        /// </summary>
        /// <param name="voltage">直流电压值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetPowerDCVoltage(double voltage)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // Same argument shape as SetPowerACVoltage; the command differs only through this
                // method's MethodBase.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { voltage });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置交直流电源电流。
        /// </summary>
        /// <param name="current">电流值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetPowerCurrent(double current)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // The current value is forwarded unchanged.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { current });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置交直流电源功率。
        /// </summary>
        /// <param name="power">功率值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetPowerPower(double power)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // The power value is forwarded unchanged.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { power });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置交直流电源电流限值。
        /// </summary>
        /// <param name="min">电流限值最小设置值。</param>
        /// <param name="max">电流限值最大设置值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetPowerCurrentLimit(double min, double max)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // min and max are sent in that order and are not compared here.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { min, max });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 设置交直流电源频率。
        /// </summary>
        /// <param name="frequency">频率值。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetPowerFrequency(double frequency)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // The frequency is forwarded as given, with no range check.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { frequency });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 读取交直流电源ACDC模式。
        /// </summary>
        /// <param name="acdc">ACDC模式。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetPowerACDCMode(out ACDCMode acdc)
        {
            bool flag = false;
            // AC is returned whenever the read fails, and is also the placeholder in the argument
            // array.
            acdc = ACDCMode.AC;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                // The out parameter's default is included so the arguments line up with the
                // signature.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { acdc });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    // A reply without "acdc" counts as a failure even though the send succeeded.
                    if (dictionary.ContainsKey("acdc"))
                    {
                        // The stored object must be a boxed ACDCMode or its underlying type for
                        // this cast to succeed.
                        acdc = (ACDCMode)dictionary["acdc"];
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
        /// 读取交直流电源输出模式。
        /// </summary>
        /// <param name="output">输出模式。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetPowerOutputMode(out PowerOutputMode output)
        {
            bool flag = false;
            // Series is the fallback value on any failure.
            output = PowerOutputMode.Series;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { output });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    if (dictionary.ContainsKey("output"))
                    {
                        // The "output" entry is cast to PowerOutputMode only after the key has
                        // been confirmed.
                        output = (PowerOutputMode)dictionary["output"];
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
        /// 读取交直流电源输出状态。
        /// </summary>
        /// <param name="status">输出状态。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetPowerStatus(out StatusMode status)
        {
            bool flag = false;
            // Off is kept unless a "status" entry arrives.
            status = StatusMode.Off;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { status });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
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
        /// 读取交直流电源交流电压。
        /// </summary>
        /// <param name="voltage">交流电压值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetPowerACVoltage(out double voltage)
        {
            bool flag = false;
            // NaN marks a voltage that was not read.
            voltage = double.NaN;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { voltage });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    // The AC and DC getters both read the key "voltage". Which reading it holds
                    // depends only on the command that was sent.
                    if (dictionary.ContainsKey("voltage"))
                    {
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
        /// 读取交直流电源直流电压。
        /// </summary>
        /// <param name="voltage">直流电压值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetPowerDCVoltage(out double voltage)
        {
            bool flag = false;
            // NaN default, as in the AC getter.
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
                        // Unboxing needs a boxed double under "voltage"; any other boxed numeric
                        // type throws.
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
        /// 读取交直流电源电流。
        /// </summary>
        /// <param name="current">电流值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetPowerCurrent(out double current)
        {
            bool flag = false;
            // NaN default for current.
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
                        // The value is read from "current" only after a successful send.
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
        /// 读取交直流电源功率。
        /// </summary>
        /// <param name="power">功率值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetPowerPower(out double power)
        {
            bool flag = false;
            // NaN default for power.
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
                        // The "power" entry must be a boxed double.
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
        /// 读取交直流电源电流限值。
        /// </summary>
        /// <param name="min">电流限值最小设置值。</param>
        /// <param name="max">电流限值最大设置值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetPowerCurrentLimit(out double min, out double max)
        {
            bool flag = false;
            // Both limits remain NaN unless the reply carries both.
            min = double.NaN;
            max = double.NaN;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { min, max });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    // Both "min" and "max" must be present. Otherwise neither is copied and the
                    // result is false.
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
        /// 读取交直流电源频率。
        /// </summary>
        /// <param name="frequency">频率值。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetPowerFrequency(out double frequency)
        {
            bool flag = false;
            // NaN default for frequency.
            frequency = double.NaN;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { frequency });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    if (dictionary.ContainsKey("frequency"))
                    {
                        // The value is copied from "frequency" only when that key exists.
                        frequency = (double)dictionary["frequency"];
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
        /// 设置交直流电源功能模式。
        /// </summary>
        /// <param name="funcMode">功能模式。</param>
        /// <returns>是否设置成功。</returns>
        public bool SetPowerFuncMode(PowerFuncMode funcMode)
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // The function mode is sent as the only argument.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { funcMode });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 开始执行步骤序列。
        /// </summary>
        /// <param name="stepList">步骤列表。</param>
        /// <param name="repeatCount">重复次数。0表示无限循环。</param>
        /// <param name="errorMsg">开始执行失败时的错误信息。</param>
        /// <returns>是否开始执行。</returns>
        public bool StartExecuteSequence(List<SACPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            bool flag = false;
            // An empty message is returned when there is no connection or the reply carries no
            // message.
            errorMsg = "";
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                // All three parameters go into the argument array, including the empty errorMsg
                // placeholder, to match the signature.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { stepList, repeatCount, errorMsg });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                // Unlike the getters, this check does not depend on flag, so a failed start can
                // still report its reason. The null check guards the dictionary when the call
                // leaves it null.
                if (dictionary != null && dictionary.ContainsKey("errorMsg"))
                {
                    // The entry must be a string or null; any other type makes the cast throw.
                    errorMsg = (string)dictionary["errorMsg"];
                }
            }
            return flag;
        }
        /// <summary>
        /// 停止执行步骤序列。
        /// </summary>
        /// <returns>是否停止执行。</returns>
        public bool StopExecuteSequence()
        {
            bool flag = false;
            if (this.iDevice != null)
            {
                // This method has no parameters, so GetMethodInfo is called without an argument
                // array.
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod());
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string);
            }
            return flag;
        }
        /// <summary>
        /// 读取交直流电源功能模式。
        /// </summary>
        /// <param name="funcMode">功能模式。</param>
        /// <returns>是否读取成功。</returns>
        public bool GetPowerFuncMode(out PowerFuncMode funcMode)
        {
            bool flag = false;
            // OutputSet is returned if reading the function mode fails.
            funcMode = PowerFuncMode.OutputSet;
            if (this.iDevice != null)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                string @string = DeviceTools.GetMethodInfo(MethodBase.GetCurrentMethod(), new object[] { funcMode });
                flag = this.iDevice.ExecuteOnDeviceEx(this.devName, @string, out dictionary);
                if (flag)
                {
                    // A successful send without a "funcMode" entry still reports false.
                    if (dictionary.ContainsKey("funcMode"))
                    {
                        funcMode = (PowerFuncMode)dictionary["funcMode"];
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

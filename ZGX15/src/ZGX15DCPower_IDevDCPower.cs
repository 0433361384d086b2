/*
 * Implements the DC supply's setpoints, limits and sequence run on top of the base command
 * helpers. Power on the external interface is in watts and limits are signed, while the device
 * takes kilowatts and separate positive and negative magnitude commands, the "+" and "-" forms.
 * Getters therefore negate and scale replies, and setters clamp and scale arguments. A sequence
 * run needs the device in SEQ mode. The steps are then validated and formatted as one list command
 * per step, loaded and verified by ApplySequenceList, and started with the execute command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.DriverEx;
using MelviRix.Log;

namespace MelviRix.Driver
{
    public partial class ZGX15DCPower
    {
        #region 公共方法

        /// <summary>
        /// 获取当前输出电流。
        /// </summary>
        /// <param name="current">读取到的当前电流。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean GetPowerCurrent(out Double current)
        {
            // Reads the positive current setpoint, which is the same value GetPowerCurrentLimit
            // returns as its maximum.
            current = 0;
            return _comm != null && ReadDoubleValue(_comm, "DCSET0:I+?", out current);
        }

        /// <summary>
        /// 获取电流限制范围，Max为上限，Min为下限，可正可负.
        /// </summary>
        /// <param name="min">读取到的当前电流限制的Min数值。</param>
        /// <param name="max">读取到的当前电流限制的Max数值。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean GetPowerCurrentLimit(out Double min, out Double max)
        {
            min = 0;
            max = 0;
            // The negative limit is read only after the positive one succeeds. The device reports
            // it as a magnitude, which is negated below, so a reply of 5 gives min -5.
            Boolean ret = _comm != null
                          && ReadDoubleValue(_comm, "DCSET0:I+?", out max)
                          && ReadDoubleValue(_comm, "DCSET0:I-?", out min);
            if (ret)
            {
                min = 0 - min;
            }

            return ret;
        }

        /// <summary>
        /// 获取电源工作的电流还是电压输出。
        /// </summary>
        /// <param name="output">读取到的工作模式。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        /// <remarks>ZGX15类型的设备是定死的CV/CC/CP模式。</remarks>
        public Boolean GetPowerOutputMode(out PowerOutputMode output)
        {
            // Returns a fixed mode without querying the device.
            output = PowerOutputMode.CVCC_CP;
            return true;
        }

        /// <summary>
        /// 获取当前设置的功率数值，ZGX15单位是kW，外部接口单位为W。
        /// </summary>
        /// <param name="power">读取到的当前功率数值。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean GetPowerPower(out Double power)
        {
            power = 0;
            Boolean ret = _comm != null && ReadDoubleValue(_comm, "DCSET0:P+?", out power);
            if (ret)
            {
                // Converts device kW to interface W, e.g. 1.5 becomes 1500.
                power = power * 1000.0;
            }

            return ret;
        }

        /// <summary>
        /// 获取电源功率限制范围，Max为上限，Min为下限，可正可负。
        /// </summary>
        /// <param name="min">读取到的当前功率限制的Min数值。</param>
        /// <param name="max">读取到的当前功率限制的Max数值。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean GetPowerPowerLimit(out Double min, out Double max)
        {
            min = 0;
            max = 0;
            Boolean ret = _comm != null
                          && ReadDoubleValue(_comm, "DCSET0:P+?", out max)
                          && ReadDoubleValue(_comm, "DCSET0:P-?", out min);
            if (ret)
            {
                // As for the current limit, the "P-" magnitude is negated to give a signed minimum,
                // e.g. a reply of 1 kW becomes -1000 W.
                min = (0 - min) * 1000.0; //kW 转换成 W
                max = max * 1000.0; //kW 转换成 W
            }

            return ret;
        }

        /// <summary>
        /// 获取电源当前电压。
        /// </summary>
        /// <param name="voltage">读取到的当前电压。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean GetPowerVoltage(out Double voltage)
        {
            voltage = 0;
            return _comm != null && ReadDoubleValue(_comm, "DCSET0:U?", out voltage);
        }

        /// <summary>
        /// 获取电压限制范围，Max为上限，Min为下限，可正可负。
        /// </summary>
        /// <param name="min">读取到的当前电压限制的Min数值。</param>
        /// <param name="max">读取到的当前电压限制的Max数值。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean GetPowerVoltageLimit(out Double min, out Double max)
        {
            min = 0;
            max = 0;
            // Only the maximum is read, from the voltage setpoint query; min stays 0.
            return _comm != null && ReadDoubleValue(_comm, "DCSET0:U?", out max);
        }

        /// <summary>
        /// 设置指定电源的当前电流。
        /// </summary>
        /// <param name="current">电流设置值。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean SetPowerCurrent(Double current)
        {
            // Invariant formatting keeps '.' as the decimal separator in the command. The negative
            // limit is zeroed, so setting 10 sends "DCSET0:I+ 10" and then "DCSET0:I- 0".
            return _comm != null && SendCommand(_comm, FormattableString.Invariant($"DCSET0:I+ {current}"), _timeout)
                                 && SendCommand(_comm, "DCSET0:I- 0", _timeout);
        }

        /// <summary>
        /// 设置电流限制范围，Max为上限，Min为下限，可正可负。
        /// </summary>
        /// <param name="min">要设置的Min数值。</param>
        /// <param name="max">要设置的Max数值。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean SetPowerCurrentLimit(Double min, Double max)
        {
            // The signed minimum is sent as the device's positive magnitude: -5 sends "I- 5",
            // while a positive minimum such as 3 becomes -3 and is clamped to 0.
            min = 0.0 - min;
            if (min < 0)
            {
                min = 0;
            }

            return _comm != null && SendCommand(_comm, FormattableString.Invariant($"DCSET0:I+ {max}"), _timeout)
                                 && SendCommand(_comm, FormattableString.Invariant($"DCSET0:I- {min}"), _timeout);
        }

        /// <summary>
        /// 设置电源工作的电流还是电压输出。
        /// </summary>
        /// <param name="output">要设置的工作模式。只能支持CVCC_CP模式或CC模式</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean SetPowerOutputMode(PowerOutputMode output)
        {
            Boolean ret = false;
            // Nothing is sent to the device. Only the two accepted modes return true, and any
            // other mode is logged.
            if (output == PowerOutputMode.CVCC_CP || output == PowerOutputMode.CC)
            {
                ret = true;
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"Not support power output mode: {output}.");
            }
            return ret;
        }

        /// <summary>
        /// 设置指定电源的功率，无单位数值，ZGX3X使用kW，驱动对外接口使用W。
        /// </summary>
        /// <param name="power">功率设置值。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean SetPowerPower(Double power)
        {
            // Converts interface W to device kW, e.g. 2500 sends "DCSET0:P+ 2.5", and then the
            // negative power limit is zeroed.
            power /= 1000;
            return _comm != null && SendCommand(_comm, FormattableString.Invariant($"DCSET0:P+ {power}"), _timeout)
                                 && SendCommand(_comm, "DCSET0:P- 0", _timeout);
        }

        /// <summary>
        /// 设置功率限制范围，Max为上限，Min为下限，可正可负，设置的数值无单位，和实际功率同单位。
        /// </summary>
        /// <param name="min">要设置的Min数值。</param>
        /// <param name="max">要设置的Max数值。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean SetPowerPowerLimit(Double min, Double max)
        {
            // Both values are scaled from W to kW; as for the current limit, a signed minimum is
            // sent as the device's positive magnitude, e.g. -1000 W sends "P- 1", and a positive
            // minimum is clamped to 0.
            min = (0.0 - min) / 1000;
            if (min < 0)
            {
                min = 0;
            }

            max /= 1000;
            return _comm != null && SendCommand(_comm, FormattableString.Invariant($"DCSET0:P+ {max}"), _timeout)
                                 && SendCommand(_comm, FormattableString.Invariant($"DCSET0:P- {min}"), _timeout);
        }

        /// <summary>
        /// 设置指定电源的当前电压。
        /// </summary>
        /// <param name="voltage">电压设置值。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean SetPowerVoltage(Double voltage)
        {
            // Sends one voltage setpoint, the same command that SetPowerVoltageLimit uses for its
            // maximum.
            return _comm != null && SendCommand(_comm, FormattableString.Invariant($"DCSET0:U {voltage}"), _timeout);
        }

        /// <summary>
        /// 设置电压限制范围，Max为上限，Min为下限，可正可负。
        /// </summary>
        /// <param name="min">要设置的Min数值。</param>
        /// <param name="max">要设置的Max数值。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean SetPowerVoltageLimit(Double min, Double max)
        {
            // A non-zero minimum is only logged; it is neither sent nor rejected, and the call
            // still succeeds if the maximum is sent.
            if (min != 0)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Infomation,
                    "This device's voltage limit low can only be set to 0.");
            }

            return _comm != null && SendCommand(_comm, FormattableString.Invariant($"DCSET0:U {max}"), _timeout);
        }

        #endregion

        #region 公共属性

        #endregion

        #region 私有方法

        /// <summary>
        /// 开始执行自动序列测试步骤。
        /// </summary>
        /// <param name="stepList">DC电源自动序列测试步骤。</param>
        /// <param name="repeatCount">测试重复次数。</param>
        /// <param name="errorMsg">失败后的返回错误原因。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public bool StartExecuteSequence(List<DCPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            Boolean ret = false;
            errorMsg = "";
            // The stages run in order: read the function mode, require SEQ, validate, load the
            // list, execute. A failing stage leaves ret false with its own errorMsg, and
            // IsSequenceValid and ApplySequenceList set their messages themselves.
            if (GetPowerFuncMode(out var mode))
            {
                if (mode == PowerFuncMode.SEQ)
                {
                    if (IsSequenceValid(stepList, repeatCount, out errorMsg))
                    {
                        var stepCommands = MakeSequenceListCommands(stepList, repeatCount);
                        //使用归类后的数据写入设备序列。
                        if (ApplySequenceList(stepCommands, out errorMsg))
                        {
                            // Execution starts only after the device has confirmed the loaded step
                            // count.
                            ret = _comm != null && SendCommand(_comm, "LIST:CMD EXE", _timeout);
                            if (!ret)
                            {
                                errorMsg = "Send start execute list failed.";
                            }
                        }
                    }
                }
                else
                {
                    errorMsg = $"Is not in SEQ mode.";
                }
            }
            else
            {
                errorMsg = "Get func mode failed.";
            }

            return ret;
        }

        /// <summary>
        /// 检查序列步骤是否符合设定要求。
        /// </summary>
        private bool IsSequenceValid(List<DCPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            errorMsg = "";
            Boolean ret = false;
            // The rules are checked in this order, and only the first failing rule is reported.
            if (repeatCount >= 1)
            {
                if (stepList != null && stepList.Any())
                {
                    // Every step must use CVCC_CP; a single step in another mode rejects the whole
                    // list.
                    if (stepList.All(s => s.PowerOutputMode == PowerOutputMode.CVCC_CP))
                    {
                        if (stepList.Count <= MaxListCount)
                        {
                            ret = true;
                        }
                        else
                        {
                            errorMsg = $"Steps count must be less than {MaxListCount}.";
                        }
                    }
                    else
                    {
                        errorMsg = "Device support DC CC_CV_CP mode steps only.";
                    }
                }
                else
                {
                    errorMsg = "Step list is empty.";
                }
            }
            else
            {
                errorMsg = "Repeat count must be greater than 0.";
            }

            return ret;
        }

        /// <summary>
        /// 将电源序列步骤的数据归类，并生成命令字符串列表。
        /// </summary>
        /// <param name="stepList">要处理的电源序列。</param>
        /// <param name="repeatCount">重复次数。</param>
        private List<string> MakeSequenceListCommands(List<DCPowerSequenceStep> stepList, int repeatCount)
        {
            // 生成对应设备的电源序列。
            var strList = new List<String>();
            for (var id = 0; id < stepList.Count; id++)
            {
                var step = stepList[id];
                // Steps are numbered from 1 with three digits, e.g. index 0 gives "LIST:DATA001".
                var cmd = "LIST:DATA" + (id + 1).ToString("D3");
                // With more than one repeat, the first step opens the loop and the last step
                // closes it with the count. A one-step list gets both markers, and a repeat count
                // of 1 adds neither.
                if (id == 0 && repeatCount > 1)
                {
                    cmd += " LOOPB;";
                }

                if (id == stepList.Count - 1 && repeatCount > 1)
                {
                    cmd += $" LOOPE {repeatCount};";
                }

                // Only the high voltage is used, and both trailing fields are 0.
                cmd += FormattableString.Invariant($" DCV {step.VoltageHigh},0,0;");
                // Low current and power limits are sent as positive magnitudes of the negative
                // side, clamped at 0, as in SetPowerCurrentLimit.
                var curLow = 0.0 - step.CurrentLow;
                if (curLow < 0)
                {
                    curLow = 0;
                }

                cmd += FormattableString.Invariant($" DCC {step.CurrentHigh},{curLow};");
                var powLow = 0.0 - step.PowerLow;
                if (powLow < 0)
                {
                    powLow = 0;
                }

                // Power is divided by 1000 and the times are multiplied by 1000. Take a one-step
                // list with repeat 1 and a step with VoltageHigh 48, CurrentHigh 10, CurrentLow
                // -2, PowerHigh 1500, PowerLow 0, RampTimeSec 0.5 and DurationTimeSec 2. It gives
                // "LIST:DATA001 DCV 48,0,0; DCC 10,2; DCP 1.5,0; DCR 0; RAMP 500; Duration 2000;".
                cmd += FormattableString.Invariant($" DCP {step.PowerHigh / 1000},{powLow / 1000};");
                cmd += " DCR 0;";
                cmd += FormattableString.Invariant($" RAMP {step.RampTimeSec * 1000};");
                cmd += FormattableString.Invariant($" Duration {step.DurationTimeSec * 1000};");
                strList.Add(cmd);
            }

            var stepCommands = strList.ToList();
            return stepCommands;
        }

        #endregion
    }
}

/*
 * Exposes a ZGX15 source as an SAC power device by sending text commands over the shared _comm
 * link. A fixed tag table drives both channel discovery and polling: ReadChannelInfo builds one
 * channel per tag with limits and units, and ReadData reads every tag in enum order into a
 * dictionary keyed by the same index. When IsThreePhaseMultipled reports true, ReadData folds the
 * phase B and C readings into the phase A channels. Setters write phase A and then zero phases B
 * and C. A sequence run must pass validation, is turned into one LIST:DATA command per step, is
 * applied, and is then started.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using MelviRix.Log;

namespace MelviRix.Driver
{
    // ZGX15 SAC电源控制器
    public class ZGX15SACPower : ZGX15Common, IDevSACPower
    {

        /// <summary>
        /// Enum values are the channel numbers. Both ReadChannelInfo and ReadData loop from 0 up to
        /// ChannelCount, so the order sets both the channel index and the read order.
        /// </summary>
        private enum ChannelTag : int
        {
            PowerSts = 0,
            OutputSts,
            HasFault,
            IsReady,
            MeasUrms,
            MeasIrms,
            MeasP,
            MeasFreq,
            MeasVDC,
            MeasIDC,
            MeasOutP,
            MeasOutQ,
            /// <summary>
            /// Not a real channel; it only bounds the loops, which gives 12 channels, and it must
            /// stay last.
            /// </summary>
            ChannelCount,
        }

        /// <summary>
        /// ReadData reads each tag through its handler, which carries the value type and the device
        /// query text. Tags without an entry are skipped when polling but are still listed by
        /// ReadChannelInfo.
        /// </summary>
        private readonly Dictionary<ChannelTag, Driver.ZGX15Common.TagHandleInfo<ChannelTag>> TagHandlerDict = new Dictionary<ChannelTag, Driver.ZGX15Common.TagHandleInfo<ChannelTag>>()
        {
            { ChannelTag.PowerSts,  new TagHandleInfo<ChannelTag>(ChannelTag.PowerSts, TagValueType.Bool, null, false, "STAT:POWER", false) },
            { ChannelTag.OutputSts,  new TagHandleInfo<ChannelTag>(ChannelTag.OutputSts, TagValueType.Bool, null, false, "STAT:OUTPUT", false) },
            { ChannelTag.HasFault,  new TagHandleInfo<ChannelTag>(ChannelTag.HasFault, TagValueType.Bool, null, false, "STAT:FAULT", false) },
            { ChannelTag.IsReady,  new TagHandleInfo<ChannelTag>(ChannelTag.IsReady, TagValueType.Bool, null, false, "STAT:READY", false) },

            { ChannelTag.MeasUrms,  new TagHandleInfo<ChannelTag>(ChannelTag.MeasUrms, TagValueType.Number, null, false, "MEAS:UA", false) },
            { ChannelTag.MeasIrms,  new TagHandleInfo<ChannelTag>(ChannelTag.MeasIrms, TagValueType.Number, null, false, "MEAS:IA", false) },
            { ChannelTag.MeasP,  new TagHandleInfo<ChannelTag>(ChannelTag.MeasP, TagValueType.Number, null, false, "MEAS:PA", false) },

            { ChannelTag.MeasFreq,  new TagHandleInfo<ChannelTag>(ChannelTag.MeasFreq, TagValueType.Number, null, false, "MEAS:FREQA", false) },

            { ChannelTag.MeasVDC,  new TagHandleInfo<ChannelTag>(ChannelTag.MeasVDC, TagValueType.Number, null, false, "MEAS:VDCA", false) },
            { ChannelTag.MeasIDC,  new TagHandleInfo<ChannelTag>(ChannelTag.MeasIDC, TagValueType.Number, null, false, "MEAS:IDCA", false) },

            { ChannelTag.MeasOutP,  new TagHandleInfo<ChannelTag>(ChannelTag.MeasOutP, TagValueType.Number, null, false, "MEAS:OUTP", false) },
            { ChannelTag.MeasOutQ,  new TagHandleInfo<ChannelTag>(ChannelTag.MeasOutQ, TagValueType.Number, null, false, "MEAS:OUTQ", false) },

        };



        #region IDevInfo

        /// <summary>
        /// Reports the device type string, the default port 1024 and a config URL template with a
        /// {0} placeholder left for later formatting. It always returns true.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "PritaTia-ZGX15SAC" };
            portNos = new ushort[] { 1024 };
            configUrl = "http://{0}";
            id = 40067;

            return true;
        }

        /// <summary>
        /// Builds the channel descriptions from the enum alone and sends nothing over comm. The
        /// result therefore does not depend on the device state.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();

            //load static configure
            for (int tag = 0; tag < (int)ChannelTag.ChannelCount; ++tag)
            {
                // These defaults apply to every channel before the per-index overrides below:
                // three decimals, a range of 0 to 100, no unit, and type 260.
                var cnl = new ChannelInfo
                {
                    no = tag,
                    tagNo = ((ChannelTag)tag).ToString(),
                    tagComment = ((ChannelTag)tag).ToString(),
                    decimalPoint = 3,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = 260
                };

                channels.Add(cnl);

            }

            //Measured value.
            channels[0].max = 2.0;
            // Indices 0 to 3 are the four status tags. They switch to type 2 with a range of 0 to
            // 2 and no decimals.
            channels[0].type = 2;
            channels[0].decimalPoint = 0;

            channels[1].max = 2.0;
            channels[1].type = 2;
            channels[1].decimalPoint = 0;

            channels[2].max = 2.0;
            channels[2].type = 2;
            channels[2].decimalPoint = 0;

            channels[3].max = 2.0;
            channels[3].type = 2;
            channels[3].decimalPoint = 0;

            // From here on, each index must match the ChannelTag order: 4 is Urms in V, 5 is Irms
            // in A, 6 is P, 7 is frequency, 8 and 9 are DC voltage and current, and 10 and 11 are
            // output active and reactive power.
            channels[4].max = 600.0;
            channels[4].decimalPoint = 2;
            channels[4].unit = "V";

            channels[5].max = 100;
            channels[5].decimalPoint = 2;
            channels[5].unit = "A";

            channels[6].max = 100.0;
            channels[6].decimalPoint = 3;
            channels[6].unit = "kW";

            channels[7].max = 500.0;
            channels[7].decimalPoint = 2;
            channels[7].unit = "Hz";

            channels[8].max = 600.0;
            channels[8].decimalPoint = 2;
            channels[8].unit = "V";

            channels[9].max = 100;
            channels[9].decimalPoint = 2;
            channels[9].unit = "A";

            channels[10].max = 100.0;
            channels[10].decimalPoint = 3;
            channels[10].unit = "kW";

            channels[11].max = 100.0;
            channels[11].decimalPoint = 3;
            channels[11].unit = "kVar";


            //是否可写
            for (int tag = 0; tag < (int)ChannelTag.ChannelCount; ++tag)
            {
                var cnl = channels[tag];
                ZGX15Common.TagHandleInfo<ChannelTag> handleInfo;
                if (TagHandlerDict.TryGetValue((ChannelTag)tag, out handleInfo) && handleInfo.CanWrite)
                {
                    // ORing with 2147483648 sets bit 31 of the type code when the handler allows
                    // writing. For type 260 the cast gives 0x80000104, which as an int is
                    // -2147483388.
                    cnl.type = (int)(cnl.type | 2147483648L);
                }

            }

            return true;
        }

        // 获取实时数据
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict,
            out bool configChanged, out bool sessionChanged)
        {
            bool ret = false;

            // The timestamp is the local clock taken before any read, not the time of each
            // reading.
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();

            configChanged = false;
            sessionChanged = false;

            // Success is assumed until a read fails; both the loop and the three-phase block below
            // can clear it.
            ret = true;

            // 遍历通道
            for (int tag = 0; tag < (int)ChannelTag.ChannelCount; ++tag)
            {
                ZGX15Common.TagHandleInfo<ChannelTag> handleInfo;
                if (TagHandlerDict.TryGetValue((ChannelTag)tag, out handleInfo))
                {
                    double data;
                    // The first failed read stops the loop. The method then returns false, and
                    // dataDict holds only the channels read before the failure.
                    if (ReadValue(comm, handleInfo, out data))
                    {
                        dataDict.Add(tag, new List<double> { data });
                    }
                    else
                    {
                        ret = false;
                        break;
                    }
                }
            }

            // 三路模式时关联复用相关数据 
            if (ret && IsThreePhaseMultipled())
            {
                double regOther = 0.0;
                double regOwn = 0.0;

                // DC电流
                if (ReadDoubleValue(comm, "MEAS:IDCB?", out regOther) && ReadDoubleValue(comm, "MEAS:IDCC?", out regOwn))
                {
                    // The stored phase A value becomes the sum of all three phases, with regOther
                    // holding phase B and regOwn holding phase C. For example, 2.0 A on A plus 1.5
                    // A on B plus 1.5 A on C is stored as 5.0 A.
                    dataDict[(int)ChannelTag.MeasIDC] = new List<double>() { dataDict[(int)ChannelTag.MeasIDC].First() + regOther + regOwn };
                }
                else
                {
                    ret = false;
                }

                // AC电流
                if (ret && ReadDoubleValue(comm, "MEAS:IB?", out regOther) && ReadDoubleValue(comm, "MEAS:IC?", out regOwn))
                {
                    dataDict[(int)ChannelTag.MeasIrms] = new List<double>() { dataDict[(int)ChannelTag.MeasIrms].First() + regOther + regOwn };
                }
                else
                {
                    ret = false;
                }

                // 有功功率
                if (ret && ReadDoubleValue(comm, "MEAS:PB?", out regOther) && ReadDoubleValue(comm, "MEAS:PC?", out regOwn))
                {
                    dataDict[(int)ChannelTag.MeasP] = new List<double>() { dataDict[(int)ChannelTag.MeasP].First() + regOther + regOwn };
                }
                else
                {
                    ret = false;
                }
            }

            return ret;
        }
        #endregion


        #region IDevSACPower

        // 主机输出电流（A路）
        public bool GetPowerCurrent(out double current)
        {
            current = 0.0;

            // Reads back the phase A current limit setting. When _comm is null it returns false
            // without sending a query.
            return _comm != null && ReadDoubleValue(_comm, "ACSET:ILIMA?", out current);
        }

        // 主机输出电流限定值范围（A路）
        public bool GetPowerCurrentLimit(out double min, out double max)
        {
            min = 0.0;
            max = 0.0;

            // Only max is filled, from the same phase A limit query; min stays 0.
            return _comm != null && ReadDoubleValue(_comm, "ACSET:ILIMA?", out max);
        }

        // 主机输出频率
        public bool GetPowerFrequency(out double frequency)
        {
            frequency = 0;

            return _comm != null && ReadDoubleValue(_comm, "ACSET:FREQ?", out frequency);
        }

        // 主机输出模式
        public bool GetPowerOutputMode(out PowerOutputMode output)
        {
            // No query is made, and the mode is always reported as AC_CV.
            output = PowerOutputMode.AC_CV;

            return true;
        }

        // 输出功率
        public bool GetPowerPower(out double power)
        {
            power = 0.0;

            var ret = _comm != null && ReadDoubleValue(_comm, "ACSET:PLIMA?", out power);
            if (ret)
            {
                // The value is scaled by 1000 on read and divided by 1000 in SetPowerPower. A
                // reading of 2.5 from the device is returned as 2500.
                power = power * 1000;
            }

            return ret;
        }

        // 设置AC电压（A路）
        public bool GetPowerACVoltage(out double voltage)
        {
            voltage = 0.0;

            return _comm != null && ReadDoubleValue(_comm, "ACSET:UA?", out voltage);
        }

        // 设置DC电压（A路）
        public bool GetPowerDCVoltage(out double voltage)
        {
            voltage = 0.0;

            return _comm != null && ReadDoubleValue(_comm, "ACSET:OFFSETA?", out voltage);
        }

        // 主机输出电流（A路）
        public bool SetPowerCurrent(double current)
        {
            // Phase A gets the value, then phases B and C are set to 0. The && chain stops at the
            // first failed send, so a failure on A leaves B and C untouched. Invariant culture
            // keeps the decimal separator a dot.
            return _comm != null && SendCommand(_comm, string.Format(CultureInfo.InvariantCulture, "ACSET:ILIMA {0}", current), _timeout)
                && SendCommand(_comm, "ACSET:ILIMB 0", _timeout)
                && SendCommand(_comm, "ACSET:ILIMC 0", _timeout);
        }

        // 主机输出电流限定值范围（A路）
        public bool SetPowerCurrentLimit(double min, double max)
        {
            // Only max is sent, as the phase A limit; min is not sent to the device.
            return _comm != null && SendCommand(_comm, string.Format(CultureInfo.InvariantCulture, "ACSET:ILIMA {0}", max), _timeout)
                && SendCommand(_comm, "ACSET:ILIMB 0", _timeout)
                && SendCommand(_comm, "ACSET:ILIMC 0", _timeout);
        }

        // 设置主机输出频率
        public bool SetPowerFrequency(double frequency)
        {
            var ret = false;
            // Values outside 0 to 1000 inclusive return false and nothing is sent; for example,
            // 1200 is rejected.
            if (frequency >= 0.0 && frequency <= 1000)
            {
                ret = _comm != null && SendCommand(_comm, string.Format(CultureInfo.InvariantCulture, "ACSET:FREQ {0}", frequency), _timeout);
            }

            return ret;
        }

        // 主机输出模式
        public bool SetPowerOutputMode(PowerOutputMode output)
        {
            var ret = false;

            // Nothing is sent to the device. The call only accepts AC_CV and DC_CV and returns
            // false for any other mode.
            if (output == PowerOutputMode.AC_CV || output == PowerOutputMode.DC_CV)
            {
                ret = true;
            }

            return ret;
        }

        // 输出功率
        public bool SetPowerPower(double power)
        {
            // The value is divided by 1000 before sending, so 2500 becomes ACSET:PLIMA 2.5.
            power = power / 1000;

            return _comm != null && SendCommand(_comm, string.Format(CultureInfo.InvariantCulture, "ACSET:PLIMA {0}", power), _timeout)
                && SendCommand(_comm, "ACSET:PLIMB 0", _timeout)
                && SendCommand(_comm, "ACSET:PLIMC 0", _timeout);
        }

        // 设置AC电压（A路）
        public bool SetPowerACVoltage(double voltage)
        {
            // Follows the same pattern as SetPowerCurrent: phase A is written first, then B and C
            // are zeroed, and the chain stops at the first failed send.
            return _comm != null && SendCommand(_comm, string.Format(CultureInfo.InvariantCulture, "ACSET:UA {0}", voltage), _timeout)
                  && SendCommand(_comm, "ACSET:UB 0", _timeout)
                  && SendCommand(_comm, "ACSET:UC 0", _timeout);
        }

        // 设置DC电压（A路）
        public bool SetPowerDCVoltage(double voltage)
        {
            // 设置直流偏移电压
            return _comm != null && SendCommand(_comm, string.Format(CultureInfo.InvariantCulture, "ACSET:OFFSETA {0}", voltage), _timeout)
                 && SendCommand(_comm, "ACSET:OFFSETB 0", _timeout)
                 && SendCommand(_comm, "ACSET:OFFSETC 0", _timeout);
        }

        // 下载序列并启动执行
        public bool StartExecuteSequence(List<SACPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            var ret = false;
            errorMsg = "";

            // The steps run in a fixed order: confirm SEQ_EDIT mode, validate, build the commands,
            // apply them, then send LIST:CMD EXE. Any failure stops the chain and leaves a reason
            // in errorMsg.
            PowerFuncMode funcMode;
            if (GetPowerFuncMode(out funcMode))
            {
                if (funcMode == PowerFuncMode.SEQ_EDIT)
                {
                    if (IsSequenceValid(stepList, repeatCount, out errorMsg))
                    {
                        var cmdList = MakeSequenceListCommands(stepList, repeatCount);
                        if (ApplySequenceList(cmdList, out errorMsg))
                        {
                            // When validation or applying fails, its message passes through
                            // unchanged. This message is set only when the final start command
                            // fails, which includes the case where _comm is null.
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
                    errorMsg = "Is not in SEQ mode.";
                }
            }
            else
            {
                errorMsg = "Get func mode failed.";
            }

            return ret;
        }

        // 检查列表参数是否合法
        private bool IsSequenceValid(List<SACPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            errorMsg = "";
            // The checks run in order: a repeat count of at least 1, a non-null and non-empty
            // list, every step in AC_CV or DC_CV mode, and at most 96 steps. The first check that
            // fails sets errorMsg.
            var ret = false;

            // 检查参数
            if (repeatCount >= 1)
            {
                if (stepList != null && stepList.Any())
                {
                    // 全部都是AC CV或DC CV模式
                    if (stepList.All(s => s.PowerOutputMode == PowerOutputMode.DC_CV || s.PowerOutputMode == PowerOutputMode.AC_CV))
                    {
                        // A list of exactly 96 steps passes, and 97 steps fail.
                        if (stepList.Count <= 96)
                        {
                            ret = true;
                        }
                        else
                        {
                            errorMsg = string.Format("Steps count must be less than {0}.", 96);
                        }

                    }
                    else
                    {
                        errorMsg = "Device support AC CV mode steps only.";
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


        // 构造序列指令
        private List<string> MakeSequenceListCommands(List<SACPowerSequenceStep> stepList, int repeatCount)
        {
            // Expects a list that already passed IsSequenceValid; a null list would throw at
            // Count.
            var cmdList = new List<string>();

            // 生成指令
            for (int i = 0; i < stepList.Count; ++i)
            {
                var step = stepList[i];

                // Step numbers are 1-based and zero-padded to three digits, so the first step is
                // LIST:DATA001 and the 96th is LIST:DATA096.
                var cmd = "LIST:DATA" + (i + 1).ToString("D3");
                // With a repeat count of 1, no loop markers are added. With a higher count, LOOPB
                // opens the loop on the first step and LOOPE with the count closes it on the last.
                // A single-step list carries both markers.
                if (i == 0 && repeatCount > 1) // 首步骤，开始循环
                {
                    cmd += " LOOPB;";
                }

                if (i == stepList.Count - 1 && repeatCount > 1) // 末步骤，循环次数
                {
                    cmd += string.Format(" LOOPE {0};", repeatCount);
                }

                // Only phase A gets the amplitude and offset, and B and C are sent as 0, matching
                // the setters. For example, a first step of 230 V, 50 Hz, no offset, a 0.5 s ramp
                // and a 2 s hold, with repeat 3, gives LIST:DATA001 LOOPB; AMP 230,0,0; PHASE
                // 0,-120,-240; FREQ 50; OFFSET 0,0,0; RAMP 500; Duration 2000;
                cmd += string.Format(CultureInfo.InvariantCulture, " AMP {0},0,0;", step.ACVoltage); // 设置各相的幅值。最大幅值会被限制成放大器的额定幅值。
                cmd += " PHASE 0,-120,-240;";// 设置各相的相位 
                cmd += string.Format(CultureInfo.InvariantCulture, " FREQ {0};", step.Frequency); // 设置频率
                cmd += string.Format(CultureInfo.InvariantCulture, " OFFSET {0},0,0;", step.DCVoltage); // 直流偏移
                // Ramp and hold times are given in seconds on the step and sent in milliseconds,
                // multiplied by 1000.
                cmd += string.Format(CultureInfo.InvariantCulture, " RAMP {0};", step.RampTimeSec * 1000); // 步骤从上一步跳到本步所用的时间，单位：ms
                cmd += string.Format(CultureInfo.InvariantCulture, " Duration {0};", step.DurationTimeSec * 1000); // 保持本步输出的时间

                cmdList.Add(cmd);
            }

            return cmdList;
        }
        #endregion
    }
}

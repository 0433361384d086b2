/*
 * Drives a programmable AC power supply through an IComm link by exchanging newline-terminated
 * text commands. Connect opens the link, checks the identity reply and switches the unit to remote
 * control, then keeps the link in dev_comm. The IDevSACPower setters and getters talk to the
 * device through dev_comm. They therefore depend on Connect having run first. The polling entry
 * points ReadData and WriteData map channels 1 to 3 to voltage, frequency and output state. Every
 * exchange passes through SendOneLineString and RecvOneLineString. Writes go through SendValue,
 * which sets a value, queries it back and compares the reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MelviRix.Data.Core;
using MelviRix.Driver;
using MelviRix.DriverEx;
using MelviRix.Log;

namespace ITECHPowerSupplyDC
{
    public class ITECHPowerSupply : DeviceCommBase, IDevSACPower, IDevCommon
    {
        /// <summary>
        /// Used by RecvOneLineString after a reply is cut at its first newline, to strip NUL, CR
        /// and LF from both ends.
        /// </summary>
        readonly char[] trimChars = new char[] { '\0', '\n', '\r' };
        private const int _bufSize = 20 * 1024;
        private byte[] _recvBuffer = new byte[_bufSize];
        #region 数据助手通用接口实现
        /// <summary>
        /// Samples per second behind the interval that ReadBasicInfo reports.
        /// </summary>
        private int sampleRate = 2;
        /// <summary>
        /// Bytes that RecvString is asked to trim from the head of a reply, so stray terminators
        /// left from an earlier exchange do not lead the text.
        /// </summary>
        private readonly byte[] headTrimBytes = new byte[] { 0x00, 0x0A, 0x0D };
        /// <summary>
        /// Replies end at LF, which matches the "\n" that SendOneLineString appends to every
        /// command.
        /// </summary>
        const byte endMark = 0x0A;

        /// <summary>
        /// Read by GetPowerACDCMode and GetPowerOutputMode; SetPowerACDCMode only checks the
        /// requested mode and does not store it.
        /// </summary>
        private ACDCMode acdcMode = ACDCMode.AC;

        #region 重写接口

        /// <summary>
        /// Link used by every IDevSACPower method; set by Connect and cleared by Disconnect.
        /// </summary>
        private IComm dev_comm = null;

        /// <summary>
        /// The link counts as connected only if it opens and Login succeeds; if Login fails the
        /// link is closed again before returning false.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool ret = comm.Open();
            if (ret)
            {
                ret = Login(comm);
                if (!ret)
                {
                    comm.Close();
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }
            //通信返回结果
            dev_comm = comm;
            // dev_comm has been assigned the link whatever the outcome above, so it holds the link
            // passed in even when false is returned.
            return ret;
        }
        /// <summary>
        /// 断开连接
        /// </summary>
        /// <param name="comm">通信连接</param>
        public override bool Disconnect(IComm comm)
        {
            // Sends SYST:LOC to hand the unit back to local control before closing; its result is
            // ignored and the method reports true in every case.
            Logout(comm);
            comm.Close();
            // After this, ExecuteOnDevice and ExecuteAndRecv return false until Connect runs
            // again.
            dev_comm = null;
            LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, "Succeed to disconnect device.");
            return true;
        }
        /// <summary>
        /// 设置配置
        /// </summary>
        /// <param name="interval">间隔</param>
        /// <param name="channels">通道信息</param>
        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            //通信参数
            param.CommType = MelviRix.Driver.CommType.Udp;
            // The comm type is forced to Udp on the caller's param object itself before it is
            // stored.
            _commParam = param;
            //通道列表
            _channels = channels;
            return true;
        }

        /// <summary>
        /// 获取设备信息
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // One device type and one port are reported; configUrl is a format string whose {0}
            // placeholder is left for the caller.
            devTypes = new string[] { "Power-IT7326" };
            portNos = new ushort[] { 30000 };
            configUrl = @"http://{0}";
            id = 40048;
            return true;
        }

        /// <summary>
        /// 连接后读取基本信息
        /// </summary>
        /// <param name="comm">通信连接</param>
        /// <param name="serialNo">序列号</param>
        /// <param name="interval">间隔</param>
        /// <param name="fifoMode">FIFO模式</param>
        /// <param name="timeCalib">时间校准</param>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // TimeSpan ticks are 100 ns, so one second is 10,000,000 ticks; with sampleRate 2 this
            // gives 5,000,000 ticks, an interval of 0.5 s.
            long ticks = (10 * 1000 * 1000) / sampleRate;
            interval = new TimeSpan(ticks);
            fifoMode = false;
            timeCalib = false;
            return true;
        }

        /// <summary>
        /// 自动加载通道信息。
        /// </summary>
        /// <param name="comm">通信连接</param>
        /// <param name="channels">通道信息</param>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // Channels 1 to 3 are first built with shared defaults, then specialised below; their
            // numbers are the keys ReadData fills and WriteData reads.
            channels = new List<ChannelInfo>();
            for (int i = 1; i <= 3; i++)
            {
                var info = new ChannelInfo()
                {
                    no = i,
                    tagNo = string.Format("CH{0}", i),
                    tagComment = string.Format("CH{0}", i),
                    decimalPoint = 3,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = MelviRix.Data.Core.Constants.ChannelType.Voltage,
                };
                channels.Add(info);
            }
            // 通道1信息
            channels[0].tagNo = "ACPower_Volt";
            channels[0].tagComment = "ACPower_Volt";
            // Channel 1 is voltage, range 0 to 400 V.
            channels[0].max = 400;
            channels[0].unit = "V";
            // 通道2信息
            channels[1].tagNo = "ACPower_Freq";
            channels[1].tagComment = "ACPower_Freq";
            // Channel 2 is frequency, range 0 to 100 Hz.
            channels[1].max = 100;
            channels[1].unit = "Hz";
            // 通道3信息
            channels[2].tagNo = "ACPower_Output";
            channels[2].tagComment = "ACPower_Output";
            // Channel 3 is the output state, 0 or 1, shown with no decimals.
            channels[2].max = 1;
            channels[2].decimalPoint = 0;
            //返回
            return true;
        }
        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="comm">通信连接</param>
        /// <param name="dataTime">数据时间，设备返回数据时间。</param>
        /// <param name="dataDict">数据容器</param>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict,
            out bool configChanged, out bool sessionChanged)
        {
            // The time stays DateTime.MinValue; no timestamp is read from the device.
            DateTime dt = DateTime.MinValue;
            Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            // All three queries run even after one fails, and a failed channel gets NaN, so a
            // normal pass always yields keys 1, 2 and 3. For example, VOLT? answering "220.5" and
            // FREQ? timing out gives {1:[220.5], 2:[NaN], 3:[…]} and a false result. If an
            // exception escapes midway, TryExecute logs it and the dictionary holds only the
            // channels done so far.
            var ret = TryExecute(() =>
            {
                var success = true;
                string datastring = "";
                double ch_data;
                // Invariant culture keeps a decimal point parsing correctly on hosts whose culture
                // uses a comma.
                if (SendAndRecv(comm, "VOLT?", out datastring) && double.TryParse(datastring, NumberStyles.Float, CultureInfo.InvariantCulture, out ch_data))
                {
                    datas.Add(1, new List<double> { ch_data });
                }
                else
                {
                    datas.Add(1, new List<double> { double.NaN });
                    success = false; 
                }

                if (SendAndRecv(comm, "FREQ?", out datastring) && double.TryParse(datastring, NumberStyles.Float, CultureInfo.InvariantCulture, out ch_data))
                {
                    datas.Add(2, new List<double> { ch_data });
                }
                else
                {
                    datas.Add(2, new List<double> { double.NaN });
                    success = false;
                }
                if (SendAndRecv(comm, "OUTP?", out datastring) && double.TryParse(datastring, NumberStyles.Float, CultureInfo.InvariantCulture, out ch_data))
                {
                    datas.Add(3, new List<double> { ch_data });
                }
                else
                {
                    datas.Add(3, new List<double> { double.NaN });
                    success = false;
                }
                return success;
            });
            // One error line covers any failed channel; the partial data is still handed back
            // through dataDict.
            if (!ret)
            {
                //读取数据失败。
                LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "ReadData failed, actual_records:0");
            }
            dataTime = dt;
            dataDict = datas;
            //返回
            return ret;
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="comm">通信连接</param>
        /// <param name="dataDict">数据容器</param>
        public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Only the first key found, in the order 1, 2, 3, is written. For example, {2: 50, 3:
            // 1} sends only FREQ 50. The result is 1 for a verified write and 0 otherwise,
            // including for an empty dictionary.
            bool ret = false;

            if (dataDict.ContainsKey(1))
            {
                var success = false;
                // The string overload of SendValue is used, so the echo must match this text
                // exactly: 50 is sent as "50", and a reply of "50.00" yields 0.
                var cmd = Convert.ToString(dataDict[1], CultureInfo.InvariantCulture);
                success = SendValue(comm, "VOLT", cmd);
                ret = success;
            }
            else if (dataDict.ContainsKey(2))
            {
                var success = false;
                var cmd = Convert.ToString(dataDict[2], CultureInfo.InvariantCulture);
                success = SendValue(comm, "FREQ", cmd);
                ret = success;
            }
            else if (dataDict.ContainsKey(3))
            {
                var success = false;
                var cmd = Convert.ToString(dataDict[3], CultureInfo.InvariantCulture);
                success = SendValue(comm, "OUTP", cmd);
                ret = success;
            }

            if (!ret)
                return 0;

            return 1;
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// Queries *IDN? and requires the reply to contain a fixed model prefix before sending
        /// SYST:REM for remote control. No reply is read for SYST:REM. Returns false at the first
        /// failed step, and Connect then closes the link.
        /// </summary>
        private bool Login(IComm comm)
        {
            string cmd = "*IDN?";
            string result = "";
            var IsSend = SendOneLineString(comm, cmd);
            if (IsSend)
            {
                IsSend = RecvOneLineString(comm, out result);
                if (IsSend && result.Contains("ITECH Ltd., IT7"))
                {
                    cmd = "SYST:REM";
                    IsSend = SendOneLineString(comm, cmd);
                    if (IsSend)
                    {
                        LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, "Succeed to connect device.");
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "Failed to set system remote.");
                    }
                }
                else
                {
                    IsSend = false;
                    LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, string.Format("Failed to match device info. Response:{0}", result));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "Failed to get device info.");
            }
            return IsSend;
        }

        /// <summary>
        /// Returns control to the front panel; only the send is checked.
        /// </summary>
        private bool Logout(IComm comm)
        {
            var cmd = "SYST:LOC";
            return SendOneLineString(comm, cmd);
        }

        /// <summary>
        /// Any exception thrown by the action is logged and turned into false, so callers see
        /// failures only through the return value.
        /// </summary>
        private bool TryExecute(Func<bool> action)
        {
            bool ret = false;
            try
            {
                ret = action();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }

            return ret;
        }
        /// <summary>
        /// Text-compare write: sends "cmd value", then "cmd?", and succeeds only if the trimmed
        /// reply equals dataValue ordinally. Each step runs only if the one before it succeeded.
        /// </summary>
        private bool SendValue(IComm comm, string subCommand, string dataValue)
        {
            var response = "";
            var command = subCommand + " " + dataValue;
            var IsSend = SendOneLineString(comm, command);
            if (IsSend)
            {
                command = subCommand + "?";
                IsSend = SendOneLineString(comm, command);
                if (IsSend)
                {
                    IsSend = RecvOneLineString(comm, out response);
                    if (IsSend)
                    {
                        IsSend = dataValue == response;
                    }
                }
            }
            return IsSend;
        }

        /// <summary>
        /// Numeric write-and-verify: the reply is parsed and compared with ==. Sending VOLT 230.5
        /// and receiving "230.50" parses to 230.5 and succeeds. If the reply does not parse, the
        /// result stays true from the receive step.
        /// </summary>
        private bool SendValue(IComm comm, string subCommand, double dataValue)
        {
            var response = "";
            // The double is sent with a decimal point, whatever the host's culture.
            var command = subCommand + " " + dataValue.ToString(CultureInfo.InvariantCulture);
            var IsSend = SendOneLineString(comm, command);
            if (IsSend)
            {
                command = subCommand + "?";
                IsSend = SendOneLineString(comm, command);
                if (IsSend)
                {
                    IsSend = RecvOneLineString(comm, out response);
                    if (IsSend)
                    {
                        double val = 0;
                        if (double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                        {
                            IsSend = dataValue == val;
                        }
                    }
                }
            }
            return IsSend;
        }


        /// <summary>
        /// dataValue stays empty when the send fails, because no receive is attempted.
        /// </summary>
        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            dataValue = "";
            var IsSend = SendOneLineString(comm, command);
            if (IsSend)
            {
                IsSend = RecvOneLineString(comm, out dataValue);
            }
            return IsSend;
        }

        /// <summary>
        /// Every command gets an LF terminator here, so callers pass bare command text.
        /// </summary>
        private bool SendOneLineString(IComm comm, string command)
        {
            return comm.SendString(command + "\n");
        }
        /// <summary>
        /// Receives up to the endMark byte, then keeps only the text before the first '\n' and
        /// trims it; "220.0\r\n" becomes "220.0". The reply must contain '\n', otherwise IndexOf
        /// gives -1 and Substring throws ArgumentOutOfRangeException; within ReadData, TryExecute
        /// catches this.
        /// </summary>
        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            var IsSend = comm.RecvString(out dataValue, new byte[] { endMark }, headTrimBytes);
            if (IsSend && dataValue != null)
            {
                dataValue = dataValue.Substring(0, dataValue.IndexOf('\n')).Trim(trimChars);
            }
            return IsSend;
        }      
        #endregion
        #endregion

        #region IDevSACPower,可编程交流、直流电源接口实现。

        #region 数据助手设备到界面获取设置方法

        /// <summary>
        /// 设置交直流模式
        /// </summary>
        /// <param name="acdc">acdc交直流模式</param>
        public bool SetPowerACDCMode(ACDCMode acdc)
        {
            // Accepts AC and rejects DC without sending anything to the device.
            if (acdc == ACDCMode.DC)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 设置输出模式
        /// </summary>
        /// <param name="output">输出模式</param>
        public bool SetPowerOutputMode(PowerOutputMode output)
        {
            // Accepts any mode except Prog_Output; nothing is sent.
            if (output == PowerOutputMode.Prog_Output)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 设置输出状态
        /// </summary>
        /// <param name="status">Off/On</param>
        public bool SetPowerStatus(StatusMode status)
        {
            // OUTP 1 switches the output on, as WriteData channel 3 does. The state is sent as
            // text, so the echoed reply has to match "1" or "0" exactly.
            return SendValue(dev_comm, "OUTP", status == StatusMode.On ? "1" : "0");
        }
        /// <summary>
        /// 设置AC电压
        /// </summary>
        /// <param name="voltage">AC电压</param>
        public bool SetPowerACVoltage(double voltage)
        {
            // Uses the numeric overload, so the echoed voltage is compared as a number rather than
            // as text.
            return SendValue(dev_comm, "VOLT", voltage);
        }
        /// <summary>
        /// 设置DC电压
        /// </summary>
        /// <param name="voltage">DC电压</param>
        public bool SetPowerDCVoltage(double voltage)
        {
            // DC voltage is not supported; false is returned without contacting the device.
            return false;
        }
        /// <summary>
        /// 设置电流
        /// </summary>
        /// <param name="current">电流</param>
        public bool SetPowerCurrent(double current)
        {
            // Numeric write-and-verify of the current setting through CURR.
            return SendValue(dev_comm, "CURR", current);
        }
        /// <summary>
        /// 设置功率
        /// </summary>
        /// <param name="power">power功率</param>
        public bool SetPowerPower(double power)
        {
            // Power setting is not supported; false is returned without contacting the device.
            return false;
        }
        /// <summary>
        /// 设置频率
        /// </summary>
        /// <param name="frequency">频率</param>
        public bool SetPowerFrequency(double frequency)
        {
            // Numeric write-and-verify of the frequency, the quantity channel 2 reads.
            return SendValue(dev_comm, "freq", frequency);
        }
        /// <summary>
        /// 设置电压上下限
        /// </summary>
        /// <param name="min">min电压下限</param>
        /// <param name="max">max电压上限</param>
        public bool SetPowerVoltageLimit(double min, double max)
        {
            // The maximum is set first, and the minimum is sent only if the maximum was verified.
            // If the minimum then fails, the new maximum stays applied on the device.
            var ret = SendValue(dev_comm, "CONF:VOLT:MAX", max);
            if (ret)
            {
                ret = SendValue(dev_comm, "CONF:VOLT:MIN", min);
            }
            return ret;
        }
        /// <summary>
        /// 设置电流上下限
        /// </summary>
        /// <param name="min">min电流下限</param>
        /// <param name="max">max电流上限</param>
        public bool SetPowerCurrentLimit(double min, double max)
        {
            // Current limits are not supported; false is returned.
            return false;
        }

        /// <summary>
        /// 获取交流/直流模式
        /// </summary>
        public bool GetPowerACDCMode(out ACDCMode acdc)
        {
            // Reports the cached field, not a device query.
            acdc = acdcMode;
            return true;
        }
        /// <summary>
        /// 获取电源输出模式
        /// </summary>
        /// <param name="output">电源输出模式</param>
        public bool GetPowerOutputMode(out PowerOutputMode output)
        {
            // The out value is set before the mode check, so it is Prog_Output even when false is
            // returned.
            output = PowerOutputMode.Prog_Output;
            if (acdcMode == ACDCMode.DC)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 获取输出状态
        /// </summary>
        /// <param name="status">Off/On</param>
        public bool GetPowerStatus(out StatusMode status)
        {
            var response = "";
            // status is Off unless the device answers 1, output on as channel 3 reads it; when the
            // query or the parse fails the method returns false and status stays Off.
            status = StatusMode.Off;
            int value = 0;
            // The reply is parsed as an integer, so a reply such as "1.0" fails the parse and the
            // method returns false.
            if (SendAndRecv(dev_comm, "OUTP?", out response) && int.TryParse(response, out value))
            {
                if (value == 1)
                    status = StatusMode.On;
                return true;
            }
            return false;
        }
        /// <summary>
        /// 获取AC电压
        /// </summary>
        /// <param name="voltage">AC电压</param>
        public bool GetPowerACVoltage(out double voltage)
        {
            var response = "";
            // voltage stays NaN unless both the query and the invariant-culture parse succeed.
            voltage = double.NaN;
            double voltageValue;
            if (SendAndRecv(dev_comm, "VOLT?", out response) && double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out voltageValue))
            {
                voltage = voltageValue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// 获取DC电压
        /// </summary>
        /// <param name="voltage">DC电压</param>
        public bool GetPowerDCVoltage(out double voltage)
        {
            // DC voltage reading is not supported; NaN and false are returned.
            voltage = double.NaN;
            return false;
        }
        /// <summary>
        /// 获取电流
        /// </summary>
        /// <param name="current">电流</param>
        public bool GetPowerCurrent(out double current)
        {
            var response = "";
            // current stays NaN unless both the CURR? query and the parse succeed.
            current = double.NaN;
            double currentValue;
            if (SendAndRecv(dev_comm, "CURR?", out response) && double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out currentValue))
            {
                current = currentValue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// 获取功率
        /// </summary>
        /// <param name="power">功率</param>
        public bool GetPowerPower(out double power)
        {
            // Power reading is not supported; NaN and false are returned.
            power = double.NaN;
            return false;
        }
        /// <summary>
        /// 获取频率
        /// </summary>
        /// <param name="frequency">频率</param>
        public bool GetPowerFrequency(out double frequency)
        {
            var response = "";
            // frequency stays NaN unless both the FREQ? query and the parse succeed.
            frequency = double.NaN;
            double frequencyValue;
            if (SendAndRecv(dev_comm, "FREQ?", out response) && double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out frequencyValue))
            {
                frequency = frequencyValue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// 获取电压上下限
        /// </summary>
        /// <param name="min">电压下限</param>
        /// <param name="max">电压上限</param>
        public bool GetPowerVoltageLimit(out double min, out double max)
        {
            // The minimum is read first and the maximum only after it succeeds. If the maximum
            // fails, min keeps its read value, max stays NaN and false is returned.
            var response = "";
            min = double.NaN;
            max = double.NaN;
            double voltageMin;
            double voltageMax;
            if (SendAndRecv(dev_comm, "CONF:VOLT:MIN?", out response) && double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out voltageMin))
            {
                min = voltageMin;
                if (SendAndRecv(dev_comm, "CONF:VOLT:MAX?", out response) && double.TryParse(response, NumberStyles.Float, CultureInfo.InvariantCulture, out voltageMax))
                {
                    max = voltageMax;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 获取电流上下限
        /// </summary>
        /// <param name="min">电流下限</param>
        /// <param name="max">电流上限</param>
        public bool GetPowerCurrentLimit(out double min, out double max)
        {
            // Current limits are not supported; both outputs are NaN.
            min = double.NaN;
            max = double.NaN;
            return false;
        }
        /// <summary>
        /// 向设备发送指令
        /// </summary>
        /// <param name="command">指令</param>
        /// <returns>true或者false</returns>
        public bool ExecuteOnDevice(string command)
        {
            // The command is sent as given, with no LF appended, unlike ExecuteAndRecv, so the
            // caller supplies any terminator; without a link the result is false.
            return dev_comm != null && dev_comm.SendString(command);
        }
        /// <summary>
        /// 发送读取指令获取设备返回值
        /// </summary>
        /// <param name="command">sendMessage指令</param>
        /// <param name="recvMessage">recvMessage 消息返回</param>
        /// <returns>true或者false</returns>
        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            recvMessage = "";
            // Goes through SendAndRecv, so LF is appended and the reply is cut and trimmed;
            // recvMessage is empty when there is no link.
            return dev_comm != null && SendAndRecv(dev_comm, command, out recvMessage);
        }
        #endregion
        #region 功能模块接口不支持的返回。
        public bool SetPowerFuncMode(PowerFuncMode funcMode)
        {
            // Only the Normal function mode is accepted; nothing is sent to the device.
            if (funcMode == PowerFuncMode.Normal)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 开始序列执行
        /// </summary>
        /// <param name="stepList">序列列表</param>
        /// <param name="repeatCount">次数</param>
        /// <param name="errorMsg">错误信息</param>
        public bool StartExecuteSequence(List<SACPowerSequenceStep> stepList, int repeatCount, out string errorMsg)
        {
            // Sequences are not supported; the caller gets a message and false.
            errorMsg = "Not support";
            return false;
        }
        /// <summary>
        /// 获取功能状态（普通、序列功能）。
        /// </summary>
        /// <param name="funcMode">funcMode序列功能模式</param>
        public bool GetPowerFuncMode(out PowerFuncMode funcMode)
        {
            // Always reports Normal, the only mode SetPowerFuncMode accepts.
            funcMode = PowerFuncMode.Normal;
            return true;
        }
        /// <summary>
        /// 停止序列执行
        /// </summary>
        public bool StopExecuteSequence()
        {
            // No sequence can be running, so stopping one returns false.
            return false;
        }
        #endregion
        #endregion
    }
}

/*
 * Drives a programmable power supply over a line-based text protocol: each command is ASCII text
 * ending in CR LF, and each query reply is read up to a line feed into one shared receive buffer.
 * Connect opens the link, checks the identification reply, and only then stores the link in _comm.
 * The command and query methods below return false while _comm is null, so Connect must succeed
 * first. Replies go through SendAndRecvOneLine and are parsed by ReadValue, ReadDoubleValue or
 * ReadIntValue, and the paired Convert methods map modes to and from device integers. Failures are
 * reported through a false return and log entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// 该类是AC/DC电源模块的通用功能实现。
    /// </summary>
    public abstract class ZGX15Common : DeviceCommBase
    {
        #region 公共方法

        /// <summary>
        /// 与AC电源进行通信链接。
        /// </summary>
        /// <param name="comm">通信设备。</param>
        /// <param name="reconnect">是否为重连。</param>
        /// <param name="configRecipe">链接设备时的配置参数指针，可以为Null。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            // The identity query below is sent on the link passed in, because _comm is not yet
            // set; _comm is assigned only after the reply matches.
            Boolean ret = comm.Open();
            if (ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Info, "Succeed to connect device.");

                //发送识别命令。
                String cmd = "*IDN?";
                String response = "";
                ret = SendAndRecvOneLine(comm, cmd, out response, _timeout);
                if (ret)
                {
                    // The reply must contain one of the two identification substrings; any other
                    // device answering on the link is rejected, and _comm is left as it was.
                    if (response.Contains("PritaTia,ZGX15") || response.Contains("PritaTia,ZGX3"))
                    {
                        ret = true;
                        // Storing the link here enables the command and query methods of this
                        // class, which all return false while _comm is null.
                        _comm = comm;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Info, "Succeed to connect PritaTia ZGX15.");
                    }
                    else
                    {
                        ret = false;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            $"Failed to connect or match PritaTia ZGX15 device info. Response:{response}");
                    }
                }
                else
                {
                    // Reached when sending or receiving fails; response is then empty, so the log
                    // entry shows no reply text.
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        $"Failed to connect or match PritaTia ZGX15 device info. Response:{response}");
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }

            return ret;
        }

        /// <summary>
        /// 与AC电源断开通信链接。
        /// </summary>
        /// <param name="comm">通信设备。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public override bool Disconnect(IComm comm)
        {
            // Closes the given link and clears _comm, so later commands on this instance return
            // false until Connect succeeds again. True is returned without checking anything.
            comm.Close();
            _comm = null;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Info, "Succeed to disconnect PritaTia ZGX15 device.");
            return true;
        }

        /// <summary>
        /// 读取设备信息。
        /// </summary>
        /// <param name="comm">设备通信对象。</param>
        /// <param name="serialNo">读取到的设备序列号。</param>
        /// <param name="interval">读取到的设备默认数据周期。</param>
        /// <param name="fifoMode">读取到的设备是否是FIFOMode。</param>
        /// <param name="timeCalib">读取到的设备是否有时间校准功能。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode,
            out bool timeCalib)
        {
            // Reports fixed values without talking to the device: an empty serial number, a
            // one-second data interval, and both feature flags off.
            serialNo = "";
            interval = new TimeSpan(0,0,0,1);
            fifoMode = false;
            timeCalib = false;
            return true;
        }

        /// <summary>
        /// 执行指定命令，完成后返回设备响应的一行数据。
        /// </summary>
        /// <param name="command">要执行的命令。</param>
        /// <param name="recvMessage">设备回复一行的数据，通常是可以直接查询的命令。</param>
        /// <returns>执行成功返回true，失败返回false。</returns>
        public Boolean ExecuteAndRecv(String command, out String recvMessage)
        {
            Boolean ret = false;
            recvMessage = "";
            // Returns false with an empty reply when not connected; otherwise the reply is the
            // line read after the command, with trailing CR and LF removed.
            if (_comm != null)
            {
                ret = SendAndRecvOneLine(_comm, command, out recvMessage, _timeout);
            }

            return ret;
        }

        /// <summary>
        /// 执行指定命令。
        /// </summary>
        /// <param name="command">要执行的命令。</param>
        /// <returns>执行成功返回true，失败返回false。</returns>
        public Boolean ExecuteOnDevice(String command)
        {
            Boolean ret = false;
            if (_comm != null)
            {
                // Success means only that the bytes were sent; no reply is read, so the device's
                // acceptance of the command is not checked.
                ret = SendCommand(_comm, command, _timeout);
            }

            return ret;
        }

        /// <summary>
        /// 获取当前AC/DC模式。
        /// </summary>
        /// <param name="acdc">读取到的AC/DC模式。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean GetPowerACDCMode(out ACDCMode acdc)
        {
            Boolean ret = false;
            // This default is what the caller sees when the read or the mapping fails.
            // ConvertACDCMode maps the device integer, e.g. 1 becomes DC, and an integer outside 0
            // to 2 is logged and gives false.
            acdc = ACDCMode.ACDC;
            int retVal = 0;
            if (_comm != null && ReadIntValue(_comm, "MODE:ACDC?", out retVal))
            {
                ret = ConvertACDCMode(retVal, out acdc);
                if (!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Infomation, $"Unknown ACDC mode response: {retVal}.");
                }
            }

            return ret;
        }

        /// <summary>
        /// 获取当前工作方式。
        /// </summary>
        /// <param name="funcMode">读取到的工作方式。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean GetPowerFuncMode(out PowerFuncMode funcMode)
        {
            Boolean ret = false;
            funcMode = PowerFuncMode.None;
            int retVal = 0;
            if (_comm != null && ReadIntValue(_comm, "MODE:SRC?", out retVal))
            {
                // A reply of 0 maps to CC and 1 maps to SEQ; any other value leaves None and
                // returns false, without logging.
                ret = ConvertFuncMode(retVal, out funcMode);
            }

            return ret;
        }

        /// <summary>
        /// 设置电源的AC/DC工作模式。
        /// </summary>
        /// <param name="acdc">要设置的AC/DC模式。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean SetPowerACDCMode(ACDCMode acdc)
        {
            // The mode is mapped to its device integer first, and a mode outside AC, DC and ACDC
            // returns false before anything is sent. For example, DC sends "MODE:ACDC 1".
            Boolean ret = ConvertACDCMode(acdc, out var val);
            if (ret)
            {
                ret = _comm != null && SendCommand(_comm, $"MODE:ACDC {val}", _timeout);
            }

            return ret;
        }

        /// <summary>
        /// 设置电源的AC/DC工作方式。
        /// </summary>
        /// <param name="funcMode">要设置的AC/DC工作方式。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean SetPowerFuncMode(PowerFuncMode funcMode)
        {
            Boolean ret = false;
            // CC sends "MODE:SRC 0" and SEQ sends "MODE:SRC 1"; None maps to -1, so nothing is
            // sent and false is returned.
            if (ConvertFuncMode(funcMode, out var val))
            {
                if (_comm != null)
                {
                    ret = SendCommand(_comm, $"MODE:SRC {val}", _timeout);
                }
            }

            return ret;
        }

        /// <summary>
        /// 获取电源启动与关闭状态。
        /// </summary>
        /// <param name="status">读取到的电源状态。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean GetPowerStatus(out StatusMode status)
        {
            Boolean ret = false;
            status = StatusMode.Off;
            int tagRetVal1 = 0;
            int tagRetVal2 = 0;
            // Because of &&, the output query runs only if the power query succeeded.
            if (_comm != null && ReadIntValue(_comm, "STAT:POWER?", out tagRetVal1)
                              && ReadIntValue(_comm, "STAT:OUTPUT?", out tagRetVal2))
            {
                // On is reported only when both the power stage and the output read 1; e.g. power
                // 1 with output 0 reads as Off.
                status = tagRetVal1 == 1 && tagRetVal2 == 1 ? StatusMode.On : StatusMode.Off;
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// 设置电源的启动或关闭状态。
        /// </summary>
        /// <param name="status">要设置的启动关闭标识。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public Boolean SetPowerStatus(StatusMode status)
        {
            Boolean ret = false;
            // Switching on enables power before output, and switching off disables output before
            // power, with a one-second pause between the two commands. The pause still happens
            // when the first send failed, but the second command is then skipped. Any status other
            // than On or Off returns false without sending.
            if (status == StatusMode.On)
            {
                ret = _comm != null && SendCommand(_comm, "POWER ON", _timeout);
                Thread.Sleep(1000);
                ret = ret && SendCommand(_comm, "OUTPUT ON", _timeout);
            }
            else if (status == StatusMode.Off)
            {
                ret = _comm != null && SendCommand(_comm, "OUTPUT OFF", _timeout);
                Thread.Sleep(1000);
                ret = ret && SendCommand(_comm, "POWER OFF", _timeout);
            }

            return ret;
        }

        /// <summary>
        /// 停止执行程控序列。
        /// </summary>
        /// <returns>失败返回false，成功返回true。</returns>
        public Boolean StopExecuteSequence()
        {
            Boolean ret = false;
            // This is the same list-clear command that ApplySequenceList sends before it loads new
            // steps.
            ret = _comm != null && SendCommand(_comm, "LIST:CMD CLS", _timeout);
            return ret;
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 查询当前是否三相共用输出。
        /// </summary>
        /// <returns>是返回true，否则返回false。</returns>
        protected bool IsThreePhaseMultipled()
        {
            // Reads through _comm, not through a passed link; false is returned both when not
            // connected and when the query fails, so a failed read counts as not shared.
            Boolean ret = false;
            if (_comm != null)
            {
                int tempData = 0;
                if (ReadIntValue(_comm, "SYSMODE:PAR3P?", out tempData))
                {
                    ret = tempData == 1;
                }
            }

            return ret;
        }

        /// <summary>
        /// 向设备发送一条命令并接收返回的数据。
        /// </summary>
        protected bool SendAndRecvOneLine(IComm comm, String command, out String response, int timeout)
        {
            response = "";
            // The CR LF terminator is appended here, so callers pass bare commands. ASCII encoding
            // turns any non-ASCII character into a question mark.
            command += "\r\n";
            Byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(command);
            bool ret = comm.Send(sendBytes, sendBytes.Length);
            if (ret)
            {
                // The reply is read only after a successful send; when the send fails, response
                // stays empty.
                ret = ReceiveLine(comm, out response, timeout);
            }

            return ret;
        }

        /// <summary>
        /// 向设备发送一条命令，不要求接收返回值。
        /// </summary>
        protected bool SendCommand(IComm comm, String command, int timeout)
        {
            command += "\r\n";
            Byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(command);
            // Uses the same CR LF framing and ASCII encoding as SendAndRecvOneLine but reads no
            // reply.
            return comm.Send(sendBytes, sendBytes.Length);
        }

        /// <summary>
        /// 接收一条通信返回消息。
        /// </summary>
        protected bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            var length = 0;
            // Receives into _recvBuffer up to the line-feed byte 0x0A, and length comes back as
            // the byte count. Every receive reuses the buffer, so the content is decoded to a
            // string straight away.
            var ret = comm.Receive(_recvBuffer, ref length, timeout, new byte[] {0x0A});
            // A reply of one byte or less, such as a bare line feed, gives an empty string, while
            // ret stays as Receive returned it.
            if (ret && length > 1)
            {
                response = Encoding.UTF8.GetString(_recvBuffer, 0, length);
                // For example, the bytes "12.5\r\n" become "12.5".
                response = response.TrimEnd('\r', '\n');
            }
            else
            {
                response =  "";
            }
            return ret;
        }

        /// <summary>
        /// 读取设备的一个数值类型数据。
        /// </summary>
        /// <typeparam name="TagType">读取的通道类型。</typeparam>
        /// <param name="comm">设备通信对象。</param>
        /// <param name="tagHandleInfo">要读取的标签信息。</param>
        /// <param name="val">读取到的数值。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        protected bool ReadValue<TagType>(IComm comm, TagHandleInfo<TagType> tagHandleInfo, out double val)
            where TagType : struct
        {
            Boolean ret = false;
            val = 0.0;
            try
            {
                // Action tags are not queried: they read as 0 and succeed, so a channel loop
                // passes over them without a device round trip.
                if (!tagHandleInfo.IsAction)
                {
                    // The query is the tag's command plus '?', e.g. "STAT:POWER" becomes
                    // "STAT:POWER?".
                    String cmd = tagHandleInfo.CommandLine + "?";
                    ret = SendAndRecvOneLine(comm, cmd, out var strResult, _timeout);
                    if (ret)
                    {
                        // Each branch below replaces ret with its own parse result, so a reply
                        // that was received but cannot be read still returns false.
                        if (tagHandleInfo.ValueType == TagValueType.Number)
                        {
                            // Parsed with the invariant culture, so a reply such as "12.5" does not
                            // depend on the decimal separator of the host.
                            ret = double.TryParse(strResult, NumberStyles.Float | NumberStyles.AllowThousands,
                                CultureInfo.InvariantCulture, out val);
                        }
                        else if (tagHandleInfo.ValueType == TagValueType.String)
                        {
                            //只提取字符串中的大写字符（去除换行符等）。
                            strResult = new string(strResult.Where(c => char.IsUpper(c)).ToArray());
                            // Only uppercase letters are kept before the lookup, e.g. "ON 1" gives
                            // the key "ON" and "run" gives an empty key. A null dictionary or a
                            // missing key returns false with val 0.
                            ret = tagHandleInfo.StringValueTransDict != null &&
                                  tagHandleInfo.StringValueTransDict.ContainsKey(strResult);
                            if (ret)
                            {
                                val = tagHandleInfo.StringValueTransDict[strResult];
                            }
                        }
                        else if (tagHandleInfo.ValueType == TagValueType.Bool)
                        {
                            // Matching is exact and case-sensitive: "1" or "ON" give 1, "0" or
                            // "OFF" give 0, and anything else, such as "on", is logged and fails.
                            if (strResult.Equals("1") || strResult.Equals("ON"))
                            {
                                val = 1;
                            }
                            else if (strResult.Equals("0") || strResult.Equals("OFF"))
                            {
                                val = 0;
                            }
                            else
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Infomation,
                                    $"Unexpect bool value: {strResult}, command: {cmd}.");
                                ret = false;
                            }
                        }
                    }
                }
                else
                {
                    val = 0;
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by the link or by the lookup is logged and turned into a
                // false return, so the caller never sees it.
                LogWriter.Instance.WriteToLog(ex);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// 读取一个返回double类型数据的指令。
        /// </summary>
        protected bool ReadDoubleValue(IComm comm, string queryCommand, out double val)
        {
            Boolean ret = false;
            val = 0;
            ret = SendAndRecvOneLine(comm, queryCommand, out var result, _timeout);
            if (ret)
            {
                // Parses the same way as the Number branch of ReadValue, so "1,234.5" reads as
                // 1234.5 because thousands separators are allowed. A failed parse is logged, and
                // val becomes 0.
                ret = double.TryParse(result, NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture, out val);
                if (!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Infomation, $"Can't parse result as double, result: {result}, query command: {queryCommand}.");
                }
            }

            return ret;
        }

        /// <summary>
        /// 读取一个返回int类型数据的指令。
        /// </summary>
        protected bool ReadIntValue(IComm comm, string queryCommand, out int val)
        {
            Boolean ret = false;
            val = 0;
            ret = SendAndRecvOneLine(comm, queryCommand, out var result, _timeout);
            if (ret)
            {
                // Uses the host's current culture and the default integer style, so a reply such
                // as "1.0" fails to parse and is logged.
                ret = int.TryParse(result, out val);
                if (!ret)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Infomation, $"Can't parse result as int, result: {result}, query command: {queryCommand}.");
                }
            }

            return ret;
        }

        /// <summary>
        /// 将设备数值转换为AC/DC模式。
        /// </summary>
        protected Boolean ConvertACDCMode(int param, out ACDCMode acdcMode)
        {
            var ret = false;
            acdcMode = ACDCMode.AC;
            // The array index is the device value (0 is AC, 1 is DC, 2 is ACDC), and this order
            // must match the list in the reverse overload.
            ACDCMode[] valAry = {ACDCMode.AC, ACDCMode.DC, ACDCMode.ACDC};
            if (param >= 0 && param < 3)
            {
                acdcMode = valAry[param];
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// 将AC/DC模式转换为设备数值。
        /// </summary>
        protected Boolean ConvertACDCMode(ACDCMode acdcMode, out int param)
        {
            Boolean ret = false;
            var valAry = new List<ACDCMode>() {ACDCMode.AC, ACDCMode.DC, ACDCMode.ACDC};
            // IndexOf returns -1 for a mode that is not in the list, which fails the range check;
            // ACDC gives 2.
            param = valAry.IndexOf(acdcMode);
            if (param >= 0 && param < valAry.Count)
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// 将设备参数转换为工作模式。
        /// </summary>
        protected Boolean ConvertFuncMode(int param, out PowerFuncMode funcMode)
        {
            Boolean ret = false;
            funcMode = PowerFuncMode.None;
            // The index is the device value (0 is CC, 1 is SEQ), matching the reverse overload
            // below.
            PowerFuncMode[] valAry = {PowerFuncMode.CC, PowerFuncMode.SEQ};
            if (param >= 0 && param < valAry.Length)
            {
                funcMode = valAry[param];
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// 将工作模式转换为设备参数。
        /// </summary>
        protected Boolean ConvertFuncMode(PowerFuncMode funcMode, out int param)
        {
            Boolean ret = false;
            var valAry = new List<PowerFuncMode>() {PowerFuncMode.CC, PowerFuncMode.SEQ};
            // None is not in the list, so IndexOf gives -1 and the conversion fails.
            param = valAry.IndexOf(funcMode);
            if (param >= 0 && param < valAry.Count)
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// 下发序列设置并检查设置是否匹配。
        /// </summary>
        protected bool ApplySequenceList(List<String> stepCommands, out String errorMsg)
        {
            errorMsg = "";
            Boolean ret = false;
            // An empty list or a missing connection returns false with an empty errorMsg.
            if (stepCommands.Any() && _comm != null)
            {
                // The device list is cleared and deleted before loading, so no old step is
                // counted. Each later send runs only while every earlier one has succeeded.
                ret = SendCommand(_comm, "LIST:CMD CLS", _timeout);
                ret = ret && SendCommand(_comm, "LIST:CMD DEL", _timeout);
                foreach (String cmd in stepCommands)
                {
                    ret = ret && SendCommand(_comm, cmd, _timeout);
                }
                int tagRetVal = 0;
                // Reads the step count back as a check: if three commands were sent but the device
                // reports 2, the mismatch message is set and false is returned.
                ret = ret && ReadIntValue(_comm, "LIST:COUNT?", out tagRetVal);
                if (ret)
                {
                    if (tagRetVal != stepCommands.Count)
                    {
                        errorMsg = $"Sequence steps count is {stepCommands.Count}, device return steps count is {tagRetVal}.";
                        ret = false;
                    }
                }
                else
                {
                    errorMsg = "Communication failed when setting sequence steps.";
                }
            }

            return ret;
        }

        #endregion

        #region 内部类

        /// <summary>
        /// 标签信息。
        /// </summary>
        /// <remarks>标签类型只用于C#层不同标签类型的查询功能。具体标签的对应关系在驱动层代码实现。</remarks>
        /// <typeparam name="TagType"></typeparam>
        protected class TagHandleInfo<TagType>
            where TagType : struct
        {
            public TagType Tag { get; private set; }
            public TagValueType ValueType { get; private set; }
            /// <summary>
            /// Maps an uppercase reply word to the value that String tags return; when it is null,
            /// every String read fails.
            /// </summary>
            public Dictionary<String, int> StringValueTransDict { get; private set; }
            /// <summary>
            /// ReadChannelInfo uses this to add the write flag to the channel.
            /// </summary>
            public bool CanWrite { get; private set; }
            public string CommandLine { get; private set; }
            /// <summary>
            /// When true, ReadValue sends nothing and returns 0.
            /// </summary>
            public bool IsAction { get; private set; }

            public TagHandleInfo(TagType tag, TagValueType valueType, Dictionary<String, int> stringValueTransDict,
                bool canWrite, string commandLine, bool isAction = false)
            {
                this.Tag = tag;
                this.ValueType = valueType;
                this.StringValueTransDict = stringValueTransDict;
                this.CanWrite = canWrite;
                this.CommandLine = commandLine;
                this.IsAction = isAction;
            }

            // A read-only tag: readCmd is the query without its '?' (ZGX15TACPower).
            public TagHandleInfo(TagType tag, TagValueType valueType, string readCmd)
                : this(tag, valueType, null, false, readCmd)
            {
            }
        }

        /// <summary>
        /// 标签数值类型。
        /// </summary>
        /// <remarks>标签类型只用于C#层不同标签类型的查询功能。具体标签的对应关系在驱动层代码实现。</remarks>
        protected enum TagValueType
        {
            /// <summary>
            /// Selects the parse branch in ReadValue: String looks up a word, Bool accepts 1/0 or
            /// ON/OFF, and Number parses a double.
            /// </summary>
            String = 0,
            Bool = 1,
            Number = 2,
        }

        #endregion

        #region 字段属性

        protected const Int32 _bufSize = 20480;
        /// <summary>
        /// A single buffer of _bufSize bytes, shared by every ReceiveLine call on this instance.
        /// </summary>
        protected Byte[] _recvBuffer = new Byte[_bufSize];
        
        /// <summary>
        /// Set by a successful Connect and cleared by Disconnect; null means not connected.
        /// </summary>
        protected IComm _comm;
        /// <summary>
        /// The timeout that the methods above pass to each send and receive helper.
        /// </summary>
        protected int _timeout = 3000;
        /// <summary>
        /// Upper bound on sequence steps, checked by IsSequenceValid.
        /// </summary>
        protected const Int32 MaxListCount = 96;

        #endregion
    }
}

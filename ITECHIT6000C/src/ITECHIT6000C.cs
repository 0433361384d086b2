/*
 * Drives a programmable power supply over a line-based SCPI-style text protocol, and presents each
 * setting and measurement as a numbered channel. The ChannelTag enum fixes the channel numbers.
 * TagHandlerDict maps each tag to its command header, value kind and writability, and
 * ReadChannelInfo, ReadData and WriteData all walk that mapping. Connect opens the link, checks
 * the identity reply, switches the device to remote mode and selects fixed function mode;
 * Disconnect returns it to local control before closing. Commands go out through
 * SendOneLineString, which appends a newline, and replies come back through RecvOneLineString,
 * which strips line endings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MelviRix.Data.Core;
using RecordDataType = MelviRix.Data.Core.ChannelType;
using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// The channel numbers reported to the host are the ChannelTag integer values. Reordering or
    /// inserting enum members therefore renumbers every later channel, and any code that assumes
    /// the old numbers stops matching.
    /// </summary>
    public class ITECHIT6000C : DeviceCommBase
    {

        //通道定义
        private enum ChannelTag
        {
            /// <summary>
            /// Values start at 0 and run without gaps. ReadChannelInfo uses each value directly as
            /// a list index and channel number, and ReadData and WriteData cast channel numbers
            /// back to tags.
            /// </summary>
            Mode=0,                         //0
            FuncMode,                       //1
            OutputState,                    //2
            CCCurrent,                      //3
            CurrentOverProtectEnable,       //4
            CurrentOverProtectLevel,        //5
            CurrentUnderProtectEnable,      //6
            CurrentUnderProtectLevel,       //7
            CVCurrentLimitHigh,             //8
            CVCurrentLimitLow,              //9
            CRModeEnable,                   //10
            CRResistance,                   //11
            CVVoltage,                      //12
            VoltageOverProtectEnable,       //13
            VoltageOverProtectLevel,        //14
            VoltageUnderProtectEnable,      //15
            VoltageUnderProtectLevel,       //16
            CCVoltageLimitHigh,             //17
            CCVoltageLimitLow,              //18
            PowerProtectEnable,             //19
            PowerProtectLevel,              //20
            CVInnerResistance,              //21
            SenseState,                     //22
            MeasCurrent,                    //23
            MeasVoltage,                    //24
            MeasPower,                      //25
            AHour,                          //26
            WHour,                          //27
            AHourReset,                     //28
            WHourReset,                     //29
            /// <summary>
            /// Sentinel equal to the number of real channels (30). It serves only as a loop bound
            /// and has no entry in TagHandlerDict, so it is never read or written.
            /// </summary>
            ChannelCount                    //30
        }

        //通道值的类型
        private enum TagValueType
        {
            /// <summary>
            /// String tags exchange device keywords that StringValueTransDict turns into integers.
            /// Bool tags accept 0/1 or OFF/ON on read and send 0/1 on write. Number tags carry
            /// plain decimal values.
            /// </summary>
            String,
            Bool,
            Number
        }

        /// <summary>
        /// One row of the dispatch table. ReadValue appends "?" to CommandLine to query, and
        /// WriteValue appends a space and the value to set, except for action rows.
        /// </summary>
        private class TagHandleInfo
        {
            /// <summary>
            /// Tag
            /// </summary>
            public ChannelTag Tag { get; private set; }
            /// <summary>
            /// 通道值类型
            /// </summary>
            public TagValueType ValueType { get; private set; }
            /// <summary>
            /// 字符串值替换详单
            /// </summary>
            public Dictionary<string, int> StringValueTransDict { get; private set; }
            /// <summary>
            /// 是否能写
            /// </summary>
            public bool CanWrite { get; private set; }
            /// <summary>
            /// 命令行
            /// </summary>
            public string CommandLine { get; private set; }
            /// <summary>
            /// 是否是一个实际操作
            /// </summary>
            public bool IsAction { get; private set; }

            public TagHandleInfo(ChannelTag tag, TagValueType valueType, Dictionary<string, int> stringValueTransDict, bool canWrite, string commandLine, bool isAction = false)
            {
                this.Tag = tag;
                this.ValueType = valueType;
                this.StringValueTransDict = stringValueTransDict;
                this.CanWrite = canWrite;
                this.CommandLine = commandLine;
                this.IsAction = isAction;
            }
        }

        /// <summary>
        /// Holds one entry for each real tag, so ReadData reads all 30 channels each pass. The
        /// keyword dictionaries give Mode the values 1–2 and FuncMode 1–4, matching the max values
        /// set in ReadChannelInfo. The two reset rows are actions: a read reports 0 without
        /// contacting the device, and a write sends the bare header whatever value is given.
        /// </summary>
        private readonly Dictionary<ChannelTag, TagHandleInfo> TagHandlerDict = new Dictionary<ChannelTag, TagHandleInfo>
        {
            {ChannelTag.Mode, new TagHandleInfo(ChannelTag.Mode, TagValueType.String, new Dictionary<string, int>{{"VOLT",1}, {"CURR",2}}, true, "FUNC")},
            {ChannelTag.FuncMode, new TagHandleInfo(ChannelTag.FuncMode, TagValueType.String, new Dictionary<string, int>{{"FIX",1}, {"LIST",2},{"BATT",3},{"SOL",4}}, true, "FUNC:MODE")},
            {ChannelTag.OutputState, new TagHandleInfo(ChannelTag.OutputState, TagValueType.Bool, null, true, "OUTP")},
            {ChannelTag.CCCurrent, new TagHandleInfo(ChannelTag.CCCurrent, TagValueType.Number, null, true, "CURR")},
            {ChannelTag.CurrentOverProtectEnable, new TagHandleInfo(ChannelTag.CurrentOverProtectEnable, TagValueType.Bool, null, true, "CURR:PROT:STAT")},
            {ChannelTag.CurrentOverProtectLevel, new TagHandleInfo(ChannelTag.CurrentOverProtectLevel, TagValueType.Number, null, true, "CURR:PROT")},
            {ChannelTag.CurrentUnderProtectEnable, new TagHandleInfo(ChannelTag.CurrentUnderProtectEnable, TagValueType.Bool, null, true, "CURR:UND:PROT:STAT")},
            {ChannelTag.CurrentUnderProtectLevel, new TagHandleInfo(ChannelTag.CurrentUnderProtectLevel, TagValueType.Number, null, true, "CURR:UND:PROT")},
            {ChannelTag.CVCurrentLimitHigh, new TagHandleInfo(ChannelTag.CVCurrentLimitHigh, TagValueType.Number, null, true, "CURR:LIM")},
            {ChannelTag.CVCurrentLimitLow, new TagHandleInfo(ChannelTag.CVCurrentLimitLow, TagValueType.Number, null, true, "CURR:LIM:NEG")},
            {ChannelTag.CRModeEnable, new TagHandleInfo(ChannelTag.CRModeEnable, TagValueType.Bool, null, true, "SINK:RES:STAT")},
            {ChannelTag.CRResistance, new TagHandleInfo(ChannelTag.CRResistance, TagValueType.Number, null, true, "SINK:RES")},
            {ChannelTag.CVVoltage, new TagHandleInfo(ChannelTag.CVVoltage, TagValueType.Number, null, true, "VOLT")},
            {ChannelTag.VoltageOverProtectEnable, new TagHandleInfo(ChannelTag.VoltageOverProtectEnable, TagValueType.Bool, null, true, "VOLT:PROT:STAT")},
            {ChannelTag.VoltageOverProtectLevel, new TagHandleInfo(ChannelTag.VoltageOverProtectLevel, TagValueType.Number, null, true, "VOLT:PROT")},
            {ChannelTag.VoltageUnderProtectEnable, new TagHandleInfo(ChannelTag.VoltageUnderProtectEnable, TagValueType.Bool, null, true, "VOLT:UND:PROT:STAT")},
            {ChannelTag.VoltageUnderProtectLevel, new TagHandleInfo(ChannelTag.VoltageUnderProtectLevel, TagValueType.Number, null, true, "VOLT:UND:PROT")},
            {ChannelTag.CCVoltageLimitHigh, new TagHandleInfo(ChannelTag.CCVoltageLimitHigh, TagValueType.Number, null, true, "VOLT:LIM")},
            {ChannelTag.CCVoltageLimitLow, new TagHandleInfo(ChannelTag.CCVoltageLimitLow, TagValueType.Number, null, true, "VOLT:LIM:NEG")},
            {ChannelTag.PowerProtectEnable, new TagHandleInfo(ChannelTag.PowerProtectEnable, TagValueType.Bool, null, true, "POW:PROT:STAT")},
            {ChannelTag.PowerProtectLevel, new TagHandleInfo(ChannelTag.PowerProtectLevel, TagValueType.Number, null, true, "POW:PROT")},
            {ChannelTag.CVInnerResistance, new TagHandleInfo(ChannelTag.CVInnerResistance, TagValueType.Number, null, true, "RES")},
            {ChannelTag.SenseState, new TagHandleInfo(ChannelTag.SenseState, TagValueType.Bool, null, true, "SENS")},
            {ChannelTag.MeasCurrent, new TagHandleInfo(ChannelTag.MeasCurrent, TagValueType.Number, null, false, "MEAS:CURR")},
            {ChannelTag.MeasVoltage, new TagHandleInfo(ChannelTag.MeasVoltage, TagValueType.Number, null, false, "MEAS:VOLT")},
            {ChannelTag.MeasPower, new TagHandleInfo(ChannelTag.MeasPower, TagValueType.Number, null, false, "MEAS:POW")},
            {ChannelTag.AHour, new TagHandleInfo(ChannelTag.AHour, TagValueType.Number, null, false, "FETC:AHO")},
            {ChannelTag.WHour, new TagHandleInfo(ChannelTag.WHour, TagValueType.Number, null, false, "FETC:WHO")},
            {ChannelTag.AHourReset, new TagHandleInfo(ChannelTag.AHourReset, TagValueType.Number, null, true, "SENS:AHO:RES",true)},
            {ChannelTag.WHourReset, new TagHandleInfo(ChannelTag.WHourReset, TagValueType.Number, null, true, "SENS:WHO:RES",true)}
        };

        /// <summary>
        /// The same three values as headTrimBytes, here as chars, used to trim a reply after it has
        /// been cut at its first newline.
        /// </summary>
        private readonly char[] trimChars = new char[] { '\0', '\n', '\r' };

        /// <summary>
        /// Samples per second. ReadBasicInfo divides one second by it to get the polling interval,
        /// so it must not be zero.
        /// </summary>
        private int sampleRate = 2;


        //对应 TcpByteStreamComm Received属性中一般包含在回应信号中的字符  主要包含在 SendAndRecv方法中；
        private readonly byte[] headTrimBytes = new byte[] { 0, 0x0A, 0x0D };

        //表示回应信号的结束符
        private const byte endMark = 0x0A;
       

        /// <summary>
        /// Opens the link and runs Login. InitDeviceMode runs only when login succeeds, and its own
        /// failure does not change the result. A failed login closes the link again, so a false
        /// return never leaves it open.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool ret = comm.Open();
            if (ret)
            {
                ret = Login(comm);
                if (ret)
                {
                    //初始化默认模式
                    InitDeviceMode(comm);
                }
                else
                {
                    comm.Close();
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }
            return ret;
        }

        /// <summary>
        /// Sends the return-to-local command and then closes. The Logout result is not checked, so
        /// this always reports success.
        /// </summary>
        public override bool Disconnect(IComm comm)
        {

            //发送 系统本地码对应的命令

            Logout(comm);

            //关闭通讯
            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Info, "Succeed to disconnect device.");
            return true;
        }

        /// <summary>
        /// Returns constant driver metadata: one device type name with one port, plus an id. None
        /// of it depends on the connection.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            //上位机设备类型名称
            devTypes = new string[] { "IT6000C" };
            //端口号
            portNos = new ushort[] { 30000 };
            configUrl = "http://{0}";
            id = 40061;
            return true;
        }

        /// <summary>
        /// 初始化时读取设备基本信息
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="serialNo">序列号</param>
        /// <param name="interval">周期</param>
        /// <param name="fifoMode">fifo模式, 不需要填true</param>
        /// <param name="timeCalib">是否调校时间, 不需要填true</param>
        /// <returns></returns>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {

            // Serial number, FIFO mode and time calibration are not queried from the device. Only
            // the interval is computed.
            serialNo = "";
            // At 10,000,000 ticks per second and sampleRate 2, this is 5,000,000 ticks, or a 0.5 s
            // polling interval.
            int itvTicks = 10000000 / this.sampleRate;
            interval = new TimeSpan(itvTicks);
            fifoMode = false;
            timeCalib = false;
            return true;
        }

        /// <summary>
        /// 通道信息读取
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="channels"></param>
        /// <returns></returns>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {

            // Each channel first gets analog defaults (range 0–100, 3 decimals, no unit). The
            // statements that follow override only the tags that differ, for example the enum tags
            // Mode and FuncMode and the on/off flags.
            channels = new List<ChannelInfo>();
            for (int i = 0; i < (int)ChannelTag.ChannelCount; i++)
            {
                ChannelInfo channel = new ChannelInfo
                {
                    no = i,
                    tagNo = ((ChannelTag)i).ToString(),
                    tagComment = ((ChannelTag)i).ToString(),
                    decimalPoint = 3,
                    min = 0.0,
                    max = 100.0,
                    unit = "",
                    type = (int)RecordDataType.Analog
                };
                channels.Add(channel);
            }

            // Mode reads as 1 or 2 through its keyword dictionary, so the upper bound is 2.
            channels[(int)ChannelTag.Mode].max = 2;
            channels[(int)ChannelTag.Mode].type = (int)RecordDataType.Enum;
            channels[(int)ChannelTag.Mode].decimalPoint = 0;

            // FuncMode maps four keywords to 1–4, hence max 4.
            channels[(int)ChannelTag.FuncMode].max = 4;
            channels[(int)ChannelTag.FuncMode].type = (int)RecordDataType.Enum;
            channels[(int)ChannelTag.FuncMode].decimalPoint = 0;

            channels[(int)ChannelTag.OutputState].max = 1;
            channels[(int)ChannelTag.OutputState].type = (int)RecordDataType.Bool;
            channels[(int)ChannelTag.OutputState].decimalPoint = 0;

            //通道值单位Ampere(A)
            channels[(int)ChannelTag.CCCurrent].unit = "A";
            channels[(int)ChannelTag.CurrentOverProtectLevel].unit = "A";
            channels[(int)ChannelTag.CurrentUnderProtectLevel].unit = "A";
            //通道值单位Volt(V)
            channels[(int)ChannelTag.CVCurrentLimitHigh].unit = "V";
            channels[(int)ChannelTag.CVCurrentLimitLow].unit = "V";

            // These two flags keep the analog type and only have their upper bound narrowed to 1.
            // ReadValue still delivers them as 0 or 1.
            channels[(int)ChannelTag.CurrentOverProtectEnable].max = 1;
            channels[(int)ChannelTag.CurrentUnderProtectEnable].max = 1;

            channels[(int)ChannelTag.CRModeEnable].type = (int)RecordDataType.Bool;
            channels[(int)ChannelTag.CRModeEnable].decimalPoint = 0;

            //通道值单位Ohm
            channels[(int)ChannelTag.CRResistance].unit = "Ω";
            //通道值单位Volt(V)
            channels[(int)ChannelTag.CVVoltage].unit = "V";
            channels[(int)ChannelTag.VoltageOverProtectLevel].unit = "V";
            channels[(int)ChannelTag.VoltageUnderProtectLevel].unit = "V";
            channels[(int)ChannelTag.CCVoltageLimitHigh].unit = "V";
            channels[(int)ChannelTag.CCVoltageLimitLow].unit = "V";

            channels[(int)ChannelTag.VoltageOverProtectEnable].max = 1;
            channels[(int)ChannelTag.VoltageOverProtectEnable].type = (int)RecordDataType.Bool;
            channels[(int)ChannelTag.VoltageOverProtectEnable].decimalPoint = 0;

            channels[(int)ChannelTag.VoltageUnderProtectEnable].max = 1;
            channels[(int)ChannelTag.VoltageUnderProtectEnable].type = (int)RecordDataType.Bool;
            channels[(int)ChannelTag.VoltageUnderProtectEnable].decimalPoint = 0;

            //通道值单位Watt(W)
            channels[(int)ChannelTag.PowerProtectLevel].unit = "W";
            //通道值单位Volt(V)
            channels[(int)ChannelTag.CVInnerResistance].unit = "V";

            channels[(int)ChannelTag.PowerProtectEnable].max = 1;
            channels[(int)ChannelTag.PowerProtectEnable].type = (int)RecordDataType.Bool;
            channels[(int)ChannelTag.PowerProtectEnable].decimalPoint = 0;

            channels[(int)ChannelTag.SenseState].max = 1;
            channels[(int)ChannelTag.SenseState].type = (int)RecordDataType.Bool;
            channels[(int)ChannelTag.SenseState].decimalPoint = 0;

            //通道值单位Ampere(A)
            channels[(int)ChannelTag.MeasCurrent].unit = "A";
            //通道值单位Volt(V)
            channels[(int)ChannelTag.MeasVoltage].unit = "V";
            //通道值单位Watt(W)
            channels[(int)ChannelTag.MeasPower].unit = "W";
            //通道值单位AH
            channels[(int)ChannelTag.AHour].unit = "AH";
            //通道值单位WH
            channels[(int)ChannelTag.WHour].unit = "WH";

            // Reset actions are typed Bool, but ReadValue always reports 0 for them, and any
            // written value just triggers the reset.
            channels[(int)ChannelTag.AHourReset].type = (int)RecordDataType.Bool;
            channels[(int)ChannelTag.AHourReset].decimalPoint = 0;

            channels[(int)ChannelTag.WHourReset].type = (int)RecordDataType.Bool;
            channels[(int)ChannelTag.WHourReset].decimalPoint = 0;

            //设定通道类型
            for (int i = 0; i < (int)ChannelTag.ChannelCount; i++)
            {
                // This edits the list element in place. The earlier channels[...].max assignments
                // compile only because ChannelInfo is a reference type, so the change made through
                // chInfo sticks.
                ChannelInfo chInfo = channels[i];
                if (TagHandlerDict.TryGetValue((ChannelTag)i, out TagHandleInfo tagHandleInfo))
                {
                    if (tagHandleInfo.CanWrite)
                    {
                        // ORs in the highest bit for every tag marked writable, which covers all
                        // tags except the five measurement readbacks. The low bits still hold the
                        // value type chosen above.
                        chInfo.type = (int)(chInfo.type | 0x80000000);
                    }
                }
            }
            return true;
        }


        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            //初值
            bool ret = false;
            // The timestamp is taken before any query, so it marks the start of the read pass
            // rather than when each value arrived.
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            ret = true;
            // Reads tags in enum order, one request and reply per tag. The first failed read stops
            // the pass and returns false, and dataDict keeps only the values read before it.
            for (int i = 0; i < (int)ChannelTag.ChannelCount; i++)
            {
                if (TagHandlerDict.TryGetValue((ChannelTag)i, out TagHandleInfo tagHandleInfo))
                {
                    if (ReadValue(comm, tagHandleInfo, out double val))
                    {
                        // Each channel carries a single-value list, since one query yields one
                        // sample.
                        dataDict.Add(i, new List<double> { val });
                    }
                    else
                    {
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }

        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            

            // Forces the transport type to TCP client whatever the caller passed, then keeps param
            // and channels in the inherited fields.
            param.CommType = CommType.TcpClient;
            _commParam = param;
            _channels = channels;
            

            return true;
        }


        /// <summary>
        /// Writes pairs in the dictionary's enumeration order. Keys with no tag and read-only tags
        /// are skipped without counting. The first failed write stops the loop, so the returned
        /// count covers only writes sent before it.
        /// </summary>
        public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            int writtenCount = 0;
            foreach (KeyValuePair<int, double> pair in dataDict)
            {
                ChannelTag channelTag = (ChannelTag)pair.Key;
                if (TagHandlerDict.TryGetValue(channelTag, out TagHandleInfo tagHandleInfo))
                {
                    if (tagHandleInfo != null && tagHandleInfo.CanWrite)    //数值可以写入
                    {
                        if (WriteValue(comm, tagHandleInfo, pair.Value))
                        {
                            writtenCount++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            return writtenCount;
        }
        /// <summary>
        /// Queries the instrument identity with "*IDN?". The reply must contain a fixed marker
        /// string and match "IT6" followed by three digits and "C". Only then is remote mode
        /// requested, and every failure path logs and returns false.
        /// </summary>
        private bool Login(IComm comm)
        {
            string cmd = "*IDN?";
            string dataValue = "";
            bool ret = SendOneLineString(comm, cmd);
            if (ret)
            {
                ret = RecvOneLineString(comm, out dataValue);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Info, $"device response: {dataValue}." );
                // Regex.IsMatch searches anywhere in the reply, so the model code may sit inside a
                // longer comma-separated identity string.
                string regexString = @"IT6\d{3}C";
                if (ret && dataValue.Contains("ITECH") && Regex.IsMatch(dataValue, regexString))
                {
                    //设置本地使设备为远程模式，这样可以禁用设备本地功能
                    cmd = "SYST:REM";
                    ret = SendOneLineString(comm, cmd);
                    if (ret)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Info, "Succeed to connect device.");
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to set system remote.");
                    }
                }
                else
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to match device info.");
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to get device info.");
            }
            return ret;
        }

        /// <summary>
        /// Undoes the remote-mode request made in Login, handing control back to the front panel.
        /// </summary>
        private bool Logout(IComm comm)
        {
            //设置设使设备恢复面板控制
            string cmd = "SYST:LOC";
            return SendOneLineString(comm, cmd);
        }


        /// <summary>
        /// Selects fixed function mode on every successful connect, so any earlier mode setting on
        /// the device is replaced. A failure is logged but not returned.
        /// </summary>
        private void InitDeviceMode(IComm comm)
        {
            string cmd = "FUNC:MODE FIX";
            bool ret = SendOneLineString(comm, cmd);
            if (ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Info, "Succeed init device.");
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Info, "Failed init device.");
            }
        }


        /// <summary>
        /// 发送单行的命令用发的方法
        /// </summary>
        /// <param name="comm">通讯项</param>
        /// <param name="command">编程的命令行指令</param>
        /// <returns></returns>
        private bool SendOneLineString(IComm comm, string command)
        {
            // Each command is terminated by a single line feed, the same byte RecvOneLineString
            // uses as the reply end mark.
            return comm.SendString(command + "\n");
        }

        /// <summary>
        /// 接收单行的字符用发的方法
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="dataValue"></param>
        /// <returns></returns>
        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            // Receives up to the line-feed end mark, passing headTrimBytes so leading NUL, LF and
            // CR bytes are skipped.
            bool ret = comm.RecvString(out dataValue, new byte[] { endMark }, headTrimBytes);
            if (ret && dataValue != null)
            {
                //去除末尾的回车换行字符
                dataValue = dataValue.Substring(0, dataValue.IndexOf('\n')).Trim(trimChars);
            }
            return ret;
        }

        /// <summary>
        /// 发送命令并接收服务器返回值
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="command"></param>
        /// <param name="dataValue"></param>
        /// <returns></returns>
        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            // The reply is only awaited when the send succeeded. Otherwise dataValue stays empty
            // and false is returned.
            dataValue = "";
            bool ret = SendOneLineString(comm, command);
            if (ret)
            {
                ret = RecvOneLineString(comm, out dataValue);
            }
            return ret;
        }
       

        /// <summary>
        /// 读取属性值
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="tagHandleInfo"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private bool ReadValue(IComm comm, TagHandleInfo tagHandleInfo, out double val)
        {
            // Any exception during the exchange or conversion is logged and turned into a false
            // return, so ReadData sees a failed read rather than an exception.
            bool ret = false;
            val = 0.0;
            try
            {
                // Action tags such as the hour-counter resets have no query form, so they skip the
                // device and report 0.
                if (!tagHandleInfo.IsAction)    //非动作指令可以读返回值
                {
                    string cmd = tagHandleInfo.CommandLine + "?";
                    ret = SendAndRecv(comm, cmd, out string resp);
                    if (ret)
                    {
                        if (tagHandleInfo.ValueType == TagValueType.Number)
                        {
                            // The parse uses the invariant culture, so a reply of "1.500" reads
                            // as 1.5 whatever the host culture. A failed parse makes the
                            // whole ReadData pass fail.
                            ret = double.TryParse(resp, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val);
                        }
                        else if (tagHandleInfo.ValueType == TagValueType.String)
                        {
                            //保留返回值中的大写字母字符
                            resp = new string(resp.Where(c => char.IsUpper(c)).ToArray());
                            ret = (tagHandleInfo.StringValueTransDict != null && tagHandleInfo.StringValueTransDict.ContainsKey(resp));
                            if (ret)
                            {
                                val = tagHandleInfo.StringValueTransDict[resp];
                            }
                        }
                        else if (tagHandleInfo.ValueType == TagValueType.Bool)
                        {
                            // The comparison is exact and case-sensitive, so "on" or "1.0" falls
                            // through to the error branch and fails the read.
                            if (resp == "1" || resp == "ON")
                            {
                                val = 1;
                            }
                            else if (resp == "0" || resp == "OFF")
                            {
                                val = 0;
                            }
                            else
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.SuccessAudit, $"Unexpect bool value: {resp}, command: {cmd}.");
                                ret = false;
                            }
                        }
                    }
                }
                else
                {
                    val = 0;        //动作读指令的回应恒为0
                    ret = true;
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// 写入属性值，仅支持数字型和字符串型
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="tagHandleInfo"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private bool WriteValue(IComm comm, TagHandleInfo tagHandleInfo, double val)
        {
            bool ret = false;
            string cmd = "";
            // Action tags ignore val and send the bare header. Other tags send the header, a space
            // and the value, as in "CURR 1.5".
            if (!tagHandleInfo.IsAction)    //非动作指令
            {
                if (tagHandleInfo.ValueType == TagValueType.Number)
                {
                    // The double is formatted with the invariant culture, so 1.5 is sent as
                    // "1.5" whatever the host culture.
                    cmd = String.Format(CultureInfo.InvariantCulture, "{0} {1}", tagHandleInfo.CommandLine, val);
                }
                else if (tagHandleInfo.ValueType == TagValueType.Bool)
                {
                    // Any nonzero value is sent as 1. For example, 0.3 on OutputState sends "OUTP
                    // 1".
                    cmd = string.Format("{0} {1}", tagHandleInfo.CommandLine, val == 0 ? 0 : 1);

                }
                else if (tagHandleInfo.ValueType == TagValueType.String)
                {
                    // Math.Round uses banker's rounding by default, so 1.6 becomes 2 but 2.5
                    // becomes 2 as well. For Mode, 1.6 selects "CURR" and sends "FUNC CURR".
                    int intVal = (int)Math.Round(val);
                    string strVal = "";
                    bool hasStrVal = false;
                    // Reverse lookup from integer to keyword. The loop does not stop at a match,
                    // so if two keywords shared a value the last one enumerated would be sent.
                    foreach (KeyValuePair<string, int> pair in tagHandleInfo.StringValueTransDict)
                    {
                        if (pair.Value == intVal)
                        {
                            strVal = pair.Key;
                            hasStrVal = true;
                        }
                    }
                    if (hasStrVal)
                    {
                        cmd = string.Format("{0} {1}", tagHandleInfo.CommandLine, strVal);
                    }
                    else
                    {
                        // With no matching keyword, cmd stays empty, nothing is sent and false is
                        // returned, which stops WriteData.
                        LogWriter.Instance.WriteToLog(EventLogEntryType.SuccessAudit, $"Unsupport int value: {intVal}, command: {tagHandleInfo.CommandLine}.");
                    }
                }
            }
            else
            {
                cmd = tagHandleInfo.CommandLine;
            }
            // An empty cmd arises only from an unmatched keyword value. In that case the method
            // returns false without contacting the device.
            if (!string.IsNullOrEmpty(cmd))
            {
                ret = SendOneLineString(comm, cmd);
            }
            return ret;
        }

    }
}

/*
 * Drives a programmable DC electronic load over a line-based text protocol. Each command is sent
 * as ASCII text ending in CR LF, and each query reads back one reply line that ends in LF. A table
 * keyed by ChannelTag gives every channel its command stem and tells ReadValue how to parse the
 * reply, so ReadData, the typed getters and the setters all build commands from the same stems.
 * Connect checks the identity reply and only then stores the comm object in _comm, which the typed
 * getters and setters need; Disconnect clears it again. Queries add "?" to a stem, and settings
 * add a space and a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

using MelviRix.Data.Core;
using MelviRix.DriverEx;
using MelviRix.Log;

namespace MelviRix.Driver.AinuoLoad
{
    /// <summary>
    /// Ainuo公司2360xE、2360xE-Plus系列可编程直流电子负载驱动
    /// </summary>
    public class AN23600E : DeviceCommBase, IDevDCLoad, IDevCommon
    {
        // 2018-10-17 add：
        // 2360xE-Plus电子负载增加了上升速率/斜率增益（ RISE ）和下降速率/斜率增益（ FALL ）参数


        /// <summary>
        /// 映射通道信息
        /// </summary>
        enum ChannelTag
        {
            /// <summary>
            /// Enum order fixes the channel numbers: Mode is 0 and each later tag is one higher, up
            /// to CPSetFall at 15. ReadChannelInfo uses these numbers as ChannelInfo.no and
            /// ReadData uses them as dictionary keys, so inserting or reordering tags renumbers
            /// every channel.
            /// </summary>
            Mode,
            LoadState,
            MeasCurrent,
            MeasVoltage,
            MeasPower,
            CCSetCurrent,
            CCSetRise,
            CCSetFall,
            CRSetResistance,
            CRSetRise,
            CRSetFall,
            CVSetVoltage,
            CVSetCurrentLimit,
            CPSetPower,
            CPSetRise,
            CPSetFall,
            /// <summary>
            /// ChannelCount equals the number of real tags (16) and bounds the channel loops; it
            /// has no entry in TagHandlerDict.
            /// </summary>
            ChannelCount,
        };

        /// <summary>
        /// Selects how ReadValue turns a reply line into a double: Number parses the text, String
        /// maps it through a lookup table, and Bool accepts 1/ON or 0/OFF.
        /// </summary>
        enum TagValueType
        {
            String,
            Bool,
            Number,
        }

        /// <summary>
        /// Describes one channel: its command stem, its reply type, an optional name-to-number
        /// table for String replies, whether ReadChannelInfo marks it writable, and whether it is
        /// an action that ReadValue skips without querying.
        /// </summary>
        class TagHandleInfo
        {
            internal ChannelTag Tag { get; private set; }
            internal TagValueType ValueType { get; private set; }
            /// <summary>
            /// Read only for String tags; when it is null, ReadValue can match nothing and the read
            /// fails.
            /// </summary>
            internal Dictionary<string, int> StringValueTransDict { get; private set; }
            internal bool CanWrite { get; private set; }
            /// <summary>
            /// Stem without "?" or argument; ReadValue appends "?" and the setters append a space
            /// and the value.
            /// </summary>
            internal string CommandLine { get; private set; }
            /// <summary>
            /// When true, ReadValue reports success with value 0 and sends nothing to the device.
            /// </summary>
            internal bool IsAction { get; private set; }
            internal TagHandleInfo(ChannelTag tag, TagValueType valueType, Dictionary<string, int> stringValueTransDict,
                bool canWrite, string commandLine, bool isAction = false)
            {
                Tag = tag;
                ValueType = valueType;
                StringValueTransDict = stringValueTransDict;
                CanWrite = canWrite;
                CommandLine = commandLine;
                IsAction = isAction;
            }
        }

        /// <summary>
        /// Capacity of _recvBuffer, into which every reply line is received.
        /// </summary>
        const int _bufSize = 20480;

        // 由 驱动上层 传递的 通讯对象
        IComm _comm;
        // 映射通道信息
        readonly Dictionary<ChannelTag, TagHandleInfo> TagHandlerDict = new Dictionary<ChannelTag, TagHandleInfo>()
        {
            {ChannelTag.Mode, new TagHandleInfo(ChannelTag.Mode, TagValueType.String, ModeDefDict, false, "MODE")},
            {ChannelTag.LoadState, new TagHandleInfo(ChannelTag.LoadState, TagValueType.Bool, null, false, "LOAD")},

            {ChannelTag.MeasCurrent, new TagHandleInfo(ChannelTag.MeasCurrent, TagValueType.Number, null, false, "MEAS:CURR")},
            {ChannelTag.MeasVoltage, new TagHandleInfo(ChannelTag.MeasVoltage, TagValueType.Number, null, false, "MEAS:VOLT")},
            {ChannelTag.MeasPower, new TagHandleInfo(ChannelTag.MeasPower, TagValueType.Number, null, false, "MEAS:POW")},

            {ChannelTag.CCSetCurrent, new TagHandleInfo(ChannelTag.CCSetCurrent, TagValueType.Number, null, false, "CURR:STAT:L1")},
            {ChannelTag.CCSetRise, new TagHandleInfo(ChannelTag.CCSetRise, TagValueType.Number, null, false, "CURR:STAT:RISE")},
            {ChannelTag.CCSetFall, new TagHandleInfo(ChannelTag.CCSetFall, TagValueType.Number, null, false, "CURR:STAT:FALL")},

            {ChannelTag.CRSetResistance, new TagHandleInfo(ChannelTag.CRSetResistance, TagValueType.Number, null, false, "RES:STAT:L1")},
            {ChannelTag.CRSetRise, new TagHandleInfo(ChannelTag.CRSetRise, TagValueType.Number, null, false, "RES:STAT:RISE")},
            {ChannelTag.CRSetFall, new TagHandleInfo(ChannelTag.CRSetFall, TagValueType.Number, null, false, "RES:STAT:FALL")},

            {ChannelTag.CVSetVoltage, new TagHandleInfo(ChannelTag.CVSetVoltage, TagValueType.Number, null, false, "VOLT:STAT:L1")},
            {ChannelTag.CVSetCurrentLimit, new TagHandleInfo(ChannelTag.CVSetCurrentLimit, TagValueType.Number, null, false, "VOLT:STAT:ILIM")},

            {ChannelTag.CPSetPower, new TagHandleInfo(ChannelTag.CPSetPower, TagValueType.Number, null, false, "POW:STAT:L1")},
            {ChannelTag.CPSetRise, new TagHandleInfo(ChannelTag.CPSetRise, TagValueType.Number, null, false, "POW:STAT:RISE")},
            {ChannelTag.CPSetFall, new TagHandleInfo(ChannelTag.CPSetFall, TagValueType.Number, null, false, "POW:STAT:FALL")},
        };

        //通讯接受缓冲
        private byte[] _recvBuffer = new byte[_bufSize];
        //通讯操作超时设置
        private int _timeout = 3000;

        /// <summary>
        /// 链接设备
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="reconnect">自动重连设置,此功能暂时不用实现</param>
        /// <returns></returns>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            // If Open fails, nothing else runs and _comm is left as it was.
            bool ret = comm.Open();
            if (ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect device.");

                // 匹配设备类型
                string idn = "*IDN?";
                string idnInfo = "";
                // The identity query doubles as a model check: the reply must contain the expected
                // maker-and-series text before the comm object is accepted.
                ret = SendAndRecvOneLine(comm, idn, out idnInfo, _timeout);
                if (ret && idnInfo.Contains("Ainuo,2360"))
                {
                    // _comm is set only after a matching identity reply, so after a failed first
                    // connect the getters and setters keep returning false.
                    _comm = comm;
                    // The matched text contains a comma, so Split yields at least two fields and
                    // indexes 0 and 1 stay in range; they hold the maker and model.
                    string[] tempArr = idnInfo.Split(new char[] { ',' });
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                        string.Format("Succeed to connect {0}, {1}.", tempArr[0], tempArr[1]));
                }
                else
                {
                    // A reply that arrived but did not match still makes Connect fail.
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        string.Format("Failed to connect or match Ainuo 2360xE device info. Response:{0}", idnInfo));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }
            return ret;
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        public override bool Disconnect(IComm comm)
        {
            // Closes the comm that was passed in, which need not be _comm; _comm is cleared and
            // true is returned whatever Close did.
            comm.Close();

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                "Succeed to disconnect Ainuo 2360xE device.");
            _comm = null;
            return true;
        }

        /// <summary>
        /// 向设备发送指令并获取设备操作返回数据
        /// 指令属性说明：
        /// Command指令与Query指令 : 通过指令末尾的‘？’来进行区分, Command指令是指需要修改设备设置的指令,
        /// Query指令是指只返回信息的指令,不修改设备设置,如查询设备的名称,当前设定值,当前测量到的电压电流值。
        /// </summary>
        /// <param name="command"></param>
        /// <param name="recvMessage"></param>
        /// <returns></returns>
        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            // Set first so the out parameter is defined even when no connection is stored.
            recvMessage = "";
            if (_comm == null)
                return false;

            // Waits for one reply line, so this suits query commands; commands that produce no
            // reply go through ExecuteOnDevice.
            bool ret = SendAndRecvOneLine(_comm, command, out recvMessage, _timeout);
            return ret;
        }

        /// <summary>
        /// 向设备发送指令,此命令不具有设备返回信息值
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public bool ExecuteOnDevice(string command)
        {
            if (_comm == null)
                return false;

            // Only sends, so a true result means Send succeeded; any error reported by the device
            // is not read here.
            bool ret = SendOneLine(_comm, command);
            return ret;
        }

        /// <summary>
        /// 获取驱动信息
        /// </summary>
        /// <param name="devTypes"></param>
        /// <param name="portNos"></param>
        /// <param name="configUrl"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // Fixed registration data; nothing is read from the device.
            devTypes = new string[] {"Ainuo-AN23600E"};
            portNos = new ushort[] {2101};
            // A format template with one placeholder for the caller to fill in.
            configUrl = "http://{0}";
            id = 0x9C86;

            return true;
        }

        /// <summary>
        /// 获取电流带载电流值
        /// </summary>
        /// <param name="current"></param>
        /// <returns></returns>
        public bool GetLoadCurrent(out double current)
        {
            current = 0;
            if (_comm == null)
                return false;

            // Reads back the CC setpoint (CURR:STAT:L1?), not the measured current, which is the
            // MeasCurrent channel.
            bool ret = ReadValue(_comm, TagHandlerDict[ChannelTag.CCSetCurrent], out current);
            return ret;
        }

        /// <summary>
        /// //获取电压带载时的电流限制
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public bool GetLoadCurrentLimit(out double min, out double max)
        {
            min = 0;
            max = 0;
            if (_comm == null)
                return false;

            // Only the upper limit is read back, via VOLT:STAT:ILIM?; min stays 0.
            bool ret = ReadValue(_comm, TagHandlerDict[ChannelTag.CVSetCurrentLimit], out max);
            return ret;
        }

        /// <summary>
        /// 获取功率带载时的功率值
        /// </summary>
        /// <param name="power"></param>
        /// <returns></returns>
        public bool GetLoadPower(out double power)
        {
            power = 0;
            if (_comm == null)
                return false;

            // Reads back the CP setpoint (POW:STAT:L1?), not the measured power.
            bool ret = ReadValue(_comm, TagHandlerDict[ChannelTag.CPSetPower], out power);
            return ret;
        }

        /// <summary>
        /// 获取电阻带载状态下时的电阻值
        /// </summary>
        /// <param name="resistance"></param>
        /// <returns></returns>
        public bool GetLoadResistance(out double resistance)
        {
            resistance = 0;
            if (_comm == null)
                return false;

            // Reads back the CR setpoint (RES:STAT:L1?).
            bool ret = ReadValue(_comm, TagHandlerDict[ChannelTag.CRSetResistance], out resistance);
            return ret;
        }

        /// <summary>
        /// 获取DC负载状态
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool GetLoadStatus(out StatusMode status)
        {
            status = StatusMode.Stop;
            if (_comm == null)
                return false;

            bool ret = false;
            double value = 0;
            // The LOAD? reply goes through the Bool branch of ReadValue, so value is 0 or 1 and
            // only 1 gives Start. A reply in neither form fails the read and returns false with
            // status Stop.
            if (ReadValue(_comm, TagHandlerDict[ChannelTag.LoadState], out value))
            {
                if ((int)value == 1)
                {
                    status = StatusMode.Start;
                }
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// 获取电压带载时的电压值
        /// </summary>
        /// <param name="voltage"></param>
        /// <returns></returns>
        public bool GetLoadVoltage(out double voltage)
        {
            voltage = 0;
            if (_comm == null)
                return false;

            // Reads back the CV setpoint (VOLT:STAT:L1?), not the measured voltage.
            bool ret = ReadValue(_comm, TagHandlerDict[ChannelTag.CVSetVoltage], out voltage);
            return ret;
        }

        /// <summary>
        /// 获取工作电压限制值
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public bool GetLoadVoltageLimit(out double min, out double max)
        {
            // No voltage-limit command exists in the table, so this always returns false after
            // logging a warning.
            min = 0;
            max = 0;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Ainuo AN23600E 不支持 GetLoadVoltageLimit 功能！");
            return false;
        }

        /// <summary>
        /// 获取DC负载工作模式
        /// </summary>
        /// <param name="output"></param>
        /// <returns></returns>
        public bool GetLoadWorkMode(out LoadWorkMode output)
        {
            bool ret = false;
            output = LoadWorkMode.NULL;
            double loadMode = 0;
            // ReadValue turns the MODE? reply into a ModeDefDict number; for example, "CVH" gives
            // 6, which the chain below maps to ConstantVoltage.
            if (_comm != null && ReadValue(_comm, TagHandlerDict[ChannelTag.Mode], out loadMode))
            {
                int tempMode = (int)loadMode;
                // The low, medium and high range variants of one mode all map to the same
                // LoadWorkMode.
                if (tempMode == ModeDefDict["CCL"] || tempMode == ModeDefDict["CCM"] || tempMode == ModeDefDict["CCH"])
                {
                    output = LoadWorkMode.ConstantCurrent;
                }
                else if (tempMode == ModeDefDict["CVL"] || tempMode == ModeDefDict["CVM"] || tempMode == ModeDefDict["CVH"])
                {
                    output = LoadWorkMode.ConstantVoltage;
                }
                else if (tempMode == ModeDefDict["CPL"] || tempMode == ModeDefDict["CPM"] || tempMode == ModeDefDict["CPH"])
                {
                    output = LoadWorkMode.ConstantPower;
                }
                else if (tempMode == ModeDefDict["CRL"] || tempMode == ModeDefDict["CRM"] || tempMode == ModeDefDict["CRH"])
                {
                    output = LoadWorkMode.Resistance;
                }

                // True whenever the read succeeded, even if no branch matched: modes 13 to 27 (for
                // example BATL, 16) return true with output NULL.
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// 读取基础信息：序列号，采样频率等
        /// </summary>
        /// <param name="comm">通讯对象</param>
        /// <param name="serialNo">序列号对象</param>
        /// <param name="interval">总数据周期</param>
        /// <param name="fifoMode">Fifo参数：是或否</param>
        /// <param name="timeCalib">时间标定: 是否被支持；如支持，启用或禁用</param>
        /// <returns></returns>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // interval is fixed at 1000 ms and fifoMode and timeCalib stay false; only serialNo
            // comes from the device.
            interval = new TimeSpan(0, 0, 0, 0, 1000);
            fifoMode = false;
            timeCalib = false;

            // 匹配设备类型
            string idn = "*IDN?";
            string idnInfo = "";
            // Uses the comm passed in rather than _comm, so it works whether or not Connect has
            // stored one.
            bool ret = SendAndRecvOneLine(comm, idn, out idnInfo, _timeout);
            if (ret)
            {
                string[] tempArr = idnInfo.Split(new char[] { ',' });
                // Needs at least three comma-separated fields. The maker is compared in upper
                // case, the model must start with the series prefix, and the third field becomes
                // serialNo; for a maker,model,serial,firmware reply that is the serial.
                if (tempArr.Length > 2 && tempArr[0].ToUpper() == "AINUO" && tempArr[1].StartsWith("2360"))
                {
                    serialNo = tempArr[2];
                }
                else
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        string.Format("Device type is error in AN23600E.ReadBasicInfo. Ret:{0}", idnInfo));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    "Send *IDN? command error in AN23600E.ReadBasicInfo.");
            }
            return ret;
        }

        /// <summary>
        /// 读取设备通道信息
        /// 设备的通道信息用名为ChannelTag的枚举,必须从0开始；
        /// 通道配置类中必须先初始化16个通道包括未使用的通道;
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="channels"></param>
        /// <returns></returns>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // Builds one ChannelInfo per tag, numbered 0 to 15, with defaults of 3 decimals, range
            // 0 to 100, no unit and type 0x104. The statements below override single fields by
            // indexing with the same enum values.
            channels = new List<ChannelInfo>();
            for (int ch = 0; ch < (int)ChannelTag.ChannelCount; ch++)
            {
                var chInfo = new ChannelInfo()
                {
                    no = ch,
                    tagNo = ((ChannelTag)ch).ToString(),
                    tagComment = ((ChannelTag)ch).ToString(),
                    decimalPoint = 3,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = (0x100 | 0x04),
                };
                channels.Add(chInfo);
            }

            // 0 状态类
            channels[(int)ChannelTag.Mode].max = 28;
            // Mode and LoadState hold whole-number codes (ModeDefDict numbers, 0/1), so they get
            // zero decimals and their own type value.
            channels[(int)ChannelTag.Mode].type = 0x02;
            channels[(int)ChannelTag.Mode].decimalPoint = 0;

            channels[(int)ChannelTag.LoadState].max = 2;
            channels[(int)ChannelTag.LoadState].type = 0x02;
            channels[(int)ChannelTag.LoadState].decimalPoint = 0;

            // 1 测量类
            channels[(int)ChannelTag.MeasCurrent].unit = "A";
            channels[(int)ChannelTag.MeasVoltage].unit = "V";
            channels[(int)ChannelTag.MeasPower].unit = "W";

            // 2 恒流类
            channels[(int)ChannelTag.CCSetCurrent].unit = "A";
            // The rise and fall rates of CC, CR and CP all use A/μs.
            channels[(int)ChannelTag.CCSetRise].unit = "A/μs";
            channels[(int)ChannelTag.CCSetFall].unit = "A/μs";

            // 3 恒阻类
            channels[(int)ChannelTag.CRSetResistance].unit = "Ω";
            channels[(int)ChannelTag.CRSetRise].unit = "A/μs";
            channels[(int)ChannelTag.CRSetFall].unit = "A/μs";

            // 4 恒压类
            channels[(int)ChannelTag.CVSetVoltage].unit = "V";
            channels[(int)ChannelTag.CVSetCurrentLimit].unit = "A";

            // 5 恒功率类
            channels[(int)ChannelTag.CPSetPower].unit = "W";
            channels[(int)ChannelTag.CPSetRise].unit = "A/μs";
            channels[(int)ChannelTag.CPSetFall].unit = "A/μs";

            //添加可写的标志
            for (int i = 0; i < (int)ChannelTag.ChannelCount; i++)
            {
                ChannelInfo chInfo = channels[i];
                // Only entries whose table record has CanWrite get the top bit; unchecked is
                // needed because 0x80000000 exceeds int.MaxValue as a constant.
                if (TagHandlerDict.TryGetValue((ChannelTag)i, out TagHandleInfo tagHandleInfo) && tagHandleInfo.CanWrite)
                {
                    //可写标志
                    chInfo.type |= unchecked((int)0x80000000);
                }
            }

            // Always returns true; the comm argument is not used.
            return true;
        }

        /// <summary>
        /// 逐个查询各通道的当前值
        /// </summary>
        /// <param name="dataTime">数据时间</param>
        /// <param name="dataDict">通道数据, [key]是ChannelInfo中定义的tag, [value]是一个double数组, 对应一个周期内的多个数据</param>
        /// <param name="configChanged">配置变化（未实现）</param>
        /// <param name="sessionChanged">数据周期时间改变（未实现）</param>
        /// <returns></returns>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict,
            out bool configChanged, out bool sessionChanged)
        {
            bool ret = false;
            // Taken before any query, so it marks the start of the sweep rather than when each
            // value arrived.
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            ret = true;
            // Queries the tags in enum order, one round trip each; every list holds a single
            // value, so one sweep gives one sample per channel.
            for (int i = 0; i < (int)ChannelTag.ChannelCount; i++)
            {
                TagHandleInfo tempInfo;
                if (TagHandlerDict.TryGetValue((ChannelTag)i, out tempInfo))
                {
                    double tempVal;
                    if (ReadValue(comm, tempInfo, out tempVal))
                    {
                        dataDict.Add(i, new List<double>() {tempVal});
                    }
                    else
                    {
                        // The first failed read ends the sweep: dataDict keeps the values read so
                        // far, later channels are absent, and the method returns false.
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 设置电流带载电流
        /// </summary>
        /// <param name="current"></param>
        /// <returns></returns>
        public bool SetLoadCurrent(double current)
        {
            // Setters build "stem value" with four decimals in invariant culture so the separator
            // is always a dot; for example, 2.5 becomes "CURR:STAT:L1 2.5000".
            string command = string.Format("{0} {1}", TagHandlerDict[ChannelTag.CCSetCurrent].CommandLine,
                current.ToString("F4", CultureInfo.InvariantCulture));
            // The && skips sending when no connection is stored; true means the send succeeded,
            // not that the device accepted the value.
            bool ret = _comm != null && SendOneLine(_comm, command);
            return ret;
        }

        /// <summary>
        /// 设置电压带载时的电流限制
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public bool SetLoadCurrentLimit(double min, double max)
        {
            // Only max goes into the command; min is not sent.
            string command = string.Format("{0} {1}", TagHandlerDict[ChannelTag.CVSetCurrentLimit].CommandLine,
                max.ToString("F4", CultureInfo.InvariantCulture));
            bool ret = _comm != null && SendOneLine(_comm, command);
            return ret;
        }

        /// <summary>
        /// 设置功率带载时的功率值
        /// </summary>
        /// <param name="power"></param>
        /// <returns></returns>
        public bool SetLoadPower(double power)
        {
            string command = string.Format("{0} {1}", TagHandlerDict[ChannelTag.CPSetPower].CommandLine,
                power.ToString("F4", CultureInfo.InvariantCulture));
            bool ret = _comm != null && SendOneLine(_comm, command);
            return ret;
        }

        /// <summary>
        /// 设置电阻带载状态下时的电阻值
        /// </summary>
        /// <param name="resistance"></param>
        /// <returns></returns>
        public bool SetLoadResistance(double resistance)
        {
            string command = string.Format("{0} {1}", TagHandlerDict[ChannelTag.CRSetResistance].CommandLine,
                resistance.ToString("F4", CultureInfo.InvariantCulture));
            bool ret = _comm != null && SendOneLine(_comm, command);
            return ret;
        }

        /// <summary>
        /// 启动或停止DC负载
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool SetLoadStatus(StatusMode status)
        {
            // Start sends "LOAD 1"; any other status sends "LOAD 0".
            string command = string.Format("{0} {1}", TagHandlerDict[ChannelTag.LoadState].CommandLine, 
                (status == StatusMode.Start)?1:0);
            bool ret = _comm != null && SendOneLine(_comm, command);
            return ret;
        }

        /// <summary>
        /// 设置电压带载时的电压值
        /// </summary>
        /// <param name="voltage">单位:V</param>
        /// <returns></returns>
        public bool SetLoadVoltage(double voltage)
        {
            string command = string.Format("{0} {1}", TagHandlerDict[ChannelTag.CVSetVoltage].CommandLine,
                voltage.ToString("F4", CultureInfo.InvariantCulture));
            bool ret = _comm != null && SendOneLine(_comm, command);
            return ret;
        }
        
        /// <summary>
        /// 设置工作电压限制值
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public bool SetLoadVoltageLimit(double min, double max)
        {
            // Always fails with a warning and sends nothing.
            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Ainuo AN23600E 不支持 GetLoadVoltageLimit 功能！");
            return false;
        }

        /// <summary>
        /// 设置电子负载工作模式
        /// </summary>
        /// <param name="output"></param>
        /// <returns></returns>
        public bool SetLoadWorkMode(LoadWorkMode output)
        {
            // Each mode selects its high-range variant; for example, ConstantVoltage sends "MODE
            // CVH". GetLoadWorkMode maps every range variant back to the same LoadWorkMode.
            string modeStr ="";
            switch (output)
            {
                case LoadWorkMode.ConstantCurrent:
                    modeStr = "CCH";
                    break;
                case LoadWorkMode.ConstantVoltage:
                    modeStr = "CVH";
                    break;
                case LoadWorkMode.ConstantPower:
                    modeStr = "CPH";
                    break;
                case LoadWorkMode.Resistance:
                    modeStr = "CRH";
                    break;
            }
            string command = string.Format("{0} {1}", TagHandlerDict[ChannelTag.Mode].CommandLine, modeStr);
            bool ret = _comm != null && SendOneLine(_comm, command);
            return ret;
        }


        /// <summary>
        /// Maps mode names to the numbers that ReadValue returns for MODE?, from 1 to 27 with no 0.
        /// The keys contain only upper-case letters because ReadValue keeps only those characters
        /// of the reply before the lookup.
        /// </summary>
        private static readonly Dictionary<string, int> ModeDefDict = new Dictionary<string, int>
        {
            { "CCL", 1 },
            { "CCM", 2 },
            { "CCH", 3 },
            { "CVL", 4 },
            { "CVM", 5 },
            { "CVH", 6 },
            { "CRL", 7 },
            { "CRM", 8 },
            { "CRH", 9 },
            { "CPL", 10 },
            { "CPM", 11 },
            { "CPH", 12 },
            { "CCDL", 13 },
            { "CCDM", 14 },
            { "CCDH", 15 },
            { "BATL", 16 },
            { "BATM", 17 },
            { "BATH", 18 },
            { "OCPL", 19 },
            { "OCPM", 20 },
            { "OCPH", 21 },
            { "LEDL", 22 },
            { "LEDM", 23 },
            { "LEDH", 24 },
            { "SHORTL", 25 },
            { "SHORTM", 26 },
            { "SHORTH", 27 },
        };


        /// <summary>
        /// Reads up to an LF byte into the shared _recvBuffer. Replies of two bytes or fewer give
        /// an empty string, while longer ones lose their last two characters, the CR LF; for
        /// example, "1\r\n" becomes "1". Either way the result of Receive is returned.
        /// </summary>
        private bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            int respLen = 0;
            bool ret = comm.Receive(_recvBuffer, ref respLen, timeout, new byte[] { (byte)'\n' });
            if (ret && respLen > 2)
            {
                //移除结束码
                response = Encoding.UTF8.GetString(_recvBuffer, 0, respLen);
                response = response.Substring(0, response.Length - 2);
                return ret;
            }
            response = "";
            return ret;
        }

        private bool SendOneLine(IComm comm, string command)
        {
            // CR LF is added here, so callers pass bare commands; ASCII encoding does not carry
            // non-ASCII characters through as given.
            command += "\r\n";
            byte[] cmdBuf = Encoding.ASCII.GetBytes(command);
            return comm.Send(cmdBuf, cmdBuf.Length);
        }

        /// <summary>
        /// If the send fails, no read is attempted and response stays empty.
        /// </summary>
        private bool SendAndRecvOneLine(IComm comm, string command, out string response, int timeout)
        {
            response = "";
            command += "\r\n";
            byte[] cmdBuf = Encoding.ASCII.GetBytes(command);
            bool ret = comm.Send(cmdBuf, cmdBuf.Length);
            if (ret)
            {
                ret = ReceiveLine(comm, out response, timeout);
            }
            return ret;
        }


        /// <summary>
        /// Shared by the typed getters and ReadData: it queries the stem plus "?" and converts the
        /// reply according to ValueType. Any exception is logged and reported as false.
        /// </summary>
        private bool ReadValue(IComm comm, TagHandleInfo tagHandleInfo, out double val)
        {
            bool ret = false;
            val = 0;
            try
            {
                if (!tagHandleInfo.IsAction)
                {
                    // 查询类指令
                    string sendcmd = tagHandleInfo.CommandLine + "?";
                    string recvResponse;
                    ret = SendAndRecvOneLine(comm, sendcmd, out recvResponse, _timeout);
                    if (ret)
                    {
                        if (tagHandleInfo.ValueType == TagValueType.Number)
                        {
                            // Accepts float and thousands-separator forms in invariant culture, so
                            // "1,234.5" gives 1234.5 and "1.2E+1" gives 12. An unparsable reply
                            // returns false with val 0.
                            ret = double.TryParse(recvResponse, NumberStyles.Float | NumberStyles.AllowThousands,
                                CultureInfo.InvariantCulture, out val);
                        }
                        else if (tagHandleInfo.ValueType == TagValueType.String)
                        {
                            // Keeps only upper-case letters, so spaces, lower-case letters and
                            // digits are dropped before the lookup; for example, " CCH " becomes
                            // "CCH" and yields 3.
                            recvResponse = new string(recvResponse.Where(c => char.IsUpper(c)).ToArray<char>());
                            ret = tagHandleInfo.StringValueTransDict != null &&
                                  tagHandleInfo.StringValueTransDict.ContainsKey(recvResponse);
                            if (ret)
                            {
                                val = tagHandleInfo.StringValueTransDict[recvResponse];
                            }
                        }
                        else if (tagHandleInfo.ValueType == TagValueType.Bool)
                        {
                            // Only the exact strings "1"/"ON" or "0"/"OFF" are accepted; any other
                            // reply is logged and fails.
                            if (recvResponse == "1" || recvResponse == "ON")
                            {
                                val = 1;
                            }
                            else if (recvResponse == "0" || recvResponse == "OFF")
                            {
                                val = 0;
                            }
                            else
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                                    string.Format("Unexpect bool value: {0}, command: {1}.", recvResponse, sendcmd));
                                ret = false;
                            }
                        }
                    }
                }
                else
                {
                    // 动作类指令
                    val = 0;
                    // Action tags cause no device traffic and always succeed with 0.
                    ret = true;
                }
            }
            catch (Exception err)
            {
                LogWriter.Instance.WriteToLog(err);
                ret = false;
            }
            return ret;
        }
    }
}

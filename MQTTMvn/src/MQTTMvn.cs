/*
 * Reads weather and solar sensor values that a device pushes over MQTT and hands them to the
 * acquisition framework as numbered channels. SetConfig stores the parameters. Connect builds an
 * M2Mqtt client, hooks the receive handler and subscribes to one topic. ReadChannelInfo both
 * describes the channels and seeds _valueDict with a NaN entry per key; the handler only updates
 * keys that already exist, so data is kept only after that call. ReadData, polled by the host,
 * turns the dictionary into channel-numbered values under the same lock the handler uses.
 * ExecuteOnDevice publishes a command string back on the base topic.
 */
using Newtonsoft.Json;
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace MelviRix.Driver
{
    /// <summary>
    ///     M2Mqtt驱动类
    /// </summary>
    public class MQTTMvn : DeviceCommBase
    {
        /// <summary>
        /// Time of the last message that parsed as JSON; it starts at MinValue so the online
        /// channel reads 0 until the first one arrives.
        /// </summary>
        private DateTime heartbeatTime = DateTime.MinValue;

        #region Field

        /// <summary>
        /// 在线状态通道名
        /// </summary>
        private const string _online = "在线状态";

        /// <summary>
        ///     M2Mqtt连接客户端
        /// </summary>
        private MqttClient _client;

        /// <summary>
        /// 默认话题
        /// </summary>
        private string _topic = "moonstart/lora/pub";

        /// <summary>
        /// 上送信号字典
        /// </summary>
        private SortedDictionary<string, double> _valueDict = new SortedDictionary<string, double>();

        /// <summary>
        /// 线程锁
        /// </summary>
        private object _lockObject = new object();

        /// <summary>
        /// 信号字典键前缀
        /// </summary>
        private string chName = "param";
        #endregion

        #region Implementation of IDeviceComm

        /// <summary>
        ///     连接设备
        /// </summary>
        /// <param name="comm">通讯通道</param>
        /// <param name="configRecipe">配置方案内容</param>
        /// <param name="reconnect">重连</param>
        /// <returns>IsSucc</returns>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool isSucc = false;
            // Expected layout is "type,account,topic,password". The test's
            // "MQTTMvn,,02:20:24:10:07:07," splits into 4 parts: empty account, topic suffix
            // "02:20:24:10:07:07", empty password.
            string[] commParams = _commParam.ExtData.Split(',');
            // At least two parts are needed because index 1 is read unconditionally; topic and
            // password fall back to empty strings when absent.
            if (_commParam.CommType == CommType.MQTTMvn && commParams.Length >= 2)
            {
                try
                {
                    //p1=account,p2=topic,p3=pwd
                    string tPic = "";
                    string account = "";
                    string pwd = "";

                    if (commParams.Length > 2 && !string.IsNullOrEmpty(commParams[2]))
                    {
                        tPic = commParams[2];
                    }

                    if (!string.IsNullOrEmpty(commParams[1]))
                    {
                        account = commParams[1];
                    }

                    if (commParams.Length > 3 && !string.IsNullOrEmpty(commParams[3]))
                    {
                        pwd = commParams[3];
                    }

                    // The third argument is false, so the client is opened without TLS.
                    _client = new MqttClient(this._commParam.Ethernet.Host, (int)this._commParam.Ethernet.Port, false, null, null, MqttSslProtocols.TLSv1_2);
                    _client.ProtocolVersion = MqttProtocolVersion.Version_3_1;
                    // The handler is attached before Connect so that messages delivered right
                    // after the subscribe are not missed.
                    _client.MqttMsgPublishReceived += new MqttClient.MqttMsgPublishEventHandler(OnMqttMsgPublishReceived);

                    // Part of a fresh GUID per connect keeps client ids unique within the 23
                    // characters MQTT 3.1 allows, so the broker does not drop another session
                    // that uses the same id.
                    string clientId = "DAQTest-" + Guid.NewGuid().ToString("N").Substring(0, 15);
                    _client.Connect(clientId, account, pwd);

                    if (_client.IsConnected)
                    {
                        // The subscribed topic is the base topic plus "/" and the suffix; with an
                        // empty suffix it ends in a bare slash. QoS 0 means lost messages are not
                        // redelivered.
                        _client.Subscribe(new string[] { _topic + "/" + tPic },
                                          new byte[] { MqttMsgBase.QOS_LEVEL_AT_MOST_ONCE });
                    }

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                                                  string.Format("MQTTMvn.Connect(): Succeed to connect mqtt server. topic:{0}",
                                                                _topic, ""));

                    // The result reflects the live connection state, so a connect that returns
                    // without error but leaves the client disconnected still reports failure.
                    isSucc = _client.IsConnected;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                                                  string.Format("MQTTMvn.Connect(): Failed to connect mqtt server, host:{0}, port:{1}, ex:{2}",
                                                                _commParam.Ethernet.Host, _commParam.Ethernet.Port, ex));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                                              string.Format("MQTTMvn.Connect(): Connection parameter is wrong, type:{0}",
                                                            _commParam.CommType));
            }

            return isSucc;
        }

        /// <summary>
        ///     从设备断开连接
        /// </summary>
        /// <param name="comm">通讯通道</param>
        /// <returns>IsSucc</returns>
        public override bool Disconnect(IComm comm)
        {
            if (_client != null)
            {
                // A new delegate for the same instance method compares equal to the one added in
                // Connect, so this does remove the handler.
                _client.MqttMsgPublishReceived -= new MqttClient.MqttMsgPublishEventHandler(OnMqttMsgPublishReceived);
                if (_client.IsConnected)
                {
                    _client.Disconnect();
                }
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                                          "MQTTMvn.Disconnect(): Succeed to disconnect mqtt server.");
            // Reports success even when no client was ever created; the client object itself is
            // kept.
            return true;
        }

        /// <summary>
        ///     设备配置
        /// </summary>
        /// <param name="comm">通讯通道</param>
        /// <param name="param">通讯参数</param>
        /// <param name="interval">采集周期</param>
        /// <param name="channels">通道配置</param>
        /// <returns>IsSucc</returns>
        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Forcing the type here is what lets Connect's type check pass; interval is not
            // stored.
            param.CommType = CommType.MQTTMvn;
            _commParam = param;
            _channels = channels;
            return true;
        }

        /// <summary>
        ///     获取设备信息
        /// </summary>
        /// <param name="devTypes">接收设备类别名称</param>
        /// <param name="portNos">接收设备端口</param>
        /// <param name="configUrl">接收设备配置URL</param>
        /// <param name="id">接收源ID</param>
        /// <returns>IsSucc</returns>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new[] { "MQTTMvn" };
            // 1883 is the standard unencrypted MQTT port.
            portNos = new ushort[] { 1883 };
            // A format placeholder that the caller fills, not a finished URL.
            configUrl = "http://{0}";
            id = 0x9C81;
            return true;
        }

        /// <summary>
        ///     获取设备基础信息
        /// </summary>
        /// <param name="comm">通讯通道</param>
        /// <param name="serialNo">获取设备序列号</param>
        /// <param name="interval">接收采集周期</param>
        /// <param name="fifoMode">接收FIFO模式</param>
        /// <param name="timeCalib">接收是否支持时间校准</param>
        /// <returns>IsSucc</returns>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // Reports a 10 millisecond interval; the device pushes data on its own schedule, so
            // this does not drive any polling here.
            interval = new TimeSpan(0, 0, 0, 0, 10);
            fifoMode = false;
            timeCalib = false;
            return true;
        }

        /// <summary>
        ///     获取设备通道信息
        /// </summary>
        /// <param name="comm">通讯通道</param>
        /// <param name="channels">获取设备通道一览</param>
        /// <returns>IsSucc</returns>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // Channel numbers start at 1 and rise by one per entry in the order below: channel 1
            // is the online flag, channels 2 to 18 are sensor values.
            channels = new List<ChannelInfo>();
            int no = 1;
            string tagName = string.Empty;
            ChannelInfo ch = null;

            // The online flag is keyed "onlineStatus" rather than "param0"; ReadData skips this
            // key and computes channel 1 from heartbeatTime instead.
            tagName = _online;
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 0, min = 0, max = 2, unit = "", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey("onlineStatus")) {
                _valueDict.Add("onlineStatus", double.NaN);
            }

            tagName = "数采面板温度";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "℃", type = 260 };
            channels.Add(ch);
            // Channel number n is stored under "param" + (n - 1), so this panel temperature,
            // channel 2, uses "param1". The ContainsKey guard lets this method run more than once
            // without Add throwing on a duplicate key.
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "数采电池电压";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "V", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "水平总辐射";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "W/m^2", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "斜面辐射";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "W/m^2", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "水平总辐射日累计";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "MJ/m^2", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "斜面辐射日累计";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "MJ/m^2", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "风向";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "°", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "风速";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "m/s", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "空气温度";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "℃", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "空气湿度";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "%", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "露点温度";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "℃", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "大气压力";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "hpa", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "总累计降雨";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "mm", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "组件温度";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "℃", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "1分钟降雨";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "mm/Min", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "1小时降雨";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "mm/Hour", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            tagName = "1天降雨";
            ch = new ChannelInfo { no = no++, tagNo = tagName, tagComment = tagName, decimalPoint = 4, min = 0, max = 2, unit = "mm/Day", type = 260 };
            channels.Add(ch);
            if (!_valueDict.ContainsKey(GetCHDicName(ch.no))) {
                // The last channel is 18, so the seeded keys run from "param1" to "param17".
                _valueDict.Add(GetCHDicName(ch.no), double.NaN);
            }

            return true;
        }

        /// <summary>
        ///     读取数据
        /// </summary>
        /// <param name="comm">通讯通道</param>
        /// <param name="dataTime">接收采集时间</param>
        /// <param name="dataDict">接收数据字典，IntKey表示通道顺号，List[0]=采集值，List[1]=偏差加工值</param>
        /// <param name="configChanged">接收配置更新标识</param>
        /// <param name="sessionChanged">接收设备重启标识</param>
        /// <returns>IsSucc</returns>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            // Returns false with an empty dictionary when there is no client or it has dropped, so
            // the host sees no values rather than stale ones.
            bool isSucc = _client != null && _client.IsConnected;
            if (isSucc) {
                // Held while the dictionary is enumerated so the receive handler cannot modify it
                // mid-iteration, which would throw.
                lock (_lockObject) {
                    double dval = Double.NaN;
                    // Channel 1 is 1 if a message was parsed within the last 30 seconds, else 0;
                    // for example, a last message 31 seconds ago gives 0.
                    dval = (DateTime.Now - heartbeatTime).TotalSeconds < 30 ? 1 : 0;
                    dataDict.Add(1, new List<double> { dval });

                    // Enumeration follows string order, so "param10" comes before "param2"; the
                    // resulting keys are correct, only their insertion order differs.
                    foreach (var kv in _valueDict) {
                        if (kv.Key != "onlineStatus") {
                            // Removing the prefix leaves the index, and the channel number is
                            // index + 1: "param5" becomes 5 and is reported as channel 6. Keys
                            // that do not parse or give 0 or less are skipped.
                            string chIndex = kv.Key.Replace(chName, "");
                            int ichNo = 0;
                            if (Int32.TryParse(chIndex, out ichNo) && ichNo > 0) {
                                // A value stays NaN until a matching tag arrives, and otherwise
                                // holds the last received value, so a silent sensor repeats its
                                // old reading.
                                dataDict.Add(ichNo + 1, new List<double> { kv.Value });
                            }
                        }
                    }
                }
            } else {
                LogWriter.Instance.WriteDebugLog(EventLogEntryType.Warning, "_client.IsConnected is false in MQTTMvn.ReadData");
            }

            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, "MQTTMvn.ReadData");
            return isSucc;
        }

        /// <summary>
        ///     执行设备指令
        /// </summary>
        /// <param name="comm">通讯通道</param>
        /// <param name="command">下发指令（自定义协议）</param>
        /// <param name="recvMessage">接收设备消息</param>
        /// <returns>IsSucc</returns>
        public override bool ExecuteOnDevice(IComm comm, string command, out string recvMessage)
        {
            recvMessage = "";
            try {
                // With no client this line throws; the exception is logged like a failed publish.
                if (_client.IsConnected) {
                    // Publishes to the base topic without the suffix used for subscribing.
                    // recvMessage holds the message id that Publish returns, as text, not a reply
                    // from the device.
                    recvMessage = this._client.Publish(this._topic, System.Text.Encoding.Default.GetBytes(command)).ToString() ;
                }
            } catch (Exception ex) {
                LogWriter.Instance.WriteDebugLog(EventLogEntryType.Warning, "_client.Publish is false in MQTTMvn.ExecuteOnDevice:" + ex.Message);
            }

            // Returns true whether or not anything was published.
            return true;
        }
        #endregion

        #region Methods

        /// <summary>
        /// 消息接收
        /// </summary>
        private void OnMqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            // The payload is decoded with the platform default encoding and must be a JSON object
            // matching DeviceData.
            string msgStr = Encoding.Default.GetString(e.Message);
            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, "MQTTMvn.OnMqttMsgPublishReceived:" + msgStr);
            if (!string.IsNullOrWhiteSpace(msgStr)) {
                try {
                    DeviceData device = JsonConvert.DeserializeObject<DeviceData>(msgStr);
                    lock (_lockObject) {
                        // Refreshed for any message that parses, even one whose tags match no
                        // channel, so channel 1 tracks that messages arrive, not that values do.
                        heartbeatTime = DateTime.Now;
                        foreach (DateItem sDate in device.data) {
                            // Tags must match a seeded key exactly, including case, e.g. "param3";
                            // unknown tags are dropped, and nothing is stored before
                            // ReadChannelInfo has seeded the keys.
                            if (_valueDict.ContainsKey(sDate.tag)) {
                                Console.WriteLine(sDate.tag);
                                // An invalid hex value throws here; the catch below logs it, and
                                // items earlier in the same message keep their new values.
                                Single val = HexToFloat(sDate.val);
                                _valueDict[sDate.tag] = val;
                            }
                        }
                    }
                } catch (Exception ex) {
                    LogWriter.Instance.WriteDebugLog(EventLogEntryType.Warning, "MQTTMvn.OnMqttMsgPublishReceived failed to process message:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 设备用接收数据结构
        /// </summary>
        public class DeviceData
        {
            /// <summary>
            /// 构造函数
            /// </summary>
            public DeviceData()
            {
                // Gives an empty list when the JSON has no "data" field, so the handler's loop
                // simply does nothing.
                data = new List<DateItem>();
            }

            /// <summary>
            /// 向下兼容，0:不兼容老版本，1:兼容老版本
            /// </summary>
            public int ver { get; set; }

            public string collector { get; set; }

            public string seq { get; set; }

            public DateTime ts { get; set; }

            /// <summary>
            /// 数据
            /// </summary>
            public List<DateItem> data { get; set; }

            /// <summary>
            /// 根据标志位取值
            /// </summary>
            public DateItem GetDateItem(string name)
            {
                if(data != null) {
                    // Matches the tag ignoring case; a null name gives null.
                    return data.FirstOrDefault(t => t != null && name != null && t.tag.ToLower() == name.ToLower());
                }
                return null;
            }
        }

        /// <summary>
        /// 设备用接收数据结构
        /// </summary>
        public class DateItem
        {
            /// <summary>
            /// 状态 0:异常 1:正常
            /// </summary>
            public int stat { get; set; }

            public string device { get; set; }

            /// <summary>
            /// 数据
            /// </summary>
            public string val { get; set; }

            public string tag { get; set; }
        }

        private string GetCHDicName(int index)
        {
            // The concatenated text is the format string; it has no placeholders, so the result is
            // just "param" followed by index - 1, e.g. 3 gives "param2".
            return string.Format(chName + (index-1));
        }

        static float HexToFloat(string hex)
        {
            // Only exactly 8 hex digits (4 bytes) are accepted; anything else gives NaN, which
            // ReadData passes through as "no value".
            if (string.IsNullOrEmpty(hex) || hex.Length != 8) {
                return float.NaN;
            }

            byte[] bytes = new byte[4];
            for (int i = 0; i < 4; i++) {
                // Converts each pair of hex digits to one byte, most significant first; a non-hex
                // character makes Convert.ToByte throw.
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            if (BitConverter.IsLittleEndian) {
                // The hex string is big-endian, while BitConverter reads in machine order, so on
                // little-endian hosts the bytes are reversed first. Example: "41200000" gives
                // bytes 41 20 00 00, which decode as the IEEE 754 single 10.0.
                Array.Reverse(bytes);
            }
            return BitConverter.ToSingle(bytes, 0);
        }

        #endregion
    }
}

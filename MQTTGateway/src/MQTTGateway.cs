/*
 * Subscribes to an MQTT broker and turns the JSON messages it receives into channel values.
 * SetConfig stores the connection parameters. Connect then opens the client, subscribes to the
 * device topic and loads a CSV channel layout into settingList. ReadChannelInfo builds the channel
 * list and seeds _valueDict with one NaN entry per tag. The message handler writes only to tags
 * seeded this way, and ReadData copies the same tags out in the same order under _lockObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Data.Core;
using uPLibrary.Networking.M2Mqtt;

using Newtonsoft.Json;
using MelviRix.Log;
using System.IO;
using System.Windows;
using System.Diagnostics;
using uPLibrary.Networking.M2Mqtt.Messages;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
    /// <summary>
    /// MQTT工业网关驱动类。
    /// </summary>
    public class MQTTGateway : DeviceCommBase
    {
        /// <summary>
        /// ExtData must split on commas into more than two fields. Field 1 names the device and
        /// picks the config file, and field 2 replaces the topic prefix when it is not empty. The
        /// result is LoadConfig's, so a connected client without a usable config still reports
        /// false. Any exception from connecting or subscribing is logged and also gives false.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool rc = false;
            string[] extParam = _commParam.ExtData.Split(new char[] { ',' });
            if (_commParam.CommType == CommType.ctMqtt && extParam.Length > 2)
            {
                try
                {
                    _client = new MqttClient(_commParam.Ethernet.Host, (int)_commParam.Ethernet.Port, false, null, null, MqttSslProtocols.TLSv1_2);
                    _client.MqttMsgPublishReceived += OnMqttMsgPublishReceived;
                    // A fresh GUID gives each call its own client id, so a reconnect is not
                    // mistaken by the broker for the earlier session.
                    string clientId = "DAQTest-" + Guid.NewGuid().ToString();

                    _client.Connect(clientId);
                    string topic = "PRODUCT_KEY_PLACEHOLDER";
                    if (!(string.IsNullOrEmpty(extParam[2])))
                    {
                        topic = extParam[2];
                    }
                    // The topic is /{prefix}/{device}/user/update, so device D030 with prefix P
                    // subscribes to /P/D030/user/update, at QoS 0.
                    _client.Subscribe(new string[] { string.Format(@"/{1}/{0}/user/update", extParam[1], topic) }, new byte[] { 0 });
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("MQTTGateway.Connect(): Succeed to connect mqtt server. Device:{0}, topic:{1}", extParam[1], extParam[2]));

                    // settingList is replaced on each call, and LoadConfig assigns a new list even
                    // when it fails, so a failed load leaves an empty layout rather than the
                    // previous one.
                    rc = LoadConfig(extParam[1], out settingList);
                    if (!rc)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to load config in MQTTGateway.Connect(). Name:{0}", extParam[1]));
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("MQTTGateway.Connect(): Failed to connect mqtt server, host:{0}, port:{1}, ex:{2}", _commParam.Ethernet.Host, _commParam.Ethernet.Port, ex));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("MQTTGateway.Connect(): Connection parameter is wrong, type:{0}", _commParam.CommType));
            }
            return rc;
        }

        /// <summary>
        /// Detaches the handler before disconnecting so that no further message reaches the driver.
        /// Returns true whether or not a client was ever created.
        /// </summary>
        public override bool Disconnect(IComm comm)
        {
            if (_client != null)
            {
                _client.MqttMsgPublishReceived -= OnMqttMsgPublishReceived;
                if (_client.IsConnected)
                {
                    _client.Disconnect();
                }
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("MQTTGateway.Disconnect(): Succeed to disconnect mqtt server."));

            return true;
        }

        /// <summary>
        /// Sets the type to ctMqtt on the caller's object, which is what lets Connect's type check
        /// pass; only param and channels are kept.
        /// </summary>
        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            param.CommType = CommType.ctMqtt;
            _commParam = param;
            _channels = channels;
            return true;
        }

        /// <summary>
        /// 获取驱动支持的设备信息。
        /// </summary>
        /// <param name="devTypes">输出的设备类型列表。</param>
        /// <param name="portNos">输出的设备默认端口号列表。</param>
        /// <param name="configUrl">配置URL。</param>
        /// <param name="id">设备类型模板文件ID。</param>
        /// <returns>读取成功则返回true，否则返回false。</returns>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // Offers one device type on the standard MQTT port 1883, with a {0} slot in configUrl
            // left for the caller to format.
            devTypes = new string[] { "MQTTGateway" };
            portNos = new ushort[] { 1883 };
            configUrl = "http://{0}";
            id = 40059;
            return true;
        }

        /// <summary>
        /// 读取设备的基本信息。
        /// </summary>
        /// <param name="comm">数据通讯实例或通讯端口。</param>
        /// <param name="serialNo">设备序列号。</param>
        /// <param name="interval">设备储存数据的时间间隔。</param>
        /// <param name="fifoMode">是否为FIFO采集模式。</param>
        /// <param name="timeCalib">是否进行时钟校准。</param>
        /// <returns>读取成功则返回true，否则返回false。</returns>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            // Fixed answers with no device traffic: no serial number, a 10-second interval, and
            // neither FIFO mode nor clock calibration.
            serialNo = "";
            interval = new TimeSpan(0, 0, 10);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// 读设备的通道信息列表
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // Numbers channels from 1 in a fixed order that ReadData repeats: the online flag,
            // then the heartbeat, then chNum channels for each CSV row in file order. Rows A with
            // 2 channels and B with 1 give 在线状态, 心跳, A1, A2 and B1 as numbers 1 to 5. Connect must
            // have filled settingList first.
            channels = new List<ChannelInfo>();
            int no = 1;
            string tagNo = "";
            ChannelInfo ch = null;
            tagNo = _online;
            ch = new ChannelInfo() { no = no++, tagNo = tagNo, tagComment = tagNo, decimalPoint = 0, min = 0, max = 2, unit = "", type = (int)ChannelType.ctDigital };
            channels.Add(ch);
            // Seeding a tag with NaN is what registers it, because the message handler only
            // updates keys already present. Messages that arrive before this call are therefore
            // not stored, and ContainsKey keeps repeated calls from adding duplicates.
            if (!this._valueDict.ContainsKey(tagNo))
            {
                this._valueDict.Add(tagNo, double.NaN);
            }
            tagNo = _heartbeat;
            ch = new ChannelInfo() { no = no++, tagNo = tagNo, tagComment = tagNo, decimalPoint = 0, min = 0, max = 255, unit = "", type = (int)ChannelType.ctDigital };
            channels.Add(ch);
            if (!this._valueDict.ContainsKey(tagNo))
            {
                this._valueDict.Add(tagNo, double.NaN);
            }
            for (int i = 0; i < settingList.Count; i++)
            {
                SettingData set = settingList[i];
                for (int j = 0; j < set.chNum; j++)
                {
                    tagNo = MakeChannelNo(i, j);
                    // Data channels take their range and unit from their CSV row and report three
                    // decimals.
                    ch = new ChannelInfo() { no = no++, tagNo = tagNo, tagComment = tagNo, decimalPoint = 3, min = set.min, max = set.max, unit = set.unit, type = (int)ChannelType.ctDigital };
                    channels.Add(ch);
                    if (!this._valueDict.ContainsKey(tagNo))
                    {
                        this._valueDict.Add(tagNo, double.NaN);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Fails only when there is no client or it is disconnected. Otherwise each channel gets a
        /// one-element list under the number ReadChannelInfo gave it. A tag holds NaN if it was
        /// never set or if its last message had pow not above zero.
        /// </summary>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            bool rc = _client != null && _client.IsConnected;
            if (rc)
            {
                // The lock takes a snapshot that is consistent with the handler, which updates
                // _valueDict and the heartbeat fields under the same object.
                lock (_lockObject)
                {
                    int no = 1;
                    string tagNo = "";
                    double value = double.NaN;
                    tagNo = _online;
                    // Online is 1 if the heartbeat counter last changed less than 120 s ago. If it
                    // changed at 10:00:00, a read at 10:01:30 sees 90 s and gives 1, while a read
                    // at 10:02:05 gives 0. heartbeatTime starts at DateTime.MinValue, so the flag
                    // is 0 until the first message arrives.
                    value = (DateTime.Now - heartbeatTime).TotalSeconds < 120 ? 1 : 0;
                    dataDict.Add(no++, new List<double>() { value });
                    tagNo = _heartbeat;
                    value = double.NaN;
                    if (this._valueDict.ContainsKey(tagNo))
                    {
                        value = this._valueDict[tagNo];
                    }
                    dataDict.Add(no++, new List<double>() { value });
                    for (int i = 0; i < settingList.Count; i++)
                    {
                        SettingData set = settingList[i];
                        for (int j = 0; j < set.chNum; j++)
                        {
                            tagNo = MakeChannelNo(i, j);
                            value = double.NaN;
                            if (this._valueDict.ContainsKey(tagNo))
                            {
                                value = this._valueDict[tagNo];
                            }
                            dataDict.Add(no++, new List<double>() { value });
                        }
                    }
                }
            }
            else
            {
                LogWriter.Instance.WriteDebugLog(EventLogEntryType.Error, $"_client.IsConnected is false in MQTTGateway.ReadData");
            }

            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, $"MQTTGateway.ReadData");
            return rc;
        }

        private const int _maxSubDeviceNum = 25;
        private const int _maxSubChNum = 9;
        /// <summary>
        /// These names are both the tags of the two fixed channels and their keys in _valueDict.
        /// </summary>
        private const string _heartbeat = "心跳";
        private const string _online = "在线状态";
        /// <summary>
        /// Holds the last cmd seen. Only a change of cmd moves heartbeatTime, so a device that
        /// keeps repeating one counter value drops offline after 120 s.
        /// </summary>
        private int heartbeatNo = -1;
        private DateTime heartbeatTime = DateTime.MinValue;
        MqttClient _client;
        private SortedDictionary<string, double> _valueDict = new SortedDictionary<string, double>();
        private object _lockObject = new Object();

        /// <summary>
        /// Decodes the payload with the system default encoding and parses it as DeviceData.
        /// Malformed JSON is logged and the message is dropped.
        /// </summary>
        private void OnMqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            string json = System.Text.Encoding.Default.GetString(e.Message);
            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, $"MQTTGateway.OnMqttMsgPublishReceived:" + json);

            DeviceData data = null;
            try
            {
                data = JsonConvert.DeserializeObject<DeviceData>(json);
            }
            catch (JsonException ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("MQTTGateway.OnMqttMsgPublishReceived(): Failed to parse message. Ex:{0}", ex));
            }
            if (data == null)
            {
                return;
            }
            // devindex and ch arrive 1-based and are shifted to 0-based indexes. The row is the
            // position in settingList, not the CSV devIndex column. For example, devindex 2 and ch
            // 3, with the second row named B, give tag B3.
            string tagNo = MakeChannelNo(data.devindex - 1, data.ch - 1);
            lock (_lockObject)
            {
                if (_valueDict.ContainsKey(tagNo))
                {
                    // A pow above zero carries a reading; a pow of zero or below marks the value
                    // unavailable as NaN.
                    if (data.pow > 0)
                    {
                        _valueDict[tagNo] = data.data;
                    }
                    else
                    {
                        _valueDict[tagNo] = double.NaN;
                    }
                }
                // Every parsed message updates the heartbeat channel and the online timer from
                // cmd, even when its device and channel match no tag.
                tagNo = _heartbeat;
                if (_valueDict.ContainsKey(tagNo))
                {
                    _valueDict[tagNo] = data.cmd;
                }
                if (heartbeatNo != data.cmd)
                {
                    heartbeatNo = data.cmd;
                    heartbeatTime = DateTime.Now;
                }
            }

        }

        /// <summary>
        /// 构造数据通道Id
        /// </summary>
        private string MakeChannelNo(int deviceIndex, int chIndex)
        {
            // A row in range gives devName followed by the 1-based channel, so row 0 named A with
            // chIndex 1 gives A2. Out of range, the index is padded to two digits instead, so 30
            // with chIndex 0 gives 301.
            string no = "";
            if (deviceIndex >= 0 && deviceIndex < settingList.Count)
            {
                no = string.Format("{0}{1}", settingList[deviceIndex].devName, chIndex + 1);
            }
            else
            {
                no = string.Format("{0:D02}{1}", deviceIndex, chIndex + 1);
            }

            return no;
        }

        private List<SettingData> settingList;
        /// <summary>
        /// Looks in Drivers/Modbus beside the entry assembly for MQTTGateway-{name}.csv, falling
        /// back to MQTTGateway.csv. Succeeds only when a file exists, parses without an exception
        /// and yields at least one row.
        /// </summary>
        private bool LoadConfig(string name, out List<SettingData> settingList)
        {
            bool rc = false;
            settingList = new List<SettingData>();
            string sPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            string fileName = Path.Combine(sPath, "Drivers", "Modbus", "MQTTGateway-" + name + ".csv");
            if (!File.Exists(fileName))
            {
                fileName = Path.Combine(sPath, "Drivers", "Modbus", "MQTTGateway.csv");
            }
            if (File.Exists(fileName))
            {
                try
                {
                    string[] lines = File.ReadAllLines(fileName, Encoding.GetEncoding("GB2312"));
                    if (lines.Length > 1)
                    {
                        for (int i = 1; i < lines.Length; i++)
                        {
                            string[] items = lines[i].Split(new char[] { ',' });
                            // Rows without exactly six fields are skipped. A number that fails to
                            // parse throws, which aborts the whole load with false. The columns
                            // are devIndex, devName, unit, chNum, max, min: 1,A,kPa,2,100,0 gives
                            // channels A1 and A2 ranged 0 to 100.
                            if (items.Length == 6)
                            {
                                SettingData data = new SettingData()
                                {
                                    devIndex = int.Parse(items[0]),
                                    devName = items[1],
                                    unit = items[2],
                                    chNum = int.Parse(items[3]),
                                    max = double.Parse(items[4], System.Globalization.CultureInfo.InvariantCulture),
                                    min = double.Parse(items[5], System.Globalization.CultureInfo.InvariantCulture)
                                };
                                settingList.Add(data);
                            }
                        }
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to load config in MQTTGateway.LoadConfig(). setting num:{0}", settingList.Count));
                        rc = true;
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to load config in MQTTGateway.LoadConfig(). Ex:{0}", ex));
                }
            }

            return rc && settingList.Count > 0;
        }

        /// <summary>
        /// The shape of an incoming JSON message, matched to properties by Json.NET's default name
        /// matching.
        /// </summary>
        public class DeviceData
        {
            public int pow { get; set; }
            public int cmd { get; set; }
            public int devindex { get; set; }
            public int ch { get; set; }
            public double data { get; set; }
            public string par { get; set; }

            public int cr { get; set; }
        }

        /// <summary>
        /// One CSV row: a device name and how many channels it contributes, with a range and unit
        /// shared by all of them.
        /// </summary>
        public class SettingData
        {
            public int devIndex { get; set; }
            public string devName { get; set; }
            public string unit { get; set; }
            public int chNum { get; set; }
            public double max { get; set; }
            public double min { get; set; }
        }
    }
}

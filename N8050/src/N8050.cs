/*
 * Drives a four-channel measurement card over UDP using a small request/reply register protocol.
 * SetConfig stores the communication parameters; Connect then opens a UdpClient to the configured
 * host and port and counts a successful version read as proof that the card answers; Disconnect
 * closes and drops that client. ReadBasicInfo, ReadChannelInfo and ReadData each go through a
 * private reader for the version, the card info or the channel values, and all of these build on
 * ReadRegisters, so the single _udpClient field is the shared state and must be open before any
 * read works. ReadRegisters frames each request, checks the reply's header, length, trailer,
 * checksum and echoed fields, and returns only the register payload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MelviRix.Data.Core;
using System.IO.Ports;
using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// NGI-N8050C/D驱动
    /// </summary>
    public class N8050 : DeviceCommBase
    {
        /// <summary>
        /// 卡片类型枚举
        /// </summary>
        private enum CardType
        {
            /// <summary>
            /// 交流电压
            /// </summary>
            ACVoltage    = 0,
            /// <summary>
            /// 交流电流
            /// </summary>
            ACCurrent    = 1,
            /// <summary>
            /// 直流电压
            /// </summary>
            DCVoltage    = 2,
            /// <summary>
            /// 直流电流
            /// </summary>
            DCCurrent    = 3
        }

        /// <summary>
        /// Created by Connect and closed by Disconnect; null means not connected. Every register
        /// read sends and receives through this one client.
        /// </summary>
        private UdpClient _udpClient;
        /// <summary>
        /// Sent in byte 3 of every request and required back in byte 3 of every reply.
        /// </summary>
        private byte _cardId = 0x1F;  //默认卡片ID
        /// <summary>
        /// Fixes how many float registers ReadChannelValues reads, how many channels
        /// ReadChannelInfo builds, and how many 4-bit digit fields ReadCardInfo unpacks.
        /// </summary>
        private readonly int ChannelCount = 4;


        public N8050()
        { }

        /// <summary>
        /// 驱动连接
        /// </summary>
        /// <param name="comm">Port口通道访问类</param>
        /// <param name="reconnect">自动尝试重新打开通讯标志</param>
        /// <param name="configRecipe">驱动配置信息，可以用于内嵌网页，需要UrlPathApi才能获取</param>
        /// <returns>是否成功连接</returns>
        public override bool Connect(MelviRix.Driver.IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool bflag = false;

            // A client is built only when none exists yet and SetConfig has supplied a UDP-type
            // parameter set. Otherwise the block is skipped and false is returned.
            if(_udpClient == null && _commParam != null && _commParam.CommType == CommType.Ethernet_UDP)
            {
                try
                {
                    // This constructor fixes the default remote host and port, so the later Send
                    // calls in ReadRegisters need no endpoint.
                    _udpClient = new UdpClient(_commParam.Ethernet.Host, _commParam.Ethernet.Port);
                    // 5000 ms limits on both directions make a silent card end Receive with an
                    // exception. ReadRegisters catches and logs it and reports failure instead of
                    // hanging.
                    _udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 5000);
                    _udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 5000);

                    string version;
                    // The version text is discarded here; a well-formed reply is used only as the
                    // connectivity check.
                    bflag = ReadCardVersion(_udpClient, _cardId, out version);
                }
                catch(Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
                // A client that failed the check is closed and nulled, so the next Connect starts
                // fresh and the read methods see "not connected".
                if(!bflag && _udpClient != null)
                {
                    _udpClient.Close();
                    _udpClient = null;
                }
            }
            return bflag;
        }

        /// <summary>
        /// 驱动断开连接
        /// </summary>
        /// <param name="comm">Port口通道访问类</param>
        /// <returns>是否成功断开连接</returns>
        public override bool Disconnect(MelviRix.Driver.IComm comm)
        {
            if(_udpClient != null)
            {
                try
                {
                    _udpClient.Close();
                }
                catch(Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
                finally
                {
                    // Clearing the field in finally leaves the driver disconnected even when Close
                    // throws.
                    _udpClient = null;
                }
            }
            return true;
        }

        /// <summary>
        /// 获取驱动一些基本信息
        /// </summary>
        /// <param name="devTypes">可支持的设备名列表</param>
        /// <param name="portNos">每个设备对应的默认端口号：0时为串口，1时为网口。小于1时为UDP端口, 大于1时为TCP端口</param>
        /// <param name="configUrl">驱动配置表WebUI的线路，Null或Emtpy时使用默认的WebUri。示例：http://{0}/config.html</param>
        /// <param name="id">设备驱动ID，10-99属于厂家 </param>
        /// <returns>是否成功</returns>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "NGI-N8050C", "NGI-N8050D" };
            // Both models use the same default port 7000.
            portNos  = new ushort[] { 7000, 7000 };
            // {0} is a format placeholder for the device host.
            configUrl= @"http://{0}";
            id       = 40058;
            return true;
        }

        /// <summary>
        /// 读取仪表的基本信息
        /// </summary>
        /// <param name="comm">Port口通道访问类</param>
        /// <param name="serialNo">仪表序列号</param>
        /// <param name="interval">默认的时间间隔</param>
        /// <param name="fifoMode">是否支持FIFO特性</param>
        /// <param name="timeCalib">是否支持校时特性</param>
        /// <returns>是否成功读取</returns>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            bool bflag = false;

            serialNo = "";
            // A 100 ms default sampling interval.
            interval = new TimeSpan(0, 0, 0, 0, 100);
            fifoMode = false;  //不支持FIFO
            timeCalib= false;  //不支持校时

            if (_udpClient != null)
            {
                // The card's version string serves as the serial number. It stays empty if the
                // read fails.
                bflag = ReadCardVersion(_udpClient, _cardId, out serialNo);
            }
            return bflag;
        }

        /// <summary>
        /// 读取仪表指定通道的信息
        /// </summary>
        /// <param name="comm">Port口通道访问类</param>
        /// <param name="channels">指定通道列表</param>
        /// <returns>是否成功读取</returns>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool bflag = false;

            channels = null;
            if (_udpClient != null)
            {
                int channelCount;
                CardType cardType;
                List<int> significantDigits;

                // channelCount always comes back as 4. significantDigits is not used when building
                // the channels below.
                bflag = ReadCardInfo(_udpClient, _cardId, out channelCount, out cardType, out significantDigits);
                if(bflag)
                {
                    string tag = "I"; //Tag前缀
                    // The three switches choose by voltage versus anything else. Both voltage
                    // types give tag "U", unit V and range ±600. Both current types, and any other
                    // value the card reports, keep "I", mA and ±10. For example, DCVoltage yields
                    // channels U1..U4, each spanning -600..600 V.
                    switch(cardType)
                    {
                        case CardType.ACVoltage:
                        case CardType.DCVoltage: tag = "U"; break;
                    }

                    string unit = "mA"; //交直流电流单位
                    switch(cardType)
                    {
                        case CardType.ACVoltage:
                        case CardType.DCVoltage: unit = "V"; break;
                    }

                    double range = 10;  //交直流电流量程
                    switch(cardType)
                    {
                        case CardType.ACVoltage:
                        case CardType.DCVoltage: range = 600; break;
                    }

                    channels = new List<ChannelInfo>();
                    for (int i = 0; i < channelCount; i++)
                    {
                        // Channel numbers are 1-based, matching the dictionary keys that ReadData
                        // produces.
                        channels.Add(new ChannelInfo()
                        {
                            no           = i + 1,
                            tagNo        = tag + (i + 1),
                            tagComment   = tag + (i + 1),
                            decimalPoint = 3,
                            min          = -range,
                            max          = range,
                            origMin      = -range,
                            origMax      = range,
                            rangeMin     = -range,
                            rangeMax     = range,
                            unit         = unit,
                            type         = (int)DataType.Float,
                        });
                    }
                }
            }
            return bflag;
        }

        /// <summary>
        /// 读取测量数据。
        /// </summary>
        /// <param name="comm">Port口通道访问类</param>
        /// <param name="dataTime">采集时间</param>
        /// <param name="dataDict">采集到的数据，同一时间可能有多个数据(在FIFO模式下)，因此使用双链表保存</param>
        /// <param name="configChanged">设备硬件配置是否改变(通道总数或deviceSerial)</param>
        /// <param name="sessionChanged">是否已经联机操作过</param>
        /// <returns>是否成功读取</returns>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataDict = null;
            configChanged = false;
            sessionChanged = false;

            List<float> values;
            // If not connected, _udpClient is null and the send throws inside ReadRegisters. That
            // exception is caught and logged, and the result is false.
            bool result = ReadChannelValues(_udpClient, _cardId, out values);
            if(result)
            {
                dataDict = new Dictionary<int, List<double>>();
                for (int i = 0; i < values.Count; i++)
                {
                    // Each channel gets a one-element list because the card has no FIFO buffer.
                    // Key i+1 carries the value of register 0x0001+i.
                    dataDict.Add(i + 1, new List<double> { values[i] });
                }
            }
            // The timestamp is the local host time at the end of the read, set whether or not the
            // read succeeded.
            dataTime = DateTime.Now;
            return result;
        }

        /// <summary>
        /// 设置配置内容
        /// </summary>
        /// <param name="comm">Port口通道访问类</param>
        /// <param name="param">Comm参数表</param>
        /// <param name="interval">间隔</param>
        /// <param name="channels">通道列表</param>
        /// <returns></returns>
        public override bool SetConfig(MelviRix.Driver.IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Only the communication parameters are kept, and Connect needs them. The interval and
            // the channel list are ignored.
            _commParam = param;
            return true;
        }

        /// <summary>
        /// 更新通道的信息。遇到WebUi已经设置了每个通道信息包括工程量程等信息,然后保存到quantity表中,因为上层调用的是这个push数据的接口来更新的。
        ///                随着版本升级，此函数务必执行内存中的信息的更新。
        /// </summary>
        /// <param name="channels">通道列表</param>
        public override void UpdateChannelInfo(List<ChannelInfo> channels)
        { }

        /// <summary>
        /// 读取每个通道的采样值
        /// </summary>
        /// <param name="udpClient">udp客户端</param>
        /// <param name="cardId">卡片id</param>
        /// <param name="values">结果值列表</param>
        /// <returns>是否成功读取</returns>
        private bool ReadChannelValues(UdpClient udpClient, byte cardId, out List<float> values)
        {
            values = null;

            byte[] regDatas;
            // Four registers starting at 0x0001 give 16 payload bytes, one 4-byte float per
            // channel.
            bool result = ReadRegisters(udpClient, cardId, 0x0001, (ushort)ChannelCount, out regDatas);
            if(result && regDatas != null && regDatas.Length == ChannelCount * 4)
            {
                values = new List<float>();
                for (int i = 0; i < ChannelCount; i++)
                {
                    // BitConverter reads in the host's byte order. Channel i occupies bytes
                    // 4i..4i+3.
                    float value = BitConverter.ToSingle(regDatas, i * 4);
                    values.Add(value);
                }
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// 读取卡片信息
        /// </summary>
        /// <param name="udpClient">udp客户端</param>
        /// <param name="cardId">卡片ID</param>
        /// <param name="channelCount">通道数[本函数无实际意义，固定返回4]</param>
        /// <param name="cardType">卡片类型</param>
        /// <param name="significantDigits">有效数字位数</param>
        private bool ReadCardInfo(UdpClient udpClient, byte cardId, out int channelCount, out CardType cardType, out List<int> significantDigits)
        {
            channelCount      = ChannelCount;  //保存信息没有通道数，固定返回4
            cardType          = CardType.ACCurrent;
            significantDigits = null;

            byte[] regDatas;
            // Two registers from 0x0005 give 8 bytes. Bytes 0..1 hold the digit nibbles and bytes
            // 4..7 hold the card type.
            bool result = ReadRegisters(udpClient, cardId, 0x0005, 2, out regDatas);
            if(result && regDatas != null && regDatas.Length == 8)
            {
                int cardTypeInt = BitConverter.ToInt32(regDatas, 4);
                // The cast accepts any int. Values outside 0..3 are treated like current cards by
                // the switches in ReadChannelInfo.
                cardType = (CardType)cardTypeInt;

                significantDigits = new List<int>();
                int digitRegData = BitConverter.ToInt16(regDatas, 0);
                int mask = 0x000F;
                for (int i = 0; i < ChannelCount; i++)
                {
                    // Channel i takes bits 4i..4i+3. For example, 0x4321 yields digits 1, 2, 3, 4
                    // for channels 1..4. The sign extension from ToInt16 does not matter, because
                    // the mask and shift keep only the 4 selected bits.
                    mask = 0x000F << (i * 4);
                    int singleRegData = (digitRegData & mask) >> (i * 4);
                    significantDigits.Add(singleRegData);
                }
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// 读取卡片的版本号
        /// </summary>
        /// <param name="udpClient">udp客户端</param>
        /// <param name="cardId">卡片id</param>
        /// <param name="versionStr">版本号字符串</param>
        /// <returns>是否成功读取</returns>
        private bool ReadCardVersion(UdpClient udpClient, byte cardId, out string versionStr)
        {
            versionStr = "";
            byte[] regDatas;
            // Nine registers from 0xF800 give 36 bytes of text.
            bool result = ReadRegisters(udpClient, cardId, 0xF800, 9, out regDatas);
            if (result)
            {
                versionStr = System.Text.Encoding.UTF8.GetString(regDatas);
                // Zero padding after the text is removed, so a shorter version string is not
                // followed by NUL characters.
                versionStr = versionStr.TrimEnd('\0');
            }
            return result;
        }

        /// <summary>
        /// 读取寄存器
        /// </summary>
        /// <param name="udpClient">udp客户端</param>
        /// <param name="cardId">卡片id</param>
        /// <param name="startReg">起始寄存器地址</param>
        /// <param name="regCount">寄存器个数(1代表32位/4字节)</param>
        /// <param name="regDatas">寄存器数据数组</param>
        /// <returns>是否成功读取</returns>
        private bool ReadRegisters(UdpClient udpClient, byte cardId, ushort startReg, ushort regCount, out byte[] regDatas)
        {
            bool bflag = false;
            regDatas = null;
            try
            {
                // Request layout: [0] 0x1A; [1..2] 0x000C read as a ushort, the 12-byte frame
                // length; [3] card id; [4..5] start register; [6..7] register count; [8..9]
                // checksum; [10..11] trailer 0x0A 0x0D. Multi-byte fields use BitConverter's host
                // byte order.
                byte[] sentDatas = new byte[12];
                sentDatas[0] = 0x1A;
                sentDatas[1] = 0x0C;
                sentDatas[2] = 0x00;
                sentDatas[3] = cardId;
                Array.Copy(BitConverter.GetBytes(startReg), 0, sentDatas, 4, 2);
                Array.Copy(BitConverter.GetBytes(regCount), 0, sentDatas, 6, 2);
                sentDatas[10] = 0x0A;
                sentDatas[11] = 0x0D;
                // The checksum skips its own two slots (8 and 9), which are still zero here, and
                // sums the other ten bytes.
                ushort sentChecksum = CalcChecksum(sentDatas, 8, 9);
                Array.Copy(BitConverter.GetBytes(sentChecksum), 0, sentDatas, 8, 2);

                if(udpClient.Send(sentDatas, sentDatas.Length) == sentDatas.Length)
                {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] receiveDatas = udpClient.Receive(ref remote);
                    // 0x8A marks a reply. More than 13 bytes means at least the fixed frame plus
                    // some payload.
                    if(receiveDatas != null && receiveDatas[0] == 0x8A && receiveDatas.Length > 13)
                    {
                        int receivedLen = BitConverter.ToUInt16(receiveDatas, 1);
                        // A reply is accepted only if its embedded length equals both the datagram
                        // size and 13 + 4 × regCount, it ends with 0x0A 0x0D, and its checksum
                        // (the two bytes before the trailer) equals the sum of all other bytes.
                        // For example, reading 4 registers needs a 29-byte reply with data at
                        // 9..24, checksum at 25..26 and trailer at 27..28.
                        if(receivedLen == receiveDatas.Length 
                           && receivedLen == 13 + regCount * 4 
                           && receiveDatas[receivedLen - 2] == 0x0A 
                           && receiveDatas[receivedLen - 1] == 0x0D
                           && CalcChecksum(receiveDatas, receivedLen - 3, receivedLen - 4) == BitConverter.ToUInt16(receiveDatas, receivedLen - 4))
                        {
                            byte receivedCardId   = receiveDatas[3];
                            ushort receivedStartReg = BitConverter.ToUInt16(receiveDatas, 4);
                            ushort receivedRegCount = BitConverter.ToUInt16(receiveDatas, 6);
                            // The echoed card id, start register and count must match the request,
                            // so a reply to a different request is rejected.
                            if(cardId == receivedCardId && startReg == receivedStartReg && regCount == receivedRegCount)
                            {
                                regDatas = new byte[regCount * 4];
                                // The payload starts after the 9-byte header. Callers receive
                                // exactly regCount × 4 bytes.
                                Array.Copy(receiveDatas, 9, regDatas, 0, regCount * 4);
                                bflag = true;
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Socket timeouts, sends on a null client and similar failures end here. The
                // method then returns false with regDatas null.
                LogWriter.Instance.WriteToLog(ex);
            }
            return bflag;
        }

        /// <summary>
        /// 计算校验码
        /// </summary>
        /// <param name="datas">数据</param>
        /// <param name="excludeIndex1">排除的索引1</param>
        /// <param name="excludeIndex2">排除的索引2</param>
        /// <returns></returns>
        private ushort CalcChecksum(byte[] datas, int excludeIndex1, int excludeIndex2)
        {
            ushort ret = 0;
            for (int i = 0; i < datas.Length; i++)
            {
                if(i != excludeIndex1 && i != excludeIndex2)
                {
                    // The sum is kept in a ushort, so it wraps modulo 65536 and only the low 16
                    // bits of the byte total are compared.
                    ret += datas[i];
                }
            }
            return ret;
        }

    }
}

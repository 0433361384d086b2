/*
 * Drives a PICO-type oscilloscope through a helper driver executable that sits next to this
 * assembly, talking to it over a local CommConnection with numbered request and acknowledgement
 * packets. Open launches the driver, reads its port from cfg.ini and parses the
 * semicolon-separated host string into a sample rate and channel settings. It then connects, opens
 * the device, stops acquisition, sends the channel settings, reads the AD min/max and builds the
 * Device description. Every later exchange goes through TryCommExecute, which runs only while a
 * connection exists and drops the connection on any exception, so calls made before a successful
 * Open return false or defaults. Most payloads are UTF-8 JSON, except the sample data
 * acknowledgement, which is a binary layout cached per latch range.
 */
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;
using MelviRix.Osci.SimplenessComm;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace MelviRix.Osci
{
    public class PICO2000Comm : IOsciDeviceComm
    {
        #region Struct Define
        /// <summary>
        /// Each acknowledgement code is its request code with 0x10000000 added. For example,
        /// request 0x00000005 is answered by 0x10000005. Callers compare the received ack type with
        /// the expected code before parsing the payload.
        /// </summary>
        private enum AckPacketType
        {
            PACKETTYPE_GET_DEV_STATUS_ACK = 0x10000001,
            PACKETTYPE_GET_LATCH_COUNT_ACK = 0x10000002,
            PACKETTYPE_OPEN_DEV_ACK = 0x10000003,
            PACKETTYPE_CLOSE_DEV_ACK = 0x10000004,
            PACKETTYPE_SET_CHANNELS_ACK = 0x10000005,
            PACKETTYPE_GET_CHANNELS_ACK = 0x10000006,
            PACKETTYPE_GET_MINMAX_ACK = 0x10000007,
            PACKETTYPE_START_ACQ_ACK = 0x10000008,
            PACKETTYPE_STOP_ACQ_ACK = 0x10000009,
            PACKETTYPE_EXE_LATCH_ACK = 0x1000000A,
            PACKETTYPE_GET_DATAS_ACK = 0x1000000B,
            PACKETTYPE_TEST_ACK = 0x11000000,
        }

        /// <summary>
        /// Passed as the packet type to SendAndRecvPacket. Only GET_DATAS and SET_CHANNELS carry a
        /// JSON body here; the other requests used in this class send null.
        /// </summary>
        private enum ReqPacketType
        {
            PACKETTYPE_GET_DEV_STATUS_REQ = 0x00000001,
            PACKETTYPE_GET_LATCH_COUNT_REQ = 0x00000002,
            PACKETTYPE_OPEN_DEV_REQ = 0x00000003,
            PACKETTYPE_CLOSE_DEV_REQ = 0x00000004,
            PACKETTYPE_SET_CHANNELS_REQ = 0x00000005,
            PACKETTYPE_GET_CHANNELS_REQ = 0x00000006,
            PACKETTYPE_GET_MINMAX_REQ = 0x00000007,
            PACKETTYPE_START_ACQ_REQ = 0x00000008,
            PACKETTYPE_STOP_ACQ_REQ = 0x00000009,
            PACKETTYPE_EXE_LATCH_REQ = 0x0000000A,
            PACKETTYPE_GET_DATAS_REQ = 0x0000000B,
            PACKETTYPE_TEST_REQ = 0x01000000,
        }

        /// <summary>
        /// JSON reply to GET_DEV_STATUS. GetDevStatus and IsRunning count the device as acquiring
        /// only when both flags are true.
        /// </summary>
        private class DevSts
        {
            public bool IsOpened { get; set; }
            public bool IsAcqStarted { get; set; }
        }

        /// <summary>
        /// JSON reply shared by close, latch, set-channels, start and stop requests. Only Succeed
        /// is read.
        /// </summary>
        private class ExecuteResult
        {
            public bool Succeed { get; set; }
        }

        /// <summary>
        /// JSON reply to OPEN_DEV. Model, FirmVer and SerialNo are copied into the Device built by
        /// Open.
        /// </summary>
        private class OpenDevResult
        {
            public bool Succeed { get; set; }
            public string Model { get; set; }
            public string FirmVer { get; set; }
            public string SerialNo { get; set; }
        }

        /// <summary>
        /// JSON reply to GET_MINMAX. Max becomes the divisor in each channel's Scale, so Open
        /// requires Succeed before it builds any channel.
        /// </summary>
        private class ADMinMaxResult
        {
            public bool Succeed { get; set; }
            public short Min { get; set; }
            public short Max { get; set; }
        }

        private class LatchCountResult
        {
            public long LatchCount { get; set; }
        }

        /// <summary>
        /// Inclusive sample range sent with GET_DATAS. GetRawData sets StartNo to lastLatchCount
        /// and EndNo to latchCount - 1, so 100 and 150 request samples 100 through 149.
        /// </summary>
        private class ReqDataPacket
        {
            public long StartNo { get; set; }
            public long EndNo { get; set; }
        }

        /// <summary>
        /// The enum name is passed to the driver as /TYPE=PICO2K or /TYPE=PICO4K. It also selects
        /// which cfg.ini key holds the port.
        /// </summary>
        public enum PICODevType
        {
            PICO2K = 0,
            PICO4K = 1
        }

        /// <summary>
        /// Serialized into the SET_CHANNELS request. StringEnumConverter writes Coupling and Range
        /// as enum names instead of numbers.
        /// </summary>
        private class ChannelConfig
        {
            public bool Enable { get; set; }
            [JsonConverter(typeof(StringEnumConverter))]
            public CouplingMode Coupling { get; set; }
            [JsonConverter(typeof(StringEnumConverter))]
            public RangeType Range { get; set; }
            public float Offset { get; set; }
        }

        /// <summary>
        /// Built only by ParseDeviceParams. ChannelConfigs holds 4 or 8 entries, indexed by channel
        /// letter, with A at index 0.
        /// </summary>
        private class DeviceConfigPacket
        {
            public long SampleRate { get; set; }
            public List<ChannelConfig> ChannelConfigs { get; set; }
        }

        /// <summary>
        /// Holds one GET_DATAS reply for all channels of one latch range. ChannelDatas is indexed
        /// by channel number and holds null for channels the driver marked invalid.
        /// </summary>
        private class PreGotDataInfo
        {
            public long LastLatchCount { get; set; }
            public long LatchCount { get; set; }
            public List<byte[]> ChannelDatas { get; set; }
        }
        #endregion


        /// <summary>
        /// A null value means there is no usable connection. Open sets it, while Close and a
        /// throwing TryCommExecute action clear it.
        /// </summary>
        private CommConnection _commConnection = null;
        /// <summary>
        /// Cache key is the pair (LastLatchCount, LatchCount). GetRawData replaces or clears it
        /// whenever that pair changes.
        /// </summary>
        private PreGotDataInfo _preGotDataInfo = null;
        private PICODevType _devType;

        #region Implement IOsciDeviceComm
        public OsciDevice Device
        {
            get;
            set;
        }

        /// <summary>
        /// Only stores the type. The driver process is started by Open, not here.
        /// </summary>
        public PICO2000Comm(PICODevType devType)
        {
            _devType = devType;
        }

        /// <summary>
        /// Stub: showing or hiding channels is not supported and always reports false.
        /// </summary>
        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            return false;
        }

        /// <summary>
        /// Sends CLOSE_DEV when connected, then tears down the local connection whatever the device
        /// answered, so the next Open connects afresh.
        /// </summary>
        public void Close()
        {
            bool ret = false;

            TryCommExecute((conn) => {
                int nAckType = 0;
                byte[] pAckPacket;

                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_CLOSE_DEV_REQ, null, out nAckType, out pAckPacket))
                {
                    if (nAckType == (int)AckPacketType.PACKETTYPE_CLOSE_DEV_ACK)
                    {
                        ExecuteResult rsp;

                        if (ParseJsonResultPacket<ExecuteResult>(pAckPacket, out rsp) && rsp != null)
                        {
                            ret = rsp.Succeed;
                        }
                    }
                }
            });

            // _commConnection may already be null if the close exchange threw, because
            // TryCommExecute clears it in that case.
            if (_commConnection != null)
            {
                if (_commConnection.IsConnected())
                {
                    _commConnection.Close();
                }
                _commConnection = null;
            }
        }

        /// <summary>
        /// Returns true only when the ack type matches and the JSON reply has Succeed set. It
        /// returns false when not connected or on any exchange error.
        /// </summary>
        public bool ExecLatch()
        {
            bool ret = false;

            TryCommExecute((conn) => {
                int nAckType = 0;
                byte[] pAckPacket;

                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_EXE_LATCH_REQ, null, out nAckType, out pAckPacket))
                {
                    if (nAckType == (int)AckPacketType.PACKETTYPE_EXE_LATCH_ACK)
                    {
                        ExecuteResult rsp = null;

                        if (ParseJsonResultPacket<ExecuteResult>(pAckPacket, out rsp) && rsp != null)
                        {
                            ret = rsp.Succeed;
                        }
                    }
                }
            });

            return ret;
        }

        /// <summary>
        /// Reports the local clock, not a time read from the device, and always succeeds.
        /// </summary>
        public bool GetAcqStartTime(out DateTime startTime)
        {
            startTime = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Local clock; no device query is made.
        /// </summary>
        public DateTime GetDeviceTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// isRec is always false because recording is not supported. isAcq needs the device to be
        /// both opened and acquiring.
        /// </summary>
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            isAcq = false;
            isRec = false;

            bool ret = false;
            DevSts sts = null;

            TryCommExecute((conn) => {
                int nAckType = 0;
                byte[] pAckPacket;

                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_GET_DEV_STATUS_REQ, null, out nAckType, out pAckPacket))
                {
                    if (nAckType == (int)AckPacketType.PACKETTYPE_GET_DEV_STATUS_ACK && ParseJsonResultPacket<DevSts>(pAckPacket, out sts))
                    {
                        ret = true;
                    }
                }
            });

            // ParseJsonResultPacket returns true with a null result for a JSON "null" body, so sts
            // is checked again here. ret can be true while both outputs stay false.
            if (ret && sts != null)
            {
                isAcq = sts.IsOpened && sts.IsAcqStarted;
                isRec = false;
            }

            return ret;
        }

        /// <summary>
        /// Stub: no file data is reported.
        /// </summary>
        public long GetFileDataNum()
        {
            return 0;
        }

        /// <summary>
        /// reachEnd is always false. count stays 0 when the exchange fails, and the trace line then
        /// logs 0.
        /// </summary>
        public bool GetLatchCount(out long count, out bool reachEnd)
        {
            bool ret = false;

            reachEnd = false;
            count = 0;

            LatchCountResult result = null;

            TryCommExecute((conn) => {
                int nAckType = 0;
                byte[] pAckPacket;

                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_GET_LATCH_COUNT_REQ, null, out nAckType, out pAckPacket))
                {
                    if (nAckType == (int)AckPacketType.PACKETTYPE_GET_LATCH_COUNT_ACK && ParseJsonResultPacket<LatchCountResult>(pAckPacket, out result) && result != null)
                    {
                        ret = true;
                    }
                }
            });

            if (ret && result != null)
            {
                count = result.LatchCount;
            }

            Trace.WriteLine(string.Format("PICO  GetLatchCount: {0}.", count));
            return ret;
        }

        //dataCount 表示内存中数据的数量
        //此接口 lastLatchCount -> latchCount 数据都要得到
        //此接口会被多次以相同参数调用
        public bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            // The data are fetched once for all channels and cached. Repeated calls with the same
            // latch range, one per channel, are answered from _preGotDataInfo without another
            // round trip.
            bool ret = false;

            if (_preGotDataInfo == null || _preGotDataInfo.LastLatchCount != lastLatchCount || _preGotDataInfo.LatchCount != latchCount)
            {
                // The cache is cleared before fetching, so a failed or malformed reply leaves
                // nothing stale and the method returns false.
                _preGotDataInfo = null;
                TryCommExecute((conn) => {
                    ReqDataPacket reqPacket = new ReqDataPacket();
                    reqPacket.StartNo = lastLatchCount;
                    reqPacket.EndNo = latchCount - 1;
                    Trace.WriteLine(string.Format("PICO GetRawData: {0} ~ {1}.", lastLatchCount, latchCount));
                    byte[] buf = MakeJsonPacketData(reqPacket);
                    int nAckType = 0;
                    byte[] pAckPacket;

                    if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_GET_DATAS_REQ, buf, out nAckType, out pAckPacket))
                    {
                        // Binary layout: byte 0 is a status equal to 1, byte 1 is the channel
                        // count n, and bytes 4 to 4+n-1 are validity flags. An int32 sample count
                        // follows at offset 4+n, in the machine's byte order, and then two bytes
                        // per sample for each valid channel in turn.
                        if (nAckType == (int)AckPacketType.PACKETTYPE_GET_DATAS_ACK && pAckPacket[0] == 1 && pAckPacket.Length > 8)
                        {
                            PreGotDataInfo gotInfo = new PreGotDataInfo();
                            gotInfo.LastLatchCount = lastLatchCount;
                            gotInfo.LatchCount = latchCount;
                            gotInfo.ChannelDatas = new List<byte[]>();

                            int tchNum = pAckPacket[1];
                            bool[] isValids = new bool[tchNum];

                            for (int ch = 0; ch < tchNum; ch++)
                            {
                                isValids[ch] = pAckPacket[4 + ch] == 1;
                            }

                            // Example with n = 4 and only A and C valid, holding 1000 samples: the
                            // count is at bytes 8 to 11. A's data starts at 12 and C's at 2012,
                            // while B and D get null entries.
                            int datanum = BitConverter.ToInt32(pAckPacket, 4 + tchNum);
                            int startIndex = 4 + tchNum + 4;

                            for (int i = 0; i < tchNum; i++)
                            {
                                byte[] chData = null;

                                if (isValids[i])
                                {
                                    // Two bytes per sample, matching the dataCount = Length / 2
                                    // computed on return.
                                    chData = new byte[datanum * 2];
                                    Array.Copy(pAckPacket, startIndex, chData, 0, datanum * 2);
                                    startIndex += datanum * 2;
                                }

                                // A null entry is still added for an invalid channel, so list
                                // positions keep matching the channel numbers that callers pass as
                                // chNo.
                                gotInfo.ChannelDatas.Add(chData);
                            }

                            _preGotDataInfo = gotInfo;
                        }
                    }
                });
            }

            if (_preGotDataInfo != null)
            {
                // chNo indexes the cached list directly. An invalid channel yields null data with
                // dataCount 0, but still returns true.
                data = _preGotDataInfo.ChannelDatas[chNo];
                dataCount = data != null ? data.Length / 2 : 0;
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Stub: always reports status condition 0.
        /// </summary>
        public int GetStatusCondition()
        {
            return 0;
        }

        /// <summary>
        /// Sends the same status request as GetDevStatus but returns only the acquiring flag. The
        /// result is false when not connected or on any failure.
        /// </summary>
        public bool IsRunning()
        {
            bool isRunning = false;

            TryCommExecute((conn) => {
                int nAckType = 0;
                byte[] pAckPacket;

                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_GET_DEV_STATUS_REQ, null, out nAckType, out pAckPacket))
                {
                    if (nAckType == (int)AckPacketType.PACKETTYPE_GET_DEV_STATUS_ACK)
                    {
                        DevSts sts = null;

                        if (ParseJsonResultPacket<DevSts>(pAckPacket, out sts))
                        {
                            isRunning = sts.IsOpened && sts.IsAcqStarted;
                        }
                    }
                }
            });

            return isRunning;
        }

        /// <summary>
        /// Order matters: start the driver, parse the host string, connect, open the device, stop
        /// acquisition, send channel settings, then read the AD range. Only when every step
        /// succeeds is Device replaced and true returned.
        /// </summary>
        public bool Open(string host)
        {
            DeviceConfigPacket devCfg = null;

            // 启动 PICO 装载程序
            ushort port = 0;
            // port is 22002 even when starting the driver fails, because StartPICODriverProcess
            // assigns it first, so a connection is still attempted. After a successful launch the
            // method waits one second before connecting.
            if (StartPICODriverProcess(out port))
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("PICO2000 driver portNo: {0}.", port));
                Thread.Sleep(1000);
            }

            // host is split before any try block, so a null host throws out of Open. A string that
            // fails to parse returns false after the driver has already been launched.
            if (ParseDeviceParams(host, out devCfg) && devCfg != null)
            {
                bool ret = false;
                OpenDevResult openResult = null;

                // An existing connection is reused. A failed Connect or an exception leaves the
                // field null, so the TryCommExecute below does nothing and Open returns false.
                if (this._commConnection == null)
                {
                    this._commConnection = new CommConnection();
                    try
                    {
                        if (!this._commConnection.Connect("localhost", port))
                        {
                            this._commConnection = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        this._commConnection = null;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Open PICO2000 driver connection failed.");
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }

                TryCommExecute((conn) => {
                    int nAckType = 0;
                    byte[] pAckPacket;

                    if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_OPEN_DEV_REQ, null, out nAckType, out pAckPacket))
                    {
                        if (nAckType == (int)AckPacketType.PACKETTYPE_OPEN_DEV_ACK && ParseJsonResultPacket<OpenDevResult>(pAckPacket, out openResult) && openResult != null)
                        {
                            ret = openResult.Succeed;
                        }
                    }
                });

                if (ret)
                {
                    // Acquisition is stopped before the channel settings are sent. Its own result
                    // is ignored.
                    this.StopAcq();
                    ret = false;
                    ADMinMaxResult minMaxResult = null;
                    // SET_CHANNELS and GET_MINMAX are chained in one action. GET_MINMAX is sent
                    // only after the settings were accepted, and ret becomes true only when both
                    // replies report success.
                    TryCommExecute((conn) => {
                        byte[] buf = MakeJsonPacketData(devCfg);

                        int nAckType = 0;
                        byte[] pAckPacket;

                        if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_SET_CHANNELS_REQ, buf, out nAckType, out pAckPacket))
                        {
                            if (nAckType == (int)AckPacketType.PACKETTYPE_SET_CHANNELS_ACK)
                            {
                                ExecuteResult rsp = null;

                                if (ParseJsonResultPacket<ExecuteResult>(pAckPacket, out rsp) && rsp != null && rsp.Succeed)
                                {
                                    if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_GET_MINMAX_REQ, null, out nAckType, out pAckPacket))
                                    {
                                        if (nAckType == (int)AckPacketType.PACKETTYPE_GET_MINMAX_ACK && ParseJsonResultPacket<ADMinMaxResult>(pAckPacket, out minMaxResult) && minMaxResult != null && minMaxResult.Succeed)
                                        {
                                            ret = true;
                                        }
                                    }
                                }
                            }
                        }
                    });

                    if (ret)
                    {                        
                        // Acquisition mode, pre-trigger, record time and logic type are fixed
                        // values. Only model, firmware, serial number and sample rate come from
                        // the device or the host string.
                        Device = new OsciDevice()
                        {
                            AcquisitionMode = AcquisitionModeType.Repeat,
                            DevModel = openResult.Model,
                            FirmVersion = openResult.FirmVer,
                            LogicType = MultiLogicType.New,
                            SampleRate = devCfg.SampleRate,
                            SerialNo = openResult.SerialNo,
                            PreTrigger = 0,
                            RecordTime = 100000000,
                            Channels = new List<OsciChannel>(),
                            NotAllowedChannels = new List<OsciChannel>()
                        };

                        // Indexed by channel number. ChannelConfigs has at most 8 entries, so
                        // every index stays inside this array.
                        string[] chLabels = new string[8]
                        {
                            "A", "B", "C", "D", "E", "F", "G", "H"
                        };
                        
                        // Only enabled channels are added. ChNo keeps the configuration index
                        // rather than the position in Channels, so channel C stays number 2 even
                        // when B is disabled.
                        for (int ch = 0; ch < devCfg.ChannelConfigs.Count; ch++)
                        {
                            if (devCfg.ChannelConfigs[ch].Enable)
                            {
                                Device.Channels.Add(new OsciChannel()
                                {
                                    ChNo = ch,
                                    SubChNo = 0,
                                    ChLabel = chLabels[ch],
                                    Visible = true,
                                    Coupling = devCfg.ChannelConfigs[ch].Coupling,
                                    Probe = ProbeType.P1X,
                                    Range = devCfg.ChannelConfigs[ch].Range,
                                    Offset = 0,
                                    Scale = (int)(devCfg.ChannelConfigs[ch].Range) / 1000.0 / minMaxResult.Max,      // 表示AD值等于1时，表示的电压值
                                    SampleRateRatio = 1,      // 都是 1
                                    Unit = "V"
                                });
                            }
                        }
                    }
                }

                return ret;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Stub: no settings are read from the device; it reports success.
        /// </summary>
        public bool ReceiveSetting()
        {
            return true;
        }

        /// <summary>
        /// Same as the parameterless overload: allowedModel is not checked and true is returned.
        /// </summary>
        public bool ReceiveSetting(string[] allowedModel)
        {
            return true;
        }

        /// <summary>
        /// Stub: saving data is not supported.
        /// </summary>
        public bool SaveData()
        {
            return false;
        }

        /// <summary>
        /// Stub: calibration command lists are not sent.
        /// </summary>
        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            return false;
        }

        /// <summary>
        /// Stub: settings are sent once during Open, so this reports success without an exchange.
        /// </summary>
        public bool SendInitSetting()
        {
            return true;
        }

        public bool SendSetting()
        {
            return true;
        }

        /// <summary>
        /// Stub: ranges are fixed by the host string given to Open; newRanges is not applied and
        /// true is returned.
        /// </summary>
        public bool SetRange(List<OsciChannel> newRanges)
        {
            return true;
        }

        /// <summary>
        /// Stub: recording to disk is not supported.
        /// </summary>
        public bool SetRecordToHD()
        {
            return false;
        }

        public bool SetupMode()
        {
            return true;
        }

        /// <summary>
        /// Returns true only when the START_ACQ reply has Succeed set. It is false when not
        /// connected.
        /// </summary>
        public bool StartAcq(bool isReadDevSampleRate = true)
        {
            bool ret = false;

            TryCommExecute((conn) => {
                int nAckType = 0;
                byte[] pAckPacket;

                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_START_ACQ_REQ, null, out nAckType, out pAckPacket))
                {
                    if (nAckType == (int)AckPacketType.PACKETTYPE_START_ACQ_ACK)
                    {
                        ExecuteResult rsp = null;

                        if (ParseJsonResultPacket<ExecuteResult>(pAckPacket, out rsp) && rsp != null)
                        {
                            ret = rsp.Succeed;
                        }
                    }
                }
            });

            return ret;
        }

        /// <summary>
        /// Stub: recording is not supported.
        /// </summary>
        public bool StartRec()
        {
            return false;
        }

        /// <summary>
        /// Open also calls this before sending channel settings. True only when the STOP_ACQ reply
        /// has Succeed set.
        /// </summary>
        public bool StopAcq()
        {
            bool ret = false;

            TryCommExecute((conn) => {
                int nAckType = 0;
                byte[] pAckPacket;

                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_STOP_ACQ_REQ, null, out nAckType, out pAckPacket))
                {
                    if (nAckType == (int)AckPacketType.PACKETTYPE_STOP_ACQ_ACK)
                    {
                        ExecuteResult rsp = null;

                        if (ParseJsonResultPacket<ExecuteResult>(pAckPacket, out rsp) && rsp != null)
                        {
                            ret = rsp.Succeed;
                        }
                    }
                }
            });

            return ret;
        }

        public bool StopRec()
        {
            return false;            
        }

        /// <summary>
        /// Stub: buf is always empty and false is returned.
        /// </summary>
        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            return false;
        }

        public bool TestSendCommand(string cmd)
        {
            return false;
        }

        public bool TurnLcdOff(string host)
        {
            return false;
        }

        public bool TurnLcdOn(string host)
        {
            return false;
        }

        /// <summary>
        /// No-op: the analyzed data number is not tracked by this device.
        /// </summary>
        public void SetAnalyzedDataNo(long dataNo)
        {
        }
        #endregion
                
        /// <summary>
        /// Returns true when the action ran without throwing, whatever the action decided. Callers
        /// therefore carry their real results out through captured locals. On an exception the
        /// error is logged and the connection is closed and cleared, so every later call returns
        /// false until Open reconnects.
        /// </summary>
        private bool TryCommExecute(Action<CommConnection> action)
        {
            bool ret = false;
            if (this._commConnection != null && this._commConnection.IsConnected())
            {
                try
                {
                    action(this._commConnection);
                    ret = true;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);

                    if (this._commConnection.IsConnected())
                    {
                        this._commConnection.Close();
                    }
                    this._commConnection = null;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns true whenever deserialization does not throw, including a JSON "null" body that
        /// yields a null result; hence the null checks at the call sites. A null data array or bad
        /// JSON throws inside the try, is swallowed, and gives false.
        /// </summary>
        private bool ParseJsonResultPacket<T>(byte[] data, out T resultPacket)
        {
            bool ret = false;
            resultPacket = default(T);

            try
            {
                string jsonStr = Encoding.UTF8.GetString(data);
                resultPacket = JsonConvert.DeserializeObject<T>(jsonStr, new JsonSerializerSettings());
                ret = true;
            }
            catch (Exception ex)
            {
            }

            return ret;
        }

        /// <summary>
        /// Returns null when serialization throws. Otherwise it returns the UTF-8 bytes of the JSON
        /// text.
        /// </summary>
        private byte[] MakeJsonPacketData(object obj)
        {
            byte[] ret = null;

            try
            {
                string jsonStr = JsonConvert.SerializeObject(obj);
                ret = Encoding.UTF8.GetBytes(jsonStr);
            }
            catch (Exception ex)
            {
            }

            return ret;
        }

        /// <summary>
        /// Expected form: rate;ch1;...;chN with exactly 4 or 8 channel entries, for example
        /// "20k;A|Y|DC|1V|0;B|N|AC|5V|0;C|Y|DC|2V|0.5;D|N|DC|1V|0". Any other part count returns
        /// false without logging.
        /// </summary>
        private bool ParseDeviceParams(string host, out DeviceConfigPacket devConfig)
        {
            bool b = false;
            devConfig = null;
            string[] splits = host.Split(new char[] {';'});

            if (splits.Length == 5 || splits.Length == 9)
            {
                try
                {
                    devConfig = new DeviceConfigPacket();

                    string s1 = splits[0];
                    int unit = 1;

                    // The suffix is a multiplier, so "20k" gives 20000 and "1M" gives 1000000. The
                    // number itself is parsed with the current culture.
                    if (s1.EndsWith("k") || s1.EndsWith("K"))
                    {
                        unit = 1000;
                        s1 = s1.Substring(0, s1.Length - 1);
                    }
                    else if (s1.EndsWith("m") || s1.EndsWith("M"))
                    {
                        unit = 1000000;
                        s1 = s1.Substring(0, s1.Length - 1);
                    }

                    devConfig.SampleRate = int.Parse(s1) * unit;
                    devConfig.ChannelConfigs = new List<ChannelConfig>();

                    // One default configuration per channel slot, disabled until a matching entry
                    // enables it.
                    int tchNum = splits.Length - 1;
                    for (int ch = 0; ch < tchNum; ch++)
                    {
                        devConfig.ChannelConfigs.Add(new ChannelConfig());
                    }

                    // Keys are uppercase and matched exactly, so "1v" or "10mV" throws
                    // KeyNotFoundException. That is caught below and the method returns false.
                    Dictionary<string, RangeType> map = new Dictionary<string, RangeType>() { 
                        {"10MV", RangeType._10mV},
                        {"20MV", RangeType._20mV},
                        {"50MV", RangeType._50mV},
                        {"100MV", RangeType._100mV},
                        {"200MV", RangeType._200mV},
                        {"500MV", RangeType._500mV},
                        {"1V", RangeType._1V},
                        {"2V", RangeType._2V},
                        {"5V", RangeType._5V},
                        {"10V", RangeType._10V},
                        {"20V", RangeType._20V},
                        {"50V", RangeType._50V},
                        {"100V", RangeType._100V},
                        {"200V", RangeType._200V},
                    };

                    for (int k = 0; k < tchNum; k++)
                    {
                        // Each entry is letter|Y-or-N|DC-or-other|range|offset. Entries without
                        // exactly five fields are skipped, leaving that slot disabled.
                        string[] chVals = splits[k + 1].Split(new char[] {'|'});

                        if (chVals.Length == 5)
                        {
                            // The letter, not the entry's position, picks the slot. A letter past
                            // the slot count, such as "E" in a 4-channel string, throws and the
                            // whole parse returns false. Any coupling other than "DC" becomes AC.
                            int i = chVals[0][0] - 'A';

                            if (i >= 0 && i < 8)
                            {
                                devConfig.ChannelConfigs[i].Enable = chVals[1] == "Y";
                                devConfig.ChannelConfigs[i].Coupling = chVals[2] == "DC" ? CouplingMode.DC : CouplingMode.AC;
                                devConfig.ChannelConfigs[i].Range = map[chVals[3]];
                                // The offset uses the invariant culture, so "0.5" parses the same
                                // on every locale.
                                devConfig.ChannelConfigs[i].Offset = float.Parse(chVals[4], CultureInfo.InvariantCulture);
                            }
                        }
                    }

                    b = true;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Parse host to PICO device config failed. host: " + host);
                    LogWriter.Instance.WriteToLog(ex);
                }
            }

            return b;
        }

        private bool StartPICODriverProcess(out ushort portNo)
        {
            // 22002 is the port used when cfg.ini is absent or has no matching key. The caller
            // receives it even if starting the process fails.
            portNo = 22002;
            bool b = false;
            string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The driver is expected in a PICO2kDriver folder beside the executing assembly. Each
            // call that finds it starts a new process.
            string exePath = Path.Combine(dllDir, "PICO2kDriver", "PICO2kDriver.exe");

            if (File.Exists(exePath))
            {
                ProcessStartInfo info = new ProcessStartInfo(exePath);
                info.CreateNoWindow = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                // With UseShellExecute set to true, CreateNoWindow has no effect and the hidden
                // WindowStyle is what hides the window.
                info.UseShellExecute = true;
                info.Arguments = "/TYPE=" + this._devType.ToString();
                try
                {
                    Process.Start(info);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Start PICO2kDriver succeed.");
                    string cfgFile = Path.Combine(dllDir, "PICO2kDriver", "cfg.ini");

                    if (File.Exists(cfgFile))
                    {
                        string fit = "PortNo";
                        // Each device type reads its own key. "4KPortNo" does not start with
                        // "PortNo", so a 2K lookup never picks up the 4K line.
                        if (this._devType == PICODevType.PICO4K)
                        {
                            fit = "4KPortNo";
                        }
                        // Every matching line overwrites portNo, so the last one in the file wins.
                        // A value after '=' that is not a number throws, and the method then
                        // returns false even though the process was already started.
                        foreach (string line in File.ReadAllLines(cfgFile))
                        {
                            if (line.StartsWith(fit))
                            {
                                string[] txts = line.Split(new char[] { '=' });
                                portNo = ushort.Parse(txts[1].Trim());
                            }
                        }
                    }

                    b = true;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Start PICO2kDriver failed.");
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Can't find the PICO driver executable file: " + exePath);
            }

            return b;
        }
    }
}

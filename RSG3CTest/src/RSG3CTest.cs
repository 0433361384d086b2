/*
 * Drives a device over a framed binary protocol in which each request carries a 32-bit command
 * word, a 4-byte parameter and a CRC. The command word is packed from six numeric fields plus a
 * query bit, and each frame is wrapped in 0x7E delimiters with 0x7D byte stuffing. Connect opens
 * the link and switches the device to remote control, then keeps the link in _comm for
 * ExecuteAndRecv and ExecuteOnDevice; ReadData and the info methods use the link passed to them
 * instead. Setters only send a frame, while getters send one and read back a single reply frame
 * whose 4-byte parameter they decode. ReadData polls eight values, keyed by ChannelTag, in a fixed
 * order and stops at the first failed exchange. A static routine exercises the driver from a
 * console.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Modbus.Utility;
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// Device driver built on DeviceCommBase that also answers the IDevCommon text commands; every
    /// exchange is synchronous and uses the single receive buffer below, so calls on one instance
    /// must not overlap.
    /// </summary>
    public class RSG3CTest : DeviceCommBase, IDevCommon
    {
        /// <summary>
        /// Channel numbers shared by ReadChannelInfo (which builds one ChannelInfo per value) and
        /// ReadData (which uses the same values as dataDict keys), so the order here fixes both.
        /// </summary>
        private enum ChannelTag
        {
            RemoteSts = 0,
            AnalogInSts = 1,
            LineSts = 2,
            GainRatio = 3,
            AnalogInVoltMin = 4,
            AnalogInVoltMax = 5,
            CurrentRatio = 6,
            CurrentLimit = 7,
            /// <summary>
            /// Count sentinel, not a channel: it equals 8 and bounds the loop in ReadChannelInfo.
            /// </summary>
            ChannelCount
        }

        public RSG3CTest()
        {
        }

        /// <summary>
        /// 20480 bytes; it sizes the receive buffer and is also the upper bound ReadErrorStatus
        /// accepts for an event-text length.
        /// </summary>
        private const int _bufSize = 10 * 1024 * 2;
        private byte[] _recvBuffer = new byte[_bufSize];
        /// <summary>
        /// Milliseconds, passed as the timeout to every send/receive pair in this class.
        /// </summary>
        private int _timeout = 3000;

        /// <summary>
        /// Set only by a successful Connect and cleared by Disconnect; the two IDevCommon methods
        /// do nothing and return false while it is null.
        /// </summary>
        private IComm _comm = null;

        /// <summary>
        /// Opens the link, waits 300 ms, asks the device for remote control, and waits 300 ms again
        /// before recording the link. The link is stored in _comm only if both the open and the
        /// remote-control command succeed, so a failed handshake leaves the text commands disabled
        /// even though the link may be open. The reconnect flag and configRecipe are not used.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            bool retValue = comm.Open();
            if (retValue == true)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Success, "Succeed to connect device.");
                // 30 * 10 = 300 ms pause between opening the link and the first command frame.
                System.Threading.Thread.Sleep(30 * 10);
                retValue = EnableRemoteControl(comm);
                if (retValue == true)
                {
                    System.Threading.Thread.Sleep(30 * 10);
                }
                if (retValue == true)
                {
                    //目前没有需要做的
                    retValue = true;
                    _comm = comm;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Success, "Succeed to connect 3CTest RSG.");
                }
                else
                {
                    retValue = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Failure, "Failed to connect 3CTest RSG.");
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Failure, "Failed to connect device.");
            }
            return retValue;
        }

        /// <summary>
        /// Returns the device to local control before closing, logs whether that succeeded, and
        /// reports true whatever the device answered.
        /// </summary>
        public override bool Disconnect(IComm comm)
        {
            if (comm != null)
            {
                bool retValue = BackToLocal(comm);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Success, string.Format("3CTest RSG switch back to local control: {0}.", retValue));
            }

            // Closes the link and clears _comm, so later text commands return false until the next
            // Connect.
            comm.Close();
            _comm = null;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Success, "Succeed to disconnect 3CTest RSG.");
            return true;
        }

        /// <summary>
        /// Handles the two query commands matched exactly by string: the reply is the device's
        /// 32-bit status as a decimal string, for example "1". On a failed exchange or an unknown
        /// command recvMessage stays empty and false is returned; unknown commands are also logged.
        /// </summary>
        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            bool retValue = false;
            recvMessage = "";

            if (_comm != null)
            {
                switch (command)
                {
                    case "IsAnalogIn?":
                        {
                            int sts = 0;
                            retValue = GetAnalogInSts(_comm, out sts);
                            if (retValue == false)
                            {
                                break;
                            }
                            recvMessage = sts.ToString();
                            break;
                        }
                    case "IsLineOn?":
                        {
                            int sts = 0;
                            retValue = GetLineSts(_comm, out sts);
                            if (retValue == false)
                            {
                                break;
                            }
                            recvMessage = sts.ToString();
                            break;
                        }
                    default:
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Failure, string.Format("3CTest RSG driver don't support this command: ({0}).", command));
                            break;
                        }
                }
            }
            return retValue;
        }

        /// <summary>
        /// Parses "NAME arg [arg]" commands split on single spaces, with the name compared
        /// case-insensitively, e.g. "CURLimit 18.5" becomes CURLIMIT with argument 18.5. A missing
        /// argument or an unparsable number throws inside the try, is logged with the command text,
        /// and yields false. Unknown names are logged and return false.
        /// </summary>
        public bool ExecuteOnDevice(string command)
        {
            bool retValue = false;
            if ((_comm != null) && (command != null))
            {
                // Split always yields at least one element, even for an empty string, so an empty
                // command reaches the switch and falls to the default branch.
                string[] array = command.Split(new char[] { ' ' });
                if (array.Length >= 1)
                {
                    try
                    {
                        string comType = array[0].ToUpper();
                        switch (comType)
                        {
                            case "CURLIMIT":
                                {
                                    // Only the current limit is parsed with the invariant culture,
                                    // so "18.5" is read the same on every machine; the integer
                                    // arguments below use the current culture.
                                    float curLimit = float.Parse(array[1], CultureInfo.InvariantCulture);
                                    retValue = SetCurrentLimit(_comm, curLimit);
                                    break;
                                }
                            case "ANALOGIN":
                                {
                                    int sts = int.Parse(array[1]);
                                    retValue = SetAnalogInSts(_comm, sts);
                                    break;
                                }
                            case "AOMM":
                                {
                                    // AOMM takes the minimum first, then the maximum: "AOMM 35 45"
                                    // gives min 35 and max 45.
                                    int minVolt = int.Parse(array[1]);
                                    int maxVolt = int.Parse(array[2]);
                                    retValue = SetAnalogInMinMax(_comm, minVolt, maxVolt);
                                    break;
                                }
                            case "CURRENTRATIO":
                                {
                                    int ratio = int.Parse(array[1]);
                                    retValue = SetCurrentRatio(_comm, ratio);
                                    break;
                                }
                            case "LINE":
                                {
                                    int sts = int.Parse(array[1]);
                                    retValue = SetLineSts(_comm, sts);
                                    break;
                                }
                            // Drops back to local control, waits 300 ms, and re-enables remote
                            // control; the result is true only if both commands were sent.
                            case "REDOREMOTE":
                                {
                                    retValue = BackToLocal(_comm);
                                    System.Threading.Thread.Sleep(300);
                                    retValue &= EnableRemoteControl(_comm);
                                    break;
                                }
                            default:
                                {
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.Configure, string.Format("Not support command: {0}.", command));
                                    break;
                                }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Failure, string.Format("Command execute failed, command: {0}.", command));
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Configure, string.Format("Not support command: {0}.", command));
                }
            }
            return retValue;
        }

        /// <summary>
        /// Returns fixed identification data without touching the device: one device type on port
        /// 5000, a URL template with a {0} placeholder for the host, and a numeric driver id.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "3CTest-RSG40C10" };
            portNos = new ushort[] { 5000 };
            configUrl = "http://{0}";
            id = 40074;
            return true;
        }

        /// <summary>
        /// No device I/O: reports an empty serial number, a 2-second polling interval, and no FIFO
        /// mode or time calibration.
        /// </summary>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            interval = new TimeSpan(0, 0, 0, 2);
            fifoMode = false;
            timeCalib = false;
            return true;
        }

        /// <summary>
        /// Builds one analog active output channel per ChannelTag value, using the enum name as
        /// both tag and comment, with range 0 to 100 and three decimals. The first three channels
        /// (remote, analog input, line status) are then overridden to BOOL with max 2 and no
        /// decimals, since ReadData stores 0 or 1 for them.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            for (int i = 0; i < (int)ChannelTag.ChannelCount; ++i)
            {
                ChannelInfo ci = new ChannelInfo()
                {
                    no = i,
                    tagNo = ((ChannelTag)i).ToString(),
                    tagComment = ((ChannelTag)i).ToString(),
                    decimalPoint = 3,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = (int)ChannelSignificance.Analog | (int)ChannelDuty.Output | (int)ChannelProperty.Active
                };
                channels.Add(ci);
            }
            channels[0].max = 2;
            channels[0].type = (int)ChannelProperty.BOOL;
            channels[0].decimalPoint = 0;
            channels[1].max = 2;
            channels[1].type = (int)ChannelProperty.BOOL;
            channels[1].decimalPoint = 0;
            channels[2].max = 2;
            channels[2].type = (int)ChannelProperty.BOOL;
            channels[2].decimalPoint = 0;
            return true;
        }

        /// <summary>
        /// Queries the device in the ChannelTag order and adds each value under its tag as a
        /// one-element list. Every step runs only while all earlier ones succeeded, so after a
        /// failure dataDict holds only the channels read before it and false is returned. When
        /// every read succeeds, the device error status is also checked and logged, without
        /// affecting the result. configChanged and sessionChanged are always false, and dataTime is
        /// the local time at the start of the call.
        /// </summary>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict,
            out bool configChanged, out bool sessionChanged)
        {
            bool retValue = false;
            # region Local Variables

            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            retValue = true;

            #endregion

            #region 设备状态

            # region 获取 是否是远程控制

            if (retValue == true)
            {
                bool isRemote = false;
                retValue &= GetRemoteSts(comm, out isRemote);
                if (retValue == true)
                {
                    dataDict.Add((int)ChannelTag.RemoteSts, new List<double>() { isRemote ? 1 : 0 });
                }
            }

            # endregion

            # region 模拟输出 板卡状态

            if (retValue == true)
            {
                // Same query word as GetAnalogInSts, sent inline here with a zero parameter.
                CommandSet cmd = new CommandSet(77, 1, 2, 5, 0, 0, true);
                byte[] param = null;
                retValue &= SendAndRecvOneLine(comm, cmd, new byte[4], out param, _timeout);
                if (retValue == true)
                {
                    // The reply parameter is read as a little-endian Int32 and stored as is, so
                    // any nonzero device value passes through unchanged.
                    int isOn = BitConverter.ToInt32(param, 0);
                    dataDict.Add((int)ChannelTag.AnalogInSts, new List<double>() { isOn });
                }
            }

            # endregion

            # region 主功率 状态

            if (retValue == true)
            {
                CommandSet cmd = new CommandSet(77, 2, 0, 0, 0, 0, true);
                byte[] param = null;
                retValue &= SendAndRecvOneLine(comm, cmd, new byte[4], out param, _timeout);
                if (retValue == true)
                {
                    int isOn = BitConverter.ToInt32(param, 0);
                    dataDict.Add((int)ChannelTag.LineSts, new List<double>() { isOn });
                }
            }

            # endregion

            # region 电流增益

            if (retValue == true)
            {
                float gainRatio = 0;
                retValue &= GetGainRatio(comm, out gainRatio);
                if (retValue == true)
                {
                    dataDict.Add((int)ChannelTag.GainRatio, new List<double>() { gainRatio });
                }
            }

            # endregion

            # region 电压输入范围

            if (retValue == true)
            {
                float minVolt = 0, maxVolt = 0;
                // Both limits come from one exchange and are added together, so either both
                // channels are present or neither is.
                retValue &= GetAnalogInMinMax(comm, out minVolt, out maxVolt);
                if (retValue == true)
                {
                    dataDict.Add((int)ChannelTag.AnalogInVoltMin, new List<double>() { minVolt });
                    dataDict.Add((int)ChannelTag.AnalogInVoltMax, new List<double>() { maxVolt });
                }
            }

            # endregion

            # region 电流 正负比

            if (retValue == true)
            {
                int ratio = 0;
                retValue &= GetCurrentRatio(comm, out ratio);
                if (retValue == true)
                {
                    dataDict.Add((int)ChannelTag.CurrentRatio, new List<double>() { ratio });
                }
            }

            # endregion

            # region 电流 输出范围

            if (retValue == true)
            {
                float curLimit = 0;
                retValue &= GetCurrentLimit(comm, out curLimit);
                if (retValue == true)
                {
                    dataDict.Add((int)ChannelTag.CurrentLimit, new List<double>() { curLimit });
                }
            }

            # endregion

            // Runs only after all channel reads succeeded; its own failures are only logged.
            if (retValue == true)
            {
                ReadErrorStatus(comm);
            }

            #endregion

            return retValue;
        }

        #region Private Operation

        /// <summary>
        /// Command word 13 without the query bit and a zero parameter; BackToLocal sends word 14
        /// the same way, and GetRemoteSts sends word 13 with the query bit set.
        /// </summary>
        private bool EnableRemoteControl(IComm comm)
        {
            CommandSet cmd = new CommandSet(13, 0, 0, 0, 0, 0, false);
            byte[] param = BitConverter.GetBytes((int)0);
            return SendCommand(comm, cmd, param, _timeout);
        }
        private bool BackToLocal(IComm comm)
        {
            CommandSet cmd = new CommandSet(14, 0, 0, 0, 0, 0, false);
            byte[] param = BitConverter.GetBytes((int)0);
            return SendCommand(comm, cmd, param, _timeout);
        }

        /// <summary>
        /// Only the first byte of the reply parameter is tested, so a remote status of 256 would
        /// read as not remote.
        /// </summary>
        private bool GetRemoteSts(IComm comm, out bool isRemote)
        {
            CommandSet cmd = new CommandSet(13, 0, 0, 0, 0, 0, true);
            byte[] param = BitConverter.GetBytes((int)0);
            isRemote = false;
            byte[] param_recv = null;
            bool retValue = SendAndRecvOneLine(comm, cmd, param, out param_recv, _timeout);
            if ((retValue == true) && (param_recv != null))
            {
                isRemote = param_recv[0] != 0;
            }
            return retValue;
        }

        /// <summary>
        /// Maps the device's gain code to a factor: 0 gives 0.1, 1 gives 1, 2 gives 10, 3 gives 20.
        /// Any other code is logged, leaves gainRatio at 0, and still returns true, because only a
        /// failed exchange is reported as false.
        /// </summary>
        private bool GetGainRatio(IComm comm, out float gainRatio)
        {
            CommandSet cmd = new CommandSet(77, 1, 2, 1, 0, 0, true);
            byte[] param = BitConverter.GetBytes((int)0);
            byte[] param_recv = null;
            bool retValue = SendAndRecvOneLine(comm, cmd, param, out param_recv, _timeout);
            gainRatio = 0;
            // param_recv is null when the exchange failed, so it is only decoded after success.
            if (retValue == false)
            {
                return retValue;
            }
            int code = BitConverter.ToInt32(param_recv, 0);
            switch (code)
            {
                case 0:
                    gainRatio = 0.1f;
                    break;
                case 1:
                    gainRatio = 1;
                    break;
                case 2:
                    gainRatio = 10;
                    break;
                case 3:
                    gainRatio = 20;
                    break;
                default:
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Failure, string.Format("Unknown gain code: {0}.", code));
                    break;
            }
            return retValue;
        }

        /// <summary>
        /// Both limits arrive in one 4-byte parameter as two little-endian Int16 values: bytes 0-1
        /// are stored as maxVolt and bytes 2-3 as minVolt.
        /// </summary>
        private bool GetAnalogInMinMax(IComm comm, out float minVolt, out float maxVolt)
        {
            CommandSet cmd = new CommandSet(77, 1, 2, 5, 3, 0, true);
            byte[] param = BitConverter.GetBytes((int)0);
            byte[] param_recv = null;
            bool retValue = SendAndRecvOneLine(comm, cmd, param, out param_recv, _timeout);
            minVolt = 0;
            maxVolt = 0;
            if (retValue == false)
            {
                return retValue;
            }
            // Offset 2 is the upper 16-bit half of the parameter.
            Int16 height = BitConverter.ToInt16(param_recv, 2);
            Int16 low = BitConverter.ToInt16(param_recv, 0);
            maxVolt = low;
            minVolt = height;
            return retValue;
        }


        /// <summary>
        /// The reply parameter is returned as a raw Int32 with no scaling; ratio stays 0 on
        /// failure.
        /// </summary>
        private bool GetCurrentRatio(IComm comm, out int ratio)
        {
            CommandSet cmd = new CommandSet(77, 1, 4, 0, 0, 0, true);
            byte[] param = BitConverter.GetBytes((int)0);
            byte[] param_recv = null;
            bool retValue = SendAndRecvOneLine(comm, cmd, param, out param_recv, _timeout);
            ratio = 0;
            if (retValue == true)
            {
                ratio = BitConverter.ToInt32(param_recv, 0);
            }
            return retValue;
        }

        /// <summary>
        /// The reply parameter is decoded as an IEEE single, matching the float that
        /// SetCurrentLimit sends.
        /// </summary>
        private bool GetCurrentLimit(IComm comm, out float curLimit)
        {
            CommandSet cmd = new CommandSet(77, 1, 2, 3, 0, 0, true);
            byte[] param = BitConverter.GetBytes((int)0);
            byte[] param_recv = null;
            bool retValue = SendAndRecvOneLine(comm, cmd, param, out param_recv, _timeout);
            curLimit = 0;
            if (retValue == true)
            {
                curLimit = BitConverter.ToSingle(param_recv, 0);
            }

            return retValue;
        }

        /// <summary>
        /// The status integer is sent as the 4-byte parameter without range checks; GetAnalogInSts
        /// reads the same field with the query bit set.
        /// </summary>
        private bool SetAnalogInSts(IComm comm, int sts)
        {
            CommandSet cmd = new CommandSet(77, 1, 2, 5, 0, 0, false);
            byte[] param = BitConverter.GetBytes((int)sts);
            return SendCommand(comm, cmd, param, _timeout);
        }
        private bool GetAnalogInSts(IComm comm, out int sts)
        {
            sts = 0;
            CommandSet cmd = new CommandSet(77, 1, 2, 5, 0, 0, true);
            byte[] param_recv = null;
            bool retValue = SendAndRecvOneLine(comm, cmd, new byte[4], out param_recv, _timeout);
            if (retValue == true)
            {
                sts = BitConverter.ToInt32(param_recv, 0);
            }
            return retValue;
        }
        /// <summary>
        /// Same pattern as SetAnalogInSts, for the line status word.
        /// </summary>
        private bool SetLineSts(IComm comm, int sts)
        {
            CommandSet cmd = new CommandSet(77, 2, 0, 0, 0, 0, false);
            byte[] param = BitConverter.GetBytes((int)sts);
            return SendCommand(comm, cmd, param, _timeout);
        }
        private bool GetLineSts(IComm comm, out int sts)
        {
            sts = 0;
            CommandSet cmd = new CommandSet(77, 2, 0, 0, 0, 0, true);
            byte[] param_recv = null;
            bool retValue = SendAndRecvOneLine(comm, cmd, new byte[4], out param_recv, _timeout);
            if (retValue == true)
            {
                sts = BitConverter.ToInt32(param_recv, 0);
            }
            return retValue;
        }
        /// <summary>
        /// Packs both limits into one integer as maxVolt * 1000 + minVolt; for "AOMM 35 45" this is
        /// 45 * 1000 + 35 = 45035, sent as its four little-endian bytes.
        /// </summary>
        private bool SetAnalogInMinMax(IComm comm, int minVolt, int maxVolt)
        {
            CommandSet cmd = new CommandSet(77, 1, 2, 5, 3, 0, false);
            byte[] param = BitConverter.GetBytes((int)(maxVolt * 1000 + minVolt));
            return SendCommand(comm, cmd, param, _timeout);
        }
        /// <summary>
        /// The float is sent as its four raw IEEE bytes, e.g. 18.5f becomes 00 00 94 41 on a
        /// little-endian host.
        /// </summary>
        private bool SetCurrentLimit(IComm comm, float curLimit)
        {
            CommandSet cmd = new CommandSet(77, 1, 2, 3, 0, 0, false);
            byte[] param = BitConverter.GetBytes(curLimit);
            return SendCommand(comm, cmd, param, _timeout);
        }
        private bool SetCurrentRatio(IComm comm, int ratio)
        {
            // This set command is built with the query flag false, like the other setters. Only
            // the request is sent and no reply is read.
            CommandSet cmd = new CommandSet(77, 1, 4, 0, 0, 0, false);
            byte[] param = BitConverter.GetBytes(ratio);
            return SendCommand(comm, cmd, param, _timeout);
        }

        /// <summary>
        /// Reads the status word and, if it is positive, reads the event-text length and then the
        /// text in 4-byte chunks, logging each step. Each chunk request puts the current offset in
        /// the command word as offset / 16 and offset % 16, e.g. offset 20 gives 1 and 4. The
        /// buffer has three spare bytes because the last chunk is always 4 bytes long; with a
        /// length of 10, the chunks land at offsets 0, 4 and 8 and fill up to index 11 of a 13-byte
        /// array.
        /// </summary>
        private void ReadErrorStatus(IComm comm)
        {
            CommandSet cmd = new CommandSet(10, 10, 0, 0, 0, 0, true);
            byte[] param = BitConverter.GetBytes((int)0);
            byte[] param_recv = null;
            bool retValue = SendAndRecvOneLine(comm, cmd, param, out param_recv, _timeout);
            if (retValue == true)
            {
                int sts = BitConverter.ToInt32(param_recv, 0);
                // Zero or a negative status means there is nothing to read, so no further requests
                // are sent.
                if (sts > 0)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Success, string.Format("RSG STB? return: {0}.", sts));
                    cmd = new CommandSet(10, 20, 2, 0, 0, 0, true);
                    retValue = SendAndRecvOneLine(comm, cmd, param, out param_recv, _timeout);
                    if (retValue == false)
                    {
                        return;
                    }
                    int count = BitConverter.ToInt32(param_recv, 0);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Success, string.Format("RSG EVENtqueueread? return: {0}.", count));
                    // Rejects negative lengths and anything larger than the receive buffer size
                    // before allocating the text buffer.
                    if ((count < 0) || (count > _bufSize))
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Failure, string.Format("RSG event info length out of range: {0}.", count));
                        return;
                    }
                    int packetLen = 0;
                    byte[] resp = new byte[count + 3];
                    // Stops at the first failed chunk; the loop ends once the copied byte count
                    // reaches or passes the reported length.
                    while ((packetLen < count) & retValue)
                    {
                        cmd = new CommandSet(3, 6, packetLen / 16, packetLen % 16, 0, 0, true);
                        retValue = SendAndRecvOneLine(comm, cmd, param, out param_recv, _timeout);
                        if (retValue == true)
                        {
                            Array.Copy(param_recv, 0, resp, packetLen, param_recv.Length);
                            packetLen = packetLen + param_recv.Length;
                        }
                    }
                    if (retValue == true)
                    {
                        // Padding from the last chunk and the spare bytes are zeros, which TrimEnd
                        // removes before logging.
                        string info = Encoding.UTF8.GetString(resp).TrimEnd('\0');
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Success, string.Format("RSG Read event info succeed, message: {0}.", info));
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Failure, "RSG Read event info failed.");
                    }
                }
            }
        }

        #endregion

        #region Send &; recv command

        /// <summary>
        /// Plain holder for the six command-word fields and the query bit; MakeSendPacket packs
        /// these values and ParseCommandSet unpacks them.
        /// </summary>
        private class CommandSet
        {
            public int L1;
            public int L2;
            public int L3;
            public int L4;
            public int L5;
            public int L6;
            public bool IsQuery;

            public CommandSet(int l1, int l2, int l3, int l4, int l5, int l6, bool isQuery = false)
            {
                L1 = l1;
                L2 = l2;
                L3 = l3;
                L4 = l4;
                L5 = l5;
                L6 = l6;
                IsQuery = isQuery;
            }

            public override string ToString()
            {
                return string.Format("{0}:{1}:{2}:{3}:{4}:{5} Query: {6}",
                    L1, L2, L3, L4, L5, L6, IsQuery);
            }
        }

        /// <summary>
        /// Sends one frame and then reads exactly one reply frame; recvParam is the reply's 4-byte
        /// parameter, or null if either step fails. The reply's command word is parsed but
        /// discarded, so a reply is not matched to its request.
        /// </summary>
        private bool SendAndRecvOneLine(IComm comm, CommandSet command, byte[] sendParam, out byte[] recvParam, int timeout)
        {
            recvParam = null;
            bool retValue = SendCommand(comm, command, sendParam, timeout);
            if (retValue == true)
            {
                CommandSet recvCmd;
                retValue = ReceivePacket(comm, out recvCmd, out recvParam, timeout);
            }
            return retValue;
        }

        /// <summary>
        /// Builds the unframed payload: five zero bytes, the command word in big-endian order at
        /// 5-8, the 4-byte parameter at 9-12, and the CRC of bytes 0-12 at 13-14. Any 0x7E or 0x7D
        /// in the result is then stuffed as 7D 5E or 7D 5D, so the payload never contains the
        /// delimiter that SendCommand wraps around it. A parameter that is not exactly 4 bytes
        /// throws ArgumentException.
        /// </summary>
        private byte[] MakeSendPacket(CommandSet command, byte[] sendParam)
        {
            if (sendParam.Length != 4)
            {
                throw new ArgumentException("Send param's length must be 4.");
            }
            byte[] retPack = new byte[15];
            retPack[0] = 0;
            retPack[1] = 0;
            retPack[2] = 0;
            retPack[3] = 0;
            retPack[4] = 0;

            // Field layout: L1 at bit 24, L2 at bit 18, L3 at 14, L4 at 10, L5 at 6, L6 at 2, and
            // the query flag at bit 1. For (77, 1, 2, 5, 0, 0, query) this is 0x4D000000 + 0x40000
            // + 0x8000 + 0x1400 + 0x02 = 0x4D049402. Values are shifted without masking, so an
            // oversized field spills into its neighbours.
            int cmdSet = 0x00000000;
            cmdSet |= command.L1 << 24;
            cmdSet |= command.L2 << 18;
            cmdSet |= command.L3 << 14;
            cmdSet |= command.L4 << 10;
            cmdSet |= command.L5 << 6;
            cmdSet |= command.L6 << 2;
            if (command.IsQuery == true)
            {
                cmdSet |= 0x02;
            }
            byte[] cmdBytes = BitConverter.GetBytes(cmdSet);
            // GetBytes yields little-endian order on a little-endian host, so copying bytes 3 down
            // to 0 writes the word most significant byte first, e.g. 4D 04 94 02.
            retPack[5] = cmdBytes[3];
            retPack[6] = cmdBytes[2];
            retPack[7] = cmdBytes[1];
            retPack[8] = cmdBytes[0];

            Array.Copy(sendParam, 0, retPack, 9, sendParam.Length);
            // The two bytes go in the order returned by the Modbus CRC helper.
            Array.Copy(CalcCrc16(retPack, 0, 13), 0, retPack, 13, 2);

            int invalidCount = retPack.Count(b => (b == 0x7E) || (b == 0x7D));
            if (invalidCount > 0)
            {
                // Each escaped byte grows by exactly one, so 15 + invalidCount is the exact
                // stuffed length.
                byte[] tmpPack = new byte[15 + invalidCount];
                int count = 0;
                foreach (byte b in retPack)
                {
                    if (b == 0x7E)
                    {
                        tmpPack[count++] = 0x7D;
                        tmpPack[count++] = 0x5E;
                    }
                    else if (b == 0x7D)
                    {
                        tmpPack[count++] = 0x7D;
                        tmpPack[count++] = 0x5D;
                    }
                    else
                    {
                        tmpPack[count++] = b;
                    }
                }
                retPack = tmpPack;
            }

            return retPack;
        }

        /// <summary>
        /// Reverses the stuffing: each byte after 0x7D is XORed with 0x20, so 5E becomes 0x7E and
        /// 5D becomes 0x7D. The unstuffed frame must be exactly 15 bytes and pass the CRC check,
        /// otherwise it is logged and false is returned with null outputs. On success, the command
        /// word at 5-8 and the parameter at 9-12 are extracted.
        /// </summary>
        private bool ParsePacketParam(byte[] packet, out CommandSet command, out byte[] param)
        {
            bool retValue = false;
            command = null;
            param = null;
            // Unstuffing never lengthens data, so twice the input size is more than enough.
            byte[] tmpPacket = new byte[packet.Length * 2];
            int validCount = 0;

            bool lastTransFlag = false;
            foreach (byte b in packet)
            {
                if (lastTransFlag == false)
                {
                    if (b == 0x7D)
                    {
                        lastTransFlag = true;
                    }
                    else
                    {
                        tmpPacket[validCount++] = b;
                    }
                }
                else
                {
                    tmpPacket[validCount++] = (byte)(b ^ 0x20);
                    lastTransFlag = false;
                }
            }
            int packetLen = validCount;
            if (packetLen == 15)
            {
                byte[] crc = CalcCrc16(tmpPacket, 0, packetLen - 2);
                // The received byte at 13 is compared with element 1 of the computed CRC array and
                // the byte at 14 with element 0.
                if ((crc[1] == tmpPacket[packetLen - 2]) && (crc[0] == tmpPacket[packetLen - 1]))
                {
                    byte[] cmdBytes = new byte[4];
                    Array.Copy(tmpPacket, 5, cmdBytes, 0, 4);
                    command = ParseCommandSet(cmdBytes);
                    param = new byte[4];
                    Array.Copy(tmpPacket, 9, param, 0, 4);
                    retValue = true;
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Failure, string.Format("3CTest RSG recv packet crc not right."));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Failure, string.Format("3CTest RSG recv packet length is not desired, desired: {0}, received: {1}.", 15, packetLen));
            }

            return retValue;
        }

        /// <summary>
        /// Reverses the big-endian wire bytes before BitConverter reads them, then extracts each
        /// field with the mask matching the shift used when the word is sent. L1 is masked to 7
        /// bits, L2 to 6, and L3 through L6 to 4 bits each; bit 1 is the query flag.
        /// </summary>
        private CommandSet ParseCommandSet(byte[] cmdBytes)
        {
            byte[] reverseBytes = new byte[cmdBytes.Length];
            for (int i = 0; i < reverseBytes.Length; ++i)
            {
                reverseBytes[i] = cmdBytes[cmdBytes.Length - 1 - i];
            }
            int cmdSet = BitConverter.ToInt32(reverseBytes, 0);
            int l1 = (cmdSet & 0x7F000000) >> 24;
            int l2 = (cmdSet & 0x00FC0000) >> 18;
            int l3 = (cmdSet & 0x0003C000) >> 14;
            int l4 = (cmdSet & 0x00003C00) >> 10;
            int l5 = (cmdSet & 0x000003C0) >> 6;
            int l6 = (cmdSet & 0x0000003C) >> 2;
            bool isQuery = (cmdSet & 0x00000002) != 0;
            return new CommandSet(l1, l2, l3, l4, l5, l6, isQuery);
        }

        /// <summary>
        /// Copies the slice first because the Modbus helper takes a whole array, so only bytes
        /// start to start+len-1 enter the CRC.
        /// </summary>
        private byte[] CalcCrc16(byte[] packet, int start, int len)
        {
            byte[] tmp = new byte[len];
            Array.Copy(packet, start, tmp, 0, len);
            return ModbusUtility.CalculateCrc(tmp);
        }

        /// <summary>
        /// Wraps the stuffed payload with a 0x7E byte at each end and sends it in one call; the
        /// timeout argument is not used here.
        /// </summary>
        private bool SendCommand(IComm comm, CommandSet command, byte[] sendParam, int timeout)
        {
            byte[] sendPack = MakeSendPacket(command, sendParam);
            byte[] tmpPack = new byte[sendPack.Length + 2];
            tmpPack[0] = 0x7E;
            tmpPack[sendPack.Length + 1] = 0x7E;
            Array.Copy(sendPack, 0, tmpPack, 1, sendPack.Length);

            return comm.Send(tmpPack, tmpPack.Length);
        }

        /// <summary>
        /// Reads one delimited frame and parses it; on any failure command and param stay null.
        /// </summary>
        private bool ReceivePacket(IComm comm, out CommandSet command, out byte[] param, int timeout)
        {
            byte[] packet;
            bool retValue = ReceiveLine(comm, out packet, timeout);
            param = null;
            command = null;
            if (retValue == true)
            {
                retValue &= ParsePacketParam(packet, out command, out param);
            }
            return retValue;
        }

        /// <summary>
        /// Receives into a one-byte header with 0x7E as the terminator, and only if exactly one
        /// byte arrived does it read the frame body into the shared _recvBuffer with the same
        /// terminator. The last received byte is dropped from the copy. Because _recvBuffer is
        /// reused by every call, the frame is copied out before returning. If the body read reports
        /// one byte or fewer, packet stays null even when retValue is true.
        /// </summary>
        private bool ReceiveLine(IComm comm, out byte[] packet, int timeout)
        {
            packet = null;
            int packetLength = 0;
            byte[] header = new byte[1];
            bool retValue = comm.Receive(header, ref packetLength, timeout, new byte[] { 0x7E });
            if ((retValue == true) && (packetLength == 1))
            {
                retValue = comm.Receive(_recvBuffer, ref packetLength, timeout, new byte[] { 0x7E });
            }

            if ((retValue == true) && (packetLength > 1))
            {
                packet = new byte[packetLength - 1];
                Array.Copy(_recvBuffer, packet, packetLength - 1);
            }
            return retValue;
        }
        #endregion
    }

    /// <summary>
    /// Console harness: it connects to a fixed Ethernet endpoint on port 5000, prints the two
    /// status queries, sends several set commands with 500 ms pauses, and queries again. It then
    /// reads the basic and channel info and runs ReadData once, printing each channel's tag and
    /// value.
    /// </summary>
    internal static class RSG3CTestSoloTest
    {
        internal static void Test3CTestRSG()
        {
            CommParam param = new CommParam();
            param.CommType = CommType.Ethernet;
            param.Ethernet.Host = "192.168.0.208";
            param.Ethernet.Port = 5000;
            param.ExtData = ",,,";
            List<ChannelInfo> chs = new List<ChannelInfo>();
            IDeviceComm dc = new RSG3CTest();
            IComm syncS = new SyncSocket(param.Ethernet.Host, (int)param.Ethernet.Port, 5000, param);
            // SetConfig is called before Connect so the driver base has the link, parameters and a
            // 1-second interval.
            dc.SetConfig(syncS, param, new TimeSpan(0, 0, 0, 1), null);
            string[] devicesTypes;
            ushort[] ports;
            string url;
            int id;
            dc.GetDriverInfo(out devicesTypes, out ports, out url, out id);

            if (dc.Connect(syncS, false))
            {
                IDevCommon dc1 = dc as IDevCommon;
                string recvMsg;
                dc1.ExecuteAndRecv("IsAnalogIn?", out recvMsg);
                Console.WriteLine(string.Format("IsAnalogIn? {0}", recvMsg));
                System.Threading.Thread.Sleep(500);
                dc1.ExecuteAndRecv("IsLineOn?", out recvMsg);
                Console.WriteLine(string.Format("IsLineOn? {0}", recvMsg));
                System.Threading.Thread.Sleep(500);
                // Each set command is followed by a 500 ms pause before the next frame is sent.
                dc1.ExecuteOnDevice("AnalogIn 0");
                System.Threading.Thread.Sleep(500);
                dc1.ExecuteOnDevice("AOMM 35 45");
                System.Threading.Thread.Sleep(500);
                dc1.ExecuteOnDevice("Line 0");
                System.Threading.Thread.Sleep(500);
                dc1.ExecuteOnDevice("CURLimit 18.5");
                System.Threading.Thread.Sleep(500);
                dc1.ExecuteAndRecv("IsAnalogIn?", out recvMsg);
                Console.WriteLine(string.Format("IsAnalogIn? {0}", recvMsg));
                System.Threading.Thread.Sleep(500);
                dc1.ExecuteAndRecv("IsLineOn?", out recvMsg);
                Console.WriteLine(string.Format("IsLineOn? {0}", recvMsg));
                System.Threading.Thread.Sleep(500);
                string serialNo = "";
                TimeSpan interval = new TimeSpan(0, 0, 0, 1);
                bool fifo = false;
                bool ca = false;
                if (dc.ReadBasicInfo(syncS, out serialNo, out interval, out fifo, out ca))
                {
                    dc.ReadChannelInfo(syncS, out chs);
                }
                // Runs once; on a failed read it disconnects, waits 10 seconds and reconnects,
                // then pauses 1 second per pass.
                for (int i = 0; i < 1; i++)
                {
                    DateTime dataTime = DateTime.MinValue;
                    Dictionary<int, List<double>> dataDict = null;
                    bool cc = false, sc = false;
                    bool retTemp = dc.ReadData(syncS, out dataTime, out dataDict, out cc, out sc);
                    if (retTemp)
                    {
                        if (dataDict != null)
                        {
                            // Printing happens only if the first entry's list is non-empty; every
                            // ReadData entry holds exactly one value.
                            if (dataDict.FirstOrDefault().Value.Count > 0)
                            {
                                Console.WriteLine("---------------------------Start ChNum:{0}, DataNum:{1}---------------------", dataDict.Count, dataDict.FirstOrDefault().Value.Count);
                                foreach (KeyValuePair<int, List<double>> p in dataDict)
                                {
                                    // p.Key indexes chs directly, which works because
                                    // ReadChannelInfo numbers the channels from 0 in ChannelTag
                                    // order.
                                    Console.Write("CH{0}:{1:F02}," , chs[p.Key].tagNo, p.Value[0]);
                                }
                                Console.WriteLine("");
                                Console.WriteLine("---------------------------End---------------------");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("ReadData error at {0:H:mm:ss.fff}", dataTime);
                        dc.Disconnect(syncS);
                        System.Threading.Thread.Sleep(10 * 1000);
                        dc.Connect(syncS, true);
                    }
                    System.Threading.Thread.Sleep(1 * 1000);
                }
                // Returns the device to local control and closes the link at the end of the run.
                dc.Disconnect(syncS);
            }
        }
    }
}

/*
 * Drives a DC electronic load over an IComm link using newline-terminated text commands and
 * one-line text replies. Connect opens the link, checks the identity reply and switches the device
 * to remote mode, and Disconnect switches it back to local before closing. ReadData polls a fixed
 * list of queries into channel numbers 1 to 19, matching the list built by ReadChannelInfo, and
 * WriteData turns one channel write into one command. The IDevDCLoad methods reuse the comm object
 * kept by Connect instead of taking one as a parameter. Every exchange passes through
 * SendOneLineString and RecvOneLineString.
 */
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace MelviRix.Driver
{
    public class ITECHElectronicLoad : DeviceCommBase, IDevDCLoad, IDevCommon
    {
        /// <summary>
        /// Stripped from both ends of each received line by RecvOneLineString, so a trailing CR, LF
        /// or NUL does not make double.TryParse fail.
        /// </summary>
        private readonly char[] trimChars = { '\0', '\n', '\r' };
        private const int _bufSize = 20480;
        private byte[] _recvBuffer = new byte[_bufSize];
       
        /// <summary>
        /// ReadBasicInfo divides by this value, so it must stay nonzero.
        /// </summary>
        private int sampleRate=2; //采样率2/s
        /// <summary>
        /// Starts at -1 and is set by WriteData only after a function write on channel 6 succeeds,
        /// to that channel's value 0 to 3.
        /// </summary>
        private int function = -1; //当前功能

        /// <summary>
        /// Line feed byte used as the receive terminator. It matches the "\n" that
        /// SendOneLineString appends to every command.
        /// </summary>
        private const byte endMark = 10;
        /// <summary>
        /// Passed to RecvString as leading bytes to drop. These are the same three values as
        /// trimChars.
        /// </summary>
        private readonly byte[] headTrimBytes = { 0x00, 0x0A, 0x0D }; //控制信息
        private LoadWorkMode loadWorkMode = LoadWorkMode.Current;
       
        // 成功登录远程设备的comm对象
        private IComm dev_comm;

        #region 实现基类DeviceCommBase
        /// <summary>
        /// Returns the result of Open and then Login. The timeout raise only applies if SetConfig
        /// has already stored _commParam.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            // A timeout below 10000 is raised to 10000, and a larger one is left as it is. A null
            // _commParam skips the raise.
            if (_commParam != null && _commParam.Timeout < 10000)
            {
                _commParam.Timeout = 10000;
            }

            bool bRet = comm.Open();
        
            if (bRet==true)
            {
                bRet = Login(comm);

                if (bRet == false)
                {
                    // Closes the port again so a device that fails identification is not left
                    // open.
                    comm.Close();
                }              
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }

            dev_comm = comm;
            return bRet;
        }

        /// <summary>
        /// Logout has to run before Close, because nothing can be sent once the port is closed. Its
        /// result is ignored, and this method returns true in every case.
        /// </summary>
        public override bool Disconnect(IComm comm)
        {
            Logout(comm);
            comm.Close();
            dev_comm = null;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect device.");
            return true;
        }

        /// <summary>
        /// Only stores the parameters for later use. The interval argument is not used.
        /// </summary>
        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _commParam = param;
            _channels = channels;

            return true;
        }

        /// <summary>
        /// Returns fixed values without contacting the device; comm is not used.
        /// </summary>
        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new[] { "Load-IT8511G+" };
            portNos = new ushort[] { 30000,0x0 };
            configUrl = "http://{0}";

            id = 40062;  //模块编号
            return true;
        }
       
        /// <summary>
        /// The interval is counted in TimeSpan ticks of 100 ns, so 1000 * 10000 ticks is one
        /// second. With sampleRate 2 that gives 5,000,000 ticks, or 0.5 s. The integer division
        /// truncates, so a sampleRate of 3 would give 3,333,333 ticks.
        /// </summary>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            int inter = 1000 * 10000 / sampleRate;
            interval = new TimeSpan(inter);
            fifoMode = false;
            timeCalib = false;
            return true;
        }
       
        /// <summary>
        /// Builds 19 channels numbered 1 to 19, each defaulting to tag CHn, range 0 to 100 and 3
        /// decimals, and then renames some of them. The list index is the channel number minus one,
        /// so channels[0] is channel 1. These numbers are the keys that ReadData fills and
        /// WriteData reads.
        /// </summary>
        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();

            for (int ii = 1; ii <= 19; ii++)
            {               
                ChannelInfo channel = new ChannelInfo
                {
                    no = ii,
                    tagNo = string.Format("CH{0}", ii),
                    tagComment = string.Format("CH{0}", ii),
                    decimalPoint = 3,
                    min = 0,
                    max = 100,
                    unit = "",
                    type = 260
                };
                channels.Add(channel);
            }
            // Channels 1 to 3 carry the voltage, current and power readings that ReadData stores
            // under keys 1 to 3.
            channels[0].tagNo = "Load_Volt";
            channels[0].tagComment = "Load_Volt";
            channels[0].max = 400;
            channels[0].unit = "V";
            channels[1].tagNo = "Load_Curr";
            channels[1].tagComment = "Load_Curr";
            channels[1].max = 10;
            channels[1].unit = "A";
            channels[2].tagNo = "Load_Pow";
            channels[2].tagComment = "Load_Pow";
            channels[2].max = 1000;
            channels[2].unit = "W";
            // Channel 5 is the input state, 0 or 1, which is read with INP? and written with INP.
            channels[4].tagNo = "Load_Input";
            channels[4].tagComment = "Load_Input";
            channels[4].decimalPoint = 0;
            channels[4].max = 1;

            // Channel 6 selects the function. WriteData maps 0 to 3 to a function name, and
            // ReadData always reports NaN for it.
            channels[5].tagNo = "Load_Func";
            channels[5].tagComment = "Load_Func";
            channels[5].decimalPoint = 0;

            // Channel 7 is a set value that WriteData sends to whichever function the device
            // reports.
            channels[6].tagNo = "Load_Value";
            channels[6].tagComment = "Load_Value";

            // Channels 10 to 19 take the names of the commands they map to. Channels 4, 8 and 9
            // keep their CHn defaults.
            channels[9].tagNo = "QC2";
            channels[9].tagComment = "QC2";
            channels[10].tagNo = "QC3";
            channels[10].tagComment = "QC3";
            channels[11].tagNo = "PE1";
            channels[11].tagComment = "PE1";
            channels[12].tagNo = "PE2";
            channels[12].tagComment = "PE2";
            channels[13].tagNo = "PD2";
            channels[13].tagComment = "PD2";
            channels[14].tagNo = "PD3";
            channels[14].tagComment = "PD3";
            channels[15].tagNo = "FCP";
            channels[15].tagComment = "FCP";
            channels[16].tagNo = "SCP";
            channels[16].tagComment = "SCP";
            channels[17].tagNo = "QC:DISConnect";
            channels[17].tagComment = "QC:DISConnect";
            // Channel 19 is write-only. ReadData reports NaN, and WriteData uses values 1 to 8 to
            // choose an INIT command.
            channels[18].tagNo = "INIT";
            channels[18].tagComment = "INIT";
            return true;
        }
        /// <summary>
        /// Sends each query in turn and stores the parsed reply, or NaN, under its channel key,
        /// each key added once. dataTime is always DateTime.MinValue, and both change flags are
        /// always false. The result is true only when every query was answered and parsed.
        /// </summary>
        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            DateTime mDataTime = DateTime.MinValue;
            Dictionary<int, List<double>> mDataDict = new Dictionary<int, List<double>>();

            configChanged = false;
            sessionChanged = false;

            // The result of TryExecute is returned, so a failed query or an exception that stopped
            // the loop makes the whole read report failure. After an exception, keys that were not
            // reached yet are absent from the dictionary rather than NaN.
            bool bResult = TryExecute(() => {
                // A failed channel clears this flag but does not stop the sequence, so later
                // channels are still read.
                bool bRet = true;

                string recv_str = "";
                double dValue;

                // The && short-circuits, so TryParse runs only on a received reply. For example,
                // "12.345" gives 12.345, while "abc" or a receive failure gives NaN and sets bRet
                // to false. Invariant culture means the device's '.' decimal point parses the same
                // way on any locale.
                if (SendAndRecv(comm, "MEAS:VOLT?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(1, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(1, new List<double> { double.NaN });
                    bRet = false;
                }

                if (SendAndRecv(comm, "MEAS:CURR?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(2, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(2, new List<double> { double.NaN });
                    bRet = false;
                }
                if (SendAndRecv(comm, "MEAS:POWer?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(3, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(3, new List<double> { double.NaN });
                    bRet = false;
                }
                // Channel 4 is never queried, and NaN keeps the key set complete from 1 to 19.
                mDataDict.Add(4, new List<double> { double.NaN });
                // The input state is parsed as a double, so a reply of "1" is stored as 1.0.
                if (SendAndRecv(comm, "INP?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(5, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(5, new List<double> { double.NaN });
                    bRet = false;
                }

                // Channels 6 to 9 have no query. Channels 6 and 7 are only written, through
                // WriteData.
                mDataDict.Add(6, new List<double> { double.NaN });
                mDataDict.Add(7, new List<double> { double.NaN });
                mDataDict.Add(8, new List<double> { double.NaN });
                mDataDict.Add(9, new List<double> { double.NaN });


                // The queries for channels 10 to 18 are sent verbatim, in the same order as the
                // names set in ReadChannelInfo.
                if (SendAndRecv(comm, "QC2QC:classB?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(10, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(10, new List<double> { double.NaN });
                    bRet = false;
                }
                if (SendAndRecv(comm, "QC3QC:classB?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(11, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(11, new List<double> { double.NaN });
                    bRet = false;
                }
                if (SendAndRecv(comm, "PE1PE:VOLT?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(12, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(12, new List<double> { double.NaN });
                    bRet = false;
                }
                if (SendAndRecv(comm, "PE2PE:VOLT?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(13, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(13, new List<double> { double.NaN });
                    bRet = false;
                }
                if (SendAndRecv(comm, "PD2PD:VOLT?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(14, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(14, new List<double> { double.NaN });
                    bRet = false;
                }
                if (SendAndRecv(comm, "PD3PD:FIXED:VOLT?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(15, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(15, new List<double> { double.NaN });
                    bRet = false;
                }
                if (SendAndRecv(comm, "FCP:VOLT?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(16, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(16, new List<double> { double.NaN });
                    bRet = false;
                }
                if (SendAndRecv(comm, "SCP:VOLT?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(17, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(17, new List<double> { double.NaN });
                    bRet = false;
                }
                if (SendAndRecv(comm, "QC:DISConnect?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    mDataDict.Add(18, new List<double> { dValue });
                }
                else
                {
                    mDataDict.Add(18, new List<double> { double.NaN });
                    bRet = false;
                }
                // Channel 19 is write-only, so it is always NaN.
                mDataDict.Add(19, new List<double> { double.NaN });

                return bRet;
            });

            dataTime = mDataTime;
            dataDict = mDataDict;
            return bResult;
        }

        /// <summary>
        /// Handles only the first key found, in the order 7, 6, 5, then 10 to 19, and ignores any
        /// other keys. For example, {5: 1, 10: 3} sends only "INP 1". Returns 1 on success and 0 on
        /// failure, including when no handled key is present.
        /// </summary>
        public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            bool bRet = false;

            // Channel 7 first asks FUNC? and uses the reply as the command name, so a reply of
            // "CURR" and a value of 1.5 send "CURR 1.5". If the query fails, nothing is sent.
            if (dataDict.ContainsKey(7))
            {
                string strValue = dataDict[7].ToString(CultureInfo.InvariantCulture);
                string strValue1;
                if (SendAndRecv(comm, "FUNC?", out strValue1))
                {                                   
                    bRet = SendValue(comm, strValue1, strValue);
                }
            }
            else if (dataDict.ContainsKey(6))
            {
                string strValue = "";
                // Values 0 to 3 map to CURR, RES, VOLT and POW. Any other value leaves strValue
                // empty, so "FUNC " is sent with a trailing space.
                if (dataDict[6] == 0)
                {
                    strValue = "CURR";
                }
                else if (dataDict[6] == 1)
                {
                    strValue = "RES";
                }
                else if (dataDict[6] == 2)
                {
                    strValue = "VOLT";
                }
                else if (dataDict[6] == 3)
                {
                    strValue = "POW";
                }
                bRet = SendValue(comm, "FUNC",strValue);
                if (bRet)
                {
                    // The cast truncates, but only 0 to 3 can reach here with a named function.
                    function = (int) dataDict[6];
                }
            }

            else if (dataDict.ContainsKey(5))
            {
                string strValue = "";
                // Only 0 and 1 produce a digit. Other values send "INP " with an empty argument.
                if (dataDict[5] == 0)
                {
                    strValue = "0";
                }
                else if (dataDict[5] == 1)
                {
                    strValue = "1";
                }

                bRet = SendValue(comm, "INP", strValue);
            }
            else if (dataDict.ContainsKey(10))
            {
                // Channels 10 to 17 send "<command> <value>", formatted in invariant culture so
                // the decimal point is always '.'.
                bRet = SendValue(comm, "QC2QC:classB", dataDict[10].ToString(CultureInfo.InvariantCulture));

            }
            else if (dataDict.ContainsKey(11))
            {

                bRet = SendValue(comm, "QC3QC:classB", dataDict[11].ToString(CultureInfo.InvariantCulture));

            }
            else if (dataDict.ContainsKey(12))
            {

                bRet = SendValue(comm, "PE1PE:VOLT", dataDict[12].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(13))
            {

                bRet = SendValue(comm, "PE2PE:VOLT", dataDict[13].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(14))
            {

                bRet = SendValue(comm, "PD2PD:VOLT", dataDict[14].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(15))
            {
              
                bRet = SendValue(comm, "PD3PD:FIXED:VOLT", dataDict[15].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(16))
            {
                bRet = SendValue(comm, "FCP:VOLT", dataDict[16].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(17))
            {
                bRet = SendValue(comm, "SCP:VOLT", dataDict[17].ToString(CultureInfo.InvariantCulture));
            }
            else if (dataDict.ContainsKey(18))
            {
                // The value is ignored. A null argument makes SendValue send the bare command with
                // no trailing space.
                bRet = SendValue(comm, "QC:DISConnect", null);
            }
            else if (dataDict.ContainsKey(19))
            {
                // The value is compared through ToString in the current culture. 1.0 formats as
                // "1", but 1.5 matches no branch, so nothing is sent and 0 is returned.
                if (dataDict[19].ToString() == "1")
                {
                    bRet = SendValue(comm, "QC2QC INIT", null);
                }
                else if (dataDict[19].ToString() == "2")
                {
                    bRet = SendValue(comm, "QC3QC INIT", null);
                }
                else if (dataDict[19].ToString() == "3")
                {
                    bRet = SendValue(comm, "PE1PE INIT", null);
                }
                else if (dataDict[19].ToString() == "4")
                {
                    bRet = SendValue(comm, "PE2PE INIT", null);
                }
                else if (dataDict[19].ToString() == "5")
                {
                    bRet = SendValue(comm, "PD2PD INIT", null);
                }
                else if (dataDict[19].ToString() == "6")
                {
                    bRet = SendValue(comm, "PD3PD INIT", null);
                }
                else if (dataDict[19].ToString() == "7")
                {
                    bRet = SendValue(comm, "FCP INIT", null);
                }
                else if (dataDict[19].ToString() == "8")
                {
                    bRet = SendValue(comm, "SCP INIT", null);
                }
            }

            if (!bRet)
            {
                return 0;
            }
            return 1;
        }
      
        #endregion

        #region 内部通信
        /// <summary>
        /// Sends the identity query, reads one line and requires both expected model substrings
        /// before sending the remote-mode command. Returns false if any send or receive fails or
        /// the reply does not match.
        /// </summary>
        private bool Login(IComm comm)
        {
            //先发送"*IDN?"后回复登录成功    
            string strSend = "*IDN?";
            string strRecv = "";

            bool bRes = SendOneLineString(comm, strSend);

            if (bRes)
            {
                bRes = RecvOneLineString(comm, out strRecv);
                // Lowercasing makes the substring match case-insensitive.
                strRecv = strRecv.ToLower();
                if (bRes && strRecv.Contains("itech ltd., it8511") && strRecv.Contains("g+"))
                {                            
                    //强制改远程控制模式
                    strSend = "SYST:REM";
                    bRes = SendOneLineString(comm, strSend);
                    if (bRes)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect device.");
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to set system remote.");
                    }

                }
                else
                {
                    bRes = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to match device info.", strRecv));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to get device info.");
            }
            return bRes;
        }

        //退出登录
        private bool Logout(IComm comm)
        {
            // Switches the device from the remote mode set by Login back to local mode. No reply
            // is read.
            string strSend = "SYST:LOC";

            return SendOneLineString(comm, strSend);
        }
        #endregion

        #region 安全操作
        /// <summary>
        /// Returns the action's result, or false if the action throws, in which case the exception
        /// is logged.
        /// </summary>
        private bool TryExecute(Func<bool> action)
        {
            bool bRes = false;
            try
            {
                bRes = action();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
            return bRes;
        }
        #endregion

        #region 发包收包
        /// <summary>
        /// Builds "&lt;command&gt; &lt;value&gt;", or the bare command when the value is null. An
        /// empty value still adds the separating space.
        /// </summary>
        private bool SendValue(IComm comm, string subCommand, string dataValue)
        {
            string strSend = string.Empty;
    
            if(dataValue!=null)
            {
                strSend = subCommand + (" " + dataValue);
            }      
            else
            {
                strSend = subCommand;
            }
            
            return SendOneLineString(comm, strSend);
        }

        /// <summary>
        /// Writes the command and then reads one line. If the send fails, the receive is skipped
        /// and dataValue stays "".
        /// </summary>
        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            dataValue = "";

            bool bRes = SendOneLineString(comm, command);
            if (bRes)
            {
                bRes = RecvOneLineString(comm, out dataValue);
            }
            return bRes;
        }

        /// <summary>
        /// Appends the "\n" that the device expects as the terminator. After each successful send
        /// it pauses 5 ms, so the 13 queries in one ReadData add at least 65 ms.
        /// </summary>
        private bool SendOneLineString(IComm comm, string command)
        {

            bool mRes = comm.SendString(command + "\n");
            if (mRes == true)
            {
                System.Threading.Thread.Sleep(5);
            }
            return mRes;
        }

        /// <summary>
        /// Reads up to the LF terminator and then trims the control characters from both ends. The
        /// null check keeps Trim from being called on a missing reply.
        /// </summary>
        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            bool bRes = comm.RecvString(out dataValue, new[] { endMark }, headTrimBytes);
            if (bRes == true && dataValue != null)
            {
                dataValue = dataValue.Trim(trimChars);
            }
            return bRes;
        }
        #endregion

        #region 接口实现
        /// <summary>
        /// Sends the enum member name unchanged, so LoadWorkMode.CC sends "FUNC CC".
        /// </summary>
        public bool SetLoadWorkMode(LoadWorkMode output)
        {
            return SendValue(dev_comm, "FUNC", output.ToString());
        }

        /// <summary>
        /// StatusMode.On sends "INP 1", and every other status sends "INP 0".
        /// </summary>
        public bool SetLoadStatus(StatusMode status)
        {
            return SendValue(dev_comm, "INP", ((status == StatusMode.On) ? 1 : 0).ToString());      
        }

        /// <summary>
        /// This setter and the four that follow, through SetLoadResistance, return false without
        /// sending anything.
        /// </summary>
        public bool SetLoadVoltage(double voltage)
        {
            return false;
        }

        public bool SetLoadCurrent(double current)
        {
            return false;
        }

        public bool SetLoadPower(double power)
        {
            return false;
        }

        public bool SetLoadVoltageLimit(double min, double max)
        {
            return false;
        }

        public bool SetLoadCurrentLimit(double min, double max)
        {
            return false;
        }

        public bool SetLoadResistance(double resistance)
        {
            return false;
        }

        /// <summary>
        /// The reply is uppercased and matched by prefix, so "VOLTage" becomes "VOLTAGE", which
        /// starts with "VOLT" and gives CV. No key is a prefix of another, so the dictionary order
        /// does not matter.
        /// </summary>
        public bool GetLoadWorkMode(out LoadWorkMode output)
        {

            string recv_str = "";
            output = LoadWorkMode.Current;
            if (SendAndRecv(dev_comm, "FUNC?", out recv_str))
            {
                // The reply is the function name that WriteData sends (CURR, RES, VOLT or POW, in
                // short or long form) or a LoadWorkMode name. Any other reply returns false.
                var modes = new Dictionary<string, LoadWorkMode> { { "CURR", LoadWorkMode.CC }, { "RES", LoadWorkMode.CR }, { "VOLT", LoadWorkMode.CV }, { "POW", LoadWorkMode.CP } };
                foreach (var mode in modes)
                {
                    if (recv_str.ToUpper().StartsWith(mode.Key))
                    {
                        output = mode.Value;
                        return true;
                    }
                }
                return Enum.TryParse(recv_str, out output);
            }
            return false;
        }

        /// <summary>
        /// Only an integer 1 gives On. 0 or any other integer gives Off and still returns true. A
        /// reply such as "1.0" fails int.TryParse and returns false.
        /// </summary>
        public bool GetLoadStatus(out StatusMode status)
        {
            string recv_str = "";
            status = StatusMode.Off;
            int intValue = 0;
            if (SendAndRecv(dev_comm, "INP?", out recv_str) && int.TryParse(recv_str, out intValue))
            {
                if (intValue == 1)
                {
                    status = StatusMode.On;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same query as ReadData channel 1. On failure it leaves NaN and returns false;
        /// the current and power getters below work the same way.
        /// </summary>
        public bool GetLoadVoltage(out double voltage)
        {
            string recv_str = "";
            voltage = double.NaN;
            double dValue;
            if (SendAndRecv(dev_comm, "MEAS:VOLT?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
            {
                voltage = dValue;
                return true;
            }
            return false;
        }

        public bool GetLoadCurrent(out double current)
        {
            string recv_str = "";
            current = double.NaN;
            double dValue;
            if (SendAndRecv(dev_comm, "MEAS:CURR?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
            {
                current = dValue;
                return true;
            }
            return false;
        }

        public bool GetLoadPower(out double power)
        {
            string recv_str = "";
            power = double.NaN;
            double dValue;
            if (SendAndRecv(dev_comm, "MEAS:POWer?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
            {
                power = dValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Limits are not supported. Both values are NaN and the result is false, as in
        /// GetLoadCurrentLimit.
        /// </summary>
        public bool GetLoadVoltageLimit(out double min, out double max)
        {
            max = double.NaN;
            min = double.NaN;
            return false;
        }

        public bool GetLoadCurrentLimit(out double min, out double max)
        {
            max = double.NaN;
            min = double.NaN;
            return false;
        }

        /// <summary>
        /// MEAS:RES? is only sent here, and ReadData has no channel for resistance.
        /// </summary>
        public bool GetLoadResistance(out double resistance)
        {
            string recv_str = "";
            resistance = double.NaN;
            double dValue;
            if (SendAndRecv(dev_comm, "MEAS:RES?", out recv_str) && double.TryParse(recv_str, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
            {
                resistance = dValue;
                return true;
            }
            return false;
        }
        #endregion

        #region 扩展接口
        /// <summary>
        /// Sends the command exactly as given, without the "\n" terminator or the 5 ms pause that
        /// SendOneLineString adds. Returns false when no comm object is held.
        /// </summary>
        public bool ExecuteOnDevice(string command)
        {
            return (dev_comm != null && dev_comm.SendString(command));
        }

        /// <summary>
        /// Goes through SendAndRecv, so unlike ExecuteOnDevice the newline is appended and one
        /// reply line is read.
        /// </summary>
        public bool ExecuteAndRecv(string command, out string recvMessage)
        {
            recvMessage = "";
            return (dev_comm != null && SendAndRecv(dev_comm, command, out recvMessage));
        }
        #endregion
    }
}
